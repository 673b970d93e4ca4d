using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Installer.Bootstrapper;
using Installer.Bootstrapper.Models;
using Installer.Bootstrapper.Services;

internal class Program
{
    private static int Main(string[] args)
    {
        var localizationService = new BootstrapLocalizationService();
        var optionsParser = new BootstrapOptionsParser();

        try
        {
            var options = optionsParser.Parse(args);
            localizationService.SetLanguage(options.Language);

            var extractor = new SetupPackageExtractor(localizationService);
            BootstrapExtractionResult? extraction = null;

            // Dry runs extract with no window and no progress reporter.
            if (options.DryRun || options.ConsoleDryRun)
            {
                extraction = extractor.Extract(options, null);
            }
            else
            {
                var preparationForm = new BootstrapPreparationForm(localizationService);
                Exception? failure = null;

                // Work starts from Shown so the window is painted first. Extraction runs on the
                // thread pool, and Progress<T> is created here on the UI thread, so updates are
                // posted back to it.
                preparationForm.Shown += async (_, _) =>
                {
                    try
                    {
                        var progress = new Progress<BootstrapProgressUpdate>(update =>
                        {
                            preparationForm.UpdateProgress(update);
                        });

                        extraction = await Task.Run(() => extractor.Extract(options, progress));
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    finally
                    {
                        // BeginInvoke runs Close after this handler returns, which ends
                        // Application.Run on success and failure alike.
                        preparationForm.BeginInvoke(new MethodInvoker(preparationForm.Close));
                    }
                };

                Application.Run(preparationForm);

                // The exception is rethrown outside the message loop so the outer catch reports
                // it.
                if (failure != null)
                {
                    throw failure;
                }

                // Covers the loop ending with neither a result nor an exception.
                if (extraction == null)
                {
                    throw new InvalidOperationException(localizationService.Get("Error.PackageMissing"));
                }
            }

            // The manifest language overrides --lang for all later messages. SetLanguage turns an
            // unknown code into the UI-culture default.
            if (!string.IsNullOrWhiteSpace(extraction.ManifestLanguage))
            {
                localizationService.SetLanguage(extraction.ManifestLanguage);
            }

            if (options.DryRun || options.ConsoleDryRun)
            {
                var sourceLabel = extraction.PackageSource.Equals("embedded", StringComparison.OrdinalIgnoreCase)
                    ? localizationService.Get("Source.Embedded")
                    : localizationService.Get("Source.External");

                var dryRunMessage =
                    $"{localizationService.Get("DryRun.Success")}{Environment.NewLine}{Environment.NewLine}" +
                    $"{localizationService.Format("DryRun.Package", extraction.PackagePath)}{Environment.NewLine}" +
                    $"{localizationService.Format("DryRun.Source", sourceLabel)}{Environment.NewLine}" +
                    $"{localizationService.Format("DryRun.ExtractedTo", extraction.ExtractDirectory)}{Environment.NewLine}" +
                    $"{localizationService.Format("DryRun.App", extraction.AppExecutablePath)}{Environment.NewLine}" +
                    $"{localizationService.Format("DryRun.Manifest", extraction.ManifestPath)}";

                if (options.ConsoleDryRun)
                {
                    Console.WriteLine(dryRunMessage);
                    return 0;
                }

                MessageBox.Show(
                    dryRunMessage,
                    localizationService.Get("Title.Setup"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return 0;
            }

            var launchService = new InstallerLaunchService(localizationService);
            // The bootstrapper exits with the installer UI's exit code.
            return launchService.Launch(extraction);
        }
        catch (Exception exception)
        {
            // Raw args are checked because parsing itself may have thrown. This keeps console
            // dry-run errors on stderr instead of a dialog.
            if (args.Contains("--console-dry-run", StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }

            MessageBox.Show(
                exception.Message,
                localizationService.Get("Title.Setup"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return 1;
        }
    }
}
