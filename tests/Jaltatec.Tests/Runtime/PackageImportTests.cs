using Jaltatec.Widgets.Runtime;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class PackageImportTests
{
    [Fact]
    public void ImportedZipIsLoadedByTheCatalogAndAReplacementIsReportedAsUpdated()
    {
        using var temp = new TempFolder();
        var root = temp.File("widgets");
        // The manifest sits one folder deep inside this archive, and import still has to find it.
        var first = temp.Zip("v1.zip", ("clock/widget.json", Manifests.Declarative(version: "1.0.0")));

        var imported = WidgetPackageImporter.Import(first, root, replaceExisting: false);
        Assert.Equal(WidgetImportStatus.Installed, imported.Status);

        // The catalog is opened after the import, so its first Rescan reports the package as
        // Added.
        using var catalog = new WidgetPackageCatalog(root);
        var added = Assert.Single(catalog.Rescan());
        Assert.Equal(WidgetPackageChangeKind.Added, added.Kind);
        Assert.True(added.Package.IsValid);
        Assert.Equal("com.example.clock", catalog.Find("com.example.clock")!.Manifest!.Id);

        // Same id at the archive root with a higher version, so it collides with the installed
        // copy.
        var second = temp.Zip("v2.zip", ("widget.json", Manifests.Declarative(version: "2.0.0")));
        // Without replaceExisting a same-id import is refused and version 1.0.0 stays in place.
        Assert.Equal(WidgetImportStatus.AlreadyInstalled, WidgetPackageImporter.Import(second, root, replaceExisting: false).Status);
        var replaced = WidgetPackageImporter.Import(second, root, replaceExisting: true);
        Assert.Equal(WidgetImportStatus.Replaced, replaced.Status);
        // InstalledVersion is the version that was replaced, not the new one.
        Assert.Equal("1.0.0", replaced.InstalledVersion);

        // Rescan reports only what changed since the previous scan: one Updated entry.
        var updated = Assert.Single(catalog.Rescan());
        Assert.Equal(WidgetPackageChangeKind.Updated, updated.Kind);
        Assert.Equal("2.0.0", updated.Package.Manifest!.Manifest.Version);
    }

    [Fact]
    public void ScriptPackageCarriesItsVerifiedFilesAndGeneration()
    {
        using var temp = new TempFolder();
        var root = temp.File("widgets");
        var zip = temp.Zip("script.zip", ("widget.json", Manifests.Script()), ("main.js", Manifests.ScriptMain));

        Assert.Equal(WidgetImportStatus.Installed, WidgetPackageImporter.Import(zip, root, false).Status);
        using var catalog = new WidgetPackageCatalog(root);
        var package = Assert.Single(catalog.Rescan()).Package;

        Assert.True(package.IsValid);
        // The entry script's text is carried as it was in the archive.
        Assert.Equal(Manifests.ScriptMain, package.ScriptFiles!["main.js"]);
        Assert.NotNull(package.Manifest!.Manifest.GenerationHash);
        // The interval of 30 comes from the fixture's "intervalSeconds".
        Assert.Equal(new WidgetScriptDefinition("main.js", 30), package.Manifest.Script);
        var secret = Assert.Single(package.Manifest.Secrets);
        Assert.Equal("token", secret.Key);
        Assert.Equal(["api.example.com"], secret.Hosts);
    }

    [Fact]
    public void BrokenPackagesAreRejectedOrReportedInvalid()
    {
        using var temp = new TempFolder();
        var root = temp.File("widgets");
        // Truncated JSON, so the manifest cannot be parsed at all.
        var broken = temp.Zip("broken.zip", ("widget.json", "{ \"manifestVersion\": 1 "));
        var result = WidgetPackageImporter.Import(broken, root, false);
        Assert.Equal(WidgetImportStatus.Invalid, result.Status);
        Assert.NotEmpty(result.Errors);

        // The manifest names main.js but the archive only has other.js. The assertion below shows
        // nothing is left on disk for the id.
        var script = temp.Zip("noentry.zip", ("widget.json", Manifests.Script()), ("other.js", "export default {};"));
        Assert.Equal(WidgetImportStatus.Invalid, WidgetPackageImporter.Import(script, root, false).Status);
        Assert.False(Directory.Exists(Path.Combine(root, "com.example.counter")));

        // A folder copied in by hand with a bad manifest is listed with its errors.
        var folder = Directory.CreateDirectory(Path.Combine(root, "com.example.bad")).FullName;
        File.WriteAllText(Path.Combine(folder, "widget.json"), Manifests.Declarative(id: "com.example.other"));
        using var catalog = new WidgetPackageCatalog(root);
        var change = Assert.Single(catalog.Rescan());
        Assert.Equal(WidgetPackageChangeKind.Invalid, change.Kind);
        Assert.Contains(change.Package.Errors, error => error.Contains("com.example.bad"));
    }

    [Fact]
    public void RevokedPackageIsNotInstalled()
    {
        using var temp = new TempFolder();
        var root = temp.File("widgets");
        var zip = temp.Zip("clock.zip", ("widget.json", Manifests.Declarative()));
        // A revocation by id refuses the import. The single error carries the reason, and no
        // folder is created.
        var revocations = new WidgetRevocationList([new WidgetRevocationEntry("com.example.clock", Reason: "malware")]);

        var result = WidgetPackageImporter.Import(zip, root, false, revocations);

        Assert.Equal(WidgetImportStatus.Invalid, result.Status);
        Assert.Contains("malware", Assert.Single(result.Errors));
        Assert.False(Directory.Exists(Path.Combine(root, "com.example.clock")));
    }
}
