/*
 * Loads a widget's JavaScript package from a directory and returns its sources with a content
 * hash. Files are found by a recursive walk that refuses reparse points. Each file is read against
 * a shared byte budget and, on Windows, checked by its resolved handle path. The manifest bytes,
 * then each relative path and its content, are fed in ordinal order into one length-prefixed
 * SHA-256. Each module is then parsed with Acornima: the entry must export default, and static
 * imports may only reach files inside the package. DeveloperScopeHash separately hashes the
 * permissions and secrets.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Acornima;
using Acornima.Ast;

namespace Jaltatec.Widgets.Runtime;

internal static class WidgetScriptFiles
{
    /// <summary>
    /// throwOnInvalidBytes is true, so invalid UTF-8 in a script throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A total budget shared by all files in the package, not a per-file limit.
    /// </summary>
    private const int MaxBytes = 256 * 1024;
    /// <summary>
    /// Also caps folder depth in EnumerateScripts.
    /// </summary>
    private const int MaxFiles = 32;

    public static string DeveloperScopeHash(DeclarativeWidgetManifest manifest)
    {
        // Hashes only the permissions and secrets, so any change in their serialized form changes
        // the hash.
        var scope = new { manifest.Manifest.Permissions, manifest.Secrets };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(scope, Abstractions.WidgetJson.Options)));
    }

    /// <summary>
    /// Rejects reparse points before the read and verifies the resolved descriptor remains under the
    /// original path. The post-check closes a symlink/junction race without following links.
    /// </summary>
    public static byte[] ReadVerified(string path, int maxBytes)
    {
        RejectReparse(path);
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            FileOptions.None);
        if (OperatingSystem.IsWindows())
        {
            var buffer = new StringBuilder(32768);
            // On Windows the handle's final path carries a \\?\ prefix; C:\w\a.js must come back
            // as \\?\C:\w\a.js and \\srv\s\a.js as \\?\UNC\srv\s\a.js, otherwise the read is
            // refused.
            var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
            var full = Path.GetFullPath(path);
            var expected = full.StartsWith("\\\\") ? "\\\\?\\UNC\\" + full[2..] : "\\\\?\\" + full;
            if (length == 0 || !string.Equals(buffer.ToString(), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Não foi possível verificar o caminho do arquivo dentro do pacote.");
        }
        using var stream = new FileStream(handle, FileAccess.Read);
        // maxBytes is the remaining package budget passed in by Read.
        if (stream.Length > maxBytes) throw new IOException("O pacote excede o limite de tamanho.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // Any byte after the expected length means the file grew after its length was taken.
        if (stream.ReadByte() != -1) throw new IOException("O arquivo mudou durante a leitura.");
        return bytes;
    }

    public static (IReadOnlyDictionary<string, string> Files, string Hash) Read(string directory,
        WidgetScriptDefinition script, byte[] manifest)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var total = 0; using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendHash(hash, manifest);
        // Take stops the walk at 33 entries so the count check can fail early; the ordinal sort
        // makes the hash independent of the file system's listing order.
        foreach (var absolute in EnumerateScripts(directory, 0).Take(MaxFiles + 1).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(directory, absolute).Replace('\\', '/');
            if (!Abstractions.ScriptModulePath.IsValid(relative) || files.Count == MaxFiles)
                throw new IOException("Caminho de script inválido ou pacote com mais de 32 arquivos JavaScript.");
            // The budget shrinks with each file; after 200 KiB, the next file may be at most 56
            // KiB.
            var bytes = ReadVerified(absolute, MaxBytes - total); total += bytes.Length;
            // Length prefixes keep boundaries distinct, so path "ab" with content "c" hashes
            // differently from "a" with "bc".
            AppendHash(hash, Utf8.GetBytes(relative)); AppendHash(hash, bytes);
            // The BOM is stripped only after hashing, so the hash covers the raw bytes.
            files.Add(relative, Utf8.GetString(bytes).TrimStart('\uFEFF'));
        }
        if (!files.ContainsKey(script.Entry)) throw new IOException($"Entrada JavaScript ausente: {script.Entry}.");
        foreach (var (path, source) in files)
        {
            var parser = new Parser();
            var module = parser.ParseModule(source, path);
            // Either an export default declaration or a specifier exported as "default", such as
            // export { main as default }, satisfies the entry.
            if (path == script.Entry && !module.Body.Any(node => node is ExportDefaultDeclaration
                || node is ExportNamedDeclaration named && named.Specifiers.Any(specifier => specifier.Exported is Identifier
                    { Name: "default" })))
                throw new IOException("script.load-failed: o módulo de entrada deve exportar default.");
            ValidateImports(module, path, files);
        }
        return (new ReadOnlyDictionary<string, string>(files), Convert.ToHexString(hash.GetHashAndReset()));
    }

    private static IEnumerable<string> EnumerateScripts(string directory, int depth)
    {
        RejectReparse(directory);
        // Depth starts at 0 for the package root.
        if (depth > MaxFiles) throw new IOException("O pacote tem mais de 32 níveis de pastas.");
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            // Every entry is checked, including non-script files, which are then skipped.
            var attributes = RejectReparse(path);
            if ((attributes & FileAttributes.Directory) != 0)
                foreach (var child in EnumerateScripts(path, depth + 1)) yield return child;
            else if (Abstractions.ScriptModulePath.IsScript(path)) yield return path;
        }
    }

    private static void ValidateImports(Node module, string path, IReadOnlyDictionary<string, string> files)
    {
        // Walks every node, so an import() nested deep inside a function is still found.
        var stack = new Stack<Node>([module]);
        while (stack.TryPop(out var node))
        {
            if (node is ImportExpression)
                throw new IOException("script.load-failed: importação dinâmica não é permitida.");
            var source = node switch
            {
                ImportDeclaration i => i.Source.Value,
                ExportNamedDeclaration e => e.Source?.Value,
                ExportAllDeclaration a => a.Source.Value,
                _ => null
            };
            // Covers imports and re-exports; each specifier resolves against the importing file
            // and must name a file already read.
            if (source is not null && (!Abstractions.ScriptModulePath.TryResolve(path, source, out var next)
                || !files.ContainsKey(next)))
                throw new IOException($"script.load-failed: importação fora da geração verificada em {path}.");
            foreach (var child in node.ChildNodes) stack.Push(child);
        }
    }

    private static void AppendHash(IncrementalHash hash, byte[] bytes)
    {
        // Writes a 4-byte length in platform byte order before the data.
        hash.AppendData(BitConverter.GetBytes(bytes.Length)); hash.AppendData(bytes);
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file,
        StringBuilder path, int size, int flags);

    private static FileAttributes RejectReparse(string path)
    {
        // Returns the attributes so EnumerateScripts can tell folders from files without a second
        // lookup.
        var attributes = File.GetAttributes(path);
        return (attributes & FileAttributes.ReparsePoint) == 0
            ? attributes : throw new IOException("O pacote usa um ponto de nova análise (reparse point).");
    }
}
