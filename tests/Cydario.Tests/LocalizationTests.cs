using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Cydario.Core;
using Xunit;

namespace Cydario.Tests;

// Localization.Configure sets the process-wide language and culture, so these tests run alone.
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public class LocalizationCollection { }

[Collection(nameof(LocalizationTests))]
public class LocalizationTests
{
    private static void InLanguage(string preference, Action body)
    {
        var (culture, ui, defaultCulture, defaultUi) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture,
            CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        try { Localization.Configure(preference); body(); }
        finally
        {
            Localization.Configure("system");
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, ui);
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (defaultCulture, defaultUi);
        }
    }

    [Fact]
    public void EnglishReturnsTheEntryAndFormatsPlaceholders() => InLanguage("en", () =>
    {
        Assert.Equal("Save", Localization.T("保存"));
        Assert.Equal("Showing 3 members", Localization.F("已显示 {0} 位成员", 3));
        Assert.Equal("没有译文的句子", Localization.T("没有译文的句子"));
    });

    [Fact]
    public void ChineseReturnsTheSource() => InLanguage("zh", () =>
    {
        Assert.Equal("保存", Localization.T("保存"));
        Assert.Equal("已显示 3 位成员", Localization.F("已显示 {0} 位成员", 3));
    });

    // Walks up from the test's base directory to Cydario.sln; a build with its own artifacts path
    // lies outside the repository, so the source file's folder is the second starting point.
    private static string RepositoryRoot([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Cydario.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Cydario.sln");
    }

    [Fact]
    public void EveryBuiltLiteralHasAnEnglishEntry()
    {
        var root = RepositoryRoot();
        var literal = new Regex(@"(?<![\w.])(?:Localization\.)?[TF]\(\s*(@?)""((?:[^""\\]|\\.|"""")*)""");
        var escape = new Regex(@"\\(u[0-9a-fA-F]{4}|.)");
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var part in new[] { "Cydario.Desktop", "Cydario.RemoteControl", "Cydario.RemoteControl.Integration", "Cydario.Core" })
        {
            var dir = Path.Combine(root, part);
            // Files a project leaves out with <Compile Remove="…"/> (a * matches within one folder).
            var removed = Directory.GetFiles(dir, "*.csproj")
                .SelectMany(p => Regex.Matches(File.ReadAllText(p), @"<Compile\s+Remove=""([^""]+)""").Select(m => m.Groups[1].Value))
                .Select(p => new Regex("^" + Regex.Escape(p.Replace('\\', '/')).Replace(@"\*", "[^/]*") + "$")).ToList();
            foreach (var file in Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
                if (relative.StartsWith("obj/") || relative.StartsWith("bin/") || removed.Any(r => r.IsMatch(relative))) continue;
                foreach (Match m in literal.Matches(File.ReadAllText(file)))
                {
                    var text = m.Groups[1].Value == "@" ? m.Groups[2].Value.Replace("\"\"", "\"")
                        : escape.Replace(m.Groups[2].Value, e => e.Groups[1].Value switch
                        {
                            "n" => "\n", "t" => "\t", "r" => "\r", "0" => "\0",
                            var u when u.Length == 5 => ((char)Convert.ToInt32(u[1..], 16)).ToString(),
                            var c => c
                        });
                    if (!Localization.EnglishStrings.ContainsKey(text)) missing.Add(relative + ": " + text);
                }
            }
        }
        Assert.Empty(missing);
    }
}
