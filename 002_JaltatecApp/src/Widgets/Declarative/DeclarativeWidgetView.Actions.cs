/*
 * Turns widget actions into host work and reads typed values out of popover item JSON for the rest
 * of the view. InvokeAction splits an action of the form "type:argument" into three routes:
 * "script" actions go to the widget's script queue, "media.control" commands go to the host media
 * callback, and other types are resolved through BindingResolver and then run by PerformHostAction
 * on the dispatcher queue. ReadNumber, ReadString and the boolean readers give null, false or a
 * default when a property is missing or has the wrong kind. Every text binding passes through
 * Resolve, so a missed path reaches ReportMissingBinding, which decides whether it is logged
 * against the widget.
 */
using System.Diagnostics;
using System.Text.Json;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Jaltatec_App.Widgets.Declarative;

// Action dispatch and the view's data-reading helpers.
internal sealed partial class DeclarativeWidgetView
{
    /// <summary>
    /// Tone names in the same order as the TextBlocks of the probe panel built in Row, so
    /// ApplyToneBinding can turn a name's index here into a child index; "default" at index 0 maps
    /// to the primary text brush.
    /// </summary>
    private static readonly string[] ToneNames = ["default", "muted", "accent", "success", "warning", "danger"];

    // Returns null when the action is refused; otherwise a task that settles once the action ran.
    private Task<bool>? InvokeAction(string control, string action, JsonElement root, JsonElement? item = null,
        object? value = null)
    {
        // Consent is checked here before anything is queued and again inside the queued host
        // callbacks below, since consent can be withdrawn between the click and the dispatcher
        // running the work.
        if (!_consent.IsAvailable() || !_consent.IsGranted())
        {
            return null;
        }

        // The text before the first colon is the action type and the rest is its argument, so
        // "copy:{item.name}" gives type "copy" and argument "{item.name}", and "a:b:c" gives "a"
        // and "b:c".
        var separator = action.IndexOf(':');
        var type = action[..separator];
        var argument = action[(separator + 1)..];
        if (type == "script")
        {
            // Script actions go to the script queue unresolved, with the item and value alongside
            // so the script sees the row and the input; a missing script gives null, which callers
            // treat as a refusal.
            return _source.Script?.EnqueueAction(control, argument, item, value);
        }

        if (type == "media.control")
        {
            // A media command needs three things: the host callback, a "media.control" capability
            // among the manifest permissions, and an argument the parser accepts. If any one is
            // missing, the action is refused.
            if (_executeMediaCommand is null
                || !_definition.Manifest.Permissions.Any(permission => permission.Capability == "media.control")
                || !WidgetManifestParser.TryParseMediaControlCommand(argument, out var command))
            {
                return null;
            }

            // QueueHostAction reports whether the work was queued; a queued action comes back as
            // an already completed true task, so chips and toggles settle without waiting for the
            // callback's own result.
            return _source.QueueHostAction(control, _button.DispatcherQueue,
                () => _consent.IsAvailable() && _consent.IsGranted() && _executeMediaCommand(command))
                ? Task.FromResult(true)
                : null;
        }

        // Scoping the root to the item lets list-row actions bind the row's own fields in their
        // argument.
        if (item is { } scoped)
        {
            root = BindingResolver.WithItem(root, scoped);
        }

        // From here on the argument is a template resolved against the current data, and a missed
        // binding is reported through Resolve.
        var target = Resolve(argument, root);
        if (type == "open")
        {
            // Only absolute web links without embedded credentials may be opened.
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https")
                || string.IsNullOrWhiteSpace(uri.Host)
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return null;
            }

            // The normalised absolute form is what gets launched, not the raw resolved text.
            target = uri.AbsoluteUri;
        }

