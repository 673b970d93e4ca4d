/*
 * Reads the optional ui.defaultLanguage string from a JSON manifest file, returning an empty
 * string when the object, the property or its value is missing or null.
 */
using System.Text.Json;

namespace Installer.Bootstrapper.Services;

public sealed class BootstrapManifestReader
{
    public string ReadDefaultLanguage(string manifestPath)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));

        if (document.RootElement.TryGetProperty("ui", out var uiElement) &&
            uiElement.TryGetProperty("defaultLanguage", out var languageElement))
        {
            return languageElement.GetString() ?? string.Empty;
        }

        return string.Empty;
    }
}
