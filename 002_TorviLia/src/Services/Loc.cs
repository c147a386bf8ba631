using System.IO;
using System.Text.Json;
using System.Windows.Markup;
namespace TorviLia.Services;

/// <summary>Localization service. UI strings are loaded from i18n/{code}.json.
/// Fallback resolution: code-specific pack → English pack. Missing keys return the key itself.
/// Embedded language packs (compile-time resources) are loaded first, so English works even if the i18n folder is missing.
/// Fires <see cref="LanguageChanged"/> on SetLanguage so UI can refresh bindings.</summary>
public sealed class Loc
{
    public static Loc Current { get; } = new();
    public event Action? LanguageChanged;

    private Dictionary<string, string> _strings = new();
    private Dictionary<string, string> _fallback = new();
    public string LanguageCode { get; private set; } = "en";
    public IReadOnlyList<(string Code, string Name)> Available { get; private set; } = new List<(string, string)>();
    private readonly Dictionary<string, Dictionary<string, string>> _embedded = new();

    public string I18nDir { get; private set; } = "";

    private Loc() { }

    private void LoadEmbedded()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (string rn in asm.GetManifestResourceNames())
        {
            if (rn.Contains("i18n.") && rn.EndsWith(".json"))
            {
                // Extract code: ...i18n.en.json → "en"
                string code = rn.Substring(rn.IndexOf("i18n.") + 5);
                // For a resource named App.i18n.en.json this gives "en". The next step keeps only
                // the last dotted segment if any prefix remains.
                code = code.Substring(0, code.Length - ".json".Length);
                // Remove any leading path
                if (code.Contains('.')) code = code.Substring(code.LastIndexOf('.') + 1);
                // A resource that fails to read is skipped, and malformed JSON becomes an empty
                // pack through Parse.
                try
                {
                    using var stream = asm.GetManifestResourceStream(rn);
                    if (stream == null) continue;
                    using var reader = new StreamReader(stream);
                    var json = reader.ReadToEnd();
                    _embedded[code] = Parse(json);
                }
                catch { }
            }
        }
    }

    public void Init(string i18nDir)
    {
        I18nDir = i18nDir;
        LoadEmbedded(); // populate from compiled resources as baseline

        var available = new Dictionary<string, string>();
        foreach (var kv in _embedded)
        {
            // The display name comes from the pack's lang.name key, or the code itself when that
            // key is absent.
            var nameVal = kv.Value.TryGetValue("lang.name", out var v) ? v : kv.Key;
            available[kv.Key] = nameVal;
        }
        if (Directory.Exists(i18nDir))
        {
            foreach (var path in Directory.GetFiles(i18nDir, "*.json"))
            {
                var code = Path.GetFileNameWithoutExtension(path);
                try
                {
                    // Load never throws and returns an empty pack on failure, so a broken file
                    // still appears in Available, named by its file code.
                    var pack = Load(path);
                    var nameVal = pack.TryGetValue("lang.name", out var v) ? v : code;
                    // Disk files override embedded
                    available[code] = nameVal;
                }
                catch { /* skip broken files */ }
            }
        }
        Available = available.Select(kv => (kv.Key, kv.Value)).ToList();
        // The fallback is built before SetLanguage, so LanguageChanged handlers already see
        // English for missing keys.
        _fallback = ResolvePack("en");
        SetLanguage("en");
    }

    /// <summary>Build a merged dictionary: embedded pack first, then disk overrides.</summary>
    private Dictionary<string, string> ResolvePack(string code)
    {
        var merged = new Dictionary<string, string>();
        // 1. embedded base
        if (_embedded.TryGetValue(code, out var emb))
            foreach (var kv in emb) merged[kv.Key] = kv.Value;
        // 2. disk file overrides embedded
        var diskPath = Path.Combine(I18nDir, code + ".json");
        if (File.Exists(diskPath))
        {
            try
            {
                var diskPack = Load(diskPath);
                foreach (var kv in diskPack) merged[kv.Key] = kv.Value;
            }
            catch { }
        }
        return merged;
    }

    public void SetLanguage(string code)
    {
        // Unknown codes become "en". A disk file counts as known here even when it was not listed
        // in Available.
        if (!_embedded.ContainsKey(code) && !File.Exists(Path.Combine(I18nDir, code + ".json")))
            code = "en";
        // The whole pack is replaced. Keys missing from it resolve through _fallback in T.
        _strings = ResolvePack(code);
        LanguageCode = code;
        LanguageChanged?.Invoke();
    }

    /// <summary>Look up a localized string. Falls back to English, then the key itself.</summary>
    public string T(string key)
    {
        // Order is current pack, then English, then the key itself, so a lookup never returns
        // null.
        if (_strings.TryGetValue(key, out var v)) return v;
        if (_fallback.TryGetValue(key, out var f)) return f;
        return key;
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch { return new(); }
    }

    private static Dictionary<string, string> Parse(string json)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); }
        catch { return new(); }
    }
}

/// <summary>XAML markup extension so `{local:T LBL_FOO}` resolves via Loc.Current.
/// Use this INSTEAD of Binding for static strings — it reads on demand from Loc.</summary>
public class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) { Key = key; }
    /// <summary>
    /// The value is read once when the XAML is loaded. It does not follow LanguageChanged unless
    /// the element is created again.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Current.T(Key);
}
