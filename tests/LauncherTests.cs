using System.Collections.Generic;
using System.IO;
using Xunit;

public class GameRules
{
    [Fact]
    public void SettingsFileRoundTripsAndABrokenOneIsUnreadable()
    {
        using (GameFolder folder = new GameFolder())
        {
            Game.SaveSettings(new Dictionary<string, object> { { "fps", 120 }, { "smaa", false }, { "sharpen", "low" } });
            bool readable;
            Dictionary<string, object> back = Game.LoadSettings(out readable);
            Assert.True(readable);
            Assert.Equal(120, back["fps"]);
            Assert.Equal(false, back["smaa"]);
            Assert.Equal("low", back["sharpen"]);
            foreach (string broken in new[] { "null", "not json" })
            {
                folder.Write("private/launcher.json", broken);
                Assert.Empty(Game.LoadSettings(out readable));
                Assert.False(readable);
            }
        }
    }

    [Theory]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\a b", "\"C:\\a b\"")]
    [InlineData(@"C:\a b\", "\"C:\\a b\\\\\"")]
    [InlineData("a\"b", "\"a\\\"b\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    public void QuoteArgDoublesBackslashesOnlyBeforeAQuoteOrTheEnd(string arg, string quoted)
    {
        Assert.Equal(quoted, Game.QuoteArg(arg));
    }
}
