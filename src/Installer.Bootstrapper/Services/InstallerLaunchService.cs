/*
 * Starts the extracted installer UI with a --manifest argument naming the extracted manifest,
 * waits for it to exit and returns its exit code. When Process.Start returns null, that becomes an
 * InvalidOperationException with the localized launch-failed message.
 */
using System.Diagnostics;
using Installer.Bootstrapper.Models;

namespace Installer.Bootstrapper.Services;

public sealed class InstallerLaunchService(BootstrapLocalizationService localizer)
{
    private readonly BootstrapLocalizationService _localizer = localizer;

    public int Launch(BootstrapExtractionResult extractionResult)
    {
        // The working directory is the executable's folder, or the extract directory when
        // GetDirectoryName returns null.
        var startInfo = new ProcessStartInfo
        {
            FileName = extractionResult.AppExecutablePath,
            Arguments = $"--manifest \"{extractionResult.ManifestPath}\"",
            WorkingDirectory = Path.GetDirectoryName(extractionResult.AppExecutablePath) ?? extractionResult.ExtractDirectory,
            UseShellExecute = true
        };

        var process = Process.Start(startInfo);

        if (process == null)
        {
            throw new InvalidOperationException(_localizer.Get("Error.LaunchFailed"));
        }

        process.WaitForExit();
        return process.ExitCode;
    }
}