        // Types other than open and copy are still queued and only fail inside PerformHostAction,
        // which returns false for them.
        return _source.QueueHostAction(control, _button.DispatcherQueue,
            () => _consent.IsAvailable() && PerformHostAction(type, target))
            ? Task.FromResult(true)
            : null;
    }

    /// <summary>
    /// Runs a queued open or copy on the dispatcher and reports success; any other type or any
    /// thrown exception gives false, so a failing launch or clipboard write doesn't escape into the
    /// queue.
    /// </summary>
    private static bool PerformHostAction(string type, string target)
    {
        try
        {
            if (type == "open")
            {
                var startInfo = new ProcessStartInfo(target) { UseShellExecute = true };
                // Disposing the Process object only releases its handle; the launched program
                // keeps running.
                using var process = Process.Start(startInfo);
            }
            else if (type == "copy")
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(target);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            }
            else
            {
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a finite number for a numeric property of an object; a string such as "12", a number
    /// too large for a double, a missing property or a non-object element all give null.
    /// </summary>
    private static double? ReadNumber(JsonElement raw, string name)
    {
        return raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty(name, out var number)
            && number.ValueKind == JsonValueKind.Number
            && number.TryGetDouble(out var value)
            && double.IsFinite(value)
                ? value
                : null;
    }

    // A "{path}" reads the card's current data the same way every other item reads text.
    private double? ReadNumberAt(JsonElement root, string? path)
    {
        // Braces and surrounding spaces are stripped, so "{ cpu.load }" and "cpu.load" name the
        // same path.
        path = path?.Trim().TrimStart('{').TrimEnd('}').Trim();
        // A blank path is not reported as a missing binding; only a non-empty path that fails to
        // give a finite number is.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        if (BindingResolver.TryResolveElement(root, path!, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out var value)
            && double.IsFinite(value))
        {
            return value;
        }

        // A path that resolves to a string or another non-numeric kind is reported the same way as
        // one that doesn't exist.
        ReportMissingBinding(path!);
        return null;
    }

    private TextBlock Text(string? template, string style, bool wrap, string? tone = null,
        JsonElement? typography = null)
    {
        // The tone colour is baked into the XAML string, so it is fixed for the block's lifetime
        // while the text follows the data.
        var color = ToneAttribute(tone);
        var block = (TextBlock)XamlReader.Load($$"""
            <TextBlock {{Ns}} Style="{StaticResource {{style}}}" TextWrapping="{{(wrap ? "Wrap" : "NoWrap")}}" {{color}} />
            """);
        // Keep the style's own font so typography overrides can fall back to it.
        var defaultFontSize = block.FontSize;
        var defaultFontFamily = block.FontFamily;

        // The updater runs on every popover refresh; without typography it only rebinds the text.
        _popoverUpdaters.Add(root =>
        {
            SetText(block, Resolve(template, root));
            if (typography is not { } raw)
            {
                return;
            }
            var resolved = ReadTextStyle(raw, root);
            block.FontFamily = resolved.Family ?? defaultFontFamily;
            // When the item sets a fontSize, the resolved style's BodySize applies; with none, the
            // size falls back to the one captured from the XAML style above.
            block.FontSize = resolved.FontSize is null ? defaultFontSize : resolved.BodySize;
        });

        return block;
    }

    /// <summary>
    /// Each typography field is an optional template, so a binding can pick the font; results are
    /// trimmed and lower-cased before WidgetTextStyle.From reads them, and blank or dash results
    /// count as absent.
    /// </summary>
    private WidgetTextStyle ReadTextStyle(JsonElement raw, JsonElement root)
        => WidgetTextStyle.From(
            ResolveOptional(ReadString(raw, "fontFamily"), root)?.Trim().ToLowerInvariant(),
            ResolveOptional(ReadString(raw, "fontSize"), root)?.Trim().ToLowerInvariant(),
            ResolveOptional(ReadString(raw, "lineHeight"), root)?.Trim().ToLowerInvariant());

    /// <summary>
    /// Reads a flag that may be a literal or a template. Example: "{state.busy}" resolving to "
    /// TRUE " is trimmed and matches bool.TrueString case-insensitively, giving true; literal
    /// false, numbers, null and a missing property give false.
    /// </summary>
    private bool ReadFlag(JsonElement raw, string name, JsonElement root)
    {
        if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty(name, out var property))
        {
            return false;
        }

        return property.ValueKind switch
        {
            // Contextual loading stores `true` or `false`; quoted bindings remain equivalent.
            JsonValueKind.String => Resolve(property.GetString(), root).Trim().Equals(
                bool.TrueString,
                StringComparison.OrdinalIgnoreCase),
            JsonValueKind.True => true,
            _ => false,
        };
    }

    // A small indeterminate ring, hidden until an item reports loading.
    private static ProgressRing NewLoadingRing(double size) => new()
    {
        Width = size,
        Height = size,
        IsActive = true,
        IsIndeterminate = true,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    // A sparkline drawn with the same polyline helper as the settings metrics. `max` pins the scale
    // for metrics that aren't relative to their own recent history (a percentage, a fraction).
    private FrameworkElement Chart(WidgetPopoverItem item)
    {
        var raw = item.Raw;
        // The series path comes from a "series" string, or else from the item's value; "field"
        // picks one property out of each object entry.
        var series = ReadString(raw, "series") ?? item.Value;
        var field = ReadString(raw, "field");
        // A numeric "max" fixes the vertical scale; anything else leaves it to auto-scaling.
        var fixedMax = raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty("max", out var maxProperty)
            && maxProperty.ValueKind == JsonValueKind.Number
                ? maxProperty.GetDouble()
                : (double?)null;

        var body = (StackPanel)XamlReader.Load($$"""
            <StackPanel {{Ns}} Spacing="4">
                <TextBlock Style="{StaticResource JaltatecPopoverSubheader}" />
                <Grid Height="{{ChartHeight}}" Margin="0,2,0,0">
                    <Border Height="1" VerticalAlignment="Center" Background="{ThemeResource JaltatecChartGridLineBrush}" IsHitTestVisible="False" />
                    <Border Height="1" VerticalAlignment="Bottom" Background="{ThemeResource JaltatecChartGridLineBrush}" IsHitTestVisible="False" />
                    <Canvas Height="{{ChartHeight}}" Width="{{ChartWidth}}" HorizontalAlignment="Center" Background="Transparent">
                        <Polyline Stroke="{ThemeResource JaltatecChartPrimarySeriesBrush}" StrokeThickness="1.5"
                                  StrokeLineJoin="Round" StrokeStartLineCap="Round" StrokeEndLineCap="Round" />
                    </Canvas>
                </Grid>
            </StackPanel>
            """);
        // Children are read by their XAML position: the title, then the grid whose third child is
        // the canvas holding the polyline.
        var title = (TextBlock)body.Children[0];
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        var canvas = (Canvas)((Grid)body.Children[1]).Children[2];
        var line = (Polyline)canvas.Children[0];

        // Title-less chart: hide the title rather than showing an empty line.
        if (string.IsNullOrEmpty(item.Text) && string.IsNullOrEmpty(item.Label))
        {
            title.Visibility = Visibility.Collapsed;
        }

        _popoverUpdaters.Add(root =>
        {
            // Text wins over Label for the chart title.
            SetText(title, Resolve(item.Text ?? item.Label, root));
            // A literal or bound "series" array is tried first; an Undefined result falls back to
            // a literal or bound "value" array.
            var data = ReadArray(item.Raw, "series", root, series);
            if (data.ValueKind == JsonValueKind.Undefined)
            {
                data = ReadArray(item.Raw, "value", root);
            }
            // Example: entries [{"v":2},{"v":5},{"v":3}] with field "v" give [2, 5, 3], so without
            // max the scale tops out at 5; an empty series gives a top of 0.
            var values = ReadSeries(data, field);
            // Auto-scale by default, but keep a 1e-9 floor so an all-zero series doesn't divide by
            // zero into a line of NaNs.
            var top = fixedMax ?? (values.Count > 0 ? Math.Max(values.Max(), 1e-9) : 0);
            // Two points is the minimum shape that reads as a trend rather than a dot.
            MetricGraph.Update(canvas, line, values, Math.Max(values.Count, 2), top, v => v);
        });

        return body;
    }

    /// <summary>
    /// A non-array element gives an empty list. With a field, entries that aren't objects or lack
    /// the field are skipped; without one, each entry itself must be a number. Non-numeric and
    /// non-finite values are dropped silently.
    /// </summary>
    private static List<double> ReadSeries(JsonElement element, string? field)
    {
        var values = new List<double>();
        if (element.ValueKind != JsonValueKind.Array)
        {
            return values;
        }

        foreach (var entry in element.EnumerateArray())
        {
            var value = entry;
            if (!(string.IsNullOrEmpty(field)
                || (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(field, out value))))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out var number)
                && double.IsFinite(number))
            {
                values.Add(number);
            }
        }

        // Only the newest MaxChartPoints values are kept: 150 numbers keep indices 30 through 149.
        return values.Count > MaxChartPoints
            ? values[^MaxChartPoints..]
            : values;
    }

    /// <summary>
    /// Only a JSON string counts; a number or boolean under the name gives null rather than text.
    /// </summary>
    private static string? ReadString(JsonElement raw, string name)
    {
        return raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>
    /// True only for a literal JSON true; a string "true" or a missing property gives false.
    /// </summary>
    private static bool ReadBoolean(JsonElement raw, string name)
    {
        return raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Like ReadBoolean, but a missing or non-boolean property gives the caller's default, so Row's
    /// ellipsis stays on unless set to false.
    /// </summary>
    private static bool ReadBooleanDefault(JsonElement raw, string name, bool defaultValue)
        => raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : defaultValue;

    // Blank values and the placeholder dash both count as absent in optional positions.
    private string? ResolveOptional(string? template, JsonElement root)
    {
        // A null or empty template is absent without being resolved, so no missing binding is
        // reported for it.
        if (string.IsNullOrEmpty(template))
        {
            return null;
        }

        var value = Resolve(template, root);
        return string.IsNullOrWhiteSpace(value) || value == "—" ? null : value;
    }

    private JsonElement ReadArray(JsonElement raw, string name, JsonElement root, string? path = null)
    {
        // A literal array in the item wins over any binding.
        if (raw.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array)
        {
            return element;
        }

        // The path comes from the caller or from the property's own string, with braces stripped;
        // e.g. "source": "{feed.entries}" resolves "feed.entries".
        path = (path ?? ReadString(raw, name))?.Trim().TrimStart('{').TrimEnd('}').Trim();
        if (string.IsNullOrEmpty(path))
        {
            return default;
        }

        // A path that resolves to a non-array is reported, but the element is still returned and
        // callers check its kind; an unresolved path gives a default element of kind Undefined.
        var resolved = BindingResolver.TryResolveElement(root, path!, out var value);
        if (!resolved || value.ValueKind != JsonValueKind.Array)
        {
            ReportMissingBinding(path!);
        }
        return resolved ? value : default;
    }

    /// <summary>
    /// An unknown tone uses the fallback brush. With no fallback, the result is an empty string and
    /// the attribute drops out of the XAML. "warning" gives Foreground="{ThemeResource
    /// JaltatecMeterWarningBrush}".
    /// </summary>
    private static string ToneAttribute(string? tone, string property = "Foreground", string? fallback = null)
    {
        var brush = tone switch
        {
            "muted" => "JaltatecTextTertiaryBrush",
            "accent" => "JaltatecAccentBrush",
            "success" => "JaltatecBatteryChargingBrush",
            "warning" => "JaltatecMeterWarningBrush",
            "danger" => "JaltatecSettingsDangerBrush",
            _ => fallback,
        };
        // Example: tone "danger" with property "Background" gives Background="{ThemeResource
        // JaltatecSettingsDangerBrush}".
        return brush is null ? string.Empty : $"{property}=\"{{ThemeResource {brush}}}\"";
    }

    // Every text position goes through here, so one missed binding is counted and attributed in
    // the widget's diagnostics rather than being invisible at every call site.
    private string Resolve(string? template, JsonElement root)
    {
        // The stored delegate is passed so every call hands BindingResolver the same
        // missing-binding handler.
        return BindingResolver.Resolve(template, root, onMissing: _reportMissingBinding);
    }

    // Misses inside a data envelope that is still pending stay quiet; every other miss counts
    // against the widget.
    private void ReportMissingBinding(string path)
    {
        // Misses are judged against the source's current snapshot, not against the root that was
        // being resolved.
        var snapshot = _source.Current;
        // While the whole snapshot is loading or stale, and for the envelope metadata paths
        // $errorCode and $sampledAt, a miss is expected and not logged.
        if (snapshot.Status is WidgetStatus.Loading or WidgetStatus.Stale
            || path.EndsWith(".$errorCode", StringComparison.Ordinal)
            || path.EndsWith(".$sampledAt", StringComparison.Ordinal))
        {
            return;
        }
        var dot = path.IndexOf('.');
        // The first path segment names a top-level payload field: "weather.temp" checks
        // payload.weather.
        var name = dot >= 0 ? path[..dot] : path;
        if (snapshot.Payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.Object
            && field.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String)
        {
            // Only explicitly *pending* envelopes are quiet; an unknown status is a real defect.
            var value = status.GetString();
            // A "loading" or "unavailable" envelope silences misses beneath it, except under the
            // "settings" field, whose misses are still logged.
            if (value is "loading" or "unavailable")
            {
                if (name != "settings")
                {
                    return;
                }
            }
        }
        _source.Log(WidgetLogLevel.Warning, "binding", $"No usable value for binding '{path}'.");
    }

    /// <summary>
    /// Assigning only on change keeps refreshes that carry the same text from resetting the block's
    /// Text.
    /// </summary>
    private static void SetText(TextBlock block, string text)
    {
        if (!string.Equals(block.Text, text, StringComparison.Ordinal))
        {
            block.Text = text;
        }
    }
}
