/*
 * Handles the widget side of the coordinator on the UI dispatcher: applying changed settings,
 * loading, replacing and removing widget packages, reacting to remote revocations, asking for and
 * recording permission grants, uninstalling packages, and building the per-widget configuration
 * panels shown in Settings. Catalog and revocation events can arrive on other threads and are
 * queued onto _dispatcherQueue before they touch shared state such as _modules, _grants, _bars and
 * _settingsWindow. Most package paths end the same way: UpdatePackageDescriptors republishes the
 * catalog entries, then, once _started is set, UpdateModuleDemand and QueueVisibleRefresh bring
 * the bars up to date. _stopping is checked on entry so nothing new starts during shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.AiUsage;
using Jaltatec_App.Widgets.Declarative;
using Jaltatec_App.Widgets.GitHub;
using Jaltatec_App.Widgets.GoogleAnalytics;
using Jaltatec_App.Widgets.Weather;
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Jaltatec.Windows.Native;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using WinRT.Interop;

namespace Jaltatec_App;

public sealed partial class JaltatecCoordinator
{
    public void HandleDeepLink(string uri)
    {
        var widgetId = JaltatecDeepLink.TryParseInstall(uri);
        if (widgetId is null)
        {
            _logger.Warning("Ignored an unsupported jaltatec:// link.");
            ShowSettings();
            return;
        }

        _dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                ShowSettingsCore();
                // ShowSettingsCore returns without creating a window while stopping, which leaves
                // this null.
                var window = _settingsWindow;
                if (window is null)
                {
                    return;
                }

                // Start the install once the Settings window has settled.
                _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // If the window was closed, or closed and reopened, between the two queued
                    // steps, the install is dropped rather than run against a different window.
                    if (ReferenceEquals(_settingsWindow, window))
                    {
                        // The returned task is not awaited; each install gets a new
                        // MarketplaceClient over the shared marketplace HttpClient.
                        _ = window.InstallFromMarketplaceAsync(
                            widgetId,
                            new MarketplaceClient(_marketplaceHttpClient, null));
                    }
                });
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not start the marketplace install of {widgetId}.", exception);
            }
        });
    }

    /// <summary>
    /// Makes settings the current settings and does only the work whose inputs changed, by
    /// comparing fields of the previous snapshot with the new one. _settings is replaced first, so
    /// every callback below, including EffectiveSettings and the telemetry predicate, already reads
    /// the new values. For example, changing only the theme rebuilds every bar, then updates the
    /// appearance of the rebuilt bars, then runs the unconditional tail. Passing the current
    /// instance back would make every comparison below equal, so callers pass a separate object
    /// such as a clone.
    /// </summary>
    private void ApplySettings(JaltatecSettings settings)
    {
        var previous = _settings;
        _settings = settings;
        _weatherSource.Configure(settings.Widgets.WeatherOptions);
        _gitHubSource.Configure(settings.Widgets.GitHubOptions);
        _aiUsageSource.Configure(settings.Widgets.AiUsageOptions);
        _googleAnalyticsSource.Configure(settings.Widgets.GoogleAnalyticsOptions);
        _breakReminderSource.Configure(settings.Widgets);
        ConfigureProductivitySources(settings.Widgets);
        _systemTraySource.Configure(settings.Widgets);
        _notifications.SettingsChanged();
        UpdateToasts();
        // The startup registration is touched only when the flag actually flips.
        if (previous.Startup.Enabled != settings.Startup.Enabled)
        {
            _startupService.SetEnabled(settings.Startup.Enabled);
        }

        TrackWidgetChanges(previous, settings);
        // A background flush runs only on the on-to-off transition of usage statistics; by then
        // the telemetry enable check already sees the new value.
        if (previous.Privacy.UsageStatistics && !settings.Privacy.UsageStatistics)
        {
            FlushTelemetryInBackground();
        }

        // Bar height feeds both the display reconcile and the appearance update. Enabled display
        // sets are compared without case and without order, so ["DISPLAY1","DISPLAY2"] against
        // ["display2","display1"] counts as unchanged and no reconcile runs.
        var layoutChanged = previous.Bar.Height != settings.Bar.Height;
        if (layoutChanged
            || previous.Displays.Mode != settings.Displays.Mode
            || !previous.Displays.Enabled.ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(settings.Displays.Enabled))
        {
            ReconcileBars(_displayTopology.GetSnapshot(GetReferenceWindow()));
        }

        if (previous.Appearance.Theme != settings.Appearance.Theme)
        {
            // Rebuilding disposes every bar and creates new ones through ReconcileBars; the
            // appearance loop below then runs on the new bars as well, because the theme test
            // repeats there.
            RecreateBars();
        }

        if (layoutChanged
            || previous.Appearance.Theme != settings.Appearance.Theme
            || previous.Appearance.Material != settings.Appearance.Material
            || previous.Appearance.Spacing != settings.Appearance.Spacing
            || previous.Appearance.Density != settings.Appearance.Density)
        {
            foreach (var bar in _bars.Values)
            {
                bar.UpdateAppearance(settings);
            }
        }

        if (previous.Widgets.ActiveApp != settings.Widgets.ActiveApp)
        {
            // Bumping the version makes the next visible refresh read the foreground application
            // again, or clear the widget when it was turned off.
            InvalidateActiveApplication();
        }

        if (previous.Appearance.ClockFormat != settings.Appearance.ClockFormat
            || previous.Appearance.ClockOptions != settings.Appearance.ClockOptions
            || previous.Widgets.IsEnabled("clock") != settings.Widgets.IsEnabled("clock"))
        {
            // ScheduleClockTimer stops the timer and leaves it stopped when the clock widget is
            // now disabled.
            ScheduleClockTimer();
        }

        if (previous.Widgets.AllowScriptWidgets != settings.Widgets.AllowScriptWidgets
            || previous.Widgets.AllowDeveloperWidgets != settings.Widgets.AllowDeveloperWidgets
            || previous.Widgets.AllowFullTrustWidgets != settings.Widgets.AllowFullTrustWidgets)
        {
            // Availability of script packages depends on these three switches, so descriptors are
            // recomputed and each script widget is restarted to reevaluate its run check; its
            // configuration page is redrawn if it is open.
            UpdatePackageDescriptors();
            foreach (var source in _modules.Modules.Select(module => module.Source)
                         .OfType<DeclarativeWidgetSource>().Where(source => source.Definition.Script is not null))
            {
                CleanUp(source.Restart, $"restart script widget {source.Id}");
                RefreshPackageConfiguration(source.Id);
            }

            _settingsWindow?.ViewModel.RefreshWidgetAvailability();
        }

        // These run on every settings change: demand follows enablement, visible bars are redrawn,
        // and enabled packages that lack grants get a consent prompt.
        UpdateModuleDemand();
        QueueVisibleRefresh(refreshWidgets: true);
        RequestPackageConsents();
    }

    /// <summary>
    /// Creates and starts the package catalog, then removes secrets, storage and grants left behind
    /// by package ids that have script records in the grant store but neither a catalog entry nor a
    /// folder. Any exception is logged and the app continues without packages.
    /// </summary>
    private void StartPackageCatalog()
    {
        try
        {
            _packageCatalog = new WidgetPackageCatalog(null, null);
            _packageCatalog.PackagesChanged += OnPackagesChanged;
            _packageCatalog.Start();

            // Drop leftover script data of packages whose folders are gone.
            foreach (var id in _grants.ScriptWidgetIds.Where(id => WidgetCatalog.IsPackageId(id)))
            {
                var installedPath = Path.Combine(_packageCatalog.RootDirectory, id);
                var developmentPath = Path.Combine(_packageCatalog.RootDirectory, ".dev", id);
                // All three checks must agree before data is deleted; IsMissingDirectory answers
                // false when the state cannot be read, which keeps the data.
                if (_packageCatalog.Find(id) is null
                    && IsMissingDirectory(installedPath)
                    && IsMissingDirectory(developmentPath))
                {
                    DeleteScriptData(id);
                    _grants.Revoke(id);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Error("Could not start the widget package catalog; packages are disabled.", exception);
        }
    }

    /// <summary>
    /// Reports whether no directory exists at path. A path that exists as a file counts as missing
    /// because the Directory attribute is absent. The catch order matters: FileNotFoundException
    /// and DirectoryNotFoundException derive from IOException, so they must be filtered before the
    /// broader clause. Other exception types propagate to the caller.
    /// </summary>
    private static bool IsMissingDirectory(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.Directory) == 0;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unknown state: treat the folder as present rather than deleting data.
            return false;
        }
    }

    /// <summary>
    /// The catalog may raise this on a worker thread; changes run inline when already on the
    /// dispatcher thread and are queued otherwise. _stopping is checked here and again in
    /// ApplyPackageChanges because shutdown can begin between queuing and running.
    /// </summary>
    private void OnPackagesChanged(object? sender, WidgetPackagesChangedEventArgs args)
    {
        if (_stopping)
        {
            return;
        }

        if (_dispatcherQueue.HasThreadAccess)
        {
            ApplyPackageChanges(args.Changes);
            return;
        }

        _dispatcherQueue.TryEnqueue(() => ApplyPackageChanges(args.Changes));
    }

    /// <summary>
    /// Applies each change in its own try block so one bad package does not stop the rest, then
    /// refreshes shared state once for the whole batch. Before Start has finished only the
    /// descriptors are updated, since bars, demand and Settings are set up later.
    /// </summary>
    private void ApplyPackageChanges(IReadOnlyList<WidgetPackageChange> changes)
    {
        if (_stopping)
        {
            return;
        }

        foreach (var change in changes)
        {
            var package = change.Package;
            try
            {
                switch (change.Kind)
                {
                    case WidgetPackageChangeKind.Added:
                    case WidgetPackageChangeKind.Updated:
                    {
                        // Whether the old version ran a script is read before RemovePackageModule
                        // disposes its source.
                        var hadScript = _modules.Find(package.Id)?.Source is DeclarativeWidgetSource
                        {
                            Definition.Script: not null
                        };
                        RemovePackageModule(package.Id);
                        // When an update drops its script, the saved secrets, storage and grants
                        // of the old script are cleared; an update that keeps a script keeps them.
                        // Example: a script widget updated to a declarative-only manifest loses
                        // all three.
                        if (hadScript && package.Manifest?.Script is null)
                        {
                            DeleteScriptData(package.Id);
                            _grants.Revoke(package.Id);
                        }

                        // An Updated change whose manifest is null leaves the package removed,
                        // because AddPackageModule returns early in that case.
                        AddPackageModule(package);
                        break;
                    }
                    case WidgetPackageChangeKind.Invalid:
                    {
                        foreach (var error in package.Errors)
                        {
                            LogWidget(package.Id, WidgetLogLevel.Error, "manifest", error);
                        }

                        // An invalid package does not remove the module already loaded, so a
                        // previous valid version keeps running.
                        var keptPrevious = _modules.Find(package.Id)?.Source is DeclarativeWidgetSource;
                        // Notifications are posted only after startup; during the initial scan the
                        // errors are only logged.
                        if (_started)
                        {
                            _notifications.Post(NotificationRequest.Simple(
                                "jaltatec",
                                "Jaltatec",
                                L.T("notifications.widgetInvalid.title"),
                                $"{package.Id}: {package.Errors.FirstOrDefault()}",
                                "AlertCircleIcon",
                                "widget-invalid:" + package.Id,
                                NotificationPriority.Normal));
                        }

                        _logger.Warning(
                            $"Widget package {package.Id} is invalid{(keptPrevious ? "; keeping the previous valid version" : string.Empty)}: {string.Join(" | ", package.Errors)}");
                        break;
                    }
                    case WidgetPackageChangeKind.Removed:
                    {
                        var hadScript = _modules.Find(package.Id)?.Source is DeclarativeWidgetSource
                        {
                            Definition.Script: not null
                        };
                        RemovePackageModule(package.Id);
                        // Data is cleared when either the loaded module or the removed package
                        // declared a script, which also covers a package removed before its module
                        // loaded.
                        if (hadScript || package.Manifest?.Script is not null)
                        {
                            DeleteScriptData(package.Id);
                            _grants.Revoke(package.Id);
                        }

                        _logger.Information($"Widget package {package.Id} was removed.");
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                LogWidget(package.Id, WidgetLogLevel.Error, "lifecycle", $"Could not apply package change: {exception.Message}");
                _logger.Error($"Could not apply a change to widget package {package.Id}.", exception);
            }
        }

        // Descriptors are refreshed even before startup so the widget catalog matches the loaded
        // packages when bars are first built.
        UpdatePackageDescriptors();
        if (!_started)
        {
            return;
        }

        UpdateModuleDemand();
        QueueVisibleRefresh(refreshWidgets: true);
        // With Settings open, pending edits are flushed, the view model is reloaded from
        // _settings, and the configuration page that was open is rebuilt for the changed package.
        if (_settingsWindow is { } window)
        {
            window.ViewModel.FlushPendingSave();
            window.ViewModel.Reload(_settings);
            if (window.ConfiguredWidgetId is { } configuredId)
            {
                window.ShowWidgetConfiguration(configuredId);
            }
        }

        RequestPackageConsents();
    }

    /// <summary>
    /// Read through L.T on each access, so the text follows the current localization.
    /// </summary>
    private static string ScriptDisabledMessage => L.T("coordinator.scriptDisabled");

    private static string FullTrustDisabledMessage => L.T("coordinator.fullTrustDisabled");

    private static string DeveloperDisabledMessage => L.T("coordinator.developerDisabled");

    /// <summary>
    /// Returns null when no revocation matches the manifest; otherwise a localized message, with
    /// the revocation reason included when one is given.
    /// </summary>
    private string? PackageRevocationMessage(WidgetManifest manifest)
    {
        var revocation = _revocations.FindMatch(manifest);
        if (revocation is null)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(revocation.Reason)
            ? L.T("coordinator.widgetRevoked")
            : L.F("coordinator.widgetRevokedWithReason", revocation.Reason);
    }

    /// <summary>
    /// Returns the reason a package may not run, or null when it may. Checks run in a fixed order:
    /// revocation first, then non-script packages pass, then the script, full-trust and developer
    /// switches. Example: a full-trust developer script package with only AllowFullTrustWidgets off
    /// gets the full-trust message, not the developer one. IsPackageAvailable and the descriptors
    /// rely on null meaning available.
    /// </summary>
    private string? PackageUnavailableMessage(WidgetManifest manifest)
    {
        if (PackageRevocationMessage(manifest) is { } revoked)
        {
            return revoked;
        }

        if (manifest.Runtime != WidgetRuntimeKind.Script)
        {
            return null;
        }

        if (!_settings.Widgets.AllowScriptWidgets)
        {
            return ScriptDisabledMessage;
        }

        if (manifest.FullTrust && !_settings.Widgets.AllowFullTrustWidgets)
        {
            return FullTrustDisabledMessage;
        }

        return manifest.DeveloperScopeHash is not null && !_settings.Widgets.AllowDeveloperWidgets
            ? DeveloperDisabledMessage
            : null;
    }

    /// <summary>
    /// Same marshalling as OnPackagesChanged: inline on the dispatcher thread, queued otherwise.
    /// </summary>
    private void OnRevocationsChanged()
    {
        if (_stopping)
        {
            return;
        }

        if (_dispatcherQueue.HasThreadAccess)
        {
            ApplyRevocations();
            return;
        }

        _dispatcherQueue.TryEnqueue(ApplyRevocations);
    }

    /// <summary>
    /// Restarts every package widget, not only revoked ones, so a lifted revocation also takes
    /// effect through each source's run check. Matching packages additionally lose their grants
    /// and, for script packages, their secrets; their storage is kept. Each cleanup goes through
    /// CleanUp so one failure does not stop the loop.
    /// </summary>
    private void ApplyRevocations()
    {
        if (_stopping)
        {
            return;
        }

        foreach (var source in _modules.Modules.Select(module => module.Source).OfType<DeclarativeWidgetSource>())
        {
            var manifest = source.Definition.Manifest;
            if (_revocations.FindMatch(manifest) is { } revocation)
            {
                // A blank reason is logged as "security revocation".
                var reason = string.IsNullOrWhiteSpace(revocation.Reason) ? "security revocation" : revocation.Reason;
                LogWidget(source.Id, WidgetLogLevel.Warning, "security", $"Widget disabled remotely ({reason}).");
                _logger.Warning($"Widget package {source.Id} ({manifest.Version}) disabled remotely: {reason}.");
                CleanUp(() => _grants.Revoke(source.Id), $"revoke grants for remotely disabled widget {source.Id}");
                if (source.Definition.Script is not null)
                {
                    CleanUp(() => _widgetSecrets.Delete(source.Id), $"remove secrets for remotely disabled widget {source.Id}");
                }
            }

            CleanUp(source.Restart, $"apply revocation update to widget {source.Id}");
            RefreshPackageConfiguration(source.Id);
        }

        UpdatePackageDescriptors();
        if (!_started)
        {
            return;
        }

        UpdateModuleDemand();
        QueueVisibleRefresh(refreshWidgets: true);
        _settingsWindow?.ViewModel.RefreshWidgetAvailability();
    }

    private bool IsPackageAvailable(WidgetManifest manifest) => PackageUnavailableMessage(manifest) is null;

    /// <summary>
    /// Publishes one catalog descriptor per loaded package source. An unavailable package is
    /// published as not available with its reason as the summary; otherwise developer packages show
    /// a fixed developer summary and the rest their manifest summary.
    /// </summary>
    private void UpdatePackageDescriptors()
    {
        WidgetCatalog.SetPackages(_modules.Modules
            .Select(module => module.Source)
            .OfType<DeclarativeWidgetSource>()
            .Select(source =>
            {
                var manifest = source.Definition.Manifest;
                var unavailable = PackageUnavailableMessage(manifest);
                return new WidgetDescriptor(source.Id, manifest.Name, WidgetRegion.Right, 100, false, unavailable is null)
                {
                    Category = manifest.Category,
                    Summary = unavailable
                        ?? (manifest.DeveloperScopeHash is not null
                            ? L.T("coordinator.developerSummary")
                            : manifest.Summary)
                };
            }));
    }

    /// <summary>
    /// Loads a package as a widget module and shows it on every bar that can host modules. Packages
    /// without a manifest, or whose id matches a built-in or native widget without regard to case,
    /// are skipped. A revoked package is still loaded, so it appears as unavailable, but its grants
    /// and script secrets are cleared at once.
    /// </summary>
    private void AddPackageModule(WidgetPackage package)
    {
        if (package.Manifest is null)
        {
            return;
        }

        if (WidgetCatalog.BuiltIns.Concat(WidgetCatalog.NativeModules)
            .Any(descriptor => string.Equals(descriptor.Id, package.Id, StringComparison.OrdinalIgnoreCase)))
        {
            _logger.Warning($"Widget package {package.Id} collides with a native widget id and was ignored.");
            return;
        }

        var manifest = package.Manifest.Manifest;
        var definition = package.Manifest;
        // A closure evaluated on every call, so later changes to revocations, switches or grants
        // take effect without rebuilding the source.
        bool CanRun() => IsPackageAvailable(manifest) && IsPackageGranted(manifest);

        // The script factory is supplied only when the manifest declares a script; each call
        // builds a new ScriptWidget sharing the coordinator's script host, HTTP bridge and stores.
        var source = new DeclarativeWidgetSource(
            package,
            _dataBroker,
            CanRun,
            () => _widgetSettings.Load(definition),
            _logger,
            definition.Script is null
                ? null
                : new Func<ScriptWidget>(() => new ScriptWidget(
                    package,
                    _scriptHost,
                    _scriptHttp,
                    _widgetSecrets,
                    _widgetStorage,
                    CanRun,
                    GetScriptTheme,
                    WidgetLogs,
                    _notifications)),
            WidgetLogs);
        // Consent callbacks let the view show and resolve a permission request inline.
        var consent = new WidgetConsent(
            () => IsPackageGranted(manifest),
            () => IsPackageAvailable(manifest),
            () => GrantPackage(source.Id, manifest),
            () => DeclinePackage(source.Id));
        var module = new WidgetModule(source, () => new DeclarativeWidgetView(
            source,
            consent,
            command => ExecuteWidgetMediaCommand(manifest, command)));
        _modules.Add(module);
        // Subscribing lets source updates queue RefreshModules; RemovePackageModule unsubscribes.
        source.Changed += OnModuleSourceChanged;
        // Bars that do not implement IWidgetModuleHost are skipped, and a failure on one bar is
        // logged so the others still receive the module.
        foreach (var bar in _bars.Values)
        {
            if (bar is not IWidgetModuleHost host)
            {
                continue;
            }

            try
            {
                host.AddModule(module);
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not show widget package {package.Id} on {bar.Display.StableId}.", exception);
            }
        }

        LogWidget(package.Id, WidgetLogLevel.Info, "lifecycle", $"Loaded version {manifest.Version}.");
        _logger.Information($"Widget package {package.Id} {manifest.Version} loaded from {package.DirectoryPath}.");

        if (_revocations.FindMatch(manifest) is { } revocation)
        {
            var reason = string.IsNullOrWhiteSpace(revocation.Reason) ? "security revocation" : revocation.Reason;
            LogWidget(package.Id, WidgetLogLevel.Warning, "security", $"Widget blocked on startup by remote revocation list ({reason}).");
            _logger.Warning($"Widget package {package.Id} ({manifest.Version}) is revoked and will not run: {reason}.");
            CleanUp(() => _grants.Revoke(package.Id), $"revoke grants for cached revoked widget {package.Id}");
            if (definition.Script is not null)
            {
                CleanUp(() => _widgetSecrets.Delete(package.Id), $"remove secrets for cached revoked widget {package.Id}");
            }
        }
    }

    /// <summary>
    /// Returns the theme name passed to script widgets. Explicit light or dark settings pass
    /// through; any other value follows the Windows AppsUseLightTheme registry value. Only an int 0
    /// gives dark; a missing value falls back to the default 1 and a missing key yields null, and
    /// both give light.
    /// </summary>
    private string GetScriptTheme()
    {
        switch (_settings.Appearance.Theme)
        {
            case "light":
                return "light";
            case "dark":
                return "dark";
            default:
                // Follow the Windows app theme.
                var appsUseLightTheme = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme",
                    1);
                return appsUseLightTheme is int value && value == 0 ? "dark" : "light";
        }
    }

    /// <summary>
    /// Removes a package module only; built-in modules never qualify because their sources are not
    /// DeclarativeWidgetSource. The source is unsubscribed, taken off every hosting bar, its open
    /// popovers forgotten, and disposed last so no bar still holds it. Failures on a bar or in
    /// Dispose are logged and do not stop the removal.
    /// </summary>
    private void RemovePackageModule(string id)
    {
        if (_modules.Find(id)?.Source is not DeclarativeWidgetSource)
        {
            return;
        }

        var module = _modules.Remove(id);
        module.Source.Changed -= OnModuleSourceChanged;
        foreach (var bar in _bars.Values)
        {
            if (bar is not IWidgetModuleHost host)
            {
                continue;
            }

            try
            {
                host.RemoveModule(id);
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not remove widget package {id} from {bar.Display.StableId}.", exception);
            }
        }

        _openPopovers.RemoveWhere(open => string.Equals(open.ModuleId, id, StringComparison.OrdinalIgnoreCase));
        try
        {
            module.Source.Dispose();
        }
        catch (Exception exception)
        {
            _logger.Error($"Widget package {id} failed to shut down.", exception);
        }
    }

    /// <summary>
    /// A declarative package that requests no permissions counts as granted without a record;
    /// everything else, including any script package, needs _grants to cover the manifest.
    /// </summary>
    private bool IsPackageGranted(WidgetManifest manifest) =>
        (manifest.Runtime == WidgetRuntimeKind.Declarative && manifest.Permissions.Count == 0)
        || _grants.Covers(manifest);

    /// <summary>
    /// True only while the loaded module still holds this exact manifest object. A reloaded version
    /// of the same id carries a new manifest, so stale prompts and grant requests fail this check.
    /// </summary>
    private bool IsCurrentPackage(WidgetManifest manifest) =>
        _modules.Find(manifest.Id)?.Source is DeclarativeWidgetSource source
        && ReferenceEquals(source.Definition.Manifest, manifest);

    /// <summary>
    /// Queues one consent prompt per package that is enabled, available and not yet granted, only
    /// after startup and only with Pro access. _consentPending.Add returns false for an id already
    /// waiting, so repeated calls do not stack dialogs.
    /// </summary>
    private void RequestPackageConsents()
    {
        if (!_started || _stopping || !_licenseService.Status.HasProAccess)
        {
            return;
        }

        foreach (var source in _modules.Modules.Select(module => module.Source).OfType<DeclarativeWidgetSource>())
        {
            var manifest = source.Definition.Manifest;
            if (_settings.Widgets.IsEnabled(source.Id)
                && IsPackageAvailable(manifest)
                && !IsPackageGranted(manifest)
                && _consentPending.Add(source.Id))
            {
                _dispatcherQueue.TryEnqueue(() => _ = PromptConsentAsync(source.Definition));
            }
        }
    }

    /// <summary>
    /// Shows the permission dialog and records the answer. Conditions are checked before the dialog
    /// and again after it, because the package can be replaced, revoked or disabled while the
    /// dialog is open. Without an open Settings window there is no prompt; the id is released in
    /// finally, so a later RequestPackageConsents call can ask again.
    /// </summary>
    private async Task PromptConsentAsync(DeclarativeWidgetManifest definition)
    {
        var manifest = definition.Manifest;
        var id = manifest.Id;
        try
        {
            if (_stopping
                || !IsCurrentPackage(manifest)
                || !IsPackageAvailable(manifest)
                || !_settings.Widgets.IsEnabled(id)
                || IsPackageGranted(manifest))
            {
                return;
            }

            // The prompt is hosted by the open Settings window.
            if (_settingsWindow?.Content?.XamlRoot is not { } xamlRoot)
            {
                return;
            }

            var accepted = await WidgetConsentPrompt.ConfirmAsync(definition, xamlRoot);
            if (_stopping || !IsCurrentPackage(manifest) || !IsPackageAvailable(manifest))
            {
                return;
            }

            if (accepted)
            {
                GrantPackage(id, manifest);
            }
            else
            {
                DeclinePackage(id);
            }
        }
        catch (Exception exception)
        {
            _logger.Error($"Permission prompt for widget package {id} failed.", exception);
        }
        finally
        {
            // Released on every path, including errors and early returns.
            _consentPending.Remove(id);
            // A package replaced while the prompt was open is asked again.
            if (!_stopping && !IsCurrentPackage(manifest))
            {
                RequestPackageConsents();
            }
        }
    }

    /// <summary>
    /// Records a grant only for the loaded, available version, then updates demand and redraws its
    /// configuration page. A failure in the grant store is logged and skips the refresh.
    /// </summary>
    private void GrantPackage(string id, WidgetManifest manifest)
    {
        if (_stopping || !IsPackageAvailable(manifest) || !IsCurrentPackage(manifest))
        {
            return;
        }

        try
        {
            _grants.Grant(manifest);
            LogWidget(id, WidgetLogLevel.Info, "consent", "Permissions granted.");
            _logger.Information($"Permissions granted to widget package {id}.");
            UpdateModuleDemand();
            QueueVisibleRefresh(refreshWidgets: true);
            RefreshPackageConfiguration(id);
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not grant permissions to widget package {id}.", exception);
        }
    }

    /// <summary>
    /// Revokes grants, restarts the package so its run check fails, and for script packages deletes
    /// secrets and storage. The restart and cleanup still run when the grant store throws.
    /// </summary>
    private void RevokePackage(string id)
    {
        if (_stopping)
        {
            return;
        }

        try
        {
            _grants.Revoke(id);
            LogWidget(id, WidgetLogLevel.Info, "consent", "Permissions revoked.");
            _logger.Information($"Permissions revoked from widget package {id}.");
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not revoke the permissions of widget package {id}.", exception);
        }

        RestartPackage(id);
        if (_modules.Find(id)?.Source is DeclarativeWidgetSource { Definition.Script: not null })
        {
            DeleteScriptData(id);
        }

        RefreshPackageConfiguration(id);
    }

    /// <summary>
    /// Entries are stamped in UTC.
    /// </summary>
    private void LogWidget(string id, WidgetLogLevel level, string source, string message)
    {
        WidgetLogs.Write(new WidgetLogEntry(DateTimeOffset.UtcNow, id, level, source, message));
    }

    /// <summary>
    /// Each store is cleared through CleanUp, so a failure in one is logged and the other is still
    /// cleared.
    /// </summary>
    private void DeleteScriptData(string id)
    {
        CleanUp(() => _widgetSecrets.Delete(id), $"remove saved secrets for widget {id}");
        CleanUp(() => _widgetStorage.Delete(id), $"remove saved storage for widget {id}");
    }

    /// <summary>
    /// Rebuilds the configuration page only when Settings is showing this widget's page; ids
    /// compare without case.
    /// </summary>
    private void RefreshPackageConfiguration(string id)
    {
        if (_settingsWindow is { } window
            && string.Equals(window.ConfiguredWidgetId, id, StringComparison.OrdinalIgnoreCase))
        {
            window.ShowWidgetConfiguration(id);
        }
    }

    /// <summary>
    /// Restarts the package source if one is loaded; demand and refresh run either way.
    /// </summary>
    private void RestartPackage(string id)
    {
        if (_modules.Find(id)?.Source is DeclarativeWidgetSource source)
        {
            try
            {
                source.Restart();
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not restart widget package {id}.", exception);
            }
        }

        UpdateModuleDemand();
        QueueVisibleRefresh(refreshWidgets: true);
    }

    /// <summary>
    /// Uninstalls through the catalog, which runs the callback when the package is to be detached.
    /// Inside it the widget is taken off the hub and settings are saved first; a save error throws
    /// before anything is stopped, which aborts the uninstall. Only after the module is removed is
    /// stopped set, then grants, settings, secrets and storage are deleted. On a failure past that
    /// point the module is loaded again, though stores already cleared stay cleared; the exception
    /// is always rethrown.
    /// </summary>
    private void UninstallPackage(
        WidgetPackageCatalog catalog,
        WidgetPackage package,
        Guid token,
        SettingsViewModel viewModel)
    {
        var id = package.Id;
        var stopped = false;
        try
        {
            catalog.Uninstall(package, token, () =>
            {
                viewModel.RemoveWidgetFromHub(id);
                viewModel.FlushPendingSave();
                if (!string.IsNullOrEmpty(viewModel.SaveError))
                {
                    throw new IOException(L.T("coordinator.uninstallSaveFailed"));
                }

                RemovePackageModule(id);
                stopped = true;
                _grants.Revoke(id);
                _widgetSettings.Delete(id);
                _widgetSecrets.Delete(id);
                _widgetStorage.Delete(id);
            });
        }
        catch
        {
            // Bring the package back if it was stopped before the failure.
            if (stopped)
            {
                AddPackageModule(package);
                UpdateModuleDemand();
                QueueVisibleRefresh(refreshWidgets: true);
                RefreshPackageConfiguration(id);
            }

            throw;
        }
    }

    /// <summary>
    /// Reads the token from the "github" secret entry; a read failure is logged and treated as no
    /// token. The AI usage service uses the same reader.
    /// </summary>
    private string? ReadGitHubToken()
    {
        try
        {
            return _widgetSecrets.Read("github").TryGetValue("token", out var token) ? token : null;
        }
        catch (Exception exception)
        {
            _logger.Warning($"Could not read GitHub token from secret store: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only input is stored as null and other input trimmed; the GitHub source is then
    /// told the token changed.
    /// </summary>
    private void SaveGitHubToken(string? token)
    {
        _widgetSecrets.Set("github", "token", string.IsNullOrWhiteSpace(token) ? null : token.Trim());
        _gitHubSource.NotifyTokenChanged();
    }

    /// <summary>
    /// Same pattern as ReadGitHubToken, for the service account JSON stored under
    /// GoogleAnalyticsSecretId.
    /// </summary>
    private string? ReadGoogleAnalyticsCredentials()
    {
        try
        {
            return _widgetSecrets.Read(GoogleAnalyticsSecretId).TryGetValue("serviceAccountJson", out var json)
                ? json
                : null;
        }
        catch (Exception exception)
        {
            _logger.Warning($"Could not read Google Analytics credentials from secret store: {exception.Message}");
            return null;
        }
    }

    private void SaveGoogleAnalyticsCredentials(string? json)
    {
        _widgetSecrets.Set(GoogleAnalyticsSecretId, "serviceAccountJson", string.IsNullOrWhiteSpace(json) ? null : json.Trim());
        _googleAnalyticsSource.NotifyCredentialsChanged();
    }

    /// <summary>
    /// Saves normalized Google Analytics options through the clone, save, apply and reload sequence
    /// used for in-app settings edits. A save failure is logged and the options still apply for
    /// this session.
    /// </summary>
    private void SaveGoogleAnalyticsOptions(GoogleAnalyticsOptions options)
    {
        // Settle any pending settings-dialog edit before rewriting the file.
        _settingsWindow?.ViewModel.FlushPendingSave();
        var updated = _settings.Clone();
        updated.Widgets.GoogleAnalyticsOptions = options.Normalize();
        try
        {
            _settingsService.Save(updated);
        }
        catch (Exception exception)
        {
            _logger.Error("Could not save Google Analytics options.", exception);
        }

        ApplySettings(updated);
        _settingsWindow?.ViewModel.Reload(updated);
    }

    /// <summary>
    /// Builds the configuration panel Settings shows for a widget id. Four built-in ids are matched
    /// case-sensitively and get their own panels; any other id must be a loaded package. Returns
    /// null without an open Settings window or for an unknown id.
    /// </summary>
    private FrameworkElement? CreatePackageConfiguration(string id)
    {
        var window = _settingsWindow;
        if (window is null)
        {
            return null;
        }

        if (id == "weather")
        {
            return new WeatherOptionsPanel(window.ViewModel, _weatherService, _weatherLocation.GetCurrentLocationAsync);
        }

        if (id == "github")
        {
            return new GitHubOptionsPanel(window.ViewModel, _gitHubService, ReadGitHubToken, SaveGitHubToken);
        }

        if (id == "aiUsage")
        {
            return new AiUsageOptionsPanel(window.ViewModel);
        }

        if (id == "googleAnalytics")
        {
            return new GoogleAnalyticsOptionsPanel(
                window.ViewModel,
                _googleAnalyticsService,
                ReadGoogleAnalyticsCredentials,
                SaveGoogleAnalyticsCredentials,
                WindowNative.GetWindowHandle(window));
        }

        if (_modules.Find(id)?.Source is not DeclarativeWidgetSource source)
        {
            return null;
        }

        var definition = source.Definition;
        var manifest = definition.Manifest;
        // Saving or resetting package settings restarts the package so it reads the new values.
        var actions = new WidgetConfigurationActions(
            () => IsPackageGranted(manifest),
            () => PackageUnavailableMessage(manifest),
            () => GrantPackage(id, manifest),
            () => RevokePackage(id),
            () => _widgetSettings.Load(definition),
            values =>
            {
                var saved = _widgetSettings.Save(definition, values);
                RestartPackage(id);
                return saved;
            },
            () =>
            {
                var reset = _widgetSettings.Reset(definition);
                RestartPackage(id);
                return reset;
            });
        var scriptConfiguration = definition.Script is null
            ? null
            : new WidgetScriptConfiguration(
                key => _widgetSecrets.IsDefined(id, key),
                (key, value) =>
                {
                    // Secrets are written only for the loaded, granted and available version.
                    if (!IsCurrentPackage(manifest) || !IsPackageGranted(manifest) || !IsPackageAvailable(manifest))
                    {
                        return;
                    }

                    _widgetSecrets.Set(id, key, value);
                    RestartPackage(id);
                },
                () => source.Script!.Diagnostics,
                () => source.Script?.Retry());
        // An installation token exists only when the importer recorded one for this package; only
        // then is uninstall offered.
        var catalog = _packageCatalog;
        var installationToken = catalog is null
            ? null
            : WidgetPackageImporter.GetInstallationToken(catalog.RootDirectory, source.Package);
        Action? uninstall = catalog is not null && installationToken is { } token
            ? () => UninstallPackage(catalog, source.Package, token, window.ViewModel)
            : null;
        // A developer scope hash wins, then a recorded installation token; otherwise the package
        // is labelled local.
        var origin = manifest.DeveloperScopeHash is not null
            ? L.T("widget.originDev")
            : installationToken.HasValue
                ? L.T("widget.originZip")
                : L.T("widget.originLocal");
        return new WidgetConfigurationPanel(
            source.Package,
            actions,
            _logger,
            window.ViewModel,
            origin,
            uninstall,
            scriptConfiguration,
            catalog?.Find(id)?.Errors,
            WidgetLogs,
            PackageRevocationMessage(manifest)).Element;
    }

    /// <summary>
    /// Turns the widget off through OnLayoutChanged, which applies and saves the change. An already
    /// disabled widget is left alone.
    /// </summary>
    private void DeclinePackage(string id)
    {
        if (_stopping || !_settings.Widgets.IsEnabled(id))
        {
            return;
        }

        var updated = _settings.Clone();
        updated.Widgets.SetEnabled(id, false);
        OnLayoutChanged(updated);
    }

    /// <summary>
    /// Returns the image path of the first running process with that name whose path resolves to an
    /// existing file, or null. Every returned Process is disposed, including those after a match,
    /// which is why the loop continues instead of breaking.
    /// </summary>
    private static string? TryFindRunningExecutablePath(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName(processName);
        }
        catch
        {
            return null;
        }

        string? executablePath = null;
        foreach (var process in processes)
        {
            try
            {
                if (executablePath is null)
                {
                    var candidate = Kernel32.TryGetProcessImagePath((uint)process.Id);
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    {
                        executablePath = candidate;
                    }
                }
            }
            catch
            {
                // The process may have exited or denied access.
            }
            finally
            {
                process.Dispose();
            }
        }

        return executablePath;
    }

    /// <summary>
    /// Runs action and logs any exception instead of propagating it, so callers can chain
    /// independent cleanup steps.
    /// </summary>
    private void CleanUp(Action action, string operation)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not {operation} during shutdown.", exception);
        }
    }
}
