/*
 * Checks and installs widget packages from .zip archives into a root directory, with one
 * subdirectory per widget id. Inspect and Import share Run, which bounds the archive, optionally
 * hashes it for revocation checks, uses Plan to pick and validate entries, parses widget.json and
 * checks for an existing install. Import then extracts into a staging folder, parses the staged
 * manifest again, checks the script hash for revocation, writes a random marker GUID, and swaps
 * the staged folder into place. That marker GUID is the installation token: GetInstallationToken
 * reads it, and Uninstall only proceeds when the caller's token still matches. InstallGate
 * serializes installs, uninstalls and lazy marker creation.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaltatec.Widgets.Runtime;

public static class WidgetPackageImporter
{
    /// <summary>
    /// Compared with the compressed file's size on disk, before anything is opened.
    /// </summary>
    public const long MaxArchiveBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Budget for the decompressed bytes of all files together, not per file.
    /// </summary>
    public const long MaxExpandedBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Counts every entry, including directory entries and OS metadata files that Plan later drops.
    /// </summary>
    public const int MaxEntries = 256;
    /// <summary>
    /// Counted in path segments including the file name, so "a/b/c.js" has depth 3.
    /// </summary>
    public const int MaxDepth = 8;
    /// <summary>
    /// Holds a GUID in "N" format, which is 32 hex digits with no hyphens; this is why MarkerLength
    /// is 32.
    /// </summary>
    private const string ImportMarker = ".jaltatec-imported";
    /// <summary>
    /// Staging and backup folders are created inside the root with a GUID suffix, so each
    /// Directory.Move stays within that root.
    /// </summary>
    private const string StagingPrefix = ".import-";
    private const string BackupPrefix = ".replaced-";
    private const int MarkerLength = 32;
    private static readonly object InstallGate = new();

    /// <summary>
    /// Runs every check up to the install step and writes nothing. An existing widget always yields
    /// AlreadyInstalled because replaceExisting is false, and Installed here only means the package
    /// would install.
    /// </summary>
    public static WidgetImportResult Inspect(
        string archivePath, string rootDirectory, WidgetRevocationList? revocations = null) =>
        Run(archivePath, rootDirectory, false, false, revocations);

    public static WidgetImportResult Import(
        string archivePath,
        string rootDirectory,
        bool replaceExisting,
        WidgetRevocationList? revocations = null)
    {
        lock (InstallGate)
        {
            return Run(archivePath, rootDirectory, install: true, replaceExisting, revocations);
        }
    }

    /// <summary>
    /// Returns null unless the package folder is a direct child of the root whose name equals
    /// package.Id, using an ordinal, case-sensitive comparison. A folder with no marker is given a
    /// new random one on first call, so older installs also get a token.
    /// </summary>
    public static Guid? GetInstallationToken(string rootDirectory, WidgetPackage package)
    {
        // Trimming the trailing separator lets GetDirectoryName match the root: for "C:\w\" and
        // "C:\w\clock", the parent "C:\w" equals the root and "clock" must equal Id.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(package.DirectoryPath));
        if (Path.GetDirectoryName(candidate) != root
            || Path.GetFileName(candidate) != package.Id)
        {
            return null;
        }

        try
        {
            var markerPath = Path.Combine(candidate, ImportMarker);
            var marker = new FileInfo(markerPath);
            if (!marker.Exists
                && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) == 0)
            {
                lock (InstallGate)
                {
                    // Checked again inside the lock because another caller may have created the
                    // marker after the unlocked check.
                    if (!File.Exists(marker.FullName))
                    {
                        File.WriteAllText(marker.FullName, Guid.NewGuid().ToString("N"));
                    }
                }

                // FileInfo caches what it first read, so without Refresh the new marker would
                // still look absent.
                marker.Refresh();
            }

            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0
                || (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0
                || !marker.Exists
                || marker.Length != MarkerLength
                || (marker.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }

            // The "N" format needs exactly 32 hex digits, so a marker with other content yields
            // null.
            return Guid.TryParseExact(
                File.ReadAllText(marker.FullName), "N", out var token)
                    ? token
                    : null;
        }
        catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each install writes a fresh marker GUID, so a token obtained before a reinstall no longer
    /// matches and the call throws. A missing folder gives a null current token, which also fails
    /// the comparison. The nested lock in GetInstallationToken is allowed because Monitor locks are
    /// reentrant.
    /// </summary>
    public static void Uninstall(
        string rootDirectory,
        WidgetPackage package,
        Guid installationToken,
        Action clearData)
    {
        lock (InstallGate)
        {
            var current = GetInstallationToken(rootDirectory, package);
            if (current != installationToken)
            {
                throw new InvalidOperationException(
                    "A instalação do widget mudou. Abra a configuração novamente.");
            }

            var source = Path.GetFullPath(package.DirectoryPath);
            var root = Path.GetFullPath(rootDirectory);
            var backup = Path.Combine(
                root, ".uninstall-" + Guid.NewGuid().ToString("N"));
            // The folder is moved aside first so that if clearData or the delete throws, the catch
            // can move it back before rethrowing.
            Directory.Move(source, backup);
            try
            {
                clearData();
                Directory.Delete(backup, recursive: true);
            }
            catch
            {
                Directory.Move(backup, source);
                throw;
            }
        }
    }

    /// <summary>
    /// Paths in Files are relative to the widget folder after any single top folder is stripped,
    /// joined with the platform separator.
    /// </summary>
    private sealed record ImportPlan(ZipArchiveEntry Manifest, IReadOnlyList<(ZipArchiveEntry Entry, string RelativePath)> Files);

    /// <summary>
    /// Expected failures come back as Invalid results, not exceptions; only null or empty arguments
    /// throw. With install false, Run stops after the existing-install check.
    /// </summary>
    private static WidgetImportResult Run(
        string archivePath,
        string rootDirectory,
        bool install,
        bool replaceExisting,
        WidgetRevocationList? revocations)
    {
        ArgumentException.ThrowIfNullOrEmpty(archivePath);
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        try
        {
            var archiveInfo = new FileInfo(archivePath);
            if (!archiveInfo.Exists)
            {
                return Invalid("O arquivo não foi encontrado.");
            }

            if (archiveInfo.Length > MaxArchiveBytes)
            {
                return Invalid("O arquivo .zip excede 10 MiB.");
            }

            string? archiveHash = null;
            // The SHA-256 is computed only when the revocation list has entries; otherwise a null
            // hash is passed to FindMatch.
            if (revocations?.Entries is { Count: > 0 })
            {
                using var hashInput = File.OpenRead(archivePath);
                // Lowercase hex, 64 characters.
                archiveHash = Convert.ToHexString(SHA256.HashData(hashInput)).ToLowerInvariant();
            }

            using var archive = ZipFile.OpenRead(archivePath);
            var plan = Plan(archive, out var error);
            if (plan is null)
            {
                return Invalid(error!);
            }

            var manifestJson = ReadEntry(plan.Manifest, WidgetManifestParser.MaxManifestBytes, out error);
            if (manifestJson is null)
            {
                return Invalid(error!);
            }

            var parsed = WidgetManifestParser.Parse(manifestJson);
            if (parsed.Manifest is not { } manifest)
            {
                // Falls back to a generic message when the parser gives no errors.
                return new WidgetImportResult(
                    WidgetImportStatus.Invalid,
                    null,
                    null,
                    null,
                    null,
                    parsed.Errors.Count > 0 ? parsed.Errors : ["widget.json inválido."]);
            }

            var id = manifest.Manifest.Id;
            var name = manifest.Manifest.Name;
            var version = manifest.Manifest.Version;
            // The script hash is unknown until files are extracted, so this first check passes
            // null for it. A second check follows after staging.
            var revoked = revocations?.FindMatch(id, version, null, archiveHash);
            if (revoked is not null)
            {
                return InvalidRevoked(id, name, version, revoked);
            }

            var destination = Path.Combine(rootDirectory, id);
            string? previousVersion = null;
            if (Directory.Exists(destination))
            {
                // The version already installed is reported even when the import is refused.
                previousVersion = TryReadVersion(destination);
                if (!replaceExisting)
                {
                    return new WidgetImportResult(
                        WidgetImportStatus.AlreadyInstalled,
                        id,
                        name,
                        version,
                        previousVersion,
                        []);
                }
            }

            if (!install)
            {
                return new WidgetImportResult(
                    WidgetImportStatus.Installed,
                    id,
                    name,
                    version,
                    previousVersion,
                    []);
            }

            Directory.CreateDirectory(rootDirectory);
            var staging = Path.Combine(
                rootDirectory, StagingPrefix + Guid.NewGuid().ToString("N"));
            try
            {
                long totalBytes = 0;
                foreach (var (entry, relative) in plan.Files)
                {
                    // Second containment check after Plan's segment rules. The separator appended
                    // to the prefix stops a sibling such as ".import-abc2" from passing as inside
                    // ".import-abc".
                    var output = Path.GetFullPath(Path.Combine(staging, relative));
                    var stagingRoot = Path.GetFullPath(staging);
                    if (!output.StartsWith(
                        stagingRoot + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return Invalid("Caminho inválido no arquivo: " + entry.FullName);
                    }

                    // Each entry may use only what is left of the budget: after 9 MiB has been
                    // written, the next file is capped at 1 MiB.
                    var remaining = MaxExpandedBytes - totalBytes;
                    var bytes = ReadEntry(
                        entry,
                        remaining > int.MaxValue ? int.MaxValue : (int)remaining,
                        out error);
                    if (bytes is null)
                    {
                        return Invalid(error!);
                    }

                    totalBytes += bytes.Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    File.WriteAllBytes(output, bytes);
                }

                // Parsed again from the extracted copy. If that fails, the result keeps the id,
                // name and version from the first parse.
                var stagedManifest = WidgetManifestParser.ParseFile(
                    Path.Combine(staging, WidgetManifestParser.FileName));
                if (stagedManifest.Manifest is null)
                {
                    return new WidgetImportResult(
                        WidgetImportStatus.Invalid,
                        id,
                        name,
                        version,
                        previousVersion,
                        stagedManifest.Errors);
                }

                // Any exception except out-of-memory while reading the script files becomes an
                // Invalid result, and the hash from that read feeds the second revocation check.
                if (stagedManifest.Manifest.Script is not null)
                {
                    string scriptHash;
                    try
                    {
                        scriptHash = WidgetScriptFiles
                            .Read(staging, stagedManifest.Manifest.Script, manifestJson)
                            .Item2;
                    }
                    catch (Exception exception)
                    when (exception is not OutOfMemoryException)
                    {
                        return Invalid("Arquivos de script inválidos: " + exception.Message);
                    }

                    var revokedScript = revocations?.FindMatch(id, version, scriptHash, archiveHash);
                    if (revokedScript is not null)
                    {
                        return InvalidRevoked(id, name, version, revokedScript);
                    }
                }

                // CreateNew throws IOException if the archive already supplied a marker file; the
                // outer catch turns that into Invalid, so a package cannot set its own token.
                using (var marker = new StreamWriter(new FileStream(
                    Path.Combine(staging, ImportMarker), FileMode.CreateNew)))
                {
                    marker.Write(Guid.NewGuid().ToString("N"));
                }

                bool replaced = false;
                if (Directory.Exists(destination))
                {
                    var backup = Path.Combine(
                        rootDirectory, BackupPrefix + Guid.NewGuid().ToString("N"));
                    // The old folder is moved aside before the staged one moves in, and the catch
                    // restores it if the second move fails. The backup is then deleted
                    // best-effort, so a leftover ".replaced-" folder can remain.
                    Directory.Move(destination, backup);
                    try
                    {
                        Directory.Move(staging, destination);
                    }
                    catch
                    {
                        Directory.Move(backup, destination);
                        throw;
                    }

                    TryDelete(backup);
                    replaced = true;
                }
                else
                {
                    Directory.Move(staging, destination);
                }

                return new WidgetImportResult(
                    replaced
                        ? WidgetImportStatus.Replaced
                        : WidgetImportStatus.Installed,
                    id,
                    name,
                    version,
                    previousVersion,
                    []);
            }
            finally
            {
                // After a successful move the staging folder no longer exists, so this only cleans
                // up after an early return or an exception.
                TryDelete(staging);
            }
        }
        catch (InvalidDataException)
        {
            return Invalid("O arquivo não é um .zip válido.");
        }
        catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
        {
            return Invalid("Não foi possível instalar o widget: " + exception.Message);
        }
    }

    private static ImportPlan? Plan(ZipArchive archive, out string? error)
    {
        error = null;
        // Checked against the raw entry count, before directory entries and OS metadata files are
        // removed.
        if (archive.Entries.Count > MaxEntries)
        {
            error = $"O arquivo .zip tem mais de {MaxEntries} entradas.";
            return null;
        }

        var files = new List<(ZipArchiveEntry Entry, string[] Parts)>();
        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalized so Windows-style names split the same way as Unix ones.
            var fullName = entry.FullName.Replace('\\', '/');
            if (fullName.EndsWith('/'))
            {
                continue;
            }

            // Archives made on Unix keep the file mode in the high 16 bits of the external
            // attributes. 0xF000 masks the file type, and 0xA000 is a symbolic link.
            var unixMode = entry.ExternalAttributes >> 16;
            if ((unixMode & 0xF000) == 0xA000)
            {
                error = "Links simbólicos não são permitidos: " + entry.FullName;
                return null;
            }

            var parts = fullName.Split('/');
            // A leading slash would also leave an empty first segment; a path with 9 segments
            // fails the depth limit.
            if (fullName.StartsWith('/')
                || parts.Length > MaxDepth
                || parts.Any(IsInvalidSegment))
            {
                error = "Caminho inválido no arquivo: " + entry.FullName;
                return null;
            }

            files.Add((entry, parts));
        }

        // Metadata files are dropped after validation, so they still had to pass the path rules
        // but do not count as roots or duplicates.
        files.RemoveAll(static file =>
            file.Parts[0] == "__MACOSX"
            || file.Parts[^1] == ".DS_Store"
            || file.Parts[^1] == "Thumbs.db"
            || file.Parts[^1] == "desktop.ini");

        var direct = files.FirstOrDefault(file =>
            file.Parts.Length == 1
            && string.Equals(
                file.Parts[0], WidgetManifestParser.FileName, StringComparison.OrdinalIgnoreCase));
        int prefix;
        ZipArchiveEntry manifest;
        if (direct.Entry is not null)
        {
            prefix = 0;
            manifest = direct.Entry;
        }
        else
        {
            // Without a top-level manifest, every file must share one top folder (compared
            // case-insensitively), none may sit at the top level, and widget.json must sit
            // directly in that folder. "clock/widget.json" plus "clock/app.js" gives prefix 1;
            // adding "b/x.js" makes two roots and is rejected. An archive left with no files also
            // fails here.
            var roots = files
                .Select(static file => file.Parts[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var nested = files.FirstOrDefault(file =>
                file.Parts.Length == 2
                && string.Equals(
                    file.Parts[1],
                    WidgetManifestParser.FileName,
                    StringComparison.OrdinalIgnoreCase));
            if (roots.Count != 1 || files.Any(file => file.Parts.Length == 1) || nested.Entry is null)
            {
                error = "O .zip precisa ter widget.json na raiz ou dentro de uma única pasta.";
                return null;
            }

            prefix = 1;
            manifest = nested.Entry;
        }

        // Duplicates are found case-insensitively after the prefix is stripped, so "App.js" and
        // "app.js" are rejected rather than overwriting each other when written.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<(ZipArchiveEntry Entry, string RelativePath)>();
        foreach (var (entry, parts) in files)
        {
            var relative = string.Join(Path.DirectorySeparatorChar, parts.Skip(prefix));
            if (!seen.Add(relative))
            {
                error = "Arquivo duplicado no .zip: " + relative;
                return null;
            }

            output.Add((entry, relative));
        }

        return new ImportPlan(manifest, output);
    }

    /// <summary>
    /// Rejects empty segments (from "//" or a leading slash), "." and "..", characters Windows
    /// forbids in names, control characters, and a trailing space or dot.
    /// </summary>
    private static bool IsInvalidSegment(string segment) =>
        segment.Length == 0
        || segment == "."
        || segment == ".."
        || segment.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0
        || segment.Any(char.IsControl)
        || segment.EndsWith(' ')
        || segment.EndsWith('.');

    /// <summary>
    /// The header length is checked first, then the loop counts the bytes the stream actually
    /// produces. An entry of exactly maxBytes is accepted; the first read that would pass the limit
    /// fails.
    /// </summary>
    private static byte[]? ReadEntry(ZipArchiveEntry entry, int maxBytes, out string? error)
    {
        error = null;
        if (entry.Length > maxBytes)
        {
            error = "Arquivo grande demais no pacote: " + entry.FullName;
            return null;
        }

        using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + read > maxBytes)
            {
                error = "Arquivo grande demais no pacote: " + entry.FullName;
                return null;
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Returns null when the manifest does not parse or cannot be read; other exceptions propagate.
    /// </summary>
    private static string? TryReadVersion(string directory)
    {
        try
        {
            return WidgetManifestParser
                .ParseFile(Path.Combine(directory, WidgetManifestParser.FileName))
                .Manifest?.Manifest.Version;
        }
        catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort: I/O and access errors are swallowed, leaving the folder in place.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Carries no id, name or version, even where Run already knew them.
    /// </summary>
    private static WidgetImportResult Invalid(string error) =>
        new(WidgetImportStatus.Invalid, null, null, null, null, [error]);

    /// <summary>
    /// Includes the revocation reason when one is given; otherwise a generic security message is
    /// used. No previous version is reported.
    /// </summary>
    private static WidgetImportResult InvalidRevoked(
        string id, string name, string version, WidgetRevocationEntry revoked)
    {
        var message = string.IsNullOrWhiteSpace(revoked.Reason)
            ? "Este widget (" + id + ") foi desativado remotamente por motivos de segurança e não pode ser instalado."
            : "Este widget (" + id + ") foi desativado remotamente e não pode ser instalado: " + revoked.Reason;
        return new WidgetImportResult(
            WidgetImportStatus.Invalid, id, name, version, null, [message]);
    }
}
