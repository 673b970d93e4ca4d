/*
 * Checks that BootstrapOptionsParser takes a flag's value only from a following word that is not
 * itself a flag, and resolves relative path options against the current directory.
 */
using Installer.Bootstrapper.Services;
using Xunit;

namespace Installer.Bootstrapper.Tests;

public sealed class BootstrapOptionsParserTests
{
    [Fact]
    public void FlagTakesTheNextWordOnlyWhenItIsNotAnotherFlag()
    {
        // --dry-run is followed by --lang, so it stays a bare switch, while --lang takes ru.
        var options = new BootstrapOptionsParser().Parse(["--dry-run", "--lang", "ru", "--console-dry-run"]);

        Assert.True(options.DryRun);
        Assert.True(options.ConsoleDryRun);
        Assert.Equal("ru", options.Language);
    }

    [Fact]
    public void PathsAreMadeAbsolute()
    {
        var options = new BootstrapOptionsParser().Parse(["--package", "setup.zip", "--extract-root", "cache", "--bootstrap-exe", "host.exe"]);

        Assert.Equal(Path.GetFullPath("setup.zip"), options.PackagePath);
        Assert.Equal(Path.GetFullPath("cache"), options.ExtractRoot);
        Assert.Equal(Path.GetFullPath("host.exe"), options.BootstrapExecutablePath);
    }
}
