/*
 * Supplies user-facing strings from in-memory English and Russian tables, with the window title
 * optionally taken from the running executable's version info. The language starts from the
 * current UI culture and can be replaced through SetLanguage. Get then tries the current language,
 * falls back to English, and finally returns the key itself. Format runs that result through
 * string.Format. The Russian table has no Prepare.* keys, so those texts always come from English.
 */
using System.Diagnostics;
using System.Globalization;

namespace Installer.Bootstrapper.Services;

public sealed class BootstrapLocalizationService
{
    /// <summary>
    /// Only a language with its own table is accepted, matched case-insensitively; anything else,
    /// including null or empty, resets to the culture default. For example, "de" yields "en" unless
    /// the UI culture is Russian, and "RU" is stored with that casing but still matches the "ru"
    /// table.
    /// </summary>
    public void SetLanguage(string? language)
    {
        if (!string.IsNullOrWhiteSpace(language) && _resources.ContainsKey(language))
        {
            CurrentLanguage = language;
            return;
        }

        CurrentLanguage = ResolveDefaultLanguage();
    }

    public string Get(string key)
    {
        // A product-derived title, when one was resolved, overrides Title.Setup in every language.
        if (key.Equals("Title.Setup", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_setupTitle))
        {
            return _setupTitle;
        }

        if (_resources.TryGetValue(CurrentLanguage, out var dictionary) && dictionary.TryGetValue(key, out var value))
        {
            return value;
        }

        // English is the final table lookup; a key missing there comes back unchanged, so
        // Get("Foo") returns "Foo".
        if (_resources["en"].TryGetValue(key, out var fallback))
        {
            return fallback;
        }

        return key;
    }

    public string Format(string key, params object[] args)
    {
        // A looked-up string whose placeholders need more values than args supplies makes
        // string.Format throw a FormatException.
        return string.Format(Get(key), args);
    }

    private static string ResolveDefaultLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        // Every UI culture other than Russian maps to English.
        return culture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
    }

    private static string ResolveSetupTitle()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
        var productName = versionInfo.ProductName?.Trim();
        if (string.IsNullOrWhiteSpace(productName) ||
            productName.Equals("TryInstaller", StringComparison.OrdinalIgnoreCase) ||
            productName.Equals("Setup", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var productVersion = versionInfo.ProductVersion?.Trim();
        if (!string.IsNullOrWhiteSpace(productVersion))
        {
            return $"{productName} Setup {FormatDisplayVersion(productVersion)}";
        }

        return $"{productName} Setup";
    }

    private static string FormatDisplayVersion(string value)
    {
        if (!Version.TryParse(value, out var version))
        {
            return value;
        }

        return version.Build > 0 || version.Revision > 0
            ? version.ToString()
            : $"{version.Major}.{version.Minor}";
    }

    /// <summary>
    /// Resolved once per instance when it is constructed; an empty value means no override.
    /// </summary>
    private readonly string _setupTitle = ResolveSetupTitle();

    /// <summary>
    /// Both the outer and the inner dictionaries ignore case, so "EN" and "prepare.step" still
    /// match.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _resources = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Title.Setup"] = "Setup",
            ["Prepare.Step"] = "Preparing setup",
            ["Prepare.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Resolve.Step"] = "Preparing setup",
            ["Prepare.Resolve.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Cache.Step"] = "Preparing setup",
            ["Prepare.Cache.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Decrypt.Step"] = "Preparing setup",
            ["Prepare.Decrypt.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Extract.Step"] = "Preparing setup",
            ["Prepare.Extract.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Verify.Step"] = "Preparing setup",
            ["Prepare.Verify.Detail"] = "Checking and unpacking files. Please wait.",
            ["Prepare.Reuse.Step"] = "Preparing setup",
            ["Prepare.Reuse.Detail"] = "Checking and unpacking files. Please wait.",
            ["DryRun.Success"] = "Dry run succeeded.",
            ["DryRun.Package"] = "Package: {0}",
            ["DryRun.Source"] = "Source: {0}",
            ["DryRun.ExtractedTo"] = "Extracted to: {0}",
            ["DryRun.App"] = "App: {0}",
            ["DryRun.Manifest"] = "Manifest: {0}",
            ["Source.External"] = "External package",
            ["Source.Embedded"] = "Embedded package",
            ["Error.PackageMissing"] = "Setup package was not found. Neither an external package nor an embedded package is available.",
            ["Error.ExternalPackageMissing"] = "Setup package file was not found.",
            ["Error.EmbeddedPackageMissing"] = "Embedded setup package was not found in Setup.exe.",
            ["Error.PackageInvalid"] = "Setup package is corrupted or uses an unsupported format.",
            ["Error.PackageDecryptFailed"] = "Failed to decrypt embedded setup package.",
            ["Error.IntegrityManifestMissing"] = "Package integrity manifest was not found in extracted setup files.",
            ["Error.IntegrityCheckFailed"] = "Extracted setup package failed integrity verification.",
            ["Error.AppMissing"] = "Installer UI executable was not found in extracted package.",
            ["Error.ManifestMissing"] = "Bundle manifest was not found in extracted package.",
            ["Error.LaunchFailed"] = "Failed to start installer UI process."
        },
        ["ru"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Title.Setup"] = "Установка",
            ["DryRun.Success"] = "Пробный запуск прошёл успешно.",
            ["DryRun.Package"] = "Пакет: {0}",
            ["DryRun.Source"] = "Источник: {0}",
            ["DryRun.ExtractedTo"] = "Распаковано в: {0}",
            ["DryRun.App"] = "Приложение: {0}",
            ["DryRun.Manifest"] = "Manifest: {0}",
            ["Source.External"] = "Внешний пакет",
            ["Source.Embedded"] = "Встроенный пакет",
            ["Error.PackageMissing"] = "Пакет установки не найден. Нет ни внешнего, ни встроенного пакета.",
            ["Error.ExternalPackageMissing"] = "Файл пакета установки не найден.",
            ["Error.EmbeddedPackageMissing"] = "Во встроенном Setup.exe не найден пакет установки.",
            ["Error.PackageInvalid"] = "Пакет установки повреждён или использует неподдерживаемый формат.",
            ["Error.PackageDecryptFailed"] = "Не удалось расшифровать встроенный пакет установки.",
            ["Error.IntegrityManifestMissing"] = "В распакованном пакете не найден manifest целостности.",
            ["Error.IntegrityCheckFailed"] = "Распакованный пакет не прошёл проверку целостности.",
            ["Error.AppMissing"] = "В распакованном пакете не найден исполняемый файл установщика.",
            ["Error.ManifestMissing"] = "В распакованном пакете не найден bundle manifest.",
            ["Error.LaunchFailed"] = "Не удалось запустить процесс installer UI."
        }
    };
    /// <summary>
    /// Starts at the culture default and changes only through SetLanguage.
    /// </summary>
    public string CurrentLanguage { get; private set; } = ResolveDefaultLanguage();
}
