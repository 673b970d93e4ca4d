/*
 * Holds the outcome of a bootstrap package extraction as init-only values fixed at creation.
 */
namespace Installer.Bootstrapper.Models;

public sealed class BootstrapExtractionResult
{
    public bool ReusedCache { get; init; }

    /// <summary>
    /// String members default to empty, so unset paths read as empty rather than null.
    /// </summary>
    public string PackagePath { get; init; } = string.Empty;

    public string PackageSource { get; init; } = string.Empty;

    public string ExtractDirectory { get; init; } = string.Empty;

    public string AppExecutablePath { get; init; } = string.Empty;

    public string ManifestPath { get; init; } = string.Empty;

    public string ManifestLanguage { get; init; } = string.Empty;
}
