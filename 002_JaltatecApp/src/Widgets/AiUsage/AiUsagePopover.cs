/*
 * Builds the plan-usage popover's visual tree from the source's current entry and options, and
 * rebuilds it whenever either changes. Update compares the entry by reference and the options by
 * value against cached copies, and calls Rebuild only when one differs. Rebuild clears the root
 * panel and appends, in order, the provider tabs, the header, an optional account picker, then a
 * loading, error or usage section, and finally the footer. Tab clicks, refresh and settings are
 * sent back to the source, while account picks re-render locally from a per-provider index kept in
 * this instance. Email accounts are masked by a blurred bitmap of their own text, and one reveal
 * flag is shared by rebuilds until unload or a tab click clears it.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.Localization;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Jaltatec_App.Widgets.AiUsage;

// Plan-usage popover: provider tabs with a usage meter, the selected
// provider's identity header, one progress block per limit window, a daily
// token chart, and footer actions. It reflects the source's selected
// provider; tabs switch the selection and re-render in place.
internal sealed class AiUsagePopover : UserControl
{
    /// <summary>
    /// Separator used between subtitle parts, account-picker suffixes and the pace row's two
    /// halves.
    /// </summary>
    private const string Dot = "·";

    /// <summary>
    /// Set as Content in the constructor; every Rebuild clears it and refills it from scratch.
    /// </summary>
    private readonly StackPanel _root = new()
    {
        Spacing = 10,
        Padding = new Thickness(2, 2, 2, 0)
    };

    /// <summary>
    /// Supplies Entry and Options to Update and receives tab selection, refresh and settings
    /// requests from the tabs and the footer.
    /// </summary>
    private readonly AiUsageWidgetSource _source;

    // Render cache: skip the rebuild when neither the entry nor the options
    // have changed.
    private AiUsageEntry? _lastEntry;
    private AiUsageOptions? _lastOptions;

    // Per-provider account selection survives tab switches within one popover.
    private readonly Dictionary<string, int> _selectedAccount = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by every masked subtitle this instance builds: true shows the plain email, false
    /// shows the blur or the loading cover. Tab clicks and unloading reset it to false.
    /// </summary>
    private bool _emailRevealed;

    public AiUsagePopover(AiUsageWidgetSource source)
    {
        _source = source;
        // The root panel is the control's only content, so clearing its children empties the whole
        // popover.
        Content = _root;

        // Re-render when the theme flips: most colours are resolved at build
        // time, so leaving it stale would leave the popover in the old theme.
        ActualThemeChanged += (_, _) =>
        {
            // Clearing the cached entry makes Update's reference check fail, so the rebuild
            // happens even when the source itself has not changed.
            _lastEntry = null;
            Update();
        };
        // Only a revealed email invalidates the cache here; a masked popover keeps its built tree
        // for the next open.
        Unloaded += (_, _) =>
        {
            if (_emailRevealed)
            {
                _emailRevealed = false;
                _lastEntry = null; // force rebuild on next open so email stays hidden
            }
        };
    }

    /// <summary>
    /// Public entry point for re-rendering. The popover cannot tell when the source changes, so it
    /// needs this call to pick up a new entry or new options.
    /// </summary>
    public void Update()
    {
        var entry = _source.Entry;
        var options = _source.Options;
        // Entry identity is compared by reference, so a source that mutates the same entry object
        // in place will not trigger a rebuild; options use ValueEquals instead.
        if (ReferenceEquals(entry, _lastEntry) && options.ValueEquals(_lastOptions))
        {
            return;
        }

        // The cache is written before Rebuild, so the next Update with the same inputs returns
        // early even if this Rebuild is still producing its tree.
        _lastEntry = entry;
        _lastOptions = options;
        Rebuild(entry, options);
    }

    private void Rebuild(AiUsageEntry entry, AiUsageOptions options)
    {
        // Everything is rebuilt from scratch, so per-element state such as an open ComboBox or an
        // in-flight blur render belongs to the old tree and is discarded.
        _root.Children.Clear();

        var enabled = options.EnabledProviders;
        // Falls back in two steps: an entry selection that is not enabled (compared
        // case-insensitively) becomes the first enabled id, so at least one provider must be
        // enabled; an id that Find cannot resolve becomes the first of All.
        var selected = AiProviderIds.Find(
                          enabled.Contains(entry.SelectedProviderId, StringComparer.OrdinalIgnoreCase)
                              ? entry.SelectedProviderId
                              : enabled[0])
                      ?? AiProviderIds.All[0];
        // snap stays null when the snapshot has no data for this id; the branches below treat null
        // as loading or as no data.
        entry.Snapshot.Providers.TryGetValue(selected.Id, out var snap);

        // Providers with two or more accounts render against the chosen
        // account's snapshot; single-account providers skip all of this.
        IReadOnlyList<AiAccountSnapshot>? accounts = snap?.Accounts is { Count: >= 2 } a ? a : null;
        if (accounts is not null)
        {
            // A provider that was never picked gets index 0, and the clamp keeps a stored index
            // valid if the account list shrank, e.g. stored 3 with 2 accounts gives 1.
            var index = Math.Clamp(_selectedAccount.GetValueOrDefault(selected.Id), 0, accounts.Count - 1);
            // From here on the chosen account's snapshot replaces the provider-level one, so the
            // header, windows, extra usage and cost all describe that account.
            snap = accounts[index].Snapshot;
        }

        // The tabs get the full entry because each tab reads its own provider's snapshot for its
        // meter, independent of the selected account.
        _root.Children.Add(BuildProviderSwitcher(enabled, selected.Id, entry));
        _root.Children.Add(BuildProviderHeader(selected, snap, entry));
        if (accounts is not null)
        {
            _root.Children.Add(BuildAccountPicker(selected.Id, accounts, entry, options));
        }

        // The divider separates the identity area (tabs, header, picker) from the body, whichever
        // body state follows.
        _root.Children.Add(Divider());

        // The loading text appears only when no snapshot exists yet; during a refresh an existing
        // snapshot stays visible and the header reads "updating" instead.
        if (snap is null && entry.IsLoading)
        {
            var loading = Text(L.T("aiUsage.loading"), "JaltatecPopoverLabel");
            loading.Margin = new Thickness(2, 10, 2, 10);
            _root.Children.Add(loading);
        }
        else if (snap is null || !snap.Ok)
        {
            // A failed snapshot shows its own message; a missing snapshot, or a failed one with a
            // null message, shows the generic no-data text.
            _root.Children.Add(
                BuildErrorState(snap?.ErrorMessage ?? L.T("aiUsage.noData")));
        }
        else
        {
            // A successful snapshot with an empty window list still renders its extra-usage and
            // cost sections below.
            if (snap.Windows.Count == 0)
            {
                var noLimits = Text(L.T("aiUsage.noLimits"), "JaltatecPopoverLabel");
                noLimits.Margin = new Thickness(2, 6, 2, 6);
                _root.Children.Add(noLimits);
            }
            else
            {
                var windows = new StackPanel { Spacing = 12 };
                foreach (var window in snap.Windows)
                {
                    windows.Children.Add(BuildWindowBlock(window));
                }

                _root.Children.Add(windows);
            }

            // Extra usage and cost are optional, and each gets its own leading divider only when
            // present.
            if (snap.ExtraUsage is { } extra)
            {
                _root.Children.Add(Divider());
                _root.Children.Add(BuildExtraUsageBlock(extra));
            }

            if (snap.Cost is { } cost)
            {
                _root.Children.Add(Divider());
                _root.Children.Add(BuildCostBlock(cost));
            }
        }

        // The footer is added in every state, so refresh, links and settings stay reachable during
        // loading and errors.
        _root.Children.Add(Divider());
        _root.Children.Add(BuildFooter(selected, entry));
    }

    // ----- provider tabs -----

    private FrameworkElement BuildProviderSwitcher(IReadOnlyList<string> enabledIds, string selectedId,
        AiUsageEntry entry)
    {
        // Equal-width grid so tabs stay stable however many are enabled.
        var grid = new Grid
        {
            ColumnSpacing = 4
        };
        // One star column per enabled id, including ids Find cannot resolve, so an unknown id
        // leaves an empty slot instead of shifting later tabs.
        for (var i = 0; i < enabledIds.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var c = 0; c < enabledIds.Count; c++)
        {
            var id = enabledIds[c];
            var desc = AiProviderIds.Find(id);
            if (desc is null)
            {
                // The skipped id's column stays empty because each tab is placed by its index c,
                // not by a running count.
                continue;
            }

            var isSelected = string.Equals(id, selectedId, StringComparison.OrdinalIgnoreCase);
            entry.Snapshot.Providers.TryGetValue(id, out var tabSnap);
            // The tab meter shows remaining capacity of the provider's primary window, e.g. a
            // clamped used value of 30 gives 70; a failed or window-less snapshot gives null,
            // which dims the meter and draws no fill.
            var remainingPct = tabSnap is { Ok: true } okSnap && okSnap.PrimaryWindow is { } pw
                ? 100 - AiUsageFormatting.ClampPercent(pw.UsedPercent)
                : (int?)null;
            // The selected tab is styled as a filled pill by BuildProviderTab, so every tab is
            // rebuilt on each selection change.
            var tab = BuildProviderTab(desc, isSelected, remainingPct);
            Grid.SetColumn(tab, c);
            grid.Children.Add(tab);
        }

        return grid;
    }

    /// <summary>
    /// Builds one tab button holding the icon, short name and a thin remaining-capacity meter.
    /// </summary>
    private Button BuildProviderTab(AiProviderDescriptor desc, bool isSelected, int? remainingPct)
    {
        // Icon + short name + remaining meter. Filled pill when selected,
        // flat otherwise.
        var fg = isSelected ? Brush("JaltatecAccentForegroundBrush") : Brush("JaltatecTextPrimaryBrush");
        var name = isSelected ? Brush("JaltatecAccentForegroundBrush") : Brush("JaltatecTextSecondaryBrush");
        var content = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(AiProviderIcons.Create(desc.Id, 16, fg));
        content.Children.Add(
            new TextBlock
            {
                Text = ShortProviderName(desc.Id, desc.DisplayName),
                FontSize = 10.5,
                FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = name,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });

        // Always-present track with a proportional remaining-fill segment;
        // dimmed and empty when the provider has no usage data yet.
        var meter = new Grid
        {
            Height = 2.5,
            CornerRadius = new CornerRadius(1.25),
            Margin = new Thickness(4, 1, 4, 0),
            Background = isSelected
                ? Brush("JaltatecPopoverDividerBrush")
                : Brush("JaltatecMeterTrackBrush"),
            Opacity = remainingPct is null ? 0.35 : 1
        };
        // Only a positive remaining value draws a fill, so 0% shows the bare track at full
        // opacity.
        if (remainingPct is { } pct and > 0)
        {
            // The fill never drops below 6 stars so a nearly exhausted provider stays visible,
            // e.g. 2% remaining draws 6 of 100.
            var fill = Math.Clamp(pct, 6, 100);
            // The two star columns always sum to 100, so the first column's share equals the fill
            // fraction; the Border sits in column 0 by default.
            meter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fill, GridUnitType.Star) });
            meter.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(100 - fill, GridUnitType.Star) });
            // The selected tab's fill uses the accent foreground to contrast with the accent pill;
            // other tabs use the remaining-capacity tier colour.
            meter.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(1.25),
                Background = isSelected ? Brush("JaltatecAccentForegroundBrush") : RemainingMeterBrush(pct)
            });
        }

        content.Children.Add(meter);

        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(3, 6, 3, 5),
            MinWidth = 0,
            MinHeight = 46,
            CornerRadius = new CornerRadius(8),
            Background = isSelected
                ? Brush("JaltatecAccentBrush")
                : new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
        // Gives the tab a hand cursor on hover.
        Themes.PointerCursor.SetIsEnabled(button, true);
        // The automation name uses the full display name even where the visible label is
        // shortened.
        AutomationProperties.SetName(button, desc.DisplayName);

        // The id is copied into a local so the click handler holds just the string.
        var providerId = desc.Id;
        button.Click += (_, _) =>
        {
            // The next provider's email starts masked. This handler only informs the source; it
            // does not call Update or Rebuild itself.
            _emailRevealed = false;
            _source.SelectProvider(providerId);
        };
        return button;
    }

    // ----- provider header -----

    private FrameworkElement BuildProviderHeader(AiProviderDescriptor desc, AiProviderSnapshot? snap,
        AiUsageEntry entry)
    {
        // A star column for the name and subtitle, and an auto column for the plan label on the
        // right.
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(2, 2, 2, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 2 };
        // The full display name is shown here, unlike the tab, which may use a shortened label.
        left.Children.Add(Text(desc.DisplayName, size: 15, weight: FontWeights.SemiBold));

        // While loading the subtitle reads "updating"; otherwise it shows the snapshot's FetchedAt
        // age, falling back to the entry's AttemptedAt when there is no snapshot or FetchedAt is
        // null.
        var updated = entry.IsLoading
            ? L.T("aiUsage.updating")
            : FormatUpdatedAgo(snap?.FetchedAt ?? entry.AttemptedAt);
        // An account containing '@' goes to the masked subtitle; other non-blank accounts are
        // appended after the dot, and a blank account leaves only the time text.
        if (LooksLikeEmail(snap?.Account))
        {
            // The null-forgiving operators hold because LooksLikeEmail returned true only for a
            // non-blank account, which needs a non-null snapshot.
            left.Children.Add(BuildMaskedAccountSubtitle(updated, snap!.Account!));
        }
        else
        {
            var subtitle = string.IsNullOrWhiteSpace(snap?.Account) ? updated : $"{updated} {Dot} {snap!.Account}";
            left.Children.Add(Text(subtitle, "JaltatecPopoverCaption", 11.5));
        }

        grid.Children.Add(left);

        // The plan label appears only when non-blank and sits vertically centred in the auto
        // column.
        if (!string.IsNullOrWhiteSpace(snap?.Plan))
        {
            var plan = Text(snap!.Plan ?? string.Empty, "JaltatecPopoverLabel", 12);
            plan.FontWeight = FontWeights.Medium;
            plan.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(plan, 1);
            grid.Children.Add(plan);
        }

        return grid;
    }

    // One picker per multi-account provider. Picking an account re-renders in
    // place; the selection is per popover instance.
    private FrameworkElement BuildAccountPicker(string providerId, IReadOnlyList<AiAccountSnapshot> accounts,
        AiUsageEntry entry, AiUsageOptions options)
    {
        // Lists one item per account; each item's index matches the position in the accounts list
        // that Rebuild reads back.
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 12
        };
        // The combo's automation name is the localized "account" label, since the visible items
        // carry no heading.
        AutomationProperties.SetName(combo, L.T("aiUsage.account"));
        foreach (var account in accounts)
        {
            // Successful accounts with a primary window show their rounded used percent, e.g. 42.6
            // becomes " · 43%"; successful accounts without one get no suffix; failed accounts
            // show the error label.
            var suffix = account.Snapshot.Ok
                ? account.Snapshot.PrimaryWindow is { } w ? $" {Dot} {Math.Round(w.UsedPercent)}%" : string.Empty
                : $" {Dot} {L.T("aiUsage.accountError")}";
            combo.Items.Add($"{account.Label}{suffix}");
        }

        // The index is set before the handler is attached, so this initial assignment does not
        // trigger a rebuild.
        combo.SelectedIndex = Math.Clamp(_selectedAccount.GetValueOrDefault(providerId), 0, accounts.Count - 1);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0)
            {
                return; // transient -1 while the items collection resets
            }

            // The pick is stored by provider id (case-insensitive), and Rebuild reads it back to
            // choose the account snapshot.
            _selectedAccount[providerId] = combo.SelectedIndex;

            // Re-render outside this ComboBox's own selection-event tick.
            DispatcherQueue.TryEnqueue(() => Rebuild(entry, options));
        };
        return combo;
    }

    // ----- email masking -----

    private static bool LooksLikeEmail(string? account) =>
        !string.IsNullOrWhiteSpace(account) && account.Contains('@');

    /// <summary>
    /// Layers the email text, a blurred bitmap and an opaque cover in one cell, and a click toggles
    /// between masked and revealed states.
    /// </summary>
    private FrameworkElement BuildMaskedAccountSubtitle(string updatedText, string account)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The prefix sits in the auto column so the email button starts right after it.
        var prefix = Text($"{updatedText} · ", "JaltatecPopoverCaption", 11.5);
        prefix.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(prefix);

        // The real text stays in the tree even while masked: it is the source the blur bitmap is
        // rendered from and it fixes the layout size.
        var emailText = Text(account, "JaltatecPopoverCaption", 11.5);
        emailText.Padding = new Thickness(6, 2, 6, 2); // breathing room for the blur glow
        emailText.MaxLines = 1; // keep single-line so blur bounds stay predictable
        emailText.VerticalAlignment = VerticalAlignment.Center;

        // The blur image stays collapsed until a blurred bitmap exists, and it ignores hit tests
        // so clicks reach the button.
        var blurImage = new Image
        {
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // The cover is painted with the popover's solid background so it hides the email until the
        // blur is ready.
        var loadingCover = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = Brush("JaltatecPopoverSolidBackgroundBrush"),
            IsHitTestVisible = false
        };

        // All three children share one Grid cell, so later children draw over earlier ones: text,
        // then blur, then cover.
        var emailStack = new Grid();
        emailStack.Children.Add(emailText);
        emailStack.Children.Add(blurImage);
        emailStack.Children.Add(loadingCover);

        // The negative margins pull the button toward the prefix and keep the row height unchanged
        // despite the button chrome.
        var emailButton = new Button
        {
            Style = (Style)Application.Current.Resources["JaltatecMenuItemButtonStyle"],
            Height = double.NaN,
            MinWidth = 0, MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(-4, -2, 0, -2),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Content = emailStack
        };
        Grid.SetColumn(emailButton, 1);
        grid.Children.Add(emailButton);

        // These locals are captured per subtitle: whether a blurred bitmap exists, a re-entrancy
        // guard for the async render, and the size that bitmap was made for.
        var blurReady = false;
        var rendering = false;
        var renderedWidth = 0.0;
        var renderedHeight = 0.0;

        // Three states: revealed shows the plain text; masked with a ready blur sets the text's
        // opacity to 0 so it still holds its layout, and shows the image; masked without a blur
        // keeps the cover over the text.
        void UpdateVisibility()
        {
            if (_emailRevealed)
            {
                emailText.Opacity = 1;
                blurImage.Visibility = Visibility.Collapsed;
                loadingCover.Visibility = Visibility.Collapsed;
            }
            else if (blurReady)
            {
                emailText.Opacity = 0;
                blurImage.Visibility = Visibility.Visible;
                loadingCover.Visibility = Visibility.Collapsed;
            }
            else
            {
                emailText.Opacity = 1;
                blurImage.Visibility = Visibility.Collapsed;
                loadingCover.Visibility = Visibility.Visible;
            }

            var tipText = _emailRevealed ? L.T("aiUsage.hideEmail") : L.T("aiUsage.showEmail");
            ToolTipService.SetToolTip(emailButton, tipText);
            // The automation name exposes the email only while it is revealed; otherwise it reads
            // the "show email" label.
            AutomationProperties.SetName(emailButton, _emailRevealed ? account : L.T("aiUsage.showEmail"));
        }

        // async void because it is fired from UI events; every await is inside try, and the catch
        // swallows render failures.
        async void RenderBlur()
        {
            // Skips while a render is already in flight or before the text is in the live tree,
            // since RenderAsync needs a loaded element.
            if (rendering || !emailText.IsLoaded)
            {
                return;
            }

            var w = emailText.ActualWidth;
            var h = emailText.ActualHeight;
            // A zero size means layout has not run yet; SizeChanged will call again once it has.
            if (w <= 0 || h <= 0)
            {
                return;
            }

            // Skips re-rendering when the bitmap already matches the current size within half a
            // pixel, e.g. 120.2 against 120.5.
            if (blurReady && Math.Abs(w - renderedWidth) < 0.5 && Math.Abs(h - renderedHeight) < 0.5)
            {
                return;
            }

            rendering = true;
            try
            {
                var savedOpacity = emailText.Opacity;
                emailText.Opacity = 1; // RTB ignores opacity=0 rendering
                var rtb = new RenderTargetBitmap();
                await rtb.RenderAsync(emailText);
                // Opacity is restored right after the capture so the masked state shows no flash
                // of plain text.
                emailText.Opacity = savedOpacity;

                // An empty capture returns without setting blurReady, so the cover stays up; the
                // finally block still clears the guard.
                if (rtb.PixelWidth <= 0 || rtb.PixelHeight <= 0)
                {
                    return;
                }

                // The pixel buffer is copied into a managed byte array of four bytes per pixel;
                // the blur treats all four channels alike, so the channel order does not matter.
                var pixels = (await rtb.GetPixelsAsync()).ToArray();

                // Apply blur in raw pixel data
                var scale = emailText.XamlRoot?.RasterizationScale ?? 1.0;
                // The radius scales with the display's rasterization scale, e.g. scale 1 gives
                // round(2.5)=2, 1.5 gives 4, and 2 gives 5, and it never goes below 2.
                var blurRadius = Math.Max(2, (int)Math.Round(2.5 * scale));
                ApplyGaussianBlur(pixels, rtb.PixelWidth, rtb.PixelHeight, blurRadius);

                // The new bitmap has the capture's pixel size, so the blurred bytes fit its buffer
                // one-to-one.
                var wb = new WriteableBitmap(rtb.PixelWidth, rtb.PixelHeight);
                using (var stream = wb.PixelBuffer.AsStream())
                {
                    stream.Write(pixels, 0, pixels.Length);
                }

                // Invalidate makes the bitmap pick up the bytes just written to its buffer.
                wb.Invalidate();
                blurImage.Source = wb;
                // The image is sized in layout units to the text, so a bitmap captured at a higher
                // scale is shown at the text's own size.
                blurImage.Width = w;
                blurImage.Height = h;
                // Recording the rendered size lets the early-return check skip later SizeChanged
                // events that do not change the size.
                renderedWidth = w;
                renderedHeight = h;
                blurReady = true;
                UpdateVisibility();
            }
            catch
            {
                // Rendering may fail if the element is not yet visible.
            }
            finally
            {
                rendering = false;
            }
        }

        // Rendering starts on Loaded and again on each resize, even while revealed, so the blur is
        // ready whenever the email is masked.
        emailText.Loaded += (_, _) => RenderBlur();
        emailText.SizeChanged += (_, _) => RenderBlur();
        // The first call runs with blurReady false, so a masked email starts under the cover.
        UpdateVisibility();

        emailButton.Click += (_, _) =>
        {
            // The shared flag flips for the whole popover, but only this subtitle's visibility is
            // refreshed here.
            _emailRevealed = !_emailRevealed;
            UpdateVisibility();
            if (!_emailRevealed && !blurReady)
            {
                // Lazy init: first mask shows loading cover, render blur now.
                RenderBlur();
            }
        };

        return grid;
    }

    // Fast box-blur approximation (3 passes = near-Gaussian) in raw RGBA bytes,
    // using separable horizontal and vertical passes with running sums.
    private static void ApplyGaussianBlur(byte[] pixels, int width, int height, int radius)
    {
        var temp = new byte[pixels.Length];
        for (var pass = 0; pass < 3; pass++)
        {
            BoxBlurHorizontal(pixels, temp, width, height, radius);
            BoxBlurVertical(temp, pixels, width, height, radius);
        }

        // Boost the blurred values by 7/5, clamped to 255.
        for (var i = 0; i < pixels.Length; i++)
        {
            // Integer math multiplies before dividing, e.g. 100 becomes 140 and 200 becomes 280,
            // clamped to 255; alpha is boosted along with the colour channels.
            var v = pixels[i] * 7 / 5;
            pixels[i] = (byte)(v > 255 ? 255 : v);
        }
    }

    /// <summary>
    /// Slides a window of diam pixels along each row, keeping running channel sums so each output
    /// costs constant work regardless of radius.
    /// </summary>
    private static void BoxBlurHorizontal(byte[] src, byte[] dst, int width, int height, int radius)
    {
        var diam = radius * 2 + 1;
        for (var y = 0; y < height; y++)
        {
            var row = y * width * 4;
            int sr = 0, sg = 0, sb = 0, sa = 0;
            // The first window covers x from -radius to radius; positions outside the row add
            // nothing, so edge pixels are averaged as if padded with zeros.
            for (var x = -radius; x <= radius; x++)
            {
                if (x < 0 || x >= width)
                {
                    continue;
                }

                var p = row + x * 4;
                sr += src[p]; sg += src[p + 1]; sb += src[p + 2]; sa += src[p + 3];
            }

            for (var x = 0; x < width; x++)
            {
                var p = row + x * 4;
                // Every output divides by the full diameter even at the edges, e.g. radius 2 gives
                // diam 5, and x=0 sums only x 0..2 yet divides by 5, so borders fade.
                dst[p] = (byte)(sr / diam);
                dst[p + 1] = (byte)(sg / diam);
                dst[p + 2] = (byte)(sb / diam);
                dst[p + 3] = (byte)(sa / diam);

                // Before moving to x+1, the pixel at x-radius leaves the window and the one at
                // x+radius+1 enters, keeping the sum centred on the next x.
                var left = x - radius;
                if (left >= 0)
                {
                    var lp = row + left * 4;
                    sr -= src[lp]; sg -= src[lp + 1]; sb -= src[lp + 2]; sa -= src[lp + 3];
                }

                var right = x + radius + 1;
                if (right < width)
                {
                    var rp = row + right * 4;
                    sr += src[rp]; sg += src[rp + 1]; sb += src[rp + 2]; sa += src[rp + 3];
                }
            }
        }
    }

    /// <summary>
    /// Same running-sum scheme as the horizontal pass, walking each column with a stride of one
    /// row's bytes.
    /// </summary>
    private static void BoxBlurVertical(byte[] src, byte[] dst, int width, int height, int radius)
    {
        var diam = radius * 2 + 1;
        var rowBytes = width * 4;
        for (var x = 0; x < width; x++)
        {
            var col = x * 4;
            int sr = 0, sg = 0, sb = 0, sa = 0;
            // Rows outside the image contribute zero, matching the horizontal pass's edge
            // handling.
            for (var y = -radius; y <= radius; y++)
            {
                if (y < 0 || y >= height)
                {
                    continue;
                }

                var p = y * rowBytes + col;
                sr += src[p]; sg += src[p + 1]; sb += src[p + 2]; sa += src[p + 3];
            }

            for (var y = 0; y < height; y++)
            {
                var p = y * rowBytes + col;
                dst[p] = (byte)(sr / diam);
                dst[p + 1] = (byte)(sg / diam);
                dst[p + 2] = (byte)(sb / diam);
                dst[p + 3] = (byte)(sa / diam);

                // Removes the top row and adds the next bottom row, so the window stays centred on
                // the following y.
                var top = y - radius;
                if (top >= 0)
                {
                    var tp = top * rowBytes + col;
                    sr -= src[tp]; sg -= src[tp + 1]; sb -= src[tp + 2]; sa -= src[tp + 3];
                }

                var bottom = y + radius + 1;
                if (bottom < height)
                {
                    var bp = bottom * rowBytes + col;
                    sr += src[bp]; sg += src[bp + 1]; sb += src[bp + 2]; sa += src[bp + 3];
                }
            }
        }
    }

    // ----- window block -----

    private FrameworkElement BuildWindowBlock(AiUsageWindow window)
    {
        // Builds one limit window: a bold label, a remaining-capacity bar, a row with percent left
        // and reset time, and a pace hint for long windows.
        var panel = new StackPanel { Spacing = 5, Margin = new Thickness(2, 0, 2, 0) };
        var used = AiUsageFormatting.ClampPercent(window.UsedPercent);
        // The block works in remaining capacity, e.g. a clamped used value of 80 gives 20.
        var remaining = 100 - used;

        panel.Children.Add(Text(window.Label, size: 13, weight: FontWeights.SemiBold));

        // Bar shows remaining capacity and its colour tracks that value
        // (accent → warning → critical).
        panel.Children.Add(BuildProgressBar(remaining, RemainingMeterBrush(remaining)));

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = Text(L.F("aiUsage.percentLeft", remaining), size: 12);
        // The same 10 and 25 thresholds as RemainingMeterBrush; above 25 the text keeps Text's
        // default primary foreground.
        if (remaining <= 10)
        {
            left.Foreground = Brush("JaltatecMeterCriticalBrush");
        }
        else if (remaining <= 25)
        {
            left.Foreground = Brush("JaltatecMeterWarningBrush");
        }

        Typography.SetNumeralAlignment(left, FontNumeralAlignment.Tabular);
        grid.Children.Add(left);

        // The reset column appears only when the formatter returns text, so windows without a
        // known reset show just the percent.
        var reset = AiUsageFormatting.FormatResetDuration(window.ResetAfterSeconds);
        if (!string.IsNullOrEmpty(reset))
        {
            var resetText = Text(L.F("aiUsage.resetsIn", reset), "JaltatecPopoverLabel", 11.5);
            Typography.SetNumeralAlignment(resetText, FontNumeralAlignment.Tabular);
            Grid.SetColumn(resetText, 1);
            grid.Children.Add(resetText);
        }

        panel.Children.Add(grid);

        // Pace hint for long (day-scale or longer) windows only — short session
        // windows regenerate within minutes and would flap.
        if (window.WindowSeconds is { } winSecs && winSecs >= 86_400)
        {
            var pace = AiUsageFormatting.ComputePace(window.UsedPercent, window.ResetAfterSeconds, window.WindowSeconds);
            if (pace.Kind != AiPaceKind.NotApplicable)
            {
                // Only positive deltas get an explicit plus; negative values keep their own minus
                // sign from formatting, e.g. 12 gives "+12%".
                var delta = pace.DeltaPercent > 0 ? "+" : string.Empty;
                var paceText = pace.Kind switch
                {
                    AiPaceKind.Deficit => L.F("aiUsage.paceBehind", $"{delta}{pace.DeltaPercent}%"),
                    AiPaceKind.Reserve => L.F("aiUsage.paceAhead", $"{delta}{pace.DeltaPercent}%"),
                    _ => L.T("aiUsage.paceOnTrack")
                };
                // When usage is not expected to last until the reset, the whole pace row turns to
                // the warning colour.
                var outcome = pace.LastsToReset ? L.T("aiUsage.lastsToReset") : L.T("aiUsage.mayHitLimit");
                var paceRow = Text($"{paceText} {Dot} {outcome}", "JaltatecPopoverCaption", 11.5);
                if (!pace.LastsToReset)
                {
                    paceRow.Foreground = Brush("JaltatecMeterWarningBrush");
                }

                panel.Children.Add(paceRow);
            }
        }

        return panel;
    }

    // ----- extra usage -----

    private FrameworkElement BuildExtraUsageBlock(AiExtraUsage extra)
    {
        var panel = new StackPanel { Spacing = 5, Margin = new Thickness(2, 0, 2, 0) };
        panel.Children.Add(Text(extra.Label, size: 13, weight: FontWeights.SemiBold));

        // A percentage draws a consumption bar coloured by UsedMeterBrush with the summary and
        // percent below; without one only the summary text is shown.
        if (extra.UsedPercent is { } used)
        {
            var pct = AiUsageFormatting.ClampPercent(used);
            panel.Children.Add(BuildProgressBar(pct, UsedMeterBrush(pct)));

            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = Text(extra.SummaryText, size: 12);
            Typography.SetNumeralAlignment(left, FontNumeralAlignment.Tabular);
            grid.Children.Add(left);

            var right = Text(L.F("aiUsage.percentUsed", pct), "JaltatecPopoverLabel", 11.5);
            Typography.SetNumeralAlignment(right, FontNumeralAlignment.Tabular);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            panel.Children.Add(grid);
        }
        else
        {
            panel.Children.Add(Text(extra.SummaryText, "JaltatecPopoverLabel", 12));
        }

        return panel;
    }

    // ----- cost -----

    private FrameworkElement BuildCostBlock(AiCostSummary cost)
    {
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(2, 0, 2, 0) };
        panel.Children.Add(Text(L.T("aiUsage.cost"), size: 13, weight: FontWeights.SemiBold));

        // Each row shows dollars and tokens when a cost is known, and tokens alone otherwise; the
        // today and 30-day rows follow the same rule.
        var todayTokens = AiUsageFormatting.FormatCompactTokens(cost.TodayTokens);
        var todayText = cost.TodayCostUsd is { } today
            ? L.F("aiUsage.costTodayFull", AiUsageFormatting.FormatUsd(today), todayTokens)
            : L.F("aiUsage.costTodayTokens", todayTokens);
        var todayRow = Text(todayText, size: 12);
        Typography.SetNumeralAlignment(todayRow, FontNumeralAlignment.Tabular);
        panel.Children.Add(todayRow);

        var monthTokens = AiUsageFormatting.FormatCompactTokens(cost.Last30DaysTokens);
        var monthText = cost.Last30DaysCostUsd is { } month
            ? L.F("aiUsage.costMonthFull", AiUsageFormatting.FormatUsd(month), monthTokens)
            : L.F("aiUsage.costMonthTokens", monthTokens);
        var monthRow = Text(monthText, "JaltatecPopoverLabel", 12);
        Typography.SetNumeralAlignment(monthRow, FontNumeralAlignment.Tabular);
        panel.Children.Add(monthRow);

        var daily = cost.DailyTokens;
        // The chart is skipped for an empty list or one with no positive day, so an all-zero
        // history adds nothing.
        if (daily is { Count: > 0 } && daily.Any(value => value > 0))
        {
            panel.Children.Add(BuildTokenChart(daily));
        }

        return panel;
    }

    // Daily token bars labelled with the first day, today, and their exact
    // values so the summary becomes explainable at a glance.
    private FrameworkElement BuildTokenChart(IReadOnlyList<long> daily)
    {
        // The app's culture formats the month-day labels, so dates follow the chosen language
        // rather than the system's.
        var culture = Strings.Culture;
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        // The largest day scales the bars, e.g. with a max of 200k a 50k day is 44*50/200 = 11
        // pixels tall.
        var max = Math.Max(1L, daily.Max());
        var active = daily.Where(value => value > 0).ToList();
        // The average counts only active days and is truncated, e.g. [0, 100, 301] gives 200.
        var average = active.Count == 0 ? 0L : (long)active.Average();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Text(L.T("aiUsage.chartTitle"), "JaltatecPopoverLabel", 11));
        var stats = Text(L.F(
                "aiUsage.chartStats",
                AiUsageFormatting.FormatCompactTokens(max),
                AiUsageFormatting.FormatCompactTokens(average)),
            "JaltatecPopoverLabel",
            11);
        Typography.SetNumeralAlignment(stats, FontNumeralAlignment.Tabular);
        Grid.SetColumn(stats, 1);
        header.Children.Add(stats);
        panel.Children.Add(header);

        var chart = new Grid { Height = 44, ColumnSpacing = 2 };
        // The last element is taken as today, so element i is dated i-(Count-1) days from today,
        // e.g. with 30 elements index 0 is 29 days ago.
        var start = DateTime.Now.Date;
        var accent = Brush("JaltatecAccentBrush");
        var empty = Brush("JaltatecPopoverSectionBorderBrush");
        for (var i = 0; i < daily.Count; i++)
        {
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var value = daily[i];
            var isFinal = i == daily.Count - 1;
            // Zero days draw a 2-pixel stub in the empty brush; positive days are at least 3
            // pixels tall, with today's bar fully opaque and earlier ones at 0.55.
            var bar = new Border
            {
                Height = value <= 0 ? 2 : Math.Max(3, 44.0 * value / max),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Background = value <= 0 ? empty : accent,
                Opacity = value <= 0 ? 0.6 : isFinal ? 1 : 0.55
            };
            var day = start.AddDays(i - (daily.Count - 1));
            // The tooltip and the automation name share one string: date, compact token count and
            // the localized "tokens" word.
            var entry = $"{day.ToString("m", culture)}: {AiUsageFormatting.FormatCompactTokens(value)} {L.T("aiUsage.tokens")}";
            ToolTipService.SetToolTip(bar, entry);
            AutomationProperties.SetName(bar, entry);
            Grid.SetColumn(bar, i);
            chart.Children.Add(bar);
        }

        panel.Children.Add(chart);

        var axis = new Grid();
        axis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        axis.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The axis labels only the two ends: the first day's date on the left and "today" on the
        // right.
        axis.Children.Add(Text(start.AddDays(-(daily.Count - 1)).ToString("m", culture), "JaltatecPopoverLabel", 10));
        var today = Text(L.T("clock.today"), "JaltatecPopoverLabel", 10);
        Grid.SetColumn(today, 1);
        axis.Children.Add(today);
        panel.Children.Add(axis);
        return panel;
    }

    // ----- error state -----

    private FrameworkElement BuildErrorState(string message)
    {
        // Draws the message in a bordered section card; wrapping lets long error text grow the
        // card instead of being trimmed.
        var card = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8, 10, 8),
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(2, 4, 2, 4)
        };
        var text = Text(message, "JaltatecPopoverLabel", 12);
        text.TextWrapping = TextWrapping.Wrap;
        card.Child = text;
        return card;
    }

    // ----- footer -----

    private FrameworkElement BuildFooter(AiProviderDescriptor desc, AiUsageEntry entry)
    {
        var panel = new StackPanel { Spacing = 2 };

        // While loading, the refresh row reads "updating" and is disabled; the task from
        // RefreshAsync is not awaited here.
        var refresh = FooterAction(
            entry.IsLoading ? L.T("aiUsage.updating") : L.T("aiUsage.refresh"),
            "Refresh01Icon",
            () => _source.RefreshAsync());
        refresh.IsEnabled = !entry.IsLoading;
        panel.Children.Add(refresh);
        panel.Children.Add(FooterAction(L.T("aiUsage.usageDashboard"), "ExternalLinkIcon",
            () => OpenUrl(desc.DashboardUrl)));
        panel.Children.Add(FooterAction(L.T("aiUsage.statusPage"), "InformationCircleIcon",
            () => OpenUrl(desc.StatusPageUrl)));
        panel.Children.Add(Divider());
        // The settings row is placed after its own divider and hands the request to the source.
        panel.Children.Add(FooterAction(L.T("aiUsage.settings"), "Settings01Icon", () => _source.RequestSettings()));
        return panel;
    }

    // Footer row: icon + label. Reuses the shared footer-item button chrome.
    private Button FooterAction(string label, string iconName, Action onClick)
    {
        // Lays out the icon and label horizontally; the button style comes from app resources.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(
            new HugeIcon
            {
                Icon = iconName,
                FontSize = 13,
                Foreground = Brush("JaltatecTextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
        row.Children.Add(
            new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = Brush("JaltatecTextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });

        var button = new Button
        {
            Content = row,
            Style = (Style)Application.Current.Resources["JaltatecPopoverFooterItem"]
        };
        // Each click runs the given action; refresh, link and settings behaviour all come from the
        // callers' lambdas.
        button.Click += (_, _) => onClick();
        return button;
    }

    // ----- shared widgets -----

    private static Grid BuildProgressBar(int fillPct, Brush fillBrush)
    {
        // The track is always drawn, so a zero value still shows an empty bar.
        var track = new Grid { Height = 5, CornerRadius = new CornerRadius(2.5), Background = Brush("JaltatecMeterTrackBrush") };

        // `fillPct` is the fraction the bar shows; each caller decides what it
        // means (remaining capacity for limit windows, consumption for extra
        // usage) and drives the colour to match.
        if (fillPct > 0)
        {
            // Any positive value shows at least 2 of 100 stars, so 1% stays visible; 0 adds no
            // fill at all.
            var v = Math.Clamp(fillPct, 2, 100);
            track.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(v, GridUnitType.Star) });
            track.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(100 - v, GridUnitType.Star) });
            var fill = new Border { CornerRadius = new CornerRadius(2.5), Background = fillBrush };
            track.Children.Add(fill);
        }

        return track;
    }

    // Colour tiers track remaining capacity: accent while healthy, warning at
    // 25% or less, critical at 10% or less.
    private static Brush RemainingMeterBrush(int remainingPct) =>
        remainingPct <= 10
            ? Brush("JaltatecMeterCriticalBrush")
            : remainingPct <= 25
                ? Brush("JaltatecMeterWarningBrush")
                : Brush("JaltatecAccentBrush");

    // Plain usage meters (extra usage): warning from 75%, critical from 90%.
    private static Brush UsedMeterBrush(int usedPct) =>
        usedPct >= 90
            ? Brush("JaltatecMeterCriticalBrush")
            : usedPct >= 75 ? Brush("JaltatecMeterWarningBrush") : Brush("JaltatecAccentBrush");

    /// <summary>
    /// One provider id gets a shorter label for the narrow tabs; every other provider uses its
    /// display name.
    /// </summary>
    private static string ShortProviderName(string id, string displayName) =>
        id == "antigravity" ? "Agy" : displayName;

    /// <summary>
    /// Null or MinValue means never fetched; under 60 seconds reads "just now"; under 60 minutes
    /// shows whole minutes; anything older shows truncated hours, e.g. 125 minutes gives 2 hours
    /// and two days gives 48.
    /// </summary>
    private static string FormatUpdatedAgo(DateTimeOffset? at)
    {
        if (at is null || at == DateTimeOffset.MinValue)
        {
            return L.T("aiUsage.notUpdatedYet");
        }

        // Subtracting a DateTimeOffset from UtcNow compares absolute instants, so the offset
        // stored with the value does not skew the age.
        var age = DateTimeOffset.UtcNow - at.Value;
        if (age.TotalSeconds < 60)
        {
            return L.T("aiUsage.updatedJustNow");
        }

        return age.TotalMinutes < 60
            ? L.F("aiUsage.updatedMinutesAgo", (int)age.TotalMinutes)
            : L.F("aiUsage.updatedHoursAgo", (int)age.TotalHours);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell so the default handler opens it; a failed launch
    /// is swallowed with no feedback.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Nothing sensible to do if launching a browser fails.
        }
    }

    /// <summary>
    /// Every divider takes the shared popover divider style from application resources.
    /// </summary>
    private static Border Divider() =>
        new()
        {
            Style = (Style)Application.Current.Resources["JaltatecPopoverDivider"]
        };

    /// <summary>
    /// A key that is null, missing, or not a Style falls back to an explicit primary foreground;
    /// size and weight are set afterwards as local values, so they override the style's setters.
    /// </summary>
    private static TextBlock Text(string value, string? styleKey = null, double? size = null,
        FontWeight? weight = null)
    {
        // Trimming is the default for every block, so long labels end in an ellipsis unless a
        // caller changes it.
        var block = new TextBlock { Text = value, TextTrimming = TextTrimming.CharacterEllipsis };
        if (styleKey is not null &&
            Application.Current.Resources.TryGetValue(styleKey, out var style) &&
            style is Style textStyle)
        {
            block.Style = textStyle;
        }
        else
        {
            block.Foreground = Brush("JaltatecTextPrimaryBrush");
        }

        if (size is { } f)
        {
            block.FontSize = f;
        }

        if (weight is { } w)
        {
            block.FontWeight = w;
        }

        return block;
    }

    /// <summary>
    /// Brushes are resolved against the theme state at build time, which is why a theme change must
    /// force a full rebuild.
    /// </summary>
    private static Brush Brush(string key) =>
        NativeBarItem.ResolveBrush(JaltatecThemeState.Current, key);
}
