/*
 * Builds random nicknames from a word list embedded in the assembly, appending four random digits.
 * The list is read lazily once. If it is missing or unreadable, the word becomes "Player".
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace SolnoMex.Services;

public static class NicknameGenerator
{
    private const string ResourceName = "SolnoMex.Assets.nicknames.txt";

    /// <summary>
    /// Lazy loads the list on first use with its default thread-safe mode.
    /// </summary>
    private static readonly Lazy<string[]> Words = new(LoadWords);

    public static string Generate()
    {
        var pool = Words.Value;
        if (pool.Length == 0)
        {
            // GetInt32's upper bound is exclusive, so the suffix is 1000–9999.
            return $"Player{RandomNumberGenerator.GetInt32(1000, 10000)}";
        }

        var word = pool[RandomNumberGenerator.GetInt32(0, pool.Length)];
        return $"{word}{RandomNumberGenerator.GetInt32(1000, 10000)}";
    }

    private static string[] LoadWords()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream is null)
            {
                return Array.Empty<string>();
            }

            using var reader = new StreamReader(stream);
            // Trimming removes carriage returns, and blank lines are dropped.
            return reader.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch
        {
            // Any read failure gives an empty pool, which makes Generate use the fallback.
            return Array.Empty<string>();
        }
    }
}
