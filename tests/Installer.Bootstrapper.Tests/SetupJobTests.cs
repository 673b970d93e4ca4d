/*
 * Tests setup packages end to end. Some run the built Setup.exe under mono through RunSetup and
 * check its exit code, stdout and stderr. Others call SetupPackageExtractor in-process through
 * Extract, so failures arrive as typed exceptions and cache results can be inspected. All packages
 * are built by SetupPackageBuilder from folders that CreatePackageFolder makes under the test's
 * own Root.
 */
using System.IO.Compression;
using Installer.Bootstrapper.Models;
using Installer.Bootstrapper.Services;
using PackageBuilder;
using Xunit;

namespace Installer.Bootstrapper.Tests;

public sealed class SetupJobTests : SetupTestFolder
{
    [Fact]
    public void EmbeddedPackageLaunchesTheInstallerUiWithItsManifest()
    {
        var setup = CopySetup();
        // The copied Setup.exe is overwritten with BuiltSetup's bytes plus a package keyed to
        // those bytes. Its dependencies stay beside it.
        SetupPackageBuilder.WriteEmbedded(CreatePackageFolder(), BuiltSetup, setup);

        // Without --console-dry-run, Setup starts the packaged Installer.App, whose printed line
        // shows which manifest it was given.
        var (exitCode, output, error) = RunSetup(setup, "--extract-root", ExtractRoot);

        // stderr is the failure message, so a failing run shows why it failed.
        Assert.True(exitCode == 0, error);
        var extractDirectory = Assert.Single(Directory.GetDirectories(ExtractRoot));
        Assert.Equal($"Installer.App: manifest {Path.Combine(extractDirectory, "bundle", "manifest.json")}, product Sample Product", output.Trim());
    }

    [Fact]
    public void ExternalEncryptedPackageMustBeKeyedToSetupOrTheNamedBootstrapExe()
    {
        var folder = CreatePackageFolder();
        var keyedToSetup = WritePackage("setup.thpkg", SetupPackageBuilder.CreateEncrypted(folder, File.ReadAllBytes(BuiltSetup)));
        var otherHost = WritePackage("other.exe", [1, 2, 3]);
        var keyedToOther = WritePackage("other.thpkg", SetupPackageBuilder.CreateEncrypted(folder, [1, 2, 3]));

        // By default the key comes from Setup.exe's own bytes. A package keyed to other bytes
        // fails the MAC check with exit 1. Naming a file whose bytes are 1, 2, 3 through
        // --bootstrap-exe makes the same package pass.
        var own = RunSetup(BuiltSetup, "--console-dry-run", "--package", keyedToSetup, "--extract-root", ExtractRoot);
        Assert.Equal(0, own.ExitCode);
        Assert.Contains("Source: External package", own.Output);

        var refused = RunSetup(BuiltSetup, "--console-dry-run", "--package", keyedToOther, "--extract-root", ExtractRoot);
        Assert.Equal(1, refused.ExitCode);
        Assert.Equal("Package MAC mismatch.", refused.Error.Trim());

        var named = RunSetup(BuiltSetup, "--console-dry-run", "--package", keyedToOther, "--bootstrap-exe", otherHost, "--extract-root", ExtractRoot);
        Assert.Equal(0, named.ExitCode);
    }

    [Fact]
    public void PackageBesideSetupIsTakenWithoutPackageOption()
    {
        var setup = CopySetup();
        var beside = Path.Combine(Path.GetDirectoryName(setup)!, "setup-package.thpkg");
        // The package is keyed to the copy's bytes and named setup-package.thpkg beside it. The
        // summary's Package line shows it was found without --package.
        File.WriteAllBytes(beside, SetupPackageBuilder.CreateEncrypted(CreatePackageFolder(), File.ReadAllBytes(setup)));

        var (exitCode, output, _) = RunSetup(setup, "--console-dry-run", "--extract-root", ExtractRoot);

        Assert.Equal(0, exitCode);
        Assert.Contains($"Package: {beside}", output);
    }

    [Fact]
    public void ConsoleDryRunPrintsTheSummaryWithoutStartingTheApp()
    {
        var package = WritePackage("setup.zip", SetupPackageBuilder.CreateZip(CreatePackageFolder()));

        var (exitCode, output, _) = RunSetup(BuiltSetup, "--console-dry-run", "--package", package, "--extract-root", ExtractRoot);

        Assert.Equal(0, exitCode);
        var extractDirectory = Assert.Single(Directory.GetDirectories(ExtractRoot));
        var expected = new[]
        {
            "Dry run succeeded.",
            string.Empty,
            $"Package: {package}",
            "Source: External package",
            $"Extracted to: {extractDirectory}",
            $"App: {Path.Combine(extractDirectory, "app", "Installer.App.exe")}",
            $"Manifest: {Path.Combine(extractDirectory, "bundle", "manifest.json")}"
        };
        // The whole stdout is compared line by line, including the blank second line, so extra or
        // reordered lines fail.
        Assert.Equal(expected, output.Trim().Split([Environment.NewLine], StringSplitOptions.None));
    }

