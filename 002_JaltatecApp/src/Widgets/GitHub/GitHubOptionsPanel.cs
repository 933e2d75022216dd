/*
 * Builds the GitHub widget's settings screen from code: scope, display and token cards whose
 * controls each save a modified copy of GitHubOptions through SettingsViewModel.SetGitHubOptions.
 * The token is never held here. It is read and written only through the injected delegates and
 * checked with IGitHubService before it is stored. A background load of the user's repositories
 * fills a cache that gives instant local suggestions, and a debounced remote search adds more
 * results after them. Two cancellation sources keep only the newest load and search alive, and the
 * Unloaded handler cancels both. A shared _syncing flag makes control handlers ignore changes
 * raised while RefreshScopeState rebuilds the repository section.
 */
using System.Diagnostics;
using System.Net.Http;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec.Core.Settings;
using Jaltatec.Core.GitHub;
using Jaltatec_App.Widgets.Declarative;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace Jaltatec_App.Widgets.GitHub;

/// <summary>
/// The constructor must run the Build* methods before RefreshTokenState and RefreshScopeState,
/// because those refresh methods write into controls the builders attach.
/// </summary>
internal sealed class GitHubOptionsPanel : StackPanel
{
    /// <summary>
    /// Opened in the default browser through ExternalLink by the token dialog's first link; this
    /// class never requests it.
    /// </summary>
    private const string FineGrainedTokenUrl =
        "https://github.com/settings/personal-access-tokens/new?name=Jaltatec&description=Jaltatec+GitHub+widget&issues=read&pull_requests=read&metadata=read";
    /// <summary>
    /// Target of the dialog's second link, also only handed to the shell.
    /// </summary>
    private const string ClassicTokenUrl =
        "https://github.com/settings/tokens/new?description=Jaltatec&scopes=repo,read:user";
    /// <summary>
    /// Both status blocks come from Status(), so changes to their text are announced to assistive
    /// technology.
    /// </summary>
    private readonly TextBlock _tokenStatus = Status();
    private readonly Button _configureToken = new();
    private readonly Button _clearToken = new() { Content = L.T("github.clearToken") };
    private readonly StackPanel _personalFilterContainer = new();
    private readonly StackPanel _reposSection = new();
    private readonly StackPanel _repoList = new();
    private readonly AutoSuggestBox _repoInput = new() { PlaceholderText = L.T("github.repoSearchPlaceholder"), UpdateTextOnSelect = false };
    private readonly Button _addRepo = new() { Content = L.T("bar.add") };
    private readonly TextBlock _repoStatus = Status();
    private readonly SettingsViewModel _viewModel;
    private readonly IGitHubService _service;
    private readonly Func<string> _readToken;
    private readonly Action<string> _saveToken;
    /// <summary>
    /// Each source belongs to the newest in-flight request of its kind. Starting a request cancels
    /// the old one, and the finally block clears the field only if it still holds that same source,
    /// so a late older request cannot null out a newer one.
    /// </summary>
    private CancellationTokenSource? _userReposRequest;
    private CancellationTokenSource? _searchRequest;
    /// <summary>
    /// Cache of the user's repositories, filled by LoadUserRepositoriesAsync and emptied when the
    /// token is cleared or missing; FilterUserRepositories reads it for local suggestions.
    /// </summary>
    private IReadOnlyList<GitHubRepositorySummary> _userRepos = [];
    /// <summary>
    /// True while RefreshScopeState runs; every selection and toggle handler checks it so changes
    /// raised during the rebuild are not saved as user edits.
    /// </summary>
    private bool _syncing;

