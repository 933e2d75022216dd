/*
 * Persists the clipboard history as JSON encrypted with Windows DPAPI for the current user, with a
 * fixed entropy value. One lock object per instance serializes Load, Save and Delete. Load treats
 * a missing, unreadable, undecryptable or malformed file as an empty history instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Core.ClipboardHistory;

public sealed class EncryptedClipboardStore
{
    public const string FileName = "clipboard-history.bin";

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Jaltatec.ClipboardHistory.v1");

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly object _gate;

    public EncryptedClipboardStore(string path)
    {
        FilePath = path;
        _gate = new object();
    }

    public string FilePath { get; }

    public ClipboardHistoryState Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new ClipboardHistoryState();
                }

                var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<ClipboardHistoryState>(data, Options) ?? new ClipboardHistoryState();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or CryptographicException)
            {
                return new ClipboardHistoryState();
            }
        }
    }

    public void Save(ClipboardHistoryState state)
    {
        lock (_gate)
        {
            // Creates the folder first, since WriteAllBytes fails if it is missing. A bare file
            // name has no directory, so this step is skipped.
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var data = JsonSerializer.SerializeToUtf8Bytes(state, Options);
            var encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            // Writes to a side file and then moves it over the target, so a failed write leaves
            // the previous file intact rather than a partial one.
            var temporary = FilePath + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            File.Move(temporary, FilePath, overwrite: true);
        }
    }

    public void Delete()
    {
        lock (_gate)
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
    }
}
