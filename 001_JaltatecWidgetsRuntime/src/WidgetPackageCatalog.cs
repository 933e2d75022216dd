/*
 * Keeps an in-memory snapshot of widget packages found as subfolders of a root folder and of its
 * .dev subfolder, and reports what differs between scans. Rescan and Uninstall serialize on one
 * lock while reading disk. They then swap the snapshot and compare it under a second lock, which
 * also guards the watcher, the timer and the disposal flag. Start creates the root, a file watcher
 * and a one-shot timer; each file event or watcher error restarts the timer, so a burst of changes
 * yields one rescan after the debounce delay. PackagesChanged is raised after the swap, outside
 * the lock, and only when something changed.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// User-scoped source of filesystem widgets with native filesystem events and idempotent rescanning.
/// </summary>
public sealed class WidgetPackageCatalog : IDisposable
{
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(500);

    public const string DeveloperDirectoryName = ".dev";

    public static string DefaultRootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Jaltatec", "widgets");

    /// <summary>
    /// _scanGate keeps scans and uninstalls from overlapping; _gate guards only the shared state,
    /// so readers are not blocked while a scan reads the disk.
    /// </summary>
    readonly object _gate = new(), _scanGate = new();
    readonly TimeSpan _debounce;
    FileSystemWatcher? _watcher;
    Timer? _timer;
    bool _disposed;
    /// <summary>
    /// Keyed by package id, ignoring case; each scan replaces the whole dictionary rather than
    /// editing it in place.
    /// </summary>
    Dictionary<string, WidgetPackage> _packages = new(StringComparer.OrdinalIgnoreCase);

    public WidgetPackageCatalog(string? rootDirectory = null, TimeSpan? debounce = null)
    {
        RootDirectory = rootDirectory ?? DefaultRootDirectory;
        _debounce = debounce ?? DefaultDebounce;
    }

    public string RootDirectory { get; }

    public event EventHandler<WidgetPackagesChangedEventArgs>? PackagesChanged;

    public IReadOnlyList<WidgetPackage> Packages
    {
        get
        {
            lock (_gate)
            {
                List<WidgetPackage> packages = [];
                // Copies into a new list sorted by id, so callers hold a snapshot that later scans
                // do not alter.
                packages.AddRange(_packages.Values.OrderBy(static p => p.Id, StringComparer.OrdinalIgnoreCase));
                return new ReadOnlyCollection<WidgetPackage>(packages);
            }
        }
    }

    public WidgetPackage? Find(string id)
    {
        lock (_gate) return _packages.GetValueOrDefault(id);
    }

    public IReadOnlyList<WidgetPackageChange> Rescan()
    {
        lock (_scanGate) return RescanCore();
    }

    public void Uninstall(WidgetPackage package, Guid installationToken, Action clearData)
    {
        // Holding _scanGate across the removal and the rescan that follows keeps a timer-driven
        // scan from running between them.
        lock (_scanGate)
        {
            WidgetPackageImporter.Uninstall(RootDirectory, package, installationToken, clearData);
            RescanCore();
        }
    }

    IReadOnlyList<WidgetPackageChange> RescanCore()
    {
        Dictionary<string, WidgetPackage> packages = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Load skips names that start with a dot, so the .dev folder is not listed as a
            // package itself.
            foreach (string directory in ListDirectories(RootDirectory))
                if (Load(directory, developer: false) is { } package) packages[package.Id] = package;
            string scope = Path.Combine(RootDirectory, DeveloperDirectoryName);
            if (IsDeveloperDirectory(scope))
                foreach (string directory in ListDirectories(scope))
                    if (Load(directory, developer: true) is { } package) packages.TryAdd(package.Id, package);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed enumeration keeps the previous snapshot and raises no event.
            return [];
        }

        List<WidgetPackageChange> changes = [];
        lock (_gate)
        {
            // A scan that finishes after Dispose neither swaps the snapshot nor raises an event.
            if (_disposed) return changes;
            foreach (var (id, package) in packages)
            {
                if (!_packages.TryGetValue(id, out WidgetPackage? existing))
                {
                    changes.Add(new WidgetPackageChange(package.IsValid
                        ? WidgetPackageChangeKind.Added
                        : WidgetPackageChangeKind.Invalid, package));
                    continue;
                }
                // A package counts as unchanged only if its timestamp, validity, generation hash,
                // path and error list all match.
                if (existing.LastWriteUtc == package.LastWriteUtc
                    && existing.IsValid == package.IsValid
                    && existing.Manifest?.Manifest.GenerationHash == package.Manifest?.Manifest.GenerationHash
                    && existing.DirectoryPath == package.DirectoryPath
                    && existing.Errors.SequenceEqual(package.Errors)) continue;
                changes.Add(new WidgetPackageChange(package.IsValid
                    ? WidgetPackageChangeKind.Updated
                    : WidgetPackageChangeKind.Invalid, package));
            }
            // Ids that were present before but are missing from this scan are reported as Removed.
            foreach (var (id, package) in _packages)
                if (!packages.ContainsKey(id))
                    changes.Add(new WidgetPackageChange(WidgetPackageChangeKind.Removed, package));
            _packages = packages;
        }
        if (changes.Count > 0) PackagesChanged?.Invoke(this, new WidgetPackagesChangedEventArgs(changes));
        return changes;
    }

    public IReadOnlyList<WidgetPackageChange> Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_watcher == null)
            {
                Directory.CreateDirectory(RootDirectory);
                // Created disabled; ScheduleScan arms it as a one-shot timer.
                _timer = new(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
                _watcher = new FileSystemWatcher(RootDirectory)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.Size,
                    InternalBufferSize = 65_536,
                };
                _watcher.Created += OnFileEvent;
                _watcher.Changed += OnFileEvent;
                _watcher.Deleted += OnFileEvent;
                _watcher.Renamed += OnFileEvent;
                // Error is raised, for example, when the internal buffer overflows and events are
                // lost, so a full rescan catches up.
                _watcher.Error += (_, _) => ScheduleScan();
                _watcher.EnableRaisingEvents = true;
            }
        }
        // Runs even when the catalog is already started, so the caller always gets the current
        // change list.
        return Rescan();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Disposing the watcher and timer under _gate means ScheduleScan cannot arm a disposed
            // timer; repeated calls return early.
            _disposed = true;
            _watcher?.Dispose();
            _watcher = null;
            _timer?.Dispose();
            _timer = null;
        }
    }

    void OnFileEvent(object sender, FileSystemEventArgs e) => ScheduleScan();

    void ScheduleScan()
    {
        // Each call pushes the single due time back: with a 500 ms debounce, events 100 ms apart
        // fire one rescan 500 ms after the last one. After Dispose the timer is null and nothing
        // is scheduled.
        lock (_gate) _timer?.Change(_debounce, Timeout.InfiniteTimeSpan);
    }

    void OnTimer()
    {
        // Exceptions are discarded so a failure on the timer thread is not left unhandled; the
        // next file event schedules another try.
        try { Rescan(); }
        catch (Exception) { }
    }

    static IReadOnlyList<string> ListDirectories(string directory)
    {
        try { return Directory.GetDirectories(directory); }
        catch (DirectoryNotFoundException) { return []; }
    }

    static bool IsDeveloperDirectory(string path)
    {
        // True only for a real directory, so a .dev that is a reparse point such as a symlink or
        // junction is ignored. Other I/O errors reach RescanCore's catch.
        try { return (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory; }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }

    static WidgetPackage? Load(string directory, bool developer)
    {
        string id = Path.GetFileName(directory);
        if (string.IsNullOrEmpty(id) || id.StartsWith('.')) return null;
        string manifestPath = Path.Combine(directory, "widget.json");
        DateTimeOffset observed;
        try
        {
            if (!File.Exists(manifestPath))
                return new WidgetPackage(id, directory, null, ["Arquivo widget.json não encontrado."], DateTimeOffset.MinValue);
            FileInfo info = new(manifestPath);
            // Adding the file length in ticks makes a rewrite that keeps the timestamp but changes
            // size compare as different: a 1,024-byte file written at T yields T plus 1,024 ticks.
            observed = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).AddTicks(info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new WidgetPackage(id, directory, null, [ex.Message], DateTimeOffset.MinValue);
        }
        try
        {
            byte[] manifestBytes = WidgetScriptFiles.ReadVerified(manifestPath, WidgetManifestParser.MaxManifestBytes);
            WidgetManifestParseResult parsed = WidgetManifestParser.Parse(manifestBytes, id);
            DeclarativeWidgetManifest? manifest = parsed.Manifest;
            WidgetPackage package = new(id, directory, manifest, parsed.Errors, observed);
            WidgetScriptDefinition? script = manifest?.Script;
            // A valid developer package without a script is dropped; an invalid one is kept so
            // that its errors are reported.
            if (script is null) return developer && package.IsValid ? null : package;
            (IReadOnlyDictionary<string, string> files, string generation) = WidgetScriptFiles.Read(directory, script, manifestBytes);
            // Only developer packages get a scope hash; root packages get null.
            string? devScope = developer ? WidgetScriptFiles.DeveloperScopeHash(manifest!) : null;
            // The with expressions copy the nested records, filling in the generation hash
            // computed from the script files and attaching the file contents.
            return package with { Manifest = manifest! with { Manifest = manifest!.Manifest with { GenerationHash = generation, DeveloperScopeHash = devScope } }, ScriptFiles = files };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException or Acornima.SyntaxErrorException or InsufficientExecutionStackException)
        {
            // Read, decoding, script syntax or stack-depth failures become an invalid package that
            // keeps the observed timestamp, so the same failure on the next scan is not reported
            // again.
            return new WidgetPackage(id, directory, null, [ex.Message], observed);
        }
    }
}
