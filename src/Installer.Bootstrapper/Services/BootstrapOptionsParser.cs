/*
 * Turns command-line arguments into BootstrapLaunchOptions. Each "--name value" pair goes into a
 * case-insensitive map, and each option is then read from that map, with a default used when it is
 * missing or blank. Given paths are made absolute. The defaults are the running process path,
 * setup-package.thpkg beside the application, and a cache folder under LocalApplicationData.
 */
using Installer.Bootstrapper.Models;

namespace Installer.Bootstrapper.Services;

public sealed class BootstrapOptionsParser
{
    public BootstrapLaunchOptions Parse(string[] args)
    {
        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var current = args[i];
            // Tokens without the "--" prefix are skipped unless they were taken as the value of
            // the preceding option.
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var key = current[2..];
            // An option at the end or followed by another "--" token gets "true". For example,
            // ["--dry-run", "--lang", "ru"] gives dry-run=true and lang=ru. A repeated key keeps
            // its last value.
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "true";
            arguments[key] = value;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // DryRun and ConsoleDryRun are set only when their value is literally "true" in any
        // casing, so "--dry-run false" and "--dry-run 1" both leave DryRun off.
        return new BootstrapLaunchOptions
        {
            BootstrapExecutablePath = arguments.TryGetValue("bootstrap-exe", out var bootstrapExe) && !string.IsNullOrWhiteSpace(bootstrapExe)
                ? Path.GetFullPath(bootstrapExe)
                : (Environment.ProcessPath ?? string.Empty),
            PackagePath = arguments.TryGetValue("package", out var packagePath) && !string.IsNullOrWhiteSpace(packagePath)
                ? Path.GetFullPath(packagePath)
                : Path.Combine(AppContext.BaseDirectory, "setup-package.thpkg"),
            ExtractRoot = arguments.TryGetValue("extract-root", out var extractRoot) && !string.IsNullOrWhiteSpace(extractRoot)
                ? Path.GetFullPath(extractRoot)
                : Path.Combine(localAppData, "TryInstaller", "BootstrapCache"),
            Language = arguments.TryGetValue("lang", out var lang) && !string.IsNullOrWhiteSpace(lang)
                ? lang
                : string.Empty,
            DryRun = arguments.TryGetValue("dry-run", out var dryRun) && dryRun.Equals("true", StringComparison.OrdinalIgnoreCase),
            ConsoleDryRun = arguments.TryGetValue("console-dry-run", out var consoleDryRun) && consoleDryRun.Equals("true", StringComparison.OrdinalIgnoreCase)
        };
    }
}
