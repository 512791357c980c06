/*
 * Chinese source strings serve as lookup keys. T returns the English entry from the embedded
 * en.json only when the resolved language is English and the key exists; otherwise it returns the
 * source unchanged. Language is first resolved from the UI culture at type initialisation.
 * Configure re-resolves it and sets all four culture settings, which F then uses for formatting.
 */
using System.Globalization;
using System.Text.Json;

namespace Cydario.Core;

public static class Localization
{
    private static readonly string SystemLanguage = CultureInfo.CurrentUICulture.Name;
    private static readonly Lazy<Dictionary<string, string>> English = new(() =>
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream("Cydario.Core.Locales.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    });

    public static string Language { get; private set; } = Resolve("system", SystemLanguage);

    /// <summary>
    /// Any preference other than zh or en follows the system culture, and a null or non-Chinese
    /// culture resolves to en.
    /// </summary>
    public static string Resolve(string preference, string systemLanguage) => preference switch
    {
        "zh" => "zh",
        "en" => "en",
        _ => systemLanguage?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true ? "zh" : "en"
    };

    public static void Configure(string preference)
    {
        Language = Resolve(preference, SystemLanguage);
        var culture = CultureInfo.GetCultureInfo(Language == "zh" ? "zh-CN" : "en-US");
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    public static string T(string source) => Language == "en" && English.Value.TryGetValue(source, out var value) ? value : source;

    public static string F(string source, params object?[] values) => string.Format(CultureInfo.CurrentCulture, T(source), values);

    public static IReadOnlyDictionary<string, string> EnglishStrings => English.Value;
}
