/*
 * Builds the privacy popover that shows which apps are using the microphone and camera. Update
 * takes a PrivacyState and a map from app identifier to icon file path. It redraws the hero
 * header, shows or hides the microphone, camera and empty sections, and rebuilds each app list.
 * Every row it creates registers an IconSlot in _iconSlots. That lets ApplyIcons fill in icons
 * that arrive later, and lets the Loaded handler re-decode them at the real display scale, without
 * rebuilding rows. The settings buttons open nothing themselves; they raise SettingsRequested with
 * a settings URI.
 */
using System;
using System.Collections.Generic;
using Jaltatec.Core.Localization;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Jaltatec_App.Widgets.Privacy;

public sealed partial class PrivacyPopover : UserControl
{
    /// <summary>
    /// These URIs are handed to SettingsRequested subscribers; the popover never launches them
    /// itself.
    /// </summary>
    private const string MicrophoneSettingsUri = "ms-settings:privacy-microphone";
    private const string WebcamSettingsUri = "ms-settings:privacy-webcam";
    private const double AppIconSizeDip = 16;
    /// <summary>
    /// Holds one slot per row currently on screen. Update clears it before rebuilding, so
    /// ApplyIcons and the DPI refresh only touch rows that still exist.
    /// </summary>
    private readonly List<IconSlot> _iconSlots = [];
    /// <summary>
    /// Kept so that PrivacySettingsButton_Click can pick a settings page after Update has returned.
    /// </summary>
    private PrivacyState _state = PrivacyState.Empty;

    public PrivacyPopover()
    {
        InitializeComponent();
        // The hero shows the idle state until the first Update call.
        UpdateHero(PrivacyState.Empty);
        // Before loading, XamlRoot may be null, so icons are decoded at scale 1.0. Once the
        // control is loaded they are decoded again at the actual rasterization scale.
        Loaded += (_, _) => RefreshIconsForCurrentDpi();
    }

    /// <summary>Decode pixel size for app icons, matching WinUI's physical-pixel rasterization scale.</summary>
    private int GetIconDecodePixels()
    {
        double scale = XamlRoot?.RasterizationScale ?? 1.0;
        // For example, scale 1.5 gives ceil(16 × 1.5) = 24 and scale 1.25 gives 20. A missing
        // XamlRoot gives 16, and the floor of 16 keeps scales below 1 from shrinking the decode.
        return Math.Max(16, (int)Math.Ceiling(AppIconSizeDip * scale));
    }

    /// <summary>Re-decode app icons to their current native size if the DPI scale changed since they were applied.</summary>
    private void RefreshIconsForCurrentDpi()
    {
        int decodePixels = GetIconDecodePixels();
        foreach (IconSlot slot in _iconSlots)
        {
            // Slots showing the fallback have a null path and are skipped. Only loaded bitmaps
            // whose decode size no longer matches are decoded again.
            if (slot.AppliedIconPath != null && slot.AppliedDecodePixels != decodePixels)
                SetSlotIcon(slot, slot.AppliedIconPath);
        }
    }

    public event Action<string>? SettingsRequested;

    public void Update(PrivacyState state, IReadOnlyDictionary<string, string> iconPaths)
    {
        _state = state;
        // The old slots point at Images in rows that PopulateList is about to remove.
        _iconSlots.Clear();
        UpdateHero(state);

        Visibility microphoneVisibility = state.MicrophoneInUse ? Visibility.Visible : Visibility.Collapsed;
        Visibility cameraVisibility = state.CameraInUse ? Visibility.Visible : Visibility.Collapsed;
        // The empty section appears only when neither device is in use.
        Visibility emptyVisibility = state.AnyInUse ? Visibility.Collapsed : Visibility.Visible;

        MicrophoneDivider.Visibility = microphoneVisibility;
        MicrophoneSection.Visibility = microphoneVisibility;
        CameraDivider.Visibility = cameraVisibility;
        CameraSection.Visibility = cameraVisibility;
        EmptyDivider.Visibility = emptyVisibility;
        EmptySection.Visibility = emptyVisibility;

        // Rows whose identifier already has a path get their icon straight away; the rest show the
        // fallback until ApplyIcons supplies one.
        PopulateList(MicrophoneList, state.MicrophoneApps, iconPaths);
        PopulateList(CameraList, state.CameraApps, iconPaths);
    }

    /// <summary>
    /// Slots whose identifier is absent from the map are left as they are, not reset to the
    /// fallback.
    /// </summary>
    public void ApplyIcons(IReadOnlyDictionary<string, string> iconPaths)
    {
        foreach (IconSlot slot in _iconSlots)
        {
            if (iconPaths.TryGetValue(slot.Identifier, out string? iconPath))
                SetSlotIcon(slot, iconPath);
        }
    }

