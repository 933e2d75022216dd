using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Core.Licensing;

/// <summary>
/// Checks the signed licence tokens the licence API hands out. A token is
/// <c>base64url(payload JSON) "." base64url(signature)</c>, the signature being ECDSA P-256 with
/// SHA-256 (r‖s) over the first segment's ASCII bytes. Only the public key embedded in
/// <see cref="LicenseConstants.PublicKeySpkiBase64"/> is trusted.
/// </summary>
public static class LicenseTokenVerifier
{
    public const int PayloadVersion = 1;

    /// <summary>
    /// The payload when the signature is good and the token was issued for this key, this machine
    /// and this major version; null otherwise (malformed, foreign key, other machine or version).
    /// </summary>
    public static SignedLicensePayload? Verify(string? token, string? licenseKey, string machineId)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(licenseKey))
        {
            return null;
        }

        var parts = token.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var payloadBytes = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicenseConstants.PublicKeySpkiBase64), out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<SignedLicensePayload>(payloadBytes);
            return payload is not null
                && payload.V == PayloadVersion
                && payload.Major == LicenseConstants.LicensedMajorVersion
                && string.Equals(payload.Key, licenseKey.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(payload.Machine, machineId, StringComparison.Ordinal)
                ? payload
                : null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hides all but the last four letters or digits of a key; separators stay, so
    /// "ABCD-EFGH-IJKL" shows as "••••-••••-IJKL". Null or blank gives an empty string.
    /// </summary>
    public static string MaskKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return string.Empty;
        }

        var key = licenseKey.Trim();
        var visible = 4;
        var masked = new char[key.Length];
        for (var i = key.Length - 1; i >= 0; i--)
        {
            var ch = key[i];
            if (!char.IsLetterOrDigit(ch))
            {
                masked[i] = ch;
            }
            else if (visible > 0)
            {
                masked[i] = ch;
                visible--;
            }
            else
            {
                masked[i] = '•';
            }
        }

        return new string(masked);
    }

    private static byte[] FromBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
