/*
 * Carries one progress report as a step label and detail text.
 */
namespace Installer.Bootstrapper.Models;

public sealed class BootstrapProgressUpdate
{
    public string Step { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}