    private void UpdateHero(PrivacyState state)
    {
        Microsoft.UI.Xaml.Style warmStyle = (Microsoft.UI.Xaml.Style)Resources["ToneWarmIconStyle"];
        Microsoft.UI.Xaml.Style neutralStyle = (Microsoft.UI.Xaml.Style)Resources["ToneNeutralIconStyle"];
        string heroStateText;
        string subtitle;

        // With both devices in use, the camera is the primary icon at size 32 and the mic is shown
        // beside it. Every other branch uses size 36 and collapses the secondary icon without
        // changing its glyph.
        if (state.CameraInUse && state.MicrophoneInUse)
        {
            HeroPrimaryIcon.Icon = "Camera01Icon";
            HeroPrimaryIcon.FontSize = 32;
            HeroPrimaryIcon.Style = warmStyle;
            HeroSecondaryIcon.Icon = "Mic01Icon";
            HeroSecondaryIcon.Style = warmStyle;
            HeroSecondaryIcon.Visibility = Visibility.Visible;
            heroStateText = L.T("privacy.inUse");
            subtitle = L.T("privacy.cameraAndMic");
        }
        else if (state.CameraInUse)
        {
            HeroPrimaryIcon.Icon = "Camera01Icon";
            HeroPrimaryIcon.FontSize = 36;
            HeroPrimaryIcon.Style = warmStyle;
            HeroSecondaryIcon.Visibility = Visibility.Collapsed;
            heroStateText = L.T("privacy.inUse");
            subtitle = L.T("privacy.camera");
        }
        else if (state.MicrophoneInUse)
        {
            HeroPrimaryIcon.Icon = "Mic01Icon";
            HeroPrimaryIcon.FontSize = 36;
            HeroPrimaryIcon.Style = warmStyle;
            HeroSecondaryIcon.Visibility = Visibility.Collapsed;
            heroStateText = L.T("privacy.inUse");
            subtitle = L.T("privacy.microphone");
        }
        else
        {
            HeroPrimaryIcon.Icon = "LockIcon";
            HeroPrimaryIcon.FontSize = 36;
            HeroPrimaryIcon.Style = neutralStyle;
            HeroSecondaryIcon.Visibility = Visibility.Collapsed;
            heroStateText = L.T("privacy.idle");
            subtitle = L.T("privacy.noApps");
        }

        // The counts come from the app lists, so they can differ from the in-use flags that chose
        // the branch above.
        string heroSummary = L.F("privacy.heroSummary", state.MicrophoneApps.Count, state.CameraApps.Count);
        HeroStateText.Text = heroStateText;
        HeroSubtitleText.Text = subtitle;
        HeroSummaryText.Text = heroSummary;
        // Screen readers get the title, state, subtitle and summary as one combined name.
        AutomationProperties.SetName(HeroPanel, $"{L.T("privacy.title")}, {heroStateText}, {subtitle}, {heroSummary}");
    }

    private void PopulateList(StackPanel container, MetricSeries<PrivacyAppUsage> apps, IReadOnlyDictionary<string, string> iconPaths)
    {
        container.Children.Clear();
        Microsoft.UI.Xaml.Style dividerStyle = (Microsoft.UI.Xaml.Style)Resources["SectionDividerStyle"];
        for (int i = 0; i < apps.Count; i++)
        {
            // Dividers go only between rows, so three apps give three rows and two dividers.
            if (i > 0)
                container.Children.Add(new Border { Style = dividerStyle });

            PrivacyAppUsage usage = apps[i];
            // If the identifier is missing, iconPath stays null and the row gets the fallback
            // icon.
            iconPaths.TryGetValue(usage.Identifier, out string? iconPath);
            container.Children.Add(CreateAppRow(usage, iconPath));
        }
    }

