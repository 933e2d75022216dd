using System.Diagnostics;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// Long-lived resources of one full-trust script: file watchers (<c>ctx.fs.watch</c>) and spawned
/// processes (<c>ctx.process.spawn</c>). A change to a watched path, new output or an exit calls
/// <c>changed</c> so the widget updates. Dispose stops every watcher and ends every process.
/// </summary>
public sealed class ScriptTrustedResources : IDisposable
{
    /// <summary>Output buffered per process between two <c>output</c> calls.</summary>
    public const int MaxBufferedChars = 64 * 1024;

    private readonly object _gate = new();
    private readonly Action _changed;
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Spawned> _processes = new(StringComparer.Ordinal);
    private bool _disposed;

    public ScriptTrustedResources(Action changed)
    {
        _changed = changed;
    }

    public object Watch(JsonElement args)
    {
        var path = Path(args);
        var recursive = args.TryGetProperty("recursive", out var flag) && flag.ValueKind == JsonValueKind.True;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_watchers.Remove(path, out var previous))
            {
                previous.Dispose();
            }
            // A file is watched through its folder, filtered to its name.
            var isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path))
            {
                throw new ScriptFailure("fs.not-found", "Arquivo ou pasta não encontrado.");
            }
            var watcher = isDirectory
                ? new FileSystemWatcher(path) { IncludeSubdirectories = recursive }
                : new FileSystemWatcher(System.IO.Path.GetDirectoryName(path)!, System.IO.Path.GetFileName(path));
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Changed += OnFileEvent;
            watcher.Created += OnFileEvent;
            watcher.Deleted += OnFileEvent;
            watcher.Renamed += OnFileEvent;
            watcher.EnableRaisingEvents = true;
            _watchers[path] = watcher;
            return new { path, watching = true };
        }
    }

    public object Unwatch(JsonElement args)
    {
        var path = Path(args);
        lock (_gate)
        {
            var removed = _watchers.Remove(path, out var watcher);
            watcher?.Dispose();
            return new { path, watching = false, removed };
        }
    }

    public object Spawn(JsonElement args)
    {
        var id = Id(args);
        var info = ScriptProcessBridge.CreateStartInfo(args);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_processes.TryGetValue(id, out var existing) && !existing.HasExited)
            {
                throw new ScriptFailure("process.exists", $"Já existe um processo \"{id}\" em execução.");
            }
            existing?.Dispose();
            _processes.Remove(id);
            var spawned = new Spawned(info, _changed);
            _processes[id] = spawned;
            return new { id, pid = spawned.ProcessId };
        }
    }

    /// <summary>Returns and clears the output buffered since the previous call.</summary>
    public object Output(JsonElement args)
    {
        var id = Id(args);
        lock (_gate)
        {
            if (!_processes.TryGetValue(id, out var spawned))
            {
                throw new ScriptFailure("process.not-found", $"Processo \"{id}\" desconhecido.");
            }
            var truncated = spawned.Stdout.Truncated || spawned.Stderr.Truncated;
            return new
            {
                id,
                running = !spawned.HasExited,
                exitCode = spawned.ExitCode,
                stdout = spawned.Stdout.Take(true),
                stderr = spawned.Stderr.Take(true),
                truncated,
            };
        }
    }

    public object Kill(JsonElement args)
    {
        var id = Id(args);
        lock (_gate)
        {
            if (!_processes.Remove(id, out var spawned))
            {
                return new { id, killed = false };
            }
            spawned.Dispose();
            return new { id, killed = true };
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }
            _watchers.Clear();
            foreach (var spawned in _processes.Values)
            {
                spawned.Dispose();
            }
            _processes.Clear();
        }
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e) => _changed();

    private static string Path(JsonElement args)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty("path", out var value) && value.ValueKind == JsonValueKind.String
            && ScriptFileBridge.TryResolve(value.GetString()!, out var path)
            ? path
            : throw new ScriptFailure("fs.invalid", "path deve ser um caminho absoluto.");

    private static string Id(JsonElement args)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 128 } id
            ? id
            : throw new ScriptFailure("process.invalid", "id é obrigatório.");

    private sealed class Spawned : IDisposable
    {
        private readonly Process _process;

        public Spawned(ProcessStartInfo info, Action changed)
        {
            _process = new Process { StartInfo = info, EnableRaisingEvents = true };
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) { Stdout.AppendLine(e.Data); changed(); } };
            _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) { Stderr.AppendLine(e.Data); changed(); } };
            _process.Exited += (_, _) => changed();
            ScriptProcessBridge.Start(_process);
            ProcessId = _process.Id;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int ProcessId { get; }
        public ScriptProcessBridge.BoundedText Stdout { get; } = new(MaxBufferedChars);
        public ScriptProcessBridge.BoundedText Stderr { get; } = new(MaxBufferedChars);
        public bool HasExited => _process.HasExited;
        public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

        public void Dispose()
        {
            ScriptProcessBridge.Stop(_process);
            _process.Dispose();
        }
    }
}
