/*
 * Runs the launcher from start to finish in a fresh game folder. LauncherForm is constructed,
 * shown where keys, painting or focus need a real window, and driven through its own key, pad,
 * wheel and reset handlers via Reach. Game, Updater and KeyBindingsDialog are called directly. The
 * job tests check that settings, builds, imports and key bindings end up in the files under
 * private/ and read back correctly in the next form. The rule tests pin down the small
 * conversions: the settings round trip, argument quoting, fallbacks for values of the wrong kind,
 * renderer mapping, path redaction and height lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The launcher's jobs, through LauncherForm, Game, Updater and KeyBindingsDialog as Program.Main
// joins them. Every test's game folder is the test output folder.
public class LauncherJobs
{
    /// <summary>
    /// Sends a key with no modifiers through the form's Press handler, the same path as keyboard
    /// input.
    /// </summary>
    static void Press(LauncherForm form, Keys key) { Reach.Call(form, "Press", key, Keys.None, false); }
    static int Index(LauncherForm form, string row) { return Reach.Get<Row>(form, row).Index; }


    /// <summary>
    /// These Xlib calls are used only by Focus.
    /// </summary>
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revert, IntPtr time);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // The display has no window manager to give the shown form the focus, so the test does.
    static void Focus(Form form)
    {
        // The X server gives focus only to a shown window, so the form is shown and messages are
        // pumped until it is visible.
        form.Show();
        Reach.Pump(() => form.Visible);
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        // Gives the form's window the input focus directly, then closes the display connection.
        XSetInputFocus(display, form.Handle, 2, IntPtr.Zero);
        XCloseDisplay(display);
        // WinForms learns of the focus through its message loop, so the test waits until
        // ActiveForm is this form.
        Reach.Pump(() => Form.ActiveForm == form);
    }

    /// <summary>
    /// A disc is only a small text file under private/discs; the tests go by its file name.
    /// </summary>
    static string Disc(GameFolder folder, string name) { return folder.Write("private/discs/" + name, "a disc image"); }

    [Fact]
    public void ChangedSettingsOnEveryPageComeBackAfterClosing()
    {
        using (GameFolder folder = new GameFolder())
        {
            using (LauncherForm form = new LauncherForm(null))
            {
                form.Show();
                // Each Tab opens the next page, and Right moves the selected row on by one choice.
                Press(form, Keys.Tab); Press(form, Keys.Right);                 // Video: Resolution
                Press(form, Keys.Tab); Press(form, Keys.Right);                 // Audio: Output 5.1
                Press(form, Keys.Tab); Press(form, Keys.Right);                 // Gameplay: skip intro
                Press(form, Keys.Tab); Press(form, Keys.Tab);
                Press(form, Keys.Down); Press(form, Keys.Right);                // Updates: check at start off
                form.Close();
            }
            using (LauncherForm form = new LauncherForm(null))
            {
                // Resolution moved one step past its default, wrapping over five choices: with a
                // default of 4 the index is 0, and (0 + 4) % 5 = 4.
                Assert.Equal((Index(form, "resolution") + 4) % 5, Reach.Get<Row>(form, "resolution").Default);
                Assert.Equal(1, Index(form, "surround"));
                Assert.Equal(1, Index(form, "intro"));
                Assert.Equal(0, Index(form, "checkAtStart"));
            }
            // The changed settings are stored in private/launcher.json.
            Assert.Contains("\"surround\":true", File.ReadAllText(folder.Path_("private", "launcher.json")));

            // An unreadable settings file is left as it was: after a setting is changed and the
            // form closed, the file still holds "not json".
            folder.Write("private/launcher.json", "not json");
            using (LauncherForm form = new LauncherForm(null))
            {
                form.Show();
                Press(form, Keys.Tab); Press(form, Keys.Right);
                form.Close();
            }
            Assert.Equal("not json", File.ReadAllText(folder.Path_("private", "launcher.json")));
        }
    }

    [Fact]
    public void ResetNeedsASecondPressAndRestoresHiddenRowsToo()
    {
        using (new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            Press(form, Keys.Tab);
            // fps and renderer are set straight through their rows; renderer is a hidden row, as
            // the test name says.
            Reach.Get<Row>(form, "fps").Index = 2;
            Reach.Get<Row>(form, "renderer").Index = 1;
            // The first call only arms the reset, so fps is still 2.
            Reach.Call(form, "ResetCurrentPageDefaults");
            Assert.Equal(2, Index(form, "fps"));
            // The second call returns both the visible and the hidden row to index 0.
            Reach.Call(form, "ResetCurrentPageDefaults");
            Assert.Equal(0, Index(form, "fps"));
            Assert.Equal(0, Index(form, "renderer"));
        }
    }

    [Fact]
    public void BuildShowsItsProgressThenReportsBuiltWithALog()
    {
        using (GameFolder folder = new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            form.Show();
            // UseDisc chooses the disc image, and Return then starts the build.
            Reach.Call(form, "UseDisc", Disc(folder, "disc2.iso"), false);
            Press(form, Keys.Return);
            // The build runs in the background, so the field is set as soon as Return is handled.
            Assert.NotNull(Reach.Get<object>(form, "build"));
            // taskProgress is null before the first report, which is why ?? "" is used.
            Reach.Pump(() => (Reach.Get<string>(form, "taskProgress") ?? "").Contains("Compiling"));
            Reach.Pump(() => Reach.Get<object>(form, "build") == null);
            Assert.True(Reach.Get<bool>(form, "built"));
            Assert.StartsWith("Build complete", Reach.Get<string>(form, "notice"));
            // The build's output is written to private/build.log.
            Assert.Contains("Linking", File.ReadAllText(folder.Path_("private", "build.log")));
        }
    }

    [Fact]
    public void PlayReturnsNullOnACleanExitAndTheLogTailOtherwise()
    {
        using (GameFolder folder = new GameFolder())
        {
            folder.Write(@"build/recomp-program-mingw/recomp_program_runner.exe", "built");
            Game.SaveSettings(new Dictionary<string, object> { { "fps", 120 } });
            // A clean exit gives null, and the run leaves exactly one log in private/play-logs,
            // holding the settings passed to it.
            Assert.Null(Game.Play());
            string log = Directory.GetFiles(folder.Path_("private", "play-logs")).Single();
            Assert.Contains("fps = 120", File.ReadAllText(log));

            File.Delete(folder.Path_("private", "launcher.json"));
            Thread.Sleep(1000);
            // Without launcher.json the run fails with exit code 1; the error starts with the
            // code, quotes the log's last lines and names the play-logs folder.
            string error = Game.Play();
            Assert.StartsWith("The game stopped with exit code 1.", error);
            Assert.Contains("Cannot read private/launcher.json", error);
            Assert.Contains("play-logs", error);
        }
    }

    [Fact]
    public void SoundtrackDiscIsDetectedAndImportedAndAnUnknownOneRefused()
    {
        using (GameFolder folder = new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            form.Show();
            // ImportDisc first detects the disc from its image, then imports it through the same
            // build field.
            Reach.Call(form, "ImportDisc", Disc(folder, "doa3-music.iso"), null);
            // Waits until detection has ended and the import has cleared build.
            Reach.Pump(() => !Reach.Get<bool>(form, "detecting") && Reach.Get<object>(form, "build") == null);
            // The Jukebox page, pages[4], now lists the imported album.
            Assert.Contains("DOA3", Reach.Get<Page[]>(form, "pages")[4].Info);
            Assert.True(File.Exists(folder.Path_("jukebox", "doa3", "tracks.txt")));

            // An unknown disc is refused with a notice, and no build starts.
            Reach.Call(form, "ImportDisc", Disc(folder, "other.iso"), null);
            Reach.Pump(() => !Reach.Get<bool>(form, "detecting"));
            Assert.StartsWith("Choose a Dead or Alive 3, 4", Reach.Get<string>(form, "notice"));
            Assert.Null(Reach.Get<object>(form, "build"));
        }
    }

    [Fact]
    public void VoiceImportTurnsHitVoicesBackOn()
    {
        using (GameFolder folder = new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            // Hit voices are turned off before the import.
            Reach.Get<Row>(form, "voiceSetting").Index = 0;
            Reach.Call(form, "StartImport", Disc(folder, "doa4.iso"), true, false);
            Reach.Pump(() => Reach.Get<object>(form, "build") == null);
            // The import sets the row to 2 and extracts the clips under private/doa4-voice-all,
            // one folder per fighter.
            Assert.Equal(2, Index(form, "voiceSetting"));
            Assert.True(File.Exists(folder.Path_("private", "doa4-voice-all", "zac", "selections", "zack_KO_01.wav")));
        }
    }

    [Fact]
    public void KeyBindingsLoadSwapSaveAndReadBack()
    {
        using (GameFolder folder = new GameFolder())
        {
            // The file binds b to a lowercase z and x to F11.
            folder.Write("private/keyboard.json", "{ \"b\": \"z\", \"x\": \"F11\" }");
            using (KeyBindingsDialog dialog = new KeyBindingsDialog())
            {
                string[] bound = Reach.Get<string[]>(dialog, "bound");
                // The order is a, b, x, y: z is read as Z for b, a is left empty, and x shows A
                // rather than F11.
                Assert.Equal(new[] { "", "Z", "A" }, bound.Take(3));
                // Y holds S; pressing S for B swaps them.
                Reach.Call(dialog, "ToggleListen", 1);
                // ToggleListen(1) makes b wait for a key, and ProcessCmdKey delivers S with an
                // empty Message.
                Reach.Call(dialog, "ProcessCmdKey", new Message(), Keys.S);
                Assert.Equal(new[] { "", "S", "A", "Z" }, bound.Take(4));
                Reach.Call(dialog, "SaveBindings");
            }
            string[] lines = File.ReadAllLines(folder.Path_("private", "keyboard.json"));
            // The file has 16 lines: braces around 14 entries, with a first and back last, the
            // last one without a comma.
            Assert.Equal(16, lines.Length);
            Assert.Equal("  \"a\": \"\",", lines[1]);
            Assert.Equal("  \"back\": \"Backspace\"", lines[14]);
            using (KeyBindingsDialog dialog = new KeyBindingsDialog())
                Assert.Equal(new[] { "", "S", "A", "Z" }, Reach.Get<string[]>(dialog, "bound").Take(4));
        }
    }

    [Fact]
    public void UpdateCheckReturnsTheNewerVersionAndThrowsTheToolsLastLine()
    {
        using (GameFolder folder = new GameFolder())
        {
            folder.Write("VERSION", "1.0\n");
            string feed = folder.Write("private/feed.txt", "1.10\n");
            // The feed is set only for this test and cleared in finally, so later tests run
            // without one.
            Environment.SetEnvironmentVariable("RELEASE_FEED", feed);
            try
            {
                // 1.10 counts as newer than the installed 1.0, so the check returns it.
                Assert.Equal("1.10", Updater.Run("check"));
                folder.Write("VERSION", "1.10.0\n");
                // The installed 1.10.0 is not older than 1.10, so there is nothing to report.
                Assert.Null(Updater.Run("check"));
                Environment.SetEnvironmentVariable("RELEASE_FEED", null);
                // With no feed, the check throws an IOException whose message is the tool's last
                // line.
                Assert.Equal("Could not reach the release server", Assert.Throws<IOException>(() => Updater.Run("check")).Message);
            }
            finally { Environment.SetEnvironmentVariable("RELEASE_FEED", null); }
        }
    }

    [Fact]
    public void ControllerBackLeavesThePageAndAHeldDirectionRepeatsAfterItsDelay()
    {
        // PAD_STATE names the file PadTick reads the pad from; it is deleted at the end so later
        // tests see no pad.
        string pad = Environment.GetEnvironmentVariable("PAD_STATE");
        using (new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            try
            {
                Focus(form);
                // The first pad state must leave the page and switch the form into gamepad mode.
                File.WriteAllText(pad, "0x2000 0 0");
                Reach.Call(form, "PadTick");
                Assert.False(Reach.Get<bool>(form, "inPage"));
                Assert.True(Reach.Get<bool>(form, "gamepadMode"));

                File.WriteAllText(pad, "0 0 -20000");                           // stick held down
                // A stick held down moves the menu one row at once.
                Reach.Call(form, "PadTick");
                Assert.Equal(1, Reach.Get<int>(form, "menu"));
                // A second tick straight after does not repeat, because the delay has not yet
                // passed.
                Reach.Call(form, "PadTick");
                Assert.Equal(1, Reach.Get<int>(form, "menu"));
                // After 400 ms the repeat delay is over, so the next tick moves one more row.
                Thread.Sleep(400);
                Reach.Call(form, "PadTick");
                Assert.Equal(2, Reach.Get<int>(form, "menu"));
            }
            finally { File.Delete(pad); }
        }
    }

    [Fact]
    public void TheWheelScrollsPastTheSelectedRowUntilAKeyMovesIt()
    {
        using (new GameFolder())
        using (LauncherForm form = new LauncherForm(null))
        {
            form.Show();
            // On the Video page the selection starts on Resolution, the top row.
            Press(form, Keys.Tab); form.Refresh();                              // Video: Resolution, the top row
            // A delta of -120 is one wheel notch down.
            Reach.Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            form.Refresh();
            // The view scrolls even though the selection stays on the top row.
            Assert.True(Reach.Get<float>(form, "scrollPx") > 0);
            // Moving with a key brings the view back to the selection, and the scroll returns to
            // 0.
            Press(form, Keys.Down); Press(form, Keys.Up);
            Assert.Equal(0f, Reach.Get<float>(form, "scrollPx"));
        }
    }
}

public class LauncherRules
{
    /// <summary>
    /// Parses JSON with JavaScriptSerializer, so the values reach Game typed the way that
    /// serializer types them.
    /// </summary>
    static Dictionary<string, object> Settings(string json)
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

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
            // A JSON null and text that is not JSON both give an empty dictionary with readable
            // set to false.
            foreach (string broken in new[] { "null", "not json" })
            {
                folder.Write("private/launcher.json", broken);
                Assert.Empty(Game.LoadSettings(out readable));
                Assert.False(readable);
            }
        }
    }

    /// <summary>
    /// Backslashes are doubled only before a quote, whether in the text or the closing one: C:\a b\
    /// becomes "C:\a b\\", a"b becomes "a\"b", a\"b becomes "a\\\"b", and an empty argument becomes
    /// "".
    /// </summary>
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

    [Fact]
    public void ValuesOfTheWrongKindFallBack()
    {
        Dictionary<string, object> s = Settings("{\"on\":\"true\",\"half\":2.5,\"most\":3.7,\"word\":\"abc\",\"huge\":1e20,\"n\":5,\"t\":true}");
        // The string "true" is not a bool, so the fallback is used.
        Assert.False(Game.Bool(s, "on", false));
        Assert.True(Game.Bool(s, "t", false));
        // Fractions are rounded: 2.5 gives 2 and 3.7 gives 4.
        Assert.Equal(2, Game.Int(s, "half", 0));
        Assert.Equal(4, Game.Int(s, "most", 0));
        // A word, and 1e20, which is beyond the range of an int, both fall back.
        Assert.Equal(7, Game.Int(s, "word", 7));
        Assert.Equal(7, Game.Int(s, "huge", 7));
        // Str accepts only strings, so the number 5 falls back to "x".
        Assert.Equal("x", Game.Str(s, "n", "x"));
        Assert.Equal("abc", Game.Str(s, "word", "x"));
        // ScreenShape gives 4:3 when widescreen is false and 16:9 when it is unset.
        Assert.Equal("4:3", Game.ScreenShape(Settings("{\"widescreen\":false}")));
        Assert.Equal("16:9", Game.ScreenShape(Settings("{}")));
    }

    [Fact]
    public void AnUnlistedAspectRatioSurvivesOnlyANonPlaySave()
    {
        using (new GameFolder())
        {
            // Saves a shape that none of the launcher's choices match.
            Game.SaveSettings(Settings("{\"screen\":\"43:18\"}"));
            using (LauncherForm form = new LauncherForm(null))
            {
                // BuildSettings(false) keeps 43:18, while Settings() puts Game.UltrawideShape() in
                // its place.
                Assert.Equal("43:18", ((Dictionary<string, object>)Reach.Call(form, "BuildSettings", false))["screen"]);
                Assert.Equal(Game.UltrawideShape(), form.Settings()["screen"]);
            }
        }
    }

    /// <summary>
    /// d3d12 alone maps to renderer 0, vulkan to 1 and both to 2; unlockAll or dedicationCard set
    /// to false shows as index 1, and reading the settings back gives the inverse.
    /// </summary>
    [Theory]
    [InlineData("{}", 0, 0, 0)]
    [InlineData("{\"d3d12\":true}", 0, 0, 0)]
    [InlineData("{\"vulkan\":true}", 1, 0, 0)]
    [InlineData("{\"vulkan\":true,\"d3d12\":true,\"unlockAll\":false,\"dedicationCard\":false}", 2, 1, 1)]
    public void RendererAndTheInvertedRowsMapBothWays(string saved, int renderer, int unlock, int dedication)
    {
        using (new GameFolder())
        {
            Game.SaveSettings(Settings(saved));
            using (LauncherForm form = new LauncherForm(null))
            {
                Assert.Equal(renderer, Reach.Get<Row>(form, "renderer").Index);
                Assert.Equal(unlock, Reach.Get<Row>(form, "unlock").Index);
                Assert.Equal(dedication, Reach.Get<Row>(form, "dedication").Index);
                Dictionary<string, object> back = form.Settings();
                Assert.Equal(renderer != 0, back["vulkan"]);
                Assert.Equal(renderer == 2, back["d3d12"]);
                Assert.Equal(unlock == 0, back["unlockAll"]);
                Assert.Equal(dedication == 0, back["dedicationCard"]);
            }
        }
    }

    [Fact]
    public void PrivatePathsAreRedacted()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The home folder prefix is replaced with ~.
        Assert.Equal("~/save/x", Game.RedactPrivate(home + "/save/x"));
        Regex windows = (Regex)Reach.Call(typeof(Game), "PrivatePattern", @"C:\Users\bob", "bob");
        // The pattern replaces the full profile path and a bare folder with the user name, but not
        // the longer name bobby.
        Assert.Equal(@"~\save D:\~\x C:\Users\bobby", windows.Replace(@"C:\Users\bob\save D:\bob\x C:\Users\bobby", "~"));
    }

    [Fact]
    public void NearestHeightAndWrap()
    {
        // Nearest returns the index of the closest listed height: 1200 gives 2, 400 gives 0 and
        // 2160 gives 4.
        Assert.Equal(2, Reach.Call(typeof(LauncherForm), "Nearest", 1200));
        Assert.Equal(0, Reach.Call(typeof(LauncherForm), "Nearest", 400));
        Assert.Equal(4, Reach.Call(typeof(LauncherForm), "Nearest", 2160));
        // Wrap(-1, 4) wraps past zero round to 3, and Wrap(5, 0) gives 0 when there are no
        // choices.
        Assert.Equal(3, Reach.Call(typeof(LauncherForm), "Wrap", -1, 4));
        Assert.Equal(0, Reach.Call(typeof(LauncherForm), "Wrap", 5, 0));
    }
}
