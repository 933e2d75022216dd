using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.Battery;

/// <summary>
/// Widget da barra do indicador de bateria: ícone (nível/carregando) + percentual de carga.
/// Some quando a máquina não tem bateria. O estilo do ícone vem do <see cref="BatteryState"/>: carregando, carga baixa ou normal.
/// </summary>
public sealed partial class BatteryBarItem : UserControl {
	private string _display = "both";
	private BatteryState? _last;

	public BatteryBarItem() => InitializeComponent();

	public Button Button => ItemButton;

	public void ApplyMetrics(double height, Thickness padding, double innerGap) {
		ItemButton.Height = height;
		ItemButton.Padding = padding;
		ContentPanel.Spacing = innerGap;
	}

	/// <summary>Mostra o ícone ("icon") ou o percentual ("percent") conforme a opção do config (padrão "both").</summary>
	public void SetDisplay(string display) {
		if (_display == display)
			return;
		_display = display;
		// Any value other than "icon" or "percent" shows both parts.
		PercentText.Visibility = display == "icon" ? Visibility.Collapsed : Visibility.Visible;
		BatteryIcon.Visibility = display == "percent" ? Visibility.Collapsed : Visibility.Visible;
	}

	public void Update(BatteryState state) {
		// Skips redundant updates when the state equals the last one applied. The first call
		// always proceeds because _last starts null.
		if (Equals(_last, state))
			return;
		_last = state;

		if (!state.IsAvailable) {
			Visibility = Visibility.Collapsed;
			return;
		}

		// Keeps out-of-range readings inside 0–100, so -5 shows "0%" and 120 shows "100%".
		var clamped = Math.Clamp(state.Percentage, 0, 100);

		BatteryIcon.Icon = GetIcon(clamped, state.IsCharging);
		// Charging wins over low, so a 15% battery that is charging gets the charging style, not
		// the low style.
		BatteryIcon.Style = (Style)Resources[state.IsCharging ? "BatteryIconChargingStyle"
			: clamped <= 20 ? "BatteryIconLowStyle"
			: "StatusIconNormalStyle"];

		PercentText.Text = $"{clamped}%";
		ToolTipService.SetToolTip(ItemButton, state.IsCharging ? $"Bateria: {clamped}% (carregando)" : $"Bateria: {clamped}%");

		Visibility = Visibility.Visible;
	}

	/// <summary>Ícone único do hugeicons por faixa de carga.</summary>
	internal static string GetIcon(int percentage, bool isCharging) => isCharging ? "BatteryCharging01Icon"
		: percentage switch {
			<= 10 => "BatteryEmptyIcon",
			<= 35 => "BatteryLowIcon",
			<= 60 => "BatteryMedium01Icon",
			<= 85 => "BatteryMedium02Icon",
			_ => "BatteryFullIcon",
		};
}