    private Border CreateAppRow(PrivacyAppUsage usage, string? iconPath)
    {
        // The image and the fallback share one grid cell. SetSlotIcon decides which of the two is
        // visible, and the image starts collapsed.
        var image = new Image
        {
            Width = AppIconSizeDip, Height = AppIconSizeDip, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed
        };
        var fallback = new HugeIcon
        {
            Style = (Microsoft.UI.Xaml.Style)Resources["AppFallbackIconStyle"]
        };
        var iconHost = new Grid { Width = AppIconSizeDip, Height = AppIconSizeDip, VerticalAlignment = VerticalAlignment.Center };
        iconHost.Children.Add(image);
        iconHost.Children.Add(fallback);

        var slot = new IconSlot(usage.Identifier, image, fallback);
        _iconSlots.Add(slot);
        // When no path is known, SetSlotIcon returns early because the slot's applied path is also
        // null, so no visibility is changed.
        SetSlotIcon(slot, iconPath);

        var nameText = new TextBlock { Text = usage.Name, Style = (Microsoft.UI.Xaml.Style)Resources["AppNameTextStyle"] };

        // The start time is converted to local time and shown as 24-hour hours and minutes using
        // Strings.Culture.
        DateTimeOffset started = usage.StartedAt.ToLocalTime();
        string since = L.F("privacy.since", started.ToString("HH:mm", Strings.Culture));
        var sinceText = new TextBlock { Text = since, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverCaption"], HorizontalAlignment = HorizontalAlignment.Right };

        // The layout has three columns: the icon at auto width, the name filling the remaining
        // space, and the time at auto width on the right.
        var content = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameText, 1);
        Grid.SetColumn(sinceText, 2);
        content.Children.Add(iconHost);
        content.Children.Add(nameText);
        content.Children.Add(sinceText);

        var row = new Border
        {
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverListRow"],
            MinHeight = 36,
            Padding = new Thickness(4, 2, 4, 2),
            Child = content
        };
        PopoverRowHover.SetIsEnabled(row, true);
        // The identifier is added on a second line only when it differs from the display name,
        // ignoring case.
        string toolTip = string.Equals(usage.Name, usage.Identifier, StringComparison.OrdinalIgnoreCase)
            ? usage.Name
            : usage.Name + "\n" + usage.Identifier;
        ToolTipService.SetToolTip(row, toolTip);
        AutomationProperties.SetName(row, usage.Name + ", " + since);

        return row;
    }

    private void SetSlotIcon(IconSlot slot, string? iconPath)
    {
        // A blank or whitespace path is treated the same as no path.
        if (string.IsNullOrWhiteSpace(iconPath))
            iconPath = null;

        int decodePixels = GetIconDecodePixels();
        // The reload is skipped if the path is the same (ignoring case) and either the slot shows
        // the fallback or the bitmap was decoded at the current size. For example, the same path
        // at 16 pixels when 24 are now needed is decoded again.
        if (string.Equals(slot.AppliedIconPath, iconPath, StringComparison.OrdinalIgnoreCase)
            && (iconPath == null || slot.AppliedDecodePixels == decodePixels))
        {
            return;
        }

        if (iconPath != null)
        {
            // A relative or malformed path makes the Uri constructor throw, which lands in the
            // fallback below.
            try
            {
                // Decoding in physical pixels at the computed size makes the bitmap match the
                // 16-DIP box at the current scale.
                slot.IconImage.Source = new BitmapImage
                {
                    DecodePixelType = DecodePixelType.Physical,
                    DecodePixelWidth = decodePixels,
                    DecodePixelHeight = decodePixels,
                    CreateOptions = BitmapCreateOptions.None,
                    UriSource = new Uri(iconPath)
                };
                slot.IconImage.Visibility = Visibility.Visible;
                slot.FallbackIcon.Visibility = Visibility.Collapsed;
                slot.AppliedIconPath = iconPath;
                slot.AppliedDecodePixels = decodePixels;
                return;
            }
            catch
            {
                // Fall through to fallback icon
            }
        }

        // The fallback state is recorded as a null path with 0 pixels; RefreshIconsForCurrentDpi
        // and the early return in SetSlotIcon depend on that.
        slot.IconImage.Source = null;
        slot.IconImage.Visibility = Visibility.Collapsed;
        slot.FallbackIcon.Visibility = Visibility.Visible;
        slot.AppliedIconPath = null;
        slot.AppliedDecodePixels = 0;
    }
    /// <summary>
    /// Identifier and the two elements are fixed when the row is built. The Applied properties
    /// change whenever SetSlotIcon loads a bitmap or falls back.
    /// </summary>
    private sealed record IconSlot(string Identifier, Image IconImage, HugeIcon FallbackIcon)
    {
        public string? AppliedIconPath { get; set; }
        /// <summary>Decode pixel size in effect when <see cref="AppliedIconPath"/> was applied; used to detect DPI changes.</summary>
        public int AppliedDecodePixels { get; set; }
    }

    private void MicrophoneSettingsButton_Click(object sender, RoutedEventArgs e) =>
        SettingsRequested?.Invoke(MicrophoneSettingsUri);

    private void CameraSettingsButton_Click(object sender, RoutedEventArgs e) =>
        SettingsRequested?.Invoke(WebcamSettingsUri);

    private void PrivacySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Camera-only use opens the webcam page. Every other state, including both devices in use
        // or neither, opens the microphone page.
        SettingsRequested?.Invoke(_state.CameraInUse && !_state.MicrophoneInUse
            ? WebcamSettingsUri
            : MicrophoneSettingsUri);
    }
}
