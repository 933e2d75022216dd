/*
 * Builds the AI usage widget's settings page in code as WinUI controls: a header, a provider
 * section of on/off switches, a display section with two combo boxes, an accounts section and an
 * about section, then hands the stack to WidgetConfigurationPanel.MoveIntoTabs. Every handler
 * reads the current AiUsageOptions from the shared SettingsViewModel, builds a new options object
 * that changes one field and carries the others over, and passes it to SetAiUsageOptions. The
 * accounts list is redrawn from the view model after each add or remove. _loading is the only
 * mutable state the panel keeps.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.Settings;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Declarative;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.AiUsage;

/// <summary>
/// User control whose whole content is the stack that BuildLayout returns from the constructor, so
/// the layout reflects the options as they are when the panel is created.
/// </summary>
internal sealed class AiUsageOptionsPanel : UserControl
{
    private readonly SettingsViewModel _viewModel;
    /// <summary>
    /// True while a toggle handler sets a switch back itself, so the Toggled event that this raises
    /// returns at once instead of saving.
    /// </summary>
    private bool _loading;

    public AiUsageOptionsPanel(SettingsViewModel viewModel)
    {
        _viewModel = viewModel;
        Content = BuildLayout();
    }

    private FrameworkElement BuildLayout()
    {
        var layout = new StackPanel { Spacing = 20 };
        var origin = L.T("widget.originBuiltin");
        layout.Children.Add(WidgetConfigurationPanel.Header(_viewModel, "aiUsage",
            WidgetCatalog.Find("aiUsage")?.Name ?? "AI Usage", _viewModel.AppVersion, origin));

        var providersSection = new StackPanel();
        providersSection.Children.Add(SectionLabel(L.T("aiUsage.settings.providersSection")));
        var providersGroup = GroupCard();
        var providersRows = new StackPanel();
        // Read once here only to set the initial state of each control; the handlers below read
        // the view model again so they never overwrite changes made through other controls.
        var enabled = _viewModel.AiUsageOptions;
        var enabledSet = enabled.EnabledProviders
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rows are separated by dividers placed before every row except the first, giving one
        // divider fewer than there are providers.
        for (var i = 0; i < AiProviderIds.All.Count; i++)
        {
            var id = AiProviderIds.All[i];
            if (i > 0) providersRows.Children.Add(RowDivider());

            var toggle = new ToggleSwitch
            {
                Style = (Style)Application.Current.Resources["JaltatecSettingsToggleSwitchStyle"],
                IsOn = enabledSet.Contains(id.Id),
            };
            var providerId = id.Id;
            toggle.Toggled += (_, _) =>
            {
                // Skips the event raised when a switch is forced back on below.
                if (_loading) return;
                var current = _viewModel.AiUsageOptions;
                var list = current.EnabledProviders.ToList();
                if (toggle.IsOn)
                {
                    if (!list.Contains(providerId, StringComparer.OrdinalIgnoreCase))
                        list.Add(providerId);
                }
                else
                {
                    // At least one provider must stay enabled: turning off a switch when the saved
                    // list has one entry or none flips it back on under the _loading guard and
                    // saves nothing.
                    if (list.Count <= 1)
                    {
                        _loading = true;
                        toggle.IsOn = true;
                        _loading = false;
                        return;
                    }
                    // Removes every case-insensitive match, so duplicates differing only in case
                    // go together.
                    list.RemoveAll((string x) => string.Equals(x, providerId, StringComparison.OrdinalIgnoreCase));
                }
                _viewModel.SetAiUsageOptions(new AiUsageOptions
                {
                    EnabledProviders = list,
                    BarProvider = current.BarProvider,
                    BarDisplay = current.BarDisplay,
                    RefreshMinutes = current.RefreshMinutes,
                    Accounts = current.Copy().Accounts,
                });
            };
            providersRows.Children.Add(SettingRow(id.DisplayName, ProviderSourceHint(id.Id), toggle));
        }
        providersGroup.Child = providersRows;
        providersSection.Children.Add(providersGroup);
        layout.Children.Add(providersSection);

        var displaySection = new StackPanel();
        displaySection.Children.Add(SectionLabel(L.T("aiUsage.settings.displaySection")));
        var displayGroup = GroupCard();
        var displayRows = new StackPanel();
        var barDisplayCombo = new ComboBox
        {
            Style = (Style)Application.Current.Resources["JaltatecSettingsComboBoxStyle"],
            DisplayMemberPath = "Label",
            ItemsSource = new[]
            {
                new SettingsOption(nameof(AiUsageBarDisplay.Session),
                    L.T("aiUsage.settings.displaySession")),
                new SettingsOption(nameof(AiUsageBarDisplay.Weekly),
                    L.T("aiUsage.settings.displayWeekly")),
                new SettingsOption(nameof(AiUsageBarDisplay.SessionAndWeekly),
                    L.T("aiUsage.settings.displaySessionAndWeekly")),
                new SettingsOption(nameof(AiUsageBarDisplay.IconOnly),
                    L.T("aiUsage.settings.displayIconOnly")),
            },
            SelectedIndex = enabled.BarDisplay switch
            {
                AiUsageBarDisplay.Weekly => 1,
                AiUsageBarDisplay.SessionAndWeekly => 2,
                AiUsageBarDisplay.IconOnly => 3,
                _ => 0,
            },
        };
        barDisplayCombo.SelectionChanged += (_, _) =>
        {
            var current = _viewModel.AiUsageOptions;
            // Inverse of the mapping above; an index of -1 or any unknown index saves Session.
            var barDisplay = barDisplayCombo.SelectedIndex switch
            {
                1 => AiUsageBarDisplay.Weekly,
                2 => AiUsageBarDisplay.SessionAndWeekly,
                3 => AiUsageBarDisplay.IconOnly,
                _ => AiUsageBarDisplay.Session,
            };
            _viewModel.SetAiUsageOptions(new AiUsageOptions
            {
                EnabledProviders = current.EnabledProviders.ToList(),
                BarProvider = current.BarProvider,
                BarDisplay = barDisplay,
                RefreshMinutes = current.RefreshMinutes,
                Accounts = current.Copy().Accounts,
            });
        };
        displayRows.Children.Add(SettingRow(L.T("aiUsage.settings.barDisplayTitle"),
            L.T("aiUsage.settings.barDisplayDescription"), barDisplayCombo));
        displayRows.Children.Add(RowDivider());

        // Built from the same sequence as RefreshMinuteChoices, so a combo index maps straight
        // back to a minute value by position.
        var refreshOptions = AiUsageOptions.RefreshMinuteChoices
            .Select(m => new SettingsOption(m.ToString(), L.F("aiUsage.settings.refreshMinutesValue", m)))
            .ToArray();
        var refreshCombo = new ComboBox
        {
            Style = (Style)Application.Current.Resources["JaltatecSettingsComboBoxStyle"],
            DisplayMemberPath = "Label",
            ItemsSource = refreshOptions,
            SelectedIndex = Math.Max(0, AiUsageOptions.RefreshMinuteChoices.ToList().IndexOf(enabled.RefreshMinutes)),
        };
        refreshCombo.SelectionChanged += (_, _) =>
        {
            // Guards against a cleared selection, which would otherwise index RefreshMinuteChoices
            // with -1.
            if (refreshCombo.SelectedIndex < 0) return;
            var current = _viewModel.AiUsageOptions;
            _viewModel.SetAiUsageOptions(new AiUsageOptions
            {
                EnabledProviders = current.EnabledProviders.ToList(),
                BarProvider = current.BarProvider,
                BarDisplay = current.BarDisplay,
                RefreshMinutes = AiUsageOptions.RefreshMinuteChoices[refreshCombo.SelectedIndex],
                Accounts = current.Copy().Accounts,
            });
        };
        displayRows.Children.Add(SettingRow(L.T("aiUsage.settings.refreshTitle"),
            L.T("aiUsage.settings.refreshDescription"), refreshCombo));
        displayGroup.Child = displayRows;
        displaySection.Children.Add(displayGroup);
        layout.Children.Add(displaySection);
        layout.Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"),
            WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows("aiUsage", _viewModel.AppVersion, origin))));

        // Inserted before the last child so the accounts section sits above About; at this point
        // the children are header, providers, display, accounts and about.
        layout.Children.Insert(layout.Children.Count - 1, BuildAccountsSection());
        WidgetConfigurationPanel.MoveIntoTabs(layout, settings: 3, permissions: 0, leading: 1);
        return layout;
    }

    private FrameworkElement BuildAccountsSection()
    {
        var section = new StackPanel();
        section.Children.Add(SectionLabel(L.T("aiUsage.settings.accountsSection")));
        var group = GroupCard();
        var list = new StackPanel();
        group.Child = list;
        section.Children.Add(group);

        // Redraws the whole list from the view model's current accounts; add and remove handlers
        // call it after saving so the rows always match the stored options.
        void Rebuild()
        {
            list.Children.Clear();
            var accounts = _viewModel.AiUsageOptions.Accounts;
            // Heading row; the empty Border only fills the control column that SettingRow
            // requires.
            list.Children.Add(SettingRow(L.T("aiUsage.settings.accountsTitle"), L.T("aiUsage.settings.accountsDescription"), new Border()));
            foreach (var item in accounts)
            {
                list.Children.Add(RowDivider());
                var remove = new Button { Content = L.T("aiUsage.settings.accountRemove") };
                var target = item;
                remove.Click += (_, _) =>
                {
                    var updated = _viewModel.AiUsageOptions.Copy();
                    // Removes every account that ValueEquals the clicked one, so identical
                    // duplicates are removed together.
                    updated.Accounts.RemoveAll(a => a.ValueEquals(target));
                    _viewModel.SetAiUsageOptions(updated);
                    Rebuild();
                };
                // Falls back to the raw provider id when AiProviderIds has no entry for it.
                var provider = AiProviderIds.Find(item.Provider)?.DisplayName ?? item.Provider;
                list.Children.Add(SettingRow($"{provider} · {item.Label}", item.Home, remove));
            }
            // Once the list reaches MaxAccounts, the add row is left out, so no further accounts
            // can be entered from this page.
            if (accounts.Count >= AiAccount.MaxAccounts) return;
            list.Children.Add(RowDivider());
            var row = new Grid { Padding = new Thickness(16, 13, 16, 13), ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var providerBox = new ComboBox
            {
                Style = (Style)Application.Current.Resources["JaltatecSettingsComboBoxStyle"],
                DisplayMemberPath = "Label",
                ItemsSource = AiAccount.SupportedProviders
                    .Select(id => new SettingsOption(id, AiProviderIds.Find(id)!.DisplayName)).ToArray(),
                SelectedIndex = 0,
            };
            var label = new TextBox { PlaceholderText = L.T("aiUsage.settings.accountLabel"), MaxLength = AiAccount.MaxLabel };
            var home = new TextBox { PlaceholderText = L.T("aiUsage.settings.accountFolder") };
            // Chooses the example folder by position, not by provider id, so reordering
            // SupportedProviders changes which hint each provider shows.
            void RefreshHomeHint()
            {
                home.PlaceholderText = providerBox.SelectedIndex == 1
                    ? @"C:\Users\you\.claude-work"
                    : @"C:\Users\you\.codex-work";
            }
            providerBox.SelectionChanged += (_, _) => RefreshHomeHint();
            // Called once so the placeholder is correct before any selection change.
            RefreshHomeHint();
            var add = new Button { Content = L.T("aiUsage.settings.accountAdd"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            add.Click += (_, _) =>
            {
                // Whitespace is trimmed first and then surrounding double quotes, so a pasted
                // quoted path with spaces around it still works.
                var path = home.Text.Trim().Trim('"');
                path = Environment.ExpandEnvironmentVariables(path);
                // A leading tilde is replaced by the user profile folder; for example,
                // "~/.codex-work" becomes the profile path followed by "/.codex-work".
                if (path.StartsWith('~'))
                    path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
                // An empty path or a folder that does not exist puts an error text in the box
                // header and saves nothing; that header stays until the next Rebuild replaces the
                // row.
                if (path.Length == 0 || !Directory.Exists(path))
                {
                    home.Header = L.T("aiUsage.settings.accountFolderMissing");
                    return;
                }

                var updated = _viewModel.AiUsageOptions.Copy();
                updated.Accounts.Add(new AiAccount
                {
                    Provider = AiAccount.SupportedProviders[Math.Max(0, providerBox.SelectedIndex)],
                    Label = label.Text,
                    Home = path,
                });
                _viewModel.SetAiUsageOptions(updated);
                Rebuild();
            };
            row.Children.Add(providerBox);
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            Grid.SetColumn(home, 2);
            row.Children.Add(home);
            Grid.SetColumn(add, 3);
            row.Children.Add(add);
            list.Children.Add(row);
        }

        Rebuild();
        return section;
    }

    /// <summary>
    /// Description text shown under each provider switch; ids are matched case-sensitively, and an
    /// unknown id yields an empty string, which SettingRow then omits.
    /// </summary>
    private static string ProviderSourceHint(string id) => id switch
    {
        "codex" => "~/.codex/auth.json",
        "claude" => @"~/.claude/.credentials.json",
        "cursor" => @"%APPDATA%\Cursor\User\globalStorage\state.vscdb",
        "antigravity" => @"Local Antigravity language server",
        "gemini" => @"~/.gemini/oauth_creds.json",
        "copilot" => @"GitHub Copilot local OAuth / GH_TOKEN",
        "opencode" => @"~/.local/share/opencode/auth.json",
        _ => string.Empty,
    };

    private const string Dot = "·";

    private static TextBlock SectionLabel(string text) =>
        new() { Text = text, Style = (Style)Application.Current.Resources["JaltatecSettingsSectionLabelStyle"] };

    private static Border GroupCard() =>
        new() { Style = (Style)Application.Current.Resources["JaltatecSettingsGroupCardStyle"] };

    private static Border RowDivider() =>
        new() { Style = (Style)Application.Current.Resources["JaltatecSettingsRowDividerStyle"] };

    /// <summary>
    /// Two-column row: title and optional description fill the star-sized first column, and the
    /// control takes its natural width in the second.
    /// </summary>
    private static Grid SettingRow(string title, string description, FrameworkElement control)
    {
        var row = new Grid
        {
            Padding = new Thickness(16, 13, 16, 13),
            ColumnSpacing = 16,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["JaltatecSettingsRowTitleStyle"],
        });
        // An empty or null description adds no second text block, so the title is centered alone.
        if (!string.IsNullOrEmpty(description))
        {
            text.Children.Add(new TextBlock
            {
                Text = description,
                Style = (Style)Application.Current.Resources["JaltatecSettingsRowDescriptionStyle"],
            });
        }

        row.Children.Add(text);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }
}
