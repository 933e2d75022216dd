/*
 * Installs widgets from a marketplace or from a local archive file, and restores default settings,
 * putting a dialog in front of each step. A marketplace install looks up the listing, shows a
 * confirmation that states the trust consequence, downloads the archive to a path, and passes it
 * to RunWidgetImportAsync. A local import picks a file and passes it to the same import routine
 * with a different source label. The _marketplaceInstallRunning flag keeps marketplace installs
 * from overlapping, and ShowMessageAsync is the shared dialog for error messages.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Jaltatec_App.Localization;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Jaltatec_App;

public sealed partial class SettingsWindow : Window
{
    #region Marketplace install
    private async Task ImportFromMarketplaceAsync(MarketplaceClient client, string widgetId)
    {
        // The flag is set before the first await, so a second request made while one install is
        // running returns at once. The finally block clears it on every exit, including a cancel
        // or an error.
        if (_marketplaceInstallRunning) return;
        _marketplaceInstallRunning = true;
        // This is declared outside the try so the finally block can delete the downloaded file. It
        // stays null when the download never completes, and then nothing is deleted.
        string? archivePath = null;
        try
        {
            MarketplaceListing listing;
            try
            {
                // ConfigureAwait(true) keeps the code after the await on the UI thread, which it
                // needs because it builds XAML controls and dialogs.
                listing = await client.FindAsync(widgetId).ConfigureAwait(true);
            }
            catch (MarketplaceInstallException ex)
            {
                await ShowMessageAsync(L.T("settings.widgets.marketplace.errorTitle"),
                    MarketplaceError(ex, widgetId)).ConfigureAwait(true);
                return;
            }

            // A declarative runtime picks its own text whatever the trust value is. Otherwise only
            // Trust "full" gets the full-trust text, and any other value, null included, falls
            // through to the sandboxed text.
            string consequence = listing.Runtime == "declarative"
                ? L.T("settings.widgets.marketplace.trustDeclarative")
                : listing.Trust == "full"
                    ? L.T("settings.widgets.marketplace.trustFull")
                    : L.T("settings.widgets.marketplace.trustSandboxed");
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = L.F("settings.widgets.marketplace.confirmContent",
                    listing.Name, listing.Version, listing.Author),
                TextWrapping = TextWrapping.Wrap
            });
            // A null or blank summary leaves out the summary line altogether.
            if (!string.IsNullOrWhiteSpace(listing.Summary))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = listing.Summary,
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.8
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = consequence,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8
            });
            var confirm = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = L.T("settings.widgets.marketplace.confirmTitle"),
                Content = panel,
                PrimaryButtonText = L.T("settings.widgets.marketplace.install"),
                CloseButtonText = L.T("settings.common.cancel"),
                DefaultButton = ContentDialogButton.Primary
            };
            // Any result other than Primary, whether Close or a dismissal, cancels the install
            // before anything is downloaded.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            try
            {
                archivePath = await client.DownloadAsync(listing).ConfigureAwait(true);
            }
            catch (MarketplaceInstallException ex)
            {
                await ShowMessageAsync(L.T("settings.widgets.marketplace.errorTitle"),
                    MarketplaceError(ex, widgetId)).ConfigureAwait(true);
                return;
            }

            // The "marketplace" label tells this import apart from a local file import, which
            // passes "zip".
            await RunWidgetImportAsync(archivePath, "marketplace").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Lookup and download errors were already shown in a dialog. Anything else, including
            // exceptions escaping RunWidgetImportAsync, is only logged.
            _logger.Error(
                "Marketplace install of " + widgetId + " failed.", ex);
        }
        finally
        {
            _marketplaceInstallRunning = false;
            // The temporary archive is deleted whether or not the import succeeded. IO and access
            // errors are ignored so that a locked file cannot throw out of the finally block.
            if (archivePath is not null)
            {
                try { File.Delete(archivePath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
    #endregion

    #region Widget archives
    /// <summary>
    /// Nothing awaits this async void handler, so every exception has to be caught here or it would
    /// reach the dispatcher.
    /// </summary>
    private async void ImportWidget_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.Downloads
            };
            picker.FileTypeFilter.Add(JaltatecWidgetPackage.Extension);
            picker.FileTypeFilter.Add(".lwpack");
            picker.FileTypeFilter.Add(JaltatecWidgetPackage.ZipExtension);
            // A desktop WinUI picker needs an owner window handle, or picking a file fails.
            InitializeWithWindow.Initialize(
                picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // The result is null when the user cancels the picker.
            if (file is null) return;
            await RunWidgetImportAsync(file.Path, "zip");
        }
        catch (Exception ex)
        {
            // Unlike the marketplace path, a failure here is both logged and shown to the user
            // with the exception message.
            _logger.Error(L.T("error.widgetImport.failed"), ex);
            await ShowMessageAsync(L.T("settings.widgets.importFailed.title"),
                ex.Message);
        }
    }
    #endregion

    #region Restore defaults
    /// <summary>
    /// Asks for confirmation, then restores the defaults through the view model.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Close is the default button here, so pressing Enter cancels rather than restoring,
            // the opposite of the install dialog.
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = L.T("settings.general.restoreDialog.title"),
                Content = L.T("settings.general.restoreDialog.content"),
                PrimaryButtonText = L.T("settings.general.restoreDialog.confirm"),
                CloseButtonText = L.T("settings.common.cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            ViewModel.RestoreDefaults();
        }
        catch (Exception ex)
        {
            // The restore must never crash the settings window.
            _logger.Error("Restore defaults failed.", ex);
        }
    }

    /// <summary>
    /// This dialog waits until the user closes it, so callers see errors one after another. WinUI
    /// allows only one open ContentDialog per XamlRoot.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
            Title = title,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            },
            CloseButtonText = L.T("settings.common.ok"),
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }
    #endregion
}
