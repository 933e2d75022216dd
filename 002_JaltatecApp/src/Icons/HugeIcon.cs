using Jaltatec.Widgets.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Text;

namespace Jaltatec_App.Icons;

/// <summary>
/// An icon control that draws its mark as live <see cref="Shape"/> elements —
/// a programmatic <see cref="Canvas"/> of <c>Path</c>/<c>Rectangle</c>/<c>Ellipse</c>
/// shapes taken from <see cref="HugeIconData"/>.
/// </summary>
public sealed class HugeIcon : ContentControl
{
    /// <summary>Icon name in the 24 × 24 viewBox set, or null for no icon.</summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(HugeIcon),
            new PropertyMetadata(null, (d, _) => ((HugeIcon)d).Render()));

    /// <summary>Stroke thickness in viewBox units. Defaults to 1.75.</summary>
    public static readonly DependencyProperty StrokeWidthProperty =
        DependencyProperty.Register(nameof(StrokeWidth), typeof(double), typeof(HugeIcon),
            new PropertyMetadata(DefaultStrokeWidth, (d, _) => ((HugeIcon)d).Render()));

    /// <summary>The default <see cref="StrokeWidth"/>.</summary>
    public const double DefaultStrokeWidth = 1.75;

    // Rasterisation cache for IconElement — keyed by name, theme, and raster
    // scale so each combination rasterises at most once per app lifetime.
    // Bounded so scale or theme churn cannot grow it without limit; cleared
    // wholesale on overflow, since entries simply re-rasterise on next use.
    private const int MaxSvgCacheEntries = 64;

    private static readonly Dictionary<(string Name, ElementTheme Theme, double Scale), SvgImageSource> SvgCache = [];

    private string? _renderedIcon;
    private double _renderedStrokeWidth;
    private double _renderedSize;

    // Property-changed registration tokens. Held as fields so we can remove
    // the handlers on Unloaded and register them again on Loaded.
    private long _fontSizeToken;
    private long _foregroundToken;

    private CustomWidgetIcon? _customIcon;
    private WidgetIconResult? _customResult;
    private long _customVersion;

    // Shapes emitted by the last Render, with flags saying whether each
    // shape's stroke and fill take the foreground. Recorded so a later
    // foreground change can recolour them without rebuilding the canvas.
    private readonly List<(Shape Shape, bool Stroke, bool Fill)> _boundShapes = [];

    /// <summary>
    /// Creates a new <see cref="HugeIcon"/>. The parameterless constructor is
    /// required for XAML.
    /// </summary>
    public HugeIcon()
    {
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        // The Raw view hides the icon from the control and content views of UI Automation.
        HideFromAutomation();
        RegisterCallbacks();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ApplySize();
    }

    private void RegisterCallbacks()
    {
        // A non-zero token means the handler is already registered. Loaded after construction
        // therefore does not register it a second time.
        if (_fontSizeToken == 0)
            _fontSizeToken = RegisterPropertyChangedCallback(FontSizeProperty, (_, _) => ApplySize());
        if (_foregroundToken == 0)
            _foregroundToken = RegisterPropertyChangedCallback(ForegroundProperty, (_, _) => ApplyForeground());
    }

    private void UnregisterCallbacks()
    {
        // Idempotent: a zero token means the handler is not registered, so a
        // repeated unregister is a no-op.
        if (_fontSizeToken != 0)
        {
            UnregisterPropertyChangedCallback(FontSizeProperty, _fontSizeToken);
            _fontSizeToken = 0;
        }
        if (_foregroundToken != 0)
        {
            UnregisterPropertyChangedCallback(ForegroundProperty, _foregroundToken);
            _foregroundToken = 0;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RegisterCallbacks();
        // FontSize or Foreground changes made while unloaded were not observed, so both are
        // re-applied here.
        ApplySize();
        ApplyForeground();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => UnregisterCallbacks();

    /// <summary>Icon name in the 24 × 24 viewBox set.</summary>
    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Stroke thickness in viewBox units. Defaults to <see cref="DefaultStrokeWidth"/>.</summary>
    public double StrokeWidth
    {
        get => (double)GetValue(StrokeWidthProperty);
        set => SetValue(StrokeWidthProperty, value);
    }

    private void HideFromAutomation()
    {
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    /// <summary>
    /// For example, FontSize 14 gives Round(16.1) = 16. Math.Round rounds midpoints to even, and
    /// the floor of 1 keeps a zero FontSize from producing a zero-sized control.
    /// </summary>
    private double ComputeSize() => Math.Max(1, Math.Round(FontSize * 1.15));

    private void ApplySize()
    {
        var size = ComputeSize();
        Width = size;
        Height = size;
        // Re-render so the content matches the new size.
        if (_renderedIcon is not null || _customResult is not null)
        {
            // The constructor also calls this before anything is rendered. The guard skips
            // rendering until an icon exists, then only when the size actually changed.
            if (!size.Equals(_renderedSize)) Render();
        }
    }

    /// <summary>
    /// Custom author-supplied glyph. Assigning one replaces the packaged
    /// <see cref="Icon"/>; assigning null returns to the packaged icon.
    /// </summary>
    public CustomWidgetIcon? CustomIcon
    {
        get => _customIcon;
        set
        {
            if (Equals(value, _customIcon)) return;
            _customIcon = value;
            _customResult = null;
            // Clearing this forces Render to rebuild the packaged icon when CustomIcon returns to
            // null, even if Icon itself did not change.
            _renderedIcon = null;
            // ComputeSize is always at least 1, so a zero size never matches and the next Render
            // or ShowCustom cannot short-circuit.
            _renderedSize = 0;
            if (value is null)
            {
                Content = null;
                Render();
            }
            else LoadCustom(value);
        }
    }

    private async void LoadCustom(CustomWidgetIcon request)
    {
        // Each load takes a fresh version. Any earlier load still awaiting sees a mismatch when it
        // resumes.
        var version = ++_customVersion;
        // The previous canvas is dropped here, so its shapes must not be recoloured later.
        _boundShapes.Clear();
        Content = null;
        WidgetIconResult result;
        try
        {
            result = await WidgetIconLoader.LoadAsync(
                request.Manifest, request.PackageDirectory, request.Source);
        }
        catch (Exception)
        {
            result = WidgetIconResult.Fail("icon.unavailable");
        }
        // A newer CustomIcon assignment or reload bumps the version or replaces the request, so a
        // load that finishes late is dropped instead of overwriting the newer icon.
        if (version != _customVersion || !ReferenceEquals(request, _customIcon)) return;
        if (!result.IsSuccess)
        {
            request.Failed?.Invoke(result.ErrorCode ?? "icon.unavailable");
            return;
        }
        _customResult = result;
        ShowCustom();
    }

    private void ShowCustom()
    {
        if (_customResult is not { Bytes: { } bytes }) return;
        var size = ComputeSize();
        // Without a XamlRoot the raster assumes scale 2.0. The Max keeps the scale at 1 or more.
        var rasterization = Math.Max(1, XamlRoot?.RasterizationScale ?? 2.0);
        // For example, size 16 at scale 1.5 gives 24 pixels. Never fewer than 16.
        var pixels = Math.Max(16, (int)Math.Ceiling(size * rasterization));
        var image = new Image { Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // Tinting always starts from the stored bytes, so each foreground change re-tints the
        // original file rather than a tinted copy.
        var output = _customResult.IsSvg ? Encoding.UTF8.GetBytes(Tint(Encoding.UTF8.GetString(bytes))) : bytes;
        using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(output);
            // The bytes must be in the stream before SetSourceAsync reads it.
            writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            // Detaching keeps the stream open when the writer is disposed, because the image
            // source still reads it.
            writer.DetachStream();
        }
        if (_customResult.IsSvg)
        {
            var source = new SvgImageSource { RasterizePixelWidth = pixels, RasterizePixelHeight = pixels };
            image.Source = source;
            _ = source.SetSourceAsync(stream).AsTask().ContinueWith(t =>
            {
                // Reading the exception marks a failed load as observed. The stream is disposed
                // only after loading finishes, whether it succeeded or failed.
                _ = t.Exception;
                stream.Dispose();
            }, TaskScheduler.Default);
        }
        else
        {
            // Physical decoding matches the pixel count computed from the rasterization scale
            // above.
            var source = new BitmapImage { DecodePixelWidth = pixels, DecodePixelType = DecodePixelType.Physical };
            image.Source = source;
            _ = source.SetSourceAsync(stream).AsTask().ContinueWith(t =>
            {
                _ = t.Exception;
                stream.Dispose();
            }, TaskScheduler.Default);
        }
        Content = image;
        _renderedSize = size;
    }

    private string Tint(string svg)
    {
        // Any brush that is not a SolidColorBrush falls back to white. Alpha is dropped from the
        // hex colour.
        var color = (Foreground as SolidColorBrush)?.Color ?? Microsoft.UI.Colors.White;
        var css = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        // Only substitute currentColor when the file used it. Injecting a
        // fallback fill onto a tintable outline icon (Lucide-style) would
        // flood it and merge the figure; one without explicit paint gets
        // the colour as a root fill.
        if (svg.Contains("currentColor", StringComparison.OrdinalIgnoreCase))
        {
            return System.Text.RegularExpressions.Regex.Replace(
                svg, "currentColor", css, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        // Any occurrence of "fill" or "stroke" anywhere in the text counts as explicit paint.
        if (svg.Contains("fill", StringComparison.OrdinalIgnoreCase)
            || svg.Contains("stroke", StringComparison.OrdinalIgnoreCase)) return svg;
        var svgTag = svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
        // Offset 4 places the attribute right after the "<svg" tag name. Text without an svg tag
        // is returned unchanged.
        return svgTag >= 0 ? svg.Insert(svgTag + 4, $" fill=\"{css}\"") : svg;
    }

    private bool TintsWithForeground
    {
        // currentColor or an SVG without explicit paint takes the Foreground,
        // so a theme change has to reach the icon. SVG with its own paint
        // keeps its authored colours.
        get
        {
            if (_customResult is { IsSvg: true, Bytes: { } bytes })
            {
                var svg = Encoding.UTF8.GetString(bytes);
                // && binds tighter than ||, so this reads currentColor OR (no fill AND no stroke).
                // It must stay in step with the rules in Tint.
                return svg.Contains("currentColor", StringComparison.OrdinalIgnoreCase)
                    || !svg.Contains("fill", StringComparison.OrdinalIgnoreCase)
                    && !svg.Contains("stroke", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }

    private void Render()
    {
        if (_customIcon is not null)
        {
            // While a custom icon is set, Icon and StrokeWidth are ignored. Only a size change
            // re-shows the custom image.
            if (_customResult is not null && !ComputeSize().Equals(_renderedSize)) ShowCustom();
            return;
        }
        var icon = Icon;
        var strokeWidth = StrokeWidth;
        var size = ComputeSize();
        if (icon == _renderedIcon && strokeWidth.Equals(_renderedStrokeWidth) && size.Equals(_renderedSize)) return;

        _boundShapes.Clear(); // the canvas being replaced drops the previous shapes

        if (icon is null || !HugeIconData.Icons.TryGetValue(icon, out var shapes))
        {
            Content = null;
            // The rendered state is recorded even for a null or unknown name, so repeated calls
            // stay no-ops.
            _renderedIcon = icon;
            _renderedStrokeWidth = strokeWidth;
            _renderedSize = size;
            return;
        }

        // Data is in a 24 × 24 viewBox; scale to the actual render size.
        var scale = size / 24;

        var canvas = new Canvas { Width = size, Height = size };

        foreach (var shape in shapes)
        {
            Shape uiShape;
            switch (shape.Shape)
            {
                case HugeIconShape.Path:
                    // Path geometry: F1 = NonZero, F0 = EvenOdd (outer ring
                    // minus inner circle gives the ring hole).
                    var geometry = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(
                        typeof(Geometry), (shape.EvenOdd ? "F0 " : "F1 ") + shape.Data!);
                    geometry.Transform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
                    uiShape = new Microsoft.UI.Xaml.Shapes.Path { Data = geometry };
                    break;
                case HugeIconShape.Rect:
                    uiShape = new Rectangle
                    {
                        Width = shape.Width * scale,
                        Height = shape.Height * scale,
                        RadiusX = shape.RadiusX * scale,
                        RadiusY = shape.RadiusY * scale,
                    };
                    Canvas.SetLeft(uiShape, shape.X * scale);
                    Canvas.SetTop(uiShape, shape.Y * scale);
                    break;
                default: // Ellipse
                    uiShape = new Ellipse
                    {
                        Width = shape.RadiusX * 2 * scale,
                        Height = shape.RadiusY * 2 * scale,
                    };
                    // Ellipse's X/Y is its bounding-box top-left; HugeIcon's is
                    // the center, so offset by the radii for centering.
                    Canvas.SetLeft(uiShape, (shape.X - shape.RadiusX) * scale);
                    Canvas.SetTop(uiShape, (shape.Y - shape.RadiusY) * scale);
                    break;
            }

            if (shape.Stroke)
            {
                // Stroke width scales with the icon. The default 1.75 at size 16 becomes about
                // 1.17 px.
                uiShape.StrokeThickness = strokeWidth * scale;
                uiShape.StrokeStartLineCap = PenLineCap.Round;
                uiShape.StrokeEndLineCap = PenLineCap.Round;
                uiShape.StrokeLineJoin = PenLineJoin.Round;
                // Paint is assigned by ApplyForeground so a later theme change
                // reaches icons that inherit the control's Foreground.
            }

            _boundShapes.Add((uiShape, shape.Stroke, shape.Fill));

            uiShape.Opacity = shape.Opacity;
            canvas.Children.Add(uiShape);
        }

        Content = canvas;
        // Paint is applied only after the new canvas is content and all shapes are recorded.
        ApplyForeground();
        _renderedIcon = icon;
        _renderedStrokeWidth = strokeWidth;
        _renderedSize = size;
    }

    private void ApplyForeground()
    {
        if (_customIcon is not null)
        {
            // Only SVG that uses currentColor or carries no explicit paint
            // adopts the caller's colour; other custom art keeps its own.
            if (TintsWithForeground) ShowCustom();
            return;
        }
        var foreground = Foreground;
        foreach (var (shape, stroke, fill) in _boundShapes)
        {
            if (stroke) shape.Stroke = foreground;
            if (fill) shape.Fill = foreground;
        }
    }

    /// <summary>
    /// Build an <see cref="IconElement"/> for consumers that require the
    /// IconElement surface. Rasterises the SVG once per (name, theme, scale)
    /// and caches the result.
    /// </summary>
    public static IconElement? CreateIconElement(string name, ElementTheme theme, double? rasterizationScale = null)
    {
        if (!HugeIconData.Icons.TryGetValue(name, out var shapes)) return null;

        // Default to a generous rasterisation target so the cached SVG still
        // looks crisp on hi-DPI panels. A monitor-specific XamlRoot scale lets
        // each display use a raster sized for its own resolution.
        var scale = rasterizationScale is > 0
            ? Math.Max(16, Math.Ceiling(16 * rasterizationScale.Value))
            : 64;
        // For example, a scale of 1.5 gives 24 pixels, 0.5 is raised to 16, and null or a
        // non-positive value gives 64.
        var key = (name, theme, scale);
        if (SvgCache.TryGetValue(key, out var cached))
        {
            // Each call gets its own ImageIcon sharing the cached source, because one element can
            // only have one parent.
            return new ImageIcon { Source = cached };
        }

        // The colour is baked into the raster and cannot follow Foreground. This is why the theme
        // is part of the cache key.
        var fg = theme == ElementTheme.Dark ? "#FFFFFF" : "#1A1A1A";
        // Invariant culture keeps decimals like 1.75 written with a dot, as SVG requires.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\">");
        foreach (var s in shapes)
        {
            var attrs = string.Format(inv,
                " stroke=\"{0}\" fill=\"{1}\" stroke-width=\"{2}\" stroke-linecap=\"round\" stroke-linejoin=\"round\" opacity=\"{3}\"{4}",
                s.Stroke ? fg : "none",
                s.Fill ? fg : "none",
                DefaultStrokeWidth,
                s.Opacity,
                s.EvenOdd ? " fill-rule=\"evenodd\"" : string.Empty);
            sb.Append(s.Shape switch
            {
                HugeIconShape.Path => $"<path d=\"{s.Data}\"{attrs}/>",
                HugeIconShape.Rect => string.Format(inv,
                    "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" rx=\"{4}\" ry=\"{5}\"{6}/>",
                    s.X, s.Y, s.Width, s.Height, s.RadiusX, s.RadiusY, attrs),
                _ => string.Format(inv,
                    "<ellipse cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\"{4}/>",
                    s.X, s.Y, s.RadiusX, s.RadiusY, attrs),
            });
        }
        sb.Append("</svg>");

        var src = new SvgImageSource { RasterizePixelWidth = scale, RasterizePixelHeight = scale };
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        try
        {
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteString(sb.ToString());
                _ = writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                _ = writer.DetachStream();
            }
            _ = src.SetSourceAsync(stream).AsTask().ContinueWith(t =>
            {
                _ = t.Exception;
                stream.Dispose();
            }, TaskScheduler.Default);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        // ImageIcons already handed out keep their own source references after the clear.
        if (SvgCache.Count >= MaxSvgCacheEntries) SvgCache.Clear();
        SvgCache[key] = src;

        return new ImageIcon { Source = src };
    }
}
