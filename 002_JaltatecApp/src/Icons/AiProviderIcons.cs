using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Jaltatec_App.Icons;

/// <summary>
/// The mark of an AI provider: a rounded square with the provider's monogram, so the providers
/// that share an initial (Codex, Claude, Cursor, Copilot) stay apart.
/// </summary>
internal static class AiProviderIcons
{
    private static readonly Dictionary<string, string> Monograms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["codex"] = "Cx",
        ["claude"] = "Cl",
        ["cursor"] = "Cu",
        ["antigravity"] = "Ag",
        ["gemini"] = "G",
        ["copilot"] = "Cp",
        ["opencode"] = "OC",
    };

    /// <summary>
    /// Unknown ids get their first letter.
    /// </summary>
    public static FrameworkElement Create(string providerId, double size, Brush foreground)
    {
        var monogram = Monograms.TryGetValue(providerId, out var known)
            ? known
            : string.IsNullOrEmpty(providerId) ? "?" : providerId[..1].ToUpperInvariant();
        var text = new TextBlock
        {
            Text = monogram,
            Foreground = foreground,
            FontSize = Math.Max(6, size * (monogram.Length > 1 ? 0.45 : 0.6)),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextLineBounds = TextLineBounds.Tight
        };
        var mark = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            BorderThickness = new Thickness(Math.Max(1, size / 14)),
            BorderBrush = foreground,
            Child = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The provider's name is read next to the mark, so the mark itself stays silent.
        AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
        return mark;
    }
}
