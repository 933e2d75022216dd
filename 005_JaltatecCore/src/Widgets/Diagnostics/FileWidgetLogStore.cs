/*
 * Keeps a bounded in-memory history of log entries per widget ID and mirrors it to one size-capped
 * file per widget, plus one rotated file. Write runs under a short lock. It clips the text, drops
 * repeats of the same level, source and message seen within five seconds, and queues the entry. It
 * then starts a background Drain task if none is running. Drain, ReadRecent and Clear take the
 * disk lock before the memory lock. History already on disk is merged into memory once per widget,
 * before that widget's first persisted batch or read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.Widgets.Diagnostics;

/// <summary>
/// Persists retained Widget logs to <c>%LocalAppData%\Jaltatec\Logs\widgets</c>.
/// Writing only updates memory and queues the immutable entry; a single helper task appends queued entries to disk.
/// </summary>
public sealed class FileWidgetLogStore : IWidgetLogStore
{
	/// <summary>
	/// Caps the recent-entry queue, the duplicate-tracking table and what ReadRecent returns.
	/// </summary>
	private const int Capacity = 500;
	/// <summary>
	/// When the disk falls behind, the oldest unwritten entries are dropped past this count.
	/// </summary>
	private const int MaxPending = 1_024;
	/// <summary>
	/// Stores enum values as names, so each file line is readable JSON.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		Converters = { new JsonStringEnumConverter() }
	};

	private readonly string _directory;
	private readonly int _maxFileBytes;
	private readonly TimeProvider _timeProvider;
	private readonly object _gate = new();
	/// <summary>
	/// Held across whole disk operations, so loading, appending, rotating and deleting for one
	/// store never interleave.
	/// </summary>
	private readonly object _diskGate = new();
	private readonly Dictionary<string, WidgetBuffer> _buffers = new(StringComparer.Ordinal);
	/// <summary>
	/// Non-null while a Drain task is running; it is read and reset only under _gate.
	/// </summary>
	private Task? _writer;

	/// <param name="directory">Defaults to <c>%LocalAppData%\Jaltatec\Logs\widgets</c>.</param>
	/// <param name="maxFileBytes">Defaults to 1 MiB.</param>
	public FileWidgetLogStore(string? directory = null, int maxFileBytes = 1_048_576, TimeProvider? timeProvider = null)
	{
		// Zero or negative sizes throw.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxFileBytes);
		_directory = directory ?? Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", "Logs", "widgets");
		_maxFileBytes = maxFileBytes;
		_timeProvider = timeProvider ?? TimeProvider.System;
	}

	public event EventHandler<WidgetLogEntry>? EntryWritten;

	/// <summary>One Widget always has one bounded file; a second rotated file is the only extra slot.</summary>
	public string GetLogPath(string widgetId)
	{
		// Lowercasing makes IDs that differ only in case share one file and one buffer.
		var lowerId = widgetId.ToLowerInvariant();
		// Keeps at most 100 characters, turns anything outside a-z, 0-9, '_', '-' and '.' into
		// '_', and trims outer dots.
		var sanitized = new string(lowerId.Take(100).Select(c =>
			c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.' ? c : '_').ToArray()).Trim('.');
		var device = sanitized.Split('.')[0];
		// Reserved Windows device names such as "con" or "com1", and an empty result, get a "_"
		// prefix.
		if (device is "con" or "prn" || device is "aux" or "nul"
			|| device.Length == 4 && (device.StartsWith("com", StringComparison.Ordinal) || device.StartsWith("lpt", StringComparison.Ordinal))
			&& char.IsAsciiDigit(device[3]) || sanitized.Length == 0) sanitized = "_" + sanitized;
		// Any altered ID gets a hash of the full lowercased ID, so distinct IDs that clean to the
		// same text stay apart. For example, "My Widget" becomes "my_widget~" plus 64 hex digits.
		// An ID ending in ".1" is hashed too, so its file cannot match another widget's rotated
		// "x.1.log".
		if (sanitized != lowerId || sanitized.EndsWith(".1", StringComparison.Ordinal))
			sanitized += "~" + Convert.ToHexStringLower(
				SHA256.HashData(Encoding.UTF8.GetBytes(lowerId)));
		return Path.Combine(_directory, sanitized + ".log");
	}

	public void Write(WidgetLogEntry entry)
	{
		// Clipping happens before deduplication, so messages that differ only past 4,096
		// characters count as the same.
		entry = entry with
		{
			Source = Clip(entry.Source, 128),
			Message = Clip(entry.Message, 4_096)
		};
		var content = (entry.Level, entry.Source, entry.Message);
		EventHandler<WidgetLogEntry>? changed;
		lock (_gate)
		{
			var buffer = GetBuffer(entry.WidgetId.ToLowerInvariant());
			var seen = _timeProvider.GetTimestamp();
			// The window uses the time provider's clock, not the entry's own Timestamp. A
			// suppressed repeat raises no event either.
			if (buffer.LastSeen.TryGetValue(content, out var last)
				&& _timeProvider.GetElapsedTime(last, seen) < TimeSpan.FromSeconds(5)) return;
			// Remove then Add refreshes the timestamp that the eviction below compares.
			buffer.LastSeen.Remove(content);
			buffer.LastSeen.Add(content, seen);
			// Evicts the entry with the oldest timestamp once the table exceeds 500.
			if (buffer.LastSeen.Count > Capacity) buffer.LastSeen.Remove(buffer.LastSeen.MinBy(pair => pair.Value).Key);
			Enqueue(buffer.Recent, entry, Capacity);
			Enqueue(buffer.Pending, entry, MaxPending);
			// Checked in the same lock where Drain clears _writer, so a queued entry always has a
			// running writer to pick it up.
			_writer ??= Task.Run(Drain);
		}

		changed = EntryWritten;
		if (changed is null) return;
		// Each handler runs outside the lock, and its exceptions are swallowed so one subscriber
		// cannot block the others.
		foreach (EventHandler<WidgetLogEntry> subscriber in changed.GetInvocationList())
		{
			try { subscriber(this, entry); }
			catch (Exception) { }
		}
	}

	public IReadOnlyList<WidgetLogEntry> ReadRecent(string widgetId, int max = Capacity)
	{
		if (max <= 0) return [];
		lock (_diskGate)
		{
			var id = widgetId.ToLowerInvariant();
			WidgetBuffer buffer;
			lock (_gate) buffer = GetBuffer(id);
			LoadHistory(id, buffer);
			// Returns the newest entries, at most 500.
			lock (_gate) return [.. buffer.Recent.TakeLast(Math.Min(max, Capacity))];
		}
	}

	public void Clear(string widgetId)
	{
		lock (_diskGate)
		{
			var id = widgetId.ToLowerInvariant();
			var current = GetLogPath(id);
			try
			{
				// A missing file is not an error for File.Delete, but a missing directory throws
				// and is ignored. Other failures propagate.
				File.Delete(RotatedPath(current));
				File.Delete(current);
			}
			catch (DirectoryNotFoundException) { }
			// Dropping the buffer also discards entries not yet written. The next Write starts a
			// fresh buffer, which reloads from disk.
			lock (_gate) _buffers.Remove(id);
		}
	}

	public Task FlushAsync()
	{
		// The task completes once no widget has pending entries. Writes made after that start a
		// new task.
		lock (_gate) return _writer ?? Task.CompletedTask;
	}

	private WidgetBuffer GetBuffer(string id)
	{
		if (!_buffers.TryGetValue(id, out var buffer)) _buffers[id] = buffer = new WidgetBuffer();
		return buffer;
	}

	private void Drain()
	{
		while (true)
		{
			lock (_diskGate)
			{
				KeyValuePair<string, WidgetBuffer> next;
				WidgetLogEntry[] entries;
				lock (_gate)
				{
					next = _buffers.FirstOrDefault(pair => pair.Value.Pending.Count > 0);
					if (next.Value is null) { _writer = null; break; }
					entries = next.Value.Pending.ToArray();
					next.Value.Pending.Clear();
				}
				// History must be loaded before this batch is appended. Otherwise the new lines
				// would be read back from disk and also stay in Recent, appearing twice.
				LoadHistory(next.Key, next.Value);
				Persist(next.Key, entries);
			}
		}
	}

	private void LoadHistory(string id, WidgetBuffer buffer)
	{
		if (buffer.HistoryLoaded) return;
		Queue<WidgetLogEntry> persisted = new();
		var current = GetLogPath(id);
		// The rotated file is read first because it holds older lines, keeping the queue oldest to
		// newest.
		foreach (var path in new[] { RotatedPath(current), current })
		{
			try
			{
				foreach (var line in File.ReadLines(path))
				{
					try
					{
						// Corrupt lines and lines belonging to another widget ID are skipped.
						if (JsonSerializer.Deserialize<WidgetLogEntry>(line, Json) is { } entry
							&& string.Equals(entry.WidgetId, id, StringComparison.OrdinalIgnoreCase)) Enqueue(persisted, entry, Capacity);
					}
					catch (JsonException) { }
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
		lock (_gate)
		{
			// Entries already in memory are newer than the file contents, so they go last. The
			// merged queue still keeps only the latest 500.
			foreach (var entry in buffer.Recent) Enqueue(persisted, entry, Capacity);
			buffer.Recent = persisted;
			buffer.HistoryLoaded = true;
		}
	}

	private void Persist(string id, WidgetLogEntry[] entries)
	{
		var path = GetLogPath(id);
		FileStream? stream = null;
		try
		{
			Directory.CreateDirectory(_directory);
			foreach (var entry in entries)
			{
				var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry, Json) + "\n");
				// A single line larger than the whole file limit is never written.
				if (line.Length > _maxFileBytes) continue;
				stream ??= OpenLog(path);
				// With the default 1,048,576 limit, a file at 1,048,500 bytes plus a 200-byte line
				// would exceed it. The file becomes the rotated copy, replacing any older one, and
				// a new empty file takes the line.
				if (stream.Length + line.Length > _maxFileBytes)
				{
					stream.Dispose();
					stream = null;
					File.Move(path, RotatedPath(path), overwrite: true);
					stream = OpenLog(path);
				}
				stream.Write(line);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		finally { try { stream?.Dispose(); } catch (IOException) { } }
		return;
	}

	/// <summary>
	/// Append creates the file if it is missing. The sharing flags let other handles read or delete
	/// it while it is open.
	/// </summary>
	private static FileStream OpenLog(string path) => new(
		path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);

	/// <summary>
	/// "a.log" becomes "a.1.log".
	/// </summary>
	private static string RotatedPath(string path) => Path.ChangeExtension(path, ".1.log");

	private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];

	private static void Enqueue(Queue<WidgetLogEntry> queue, WidgetLogEntry entry, int max)
	{
		// Drops the oldest item first, so the queue never grows past max.
		if (queue.Count == max) queue.Dequeue();
		queue.Enqueue(entry);
	}

	private sealed class WidgetBuffer
	{
		/// <summary>
		/// Replaced as a whole when disk history is merged in.
		/// </summary>
		public Queue<WidgetLogEntry> Recent { get; set; } = [];
		public Queue<WidgetLogEntry> Pending { get; } = [];
		/// <summary>
		/// Maps each message's content to the time-provider timestamp of its last accepted write.
		/// </summary>
		public Dictionary<(WidgetLogLevel Level, string Source, string Message), long> LastSeen { get; } = [];
		public bool HistoryLoaded { get; set; }
	}
}
