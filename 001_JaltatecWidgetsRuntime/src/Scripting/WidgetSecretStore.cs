using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Widgets.Runtime.Scripting;

public interface IWidgetSecretStore
{
    /// <summary>Every stored secret of one widget, key to value; empty when it has none.</summary>
    IReadOnlyDictionary<string, string> Read(string widgetId);
}

/// <summary>
/// Secrets a user typed for a widget (API keys, tokens). On Windows each value is encrypted with
/// DPAPI under the current user; elsewhere the file is readable only by its owner. Values are never
/// logged.
/// </summary>
public sealed class WidgetSecretStore : IWidgetSecretStore
{
    public const string FileName = "widget-secrets.json";

    /// <summary>
    /// Changing this entropy makes every stored value fail to decrypt, and those secrets then read
    /// as unset.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Jaltatec.WidgetSecrets.v1");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _entries;

    public WidgetSecretStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", FileName))
    {
    }

    public WidgetSecretStore(string filePath)
    {
        FilePath = filePath;
        _entries = Load(filePath);
    }

    public string FilePath { get; }

    public IReadOnlyDictionary<string, string> Read(string widgetId)
    {
        lock (_gate)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (_entries.TryGetValue(widgetId, out var stored))
            {
                foreach (var (key, protectedValue) in stored)
                {
                    // A value that no longer decrypts (another user, a reset profile) reads as unset.
                    if (Unprotect(protectedValue) is { } value)
                    {
                        result[key] = value;
                    }
                }
            }
            return result;
        }
    }

    public bool IsDefined(string widgetId, string key)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(widgetId, out var stored) && stored.ContainsKey(key);
        }
    }

    /// <summary>A null or empty value clears the secret.</summary>
    public void Set(string widgetId, string key, string? value)
    {
        ArgumentException.ThrowIfNullOrEmpty(widgetId);
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (_gate)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (!_entries.TryGetValue(widgetId, out var stored) || !stored.Remove(key))
                {
                    return;
                }
                if (stored.Count == 0)
                {
                    _entries.Remove(widgetId);
                }
            }
            else
            {
                if (!_entries.TryGetValue(widgetId, out var stored))
                {
                    _entries[widgetId] = stored = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                stored[key] = Protect(value);
            }
            Write();
        }
    }

    public void Delete(string widgetId)
    {
        lock (_gate)
        {
            if (_entries.Remove(widgetId))
            {
                Write();
            }
        }
    }

    private static string Protect(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        return Convert.ToBase64String(OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)
            : bytes);
    }

    private static string? Unprotect(string value)
    {
        try
        {
            var bytes = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser)
                : bytes);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private void Write()
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // A side file moved over the target means a failed write leaves the previous file intact.
        var temporary = FilePath + ".tmp";
        using (var stream = OperatingSystem.IsWindows()
            ? new FileStream(temporary, FileMode.Create, FileAccess.Write)
            : new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
        {
            JsonSerializer.Serialize(stream, _entries, Options);
        }
        File.Move(temporary, FilePath, overwrite: true);
    }

    private static Dictionary<string, Dictionary<string, string>> Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath)
                && JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(filePath)) is { } stored)
            {
                return new Dictionary<string, Dictionary<string, string>>(
                    stored.Where(pair => pair.Value is not null)
                        .Select(pair => KeyValuePair.Create(pair.Key, new Dictionary<string, string>(pair.Value, StringComparer.Ordinal))),
                    StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file fails closed: every widget starts without secrets.
        }
        return new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
