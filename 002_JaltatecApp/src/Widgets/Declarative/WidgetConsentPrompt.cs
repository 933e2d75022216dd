/*
 * Shows a consent dialog for a declarative widget and builds the permission list it displays.
 * ConfirmAsync puts the list from BuildPermissionList inside a height-capped ScrollViewer, and
 * returns true only when the primary button is pressed. BuildPermissionList adds its entries in a
 * fixed order: script flag, full-trust banner, developer note, one row per requested capability,
 * secrets, then package id and version. Row and Caption parse small XAML templates and then fill
 * in their text from code. DescribeCapability supplies each capability row's glyph and localized
 * label.
 */
using System.Text.Json;
using Jaltatec_App.Localization;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>
/// First-install consent record: delegates that check, allow or decline the consent.
/// </summary>
internal sealed record WidgetConsent(Func<bool> IsGranted,
                                     Func<bool> IsAvailable,
                                     Action Allow,
                                     Action Decline);

/// <summary>
/// The first-install consent card. One row per resolved permission carrying the Segoe Fluent glyph
/// and human label a setting screen would show, plus the script line ("contains JavaScript")
/// and the capability hosts, full-trust banner and secret list merged from
/// <c>WidgetPermissionRequest</c>.
/// </summary>
internal static class WidgetConsentPrompt
{
    /// <summary>
    /// XamlReader.Load needs the presentation namespace declared on each template's root element,
    /// so this attribute is spliced into both the Row and Caption templates.
    /// </summary>
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

