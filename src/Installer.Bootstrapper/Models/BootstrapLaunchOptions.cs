/*
 * Holds init-only launch settings, where unset values fall back to defaults computed when the
 * object is created.
 */
namespace Installer.Bootstrapper.Models;

public sealed class BootstrapLaunchOptions
{
    public bool DryRun { get; init; }

    public bool ConsoleDryRun { get; init; }

    public string BaseDirectory { get; init; } = AppContext.BaseDirectory;

    /// <summary>
    /// Empty when the runtime cannot report the current process path.
    /// </summary>
    public string BootstrapExecutablePath { get; init; } = Environment.ProcessPath ?? string.Empty;

    public string PackagePath { get; init; } = string.Empty;

    public string ExtractRoot { get; init; } = string.Empty;

    public string Language { get; init; } = "en";
}
