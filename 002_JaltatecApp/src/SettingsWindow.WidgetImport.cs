/*
 * Imports a widget package file into the default widget folder, asks before replacing an installed
 * copy, then records telemetry and shows the outcome in a dialog. The click handler lets the user
 * pick a package file and passes its path to RunWidgetImportAsync, along with a source tag that is
 * sent with the telemetry. Each import runs on a thread-pool task so the UI thread stays
 * responsive. Both dialogs take their XamlRoot and theme from the root grid.
 */
using Jaltatec_App.Localization;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Telemetry;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Globalization;
using Windows.System;
using System.Text.Json;
using System.Threading.Tasks;
using TelemetrySnapshot = Jaltatec.Core.Telemetry.TelemetrySnapshot;
using StorageFile = Windows.Storage.StorageFile;
#pragma warning disable CS0419, CS8714

namespace Jaltatec_App
{
    public sealed partial class SettingsWindow : Window
    {
        public async Task RunWidgetImportAsync(string path, string source)
        {
            var root = WidgetPackageCatalog.DefaultRootDirectory;
            // The provider may be null, in which case null is passed. The revocations are read
            // once so both import attempts use the same list.
            var revocations = WidgetRevocationsProvider?.Invoke();
            // The first attempt passes false as the replace flag, so an existing widget comes back
            // as AlreadyInstalled instead of being overwritten.
            var result = await System.Threading.Tasks.Task.Run(() =>
                WidgetPackageImporter.Import(path, root, false, revocations));

            if (result.Status == WidgetImportStatus.AlreadyInstalled)
            {
                // When the installed version is unknown, this text is left empty so the prompt
                // simply omits it.
                var installedVersion = string.IsNullOrEmpty(result.InstalledVersion) ? string.Empty :
                    L.F("settings.widgets.import.installedVersion", result.InstalledVersion);
                var confirm = new ContentDialog
                {
                    XamlRoot = RootGrid.XamlRoot,
                    RequestedTheme = RootGrid.ActualTheme,
                    Title = L.T("settings.widgets.import.replaceTitle"),
                    Content = L.F("settings.widgets.import.replaceContent", result.Name, installedVersion, result.Version),
                    PrimaryButtonText = L.T("settings.widgets.import.replaceConfirm"),
                    CloseButtonText = L.T("settings.common.cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                var answer = await confirm.ShowAsync();
                // Cancelling or closing the prompt returns at once, with no telemetry and no
                // result dialog.
                if (answer != ContentDialogResult.Primary) return;

                // The second attempt passes true to replace the installed widget. Its result
                // replaces the first one for the telemetry and the message below.
                result = await System.Threading.Tasks.Task.Run(() =>
                    WidgetPackageImporter.Import(path, root, true, revocations));
            }

            // The code is the status name in lower case, for example AlreadyInstalled becomes
            // "alreadyinstalled". The widgetId is normalized first and is null when the result has
            // no id.
            ViewModel.Telemetry?.Track("widget_imported", new Dictionary<string, object?>
            {
                ["result"] = result.Succeeded ? "success" : "failed",
                ["source"] = source,
                ["code"] = result.Status.ToString().ToLowerInvariant(),
                ["widgetId"] = result.Id != null ? Jaltatec.Core.Telemetry.TelemetryService.NormalizeWidgetId(result.Id) : null
            });

            string title;
            string message;
            if (result.Succeeded)
            {
                title = result.Status == WidgetImportStatus.Replaced ?
                    L.T("settings.widgets.import.updatedTitle") :
                    L.T("settings.widgets.import.importedTitle");
                message = L.F("settings.widgets.import.successMessage", result.Name, result.Version);
                // Setting the hub search text to the widget's name filters the hub to the widget
                // that was just imported.
                ViewModel.HubSearchText = result.Name ?? string.Empty;
            }
            else
            {
                title = L.T("settings.widgets.import.errorTitle");
                // Only the first five errors are shown, one per line.
                message = string.Join(Environment.NewLine, result.Errors.Take(5));
            }

            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = L.T("settings.common.ok"),
                DefaultButton = ContentDialogButton.Close
            };
            await dialog.ShowAsync();
        }

        private async void OnImportWidgetClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.FileTypeFilter.Add(JaltatecWidgetPackage.Extension);
            picker.FileTypeFilter.Add(JaltatecWidgetPackage.ZipExtension);
            // In a desktop app, the picker must be tied to the owner window's handle before it can
            // be shown.
            var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(AppWindow.Id);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            // The picker returns null when the user cancels it.
            if (file == null) return;

            await RunWidgetImportAsync(file.Path, "file_picker");
        }
    }
}