    /// <summary>Shows the consent card and resolves true when the user allows the widget to run.</summary>
    /// <param name="definition">The loaded widget definition whose manifest names the permissions.</param>
    /// <param name="root">The XAML root hosting the dialog.</param>
    public static async Task<bool> ConfirmAsync(DeclarativeWidgetManifest definition, XamlRoot root)
    {
        var manifest = definition.Manifest;
        // MaxHeight 380 on the ScrollViewer caps the dialog body, so a long permission list
        // scrolls inside the dialog instead of growing it.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.F("consent.dialogTitle", manifest.Name),
            Content = new ScrollViewer { Content = BuildPermissionList(definition), MaxHeight = 380 },
            PrimaryButtonText = L.T("consent.allow"),
            CloseButtonText = L.T("consent.deny"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Match the host window's theme rather than the OS default—the dialog is parented to this
        // XamlRoot, so without this it opens light next to a dark window.
        if (root.Content is FrameworkElement hostRoot)
        {
            dialog.RequestedTheme = hostRoot.ActualTheme;
        }
        // The close button yields ContentDialogResult.None, so deny and any other dismissal
        // resolve to false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>The manifest's resolved <see cref="WidgetPermissionRequest"/> rendered as setting-style rows.</summary>
    public static StackPanel BuildPermissionList(DeclarativeWidgetManifest definition)
    {
        var manifest = definition.Manifest;
        var request = WidgetPermissionRequest.From(manifest);
        var list = new StackPanel { Spacing = 10 };

        if (definition.Script is not null)
        {
            // The script row comes first and is the only row built with emphasized set, so it is
            // the only one with a semibold title.
            list.Children.Add(Row("\uE943", L.T("consent.containsJavaScript"), null, emphasized: true));
        }
        if (manifest.FullTrust)
        {
            list.Children.Add(Row("\uE7BA", L.T("consent.fullTrustTitle"),
                                  L.T("consent.fullTrustDescription")));
        }
        // The developer-mode note depends only on DeveloperScopeHash being non-null, independent
        // of FullTrust or the script.
        if (manifest.DeveloperScopeHash is not null)
        {
            list.Children.Add(Caption(L.T("consent.devModeNote")));
        }

        foreach (var capability in request.Capabilities)
        {
            var (glyph, label) = DescribeCapability(capability);
            // Single throws unless exactly one manifest permission has this capability, so every
            // capability that WidgetPermissionRequest yields must appear exactly once in
            // manifest.Permissions.
            var scope = manifest.Permissions.Single(permission => permission.Capability == capability).Scope;
            // For http.get, http.post and network.ping, a scope of {"hosts":["x","y"]} gives the
            // detail "x, y". For fs.read, the "paths" array is joined the same way. Any other
            // capability, a missing scope or a missing property gives null, and Row then hides its
            // caption. EnumerateArray throws if the property is not a JSON array.
            string? detail = capability is "http.get" or "http.post" or "network.ping"
                && scope is { } hostsScope && hostsScope.TryGetProperty("hosts", out var hosts)
                    ? string.Join(", ", hosts.EnumerateArray().Select(host => host.GetString()))
                : capability == "fs.read" && scope is { } readScope
                    && readScope.TryGetProperty("paths", out var paths)
                    ? string.Join(", ", paths.EnumerateArray().Select(entry => entry.GetString()))
                    : null;
            list.Children.Add(Row(glyph, label, detail));
        }

        // Each secret gets its own caption with its label and its hosts joined by commas; an empty
        // Hosts collection leaves that part blank.
        foreach (var secret in definition.Secrets)
        {
            list.Children.Add(Caption(L.F("consent.secretItem", secret.Label,
                                          string.Join(", ", secret.Hosts))));
        }

        // The package id and version caption is always added, and always last.
        list.Children.Add(Caption(L.F("consent.packageVersion", manifest.Id, manifest.Version)));
        return list;
    }

    private static Grid Row(string glyph, string label, string? detail, bool emphasized = false)
    {
        // The code below depends on child order: Children[0] must be the FontIcon and Children[1]
        // the StackPanel holding the title and then the note. Reordering the template breaks those
        // casts. The 20-unit first column keeps glyphs aligned across rows.
        var row = (Grid)XamlReader.Load(
            $"<Grid {Ns} ColumnSpacing=\"10\" HorizontalAlignment=\"Stretch\">\n"
            + "    <Grid.ColumnDefinitions><ColumnDefinition Width=\"20\" /><ColumnDefinition Width=\"*\" /></Grid.ColumnDefinitions>\n"
            + "    <FontIcon FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" FontSize=\"14\" VerticalAlignment=\"Top\" HorizontalAlignment=\"Center\" Margin=\"0,1,0,0\"\n"
            + "              Foreground=\"{ThemeResource JaltatecTextSecondaryBrush}\" />\n"
            + "    <StackPanel Grid.Column=\"1\" Spacing=\"1\">\n"
            + "        <TextBlock Style=\"{StaticResource JaltatecPopoverValue}\" HorizontalAlignment=\"Left\" TextAlignment=\"Left\" TextWrapping=\"Wrap\" />\n"
            + "        <TextBlock Style=\"{StaticResource JaltatecPopoverCaption}\" HorizontalAlignment=\"Left\" TextAlignment=\"Left\" TextWrapping=\"Wrap\" />\n"
            + "    </StackPanel>\n"
            + "</Grid>");
        ((FontIcon)row.Children[0]).Glyph = glyph;
        var text = (StackPanel)row.Children[1];
        var title = (TextBlock)text.Children[0];
        title.Text = label;
        if (emphasized)
        {
            title.FontWeight = FontWeights.SemiBold;
        }
        var note = (TextBlock)text.Children[1];
        note.Text = detail ?? string.Empty;
        // Only a null detail collapses the note; an empty string still leaves a visible, empty
        // caption line.
        note.Visibility = detail is null ? Visibility.Collapsed : Visibility.Visible;
        return row;
    }

    private static TextBlock Caption(string text)
    {
        // The doubled braces escape the interpolated string so the XAML gets a literal
        // {StaticResource ...}. The left margin of 30 equals Row's 20-unit icon column plus its
        // 10-unit column spacing, so captions line up with row titles.
        var caption = (TextBlock)XamlReader.Load(
            $"<TextBlock {Ns} Style=\"{{StaticResource JaltatecPopoverCaption}}\" TextWrapping=\"Wrap\" Margin=\"30,0,0,0\" HorizontalAlignment=\"Left\" />");
        caption.Text = text;
        return caption;
    }

    /// <summary>
    /// Unknown capabilities fall through to a fallback glyph with the raw capability string as the
    /// label, so they are still listed. http.get, http.post and network.publicIp share one glyph
    /// and differ only in label.
    /// </summary>
    private static (string Glyph, string Label) DescribeCapability(string capability) => capability switch
    {
        "system.cpu" => ("\uE9D9", L.T("consent.cap.cpu")),
        "system.memory" => ("\uE964", L.T("common.memoryUsage")),
        "system.network" => ("\uE839", L.T("network.traffic")),
        "system.disk" => ("\uEDA2", L.T("consent.cap.disk")),
        "system.uptime" => ("\uE823", L.T("uptime.title")),
        "system.battery" => ("\uE83F", L.T("battery.title")),
        "system.volume" => ("\uE767", L.T("consent.cap.volume")),
        "system.media" => ("\uE8D6", L.T("consent.cap.media")),
        "system.gpu" => ("\uE950", L.T("consent.cap.gpu")),
        "system.bluetooth" => ("\uE702", L.T("consent.cap.bluetooth")),
        "system.privacy" => ("\uE72E", L.T("consent.cap.privacy")),
        "system.focus" => ("\uE708", L.T("consent.cap.focus")),
        "system.keyboard" => ("\uE765", L.T("consent.cap.keyboard")),
        "system.idle" => ("\uE916", L.T("consent.cap.idle")),
        "http.get" => ("\uE774", L.T("consent.cap.httpGet")),
        "http.post" => ("\uE774", L.T("consent.cap.httpPost")),
        "network.publicIp" => ("\uE774", L.T("consent.cap.publicIp")),
        "network.ping" => ("\uE968", L.T("consent.cap.ping")),
        "location.approximate" => ("\uE81D", L.T("consent.cap.location")),
        "weather" => ("\uE753", L.T("consent.cap.weather")),
        "fs.read" => ("\uE8E5", L.T("consent.cap.fsRead")),
        "media.control" => ("\uE768", L.T("consent.cap.mediaControl")),
        "notifications" => ("\uEA8F", L.T("consent.cap.notifications")),
        "images.remote" => ("\uEB9F", L.T("consent.cap.imagesRemote")),
        _ => ("\uE946", capability),
    };
}
