using System.Globalization;
using System.IO;
using System.Text.Json;

/// <summary>
/// Texts come from languages/&lt;code&gt;.json beside the executable. The language is read once, on first
/// use after SettingsManager.Load, so a change of language takes effect through a restart.
/// </summary>
internal static class LocalizationManager
{
    private const string _fallbackLanguage = "en";

    private static readonly Dictionary<string, string> _fallbackTexts = ReadTexts(_fallbackLanguage);

    private static readonly Dictionary<string, string> _texts = ReadTexts(
        SettingsManager.CurrentAppSettings.Language ?? SystemLanguage());

    // The explicit static constructor keeps the texts from being read before SettingsManager.Load.
    static LocalizationManager()
    {
    }

    /// <summary>
    /// A key missing from the language in force gives the English text, and one missing from
    /// English gives the key itself.
    /// </summary>
    public static string Get(string key)
    {
        if (_texts.TryGetValue(key, out var text) || _fallbackTexts.TryGetValue(key, out text))
        {
            return text;
        }

        return key;
    }

    public static string Get(string key, params object[] args)
    {
        return string.Format(Get(key), args);
    }

    public static IEnumerable<string> GetSupportedLanguages()
    {
        return Directory.GetFiles(LocalizationPaths.Folder, "*.json")
            .Select(path => Path.GetFileNameWithoutExtension(path));
    }

    public static string GetLanguageDisplayName(string code)
    {
        return CultureInfo.GetCultureInfo(code).NativeName;
    }

    /// <summary>
    /// The UI culture's language where a file for it exists, else English.
    /// </summary>
    private static string SystemLanguage()
    {
        string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return GetSupportedLanguages().Contains(code) ? code : _fallbackLanguage;
    }

    /// <summary>
    /// A missing or unreadable file gives no texts, so every key falls back.
    /// </summary>
    private static Dictionary<string, string> ReadTexts(string code)
    {
        try
        {
            string json = File.ReadAllText(Path.Combine(LocalizationPaths.Folder, code + ".json"));
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
