using System.IO;
using System.Text.Json;

namespace Jaltatec.Core.Finance;

// Same storage model as reminders: one JSON file, atomic replace, a corrupt or missing file loads
// as an empty watchlist, Save lets IO errors reach the caller (the widget keeps its list in memory).
public sealed class JsonFinanceWatchlistStore
{
    public const string FileName = "finance-watchlist.json";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string _path;

    public JsonFinanceWatchlistStore(string path) => _path = path;

    /// <summary>
    /// Entries whose symbol does not normalize are dropped, and case-insensitive duplicates keep
    /// the first.
    /// </summary>
    public IReadOnlyList<FinanceWatchItem> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return Array.Empty<FinanceWatchItem>();
                }

                var items = JsonSerializer.Deserialize<List<FinanceWatchItem>>(File.ReadAllText(_path), Options)
                    ?? new List<FinanceWatchItem>();
                return items
                    .Where(item => item is not null)
                    .Select(item => FinanceWatchlist.NormalizeSymbol(item.Symbol) is { } symbol ? item with { Symbol = symbol } : null)
                    .Where(item => item is not null)
                    .Select(item => item!)
                    .DistinctBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    .AsReadOnly();
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or UnauthorizedAccessException)
            {
                return Array.Empty<FinanceWatchItem>();
            }
        }
    }

    public void Save(IReadOnlyList<FinanceWatchItem> items)
    {
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(items, Options));
            File.Move(temporaryPath, _path, overwrite: true);
        }
    }
}
