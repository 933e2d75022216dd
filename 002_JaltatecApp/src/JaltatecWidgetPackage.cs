namespace Jaltatec_App;

/// <summary>
/// File extensions of widget packages the import picker offers: the packaged form and a plain ZIP
/// archive of the same content.
/// </summary>
internal static class JaltatecWidgetPackage
{
    public const string Extension = ".lwe";
    public const string ZipExtension = ".zip";
}
