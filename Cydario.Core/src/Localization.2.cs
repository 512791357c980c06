/*
 * Picks Chinese or English for the UI, starting from the current UI culture, and translates source
 * strings to English through a lazily loaded embedded JSON table. Configure sets Language and the
 * process-wide cultures together, so F formats values to match.
 */
using System.Globalization;
using System.Text.Json;

namespace Cydario.Core;

public static class Localization
{
    private static readonly string SystemLanguage = CultureInfo.CurrentUICulture.Name;
    private static readonly Lazy<Dictionary<string, string>> English = new(() =>
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream("Cydario.Core.Locales.en.json");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
    });

    public static string Language { get; private set; } = Resolve("system", SystemLanguage);

    /// <summary>
    /// An explicit "zh" or "en" wins; anything else, including "system" or null, follows the system
    /// culture name, e.g. "zh-TW" gives "zh" while "fr-FR" or null gives "en".
    /// </summary>
    public static string Resolve(string? preference, string? systemLanguage) => preference switch
    {
        "zh" => "zh",
        "en" => "en",
        _ => systemLanguage?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true ? "zh" : "en"
    };

    public static void Configure(string? preference)
    {
        Language = Resolve(preference, SystemLanguage);
        var culture = CultureInfo.GetCultureInfo(Language == "zh" ? "zh-CN" : "en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = culture;
    }

    /// <summary>
    /// In "zh" mode the source string is returned as is; in English mode a missing key also falls
    /// back to the source.
    /// </summary>
    public static string T(string source) => Language == "en" && English.Value.TryGetValue(source, out var value) ? value : source;
    public static string F(string source, params object?[] values) => string.Format(CultureInfo.CurrentCulture, T(source), values);
    public static IReadOnlyDictionary<string, string> EnglishStrings => English.Value;
}