    public GitHubOptionsPanel(SettingsViewModel viewModel, IGitHubService service, Func<string> readToken, Action<string> saveToken)
    {
        _viewModel = viewModel;
        _service = service;
        _readToken = readToken;
        _saveToken = saveToken;
        Spacing = 20;
        var origin = L.T("widget.originBuiltin");
        Children.Add(WidgetConfigurationPanel.Header(viewModel, "github", L.T("github.title"), viewModel.AppVersion, origin));
        Children.Add(WidgetConfigurationPanel.Section(L.T("github.scopeSection"), WidgetConfigurationPanel.Card(BuildScopeCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("github.displaySection"), WidgetConfigurationPanel.Card(BuildDisplayCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("github.authSection"), WidgetConfigurationPanel.Card(BuildAuthCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"), WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows("github", viewModel.AppVersion, origin))));
        WidgetConfigurationPanel.MoveIntoTabs(this, 2, 1, 1);
        // Cancelling on unload stops pending repository-list and search calls from updating the
        // panel after it leaves the tree; the cancelled awaits end in the swallowed
        // OperationCanceledException branch.
        Unloaded += (_, _) => { _userReposRequest?.Cancel(); _searchRequest?.Cancel(); };
        // Null because no validation has run yet, so the status shows only whether a token exists,
        // without a user name.
        RefreshTokenState(null);
        RefreshScopeState();
        // Not awaited: the panel appears at once and local suggestions stay empty until the list
        // arrives.
        _ = LoadUserRepositoriesAsync();
    }

    private FrameworkElement BuildAuthCard()
    {
        var card = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _configureToken.Click += OnConfigureTokenClick;
        _clearToken.Click += OnClearTokenClick;
        actions.Children.Add(_configureToken);
        actions.Children.Add(_clearToken);
        card.Children.Add(WidgetConfigurationPanel.Row(L.T("github.tokenLabel"), L.T("github.tokenDescription"), actions));
        var statusHost = new StackPanel { Padding = new Thickness(16, 0, 16, 12) };
        statusHost.Children.Add(_tokenStatus);
        card.Children.Add(statusHost);
        return card;
    }

    private FrameworkElement BuildScopeCard()
    {
        var card = new StackPanel();
        var options = _viewModel.GitHubOptions;
        // The selected index is cast straight to GitHubScope, so the label order must match the
        // enum order; RefreshScopeState runs after each change to swap the personal-filter and
        // repository sections.
        Choice(card, L.T("github.scopeLabel"), [L.T("github.scopeAll"), L.T("github.scopeSpecific")],
            (int)options.Scope, (current, index) => current with { Scope = (GitHubScope)index }, RefreshScopeState);
        // The index maps to GitHubPersonalFilter by cast, so the four labels follow the enum
        // order.
        var personalCombo = WidgetConfigurationPanel.Styled(new ComboBox
        {
            ItemsSource = new[] { L.T("github.filterInvolved"), L.T("github.filterAuthored"), L.T("github.filterAssigned"), L.T("github.filterReviewRequested") },
            SelectedIndex = (int)options.PersonalFilter
        }, "JaltatecSettingsComboBoxStyle");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(personalCombo, L.T("github.personalFilterLabel"));
        personalCombo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; that case and changes during a rebuild
            // are ignored.
            if (!_syncing && personalCombo.SelectedIndex >= 0)
            {
                _viewModel.SetGitHubOptions(_viewModel.GitHubOptions with { PersonalFilter = (GitHubPersonalFilter)personalCombo.SelectedIndex });
            }
        };
        _personalFilterContainer.Children.Add(WidgetConfigurationPanel.Divider());
        _personalFilterContainer.Children.Add(WidgetConfigurationPanel.Row(L.T("github.personalFilterLabel"), L.T("github.personalFilterDesc"), personalCombo));
        card.Children.Add(_personalFilterContainer);

        _reposSection.Children.Add(WidgetConfigurationPanel.Divider());
        // Two-way view of a nullable flag: null and true both select index 1, false selects 0, and
        // any pick stores a definite true or false.
        var repoFilterCombo = WidgetConfigurationPanel.Styled(new ComboBox
        {
            ItemsSource = new[] { L.T("github.repoParticipationAll"), L.T("github.repoParticipationInvolved") },
            SelectedIndex = options.OnlyInvolvedInRepositories != false ? 1 : 0
        }, "JaltatecSettingsComboBoxStyle");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(repoFilterCombo, L.T("github.repoParticipationLabel"));
        repoFilterCombo.SelectionChanged += (_, _) =>
        {
            if (!_syncing && repoFilterCombo.SelectedIndex >= 0)
            {
                _viewModel.SetGitHubOptions(_viewModel.GitHubOptions with { OnlyInvolvedInRepositories = repoFilterCombo.SelectedIndex == 1 });
            }
        };
        _reposSection.Children.Add(WidgetConfigurationPanel.Row(
            L.T("github.repoParticipationLabel"), null, repoFilterCombo));
        _reposSection.Children.Add(WidgetConfigurationPanel.Divider());
        var addRow = new Grid { ColumnSpacing = 8, Padding = new Thickness(16, 12, 16, 8) };
        addRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_repoInput, L.T("github.repoSearchPlaceholder"));
        _repoInput.GotFocus += OnRepoInputGotFocus;
        _repoInput.TextChanged += OnRepoSearchTextChanged;
        // A chosen RepoSuggestion is added by its full name; otherwise the typed text goes to
        // AddRepository for normalization.
        _repoInput.QuerySubmitted += (_, args) =>
        {
            if (args.ChosenSuggestion is RepoSuggestion suggestion) AddRepository(suggestion.Repository.FullName);
            else AddRepositoryFromInput();
        };
        _addRepo.Click += (_, _) => AddRepositoryFromInput();
        addRow.Children.Add(_repoInput);
        Grid.SetColumn(_addRepo, 1);
        addRow.Children.Add(_addRepo);
        _reposSection.Children.Add(addRow);
        var statusHost = new StackPanel { Padding = new Thickness(16, 0, 16, 8) };
        statusHost.Children.Add(_repoStatus);
        _reposSection.Children.Add(statusHost);
        _reposSection.Children.Add(_repoList);
        card.Children.Add(_reposSection);
        return card;
    }

    private FrameworkElement BuildDisplayCard()
    {
        var card = new StackPanel();
        var options = _viewModel.GitHubOptions;
        Choice(card, L.T("github.contentLabel"), [L.T("github.contentBoth"), L.T("github.contentPrsOnly"), L.T("github.contentIssuesOnly")],
            (int)options.ContentFilter, (current, index) => current with { ContentFilter = (GitHubContentFilter)index });
        Toggle(card, L.T("github.includeDrafts"), options.IncludeDrafts,
            (current, value) => current with { IncludeDrafts = value });
        Choice(card, L.T("github.barDisplayLabel"), [L.T("github.barDisplayTotal"), L.T("github.barDisplaySplit"), L.T("github.barDisplayIcon")],
            (int)options.BarDisplay, (current, index) => current with { BarDisplay = (GitHubBarDisplay)index });
        // A stored value outside the list gives IndexOf -1, which Math.Max turns into 0: a
        // MaxItemsPerTab of 12 shows as 5, but nothing is saved until the user picks, and picking
        // index 2 stores 15.
        int[] itemCounts = [5, 10, 15, 25];
        Choice(card, L.T("github.maxItemsLabel"), ["5", "10", "15", "25"],
            Math.Max(0, Array.IndexOf(itemCounts, options.MaxItemsPerTab)),
            (current, index) => current with { MaxItemsPerTab = itemCounts[index] });
        // Same mapping for minutes: a stored 5 selects index 1, while an unlisted 7 shows the
        // 2-minute entry.
        int[] intervals = [2, 5, 15, 30];
        Choice(card, L.T("github.refreshEvery"), [L.T("github.refresh2m"), L.T("github.refresh5m"), L.T("github.refresh15m"), L.T("github.refresh30m")],
            Math.Max(0, Array.IndexOf(intervals, options.RefreshMinutes)),
            (current, index) => current with { RefreshMinutes = intervals[index] });
        return card;
    }

    /// <summary>
    /// The outer finally re-enables the button and empties the password box whether the dialog is
    /// cancelled, validation fails or an exception escapes.
    /// </summary>
    private async void OnConfigureTokenClick(object sender, RoutedEventArgs args)
    {
        var password = new PasswordBox
        {
            MaxLength = 4096,
            PasswordRevealMode = PasswordRevealMode.Peek,
            PlaceholderText = "ghp_... / github_pat_..."
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(password, L.T("github.tokenLabel"));
        var hint = new TextBlock
        {
            Text = L.T("github.tokenDialogHint"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.78,
            FontSize = 12
        };
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        links.Children.Add(ExternalLink(L.T("github.createFineGrainedToken"), FineGrainedTokenUrl));
        links.Children.Add(ExternalLink(L.T("github.createClassicToken"), ClassicTokenUrl));
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(hint);
        content.Children.Add(links);
        content.Children.Add(password);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L.T("github.tokenDialogTitle"),
            Content = content,
            PrimaryButtonText = L.T("common.save"),
            CloseButtonText = L.T("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };
        // Save stays disabled until the box holds non-whitespace text, so a blank token cannot be
        // submitted.
        password.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(password.Password);
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            // Spaces around a pasted token are removed before it is validated and stored.
            var token = password.Password.Trim();
            // Disabled while validating, so a second dialog cannot open during the check.
            _configureToken.IsEnabled = false;
            _tokenStatus.Text = L.T("github.validatingToken");
            try
            {
                // On success the token is stored and the returned user name is shown as the
                // connected account.
                var user = await _service.ValidateTokenAsync(token);
                _saveToken(token);
                RefreshTokenState(user);
                _ = LoadUserRepositoriesAsync();
            }
            catch (GitHubServiceException exception) when (exception.ErrorCode == "auth.invalid")
            {
                // Only a rejected token is refused: nothing is saved, and any previously stored
                // token stays in place.
                _tokenStatus.Text = L.T("github.errorAuthInvalid");
            }
            catch
            {
                // Any other failure still stores the token. The status then reads as configured,
                // with no user name, and the repository load is tried anyway.
                _saveToken(token);
                RefreshTokenState(null);
                _ = LoadUserRepositoriesAsync();
            }
        }
        finally
        {
            // Empties the box once the dialog has closed, whatever the outcome.
            password.Password = string.Empty;
            _configureToken.IsEnabled = true;
        }
    }

    private void OnClearTokenClick(object sender, RoutedEventArgs args)
    {
        // The saver is handed null as the cleared value. The pending repository load is cancelled
        // and the cache and suggestions dropped, so the old account's repositories are no longer
        // offered.
        _saveToken(null!);
        _userReposRequest?.Cancel();
        _userRepos = [];
        _repoInput.ItemsSource = null;
        RefreshTokenState(null);
    }

    private void RefreshTokenState(string? verifiedUser)
    {
        // State is read back through _readToken instead of being tracked here, so the buttons
        // follow whatever the store holds. A whitespace-only token counts as none.
        var hasToken = !string.IsNullOrWhiteSpace(_readToken());
        _configureToken.Content = hasToken ? L.T("github.changeToken") : L.T("github.setToken");
        _clearToken.IsEnabled = hasToken;
        // Three outcomes: no token; a token with a non-empty verified user, shown as connected; a
        // token without one, shown only as configured.
        _tokenStatus.Text = hasToken
            ? verifiedUser is { Length: > 0 }
                ? L.F("github.tokenConnectedAs", verifiedUser)
                : L.T("github.tokenConfigured")
            : L.T("github.tokenNotConfigured");
    }

    /// <summary>
    /// An earlier load is cancelled first, so only the latest token's repositories reach the cache.
    /// </summary>
    private async Task LoadUserRepositoriesAsync()
    {
        _userReposRequest?.Cancel();
        var token = _readToken();
        // With no token the cache is emptied and no request is made.
        if (string.IsNullOrWhiteSpace(token)) { _userRepos = []; return; }
        using var request = new CancellationTokenSource();
        _userReposRequest = request;
        // The result is kept only if this request was not cancelled meanwhile. Other errors are
        // ignored and leave the previous cache as it was.
        try { var repos = await _service.ListUserRepositoriesAsync(token, request.Token); if (!request.IsCancellationRequested) _userRepos = repos; }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch { }
        finally { if (_userReposRequest == request) _userReposRequest = null; }
    }

    private void OnRepoInputGotFocus(object sender, RoutedEventArgs args)
    {
        // At the repository limit no suggestions open; RefreshScopeState also disables the box
        // then.
        if (_viewModel.GitHubOptions.Repositories.Count >= GitHubOptions.MaxRepositories) return;
        // Do not open an empty suggestion list.
        if (_userRepos.Count > 0 && string.IsNullOrWhiteSpace(_repoInput.Text))
        {
            // With an empty box, focusing it offers up to eight of the user's repositories that
            // are not yet added.
            var matches = FilterUserRepositories(string.Empty);
            if (matches.Length == 0) return;
            _repoInput.ItemsSource = matches;
            _repoInput.IsSuggestionListOpen = true;
        }
    }

    private async void OnRepoSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing starts work; programmatic changes, such as the clearing in AddRepository,
        // and suggestion picks are ignored.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        _searchRequest?.Cancel();
        SetRepoStatus(string.Empty);
        var query = sender.Text.Trim();
        var localMatches = FilterUserRepositories(query);
        // Local matches show at once, before any remote search.
        sender.ItemsSource = localMatches.Length > 0 ? localMatches : null;
        // Queries shorter than two characters stay local: typing one letter filters the cache but
        // never calls SearchRepositoriesAsync.
        if (query.Length < 2) return;
        using var request = new CancellationTokenSource();
        _searchRequest = request;
        try
        {
            // A 300 ms debounce: a new keystroke cancels this token, the delay throws
            // OperationCanceledException and the first catch swallows it, so only a pause in
            // typing reaches the service.
            await Task.Delay(300, request.Token);
            var repositories = await _service.SearchRepositoriesAsync(query, _readToken(), request.Token);
            // A result that arrives after a newer keystroke or an unload is discarded.
            if (request.IsCancellationRequested) return;
            // Local matches come first; search results skip duplicates and already-selected repositories.
            var existing = _viewModel.GitHubOptions.Repositories;
            var suggestions = new List<RepoSuggestion>(localMatches);
            // Example: local a/x plus remote A/X and a/y, with a/y already selected. A/X fails the
            // case-insensitive seen check and a/y the existing check, leaving only a/x.
            var seen = new HashSet<string>(localMatches.Select(item => item.Repository.FullName), StringComparer.OrdinalIgnoreCase);
            foreach (var repo in repositories)
                if (seen.Add(repo.FullName) && !existing.Any(item => string.Equals(item, repo.FullName, StringComparison.OrdinalIgnoreCase)))
                    suggestions.Add(new(repo));
            // An empty merge clears the list instead of opening an empty popup.
            sender.ItemsSource = suggestions.Count > 0 ? suggestions.ToArray() : null;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch { }
        finally { if (_searchRequest == request) _searchRequest = null; }
    }

    /// <summary>
    /// Removes cached repositories already in the options (case-insensitive) and keeps those whose
    /// full name contains the query, or all of them when the query is empty. At most eight are
    /// returned, in cache order.
    /// </summary>
    private RepoSuggestion[] FilterUserRepositories(string query)
    {
        if (_userRepos.Count == 0) return [];
        var existing = _viewModel.GitHubOptions.Repositories;
        return _userRepos.Where(repo => !existing.Any(item => string.Equals(item, repo.FullName, StringComparison.OrdinalIgnoreCase)))
            .Where(repo => string.IsNullOrEmpty(query) || repo.FullName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8).Select(repo => new RepoSuggestion(repo)).ToArray();
    }

    private void AddRepositoryFromInput() => AddRepository(_repoInput.Text);

    private void AddRepository(string raw)
    {
        // TryNormalizeRepository decides what input is accepted and its stored form; every later
        // check uses the normalized value.
        if (!GitHubOptions.TryNormalizeRepository(raw, out var normalized))
        {
            SetRepoStatus(L.T("github.repoInvalidFormat"));
            return;
        }
        var options = _viewModel.GitHubOptions;
        // Checks run in this order: format, then limit, then duplicate. An invalid entry therefore
        // reports its format even when the list is full.
        if (options.Repositories.Count >= GitHubOptions.MaxRepositories)
        {
            SetRepoStatus(L.F("github.repoMaxReached", GitHubOptions.MaxRepositories)); return;
        }
        // Duplicates are compared case-insensitively, the same way suggestions skip selected
        // repositories.
        if (options.Repositories.Any(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            SetRepoStatus(L.T("github.repoDuplicate")); return;
        }
        // After saving, the pending search is cancelled and the box cleared. Setting Text is not
        // user input, so it starts no search. RefreshScopeState then rebuilds the list and
        // disables input if the limit is now reached.
        _viewModel.SetGitHubOptions(options.AddRepository(normalized));
        _searchRequest?.Cancel();
        _repoInput.ItemsSource = null;
        _repoInput.Text = string.Empty;
        SetRepoStatus(string.Empty);
        RefreshScopeState();
    }

    private void RefreshScopeState()
    {
        _syncing = true;
        var options = _viewModel.GitHubOptions;
        var personal = options.Scope == GitHubScope.Personal;
        // Personal scope shows only the personal filter; any other scope shows only the repository
        // section.
        _personalFilterContainer.Visibility = personal ? Visibility.Visible : Visibility.Collapsed;
        _reposSection.Visibility = personal ? Visibility.Collapsed : Visibility.Visible;
        var canAdd = options.Repositories.Count < GitHubOptions.MaxRepositories;
        _repoInput.IsEnabled = canAdd;
        _addRepo.IsEnabled = canAdd;
        // The list is rebuilt from the options on every call rather than patched, so it mirrors
        // the saved order.
        _repoList.Children.Clear();
        foreach (var repo in options.Repositories)
        {
            var remove = new Button { Content = new HugeIcon { Icon = "Delete02Icon", FontSize = 14 } };
            var removeLabel = L.F("github.removeRepo", repo);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(remove, removeLabel);
            ToolTipService.SetToolTip(remove, removeLabel);
            // Each button captures its own repo string. Removal saves the new options, clears the
            // status and rebuilds the list, which re-enables input once below the limit.
            remove.Click += (_, _) => { _viewModel.SetGitHubOptions(_viewModel.GitHubOptions.RemoveRepository(repo)); SetRepoStatus(string.Empty); RefreshScopeState(); };
            _repoList.Children.Add(WidgetConfigurationPanel.Divider());
            _repoList.Children.Add(WidgetConfigurationPanel.Row(repo, null, remove));
        }
        _syncing = false;
    }

    // Restrained dropdowns that use the standard configuration-surface style.
    private void Choice(StackPanel panel, string title, string[] items, int index,
        Func<GitHubOptions, int, GitHubOptions> edit, Action? afterEdit = null)
    {
        // edit gets the current options and the selected index and returns the copy to save;
        // afterEdit runs only after a user change has been saved.
        var combo = WidgetConfigurationPanel.Styled(new ComboBox { ItemsSource = items, SelectedIndex = index }, "JaltatecSettingsComboBoxStyle");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(combo, title);
        combo.SelectionChanged += (_, _) =>
        {
            if (!_syncing && combo.SelectedIndex >= 0) { _viewModel.SetGitHubOptions(edit(_viewModel.GitHubOptions, combo.SelectedIndex)); afterEdit?.Invoke(); }
        };
        AddRow(panel, title, combo);
    }

    private void Toggle(StackPanel panel, string title, bool value, Func<GitHubOptions, bool, GitHubOptions> edit)
    {
        // Same pattern as Choice for booleans, without an afterEdit hook.
        var toggle = WidgetConfigurationPanel.Styled(new ToggleSwitch { IsOn = value }, "JaltatecSettingsToggleSwitchStyle");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(toggle, title);
        toggle.Toggled += (_, _) => { if (!_syncing) _viewModel.SetGitHubOptions(edit(_viewModel.GitHubOptions, toggle.IsOn)); };
        AddRow(panel, title, toggle);
    }

    private void SetRepoStatus(string value)
    {
        _repoStatus.Text = value;
        // Empty text collapses the line so no blank gap remains under the input.
        _repoStatus.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TextBlock Status()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12 };
        // A polite live setting lets assistive technology announce new status text without
        // interrupting.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(text, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        return text;
    }

    // A chromeless link with an external-destination icon.
    private static HyperlinkButton ExternalLink(string label, string url)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new HugeIcon { Icon = "ExternalLinkIcon", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        var link = new HyperlinkButton { Content = content, Padding = new Thickness(0, 2, 0, 2) };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(link, label);
        link.Click += (_, _) =>
        {
            // Shell execute hands the URL to the default browser. The returned process, if any, is
            // disposed at once, and launch errors are ignored.
            try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } } catch { }
        };
        return link;
    }

    private static void AddRow(StackPanel panel, string title, FrameworkElement control)
    {
        // A divider goes before every row except the first one in a card.
        if (panel.Children.Count > 0) panel.Children.Add(WidgetConfigurationPanel.Divider());
        panel.Children.Add(WidgetConfigurationPanel.Row(title, null, control));
    }

    /// <summary>A not-yet-configured repository suggestion.</summary>
    private sealed record RepoSuggestion(GitHubRepositorySummary Repository)
    {
        /// <summary>
        /// The suggestion list shows this string, so private repositories get a localized marker
        /// after the full name; adding uses Repository.FullName, not this text.
        /// </summary>
        public override string ToString() => Repository.IsPrivate
            ? $"{Repository.FullName} · {L.T("github.repoPrivate")}"
            : Repository.FullName;
    }
}
