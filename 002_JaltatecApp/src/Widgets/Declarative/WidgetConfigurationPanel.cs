/*
 * Builds the WinUI settings page for one installed widget package and keeps it in step with the
 * package's stored state through WidgetConfigurationActions. The constructor builds the whole tree
 * once. Setting editors are generated from the manifest's fields, and each one registers a value
 * reader. Any edit calls Commit, which reads every editor, compares the result with the stored
 * snapshot and saves only on a difference. The permission status and button are shared fields that
 * Refresh restyles after grant, revoke or availability changes. Secret and script diagnostic
 * controls appear only when a script configuration is passed in, and the static row, card, section
 * and tab builders serve other panels too.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>
/// Manages a widget package in place: real-time settings editing, granting and
/// revoking its permissions, diagnostics and uninstalling it.
/// </summary>
internal sealed class WidgetConfigurationPanel
{
    private readonly WidgetPackage _package;
    private readonly DeclarativeWidgetManifest _definition;
    private readonly WidgetConfigurationActions _actions;
    private readonly ILogger _logger;
    private readonly WidgetScriptConfiguration? _script;
    private readonly Action? _uninstall;
    /// <summary>
    /// Maps each setting key to a closure that returns its editor's current value as JSON, or null
    /// when the editor holds no usable value. FillSettings rebuilds it and Commit reads it. The
    /// ordinal comparer treats keys that differ only in case as separate keys.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement?>> _readers = new(StringComparer.Ordinal);
    /// <summary>
    /// FillSettings clears and refills this container, so restoring defaults can rebuild the
    /// editors in place without rebuilding the page.
    /// </summary>
    private readonly StackPanel _settingsHost = new();
    /// <summary>
    /// The status text and the button below are fields so that Refresh can update them after the
    /// page has been built.
    /// </summary>
    private readonly TextBlock _permissionStatus = new();
    private readonly Button _permissionButton = new();
    private readonly IWidgetLogStore? _logStore;
    /// <summary>
    /// True only while FillSettings is creating editors. Setting an editor's initial value can
    /// raise its change event, and Commit returns early during that window so loading never writes
    /// back.
    /// </summary>
    private bool _loading;

    public WidgetConfigurationPanel(
        WidgetPackage package,
        WidgetConfigurationActions actions,
        ILogger logger,
        SettingsViewModel viewModel,
        string source,
        Action uninstall,
        WidgetScriptConfiguration? script = null,
        IReadOnlyList<string>? validationErrors = null,
        IWidgetLogStore? logStore = null,
        string? revocationMessage = null)
    {
        _package = package;
        // A package without a manifest is rejected before any UI is built, because every later
        // step reads _definition.
        _definition = package.Manifest ?? throw new ArgumentException("The package is not valid.", nameof(package));
        _actions = actions;
        _logger = logger;
        _script = script;
        _uninstall = uninstall;
        _logStore = logStore;
        // Build runs last because it reads every field assigned above, including _script,
        // _uninstall and _logStore.
        Element = Build(viewModel, source, validationErrors, revocationMessage);
    }

    public string Id => _definition.Id;

    public FrameworkElement Element { get; }

    public void Refresh()
    {
        // A failed permission query counts as not granted (see SafeIsGranted).
        bool granted = SafeIsGranted();
        // A script counts as needing permission even when the manifest lists no permissions.
        bool hasPermissions = _definition.Manifest.Permissions.Count > 0 || _script is not null;
        string unavailableMessage = _actions.UnavailableMessage();
        // An unavailability message takes precedence over everything else. Otherwise the status
        // reads "no permission needed", "granted" or "denied", in that order of checks.
        _permissionStatus.Text = unavailableMessage
            ?? (!hasPermissions ? L.T("widget.noPermissionNeeded") : granted ? L.T("widget.permissionGranted") : L.T("widget.permissionDenied"));
        // The button stays enabled while revoking is still possible. For example, an unavailable
        // but granted package gets an enabled Revoke button, while an unavailable, ungranted one
        // gets a disabled Allow button.
        _permissionButton.IsEnabled = unavailableMessage is null || granted;
        _permissionButton.Visibility = hasPermissions ? Visibility.Visible : Visibility.Collapsed;
        _permissionButton.Content = granted ? L.T("widget.revokePermissions") : L.T("consent.allow");
        // When permission is granted, the button switches to the danger style because it now
        // revokes access.
        ApplyStyle(_permissionButton, granted ? "JaltatecSettingsDangerButtonStyle" : "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(_permissionButton, granted ? L.T("widget.revokePermissions") : L.T("consent.allow"));
    }

    // ------------------------------------------------------------------ Layout
    private FrameworkElement Build(SettingsViewModel viewModel, string source, IReadOnlyList<string>? validationErrors, string? revocationMessage)
    {
        var page = new StackPanel { Spacing = 20 };
        // The header card holds the name, source and version, plus a bar toggle when the shared
        // view model allows one.
        page.Children.Add(Header(viewModel, Id, _definition.Manifest.Name, _definition.Manifest.Version, source));

        if (!string.IsNullOrWhiteSpace(revocationMessage))
        {
            page.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Error,
                Title = L.T("coordinator.widgetRevokedTitle"),
                Message = revocationMessage
            });
        }

        // Non-interrupting: editing stays available so the person can see the persisted settings.
        if (validationErrors is not null && validationErrors.Count > 0)
        {
            // Shows at most the first five validation errors, one per line.
            page.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = L.T("widget.invalidPackageChange"),
                Message = string.Join("\n", validationErrors.Take(5))
            });
        }

        // The manifest order (Settings, [Permissions], Details) becomes three tabs.
        var settingsTab = new StackPanel { Spacing = 20 };
        var permissionsTab = new StackPanel { Spacing = 20 };
        var detailsTab = new StackPanel { Spacing = 20 };

        settingsTab.Children.Add(Section(L.T("widget.appearance"), Card(_settingsHost)));
        // SafeLoad falls back to manifest defaults on failure, so the editors still appear with
        // default values.
        FillSettings(SafeLoad());

        if (_script is not null)
        {
            var behavior = new StackPanel();
            // Secret rows appear only when there is a script and the manifest declares secrets. A
            // divider separates them from the diagnostics block.
            if (_definition.Secrets.Count > 0)
            {
                behavior.Children.Add(BuildSecrets());
                behavior.Children.Add(Divider());
            }
            behavior.Children.Add(BuildDiagnostics());
            settingsTab.Children.Add(Section(L.T("widget.behavior"), Card(behavior)));
        }

        var permissionStack = new StackPanel();
        var permissionHeader = Row(L.T("widget.dataAccess"), null, _permissionButton);
        // Row puts its text stack at Children[0], and the null description leaves only the title
        // there, so the status line is appended beneath it.
        var permissionText = (StackPanel)permissionHeader.Children[0];
        Styled(_permissionStatus, "JaltatecSettingsRowDescriptionStyle");
        permissionText.Children.Add(_permissionStatus);
        // If permission is granted, this revokes immediately without confirmation. Otherwise it
        // asks for consent only when the button is in a visual tree and the package is available,
        // and it grants only on confirmation. Refresh runs afterwards in every branch so the
        // button matches the outcome.
        _permissionButton.Click += async (_, _) =>
        {
            if (SafeIsGranted())
            {
                Run("revoke permissions", _actions.Revoke);
            }
            else if (_permissionButton.XamlRoot is { } root && _actions.UnavailableMessage() is null)
            {
                try
                {
                    if (await WidgetConsentPrompt.ConfirmAsync(_definition, root))
                    {
                        _actions.Grant();
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the prompt or from Grant are logged here rather than thrown
                    // out of the async click handler.
                    _logger.Error($"Could not show consent for widget {Id}.", ex);
                }
            }

            Refresh();
        };
        permissionStack.Children.Add(permissionHeader);
        // This is the same condition Refresh uses to show the button. It lists what would be
        // granted only when something needs granting.
        if (_definition.Manifest.Permissions.Count > 0 || _script is not null)
        {
            permissionStack.Children.Add(Divider());
            var permissions = WidgetConsentPrompt.BuildPermissionList(_definition);
            permissions.Margin = new Thickness(16, 12, 16, 12);
            permissionStack.Children.Add(permissions);
        }

        permissionsTab.Children.Add(Section(L.T("widget.permissions"), Card(permissionStack)));
        // The first Refresh runs after the button and status are in place, so their initial text,
        // style and visibility are set before display.
        Refresh();

        // Per-instance diagnostics.
        if (_logStore is not null)
        {
            // The debug panel goes in first, but the About section is inserted at index 0 below,
            // so About ends up above it.
            detailsTab.Children.Add(new WidgetDebugPanel(Id, _logStore, _logger).Element);
        }

        var aboutRows = AboutRows(Id, _definition.Manifest.Version, source);
        aboutRows.Children.Add(Divider());
        var openFolder = Styled(new Button { Content = L.T("widget.openFolder") }, "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(openFolder, L.T("widget.openPackageFolderAccessible"));
        openFolder.Click += (_, _) => Run("open the package folder", () =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_package.DirectoryPath}\"") { UseShellExecute = true }));
        var folderRow = Row(L.T("widget.folder"), _package.DirectoryPath, openFolder);
        // The folder row was given a description, so Children[1] of its text stack is the path
        // TextBlock. The path is kept to one trimmed line, and a tooltip shows it in full.
        if (((StackPanel)folderRow.Children[0]).Children.Count > 1 && ((StackPanel)folderRow.Children[0]).Children[1] is TextBlock folderText)
        {
            folderText.TextTrimming = TextTrimming.CharacterEllipsis;
            folderText.TextWrapping = TextWrapping.NoWrap;
            ToolTipService.SetToolTip(folderText, _package.DirectoryPath);
        }

        aboutRows.Children.Add(folderRow);
        detailsTab.Children.Insert(0, Section(L.T("common.about"), Card(aboutRows)));

        var danger = new StackPanel();
        // Restore defaults is offered only when the manifest defines setting fields. The snapshot
        // returned by Reset is refilled into the editors while _loading suppresses Commit.
        if (_definition.Settings.Fields.Count > 0)
        {
            var reset = Styled(new Button { Content = L.T("widget.restoreDefaults") }, "JaltatecSettingsSecondaryButtonStyle");
            reset.Click += (_, _) => Run("restore defaults", () => FillSettings(_actions.Reset()));
            danger.Children.Add(Row(L.T("widget.restoreSettings"), L.T("widget.restoreDescription"), reset));
        }

        if (_uninstall is not null)
        {
            // A divider goes between the reset row and the uninstall row only when both are
            // present.
            if (danger.Children.Count > 0)
            {
                danger.Children.Add(Divider());
            }

            danger.Children.Add(BuildUninstall());
        }

        // The danger card is omitted when it would be empty.
        if (danger.Children.Count > 0)
        {
            detailsTab.Children.Add(Section(L.T("widget.dangerZone"), Card(danger)));
        }

        // The Settings tab is always first, so Tabs shows it on open.
        page.Children.Add(Tabs(
            (L.T("widget.tab.settings"), settingsTab),
            (L.T("widget.tab.permissions"), permissionsTab),
            (L.T("widget.tab.details"), detailsTab)));
        return page;
    }

    private FrameworkElement BuildUninstall()
    {
        var button = Styled(new Button { Content = L.T("widget.removeWidget") }, "JaltatecSettingsDangerButtonStyle");
        button.Click += async (_, _) =>
        {
            // A button that is not attached to a visual tree has no root to host the dialog, so
            // the click does nothing.
            if (button.XamlRoot is not { } root)
            {
                return;
            }

            var dialog = new ContentDialog
            {
                XamlRoot = root,
                RequestedTheme = button.ActualTheme,
                Title = L.F("widget.removeDialogTitle", _definition.Manifest.Name),
                Content = new TextBlock { Text = L.T("widget.removeDialogBody"), TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = L.T("widget.removeWidget"),
                CloseButtonText = L.T("common.cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            // The button is disabled while the dialog is open so a second click cannot start
            // another removal. The finally block re-enables it even after an error.
            button.IsEnabled = false;
            try
            {
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    // _uninstall is non-null here because Build calls BuildUninstall only when it
                    // is set.
                    _uninstall!();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not uninstall widget package {Id}.", ex);
                // The failure is logged and also shown to the user with the exception's message.
                await new ContentDialog
                {
                    XamlRoot = root,
                    Title = L.T("widget.removeErrorTitle"),
                    Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap },
                    CloseButtonText = L.T("common.ok")
                }.ShowAsync();
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        return Row(L.T("widget.uninstallPackage"), L.T("widget.uninstallDescription"), button);
    }

    // ---------------------------------------------------------------- Secrets
    private FrameworkElement BuildSecrets()
    {
        var stack = new StackPanel();
        foreach (var secret in _definition.Secrets)
        {
            // Dividers go between secret rows, never before the first one.
            if (stack.Children.Count > 0)
            {
                stack.Children.Add(Divider());
            }

            var change = Styled(new Button { Content = L.T("common.change") }, "JaltatecSettingsSecondaryButtonStyle");
            var clear = Styled(new Button { Content = L.T("common.clear") }, "JaltatecSettingsSecondaryButtonStyle");
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actions.Children.Add(change);
            actions.Children.Add(clear);
            // The empty description makes Row create a second TextBlock, which the next line picks
            // up as this secret's status line.
            var row = Row(secret.Label, "", actions);
            var status = (TextBlock)((StackPanel)row.Children[0]).Children[1];

            // Change is enabled only when the package is available and granted. Clear also
            // requires the secret to be defined. If the vault query throws, both buttons are
            // disabled and an error status is shown.
            void RefreshSecret()
            {
                bool granted = _actions.UnavailableMessage() is null && SafeIsGranted();
                try
                {
                    bool defined = _script!.IsSecretDefined(secret.Key);
                    status.Text = defined ? L.T("widget.secretDefined") : L.T("widget.secretNotDefined");
                    change.IsEnabled = granted;
                    clear.IsEnabled = granted && defined;
                }
                catch (Exception)
                {
                    // Never propagate: a failed vault query must not break this panel.
                    status.Text = L.T("widget.secretVaultError");
                    change.IsEnabled = false;
                    clear.IsEnabled = false;
                }
            }

            AutomationProperties.SetName(change, L.F("widget.changeSecret", secret.Label));
            AutomationProperties.SetName(clear, L.F("widget.clearSecret", secret.Label));
            change.Click += async (_, _) =>
            {
                if (change.XamlRoot is not { } root)
                {
                    return;
                }

                // The entry is capped at 4096 characters and masked.
                var password = new PasswordBox { MaxLength = 4096, PasswordRevealMode = PasswordRevealMode.Hidden };
                AutomationProperties.SetName(password, secret.Label);
                var dialog = new ContentDialog
                {
                    XamlRoot = root,
                    Title = L.F("widget.changeSecret", secret.Label),
                    Content = password,
                    PrimaryButtonText = L.T("common.save"),
                    CloseButtonText = L.T("common.cancel"),
                    IsPrimaryButtonEnabled = false
                };

                // Save stays disabled until at least one character has been typed, so an empty
                // value is never stored through this dialog.
                password.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = password.Password.Length > 0;
                try
                {
                    if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    {
                        _script!.SetSecret(secret.Key, password.Password);
                    }

                    // Refreshing after either dialog result keeps the status and Clear button
                    // current.
                    RefreshSecret();
                }
                catch (Exception)
                {
                    status.Text = L.T("widget.secretSaveError");
                }
                finally
                {
                    // The typed value is cleared from the PasswordBox whether saving succeeded,
                    // failed or was cancelled.
                    password.Password = "";
                }
            };
            clear.Click += (_, _) =>
            {
                try
                {
                    // Passing null to SetSecret is how Clear asks the script configuration to
                    // clear this secret.
                    _script!.SetSecret(secret.Key, null);
                    RefreshSecret();
                }
                catch (Exception)
                {
                    status.Text = L.T("widget.secretClearError");
                }
            };
            // Each row gets its initial status and button state before it is added.
            RefreshSecret();

            stack.Children.Add(row);
        }

        return stack;
    }

    private FrameworkElement BuildDiagnostics()
    {
        var retry = Styled(new Button { Content = L.T("common.retry") }, "JaltatecSettingsSecondaryButtonStyle");
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var logs = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        retry.Click += (_, _) => _script!.Retry();
        void Refresh()
        {
            // Reads a fresh diagnostics snapshot. The last error appears as its code and message,
            // and is wrapped in a "suspended" message when execution is suspended.
            ScriptDiagnostics diagnostics = _script!.Diagnostics();
            ScriptError? error = diagnostics.LastError;
            string errorText = error is null ? L.T("widget.noRecentErrors") : $"{error.Code}\n{error.Message}";
            status.Text = diagnostics.Suspended ? L.F("widget.executionSuspended", errorText) : errorText;
            string logText = diagnostics.Logs.Count == 0 ? L.T("widget.noRecentLogs") : string.Join("\n", diagnostics.Logs);
            // Log text that has not changed is not reassigned on each one-second tick.
            if (logs.Text != logText)
            {
                logs.Text = logText;
            }
            // Retry follows the same availability and grant rule as the secret buttons.
            retry.IsEnabled = _actions.UnavailableMessage() is null && SafeIsGranted();
        }

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(16, 12, 16, 12) };
        stack.Children.Add(Styled(new TextBlock { Text = L.T("widget.jsDiagnostics") }, "JaltatecSettingsRowTitleStyle"));
        stack.Children.Add(status);
        stack.Children.Add(new ScrollViewer { MaxHeight = 240, Content = logs });
        stack.Children.Add(retry);

        // The timer comes from the panel's dispatcher queue, so ticks run on the UI thread. It
        // refreshes once per second, but only between Loaded and Unloaded. Loaded also refreshes
        // immediately so the first view is not a second stale.
        var timer = stack.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => Refresh();
        stack.Loaded += (_, _) => { Refresh(); timer.Start(); };
        stack.Unloaded += (_, _) => timer.Stop();
        return stack;
    }

    // ----------------------------------------------------------- Schema editors
    private void FillSettings(WidgetSettingsSnapshot snapshot)
    {
        // The finally block clears the flag even if building an editor throws, so later edits are
        // not silently ignored.
        _loading = true;
        try
        {
            _settingsHost.Children.Clear();
            _readers.Clear();
            var fields = _definition.Settings.Fields;
            // With no fields, a single placeholder row is shown and no readers are registered.
            if (fields.Count == 0)
            {
                _settingsHost.Children.Add(Row(L.T("widgetConfig.noSettings"), null, null));
                return;
            }

            for (var i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                {
                    _settingsHost.Children.Add(Divider());
                }

                var field = fields[i];
                // A key missing from the snapshot leaves a default JsonElement, whose kind is
                // Undefined. Each editor then falls back to its empty state: toggle off, blank
                // number, no choice, empty text.
                snapshot.Values.TryGetValue(field.Key, out var value);
                _settingsHost.Children.Add(Row(field.Label, null, CreateEditor(field, value)));
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private FrameworkElement CreateEditor(WidgetSettingField field, JsonElement value)
    {
        switch (field.Type)
        {
            case WidgetSettingType.Boolean:
            {
                // Only a JSON true turns the switch on. Any other kind, including the string
                // "true", leaves it off.
                var toggle = Styled(new ToggleSwitch { IsOn = value.ValueKind == JsonValueKind.True }, "JaltatecSettingsToggleSwitchStyle");
                AutomationProperties.SetName(toggle, field.Label);
                _readers[field.Key] = () => JsonSerializer.SerializeToElement(toggle.IsOn);
                toggle.Toggled += (_, _) => Commit();
                return toggle;
            }

            case WidgetSettingType.Number:
            {
                var box = Styled(new NumberBox
                {
                    MinWidth = 160,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    Value = value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : double.NaN
                }, "JaltatecSettingsNumberBoxStyle");
                AutomationProperties.SetName(box, field.Label);
                // NaN or an infinite value yields null, so Commit leaves that key out of the saved
                // values.
                _readers[field.Key] = () => double.IsFinite(box.Value) ? JsonSerializer.SerializeToElement(box.Value) : null;
                box.ValueChanged += (_, _) => Commit();
                return box;
            }

            case WidgetSettingType.Choice:
            {
                string? current = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                var combo = Styled(new ComboBox { MinWidth = 160, DisplayMemberPath = nameof(WidgetSettingChoice.Label) }, "JaltatecSettingsComboBoxStyle");
                foreach (var option in field.Options)
                {
                    combo.Items.Add(option);
                }

                // Options are matched by exact, case-sensitive value. A stored value with no
                // matching option leaves nothing selected, and the reader then returns null.
                combo.SelectedItem = field.Options.FirstOrDefault(option => string.Equals(option.Value, current, StringComparison.Ordinal));
                AutomationProperties.SetName(combo, field.Label);
                _readers[field.Key] = () => combo.SelectedItem is WidgetSettingChoice choice ? JsonSerializer.SerializeToElement(choice.Value) : null;
                combo.SelectionChanged += (_, _) => Commit();
                return combo;
            }

            default:
            {
                // Any other field type gets a plain text box, and a non-string stored value shows
                // as empty text.
                var text = new TextBox { MinWidth = 200, Text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty };
                AutomationProperties.SetName(text, field.Label);
                _readers[field.Key] = () => JsonSerializer.SerializeToElement(text.Text);
                // Text commits when focus leaves the box or Enter is pressed, not on every
                // keystroke.
                text.LostFocus += (_, _) => Commit();
                text.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { Commit(); } };
                return text;
            }
        }
    }

    // ------------------------------------------------------------------ Persist
    private void Commit()
    {
        if (_loading)
        {
            return;
        }

        Run("save settings", () =>
        {
            // Collects the values of every editor, not just the one that changed, so the saved
            // dictionary is always a full set. Editors whose reader returns null are left out.
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var (key, reader) in _readers)
            {
                if (reader() is { } value)
                {
                    values[key] = value;
                }
            }

            var previous = SafeLoad();
            // The save is skipped when the key counts match and each key holds a deeply equal
            // value. For example, stored {a:true, b:3} against read {a:true, b:3} is skipped, but
            // clearing the number box reads {a:true}, and the counts 1 and 2 differ, so it saves.
            if (values.Count == previous.Values.Count
                && values.All(pair => previous.Values.TryGetValue(pair.Key, out var old) && JsonElement.DeepEquals(old, pair.Value)))
            {
                return;
            }

            // Save errors are caught and logged by Run, so an edit never throws into the UI event.
            _actions.Save(values);
        });
    }

    // ------------------------------------------------------------------ Helpers
    private WidgetSettingsSnapshot SafeLoad()
    {
        try
        {
            return _actions.Load();
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not load the settings of widget package {Id}.", ex);
            // When loading fails, the manifest's default settings stand in, so the page can still
            // be built and compared against.
            return _definition.DefaultSettings();
        }
    }

    private bool SafeIsGranted()
    {
        try
        {
            return _actions.IsGranted();
        }
        catch (Exception)
        {
            // Any failure of the grant query counts as not granted, which keeps the
            // permission-dependent buttons in their restricted state.
            return false;
        }
    }

    private void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The action's phrase is built into the log line, for example "could not save
            // settings".
            _logger.Error($"Widget package {Id}: could not {what}.", ex);
        }
    }

    // ------------------------------------------------------------- Shared layout
    // Settings page building blocks, internal so other panels reuse the same look.
    internal static FrameworkElement Header(SettingsViewModel viewModel, string id, string name, string version, string source)
    {
        // Matches the widget id case-insensitively. With no match, or when the item cannot be
        // toggled, the header has no switch.
        var item = viewModel.Widgets.FirstOrDefault(widget => string.Equals(widget.Id, id, StringComparison.OrdinalIgnoreCase));
        ToggleSwitch? toggle = null;
        if (item is not null && item.CanToggle)
        {
            toggle = Styled(new ToggleSwitch { OnContent = L.T("widget.onBar"), OffContent = L.T("widget.offBar") }, "JaltatecSettingsToggleSwitchStyle");
            AutomationProperties.SetName(toggle, L.F("widget.showOnBarAccessible", name));
            // The switch is enabled when the catalog reports the widget available, when the
            // catalog has no entry for it, or when the widget is currently on, so an unavailable
            // widget can still be turned off.
            toggle.IsEnabled = (WidgetCatalog.Find(id)?.IsAvailable ?? true) || item.Enabled;

            // Bind the shared viewmodel, keeping an unavailable widget that is off disabled.
            toggle.SetBinding(ToggleSwitch.IsOnProperty, new Microsoft.UI.Xaml.Data.Binding
            {
                Source = item,
                Path = new PropertyPath(nameof(SettingsToggleItem.Enabled)),
                Mode = Microsoft.UI.Xaml.Data.BindingMode.TwoWay
            });
            toggle.Toggled += (sender, _) =>
            {
                var control = (ToggleSwitch)sender;
                // The same rule is re-applied after each toggle, so once an unavailable widget is
                // turned off the switch becomes disabled.
                control.IsEnabled = (WidgetCatalog.Find(id)?.IsAvailable ?? true) || control.IsOn;
            };
        }

        var headerRow = Row(name, L.F("widget.sourceVersion", source, version), toggle);
        var textStack = (StackPanel)headerRow.Children[0];
        var title = (TextBlock)textStack.Children[0];

        // Name as the page title.
        title.FontSize = 20;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

        // Inserting an Auto column at index 0 shifts the layout, so the text moves to column 1 and
        // any toggle to column 2. The icon added below keeps the default column 0.
        headerRow.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textStack, 1);
        if (toggle is not null)
        {
            Grid.SetColumn(toggle, 2);
        }

        headerRow.Children.Add(new HugeIcon
        {
            Icon = SettingsWindow.GetWidGetIcon(id),
            FontSize = 24,
            VerticalAlignment = VerticalAlignment.Center
        });
        return Card(headerRow);
    }

    /// <summary>Shows one section at a time under a selector bar.</summary>
    internal static FrameworkElement Tabs(params (string Title, FrameworkElement Content)[] tabs)
    {
        var root = new StackPanel { Spacing = 16 };
        var bar = new SelectorBar();
        AutomationProperties.SetName(bar, L.T("widget.tabsAutomation"));
        var host = new Grid();
        // The first tab is selected and visible and the others are collapsed. All contents share
        // one Grid cell, and Tag links each bar item to its content.
        for (var i = 0; i < tabs.Length; i++)
        {
            var (tabTitle, content) = tabs[i];
            var item = new SelectorBarItem { Text = tabTitle, IsSelected = i == 0, Tag = content };
            bar.Items.Add(item);
            content.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
            host.Children.Add(content);
        }

        // The bar is read on each change, so a tab added later is found too.
        bar.SelectionChanged += (SelectorBar sender, SelectorBarSelectionChangedEventArgs _) =>
        {
            foreach (SelectorBarItem item in sender.Items)
            {
                if (item.Tag is FrameworkElement content)
                {
                    content.Visibility = item == sender.SelectedItem ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        };
        root.Children.Add(bar);
        root.Children.Add(host);
        return root;
    }

    /// <summary>
    /// Regroups a declarative page's children - optional leading rows, then the manifest
    /// sections - into tabs. Controls move as-is, so every binding and
    /// property keeps working.
    /// </summary>
    internal static void MoveIntoTabs(Panel page, int settings, int permissions = 0, int leading = 1)
    {
        StackPanel Content(IEnumerable<UIElement> items)
        {
            var stack = new StackPanel { Spacing = 20 };
            foreach (var item in items)
            {
                stack.Children.Add(item);
            }

            return stack;
        }

        // The first `leading` children stay on the page. The rest are removed before being
        // re-parented, since a UIElement can have only one parent.
        var rest = page.Children.Skip(leading).ToList();
        foreach (var item in rest)
        {
            page.Children.Remove(item);
        }

        // The remaining children are split in order: the first `settings` go to Settings, the next
        // `permissions` to Permissions when that count is positive, and anything left to Details.
        // For example, with 6 children, leading 1, settings 3 and permissions 1, Details holds
        // only the last child. The Settings tab is created even when settings is 0.
        var tabs = new List<(string, FrameworkElement)>
        {
            (L.T("widget.tab.settings"), Content(rest.Take(settings)))
        };
        if (permissions > 0)
        {
            tabs.Add((L.T("widget.tab.permissions"), Content(rest.Skip(settings).Take(permissions))));
        }

        var details = rest.Skip(settings + permissions).ToList();
        if (details.Count > 0)
        {
            tabs.Add((L.T("widget.tab.details"), Content(details)));
        }

        page.Children.Add(Tabs(tabs.ToArray()));
    }

    internal static StackPanel AboutRows(string id, string version, string source)
    {
        // Returns the identifier, version and origin rows separated by dividers. Build appends the
        // folder row to this stack.
        var stack = new StackPanel();
        stack.Children.Add(Row(L.T("widget.identifier"), id, null));
        stack.Children.Add(Divider());
        stack.Children.Add(Row(L.T("common.version"), version, null));
        stack.Children.Add(Divider());
        stack.Children.Add(Row(L.T("widget.origin"), source, null));
        return stack;
    }

    internal static StackPanel Section(string title, FrameworkElement content)
    {
        var stack = new StackPanel();
        // The title is a level-2 heading under the level-1 page name set in Header.
        var heading = Styled(new TextBlock { Text = title }, "JaltatecSettingsSectionLabelStyle");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        stack.Children.Add(heading);
        stack.Children.Add(content);
        return stack;
    }

    internal static Border Card(UIElement child)
        => Styled(new Border { Child = child }, "JaltatecSettingsGroupCardStyle");

    internal static Border Divider()
        => Styled(new Border { Height = 1, Margin = new Thickness(16, 0, 16, 0) }, "JaltatecSettingsRowDividerStyle");

    internal static Grid Row(string title, string? description, FrameworkElement? control)
    {
        // The star column holds the texts and the Auto column the control. Callers rely on the
        // text stack being Children[0], with the title at index 0 and the description at index 1
        // only when one is given.
        var grid = new Grid { Padding = new Thickness(16, 13, 16, 13), ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Styled(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }, "JaltatecSettingsRowTitleStyle"));
        if (description is not null)
        {
            texts.Children.Add(Styled(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }, "JaltatecSettingsRowDescriptionStyle"));
        }

        grid.Children.Add(texts);
        if (control is not null)
        {
            // The control is vertically centred in column 1, beside a possibly multi-line text
            // stack.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }

        return grid;
    }

    internal static T Styled<T>(T element, string key) where T : FrameworkElement
    {
        // Returns the same element so construction and styling fit in one expression.
        ApplyStyle(element, key);
        return element;
    }

    internal static void ApplyStyle(FrameworkElement element, string key)
    {
        try
        {
            // A style is applied only when the key exists, the resource is a Style, and its
            // TargetType is either unset or compatible with the element's type. Otherwise the
            // element keeps its current style.
            if (Application.Current?.Resources is { } resources
                && resources.TryGetValue(key, out var value)
                && value is Style style
                && (style.TargetType is null || style.TargetType.IsAssignableFrom(element.GetType())))
            {
                element.Style = style;
            }
        }
        catch (Exception)
        {
            // An unresolvable shared style keeps the control's default appearance.
        }
    }
}
