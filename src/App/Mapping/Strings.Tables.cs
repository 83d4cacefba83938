using System.Collections.Generic;
namespace App.Mapping
{
    /// <summary>
    /// Text table that Strings registers under the first language code. Its texts are hidden and
    /// not spelled out here, so it is empty: every key falls back to the English table.
    /// </summary>
    internal static class PrimaryLookup
    {
        public static readonly IReadOnlyDictionary<string, string> PrimaryMappings = new Dictionary<string, string>();
    }

    /// <summary>
    /// Text table that Strings registers under the fourth language code. Its texts are hidden and
    /// not spelled out here, so it is empty: every key falls back to the English table.
    /// </summary>
    internal static class PrimaryMappings
    {
        public static readonly IReadOnlyDictionary<string, string> PrimaryLookup = new Dictionary<string, string>();
    }

    /// <summary>
    /// Text table that Strings registers under the fifth language code. Its texts are hidden and
    /// not spelled out here, so it is empty: every key falls back to the English table.
    /// </summary>
    internal static class KeyMap
    {
        public static readonly IReadOnlyDictionary<string, string> Translations = new Dictionary<string, string>();
    }

    /// <summary>
    /// Text table that Strings registers under the sixth language code. Its texts are hidden and
    /// not spelled out here, so it is empty: every key falls back to the English table.
    /// </summary>
    internal static class AltKeyMap
    {
        public static readonly IReadOnlyDictionary<string, string> AltTranslations = new Dictionary<string, string>();
    }

    /// <summary>
    /// Text table that Strings registers under the seventh language code. Its texts are hidden and
    /// not spelled out here, so it is empty: every key falls back to the English table.
    /// </summary>
    internal static class SecondaryLookup
    {
        public static readonly IReadOnlyDictionary<string, string> SecondaryMappings = new Dictionary<string, string>();
    }
}