    [Fact]
    public void CacheIsReusedForTheSamePackageAndStaleFoldersAreRemoved()
    {
        var stale = Directory.CreateDirectory(Path.Combine(ExtractRoot, "stale")).FullName;
        // The folder is marked as last written eight days ago. The assertion at the end shows that
        // extraction removes it.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-8));
        var package = WritePackage("setup.zip", SetupPackageBuilder.CreateZip(CreatePackageFolder()));
        // A different product name changes the manifest bytes, and so the package bytes.
        var changed = WritePackage("changed.zip", SetupPackageBuilder.CreateZip(CreatePackageFolder(productName: "Changed")));

        var first = Extract(package);
        var second = Extract(package);
        var other = Extract(changed);

        // The first extraction is fresh. Repeating the same package reuses its directory, while
        // the changed package gets a directory of its own.
        Assert.False(first.ReusedCache);
        Assert.True(second.ReusedCache);
        Assert.Equal(first.ExtractDirectory, second.ExtractDirectory);
        Assert.NotEqual(first.ExtractDirectory, other.ExtractDirectory);
        Assert.False(Directory.Exists(stale));
    }

    [Fact]
    public void BadPackagesAreRefusedWithTheirOwnMessageAndLeaveNoFolder()
    {
        var folder = CreatePackageFolder();
        var host = WritePackage("host.exe", [7, 7, 7]);
        // The host bytes 7, 7, 7 are passed through --bootstrap-exe below, so the key matches and
        // only the flipped first payload byte can break the MAC.
        var encrypted = SetupPackageBuilder.CreateEncrypted(folder, [7, 7, 7]);
        encrypted[0] ^= 0xFF;
        var flipped = WritePackage("flipped.thpkg", encrypted);
        var tampered = WritePackage("tampered.zip", SetupPackageBuilder.CreateZip(folder));
        var withoutIntegrity = WritePackage("without-integrity.zip", SetupPackageBuilder.CreateZip(folder));
        // The rewritten manifest entry no longer matches the hash recorded for it in
        // package-integrity.json.
        using (var archive = ZipFile.Open(tampered, ZipArchiveMode.Update))
        {
            using var writer = new StreamWriter(archive.GetEntry("bundle/manifest.json")!.Open());
            writer.Write("{ \"productName\": \"Tampered\" }   ");
        }

        using (var archive = ZipFile.Open(withoutIntegrity, ZipArchiveMode.Update))
        {
            // Without the integrity file, extraction fails with FileNotFoundException instead of
            // an integrity error.
            archive.GetEntry("package-integrity.json")!.Delete();
        }

        Assert.Equal("Package MAC mismatch.", Assert.Throws<InvalidDataException>(() => Extract(flipped, "--bootstrap-exe", host)).Message);
        Assert.Equal("Extracted setup package failed integrity verification.", Assert.Throws<InvalidDataException>(() => Extract(tampered)).Message);
        Assert.Equal("Package integrity manifest was not found in extracted setup files.", Assert.Throws<FileNotFoundException>(() => Extract(withoutIntegrity)).Message);
        // None of the three refused packages left an extract directory behind.
        Assert.Empty(Directory.GetDirectories(ExtractRoot));

        // This goes through the process, where the failure becomes exit code 1 and one stderr
        // line. --lang en fixes the message's language.
        var missing = RunSetup(BuiltSetup, "--console-dry-run", "--lang", "en", "--package", Path.Combine(Root, "missing.zip"), "--extract-root", ExtractRoot);
        Assert.Equal(1, missing.ExitCode);
        Assert.Equal("Setup package file was not found.", missing.Error.Trim());
    }

    [Fact]
    public void LanguageOptionIsOverriddenByTheManifestDefaultLanguage()
    {
        // With language null, the manifest has no ui block, so --lang ru stands. The en package's
        // defaultLanguage wins over --lang ru.
        var russian = WritePackage("ru.zip", SetupPackageBuilder.CreateZip(CreatePackageFolder(language: null)));
        var english = WritePackage("en.zip", SetupPackageBuilder.CreateZip(CreatePackageFolder(language: "en")));

        var ruOutput = RunSetup(BuiltSetup, "--console-dry-run", "--lang", "ru", "--package", russian, "--extract-root", ExtractRoot).Output;
        var enOutput = RunSetup(BuiltSetup, "--console-dry-run", "--lang", "ru", "--package", english, "--extract-root", ExtractRoot).Output;

        Assert.StartsWith("Пробный запуск прошёл успешно.", ruOutput);
        Assert.Contains("Источник: Внешний пакет", ruOutput);
        Assert.StartsWith("Dry run succeeded.", enOutput);
    }

    /// <summary>
    /// Any extra arguments follow --package and --extract-root, as in Extract(flipped,
    /// "--bootstrap-exe", host).
    /// </summary>
    private BootstrapExtractionResult Extract(string package, params string[] args)
    {
        var options = new BootstrapOptionsParser().Parse(["--package", package, "--extract-root", ExtractRoot, .. args]);
        return new SetupPackageExtractor(new BootstrapLocalizationService()).Extract(options);
    }
}
