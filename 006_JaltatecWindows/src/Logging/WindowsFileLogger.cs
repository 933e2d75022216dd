using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Windows.Logging;

/// <summary>
/// The application log file, <c>%LocalAppData%\Jaltatec\Logs\jaltatec.log</c>, beside the widget
/// logs. Callers only queue a formatted line; one background thread appends them. When the file
/// passes 1 MiB it is rotated to <c>jaltatec.1.log</c>, which replaces the previous rotation.
/// </summary>
public sealed class WindowsFileLogger : ILogger, IDisposable
{
    private const long MaxFileBytes = 1_048_576;
    /// <summary>Lines queued past this bound are dropped rather than growing memory without limit.</summary>
    private const int MaxPending = 4_096;

    private readonly BlockingCollection<string> _pending = new(new ConcurrentQueue<string>(), MaxPending);
    private readonly Thread _writer;
    private readonly string _path;
    private readonly string _rotatedPath;
    private int _disposed;

    public WindowsFileLogger()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jaltatec",
            "Logs");
        _path = Path.Combine(directory, "jaltatec.log");
        _rotatedPath = Path.Combine(directory, "jaltatec.1.log");
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception)
        {
            // Without the folder every append fails quietly; the app still runs.
        }

        _writer = new Thread(WriteLoop)
        {
            IsBackground = true,
            Name = "Jaltatec log writer"
        };
        _writer.Start();
    }

    public void Debug(string message) => Enqueue("DBG", message, null, null);

    public void Information(string message) => Enqueue("INF", message, null, null);

    public void Warning(string message) => Enqueue("WRN", message, null, null);

    public void Error(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Enqueue("ERR", message, exception, context);

    public void Critical(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Enqueue("CRT", message, exception, context);

    private void Enqueue(string level, string message, Exception? exception, IReadOnlyDictionary<string, object?>? context)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var line = new StringBuilder(128 + message.Length)
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] ")
            .Append('[').Append(Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture)).Append("] ")
            .Append(message);
        if (context is { Count: > 0 })
        {
            line.Append(" {");
            var first = true;
            foreach (var (key, value) in context)
            {
                line.Append(first ? "" : ", ").Append(key).Append('=')
                    .Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                first = false;
            }

            line.Append('}');
        }

        if (exception is not null)
        {
            line.AppendLine().Append(exception);
        }

        try
        {
            // TryAdd never blocks the caller; a full queue drops the line.
            _pending.TryAdd(line.ToString());
        }
        catch (InvalidOperationException)
        {
            // Adding completed during Dispose.
        }
    }

    private void WriteLoop()
    {
        foreach (var line in _pending.GetConsumingEnumerable())
        {
            try
            {
                RotateIfNeeded();
                using var writer = new StreamWriter(_path, append: true, new UTF8Encoding(false));
                writer.WriteLine(line);
                // Lines already queued are written through the same open file.
                while (_pending.TryTake(out var next))
                {
                    writer.WriteLine(next);
                }
            }
            catch (Exception)
            {
                // Another process may hold the file, or the disk is full; the line is lost.
            }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length < MaxFileBytes)
        {
            return;
        }

        File.Move(_path, _rotatedPath, overwrite: true);
    }

    /// <summary>Writes every queued line, waiting at most two seconds, then stops the writer.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _pending.CompleteAdding();
        _writer.Join(TimeSpan.FromSeconds(2));
    }
}
