/*
 * Gives each test a Root folder under the temp path, named with a fresh GUID. xUnit makes one
 * instance per test, so tests never share files. Helpers build package folders, write package
 * files and copy Setup.exe there. RunSetup runs a Setup.exe under mono and returns its exit code
 * and both outputs. Dispose deletes Root recursively.
 */
using System.Diagnostics;
using System.Text;

namespace Installer.Bootstrapper.Tests;

// A temporary folder for one test: package contents, copies of Setup.exe and the extract root.
public abstract class SetupTestFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), $"setup-tests-{Guid.NewGuid():N}");

    /// <summary>
    /// Setup.exe and Installer.App.exe are taken from the test's output directory.
    /// </summary>
    protected static readonly string BuiltSetup = Path.Combine(AppContext.BaseDirectory, "Setup.exe");

    protected string ExtractRoot => Path.Combine(Root, "cache");

    protected string CreatePackageFolder(string? language = "en", string productName = "Sample Product")
    {
        // A fresh GUID per folder lets one test build several packages, as the cache test does.
        var folder = Path.Combine(Root, $"content-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(folder, "app"));
        Directory.CreateDirectory(Path.Combine(folder, "bundle"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Installer.App.exe"), Path.Combine(folder, "app", "Installer.App.exe"));
        // With null, the manifest has no ui object. With "en" it reads { "productName": "Sample
        // Product", "ui": { "defaultLanguage": "en" } }.
        var ui = language == null ? string.Empty : $", \"ui\": {{ \"defaultLanguage\": \"{language}\" }}";
        File.WriteAllText(Path.Combine(folder, "bundle", "manifest.json"), $"{{ \"productName\": \"{productName}\"{ui} }}");
        return folder;
    }

    protected string WritePackage(string name, byte[] bytes)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // Setup.exe with its dependencies in a folder of its own, so that files beside it stay the test's own.
    protected string CopySetup()
    {
        var folder = Path.Combine(Root, $"setup-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Append(BuiltSetup))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return Path.Combine(folder, "Setup.exe");
    }

    protected (int ExitCode, string Output, string Error) RunSetup(string setupPath, params string[] args)
    {
        // Setup's path goes first, and each argument is wrapped in double quotes so paths with
        // spaces stay whole.
        var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { setupPath }.Concat(args).Select(arg => $"\"{arg}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // The child's locale is set to UTF-8 to match the UTF-8 decoding above, which the Russian
        // output checks rely on.
        startInfo.EnvironmentVariables["LANG"] = "C.UTF-8";

        using var process = Process.Start(startInfo)!;
        // Both pipes are read before waiting, so a child that fills one pipe cannot block while
        // the other is unread.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            // An error shown in a message box waits for a click that never comes.
            process.Kill();
            // After Kill, waiting again lets ExitCode be read below.
            process.WaitForExit();
        }

        // Result blocks until each reader has reached the end of its stream.
        return (process.ExitCode, output.Result, error.Result);
    }

    public void Dispose()
    {
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
