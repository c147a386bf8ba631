using System.Text.RegularExpressions;
using TorviLia.Services;
using Xunit;

namespace TorviLia.Tests;

public class LocTests
{
    private static string EmptyDir() => Directory.CreateTempSubdirectory("torvilia-i18n-").FullName;

    [Fact]
    public void Disk_packs_override_the_embedded_one_and_missing_keys_fall_back_to_English()
    {
        var dir = EmptyDir();
        File.WriteAllText(Path.Combine(dir, "en.json"), """{ "nav.servers": "Hosts" }""");
        File.WriteAllText(Path.Combine(dir, "xx.json"), """{ "lang.name": "Testish", "nav.library": "Bibliothek" }""");
        Loc.Current.Init(dir);
        Assert.Equal("Hosts", Loc.Current.T("nav.servers"));
        Assert.Equal("Settings", Loc.Current.T("nav.settings"));
        Assert.Contains(("xx", "Testish"), Loc.Current.Available);

        Loc.Current.SetLanguage("xx");
        Assert.Equal("Bibliothek", Loc.Current.T("nav.library"));
        Assert.Equal("Hosts", Loc.Current.T("nav.servers"));
        Assert.Equal("no.such.key", Loc.Current.T("no.such.key"));

        Loc.Current.SetLanguage("zz");
        Assert.Equal("en", Loc.Current.LanguageCode);
        Directory.Delete(dir, true);
    }

    /// <summary>Every key literal the app's code passes to T has an English text.</summary>
    [Fact]
    public void Every_key_the_code_names_has_an_English_text()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "002_TorviLia"))) dir = dir.Parent!;
        var src = Path.Combine(dir.FullName, "002_TorviLia", "src");
        var keys = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(File.ReadAllLines)
            .Where(l => l.Contains(".T("))
            .SelectMany(l => Regex.Matches(l, "\"([a-z]+(?:\\.[A-Za-z]+)+)\"").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        Assert.Contains("update.installNow", keys);

        Loc.Current.Init(EmptyDir());
        Assert.Equal(Array.Empty<string>(), keys.Where(k => Loc.Current.T(k) == k).ToArray());
    }
}
