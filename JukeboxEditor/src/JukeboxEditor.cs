/*
 * Builds a Windows Forms editor over a game folder's jukebox directory. At startup it finds the
 * root and the disc folder, reads two albums from the disc (one from bgm.afs, one from DOA1\Sound)
 * and one album per imported folder that has a tracks.txt, then lays the names.txt names and the
 * assignments.txt picks over them. The Tracks tab edits album titles and track names in memory,
 * and the Assignments tab maps each music slot to any album's track or to the game's own music.
 * Play decodes a track on a background thread and uses playId to drop stale results. Save merges
 * the names into each album's names.txt and only the edited slots into assignments.txt, writing
 * each file through a temp file. The loading flag mutes change handlers while code fills controls,
 * and dirty drives the prompt shown on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// A small window for naming the albums' tracks, previewing them, and picking the track
// each of the game's music slots plays.
class JukeboxEditor : Form
{
    /// <summary>
    /// Label for the one choice that has no track; picking it removes the slot's assignment.
    /// </summary>
    const string Own = "The game's own music";

    /// <summary>
    /// root is the folder that holds the game. jukebox is root\jukebox. disc is the first candidate
    /// folder that holds DOA2\bgm.afs, or null if none does; then both disc albums and all music
    /// slots are left out.
    /// </summary>
    readonly string root, jukebox, disc;
    /// <summary>
    /// In list order: the two disc albums first when disc was found, then the imported ones.
    /// </summary>
    readonly List<Album> albums = new List<Album>();
    /// <summary>
    /// Filled only by LoadDoa2u from that album's kept tracks; each slot is keyed by its track's
    /// File.
    /// </summary>
    readonly List<Track> music = new List<Track>();      // the game's music slots
    /// <summary>
    /// Slots changed since the last save. Save lays only these over the file's current contents, so
    /// slots changed by another writer meanwhile are kept.
    /// </summary>
    readonly HashSet<string> editedSlots = new HashSet<string>();
    /// <summary>
    /// Slot key to "album tab&lt;TAB&gt;track file", as read from assignments.txt and then edited
    /// here; a missing key means the game's own music.
    /// </summary>
    readonly Dictionary<string, string> assigned = new Dictionary<string, string>();

    readonly ListBox albumList = new ListBox();
    readonly TextBox title = new TextBox();
    readonly DataGridView grid = new DataGridView();
    readonly DataGridView slots = new DataGridView();
    readonly Label status = new Label();
    readonly Button play = new Button(), stop = new Button(), save = new Button();

    /// <summary>
    /// The player that is sounding now; Stop stops and disposes it.
    /// </summary>
    System.Media.SoundPlayer player;
    /// <summary>
    /// Play and Stop both increment it; a decode thread plays its result only if the id it captured
    /// is still the current one.
    /// </summary>
    int playId;                                           // so an old decode can't play late
    /// <summary>
    /// dirty marks an unsaved title, name or pick. loading is set while code fills controls, so the
    /// change handlers ignore the events this raises.
    /// </summary>
    bool dirty, loading;

    public JukeboxEditor()
    {
        // If Launcher.exe is not beside the executable but ..\private exists, the executable is
        // taken to sit one folder below the root; for example, root\tools\ gives root.
        root = AppDomain.CurrentDomain.BaseDirectory;     // the game's folder
        if (!File.Exists(Path.Combine(root, "Launcher.exe")) && Directory.Exists(Path.Combine(root, "..", "private")))
            root = Path.GetFullPath(Path.Combine(root, ".."));
        jukebox = Path.Combine(root, "jukebox");
        string legacy = Path.Combine(root, "private", "jukebox");
        // Moves an older private\jukebox folder to root\jukebox once. A failed move is ignored,
        // and the editor then reads whatever is at the new path.
        try { if (!Directory.Exists(jukebox) && Directory.Exists(legacy)) Directory.Move(legacy, jukebox); }
        catch (Exception) { }
        // play-disc is tried before imported-disc\disc; a folder counts only if it contains
        // DOA2\bgm.afs.
        disc = new[] {
            Path.Combine(root, "private", "play-disc"),       // the game's disc
            Path.Combine(root, "private", "imported-disc", "disc") }.FirstOrDefault(
            d => File.Exists(Path.Combine(d, "DOA2", "bgm.afs")));

        Text = "Jukebox Editor - Dead or Alive 2 Ultimate";
        Size = new Size(1000, 680);
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);

        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        TabPage tracksPage = new TabPage("Tracks");
        TabPage assignPage = new TabPage("Assignments");
        tabs.TabPages.Add(tracksPage);
        tabs.TabPages.Add(assignPage);

        albumList.Dock = DockStyle.Left; albumList.Width = 300; albumList.IntegralHeight = false;
        albumList.FormattingEnabled = true;
        // Skips the selection change caused by the title box's row refresh on Leave.
        albumList.SelectedIndexChanged += (s, e) => { if (!loading) ShowAlbum(); };

        Panel titlePanel = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6) };
        Label titleLabel = new Label { Text = "Album name:", AutoSize = true, Dock = DockStyle.Left,
                                       Padding = new Padding(0, 4, 6, 0) };
        // Keep the album's name as it is typed; refresh its list row when the box loses focus.
        title.Dock = DockStyle.Fill;
        title.TextChanged += (s, e) => {
            Album current = albumList.SelectedItem as Album;
            // Nothing to store if no album is selected, the box is being filled by ShowAlbum, or
            // the text is unchanged.
            if (current == null || loading || current.Title == title.Text) return;
            current.Title = title.Text;
            dirty = true;
        };
        title.Leave += (s, e) => {
            int selected = albumList.SelectedIndex;
            if (selected < 0) return;
            loading = true;
            // Assigning the item to its own slot makes the ListBox format the row again, so the
            // new title shows. The selection is then set back under loading, so ShowAlbum does not
            // run and reset the grid.
            albumList.Items[selected] = albumList.Items[selected];
            albumList.SelectedIndex = selected;
            loading = false;
        };
        titlePanel.Controls.Add(title); titlePanel.Controls.Add(titleLabel);

        SetUpGrid(grid);
        // Column 1, the name, is the only editable column; GridEdited and the double-click handler
        // both depend on that index.
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", Width = 44, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name (click to edit)", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Length", Width = 70, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "File", Width = 200, ReadOnly = true });
        grid.CellValueChanged += GridEdited;
        // A double-click on the name column edits the name (through SetUpGrid's click handler)
        // instead of playing the track.
        grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex != 1) Play(); };
        grid.KeyDown += (s, e) => {
            // Space plays only outside edit mode, so it can still be typed into a name.
            if (e.KeyCode == Keys.Space && !grid.IsCurrentCellInEditMode) { Play(); e.Handled = true; }
        };

        Panel tracksPanel = new Panel { Dock = DockStyle.Fill };
        // Controls added later dock first: titlePanel takes the top before grid fills the rest,
        // and on the page albumList docks left, then the splitter, then tracksPanel fills.
        tracksPanel.Controls.Add(grid); tracksPanel.Controls.Add(titlePanel);
        tracksPage.Controls.Add(tracksPanel);
        tracksPage.Controls.Add(new Splitter { Dock = DockStyle.Left });
        tracksPage.Controls.Add(albumList);

        SetUpGrid(slots);
        slots.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "The game's music", Width = 220, ReadOnly = true });
        // Holds Choice objects as items and as cell values; the drop-down shows each item through
        // Choice.ToString.
        DataGridViewComboBoxColumn pick = new DataGridViewComboBoxColumn {
            HeaderText = "Plays", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
            ValueType = typeof(Choice) };
        slots.Columns.Add(pick);
        slots.CellValueChanged += SlotEdited;
        slots.CurrentCellDirtyStateChanged += (s, e) => {
            // Commits at each pick, so SlotEdited runs at once rather than when the cell is left.
            if (slots.IsCurrentCellDirty) slots.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // The drop-down's text can't be parsed into a Choice: the value committed is the item picked.
        slots.CellParsing += (s, e) => {
            ComboBox box = slots.EditingControl as ComboBox;
            if (box != null && box.SelectedItem is Choice) { e.Value = box.SelectedItem; e.ParsingApplied = true; }
        };
        // Mono's drop-down starts with no item chosen, which leaving the cell would commit: the
        // cell's own item is chosen in it first.
        slots.EditingControlShowing += (s, e) => {
            ComboBox box = (ComboBox)e.Control;
            // FindStringExact returns -1 for text that is not in the list, which leaves no item
            // chosen.
            box.SelectedIndex = box.FindStringExact(Convert.ToString(slots.CurrentCell.FormattedValue));
        };
        // Errors converting a cell's value are dropped instead of being thrown.
        slots.DataError += (s, e) => { e.ThrowException = false; };
        assignPage.Controls.Add(slots);
        Label note = new Label {
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(6),
            Text = "Choose the track each of the game's music plays. Preview a track on the Tracks page. Assignments are offline only: online the game plays its own music." };
        // Added after slots, so it docks to the top before the grid fills the rest.
        assignPage.Controls.Add(note);

        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44,
            Padding = new Padding(6), FlowDirection = FlowDirection.LeftToRight };
        play.Text = "▶ Play"; play.Width = 90;
        play.Click += (s, e) => Play();
        stop.Text = "■ Stop"; stop.Width = 90;
        stop.Click += (s, e) => Stop();
        save.Text = "Save"; save.Width = 90;
        save.Click += (s, e) => Save();
        status.AutoSize = true; status.Padding = new Padding(10, 7, 0, 0);
        bottom.Controls.AddRange(new Control[] { play, stop, save, status });

        Controls.Add(tabs);
        // Added last, so it docks to the bottom first and the tabs fill the space above it.
        Controls.Add(bottom);
        FormClosing += AskToSave;

        // LoadAlbums must fill albums, music and assigned before BuildSlots reads them. Selecting
        // index 0 then raises SelectedIndexChanged, which fills the track grid.
        LoadAlbums();
        BuildSlots();
        if (albumList.Items.Count > 0) albumList.SelectedIndex = 0;
        status.Text = disc == null
            ? "The game's disc was not found in private\\play-disc: build the game first. Imported albums still show."
            : "Double-click a track or press Space to hear it. Edit a name, then Save. The game reads the changes when it starts.";
    }

    /// <summary>
    /// Shared setup for both grids: one full row selected at a time, no row headers, and no adding
    /// or deleting rows.
    /// </summary>
    static void SetUpGrid(DataGridView g)
    {
        g.Dock = DockStyle.Fill; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false; g.RowHeadersVisible = false; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = false; g.BackgroundColor = SystemColors.Window; g.BorderStyle = BorderStyle.None;
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        // A single click on an editable cell starts editing at once, with its text selected.
        g.CellClick += (s, e) => { if (e.RowIndex >= 0 && !g.Columns[e.ColumnIndex].ReadOnly) g.BeginEdit(true); };
    }

    // ---------------------------------------------------------------- loading

    void LoadAlbums()
    {
        // music is cleared here and refilled only by LoadDoa2u, so without a disc the Assignments
        // tab has no rows.
        albums.Clear(); music.Clear();
        if (disc != null) { albums.Add(LoadDoa2u()); albums.Add(LoadDoa1u()); }
        // Imported albums have their own folder each: the known ones first, in this order,
        // then any other album folder by name.
        string[] known = { "doa2u-movies", "doa3", "doa4", "doaxbv" };
        List<string> folders = Directory.Exists(jukebox)
            ? Directory.GetDirectories(jukebox).Select(Path.GetFileName).ToList() : new List<string>();
        foreach (string k in known) if (!folders.Contains(k, StringComparer.OrdinalIgnoreCase)) folders.Insert(0, k);
        // Every known name is tried even without a folder; LoadFolder then returns null and the
        // album is skipped. With folders {DOA4, mine, Extra} the order is doa2u-movies, doa3,
        // doa4, doaxbv, Extra, mine, and "DOA4" is not repeated because its lower case is known.
        foreach (string folder in known.Concat(folders.Where(f => !known.Contains(f.ToLowerInvariant()))
                                                       .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))) {
            string low = folder.ToLowerInvariant();
            // These two folders hold names for the disc albums, not tracks, so they are not loaded
            // as albums.
            if (low == "doa2u" || low == "doa1u") continue;
            Album a = LoadFolder(folder);
            if (a != null) albums.Add(a);
        }
        // Runs after every album has loaded, so names.txt, including its "album =" line, overrides
        // names from tracks.txt and file stems.
        foreach (Album a in albums) ApplyNames(a);
        albumList.Items.Clear();
        foreach (Album a in albums) albumList.Items.Add(a);
        // The row text is built each time the row is drawn, such as "DOA3  -  My title  (12)", so
        // Refresh or reassigning the item shows edited titles and counts.
        albumList.Format += (s, e) => {
            Album a = (Album)e.ListItem;
            e.Value = a.Tab + "  -  " + a.Title + "  (" + a.Tracks.Count + ")";
        };
        LoadAssignments();
    }

    /// <summary>
    /// Reads four bytes at `at` as a UInt32 in the machine's byte order.
    /// </summary>
    static uint Le32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }

    /// <summary>
    /// Reads bgm.afs as laid out here: an 8-byte head (magic, count), then count (offset, size)
    /// pairs, then the name table's offset and size. The name table holds 48-byte records, each
    /// starting with a 32-byte name.
    /// </summary>
    Album LoadDoa2u()
    {
        Album a = new Album { Tab = "DOA2U", Title = "Dead or Alive 2 Ultimate", Folder = "doa2u" };
        List<Track> tracks = new List<Track>();
        string path = Path.Combine(disc, "DOA2", "bgm.afs");
        try {
            using (FileStream fs = File.OpenRead(path))
            using (BinaryReader r = new BinaryReader(fs)) {
                byte[] head = r.ReadBytes(8);                 // "AFS" magic, then the count
                // On any mismatch the album is returned with no tracks, and music stays empty.
                if (head.Length != 8 || Le32(head, 0) != 0x00534641) return a;
                uint n = Le32(head, 4);
                // A count of 0 or above 4096 is rejected, which bounds the entry table to 8 × 4097
                // bytes.
                if (n == 0 || n > 4096) return a;
                int count = (int)n;
                byte[] recs = r.ReadBytes(8 * (count + 1));   // the entries, then the name table's offset and size
                if (recs.Length != 8 * (count + 1)) return a;
                uint filesAt = Le32(recs, 8 * count);
                uint filesBytes = Le32(recs, 8 * count + 4);
                // The name table must have 48 bytes per entry and end inside the file; the ulong
                // sums keep offset + size from wrapping.
                if (filesBytes < 48u * n || (ulong)filesAt + filesBytes > (ulong)fs.Length) return a;
                fs.Seek(filesAt, SeekOrigin.Begin);
                byte[] fnames = r.ReadBytes(48 * count);
                if (fnames.Length != 48 * count) return a;
                for (int i = 0; i < count; i++) {
                    uint off = Le32(recs, 8 * i), sz = Le32(recs, 8 * i + 4);
                    // Entries that run past the end of the file are skipped; the others are kept.
                    if ((ulong)off + sz > (ulong)fs.Length) continue;
                    // The name is the first 32 bytes of the entry's record, with trailing NULs
                    // trimmed.
                    string file = System.Text.Encoding.ASCII.GetString(fnames, 48 * i, 32).TrimEnd('\0');
                    Track t = new Track { File = file, Path = path, Offset = off, Size = sz };
                    t.Seconds = Seconds(t);
                    tracks.Add(t);
                }
            }
        } catch (IOException) { tracks.Clear(); } catch (UnauthorizedAccessException) { tracks.Clear(); }
        // Entries may share a file name; keep the first, as names.txt names per file:
        Dictionary<string, Track> byFile = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
        foreach (Track t in tracks) if (!byFile.ContainsKey(t.File)) byFile[t.File] = t;
        // names.txt's order, then anything the archive has that names.txt doesn't mention.
        HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string[] pair in ReadNameLines(Path.Combine(jukebox, "doa2u", "names.txt"))) {
            Track t;
            // Tracks under one second, including unreadable ones at 0, are dropped. done.Add keeps
            // a file listed twice from being added twice.
            if (byFile.TryGetValue(pair[0], out t) && !(t.Seconds < 1) && done.Add(t.File)) { t.Name = pair[1]; a.Tracks.Add(t); }
        }
        foreach (Track t in tracks)
            if (!done.Contains(t.File) && t.Seconds >= 1) { done.Add(t.File); t.Name = StemLabel(t.File); a.Tracks.Add(t); }
        // The slots are exactly this album's kept tracks, in the album's order.
        music.Clear(); music.AddRange(a.Tracks);
        return a;
    }

    /// <summary>
    /// Each file in DOA1\Sound is one whole track; a missing or unreadable folder gives an empty
    /// album.
    /// </summary>
    Album LoadDoa1u()
    {
        Album a = new Album { Tab = "DOA1U", Title = "Dead or Alive Ultimate", Folder = "doa1u" };
        Dictionary<string, string> onDisc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try { foreach (string f in Directory.GetFiles(Path.Combine(disc, "DOA1", "Sound"))) onDisc[Path.GetFileName(f)] = f; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string[] pair in ReadNameLines(Path.Combine(jukebox, "doa1u", "names.txt"))) {
            string path;
            // names.txt entries come first, in file order, for files that exist. Unlike the
            // unlisted files below, they are added without a length check.
            if (onDisc.TryGetValue(pair[0], out path) && done.Add(pair[0])) a.Tracks.Add(Doa1Track(path, pair[1]));
        }
        // Unlisted files follow, sorted by name ignoring case, and are kept only if their length
        // reads above 0.
        foreach (KeyValuePair<string, string> f in onDisc.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)) {
            if (done.Contains(f.Key)) continue;
            Track t = Doa1Track(f.Value, StemLabel(f.Key));
            if (t.Seconds > 0) a.Tracks.Add(t);
        }
        return a;
    }

    /// <summary>
    /// Leaves Offset and Size at 0, so Bytes reads the whole file.
    /// </summary>
    static Track Doa1Track(string path, string name)
    {
        Track t = new Track { File = Path.GetFileName(path), Name = name, Path = path };
        t.Seconds = Seconds(t);
        return t;
    }

    // names.txt lines as "file = name"; # lines, the album line and empty names skipped.
    static List<string[]> ReadNameLines(string path)
    {
        List<string[]> r = new List<string[]>();
        if (!File.Exists(path)) return r;
        foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
            // Strips a leading U+FEFF so it can neither start a key nor hide a '#'.
            string l = raw.TrimStart('\uFEFF');
            if (l.StartsWith("#")) continue;
            int eq = l.IndexOf('=');
            if (eq < 0) continue;
            // Splits at the first '=', so a name may contain '=': "bgm01.adx = Stage = Night"
            // gives the key "bgm01.adx" and the name "Stage = Night".
            string key = l.Substring(0, eq).Trim(), val = l.Substring(eq + 1).Trim();
            if (key != "" && key != "album" && val != "") r.Add(new[] { key, val });
        }
        return r;
    }

    /// <summary>
    /// Splits the stem on '_', '-' and spaces and capitalises each word's first letter only:
    /// "bgm_stage-01.adx" gives "Bgm Stage 01".
    /// </summary>
    static string StemLabel(string file)
    {
        string[] words = Path.GetFileNameWithoutExtension(file).Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++) if (words[i].Length > 0) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
        return string.Join(" ", words);
    }

    // One file name, not a path: no folder, no ..
    static bool BareName(string name)
    {
        // Rejects "", ".", anything containing "..", such as "a..b", and any '/', '\' or ':'.
        return name != "" && name != "." && !name.Contains("..") && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
    }

    /// <summary>
    /// Returns null when the folder has no tracks.txt, so the folder is not shown as an album.
    /// </summary>
    Album LoadFolder(string folder)
    {
        string dir = Path.Combine(jukebox, folder);
        string list = Path.Combine(dir, "tracks.txt");
        if (!File.Exists(list)) return null;
        Album a = new Album { Folder = folder };
        a.Tab = folder.ToLowerInvariant() == "doa3" ? "DOA3" :
                folder.ToLowerInvariant() == "doa4" ? "DOA4" :
                folder.ToLowerInvariant() == "doaxbv" ? "DOAX" : folder.ToUpperInvariant();
        a.Title = a.Tab;
        // Title has already taken the full tab, so only Tab is cut: folder "my-long-album-folder"
        // gives the title "MY-LONG-ALBUM-FOLDER" and the tab "MY-LONG-ALBUM-F".
        if (a.Tab.Length > 15) a.Tab = a.Tab.Substring(0, 15);
        foreach (string raw in File.ReadAllLines(list, System.Text.Encoding.UTF8)) {
            // Fields are tab-separated: field 0 is the file and field 3 the name. Lines with fewer
            // than four fields or a file that is not a bare name are skipped. Tracks are kept even
            // when their length is 0; the grid shows "?".
            string[] f = raw.Split('\t');
            if (f[0] == "#title" && f.Length > 1) a.Title = f[1];
            else if (!raw.StartsWith("#") && f.Length >= 4 && BareName(f[0])) {
                Track t = new Track { File = f[0], Name = f[3], Path = Path.Combine(dir, f[0]) };
                t.Seconds = Seconds(t);
                a.Tracks.Add(t);
            }
        }
        return a;
    }

    /// <summary>
    /// Unlike ReadNameLines, this takes the "album =" line as the title and gives a name to every
    /// track whose File matches exactly, case included; a later line for the same file wins.
    /// </summary>
    void ApplyNames(Album album)
    {
        string f = Path.Combine(jukebox, album.Folder, "names.txt");
        if (!File.Exists(f)) return;
        foreach (string raw in File.ReadAllLines(f, System.Text.Encoding.UTF8)) {
            string l = raw.TrimStart('\uFEFF');
            if (l.StartsWith("#")) continue;
            int eq = l.IndexOf('=');
            if (eq < 0) continue;
            string id = l.Substring(0, eq).Trim(), name = l.Substring(eq + 1).Trim();
            if (name == "") continue;
            if (id == "album") album.Title = name;
            else foreach (Track t in album.Tracks) if (t.File == id) t.Name = name;
        }
    }

    // "slot<TAB>album<TAB>file" per game music slot, # lines skipped.
    static Dictionary<string, string> ReadAssignments(string path)
    {
        // A later line for the same slot replaces an earlier one; fields after the third are
        // dropped.
        Dictionary<string, string> m = new Dictionary<string, string>();
        if (!File.Exists(path)) return m;
        foreach (string l in File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
            if (l.StartsWith("#")) continue;
            string[] f = l.Split('\t');
            if (f.Length >= 3) m[f[0]] = f[1] + "\t" + f[2];
        }
        return m;
    }

    // The header, the assignments by slot, then the old file's other comment lines and
    // lines that aren't assignments; blank lines are dropped.
    static string AssignmentText(string path, Dictionary<string, string> latest)
    {
        StringBuilder b = new StringBuilder();
        b.Append("# The Jukebox's assignments: the game's music<TAB>album<TAB>track file. Set in game.\n");
        foreach (KeyValuePair<string, string> pair in latest.OrderBy(pair => pair.Key))
            b.Append(pair.Key + "\t" + pair.Value + "\n");
        if (File.Exists(path))
            foreach (string l in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                if (l != "# The Jukebox's assignments: the game's music<TAB>album<TAB>track file. Set in game." &&
                    l.Trim().Length != 0 && (l.StartsWith("#") || l.Split('\t').Length < 3))
                    b.Append(l + "\n");
        return b.ToString();
    }

    // What is on disk now with the slots edited here laid over it.
    static Dictionary<string, string> MergeAssignments(string path, Dictionary<string, string> picks, IEnumerable<string> edited)
    {
        Dictionary<string, string> m = ReadAssignments(path);
        foreach (string slot in edited)
            if (picks.ContainsKey(slot)) m[slot] = picks[slot];
            else m.Remove(slot);
        return m;
    }

    /// <summary>
    /// Replaces the in-memory picks with the file's contents.
    /// </summary>
    void LoadAssignments()
    {
        assigned.Clear();
        foreach (KeyValuePair<string, string> pair in ReadAssignments(Path.Combine(jukebox, "assignments.txt")))
            assigned[pair.Key] = pair.Value;
    }

    // ---------------------------------------------------------------- decoding

    static byte[] Bytes(Track track)
    {
        // Archive tracks read Size bytes from Offset; whole-file tracks read from Offset 0 to the
        // end.
        using (FileStream fs = File.OpenRead(track.Path)) {
            long length = track.Size > 0 ? track.Size : fs.Length;   // no size: the whole file
            byte[] b = new byte[length];
            fs.Seek(track.Offset, SeekOrigin.Begin);
            int got = 0;
            while (got < length) {
                int n = fs.Read(b, got, (int)(length - got));
                // Stops at end of file; the rest of the buffer stays zero.
                if (n <= 0) break;
                got += n;
            }
            return b;
        }
    }

    // The track's length in seconds from its ADX header; 0 when it can't be read.
    static double Seconds(Track track)
    {
        try {
            using (FileStream fs = File.OpenRead(track.Path)) {
                byte[] head = new byte[32];
                fs.Seek(track.Offset, SeekOrigin.Begin);
                // A short read leaves the rest of head zeroed.
                fs.Read(head, 0, head.Length);
                int pcmRate, channels; long samples;
                return Adx.Header(head, out channels, out pcmRate, out samples)
                       ? (double)samples / pcmRate : 0;
            }
        } catch (Exception) { return 0; }
    }

    /// <summary>
    /// Runs under loading, so filling cells does not run GridEdited and setting the title box does
    /// not mark the album dirty. Each row's Tag keeps its Track for GridEdited and Play.
    /// </summary>
    void ShowAlbum()
    {
        Album a = albumList.SelectedItem as Album;
        loading = true;
        grid.Rows.Clear();
        title.Text = a != null ? a.Title : "";
        if (a != null) {
            for (int i = 0; i < a.Tracks.Count; i++) {
                Track t = a.Tracks[i];
                grid.Rows.Add((i + 1).ToString(), t.Name,
                              t.Seconds > 0 ? TimeSpan.FromSeconds(Math.Round(t.Seconds)).ToString("m\\:ss") : "?", t.File);
                grid.Rows[i].Tag = t;
            }
        }
        loading = false;
    }

    void GridEdited(object sender, DataGridViewCellEventArgs e)
    {
        if (loading || e.RowIndex < 0 || e.ColumnIndex != 1) return;
        Track t = (Track)grid.Rows[e.RowIndex].Tag;
        string now = (Convert.ToString(grid.Rows[e.RowIndex].Cells[1].Value) ?? "").Trim();
        // A blank name puts the old one back. That write raises this handler again, which returns
        // because the text now equals t.Name.
        if (now == "") { grid.Rows[e.RowIndex].Cells[1].Value = t.Name; return; }
        if (now == t.Name) return;
        t.Name = now;
        dirty = true;
        // Both the album row's count and the slot labels come from track data, so both are
        // redrawn.
        albumList.Refresh();
        BuildSlots();
    }

    /// <summary>
    /// For example "DOA3  ·  Stage Theme"; the drop-down matches cells to items by this text.
    /// </summary>
    static string TrackLabel(Album album, Track track)
    {
        return album.Tab + "  ·  " + track.Name;
    }

    /// <summary>
    /// Rebuilds every row with a fresh list of choices: all[0] is the game's own music, then one
    /// choice per track of every album. Each row's Tag keeps the slot key for SlotEdited.
    /// </summary>
    void BuildSlots()
    {
        loading = true;
        DataGridViewComboBoxColumn pick = (DataGridViewComboBoxColumn)slots.Columns[1];
        List<Choice> all = new List<Choice> { new Choice(null, null) };
        foreach (Album a in albums) foreach (Track t in a.Tracks) all.Add(new Choice(a, t));
        // Rebuilding the rows loses the list's scroll position; put it back afterwards.
        int scrolled = slots.FirstDisplayedScrollingRowIndex;
        slots.Rows.Clear();
        pick.Items.Clear(); pick.Items.AddRange(all.ToArray());
        foreach (Track t in music) {
            string to; 
            Choice current = all[0];
            // The slot's saved pick, or the game's own music.
            if (assigned.TryGetValue(t.File, out to))
            {
                string[] part = to.Split('\t');
                // Matched by album tab and file, case included. A saved pick that no longer loads
                // shows as the own music, while assigned keeps it until the slot is changed.
                current = all.FirstOrDefault(c => c.Track != null && c.Album.Tab == part[0] && c.Track.File == part[1]) ?? all[0];
            }
            int index = slots.Rows.Add(t.Name, current);
            slots.Rows[index].Tag = t.File;
        }
        // Restored only when that row still exists.
        if (scrolled >= 0 && scrolled < slots.Rows.Count) slots.FirstDisplayedScrollingRowIndex = scrolled;
        loading = false;
    }

    /// <summary>
    /// Runs at each committed pick.
    /// </summary>
    void SlotEdited(object sender, DataGridViewCellEventArgs e)
    {
        if (loading || e.RowIndex < 0 || e.ColumnIndex != 1) return;
        string slot = (string)slots.Rows[e.RowIndex].Tag;
        Choice c = slots.Rows[e.RowIndex].Cells[1].Value as Choice;
        // Mono raises no CellParsing and commits the drop-down's text: the pick is the box's item.
        if (c == null && slots.EditingControl is ComboBox) c = ((ComboBox)slots.EditingControl).SelectedItem as Choice;
        // Recorded even when set to the own music, so Save removes the slot from the file.
        editedSlots.Add(slot);
        if (c == null || c.Track == null) assigned.Remove(slot);
        else assigned[slot] = c.Album.Tab + "\t" + c.Track.File;
        dirty = true;
    }

    class Choice
    {
        public readonly Album Album;
        public readonly Track Track;          // null = the game's own music
        public Choice(Album album, Track track) { Album = album; Track = track; }
        public override string ToString() { return Track != null ? TrackLabel(Album, Track) : Own; }
    }

    // ---------------------------------------------------------------- listening

    void Play()
    {
        if (grid.CurrentRow == null) return;
        Track track = (Track)grid.CurrentRow.Tag;
        Stop();
        // With Play A (id 5) then Play B, Stop makes it 6 and B takes 7; A's callback sees 5 ≠ 7
        // and does nothing.
        int id = ++playId;
        status.Text = "Loading " + track.Name + "...";
        new Thread(() => {
            byte[] wav = null; string error = null;
            try { wav = Adx.ToWav(Bytes(track)); } catch (Exception e) { error = e.Message; }
            // Once the window is closed BeginInvoke throws, and the decoded track is dropped.
            try { BeginInvoke(new Action(() => {
                if (id != playId) return;
                if (wav == null) { status.Text = "Cannot play " + track.Name + ": " + error; return; }
                // Kept in the field so Stop can stop and dispose it.
                player = new System.Media.SoundPlayer(new MemoryStream(wav));
                player.Play();
                status.Text = "Playing " + track.Name + "  (" + track.File + ")";
            })); } catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    void Stop()
    {
        // Also makes any pending decode stale, so it will not start playing after Stop.
        playId++;
        if (player != null) { player.Stop(); player.Dispose(); player = null; }
        status.Text = "Stopped";
    }

    // ---------------------------------------------------------------- saving

    static void AtomicText(string path, string text)
    {
        string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        try {
            using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] b = new UTF8Encoding(false).GetBytes(text);
                f.Write(b, 0, b.Length);
                f.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so the value stays one field on one line; null becomes
    /// "".
    /// </summary>
    static string RecordText(string text) { return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

    // The key before "=" in a names.txt line, or null when there is no "=".
    static string RecordKey(string line) { int eq = line.IndexOf('='); return eq < 0 ? null : line.Substring(0, eq).Trim(); }

    // What is already on disk with this editing's names placed over it, on their own lines,
    // and the new ones appended: any other line in the file stays where it was.
    static void MergeNames(string path, Album album)
    {
        bool existed = File.Exists(path);
        List<string> lines = new List<string>();
        bool named = false;
        HashSet<string> done = new HashSet<string>();
        if (existed)
            foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
                string l = raw.TrimStart('\uFEFF');
                string key = l.StartsWith("#") ? null : RecordKey(l);
                // Every "album" line is rewritten with the current title.
                if (key == "album") { lines.Add("album = " + RecordText(album.Title)); named = true; continue; }
                // Keys match track files exactly, case included; comment lines never match.
                Track t = key == null ? null : album.Tracks.Find(x => x.File == key);
                if (t == null) { lines.Add(l); continue; }
                lines.Add(t.File + " = " + RecordText(t.Name));
                done.Add(t.File);
            }
        if (!named) lines.Add("album = " + RecordText(album.Title));
        // Lines for tracks no longer present stay as they are; new tracks are appended.
        foreach (Track t in album.Tracks)
            if (done.Add(t.File)) lines.Add(t.File + " = " + RecordText(t.Name));

        StringBuilder b = new StringBuilder();
        // Comment lines are added only when the file is created, so an edited header is never
        // overwritten.
        if (!existed) {
            b.Append("# The Jukebox's names for the " + album.Tab + " album's tracks.\n");
            b.Append("# Change the text after \"=\" and save; the game reads this file when it starts.\n");
            b.Append("# Leave the file name before \"=\" as it is.\n\n");
        }
        foreach (string l in lines) b.Append(l + "\n");
        AtomicText(path, b.ToString());
    }

    /// <summary>
    /// Writes every album's names.txt, changed or not, then assignments.txt. It then sets the
    /// in-memory picks to the merged result, which also brings in slots changed elsewhere. On an
    /// exception it reports the error and returns false, leaving dirty and editedSlots as they
    /// were; names files already written stay written.
    /// </summary>
    bool Save()
    {
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        try {
            Directory.CreateDirectory(jukebox);
            // Commits a pending pick, so SlotEdited records it before the merge reads editedSlots.
            if (slots.IsCurrentCellInEditMode) slots.EndEdit();
            // Built on what assignments.txt holds now: only the slots edited here change
            // (see MergeAssignments).
            string assignmentsPath = Path.Combine(jukebox, "assignments.txt");
            Dictionary<string, string> latest = MergeAssignments(assignmentsPath, assigned, editedSlots);
            foreach (Album a in albums) {
                string dir = Path.Combine(jukebox, a.Folder);
                Directory.CreateDirectory(dir);
                MergeNames(Path.Combine(dir, "names.txt"), a);
            }
            AtomicText(assignmentsPath, AssignmentText(assignmentsPath, latest));
            assigned.Clear();
            foreach (KeyValuePair<string, string> pair in latest) assigned[pair.Key] = pair.Value;
            editedSlots.Clear();
            dirty = false;
            status.Text = "Saved. Restart the game if it is running to hear the changes.";
            return true;
        } catch (Exception e) {
            MessageBox.Show("Could not save: " + e.Message, Text);
            return false;
        }
    }

    /// <summary>
    /// Cancel, or Yes with a failed save, keeps the window open; No closes it without saving.
    /// </summary>
    void AskToSave(object sender, FormClosingEventArgs e)
    {
        // Commits a name still being typed or a pick, so it counts as a change.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        if (slots.IsCurrentCellInEditMode) slots.EndEdit();
        // Stops playback before the prompt, whatever the answer.
        Stop();
        if (!dirty) return;
        DialogResult answer = MessageBox.Show("Save your changes?", Text, MessageBoxButtons.YesNoCancel);
        if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !Save())) e.Cancel = true;
    }
}
