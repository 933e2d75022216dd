/*
 * Reads and flips the night light state, which is stored as a binary registry value under the
 * current user, and leaves the byte-level work to NightLightBlob. Both IsEnabled and TryToggle
 * open the key, fetch the Data value and pass it to the parser. A missing key, a non-binary value,
 * an unparsable blob or a registry exception gives null or false.
 */
using System.Text.Json;
using Jaltatec.Core.ControlCenter;
using Microsoft.Win32;

namespace Jaltatec.Windows.ControlCenter;

/// <summary>Reads and toggles Windows night light by editing the
/// CloudStore bluelight blob at
/// HKCU\Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current\
/// default$windows.data.bluelightreduction.bluelightreductionstate\windows.data.bluelightreduction.bluelightreductionstate\Data.
/// Jaltatec.Core.ControlCenter.NightLightBlob holds the blob parsing logic.</summary>
public static class WindowsNightLight
{
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current\default$windows.data.bluelightreduction.bluelightreductionstate\windows.data.bluelightreduction.bluelightreductionstate";

    public static bool? IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue("Data") is not byte[] blob) return null;
            return NightLightBlob.TryReadEnabled(blob);
        }
        catch
        {
            return null;
        }
    }

    /// <returns>true if successful; <paramref name="newState"/> is the new enabled state.</returns>
    public static bool TryToggle(out bool newState)
    {
        // The out value must be assigned on every path, so false is set first; it only has meaning
        // when the method returns true.
        newState = false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            if (key?.GetValue("Data") is not byte[] blob) return false;
            var modified = NightLightBlob.TryToggle(blob, out newState);
            // A null result means the parser could not change the blob, so nothing is written
            // back.
            if (modified is null) return false;
            // The whole modified blob replaces the old value in a single write and stays
            // REG_BINARY like the original.
            key.SetValue("Data", modified, RegistryValueKind.Binary);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
