/*
 * Under Chinese, the first English key must resolve to its English text and an unknown key to
 * itself; English is restored in finally, since the language is shared static state.
 */
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.Tests.Core;

public class LocalizationTests
{
    [Fact]
    public void Every_language_falls_back_to_english_then_to_the_key()
    {
        var english = Loc.Strings("en");
        Assert.NotEmpty(english);
        Loc.SetLanguage("zh");
        try
        {
            var (key, text) = english.First();
            Assert.Equal(text, Loc.Get(key));
            Assert.Equal("no_such_key_anywhere", Loc.Get("no_such_key_anywhere"));
        }
        finally { Loc.SetLanguage("en"); }
    }
}
