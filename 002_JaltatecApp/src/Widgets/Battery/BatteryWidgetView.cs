/*
 * Connects a battery-state source to the bar item and to a popover that is created on demand.
 * Refresh pushes the source's current state to the bar when the reference changes, and to the
 * popover only while it is open and the value differs. ReleasePopover drops both the popover and
 * its remembered state, so the next open builds and fills a fresh one.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Battery;

/// <summary>Adapter do widget de bateria: barra de ícone (nível/carregando) + percentual, popover com nível de carga e status.</summary>
internal sealed class BatteryWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView {
	private readonly IWidgetSource<BatteryState> _source;
	private readonly BatteryBarItem _barItem;

	private BatteryPopover? _popover;
	private BatteryState? _lastState;
	private BatteryState? _lastPopoverState;

	public BatteryWidgetView(IWidgetSource<BatteryState> source) {
		_source = source;
		_barItem = new BatteryBarItem();
	}

	public string Id => "battery";
	public ButtonBase BarItem => _barItem.Button;
	public FrameworkElement BarElement => _barItem;
	public FrameworkElement PopoverContent => _popover ??= new BatteryPopover();
	public double PopoverWidthDip => 280;

	public void ReleasePopover() {
		_popover = null;
		_lastPopoverState = null;
	}

	public void ApplyMetrics(double height, Thickness padding, double innerGap) => _barItem.ApplyMetrics(height, padding, innerGap);

	public void ApplyOptions(WidgetSettings widgets) => _barItem.SetDisplay(widgets.GetOption(Id, "display"));

	public void Refresh(bool popoverOpen) {
		var current = _source.Current;

		// This is a cheap reference check; BatteryBarItem.Update still skips states that compare
		// equal.
		if (!ReferenceEquals(current, _lastState)) {
			_lastState = current;
			_barItem.Update(current);
		}

		// Because ReleasePopover clears _lastPopoverState, the first refresh after reopening
		// always fills the new popover.
		if (popoverOpen && !Equals(current, _lastPopoverState)) {
			_lastPopoverState = current;
			((BatteryPopover)PopoverContent).Update(current);
		}
	}
}
