namespace Jaltatec.Core.Models;

public static partial class BluetoothDeviceClassifier
{
    /// <summary>
    /// The remote address as "AA:BB:CC:DD:EE:FF", read from the hex digits of the reported text:
    /// "aa-bb-cc-dd-ee-ff", "AABBCCDDEEFF" and a device id ending in the remote address
    /// ("Bluetooth#Bluetooth00:11:22:33:44:55-aa:bb:cc:dd:ee:ff") give the same key. Null when
    /// there is no address, fewer than 12 hex digits, or the all-zero address.
    /// </summary>
    public static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var digits = address.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray();
        if (digits.Length < 12)
        {
            return null;
        }

        // A device id carries the local adapter first and the remote device last.
        var remote = digits[^12..];
        if (remote.All(digit => digit == '0'))
        {
            return null;
        }

        return string.Join(':', Enumerable.Range(0, 6).Select(index => new string(remote, index * 2, 2)));
    }
}
