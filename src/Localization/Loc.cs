/*
 * Provides runtime-switchable UI text: the Loc singleton holds the current language code and
 * resolves text keys against the per-language tables that Strings holds. Setting Language
 * validates the code through Strings, then raises change notifications. TrExtension lets XAML bind
 * an element to one key on that singleton, so bound text can follow a language switch without
 * reloading the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using App.Mapping;
namespace SolnoMex.Localization;
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Built once at type initialization; all bindings and callers share this one instance and its
    /// language state.
    /// </summary>
    private static readonly Loc instance = new Loc();
    public static Loc Current => instance;
    /// <summary>
    /// Starts on the NameSource.A() code, which is also a key in Strings' tables, so lookups work
    /// before any language is set.
    /// </summary>
    private string language = NameSource.A();
    private Loc()
    {
    }
    /// <summary>
    /// Field-like events: their compiled subscribe and unsubscribe swap the delegate with a
    /// compare-and-exchange loop, retrying when another thread changed the list in between, so
    /// concurrent add or remove never loses a handler.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? LanguageChanged;
    public string Language
    {
        get => language;
        set
        {
            // Normalize runs before the comparison, so a code that differs only in letter case, or
            // an unknown code that falls back to the current default, raises no events.
            var code = Normalize(value);
            if (language != code)
            {
                language = code;
                // Both PropertyChanged events fire before LanguageChanged, so bindings already
                // hold the new texts when those subscribers run.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(NameSource.QS()));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(NameSource.fN()));
                LanguageChanged?.Invoke();
            }
        }
    }
    /// <summary>
    /// Seven entries whose codes match the seven table keys in Strings; the array order is the
    /// order callers receive.
    /// </summary>
    private static readonly IReadOnlyList<LanguageOption> options = new LanguageOption[]
    {
        new LanguageOption(NameSource.A(), NameSource.Qs()), new LanguageOption(NameSource.QT(), NameSource.Qt()), new LanguageOption(NameSource.QU(), NameSource.Qu()), new LanguageOption(NameSource.QV(),
        NameSource.Qv()), new LanguageOption(NameSource.QW(), NameSource.Qw()), new LanguageOption(NameSource.QX(), NameSource.Qx()), new LanguageOption(NameSource.QY(), NameSource.Qy())
    };
    public static IReadOnlyList<LanguageOption> Options => options;
    // Keys of the shell's texts, read as Loc.Current[Loc.Current.X] or Format(Loc.Current.X, ...).
    public string NoServerSelected => "launch.no_server";
    public string Connecting => "launch.connecting";
    public string PickNick => "launch.pick_nick";
    public string MissingGameDir => "launch.missing_game_dir";
    public string FetchingModList => "launch.fetching_mods";
    public string SteamInitFailed => "launch.steam_failed";
    public string Launching => "launch.launching";
    public string WaitingForGame => "launch.waiting_game";
    public string Playing => "launch.playing";
    public string GameDidNotStart => "launch.game_not_started";
    public string DownloadCancelled => "launch.download_cancelled";
    public string CdnModFailed => "launch.cdn_mod_failed";
    public string ModReady => "launch.mod_ready";
    public string ModProgress => "launch.mod_progress";
    public string PingingServer => "launch.pinging";
    public string UpdateAvailable => "update.available";
    public string RestartingLauncher => "update.restarting";
    public string ServerHistoryTitle => "history.title";
    public string FavoritesEmptyTitle => "favorites.empty.title";
    public string FavoritesEmptyHint => "favorites.empty.hint";
    public string HistoryEmptyTitle => "history.empty.title";
    public string HistoryEmptyHint => "history.empty.hint";
    public string SelectServer => "servers.select";
    public string Version => "app.version";
    /// <summary>Joins the names of a list in a message.</summary>
    public string ListSeparator => ", ";
    /// <summary>
    /// The lookup tries the current language, then the En table, and finally returns the key
    /// itself. For example, a key absent from both tables yields its own text, such as
    /// "launch.playing".
    /// </summary>
    public string this[string key]
    {
        get
        {
            if (!Strings.For(language).TryGetValue(key, out var value))
            {
                return Strings.En.TryGetValue(key, out value) ? value : key;
            }

            return value;
        }
    }
    /// <summary>
    /// If the translated text has placeholders that args cannot fill, for example "{1}" with one
    /// argument, the FormatException is caught and the unformatted text is returned instead of
    /// throwing.
    /// </summary>
    public string Format(string key, params object[] args)
    {
        try
        {
            return string.Format(this[key], args);
        }
        catch (FormatException)
        {
            return this[key];
        }
    }
    /// <summary>
    /// Has compares without regard to case, so a code that differs only in case is accepted and
    /// then stored lowercased; null or unknown codes become NameSource.A().
    /// </summary>
    private static string Normalize(string code) => Strings.Has(code) ? code.ToLowerInvariant() : NameSource.A();
}
public sealed record LanguageOption(string Code, string Name);
public static class Strings
{
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so a lookup here does not depend on the code's
    /// casing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            [NameSource.A()] = PrimaryLookup.PrimaryMappings, [NameSource.QT()] = SecondaryMappings.SecondaryLookup, [NameSource.QU()] = KeyMap2.Mappings, [NameSource.QV()] = PrimaryMappings.PrimaryLookup, [NameSource.QW()] = KeyMap.Translations, [NameSource.QX()] = AltKeyMap.AltTranslations, [NameSource.QY()] = SecondaryLookup.SecondaryMappings
        };
    public static IReadOnlyDictionary<string, string> En => SecondaryMappings.SecondaryLookup;
    /// <summary>
    /// A null or unknown code gets the same table as En rather than an exception or null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string code) => code != null && tables.TryGetValue(code, out var value) ? value : SecondaryMappings.SecondaryLookup;
    public static bool Has(string code) => code != null && tables.ContainsKey(code);
}
[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension() => Key = string.Empty;
    public TrExtension(string key) => Key = key;
    [ConstructorArgument("key")]
    public string Key { get; set; }
    /// <summary>
    /// Builds a one-way Binding whose source is the shared Loc instance and whose path wraps Key
    /// between two NameSource strings. The binding updates only when Loc raises PropertyChanged for
    /// the name that path depends on.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Binding(NameSource.Qz() + Key + NameSource.qA())
    {
        Source = Loc.Current, Mode = BindingMode.OneWay
    }.ProvideValue(serviceProvider);
}
