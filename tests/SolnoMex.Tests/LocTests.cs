/*
 * Checks that Loc resolves a key from the chosen language, then from English, then falls back to
 * the key itself, and that Format fills in its argument.
 */
using App.Mapping;
using SolnoMex.Localization;
using Xunit;

namespace SolnoMex.Tests;

public class LocTests
{
    [Fact]
    public void LooksUpTheChosenLanguageThenEnglishThenTheKey()
    {
        var loc = Loc.Current;
        try
        {
            // The third option is the table KeyMap2 is registered under.
            loc.Language = Loc.Options[2].Code;
            var (key, text) = KeyMap2.Mappings.First();
            Assert.Equal(text, loc[key]);

            Assert.Equal("Select a server", loc[loc.SelectServer]);
            Assert.Equal("no.such.key", loc["no.such.key"]);
            Assert.Equal("Version 1.2", loc.Format(loc.Version, "1.2"));
        }
        finally
        {
            // Loc.Current is shared by the whole process, so the first option is restored even
            // when an assertion fails.
            loc.Language = Loc.Options[0].Code;
        }
    }
}
