using Jaltatec_App.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.Battery;

/// <summary>
/// Conteúdo do popover do widget de bateria: título, barra horizontal de carga (preenchida conforme o percentual) e status textual
/// (carregando, bateria fraca, na bateria ou indisponível). Com carga baixa fora da tomada, ícone e preenchimento usam o estilo de alerta.
/// Sem bateria, ícone e barra somem.
/// </summary>
internal sealed partial class BatteryPopover : UserControl {
	public BatteryPopover() => this.InitializeComponent();

	public void Update(BatteryState state) {
		var pct = Math.Clamp(state.Percentage, 0, 100);
		// Uses the same 20% threshold as the bar's low style. Charging never counts as warm.
		var warm = !state.IsCharging && pct <= 20;
		var visibility = state.IsAvailable ? Visibility.Visible : Visibility.Collapsed;

		BatteryIcon.Visibility = visibility;
		ChargeSection.Visibility = visibility;

		ChargeText.Text = state.IsAvailable ? $"{pct}%" : "—";
		StatusText.Text = L.T(!state.IsAvailable ? "battery.unavailable" : (state.IsCharging ? "battery.charging" : (warm ? "battery.low" : "battery.onBattery")));
		BatteryIcon.Icon = BatteryBarItem.GetIcon(pct, state.IsCharging);
		BatteryIcon.Style = (Style)Resources[warm ? "WarmBatteryIcon" : "CoolBatteryIcon"];

		// barra horizontal: preenchimento à esquerda
		ChargeFill.Style = (Style)Resources[warm ? "WarmChargeFill" : "CoolChargeFill"];
		ChargeFill.Visibility = pct > 0 ? Visibility.Visible : Visibility.Collapsed; // com 0% sobra só o restante
		// The star widths split the bar proportionally. At 35% the columns are 35* and 65*, so the
		// fill in column 0 takes 35% of the width.
		FilledColumn.Width = new GridLength(pct, GridUnitType.Star);
		RemainingColumn.Width = new GridLength(100 - pct, GridUnitType.Star);
	}
}
