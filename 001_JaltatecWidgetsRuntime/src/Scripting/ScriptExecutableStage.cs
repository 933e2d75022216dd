using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// Copies the worker and the files it loads into a folder of its own and lets the AppContainer
/// read and execute that folder, so the isolated worker never needs access to the App's folder.
/// </summary>
internal static class ScriptExecutableStage
{
    private const string CompleteMarker = ".staged";

    public static string StageRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", "WidgetHost");

    /// <summary>
    /// Returns the staged copy of <paramref name="executable"/>. Each distinct set of worker files
    /// gets its own folder, named by their hash, so an update never runs half-copied files.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string Prepare(string executable, nint appContainerSid)
    {
        var source = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        var files = HostFiles(source, Path.GetFileName(executable));
        var target = Path.Combine(StageRoot, Fingerprint(source, files));
        if (!File.Exists(Path.Combine(target, CompleteMarker)))
        {
            Directory.CreateDirectory(StageRoot);
            // Copied next to the final folder and moved in one step, so a crash mid-copy leaves
            // no folder that looks complete.
            var staging = target + ".tmp-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            try
            {
                foreach (var file in files)
                {
                    File.Copy(Path.Combine(source, file), Path.Combine(staging, file), overwrite: true);
                }
                File.WriteAllText(Path.Combine(staging, CompleteMarker), string.Empty);
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, recursive: true);
                }
                Directory.Move(staging, target);
            }
            finally
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
        }
        Grant(target, appContainerSid);
        return Path.Combine(target, Path.GetFileName(executable));
    }

    /// <summary>
    /// The apphost, its assembly, runtime config and deps file, plus every runtime assembly the deps
    /// file names that sits beside it.
    /// </summary>
    private static List<string> HostFiles(string source, string executable)
    {
        var name = Path.GetFileNameWithoutExtension(executable);
        var files = new List<string> { executable, name + ".dll", name + ".runtimeconfig.json", name + ".deps.json" };
        using var deps = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(source, name + ".deps.json")));
        if (deps.RootElement.TryGetProperty("targets", out var targets) && targets.ValueKind == JsonValueKind.Object)
        {
            foreach (var target in targets.EnumerateObject())
            {
                foreach (var library in target.Value.EnumerateObject())
                {
                    if (!library.Value.TryGetProperty("runtime", out var runtime) || runtime.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    foreach (var assembly in runtime.EnumerateObject())
                    {
                        var file = Path.GetFileName(assembly.Name);
                        if (!files.Contains(file, StringComparer.OrdinalIgnoreCase) && File.Exists(Path.Combine(source, file)))
                        {
                            files.Add(file);
                        }
                    }
                }
            }
        }
        return files;
    }

    private static string Fingerprint(string source, IEnumerable<string> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(Path.Combine(source, file));
            hash.AppendData(Encoding.UTF8.GetBytes($"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}\n"));
        }
        return Convert.ToHexString(hash.GetHashAndReset())[..16];
    }

    [SupportedOSPlatform("windows")]
    private static void Grant(string directory, nint appContainerSid)
    {
        var info = new DirectoryInfo(directory);
        var security = info.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(appContainerSid),
            FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        info.SetAccessControl(security);
    }
}
