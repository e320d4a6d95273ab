/*
 * Lets a user sort each fighter's WAV voice clips into four lists (light, medium and heavy hits,
 * KO cries) and tune when that fighter grunts. Each fighter's clips live in
 * root\<Prefix>\selections, and the list a clip belongs to is read only from its file name by
 * KindOf, so adding, moving and removing are file writes or renames followed by LoadFighter
 * re-reading the folder. The numeric settings live in voice.ini in that same folder and are
 * rewritten on every control change, except while the loading flag is set during a reload. Saving
 * the mapping runs an external Python script on a worker thread and hands its result back to the
 * UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class VoiceEditorProgram
{
    /// <summary>
    /// WinForms needs a single-threaded apartment for shell dialogs such as the folder and file
    /// pickers this editor opens.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new VoiceEditor());
    }
}

// A fighter's folder prefix, display name and the stem its clip files use.
class Fighter
{
    /// <summary>
    /// Prefix names the fighter's folder under root; Stem starts each clip name that NextName
    /// builds.
    /// </summary>
    public string Prefix, Name, Stem;
    public Fighter(string prefix, string name, string stem)
    {
        Prefix = prefix;
        Name = name;
        Stem = stem;
    }
    public override string ToString() { return Name; }
}

// One list box for one shape of clip, with its file tag:
// <Stem>_<Tag>_<NN>.wav, and "KO" for any file naming the shape "ko".
class Pool
{
    /// <summary>
    /// Tag is matched against KindOf's result in LoadFighter and used in NextName; List stays null
    /// until PoolBox creates it.
    /// </summary>
    public string Title, Tag;
    public ListBox List;
    public Pool(string title, string tag) { Title = title; Tag = tag; }
}

class VoiceEditor : Form
{
    /// <summary>
    /// Null when no folder is found and the picker is cancelled; Selections, IniPath and RepoRoot
    /// then return null, which turns most actions into no-ops.
    /// </summary>
    string root;
    /// <summary>
    /// Order sets the layout: pool i goes to column i % 2, row i / 2, so light hits are top-left
    /// and KO cries bottom-right.
    /// </summary>
    readonly Pool[] pools = new Pool[]
    {
        new Pool("Light hits", "HIT_LV1"),
        new Pool("Medium hits", "HIT_LV2"),
        new Pool("Heavy hits", "HIT_LV3"),
        new Pool("KO cries", "KO"),
    };
    readonly ListBox fighters = new ListBox();
    /// <summary>
    /// Whole numbers from 1 to 255; the arguments are min, max, decimal places and step.
    /// </summary>
    readonly NumericUpDown mediumFrom = Number(1, 255, 0, 1);
    readonly NumericUpDown heavyFrom = Number(1, 255, 0, 1);
    readonly NumericUpDown meterLow = Number(1, 500, 0, 1);
    readonly NumericUpDown meterHigh = Number(1, 500, 0, 1);
    /// <summary>
    /// Seconds with one decimal place; voice.ini stores this value in milliseconds.
    /// </summary>
    readonly NumericUpDown gap = Number(0.1M, 10, 1, 0.1M);
    /// <summary>
    /// Decibels from -30 to +10 in half-dB steps.
    /// </summary>
    readonly NumericUpDown volume = Number(-30, 10, 1, 0.5M);
    readonly CheckBox heavyAlways = new CheckBox();
    readonly Label status = new Label();
    readonly SoundPlayer player = new SoundPlayer();
    /// <summary>
    /// True while LoadFighter fills the controls, so their change events don't write voice.ini back
    /// halfway through a load.
    /// </summary>
    bool loading;
    const int MaxClips = 16;   // the game plays at most 16 in each list

    public VoiceEditor()
    {
        Text = "DOA2U Voice Editor";
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(860, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // Must be set before the fighter selection at the end of the constructor, which loads
        // clips from under this folder.
        root = FindRoot();

        Panel left = new Panel { Dock = DockStyle.Left, Width = 170, Padding = new Padding(8) };
        Label title = new Label { Text = "Fighter", Dock = DockStyle.Top, Height = 20 };
        fighters.Dock = DockStyle.Fill;
        fighters.IntegralHeight = false;
        foreach (Fighter f in Fighters) fighters.Items.Add(f);
        fighters.SelectedIndexChanged += delegate { LoadFighter(); };
        // Added before the title and Save button: docking runs from the last-added control back,
        // so this Fill list gets only the space the Top label and Bottom button leave.
        left.Controls.Add(fighters);
        left.Controls.Add(title);
        Button save = Button("Save mapping...", delegate { SaveMapping(); });
        save.AutoSize = false;
        save.Dock = DockStyle.Bottom;
        save.Height = 30;
        ToolTip tip = new ToolTip();
        tip.SetToolTip(save, "Write every fighter's picks and settings to tools\\doa4_voice_selections.json,\n" +
            "so other installs build the same selections from their own DOA4 disc.");
        left.Controls.Add(save);

        TableLayoutPanel pools2x2 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(4) };
        pools2x2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        pools2x2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        pools2x2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        pools2x2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        // Index 0..3 maps to (column, row) (0,0), (1,0), (0,1), (1,1).
        for (int i = 0; i < pools.Length; i++) pools2x2.Controls.Add(PoolBox(pools[i]), i % 2, i / 2);

        Control settings = SettingsBox();
        status.Dock = DockStyle.Bottom;
        status.Height = 22;
        status.Padding = new Padding(8, 3, 8, 0);
        // Reverse docking order: status takes the full bottom width first, then the left panel,
        // then settings at the bottom of what remains, and the pools fill the rest.
        Controls.Add(pools2x2);
        Controls.Add(settings);
        Controls.Add(left);
        Controls.Add(status);
        // Raises SelectedIndexChanged, which runs LoadFighter; that is safe only now, once every
        // pool list and the status label exist.
        if (fighters.Items.Count > 0) fighters.SelectedIndex = 0;
        // Comes after the selection so it replaces the clip count that LoadFighter just showed.
        if (root == null) Say("No doa4-voice-all folder chosen; restart the editor to choose one.");
    }

    static string FindRoot()
    {
        // Look for private\doa4-voice-all beside the exe first, then ask.
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string inside = Path.Combine(Path.Combine(here, "private"), "doa4-voice-all");
        if (Directory.Exists(inside)) return inside;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "Choose the doa4-voice-all folder (made by tools\\import_doa4_voices.py, in private).";
            dlg.SelectedPath = here;
            // Cancelling leaves root null.
            if (dlg.ShowDialog() == DialogResult.OK) return dlg.SelectedPath;
        }
        return null;
    }

    string RepoRoot
    {
        get
        {
            // doa4-voice-all -> private -> repo
            if (root == null) return null;
            // Two levels up, e.g. C:\repo\private\doa4-voice-all gives C:\repo; a root too near
            // the drive top yields null.
            DirectoryInfo parent = Directory.GetParent(root);
            parent = parent == null ? null : parent.Parent;
            return parent == null ? null : parent.FullName;
        }
    }

    // Every fighter's picks and settings go into one repo file. First use asks
    // for the disc's snd.afs (and remembers it)
    void SaveMapping()
    {
        string repo = RepoRoot;
        string script = repo == null ? null : Path.Combine(Path.Combine(repo, "tools"), "import_doa4_voices.py");
        if (script == null || !File.Exists(script))
        {
            MessageBox.Show(this, "tools\\import_doa4_voices.py was not found beside the private folder.", Text);
            return;
        }
        // snd-afs.txt in root holds the archive path between runs.
        string hint = Path.Combine(root, "snd-afs.txt");
        string afs = File.Exists(hint) ? File.ReadAllText(hint).Trim() : null;
        // A remembered path whose file no longer exists asks again.
        if (afs == null || !File.Exists(afs))
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Choose snd.afs from your extracted DOA4 disc";
                dlg.Filter = "snd.afs|snd.afs|AFS archives (*.afs)|*.afs";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                afs = dlg.FileName;
                File.WriteAllText(hint, afs);
            }
        }
        Say("Saving the mapping: decoding DOA4's voice banks to match your clips (a minute or two)...");
        UseWaitCursor = true;
        // The form stays disabled until the callback below, so no clip or setting can change and
        // no second save can start while the script runs.
        Enabled = false;
        // Every path is quoted so spaces survive, e.g. "C:\repo\tools\import_doa4_voices.py"
        // "D:\disc\snd.afs" --save-selections --out "C:\repo\private\doa4-voice-all".
        string args = "\"" + script + "\" \"" + afs + "\" --save-selections --out \"" + root + "\"";
        Thread thread = new Thread(delegate()
        {
            string output;
            // Stays -1 when RunPython throws, so the failure message and title are shown.
            int code = -1;
            try { output = RunPython(repo, args, out code); }
            catch (Exception ex) { output = ex.Message; }
            // Skips the callback when the window is already gone; if it closes between this check
            // and BeginInvoke, the InvalidOperationException below is swallowed.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate()
                {
                    if (IsDisposed) return;
                    Enabled = true;
                    UseWaitCursor = false;
                    Say(code == 0 ? "Mapping saved to tools\\doa4_voice_selections.json." : "Saving the mapping failed.");
                    MessageBox.Show(this, output.Trim(), code == 0 ? "Mapping saved" : "Saving the mapping failed");
                });
            }
            catch (InvalidOperationException) { }
            // The window went away while python was running; nothing left to tell
        });
        // A background thread does not keep the editor process running after its window closes.
        thread.IsBackground = true;
        thread.Start();
    }

    static string RunPython(string directory, string args, out int code)
    {
        // Tried in order: the bundled interpreter if present, then python, then py (given -3).
        List<string> interpreters = new List<string>();
        string bundled = Path.Combine(directory, "tools\\python\\python.exe");
        if (File.Exists(bundled)) interpreters.Add(bundled);
        interpreters.Add("python");
        interpreters.Add("py");
        foreach (string interpreter in interpreters)
        {
            // py is the Windows launcher; -3 asks it for a Python 3 interpreter.
            ProcessStartInfo start = new ProcessStartInfo(interpreter, (interpreter == "py" ? "-3 " : "") + args);
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Makes the script write UTF-8, matching the decoding set on both pipes below.
            start.EnvironmentVariables["PYTHONUTF8"] = "1";
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            if (interpreter == bundled)
            {
                // The bundled python is self-contained; keep the variables a
                // user's own Python setup may have set away from it
                start.EnvironmentVariables.Remove("PYTHONHOME");
                start.EnvironmentVariables.Remove("PYTHONPATH");
                start.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
            }
            Process process;
            // A missing executable throws Win32Exception and the next interpreter is tried; once
            // one starts, its result is returned even if the script fails.
            try { process = Process.Start(start); }
            catch (Win32Exception) { continue; }
            using (process)
            {
                // Warnings about invalid data and skipped bytes are not worth the popup
                StringBuilder errors = new StringBuilder();
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null
                        && e.Data.IndexOf("Invalid data", StringComparison.Ordinal) < 0
                        && e.Data.IndexOf("would have to skip", StringComparison.Ordinal) < 0)
                        errors.AppendLine(e.Data);
                };
                // Reading stderr by events while stdout is read to the end keeps either pipe from
                // filling and stalling the child.
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                // With asynchronous stderr reading, the parameterless WaitForExit also waits for
                // the last stderr lines, so errors is complete before it is read.
                process.WaitForExit();
                code = process.ExitCode;
                // Stdout comes first and the kept stderr lines follow; this combined text is what
                // the message box shows.
                return output + errors;
            }
        }
        code = -1;
        return "Python was not found. Install Python 3 and make sure it is on PATH.";
    }

    /// <summary>
    /// Null when no fighter is selected.
    /// </summary>
    Fighter Current { get { return fighters.SelectedItem as Fighter; } }
    string Selections
    {
        // e.g. root\aya\selections for Ayane.
        get { return root != null && Current != null ? Path.Combine(Path.Combine(root, Current.Prefix), "selections") : null; }
    }

    Control PoolBox(Pool pool)
    {
        GroupBox group = new GroupBox { Text = pool.Title, Dock = DockStyle.Fill, Padding = new Padding(6) };
        // Extended selection lets Shift and Ctrl pick several clips, which Chosen returns
        // together.
        pool.List = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended };
        pool.List.DoubleClick += delegate { Play(pool); };
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Play", null, delegate { Play(pool); });
        foreach (Pool other in pools)
            if (other != pool)
                menu.Items.Add("Move to " + other.Title, null, delegate { MoveClips(pool, other); });
        menu.Items.Add("Remove", null, delegate { Remove(pool); });
        pool.List.ContextMenuStrip = menu;
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(Button("Add...", delegate { Add(pool); }));
        buttons.Controls.Add(Button("Play", delegate { Play(pool); }));
        buttons.Controls.Add(Button("Remove", delegate { Remove(pool); }));
        group.Controls.Add(pool.List);
        group.Controls.Add(buttons);
        return group;
    }

    static Button Button(string text, EventHandler click)
    {
        Button b = new Button { Text = text, AutoSize = true };
        b.Click += click;
        return b;
    }

    Control SettingsBox()
    {
        GroupBox group = new GroupBox { Text = "How this fighter's voice plays", Dock = DockStyle.Bottom, Height = 150, Padding = new Padding(8) };
        // Columns alternate label and control; Row puts the label at the given column and its
        // control one column right.
        TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, AutoSize = false };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ToolTip tip = new ToolTip { AutoPopDelay = 20000 };
        Row(grid, 0, 0, "Medium hit from base damage", mediumFrom, tip,
            "A move whose damage before combo scaling is at least this uses a medium grunt.");
        Row(grid, 1, 0, "Heavy hit from base damage", heavyFrom, tip,
            "A move whose damage before combo scaling is at least this uses a heavy grunt.");
        heavyAlways.Text = "Heavy hits always grunt";
        heavyAlways.AutoSize = true;
        tip.SetToolTip(heavyAlways, "When on, a heavy hit grunts whenever the gap below allows, whatever the meter says.");
        grid.Controls.Add(heavyAlways, 0, 2);
        // The checkbox covers the first label and control columns of row 2.
        grid.SetColumnSpan(heavyAlways, 2);
        FlowLayoutPanel meterFlow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        meterFlow.Controls.Add(meterLow);
        meterFlow.Controls.Add(new Label { Text = "to", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        meterFlow.Controls.Add(meterHigh);
        Row(grid, 0, 2, "Damage taken between grunts", meterFlow, tip,
            "Each hit adds its base damage to a meter; at a random point in this range the fighter grunts and the meter empties. Lower numbers: more grunts.");
        Row(grid, 1, 2, "Least time between grunts (seconds)", gap, tip,
            "No two grunts from this fighter come closer together than this.");
        Row(grid, 2, 2, "Volume (dB, on top of PC Settings)", volume, tip,
            "Makes this fighter's clips louder or quieter than the Hit Voices row's level.");
        Label hint = new Label
        {
            Text = "Changes save at once; a running game picks them up within a second. Right-click a clip to move it between lists.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(0, 6, 0, 0)
        };
        grid.Controls.Add(hint, 0, 3);
        grid.SetColumnSpan(hint, 4);
        group.Controls.Add(grid);
        // One handler for every control; the loading guard keeps LoadSettings' assignments from
        // saving.
        EventHandler changed = delegate { if (!loading) SaveSettings(); };
        foreach (NumericUpDown box in new NumericUpDown[] { mediumFrom, heavyFrom, meterLow, meterHigh, gap, volume })
            box.ValueChanged += changed;
        heavyAlways.CheckedChanged += changed;
        return group;
    }

    static void Row(TableLayoutPanel table, int row, int column, string text, Control control, ToolTip tips, string tip)
    {
        Label label = new Label { Text = text, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        tips.SetToolTip(label, tip);
        tips.SetToolTip(control, tip);
        table.Controls.Add(label, column, row);
        table.Controls.Add(control, column + 1, row);
    }

    static NumericUpDown Number(decimal min, decimal max, int places, decimal step)
    {
        return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = places, Increment = step, Width = 70 };
    }

    void Say(string text) { status.Text = text; }

    // Which list a file belongs to, read from its name: HIT_LV1..3 or a
    // separate "KO" word; anything else is left out.
    static string KindOf(string name)
    {
        // Only .wav names count. HIT_LV is checked before KO: ayane_HIT_LV2_03.wav gives HIT_LV2,
        // ayane_HIT_LV4.wav gives null without a KO check.
        string upper = name.ToUpperInvariant();
        if (!upper.EndsWith(".WAV")) return null;
        int lv = upper.IndexOf("HIT_LV");
        if (lv >= 0)
        {
            // The guard stops an index past the end when the name stops right after HIT_LV.
            if (lv + 6 >= upper.Length || upper[lv + 6] < '1' || upper[lv + 6] > '3') return null;
            return "HIT_LV" + upper[lv + 6];
        }
        int ko = upper.IndexOf("KO");
        while (ko >= 0)
        {
            // KO needs a start or _, - or space before it and _, -, . or space after: ayane_ko.wav
            // gives KO, tko_01.wav does not.
            bool left = ko == 0 || "_- ".IndexOf(upper[ko - 1]) >= 0;
            bool right = ko + 2 < upper.Length && "_-. ".IndexOf(upper[ko + 2]) >= 0;
            if (left && right) return "KO";
            ko = upper.IndexOf("KO", ko + 1);
        }
        return null;
    }

    void LoadFighter()
    {
        loading = true;
        try
        {
            // Files whose kind is null match no pool, because every Tag is non-null.
            foreach (Pool pool in pools) pool.List.Items.Clear();
            string dir = Selections;
            if (dir != null && Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, "*.wav");
                // Case-insensitive ordinal sort keeps the list order stable across reloads.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string full in files)
                {
                    string kind = KindOf(Path.GetFileName(full));
                    foreach (Pool pool in pools)
                        if (pool.Tag == kind) pool.List.Items.Add(Path.GetFileName(full));
                }
            }
            // Runs while loading is still true, so setting the controls doesn't write voice.ini
            // back.
            LoadSettings();
            int count = 0;
            foreach (Pool pool in pools) count += pool.List.Items.Count;
            Say(Current == null ? "" : Current.Name + ": " + count + " clips" + (count == 0 ? " (silent in game until you add some)" : "") + (dir != null ? "  -  " + dir : ""));
        }
        finally { loading = false; }
    }

    void Add(Pool pool)
    {
        string dir = Selections;
        // Null when there is no root or no fighter selected.
        if (dir == null) return;
        using (OpenFileDialog picker = new OpenFileDialog())
        {
            picker.Title = "Add " + pool.Title.ToLowerInvariant() + " for " + Current.Name;
            picker.Filter = "WAV files (*.wav)|*.wav";
            picker.Multiselect = true;
            string disc = Path.Combine(root, Current.Prefix);
            if (Directory.Exists(disc)) picker.InitialDirectory = disc;
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // The selections folder appears on first add.
            Directory.CreateDirectory(dir);
            int added = 0;
            List<string> skipped = new List<string>();
            foreach (string source in picker.FileNames)
            {
                // Counts clips already added in this batch: with 14 in the list and 4 picked, 2
                // are added and 2 reported as skipped.
                if (pool.List.Items.Count + added >= MaxClips)
                {
                    skipped.Add(Path.GetFileName(source) + ": the game plays at most " + MaxClips + " clips per list");
                    continue;
                }
                try
                {
                    short[] data = Wave.ReadMono48k(source);
                    // NextName checks the disk each time, so each written file takes the next free
                    // number.
                    Wave.Write(NextName(pool), data);
                    added++;
                }
                catch (Exception ex) { skipped.Add(Path.GetFileName(source) + ": " + ex.Message); }
            }
            // Reloads before reporting, so the lists show the new files and the count.
            LoadFighter();
            if (skipped.Count > 0) MessageBox.Show(this, "Not added:\n" + string.Join("\n", skipped.ToArray()), Text);
            Say("Added " + added + " clip" + (added == 1 ? "" : "s") + " to " + Current.Name + "'s " + pool.Title.ToLowerInvariant() + ".");
        }
    }

    string NextName(Pool pool)
    {
        // Only the tag (and the file's KO-ness) decides the game's list, so the
        // number just has to be free
        for (int n = 1; ; n++)
        {
            // e.g. stem ayane, tag HIT_LV2: ayane_HIT_LV2_01.wav, or _02 if that exists; freed
            // numbers are reused, and past 99 the number just grows wider.
            string file = Path.Combine(Selections, Current.Stem + "_" + pool.Tag + "_" + n.ToString("00") + ".wav");
            if (!File.Exists(file)) return file;
        }
    }

    List<string> Chosen(Pool pool)
    {
        List<string> paths = new List<string>();
        // The list holds bare file names; full paths are rebuilt from the current fighter's
        // folder.
        foreach (object item in pool.List.SelectedItems)
            paths.Add(Path.Combine(Selections, (string)item));
        return paths;
    }

    void Play(Pool pool)
    {
        List<string> paths = Chosen(pool);
        // With nothing selected, the first clip in the list plays.
        if (paths.Count == 0 && pool.List.Items.Count > 0) paths.Add(Path.Combine(Selections, (string)pool.List.Items[0]));
        if (paths.Count == 0) return;
        try
        {
            // Plays the first chosen clip; SoundPlayer cannot mix two at once
            player.SoundLocation = paths[0];
            // Loading synchronously makes an unreadable file fail here, inside the catch, rather
            // than later.
            player.Load();
            player.Play();
        }
        catch (Exception ex) { Say("Can't play " + Path.GetFileName(paths[0]) + ": " + ex.Message); }
    }

    void Remove(Pool pool)
    {
        List<string> paths = Chosen(pool);
        if (paths.Count == 0) return;
        player.Stop();
        // Removed clips go to a subfolder; LoadFighter lists only the selections folder itself, so
        // they drop out of every list.
        string keep = Path.Combine(Selections, "removed");
        Directory.CreateDirectory(keep);
        foreach (string path in paths)
        {
            string target = Path.Combine(keep, Path.GetFileName(path));
            // Name clashes get a suffix: ayane_KO_01.wav, then ayane_KO_01 (2).wav, (3) and so on.
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(keep, Path.GetFileNameWithoutExtension(path) + " (" + n + ").wav");
            File.Move(path, target);
        }
        LoadFighter();
        Say("Moved " + paths.Count + " clip" + (paths.Count == 1 ? "" : "s") + " to " + keep + ".");
    }

    void MoveClips(Pool from, Pool to)
    {
        List<string> paths = Chosen(from);
        // Can be negative if the folder already held more than 16; the message shows it as 0.
        int room = MaxClips - to.List.Items.Count;
        // All or nothing: if the selection doesn't fit, no clip moves.
        if (paths.Count > room)
        {
            MessageBox.Show(this, "The game plays at most " + MaxClips + " clips per list; " + to.Title.ToLowerInvariant() + " has room for " + Math.Max(room, 0) + ".", Text);
            return;
        }
        if (paths.Count == 0) return;
        player.Stop();
        // Renaming with the target's tag is all it takes to change lists, since KindOf reads the
        // list from the name.
        foreach (string path in paths) File.Move(path, NextName(to));
        LoadFighter();
        Say("Moved " + paths.Count + " clip" + (paths.Count == 1 ? "" : "s") + " to " + to.Title.ToLowerInvariant() + ".");
    }

    // The settings below; a running game picks up changes within a second
    string IniPath { get { return Selections != null ? Path.Combine(Selections, "voice.ini") : null; } }

    /// <summary>
    /// Reads key=value lines; # lines and non-numeric values are skipped, keys are lowercased, and
    /// a repeated key keeps its last value.
    /// </summary>
    void LoadSettings()
    {
        Dictionary<string, decimal> values = new Dictionary<string, decimal>();
        string path = IniPath;
        if (path != null && File.Exists(path))
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                decimal value;
                if (!line.StartsWith("#") && equals > 0
                    && decimal.TryParse(line.Substring(equals + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    values[line.Substring(0, equals).Trim().ToLowerInvariant()] = value;
            }
        // Defaults apply to missing keys; gap_ms is divided by 1000, so 700 shows as 0.7 seconds.
        Set(mediumFrom, values, "medium_from", 22, 1);
        Set(heavyFrom, values, "heavy_from", 35, 1);
        Set(meterLow, values, "meter_low", 28, 1);
        Set(meterHigh, values, "meter_high", 46, 1);
        Set(gap, values, "gap_ms", 700, 1000);
        Set(volume, values, "volume_db", 0, 1);
        decimal always;
        // A missing key or any nonzero value ticks the box; only 0 clears it.
        heavyAlways.Checked = !values.TryGetValue("heavy_always", out always) || always != 0;
    }

    static void Set(NumericUpDown box, Dictionary<string, decimal> values, string key, decimal fallback, decimal scale)
    {
        decimal value = values.ContainsKey(key) ? values[key] : fallback;
        value = value / scale;
        // Out-of-range values are clamped, e.g. meter_low=900 shows as 500.
        box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
    }

    void SaveSettings()
    {
        string path = IniPath;
        if (path == null) return;
        // Assigning Value raises ValueChanged, so this runs SaveSettings once more inside itself;
        // the inner call finds the pair in order and writes the file, then this one writes it
        // again.
        if (meterHigh.Value < meterLow.Value) meterHigh.Value = meterLow.Value;
        if (heavyFrom.Value < mediumFrom.Value) heavyFrom.Value = mediumFrom.Value;
        Directory.CreateDirectory(Selections);
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder text = new StringBuilder();
        text.AppendLine("# " + Current.Name + "'s hit voices; written by VoiceEditor, read by the game.");
        text.AppendLine("medium_from=" + mediumFrom.Value.ToString("0", inv));
        text.AppendLine("heavy_from=" + heavyFrom.Value.ToString("0", inv));
        text.AppendLine("heavy_always=" + (heavyAlways.Checked ? "1" : "0"));
        text.AppendLine("meter_low=" + meterLow.Value.ToString("0", inv));
        text.AppendLine("meter_high=" + meterHigh.Value.ToString("0", inv));
        // Seconds back to milliseconds: 0.7 becomes 700.
        text.AppendLine("gap_ms=" + (gap.Value * 1000).ToString("0", inv));
        // One decimal place, matching the half-dB steps of the box.
        text.AppendLine("volume_db=" + volume.Value.ToString("0.0", inv));
        File.WriteAllText(path, text.ToString());
        Say("Saved " + Current.Name + "'s settings.");
    }

    // The game's 15 fighters.
    static readonly Fighter[] Fighters = new Fighter[]
    {
        new Fighter("aya", "Ayane", "ayane"),
        new Fighter("bas", "Bass", "bass"),
        new Fighter("bay", "Bayman", "bayman"),
        new Fighter("ein", "Ein", "ein"),
        new Fighter("gen", "Gen Fu", "genfu"),
        new Fighter("hel", "Helena", "helena"),
        new Fighter("kor", "Hitomi", "hitomi"),
        new Fighter("jan", "Jann Lee", "jannlee"),
        new Fighter("kas", "Kasumi", "kasumi"),
        new Fighter("lei", "Leifang", "leifang"),
        new Fighter("leo", "Leon", "leon"),
        new Fighter("ryu", "Ryu Hayabusa", "hayabusa"),
        new Fighter("tng", "Tengu", "tengu"),
        new Fighter("tin", "Tina", "tina"),
        new Fighter("zac", "Zack", "zack"),
    };
}
