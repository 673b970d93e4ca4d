/*
 * Checks two fallbacks of BootstrapLocalizationService: a key with no Russian text gives its
 * English text, and an unsupported language such as de gives the UI culture's language, or English
 * when that culture's language is unsupported too.
 */
using System.Globalization;
using Installer.Bootstrapper.Services;
using Xunit;

namespace Installer.Bootstrapper.Tests;

public sealed class BootstrapLocalizationServiceTests
{
    [Fact]
    public void KeyMissingInRussianFallsBackToEnglish()
    {
        var localizer = new BootstrapLocalizationService();
        localizer.SetLanguage("ru");

        Assert.Equal("Внешний пакет", localizer.Get("Source.External"));
        Assert.Equal("Preparing setup", localizer.Get("Prepare.Step"));
    }

    [Fact]
    public void UnknownLanguageFallsBackToTheUiCulture()
    {
        // CurrentUICulture is the running thread's state, so it is saved here and restored in
        // finally to keep other tests on the thread unaffected.
        var uiCulture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
            var localizer = new BootstrapLocalizationService();
            localizer.SetLanguage("de");
            Assert.Equal("ru", localizer.CurrentLanguage);

            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            localizer.SetLanguage("de");
            Assert.Equal("en", localizer.CurrentLanguage);
        }
        finally
        {
            CultureInfo.CurrentUICulture = uiCulture;
        }
    }
}
