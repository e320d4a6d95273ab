/*
 * Checks the Voice Editor against clip folders that each test creates under
 * private/doa4-voice-all/aya/selections. Each clip file holds its own name as text, so after a
 * move or a removal the tests can tell which file ended up where by reading it. The job tests open
 * a VoiceEditor, act on its pools through Reach and check the folder and voice.ini. The rule tests
 * call KindOf, NextName and the settings loader on single inputs. One test runs the real import
 * tool through RunPython.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The Voice Editor's jobs, through VoiceEditor as VoiceEditorProgram.Main joins it, with the
// clip folder laid out beside the exe. The first fighter, Ayane, is selected at start.
public class VoiceJobs
{
    internal static string Selections(GameFolder folder) { return folder.Path_("private", "doa4-voice-all", "aya", "selections"); }

    internal static void Clips(GameFolder folder, params string[] names)
    {
        // The removed folder is always made, even when no names are given.
        Directory.CreateDirectory(Path.Combine(Selections(folder), "removed"));
        foreach (string name in names) File.WriteAllText(Path.Combine(Selections(folder), name), name);
    }

    static Pool[] Pools(VoiceEditor editor) { return Reach.Get<Pool[]>(editor, "pools"); }
    static string[] Listed(Pool pool) { return pool.List.Items.Cast<string>().ToArray(); }

    [Fact]
    public void ClipsAreListedByKindAndSorted()
    {
        using (GameFolder folder = new GameFolder())
        {
            // The clips are written out of order, along with a LV4 clip and a text file.
            Clips(folder, "ayane_KO_02.wav", "ayane_HIT_LV1_02.wav", "ayane_HIT_LV1_01.wav", "ayane_HIT_LV2_01.wav",
                "ayane_HIT_LV3_01.wav", "ayane_KO_01.wav", "ayane_HIT_LV4_01.wav", "notes.txt");
            using (VoiceEditor editor = new VoiceEditor())
            {
                Pool[] pools = Pools(editor);
                // Pools 0 to 3 are HIT_LV1, HIT_LV2, HIT_LV3 and KO, each sorted; the LV4 clip and
                // notes.txt are listed in none of them.
                Assert.Equal(new[] { "ayane_HIT_LV1_01.wav", "ayane_HIT_LV1_02.wav" }, Listed(pools[0]));
                Assert.Equal(new[] { "ayane_HIT_LV2_01.wav" }, Listed(pools[1]));
                Assert.Equal(new[] { "ayane_HIT_LV3_01.wav" }, Listed(pools[2]));
                Assert.Equal(new[] { "ayane_KO_01.wav", "ayane_KO_02.wav" }, Listed(pools[3]));
            }
            // The unlisted LV4 clip stays on disk.
            Assert.True(File.Exists(Path.Combine(Selections(folder), "ayane_HIT_LV4_01.wav")));
        }
    }

    [Fact]
    public void RemovedClipsMoveIntoRemovedWithoutClashing()
    {
        using (GameFolder folder = new GameFolder())
        {
            // The removed folder already holds a file named ayane_KO_01.wav.
            Clips(folder, "ayane_KO_01.wav", "ayane_KO_02.wav", "removed/ayane_KO_01.wav");
            using (VoiceEditor editor = new VoiceEditor())
            {
                Pool ko = Pools(editor)[3];
                ko.List.SelectedIndex = 0;
                Reach.Call(editor, "Remove", ko);
                Assert.Equal(new[] { "ayane_KO_02.wav" }, Listed(ko));
            }
            // The clash is settled with a " (2)" suffix, and the content proves the file came from
            // selections.
            Assert.Equal("ayane_KO_01.wav", File.ReadAllText(Path.Combine(Selections(folder), "removed", "ayane_KO_01 (2).wav")));
        }
    }

    [Fact]
    public void MovedClipsTakeTheTargetsNextNameAndAnOverfullMoveIsRefused()
    {
        using (GameFolder folder = new GameFolder())
        {
            // LV1 holds only 02, and LV3 is full with 16 clips.
            Clips(folder, new[] { "ayane_KO_01.wav", "ayane_KO_02.wav", "ayane_HIT_LV1_02.wav" }
                .Concat(Enumerable.Range(1, 16).Select(n => "ayane_HIT_LV3_" + n.ToString("00") + ".wav")).ToArray());
            using (VoiceEditor editor = new VoiceEditor())
            {
                Pool[] pools = Pools(editor);
                pools[3].List.SelectedIndex = 1;
                // KO_02 moves into LV1 and takes its first free number, 01.
                Reach.Call(editor, "MoveClips", pools[3], pools[0]);
                Assert.Equal(new[] { "ayane_HIT_LV1_01.wav", "ayane_HIT_LV1_02.wav" }, Listed(pools[0]));
                Assert.Equal("ayane_KO_02.wav", File.ReadAllText(Path.Combine(Selections(folder), "ayane_HIT_LV1_01.wav")));

                pools[3].List.SelectedIndex = 0;
                // Answers OK to the message that refuses the move.
                Reach.Answer(editor, DialogResult.OK);
                Reach.Call(editor, "MoveClips", pools[3], pools[2]);
                // KO_01 stays where it was, and LV3 still has 16 clips.
                Assert.Equal(new[] { "ayane_KO_01.wav" }, Listed(pools[3]));
                Assert.Equal(16, Listed(pools[2]).Length);
            }
        }
    }

    [Fact]
    public void SettingsAreWrittenAtOnceAndReadBack()
    {
        using (GameFolder folder = new GameFolder())
        {
            Clips(folder);
            using (VoiceEditor editor = new VoiceEditor())
            {
                // Nothing calls a save, so these values must be written as they change.
                Reach.Get<NumericUpDown>(editor, "gap").Value = 1.5M;
                Reach.Get<NumericUpDown>(editor, "volume").Value = -2.5M;
                // As the asserts show, meterLow set to 60 is written as meter_high=60, and
                // mediumFrom as heavy_from.
                Reach.Get<NumericUpDown>(editor, "meterLow").Value = 60;
                Reach.Get<NumericUpDown>(editor, "mediumFrom").Value = 40;
                Reach.Get<CheckBox>(editor, "heavyAlways").Checked = false;
            }
            string ini = File.ReadAllText(Path.Combine(Selections(folder), "voice.ini"));
            Assert.Contains("gap_ms=1500", ini);
            Assert.Contains("volume_db=-2.5", ini);
            Assert.Contains("meter_high=60", ini);
            Assert.Contains("heavy_from=40", ini);
            Assert.Contains("heavy_always=0", ini);
            // A second editor reads the file back, and the 60 shows in meterHigh.
            using (VoiceEditor editor = new VoiceEditor())
            {
                Assert.Equal(1.5M, Reach.Get<NumericUpDown>(editor, "gap").Value);
                Assert.Equal(60, Reach.Get<NumericUpDown>(editor, "meterHigh").Value);
                Assert.False(Reach.Get<CheckBox>(editor, "heavyAlways").Checked);
            }
        }
    }

    [Fact]
    public void SaveMappingRunsTheVoiceToolWithTheBundledPython()
    {
        using (GameFolder folder = new GameFolder())
        {
            Clips(folder, "ayane_KO_01.wav");
            string root = folder.Path_("private", "doa4-voice-all");
            string afs = folder.Write("private/snd.afs", "voice banks");
            string script = Path.Combine(folder.Root, "tools", "import_doa4_voices.py");
            string json = folder.Path_("tools", "doa4_voice_selections.json");
            try
            {
                // The third element receives the tool's exit code after the call.
                object[] args = { folder.Root, "\"" + script + "\" \"" + afs + "\" --save-selections --out \"" + root + "\"", 0 };
                // Runs the real import script with the game folder as the working root.
                string output = (string)Reach.Call(typeof(VoiceEditor), "RunPython", args);
                Assert.Equal(0, args[2]);
                Assert.StartsWith("Saved 1 fighters and 1 clips", output);
                Assert.Contains("ayane_KO_01.wav", File.ReadAllText(json));

                args = new object[] { folder.Root, "\"" + script + "\" \"" + afs + ".gone\" --save-selections --out \"" + root + "\"", 0 };
                // A missing archive gives output starting with "Cannot read" and exit code 1.
                Assert.StartsWith("Cannot read", (string)Reach.Call(typeof(VoiceEditor), "RunPython", args));
                Assert.Equal(1, args[2]);
            }
            finally { File.Delete(json); }
        }
    }
}

public class VoiceRules
{
    /// <summary>
    /// KO may be upper or lower case, with - or _ before it, but must stand as a word of its own,
    /// so kobe.wav is null; a malformed HIT_LV name gives null even with _KO in it, and only .wav
    /// files count.
    /// </summary>
    [Theory]
    [InlineData("ayane_HIT_LV2_03.wav", "HIT_LV2")]
    [InlineData("ayane_HIT_LV4_01.wav", null)]
    [InlineData("ayane_HIT_LV_KO.wav", null)]
    [InlineData("ayane_HIT_LV", null)]
    [InlineData("ayane_KO_01.wav", "KO")]
    [InlineData("ko-1.WAV", "KO")]
    [InlineData("ayane_ko.wav", "KO")]
    [InlineData("kobe.wav", null)]
    [InlineData("kobe_KO.wav", "KO")]
    [InlineData("ayane_KO_01.mp3", null)]
    public void KindOfReadsTheListFromTheName(string name, string kind)
    {
        Assert.Equal(kind, Reach.Call(typeof(VoiceEditor), "KindOf", name));
    }

    [Fact]
    public void NextNameTakesTheFirstFreeNumber()
    {
        using (GameFolder folder = new GameFolder())
        {
            // LV2 has a gap at 02.
            VoiceJobs.Clips(folder, "ayane_HIT_LV2_01.wav", "ayane_HIT_LV2_03.wav");
            using (VoiceEditor editor = new VoiceEditor())
                Assert.Equal(Path.Combine(VoiceJobs.Selections(folder), "ayane_HIT_LV2_02.wav"),
                    Reach.Call(editor, "NextName", Reach.Get<Pool[]>(editor, "pools")[1]));
        }
    }

    [Fact]
    public void SettingsFallBackToDefaultsAndAreClamped()
    {
        using (GameFolder folder = new GameFolder())
        {
            VoiceJobs.Clips(folder);
            using (VoiceEditor editor = new VoiceEditor())
            {
                // The defaults with no voice.ini: a gap of 0.7 s, mediumFrom 22 and heavyAlways
                // on.
                Assert.Equal(0.7M, Reach.Get<NumericUpDown>(editor, "gap").Value);
                Assert.Equal(22, Reach.Get<NumericUpDown>(editor, "mediumFrom").Value);
                Assert.True(Reach.Get<CheckBox>(editor, "heavyAlways").Checked);
                // Holds a gap that is too small, an upper-case key, a commented line, a bad number
                // and two volume lines.
                File.WriteAllText(Path.Combine(VoiceJobs.Selections(folder), "voice.ini"),
                    "gap_ms=50\nMETER_LOW=900\n# heavy_from=5\nheavy_from=oops\nvolume_db=3\nvolume_db=-99\nheavy_always=0\n");
                Reach.Call(editor, "LoadFighter");
                // 50 ms is raised to 0.1 s; METER_LOW is read whatever its case and clamped to
                // 500; oops falls back to 35; and the later volume_db, -99, is clamped to -30.
                Assert.Equal(0.1M, Reach.Get<NumericUpDown>(editor, "gap").Value);
                Assert.Equal(500, Reach.Get<NumericUpDown>(editor, "meterLow").Value);
                Assert.Equal(35, Reach.Get<NumericUpDown>(editor, "heavyFrom").Value);
                Assert.Equal(-30, Reach.Get<NumericUpDown>(editor, "volume").Value);
                Assert.False(Reach.Get<CheckBox>(editor, "heavyAlways").Checked);
            }
        }
    }
}
