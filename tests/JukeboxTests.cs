/*
 * Checks the Jukebox Editor from start to finish against a game folder that each test builds for
 * itself. Small ADX files are generated byte by byte, then either packed into an AFS archive or
 * written as loose files, forming two disc albums and one imported album. The job tests construct
 * a JukeboxEditor, which has already loaded the albums when the constructor returns, so LayOut
 * must run first. They then read or drive its albums, grids and fields through Reach and check
 * what Save or closing wrote to names.txt and assignments.txt. The rule tests call the decoder and
 * the editor's static helpers on tiny inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The Jukebox Editor's jobs, through JukeboxEditor and Adx as JukeboxEditorProgram.Main joins
// them, with a small disc and imported album laid out in the test output folder.
public class JukeboxJobs
{
    /// <summary>
    /// Writes value big-endian, most significant byte first, into the four bytes from at; for
    /// example 22050 (0x5622) becomes 00 00 56 22.
    /// </summary>
    static void Be32(byte[] b, int at, int value) { b[at] = (byte)(value >> 24); b[at + 1] = (byte)(value >> 16); b[at + 2] = (byte)(value >> 8); b[at + 3] = (byte)value; }

    // An ADX of the given frames (silent ones when none are given), then the end frame.
    public static byte[] Adx(int samples, byte[] frames = null, int rate = 22050)
    {
        // The 32-byte header gets the sample rate at offset 8 and the sample count at offset 12,
        // both written by Be32.
        byte[] head = new byte[32];
        head[0] = 0x80; head[3] = 28; head[4] = 3; head[5] = 18; head[6] = 4; head[7] = 1;
        Be32(head, 8, rate); Be32(head, 12, samples); head[16] = 500 >> 8; head[17] = 500 & 0xFF; head[18] = 4;
        byte[] end = new byte[18]; end[0] = 0x80; end[1] = 0x01;
        // With no frames given, it writes one 18-byte frame per 32 samples, rounded up: 44100
        // samples give (44100 + 31) / 32 = 1379 frames, or 24,822 zero bytes.
        return head.Concat(frames ?? new byte[18 * ((samples + 31) / 32)]).Concat(end).ToArray();
    }

    // An AFS archive; an entry with no data points past the end of the file.
    static void Afs(string path, params Tuple<string, byte[]>[] files)
    {
        // Data starts after the magic, the count, one 8-byte offset-and-length pair per file and
        // one more pair for the name table: 16 + 8 × 4 = 48 for the four-file archive in LayOut.
        int at = 16 + 8 * files.Length;
        MemoryStream body = new MemoryStream();
        BinaryWriter w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("AFS\0")); w.Write(files.Length);
        foreach (Tuple<string, byte[]> f in files)
        {
            // A null entry gets offset 1 << 20 (1,048,576) and length 64 but adds nothing to body,
            // so the offsets of later entries are unchanged.
            w.Write(f.Item2 == null ? 1 << 20 : at + (int)body.Length); w.Write(f.Item2 == null ? 64 : f.Item2.Length);
            if (f.Item2 != null) body.Write(f.Item2, 0, f.Item2.Length);
        }
        // The last pair places the name table just after the data, with one 48-byte slot per file.
        w.Write(at + (int)body.Length); w.Write(48 * files.Length);
        w.Write(body.ToArray());
        // Each name is padded with NUL bytes to fill its 48-byte slot, in the same order as the
        // entries.
        foreach (Tuple<string, byte[]> f in files) w.Write(Encoding.ASCII.GetBytes(f.Item1.PadRight(48, '\0')));
        w.Close();
    }

    // Two disc albums and an imported DOA3 album; sizes in seconds at 22,050 Hz.
    static void LayOut(GameFolder folder)
    {
        // The DOA2 archive holds tracks of 2 s, 3 s and 0.5 s plus the entry with no data; the
        // first test expects only the 2 s and 3 s tracks to be listed.
        Directory.CreateDirectory(folder.Path_("private", "play-disc", "DOA2"));
        Afs(folder.Path_("private", "play-disc", "DOA2", "bgm.afs"),
            Tuple.Create("title.adx", Adx(44100)), Tuple.Create("stage_01.adx", Adx(66150)),
            Tuple.Create("short.adx", Adx(11025)), Tuple.Create("past.adx", (byte[])null));
        // DOA1 is a folder of loose ADX files, with a text file among them that is not audio.
        Directory.CreateDirectory(folder.Path_("private", "play-disc", "DOA1", "Sound"));
        File.WriteAllBytes(folder.Path_("private", "play-disc", "DOA1", "Sound", "b_theme.adx"), Adx(22050));
        File.WriteAllBytes(folder.Path_("private", "play-disc", "DOA1", "Sound", "a-intro.adx"), Adx(44100));
        folder.Write("private/play-disc/DOA1/Sound/readme.txt", "not music");
        Directory.CreateDirectory(folder.Path_("jukebox", "doa3"));
        File.WriteAllBytes(folder.Path_("jukebox", "doa3", "track01.adx"), Adx(88200));
        // The second tracks.txt entry climbs out of the album folder with ../, and the loader must
        // drop it.
        folder.Write("jukebox/doa3/tracks.txt", "#title\tThird\ntrack01.adx\tdisc\t4\tOpening\n../x.adx\tdisc\t1\tEscape\n");
        // Gives doa2u a comment line, one track name and an album title, which the rename test
        // later merges into.
        folder.Write("jukebox/doa2u/names.txt", "# mine\nstage_01.adx = Stage One\nalbum = Second\n");
    }

    /// <summary>
    /// Both helpers fetch the editor's members by name through Reach, so they keep working without
    /// public accessors.
    /// </summary>
    static List<Album> Albums(JukeboxEditor editor) { return Reach.Get<List<Album>>(editor, "albums"); }
    static DataGridView Slots(JukeboxEditor editor) { return Reach.Get<DataGridView>(editor, "slots"); }

    // Picks the labelled choice in a slot's drop-down as a user does; the grid commits it.
    static void Pick(DataGridView slots, int row, string label)
    {
        // Column 1 holds the drop-down; BeginEdit(false) opens its editing ComboBox, so choosing
        // by label goes through the same path as a click.
        slots.CurrentCell = slots.Rows[row].Cells[1];
        slots.BeginEdit(false);
        ComboBox box = (ComboBox)slots.EditingControl;
        box.SelectedItem = box.Items.Cast<object>().First(c => c.ToString() == label);
    }

    [Fact]
    public void AlbumsLoadInOrderWithLengthsAndNames()
    {
        using (GameFolder folder = new GameFolder())
        {
            LayOut(folder);
            using (JukeboxEditor editor = new JukeboxEditor())
            {
                List<Album> albums = Albums(editor);
                // The albums come in the order DOA2U, DOA1U, DOA3; DOA2U takes its title from
                // names.txt, and DOA1U, which has none, keeps the built-in title.
                Assert.Equal(new[] { "DOA2U", "DOA1U", "DOA3" }, albums.Select(a => a.Tab));
                Assert.Equal(new[] { "Second", "Dead or Alive Ultimate", "Third" }, albums.Select(a => a.Title));
                // Tracks are sorted by name. names.txt renames stage_01.adx to Stage One,
                // title.adx is labelled from its stem, and short.adx and past.adx are not there.
                Assert.Equal(new[] { "Stage One", "Title" }, albums[0].Tracks.Select(t => t.Name));
                // Seconds are samples divided by rate: 66150 / 22050 = 3 and 44100 / 22050 = 2.
                Assert.Equal(new[] { 3.0, 2.0 }, albums[0].Tracks.Select(t => t.Seconds));
                // Loose files are named from their stem, with the hyphen turned into a space, and
                // readme.txt is skipped.
                Assert.Equal(new[] { "A Intro", "B Theme" }, albums[1].Tracks.Select(t => t.Name));
                Assert.Equal("Opening", albums[2].Tracks.Single().Name);
                Assert.Equal(4.0, albums[2].Tracks.Single().Seconds);
                // The slots grid has one row per DOA2U track, in the same order as the album.
                Assert.Equal(new object[] { "Stage One", "Title" }, Slots(editor).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
            }
        }
    }

    [Fact]
    public void RenamesAreMergedIntoNamesTxt()
    {
        using (GameFolder folder = new GameFolder())
        {
            LayOut(folder);
            using (JukeboxEditor editor = new JukeboxEditor())
            {
                // Row 1 is title.adx, because the tracks sort as Stage One then Title.
                Reach.Get<DataGridView>(editor, "grid").Rows[1].Cells[1].Value = "Menu";
                Reach.Get<TextBox>(editor, "title").Text = "Two";
                Assert.True((bool)Reach.Call(editor, "Save"));
            }
            // The comment and the existing track line keep their places, the album line is
            // rewritten in place, and the new name is appended at the end.
            Assert.Equal(new[] { "# mine", "stage_01.adx = Stage One", "album = Two", "title.adx = Menu" },
                File.ReadAllLines(folder.Path_("jukebox", "doa2u", "names.txt")));
            // DOA3 had no names.txt, so Save creates one; four lines, the first being this header,
            // come before its entries.
            string[] doa3 = File.ReadAllLines(folder.Path_("jukebox", "doa3", "names.txt"));
            Assert.StartsWith("# The Jukebox's names for the DOA3 album", doa3[0]);
            Assert.Equal(new[] { "album = Third", "track01.adx = Opening" }, doa3.Skip(4));
        }
    }

    [Fact]
    public void PreviewDecodesTheAdxAndPlaysUntilStopped()
    {
        // Scale 256; the first nibble 7, the second -8, then zeros that only the prediction fills.
        byte[] frames = new byte[36];
        frames[1] = 0xFF; frames[2] = 0x78; frames[19] = 0xFF;
        byte[] wav = global::Adx.ToWav(Adx(40, frames));
        // Two frames could hold 64 samples, but only the 40 the header claims are written, at 2
        // bytes each: 40 × 2 = 80 bytes after the 44-byte WAV header.
        Assert.Equal(44 + 80, wav.Length);
        // In the RIFF header, offset 40 holds the data size and offset 24 the sample rate.
        Assert.Equal(80, BitConverter.ToInt32(wav, 40));
        Assert.Equal(22050, BitConverter.ToInt32(wav, 24));
        // The first sample is the nibble 7 times the scale 256, which gives 1792.
        Assert.Equal(new short[] { 1792, 825, 170, -258, -524, -675, -746, -763 }, Enumerable.Range(0, 8).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)));

        using (GameFolder folder = new GameFolder())
        {
            LayOut(folder);
            using (JukeboxEditor editor = new JukeboxEditor())
            {
                editor.Show();
                Label status = Reach.Get<Label>(editor, "status");
                // The sound stand-in writes what is played beside its config.
                string played = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("ALSA_CONFIG_PATH")), "played.wav");
                // Deleting the file first stops one left by an earlier run from ending the wait
                // below.
                File.Delete(played);
                // Play starts on the first slot, Stage One, as the status line then shows.
                Reach.Call(editor, "Play");
                // Playback is not finished when Play returns, so the test pumps messages until
                // both the status and the file have appeared.
                Reach.Pump(() => status.Text.StartsWith("Playing") && File.Exists(played));
                Assert.Equal("Playing Stage One  (stage_01.adx)", status.Text);
                Assert.True(File.Exists(played));
                Assert.NotNull(Reach.Get<object>(editor, "player"));
                // Stop releases the player, and the field goes back to null.
                Reach.Call(editor, "Stop");
                Assert.Null(Reach.Get<object>(editor, "player"));
            }
        }
    }

    [Fact]
    public void ClosingWithANameOrAPickInProgressAsksAndSavesIt()
    {
        using (GameFolder folder = new GameFolder())
        {
            LayOut(folder);
            // Types into the name cell without ending the edit, so the text exists only in the
            // editing control when the form closes.
            Action<JukeboxEditor> typeName = editor =>
            {
                DataGridView grid = Reach.Get<DataGridView>(editor, "grid");
                grid.CurrentCell = grid.Rows[1].Cells[1];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "Menu";
            };
            // Leaves an uncommitted pick in slot 0, which is stage_01.adx.
            Action<JukeboxEditor> pick = editor => Pick(Slots(editor), 0, "DOA1U  ·  B Theme");
            foreach (Action<JukeboxEditor> edit in new[] { typeName, pick })
                using (JukeboxEditor editor = new JukeboxEditor())
                {
                    editor.Show();
                    edit(editor);
                    // Answers Yes to the question that closing asks, so the pending change is
                    // saved.
                    Reach.Answer(editor, DialogResult.Yes);
                    editor.Close();
                }
            Assert.Contains("title.adx = Menu", File.ReadAllLines(folder.Path_("jukebox", "doa2u", "names.txt")));
            // An assignment line holds the game's file, the album tab and the track file,
            // separated by tabs.
            Assert.Contains("stage_01.adx\tDOA1U\tb_theme.adx", File.ReadAllLines(folder.Path_("jukebox", "assignments.txt")));
        }
    }

    [Fact]
    public void AssignmentsSaveOnlyTheEditedSlots()
    {
        using (GameFolder folder = new GameFolder())
        {
            LayOut(folder);
            // A pick made earlier, title.adx to DOA3's track01.adx, which row 1 shows as album tab
            // and track name.
            folder.Write("jukebox/assignments.txt", "title.adx\tDOA3\ttrack01.adx\n");
            using (JukeboxEditor editor = new JukeboxEditor())
            {
                editor.Show();
                DataGridView slots = Slots(editor);
                Assert.Equal("DOA3  ·  Opening", slots.Rows[1].Cells[1].Value.ToString());
                Pick(slots, 0, "DOA1U  ·  B Theme");
                // Choosing the game's own music clears the pick for title.adx.
                Pick(slots, 1, "The game's own music");
                // Looking at a pick again and leaving it keeps it.
                slots.CurrentCell = slots.Rows[0].Cells[1];
                slots.BeginEdit(false);
                // Another program writes the file meanwhile.
                folder.Write("jukebox/assignments.txt", "title.adx\tDOA3\ttrack01.adx\nother.adx\tDOA3\ttrack01.adx\n");
                // Save reads the file again and applies only the two edited slots, so other.adx
                // from the outside write survives while title.adx is removed.
                Assert.True((bool)Reach.Call(editor, "Save"));
            }
            // Skip(1) passes over the header line that Save writes first.
            Assert.Equal(new[] { "other.adx\tDOA3\ttrack01.adx", "stage_01.adx\tDOA1U\tb_theme.adx" },
                File.ReadAllLines(folder.Path_("jukebox", "assignments.txt")).Skip(1));
        }
    }
}

public class JukeboxRules
{
    [Fact]
    public void AdxDecodingRefusesWhatThePreviewCannotPlayAndStopsAtTheEndFrame()
    {
        int channels, rate; long samples;
        // A RIFF WAV header is not an ADX header, so Header returns false.
        Assert.False(Adx.Header(Encoding.ASCII.GetBytes("RIFF....WAVEfmt ...."), out channels, out rate, out samples));
        // Forty zero bytes are refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Adx.ToWav(new byte[40]));
        // Changing either header byte must make ToWav throw instead of writing a WAV.
        byte[] encrypted = JukeboxJobs.Adx(64); encrypted[19] = 8;
        Assert.Throws<InvalidDataException>(() => Adx.ToWav(encrypted));
        byte[] blocks = JukeboxJobs.Adx(64); blocks[5] = 36;
        Assert.Throws<InvalidDataException>(() => Adx.ToWav(blocks));
        // The header claims 64 samples, but the end frame comes after the first 32.
        byte[] cut = JukeboxJobs.Adx(64, new byte[18]).Concat(new byte[18]).ToArray();
        // Only the first 32 samples are decoded, giving 44 + 32 × 2 = 108 bytes; the zero frame
        // after the end frame is never read.
        Assert.Equal(44 + 64, Adx.ToWav(cut).Length);
    }

    [Fact]
    public void NamesAndTrackFiles()
    {
        Type editor = typeof(JukeboxEditor);
        // Underscores and hyphens become spaces, each word is capitalised and the extension is
        // dropped.
        Assert.Equal("Stage 01 Theme", Reach.Call(editor, "StemLabel", "stage_01-theme.adx"));
        // A space inside a file name is allowed.
        Assert.True((bool)Reach.Call(editor, "BareName", "track 01.adx"));
        // An empty name, dots alone, a double dot, either path separator and a drive colon are all
        // rejected.
        foreach (string bad in new[] { "", ".", "a..b", "../x", "a/b", @"a\b", "c:x" })
            Assert.False((bool)Reach.Call(editor, "BareName", bad));
    }

    [Fact]
    public void AssignmentFileRules()
    {
        using (GameFolder folder = new GameFolder())
        {
            const string header = "# The Jukebox's assignments: the game's music<TAB>album<TAB>track file. Set in game.";
            // Holds a comment, a line with no tabs, a duplicate key with an extra fourth field,
            // and a blank line.
            string path = folder.Write("jukebox/assignments.txt", header + "\n# note\nodd line\na.adx\tX\t1.adx\na.adx\tY\t2.adx\tmore\n\n");
            Dictionary<string, string> read = (Dictionary<string, string>)Reach.Call(typeof(JukeboxEditor), "ReadAssignments", path);
            // The later a.adx line wins, and the field after the track file is dropped.
            Assert.Equal("Y\t2.adx", read["a.adx"]);
            // AssignmentText keeps the header line first, writes the assignments right after it,
            // then keeps the other comment and odd lines in order; the blank line is dropped.
            Assert.Equal(header + "\na.adx\tY\t2.adx\n# note\nodd line\n", Reach.Call(typeof(JukeboxEditor), "AssignmentText", path, read));
        }
    }

    [Fact]
    public void APickWhoseTrackIsGoneShowsAsTheGamesOwnMusicAndStays()
    {
        using (GameFolder folder = new GameFolder())
        {
            Directory.CreateDirectory(folder.Path_("private", "play-disc", "DOA2"));
            // An empty archive means the editor finds no DOA2 music, so the test adds title.adx to
            // music by hand and rebuilds the slots.
            File.WriteAllBytes(folder.Path_("private", "play-disc", "DOA2", "bgm.afs"), new byte[0]);
            folder.Write("jukebox/assignments.txt", "title.adx\tDOA4\tgone.adx\n");
            using (JukeboxEditor editor = new JukeboxEditor())
            {
                Reach.Get<List<Track>>(editor, "music").Add(new Track { File = "title.adx", Name = "Title" });
                Reach.Call(editor, "BuildSlots");
                // No DOA4 album exists here, so the slot shows the game's own music.
                Assert.Equal("The game's own music", Reach.Get<DataGridView>(editor, "slots").Rows[0].Cells[1].Value.ToString());
                Assert.True((bool)Reach.Call(editor, "Save"));
            }
            // The slot was never edited, so Save keeps the line for the missing album.
            Assert.Contains("title.adx\tDOA4\tgone.adx", File.ReadAllLines(folder.Path_("jukebox", "assignments.txt")));
        }
    }
}
