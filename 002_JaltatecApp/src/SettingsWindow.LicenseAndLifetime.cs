/*
 * Handles the license and housekeeping parts of the settings window. It opens the settings folder
 * and the pricing page through the shell, and activates or deactivates a license through the view
 * model's license service. After each license change it rebuilds the license section from the view
 * model's status, notifying the view model before the panel is redrawn. On close it detaches
 * handlers and timers and flushes pending settings before releasing the window content.
 * BringToFront restores and raises the window, escalating through Win32 calls when plain
 * activation does not make it the foreground window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Jaltatec_App.Localization;
using WinRT.Interop;
using Jaltatec.Core.Licensing;
using Jaltatec.Core.Telemetry;

namespace Jaltatec_App;

public sealed partial class SettingsWindow : Window
{
    private void OpenSettingsFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateDirectory also succeeds when the folder already exists, so the shell is always
            // handed a real folder. A path without a directory part gives null here, which throws
            // and ends in the catch below.
            var folder = Directory.CreateDirectory(Path.GetDirectoryName(ViewModel.SettingsFilePath)!).FullName;
            // UseShellExecute makes the shell open the folder path with its default handler.
            // Without it, Process.Start would try to run the path as an executable.
            var startInfo = new ProcessStartInfo(folder)
            {
                UseShellExecute = true,
            };
            // The returned process, which may be null with shell execute, is only disposed;
            // nothing waits on it.
            using var proc = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the user sees no message.
            _logger.Error("Could not open the settings folder.", ex);
        }
    }

    private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // The click is tracked before the browser is launched, so it is recorded even if launching
        // fails. licenseState is null when there is no license service.
        ViewModel.Telemetry?.Track("upgrade_clicked", new Dictionary<string, object?>
        {
            ["source"] = "settings",
            ["licenseState"] = ViewModel.LicenseService == null
                ? null
                : TelemetryService.LicenseStateName(ViewModel.LicenseService.Status.State),
        });
        try
        {
            var startInfo = new ProcessStartInfo("https://jaltatec.example/#pricing")
            {
                UseShellExecute = true,
            };
            using var proc = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.Error("Could not open the pricing page.", ex);
        }
    }

    /// <summary>
    /// The license section is rebuilt from <see cref="ViewModel.LicenseStatus"/>:
    /// the status line, the revealed action row and the paused-features summary.
    /// </summary>
    private void RefreshLicensePanel()
    {
        var status = ViewModel.LicenseStatus;
        var paused = ViewModel.PausedFeatures;

        // Licensed and Trial get explicit layouts. Every other state falls to the free layout,
        // which is the only one that can show the paused-features summary.
        switch (status.State)
        {
            case LicenseStateKind.Licensed:
                LicenseStatusIcon.Icon = "Tick02Icon";
                LicenseStatusTitleText.Text = L.T("settings.license.status.licensedTitle");
                // A missing email becomes an empty string, and the key goes through MaskKey rather
                // than being shown in full.
                LicenseStatusDescriptionText.Text = L.F("settings.license.status.licensedDescription", status.Email ?? string.Empty, LicenseTokenVerifier.MaskKey(status.LicenseKey));
                BuyLicenseButton.Visibility = Visibility.Collapsed;
                LicenseActivateSection.Visibility = Visibility.Collapsed;
                LicenseDeactivateSection.Visibility = Visibility.Visible;
                LicensePausedDivider.Visibility = Visibility.Collapsed;
                LicensePausedSummaryText.Visibility = Visibility.Collapsed;
                break;
            case LicenseStateKind.Trial:
                LicenseStatusIcon.Icon = "Clock01Icon";
                LicenseStatusTitleText.Text = L.T("settings.license.status.trialTitle");
                LicenseStatusDescriptionText.Text = L.F("settings.license.status.trialDescription", status.TrialDaysRemaining);
                BuyLicenseButton.Visibility = Visibility.Visible;
                LicenseActivateSection.Visibility = Visibility.Visible;
                LicenseDeactivateSection.Visibility = Visibility.Collapsed;
                LicensePausedDivider.Visibility = Visibility.Collapsed;
                LicensePausedSummaryText.Visibility = Visibility.Collapsed;
                break;
            default:
                LicenseStatusIcon.Icon = "LockIcon";
                LicenseStatusTitleText.Text = L.T("settings.license.status.freeTitle");
                LicenseStatusDescriptionText.Text = L.T("settings.license.status.freeDescription");
                BuyLicenseButton.Visibility = Visibility.Visible;
                LicenseActivateSection.Visibility = Visibility.Visible;
                LicenseDeactivateSection.Visibility = Visibility.Collapsed;
                // With TotalPaused above zero, the divider and summary appear, filled with the
                // three separate counts. With zero, both stay collapsed and the earlier summary
                // text is left as it was.
                var hasPausedFeatures = paused.TotalPaused > 0;
                LicensePausedDivider.Visibility = hasPausedFeatures ? Visibility.Visible : Visibility.Collapsed;
                LicensePausedSummaryText.Visibility = hasPausedFeatures ? Visibility.Visible : Visibility.Collapsed;
                if (hasPausedFeatures)
                {
                    LicensePausedSummaryText.Text = L.F("settings.license.status.pausedSummary", paused.ExtraDisplaysCount, paused.NativeModulesCount, paused.PackageWidgetsCount);
                }

                break;
        }
    }

    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var service = ViewModel.LicenseService;
        if (service == null)
        {
            return;
        }

        // A null Text becomes an empty key, which is still sent to ActivateAsync; no format check
        // happens here.
        var key = LicenseKeyTextBox.Text?.Trim() ?? string.Empty;
        // The button shows a busy label and stays disabled until the call finishes. The finally
        // block restores both, even if ActivateAsync throws.
        ActivateLicenseButton.IsEnabled = false;
        ActivateLicenseButton.Content = L.T("settings.license.activate.activating");
        LicenseFeedbackText.Visibility = Visibility.Collapsed;

        try
        {
            var result = await service.ActivateAsync(key, ViewModel.AppVersion);
            if (result.Ok)
            {
                // The key box is cleared only on success, so a rejected key stays editable.
                LicenseKeyTextBox.Text = string.Empty;
                LicenseFeedbackText.Text = L.T("settings.license.message.activated");
                LicenseFeedbackText.Visibility = Visibility.Visible;
                // The view model is notified before the panel is rebuilt from its status.
                ViewModel.NotifyLicenseChanged();
                RefreshLicensePanel();
            }
            else
            {
                // Only failures are tracked, tagged with the raw result code.
                ViewModel.Telemetry?.Track("license_activation_failed", new Dictionary<string, object?> { ["code"] = result.Code });
                // Known codes map to localized messages. Any other code, including null, falls to
                // the generic message.
                LicenseFeedbackText.Text = result.Code switch
                {
                    "invalid_format" => L.T("settings.license.error.invalidFormat"),
                    "not_found" => L.T("settings.license.error.notFound"),
                    "revoked" => L.T("settings.license.error.revoked"),
                    "activation_limit_reached" => L.T("settings.license.error.limitReached"),
                    "network_error" => L.T("settings.license.error.network"),
                    _ => L.T("settings.license.error.generic"),
                };
                LicenseFeedbackText.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            ActivateLicenseButton.IsEnabled = true;
            ActivateLicenseButton.Content = L.T("settings.license.activate.button");
        }
    }

    private async void DeactivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var service = ViewModel.LicenseService;
        if (service == null)
        {
            return;
        }

        // Unlike activation, only IsEnabled is toggled here. The feedback text changes only when
        // DeactivateAsync completes.
        DeactivateLicenseButton.IsEnabled = false;
        try
        {
            await service.DeactivateAsync();
            LicenseFeedbackText.Text = L.T("settings.license.message.deactivated");
            LicenseFeedbackText.Visibility = Visibility.Visible;
            ViewModel.NotifyLicenseChanged();
            RefreshLicensePanel();
        }
        finally
        {
            DeactivateLicenseButton.IsEnabled = true;
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Removing this handler first stops it from running twice. The lines after stop the timers
        // and unhook the root grid and view model events.
        Closed -= OnClosed;
        _clockPreviewTimer.Stop();
        _clockPreviewTimer.Tick -= OnClockPreviewTick;
        _categoryTransition?.Stop();
        RootGrid.ActualThemeChanged -= OnRootActualThemeChanged;
        ViewModel.SettingsChanged -= OnSettingsChanged;
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // The flush runs after SettingsChanged is unhooked, so a change raised by the save no
        // longer reaches OnSettingsChanged.
        ViewModel.FlushPendingSave();
        // Backdrop and content are cleared last, once nothing else touches them.
        SystemBackdrop = null;
        WidgetConfigPresenter.Content = null;
        Content = null;
    }

    /// <summary>
    /// Depth-first pre-order search. The parent itself is checked first, then each child in index
    /// order, and the first element of type T with a matching Name is returned. Null means no match
    /// anywhere in the subtree.
    /// </summary>
    private static T? FindDescendantByName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        if (parent is T element && element.Name == name)
        {
            return element;
        }

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var match = FindDescendantByName<T>(VisualTreeHelper.GetChild(parent, i), name);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    public void BringToFront()
    {
        const int SwShow = 5;
        const int SwRestore = 9;
        const uint SwpNoSize = 0x0001;
        const uint SwpNoMove = 0x0002;
        const uint SwpShowWindow = 0x0040;

        try
        {
            // Restoring through the presenter is best effort; any exception is swallowed so
            // activation and the Win32 path still run.
            if (AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }
        }
        catch
        {
        }

        Activate();
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            // A zero handle leaves nothing native to raise, so only Activate has been tried.
            if (hwnd == 0)
            {
                return;
            }

            // A minimized window is restored; otherwise it is just shown.
            if (IsIconic(hwnd))
            {
                ShowWindow(hwnd, SwRestore);
            }
            else
            {
                ShowWindow(hwnd, SwShow);
            }

            AppWindow.MoveInZOrderAtTop();
            var foreground = GetForegroundWindow();
            if (foreground != hwnd)
            {
                // Input queues are attached only when another, known thread owns the foreground
                // window. attached records whether the finally block must detach them again.
                uint foregroundThread = foreground != 0 ? GetWindowThreadProcessId(foreground, out _) : 0u;
                uint currentThread = GetCurrentThreadId();
                var attached = foregroundThread != 0u && foregroundThread != currentThread && AttachThreadInput(foregroundThread, currentThread, true);
                try
                {
                    BringWindowToTop(hwnd);
                    SetForegroundWindow(hwnd);
                }
                finally
                {
                    if (attached)
                    {
                        AttachThreadInput(foregroundThread, currentThread, false);
                    }
                }

                // Reached only if the window is still not in the foreground after the attached
                // calls.
                if (GetForegroundWindow() != hwnd)
                {
                    // Toggling topmost on and then off, without moving or resizing, raises the
                    // window above others. SetForegroundWindow is then tried once more.
                    SetWindowPos(hwnd, HwndTopMost, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpShowWindow);
                    SetWindowPos(hwnd, HwndNoTopMost, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpShowWindow);
                    SetForegroundWindow(hwnd);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, as a warning rather than an error.
            _logger.Warning("Could not force SettingsWindow to foreground: " + ex.Message);
        }
    }
}
