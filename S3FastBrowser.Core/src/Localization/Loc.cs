using System.Globalization;
using System.Text.Json;

namespace S3FastBrowser.Core.Localization;

public static class Loc
{
    public const string Auto = "auto";

    /// <summary>Código de idioma → rótulo. Dicionários são lidos do JSON embutido sob demanda.</summary>
    public static IReadOnlyList<(string Code, string Label)> Languages { get; } = new[]
    {
        ("pt", "Português"),
        ("en", "English"),
        ("es", "Español"),
        ("zh", "中文 (简体)"),
    };

    /// <summary>Idioma atualmente em uso ("pt" / "en" / "es" / "zh"). Lido por código fora da thread da UI.</summary>
    public static string Language { get; private set; }

    /// <summary>Disparado quando <see cref="SetLanguage"/> muda o idioma.</summary>
    public static event Action LanguageChanged;

    /// <summary>Dicionários carregados, indexados por idioma. Lazy thread-safe.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache = new();

    /// <summary>Dicionário do idioma ativo. Volatilidade evita que threads de fundo vejam uma mistura de dois idiomas durante a troca.</summary>
    private static IReadOnlyDictionary<string, string> _current;

    static Loc()
    {
        // The detected language must be set before the table loads, because the table is chosen by
        // that language.
        Language = Detect();
        _current = Load(Language);
    }

    /// <summary>Troca o idioma ativo. "auto" segue a cultura do Windows. Idiomas sem suporte caem no default.</summary>
    public static void SetLanguage(string setting)
    {
        // Null, empty, "auto" and any code outside Languages all go back to the culture check. A
        // code like "fr" therefore never reaches Load.
        var resolved = string.IsNullOrEmpty(setting) || setting == Auto || Languages.All(l => l.Code != setting)
            ? Detect()
            : setting;
        // Choosing the same language again neither reloads the table nor raises LanguageChanged.
        if (resolved == Language) return;
        Language = resolved;
        // Publish the new table only after it is fully loaded, so readers on other threads see
        // either the old table or the new one whole.
        Volatile.Write(ref _current, Load(resolved));
        // Listeners run after both Language and the table have changed, so any Get they call
        // returns text in the new language.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Retorna a string localizada da chave.
    /// Se a chave não existir na tabela do idioma ativo, cai em EN; se ainda assim faltar, em PT; como último recurso devolve a chave crua.
    /// Nunca retorna null.
    /// </summary>
    public static string Get(string key)
    {
        if (Volatile.Read(ref _current).TryGetValue(key, out var v))
        {
            return v;
        }

        // When the active language is "en" this lookup repeats the first one, which costs only a
        // second cache hit.
        if (Load("en").TryGetValue(key, out var en))
        {
            return en;
        }

        // A key missing from all three tables comes back unchanged, so the result is never null
        // and a missing text shows up as its key.
        return Load("pt").TryGetValue(key, out var pt) ? pt : key;
    }

    /// <summary>Idem a <see cref="Get"/>, mas substitui <c>{0}</c>, <c>{1}</c>… via String.Format com <see cref="CultureInfo.CurrentCulture"/>.</summary>
    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>Todas as versões conhecidas da string de cada idioma. Útil quando algo é indexado em dados persistidos.</summary>
    public static IEnumerable<string> GetAll(string key) =>
        Languages.Select(l => Load(l.Code).TryGetValue(key, out var v) ? v : null).OfType<string>().Distinct();

    /// <summary>Dicionário bruto de um idioma (para inspeção/testes). Retorna vazio se o código for desconhecido.</summary>
    public static IReadOnlyDictionary<string, string> Strings(string code) => Load(code);

    private static string Detect()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A culture outside the list, such as French, falls back to English, not to Portuguese.
        return Languages.Any(l => l.Code == code) ? code : "en";
    }

    /// <summary>
    /// Each code is loaded once and cached, including an empty table when there is no resource. The
    /// factory may run twice when threads race, but only one result is kept.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Load(string code) => Cache.GetOrAdd(code, static c =>
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Strings.{c}.json");
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    });
}
