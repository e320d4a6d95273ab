/*
 * Borderless launcher window that edits the game's settings, builds the game from a disc image and
 * imports extra discs, all drawn with GDI+ onto a fixed 960x540 layout scaled to fit the window.
 * The constructor loads saved settings into Row objects grouped on six Pages. Keyboard, mouse and
 * a polled gamepad all go through Press, Accept and ChangeValue, which change the current page,
 * row or value and then invalidate. PaintScene draws the whole scene and records hit rectangles
 * that the mouse handlers test afterwards, so hover and click handling depends on the last paint.
 * Builds, imports, disc detection and updates run as child processes or background threads and
 * report back through a timer or BeginInvoke; the build, detecting and installing fields keep them
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Every coordinate in this class is in the 960x540 layout space. OnPaint maps that space onto the
/// real client area, and LayoutPoint maps mouse positions back into it.
/// </summary>
class LauncherForm : Form
{
    /// <summary>
    /// Indices into the pages array; they must follow the order in which the constructor builds
    /// that array.
    /// </summary>
    const int GamePage = 0, VideoPage = 1, AudioPage = 2, GameplayPage = 3, JukeboxPage = 4, UpdatePage = 5;
    /// <summary>
    /// Opened through the shell by OpenDiscord; if no handler starts, the address is shown in the
    /// footer notice instead.
    /// </summary>
    const string DiscordUrl = "https://discord.gg/example-invite";
    /// <summary>
    /// The resolution row's Index points into this array; Nearest maps a saved or monitor height
    /// onto it.
    /// </summary>
    static readonly int[] Heights = { 480, 720, 1080, 1440, 2160 };
    /// <summary>
    /// Sample counts in the same order as the MSAA row's names, so Index 0 (1 sample) is shown as
    /// Off.
    /// </summary>
    static readonly int[] Samples = { 1, 2, 4, 8 };
    /// <summary>
    /// Index 3 is special: BuildSettings may write an ultrawide shape from Game instead of this
    /// label.
    /// </summary>
    static readonly string[] Screens = { "4:3", "16:9", "16:10", "21:9", "32:9" };
    /// <summary>
    /// Size of the logical scene. The constants below place elements inside it, and sceneScale
    /// stretches it to the window.
    /// </summary>
    const int W = 960, H = 540;
    const int TopH = 38, RailW = 208;
    /// <summary>
    /// ContentW works out to 696 layout pixels.
    /// </summary>
    const int ContentX = 236, ContentRight = 932, ContentW = ContentRight - ContentX;
    const int HeaderY = 52;
    const int ListTopY = 100;
    const int GameHeroH = 196;
    const int GameListTopY = HeaderY + GameHeroH + 16; // 264
    const int FooterY = 488, FooterH = 52;
    /// <summary>
    /// TaskBarY = 488 - 8 - 30 = 450, so the task bar sits 8 pixels above the footer.
    /// </summary>
    const int TaskBarH = 30, TaskBarY = FooterY - 8 - TaskBarH;
    const int RowH = 32, RowGap = 2;
    const int GameRowH = 42;
    const int SectionH = 22, SectionGap = 8;
    /// <summary>
    /// Bit masks tested against the button word from ReadPadButtons.
    /// </summary>
    const int PadUp = 0x0001, PadDown = 0x0002, PadLeft = 0x0004, PadRight = 0x0008, PadStart = 0x0010, PadBack = 0x0020,
        PadLeftBumper = 0x0100, PadRightBumper = 0x0200, PadA = 0x1000, PadB = 0x2000;
    /// <summary>
    /// The lists below give the stored strings or numbers in the same order as their rows' Names.
    /// The constructor looks up saved values with IndexOf and falls back to index 0 when a value is
    /// not found.
    /// </summary>
    static readonly string[] Sharpens = { "off", "low", "medium", "high" };
    static readonly string[] Dumps = { "off", "png", "dds" };
    static readonly string[] DisplayModes = { "windowed", "borderless", "fullscreen" };
    static readonly int[] FpsValues = { 60, 120, 180, 240 };

    /// <summary>
    /// These rows are kept as fields because BuildSettings and the painter read them by name; the
    /// same objects sit inside the pages array, so a change made through either is shared.
    /// </summary>
    readonly Row resolution, displayModeRow, msaa, smaa, sharpen, ao, lighting, screen, renderer, vrr, fps, surround, voiceSetting,
        intro, unlock, cpuCostumes, freeCamera, dedication, textureDump, keyboardPort, chooseGame, updateRow, checkAtStart, advancedRow;
    readonly Page[] pages;
    /// <summary>
    /// Loaded settings; BuildSettings copies this dictionary so keys the launcher does not edit are
    /// written back unchanged.
    /// </summary>
    readonly Dictionary<string, object> baseSettings;
    /// <summary>
    /// When false, TrySaveSettings returns without writing anything.
    /// </summary>
    readonly bool settingsReadable;
    /// <summary>
    /// Non-null only when the saved screen shape is not one of Screens; a save that is not for play
    /// writes it back as it was.
    /// </summary>
    readonly string savedShape;
    /// <summary>
    /// menu is the current page index and row indexes the possibly filtered Rows list of that page.
    /// scroll is an integer copy of scrollPx.
    /// </summary>
    int menu = 0, row = 0, scroll = 0;
    /// <summary>
    /// Scroll offset in layout pixels into the row list; ClampScroll recomputes maxScrollPx from
    /// the current page and task bar.
    /// </summary>
    float scrollPx = 0, maxScrollPx = 0;
    /// <summary>
    /// Set by the mouse wheel so that ClampScroll(false) during paint does not pull the view back
    /// to the selected row.
    /// </summary>
    bool wheelScrolled = false;
    bool videoAdvancedOpen = false;
    /// <summary>
    /// True when focus is on the row list, false when it is on the rail tabs; this changes what
    /// Left, Right, Up and Down do in Press.
    /// </summary>
    bool inPage = true;
    /// <summary>
    /// -1 means nothing is under the mouse; hoverSeg is only meaningful together with hoverRow.
    /// </summary>
    int hoverTab = -1, hoverRow = -1, hoverSeg = -1;
    bool hoverCancel, hoverPlay, hoverReset, hoverDiscord;
    /// <summary>
    /// Two-step reset: the first press arms the reset for this page until resetArmedUntil, and a
    /// second press inside that window applies it.
    /// </summary>
    int resetArmedPage = -1;
    DateTime resetArmedUntil = DateTime.MinValue;

    /// <summary>
    /// Computed from the runner file at construction and recomputed from the file after each build,
    /// not from the build's exit code.
    /// </summary>
    bool built = File.Exists(Game.Runner);
    /// <summary>
    /// task is "build", "import" or "voices" and describes what the build process is doing; it
    /// returns to "build" when an import ends. taskProgress is the text in the task bar.
    /// </summary>
    string notice = null, task = "build", taskProgress = null, gameSource;
    /// <summary>
    /// build holds whichever child process is running, a game build or an import. detectProcess is
    /// set only while DetectDisc waits, so closing the form can kill it.
    /// </summary>
    Process build, detectProcess;
    bool detecting;
    Row importRow;
    /// <summary>
    /// Disc path for a voice import to run after the current soundtrack import succeeds; cleared
    /// when that chain is cancelled or fails.
    /// </summary>
    string voicesNext;
    /// <summary>
    /// Version string found by the last successful check; non-null makes the update action install
    /// instead of check.
    /// </summary>
    string pending = null;
    /// <summary>
    /// updating covers any updater thread, installing only an install; only installing blocks other
    /// tasks and closing.
    /// </summary>
    bool updating, installing;
    DateTime buildStart;
    /// <summary>
    /// Filled from the child process's output callback on another thread and read by the UI timer,
    /// so every access takes the lock.
    /// </summary>
    readonly List<string> buildLines = new List<string>();
    readonly string buildLog = Game.Private("build.log");
    /// <summary>
    /// Polls the running build or import twice a second for progress and exit.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
    /// <summary>
    /// Polls the gamepad about sixty times a second.
    /// </summary>
    readonly System.Windows.Forms.Timer padTimer = new System.Windows.Forms.Timer { Interval = 16 };
    /// <summary>
    /// padHeld is the previous button word, used to find newly pressed buttons. padDirX and padDirY
    /// are the direction currently held, used for key repeat.
    /// </summary>
    int padHeld = 0, padDirX, padDirY;
    /// <summary>
    /// MaxValue until a direction is first pressed, so no repeat can fire before then.
    /// </summary>
    DateTime padRepeat = DateTime.MaxValue;
    bool gamepadMode = false, playstationPad = false;
    /// <summary>
    /// Each glyph is null when its file fails to load; Dispose checks for null before releasing it.
    /// </summary>
    readonly Image crossGlyph = Glyph("playstation_button_color_cross");
    readonly Image circleGlyph = Glyph("playstation_button_color_circle");
    readonly Image l1Glyph = Glyph("playstation_trigger_l1");
    readonly Image r1Glyph = Glyph("playstation_trigger_r1");
    /// <summary>
    /// Mouse position in client coordinates where a title-bar drag started; null when no drag is in
    /// progress.
    /// </summary>
    Point? drag;
    /// <summary>
    /// Hit rectangles from the most recent live paint; they start empty so hit tests find nothing
    /// before the first paint.
    /// </summary>
    RectangleF[] tabs = new RectangleF[0], rowRects = new RectangleF[0];
    RectangleF[][] segRects = new RectangleF[0][];
    RectangleF discord, cancelBtn, playBtn, resetBtn;
    /// <summary>
    /// Caption buttons in index order: 0 minimize, 1 fullscreen or restore, 2 close.
    /// </summary>
    RectangleF[] caps = new RectangleF[0];
    int hoverCap = -1;
    bool fullscreen;
    /// <summary>
    /// Window bounds saved on entering fullscreen; used both for the zoom-out target and to move
    /// the window back at the end.
    /// </summary>
    Rectangle restoreBounds;
    readonly System.Windows.Forms.Timer animTimer = new System.Windows.Forms.Timer { Interval = 16 };
    /// <summary>
    /// Uniform factor from layout space to client pixels; AnimTick changes it during a zoom,
    /// otherwise UpdateSceneScale sets it.
    /// </summary>
    float sceneScale = 1f;
    DateTime animStart;
    float animFrom, animTo;
    /// <summary>
    /// True while zooming into fullscreen, false while zooming back out.
    /// </summary>
    bool animMax;
    const int AnimMs = 200;
    /// <summary>
    /// background is the stretched background image, drawn once. animFrame is a still copy of the
    /// scene that OnPaint stretches during a zoom.
    /// </summary>
    readonly Bitmap background = new Bitmap(W, H), animFrame = new Bitmap(W, H);

    readonly Font titleFont = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font sectionFont = new Font("Segoe UI", 11.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font navFont = new Font("Segoe UI", 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font rowFont = new Font("Segoe UI", 13.5f, FontStyle.Regular, GraphicsUnit.Pixel);
    readonly Font rowBoldFont = new Font("Segoe UI", 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font ctrlFont = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font metaFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
    readonly Font ctaFont = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font smallFont = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font logoFont = new Font("Arial Black", 24f, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font bigFont = new Font("Arial Black", 44f, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font ultimateFont = new Font("Arial", 17f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    /// <summary>
    /// far, near and center are single-line formats with right, left and centered alignment; only
    /// near trims with an ellipsis. wrap allows several lines and trims at a word.
    /// </summary>
    readonly StringFormat far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
    readonly StringFormat near = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
    readonly StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
    readonly StringFormat wrap = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit };

    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    /// <summary>
    /// Moves and resizes the window in one native call with a fixed flag set, bypassing the Bounds
    /// property.
    /// </summary>
    void MoveWindowNoCopy(Rectangle r) { SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, 0x0200 | 0x0100 | 0x0010 | 0x0004); }

    /// <summary>
    /// Counts the heights that are at or below h and subtracts one, which gives the index of the
    /// largest height not above h. For 1200, three heights fit (480, 720, 1080), so the index is 2
    /// (1080p). For 2160 it is 4. Any height below 480 counts zero and is raised to index 0.
    /// </summary>
    static int Nearest(int h)
    {
        return Math.Max(0, Heights.Count(x => x <= h) - 1);
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so the file stream can be closed; an Image made
    /// by FromStream needs its stream open for its whole lifetime. Any failure, such as a missing
    /// file, returns null.
    /// </summary>
    static Image Glyph(string name)
    {
        try
        {
            var path = Path.Combine(Game.Root, "assets", "glyphs", "playstation", name + ".png");
            using (var stream = File.OpenRead(path))
            using (var image = Image.FromStream(stream))
                return new Bitmap(image);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Builds every row from the saved settings, with the monitor as a fallback, then sets up the
    /// window, timers and gamepad polling. A non-null disc path goes straight to UseDisc with
    /// autoStart, which starts a build at once.
    /// </summary>
    public LauncherForm(string disc)
    {
        baseSettings = Game.LoadSettings(out settingsReadable);
        var current = baseSettings;
        // Primary screen bounds give the default resolution when no height is saved, and the
        // Default of the resolution row.
        var display = Screen.PrimaryScreen.Bounds;
        resolution = new Row { Label = "Resolution", Section = "Display",
            Info = "Sets the render height; width follows the chosen aspect ratio",
            Names = Heights.Select(h => h + "p").ToArray(), Index = Nearest(Game.Int(current, "height", display.Height)), Default = Nearest(display.Height) };
        // Unknown or missing modes fall through to Borderless (index 1), the same as the default.
        var savedDisplayMode = Game.Str(current, "displayMode", "borderless");
        displayModeRow = new Row { Label = "Display Mode", Info = "Windowed, borderless fullscreen over the monitor, or exclusive fullscreen",
            Names = new[] { "Windowed", "Borderless", "Fullscreen" }, Default = 1,
            Index = savedDisplayMode == "windowed" ? 0 : savedDisplayMode == "fullscreen" ? 2 : 1 };
        // IndexOf returns -1 for a shape not in Screens; the row then shows 21:9 (index 3) and
        // savedShape keeps the exact saved string.
        int shape = Array.IndexOf(Screens, Game.ScreenShape(current)); savedShape = shape >= 0 ? null : Game.ScreenShape(current);
        screen = new Row { Label = "Aspect Ratio", Info = "Widescreen widens the game's camera; 16:9 menus keep their original proportions",
            Names = Screens, Index = shape >= 0 ? shape : 3, Default = 1 };
        // FindLastIndex picks the largest listed sample count not above the saved one. A saved 6
        // gives index 2 (4x). A saved 0 finds nothing, and -1 is raised to 0 (Off).
        int savedSamples = Game.Int(current, "msaa", 8);
        msaa = new Row { Label = "MSAA", Section = "Image Quality",
            Info = "Smooths polygon edges; falls back to the GPU's highest supported sample count",
            Names = new[] { "Off", "2x", "4x", "8x" }, Index = Math.Max(0, Array.FindLastIndex(Samples, s => s <= savedSamples)), Default = Samples.Length - 1 };
        // In Choice, passing true for the flag selects the second name (Index 1). The number after
        // the names is the Default used by Reset.
        smaa = Choice("SMAA", "Applies SMAA Ultra post-process anti-aliasing after MSAA", new[] { "Off", "On" }, Game.Bool(current, "smaa", true), 1, true);
        sharpen = new Row { Label = "Sharpening", Info = "Sharpens the picture with AMD FidelityFX CAS after anti-aliasing",
            Names = new[] { "Off", "Low", "Medium", "High" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Sharpens, Game.Str(current, "sharpen", "off"))) };
        ao = Choice("Ambient Occlusion", "Darkens creases and contact areas; Off leaves the picture as originally rendered", new[] { "Off", "On" }, Game.Bool(current, "ambientOcclusion", false), 0, true);
        lighting = Choice("Lighting", "Per-pixel smooths fighter and stage lighting; Original is Xbox vertex lighting", new[] { "Original", "Per-pixel" }, Game.Str(current, "lighting", "original") == "per-pixel", 0);
        advancedRow = new Row { Label = "Advanced", Action = "toggle-advanced", Info = "Show or hide graphics backend (Renderer) and Variable Refresh Rate (VRR)" };
        // The vulkan flag decides first: without it the row is D3D 11 whatever d3d12 says; with
        // both flags it is index 2, with vulkan alone index 1. BuildSettings writes the same two
        // flags back from the index.
        renderer = new Row { Label = "Renderer", Advanced = true, Info = "Vulkan and D3D 12 render through SDL_GPU; Vulkan can run smoother on AMD handhelds",
            Names = new[] { "D3D 11", "Vulkan", "D3D 12" }, Default = 0,
            Index = !Game.Bool(current, "vulkan", false) ? 0 : Game.Bool(current, "d3d12", false) ? 2 : 1 };
        vrr = Choice("VRR", "For G-SYNC and FreeSync displays; fixed-refresh displays will tear when enabled", new[] { "Off", "On" }, Game.Bool(current, "vrr", false), 0, true, null, true);
        // A saved frame rate not in FpsValues falls back to index 0 (60 fps).
        fps = new Row { Label = "Frame Rate", Info = "120-240 fps interpolates smoothly; 60 keeps original pacing, netplay-safe",
            Names = FpsValues.Select(value => value + " fps").ToArray(), Default = 0,
            Index = Math.Max(0, Array.IndexOf(FpsValues, Game.Int(current, "fps", 60))) };
        surround = Choice("Output", "5.1 plays the game's native surround mix", new[] { "Stereo", "5.1" }, Game.Bool(current, "surround", false), 0, false, "Sound");
        var savedVoices = Game.Bool(current, "hitVoices", true);
        var savedVoiceLevel = Game.Str(current, "hitVoiceVolume", "normal");
        // Two saved keys form one row: hitVoices false gives Off, otherwise the volume word picks
        // Quiet or Loud, and any other word gives Normal.
        voiceSetting = new Row { Label = "Hit Voices", Section = "DOA4 Hit Voices", Info = "Imported DOA4 hit grunts and KO voices in offline fights",
            Names = new[] { "Off", "Quiet", "Normal", "Loud" }, Default = 2,
            Index = !savedVoices ? 0 : savedVoiceLevel == "quiet" ? 1 : savedVoiceLevel == "loud" ? 3 : 2 };
        intro = Choice("Intro Movies", "Skip jumps straight to the title screen at boot", new[] { "Play", "Skip" }, Game.Bool(current, "skipIntro", false), 0, false, "Experience");
        // The stored flag is inverted: unlockAll true selects index 0 (Everything).
        unlock = Choice("Unlocks", "Earn offers only profile-earned items; Everything never overwrites your save", new[] { "Everything", "Earn" }, !Game.Bool(current, "unlockAll", true), 0);
        cpuCostumes = Choice("CPU Costumes", "Random dresses CPU opponents in any unlocked costume; offline only", new[] { "Default", "Random" }, Game.Bool(current, "randomCpuCostumes", false), 0);
        // Also inverted: a stored true shows index 0 (Show).
        dedication = Choice("Dedication Card", "Tomonobu Itagaki memorial card before the Story Mode credits", new[] { "Show", "Hide" }, !Game.Bool(current, "dedicationCard", true), 0);
        freeCamera = Choice("Free Camera", "Press F1 or click the right stick to fly the camera and take screenshots", new[] { "Off", "On" }, Game.Bool(current, "freeCamera", false), 0, true, "Tools");
        textureDump = new Row { Label = "Texture Dump", Info = "Writes each texture once to textures/dumps for editing; may stutter while writing",
            Names = new[] { "Off", "PNG", "DDS" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Dumps, Game.Str(current, "textureDump", "off"))) };
        var savedKeyboard = Game.Int(current, "keyboardPort", 0);
        // Ports outside 0 to 3 fall back to P1.
        keyboardPort = new Row { Label = "Keyboard Player", Section = "Controls", Info = "Which player port the keyboard controls when a controller is also plugged in",
            Names = new[] { "P1", "P2", "P3", "P4" }, Default = 0, Index = savedKeyboard >= 0 && savedKeyboard < 4 ? savedKeyboard : 0 };
        // May stay null; SourceName, BuildSettings and the build checks all handle a missing
        // source.
        gameSource = Game.Str(current, "game_source", null);
        chooseGame = new Row { Label = "Disc 2 ISO", Info = SourceName(), Action = "game" };
        importRow = new Row { Label = "Import Disc", Section = "Custom Soundtracks",
            Info = "Choose or drop a DOA3, DOA4, or DOAXBV ISO to import music; DOA4 also adds hit voices", Action = "import" };
        updateRow = new Row { Label = "Release Check", Section = "Release Updates", Info = UpdateStatus(), Action = "update" };
        checkAtStart = Choice("Check at Startup", "Looks for a newer release automatically when the launcher opens", new[] { "Off", "On" }, Game.Bool(current, "checkUpdates", true), 1, true);
        // This local Row is separate from the build process field; inside the constructor the name
        // refers to the row.
        Row build = new Row { Label = "Build Game", Info = "Lifts and compiles the game from your Disc 2 ISO (~10 minutes)", Action = "build" };
        // The array order must match the page constants above. The status Info texts are computed
        // once here and refreshed later by FinishUpdate and FinishBuild.
        pages = new[]
        {
            new Page { Name = "Game", Info = BuildStatus(), Rows = new[]
            {
                new Row { Label = "Start Game", Info = "Saves your settings and launches the game (F5 or Start from any page)", Action = "play" }, chooseGame, build,
            } },
            new Page { Name = "Video", HasDefaults = true, Info = "Display, frame rate, anti-aliasing, post-processing, and graphics backend settings", Rows = new[]
            {
                resolution, displayModeRow, screen, fps, msaa, smaa, sharpen, ao, lighting,
                advancedRow, renderer, vrr,
            } },
            new Page { Name = "Audio", HasDefaults = true, Info = "Surround output, DOA4 hit voice volume, and voice clip customization", Rows = new[]
            {
                surround, voiceSetting,
                new Row { Label = "Import DOA4 Voices", Info = "Choose your Dead or Alive 4 ISO; existing clip selections are kept", Action = "voices" },
                new Row { Label = "Voice Editor", Info = "Pick each fighter's hit and KO clips and tune how often they play", Action = "voice-editor" },
            } },
            new Page { Name = "Gameplay", HasDefaults = true, Info = "Boot behavior, unlocks, costumes, free camera, texture dumping, and keyboard controls", Rows = new[]
            {
                intro, unlock, cpuCostumes, dedication, freeCamera, textureDump, keyboardPort,
                new Row { Label = "Key Bindings", Info = "View and change the keyboard keys bound to each controller button", Action = "key-bindings" },
            } },
            new Page { Name = "Jukebox", Info = JukeboxStatus(), Rows = new[]
            {
                importRow,
                new Row { Label = "Track Editor", Info = "Open the Jukebox Editor to preview, rename, and assign tracks", Action = "names" },
            } },
            new Page { Name = "Updates", HasDefaults = true, Info = UpdateStatus(), Rows = new[]
            {
                updateRow, checkAtStart,
            } },
        };

        // Start on Start Game when the runner exists, otherwise on the Disc 2 ISO row (index 1) so
        // the first Accept opens the file picker.
        row = built ? 0 : 1;
        Text = Game.Title;
        // Extracting the icon can throw ArgumentException; the form then keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        BackColor = Color.Black;
        // The window size is set before UpdateSceneScale so the first scale matches the real
        // client size.
        ClientSize = InitialWindowSize();
        UpdateSceneScale();
        DoubleBuffered = true;
        AllowDrop = true;
        DrawBackground();
        timer.Tick += (sender, e) => BuildTick();
        padTimer.Tick += (sender, e) => PadTick();
        animTimer.Tick += (sender, e) => AnimTick();
        // Seeding padHeld with the buttons already down stops a button held at launch from
        // counting as a new press on the first tick.
        padHeld = ReadPadButtons();
        padTimer.Start();
        if (disc != null) UseDisc(disc, true);
    }

    static Size InitialWindowSize()
    {
        float scale = 1f;
        // The DPI of the desktop device context gives the scale, kept between 1x and 3x; if the
        // probe fails the scale stays 1.
        try { using (var probe = Graphics.FromHwnd(IntPtr.Zero)) scale = Math.Max(1f, Math.Min(3f, probe.DpiX / 96f)); } catch (Exception) { }
        var work = Screen.PrimaryScreen.WorkingArea;
        // Follow the DPI scale, but stay within 92% of the work area and never below 1x.
        float fit = Math.Min(work.Width * 0.92f / W, work.Height * 0.92f / H);
        // Example: DPI 144 gives 1.5. On a 1920x1040 work area, fit = min(1.84, 1.77) = 1.77, so
        // the final scale is 1.5 and the window is 1440x810.
        float finalScale = Math.Max(1f, Math.Min(scale, fit));
        return new Size((int)Math.Round(W * finalScale), (int)Math.Round(H * finalScale));
    }

    /// <summary>
    /// Picks the larger uniform scale that still fits both sides, leaving bars on the other axis. A
    /// 1440x900 client gives min(1.5, 1.67) = 1.5. The 0.25 floor keeps a tiny or minimized window
    /// from producing a zero or negative scale.
    /// </summary>
    void UpdateSceneScale()
    {
        sceneScale = Math.Max(0.25f, Math.Min(ClientSize.Width / (float)W, ClientSize.Height / (float)H));
    }

    /// <summary>
    /// Releases the gamepad subsystem, the timers, the bitmaps, the glyphs (only those that
    /// loaded), the fonts and the string formats that this form created.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SdlPad.Shutdown();
            timer.Dispose();
            padTimer.Dispose();
            animTimer.Dispose();
            background.Dispose();
            animFrame.Dispose();
            if (crossGlyph != null) crossGlyph.Dispose();
            if (circleGlyph != null) circleGlyph.Dispose();
            if (l1Glyph != null) l1Glyph.Dispose();
            if (r1Glyph != null) r1Glyph.Dispose();
            titleFont.Dispose(); sectionFont.Dispose(); navFont.Dispose(); rowFont.Dispose();
            rowBoldFont.Dispose(); ctrlFont.Dispose(); metaFont.Dispose(); ctaFont.Dispose(); smallFont.Dispose();
            logoFont.Dispose(); bigFont.Dispose(); ultimateFont.Dispose();
            far.Dispose(); near.Dispose(); center.Dispose(); wrap.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A plain update check does not show the bar; only a build or import process, a disc detection
    /// or an install does.
    /// </summary>
    bool HasTaskBar { get { return build != null || detecting || installing; } }

    /// <summary>
    /// The Game page starts its rows below the hero banner and uses taller rows; every other page
    /// starts at 100 with 32-pixel rows.
    /// </summary>
    int ListStartY { get { return menu == GamePage ? GameListTopY : ListTopY; } }
    /// <summary>
    /// With the task bar the list ends at 444; without it, at 480.
    /// </summary>
    int ListBottom { get { return HasTaskBar ? TaskBarY - 6 : FooterY - 8; } }
    int CurrentRowH { get { return menu == GamePage ? GameRowH : RowH; } }

    /// <summary>
    /// Returns each row's top relative to the list start and the total height. A row with a Section
    /// first adds 22 for its heading, plus an 8-pixel gap unless it is the first row. The Advanced
    /// toggle gets the gap without a heading. Example on the Video page: Resolution starts at 22
    /// and the next row at 22 + 34 = 56.
    /// </summary>
    void ComputeRowLayout(Row[] rows, out float[] yTops, out float totalHeight)
    {
        yTops = new float[rows.Length];
        float y = 0;
        int h = CurrentRowH;
        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i].Section != null)
            {
                if (i > 0) y += SectionGap;
                y += SectionH;
            }
            else if (rows[i].Action == "toggle-advanced" && i > 0)
                y += SectionGap;
            yTops[i] = y;
            y += h + RowGap;
        }
        totalHeight = y;
    }

    /// <summary>
    /// Keeps row in range and scrolls the least distance that brings it, with its section heading,
    /// into view; the result is always clamped to 0..maxScrollPx. An empty page resets every scroll
    /// value.
    /// </summary>
    void ClampScroll(bool selectionMoved = true)
    {
        var rows = Rows;
        if (rows.Length == 0) { row = 0; scroll = 0; scrollPx = 0; maxScrollPx = 0; return; }
        row = Clamp(row, rows.Length - 1);
        float[] tops; float total; ComputeRowLayout(rows, out tops, out total);
        // Visible height of the list, never less than 40; for an ordinary page without a task bar
        // it is 480 - 100 = 380.
        float visible = Math.Max(40f, ListBottom - ListStartY);
        maxScrollPx = Math.Max(0f, total - visible);
        float viewTop = tops[row];
        // A row that starts a section also needs its heading visible, so the top of the view is
        // raised by SectionH.
        if (rows[row].Section != null) viewTop = Math.Max(0f, viewTop - SectionH);
        float viewBottom = tops[row] + CurrentRowH;
        // After a wheel scroll, paint only bounds the scroll; the next call that moves the
        // selection brings the row into view again.
        if (selectionMoved) wheelScrolled = false;
        if (!wheelScrolled && viewTop < scrollPx) scrollPx = viewTop;
        else if (!wheelScrolled && viewBottom > scrollPx + visible) scrollPx = viewBottom - visible;
        scrollPx = Math.Max(0f, Math.Min(scrollPx, maxScrollPx));
        scroll = (int)Math.Round(scrollPx);
    }


    /// <summary>
    /// Game.IsIso decides between the file name and the prompt text, so a missing or non-ISO path
    /// shows the prompt.
    /// </summary>
    string SourceName()
    {
        if (!Game.IsIso(gameSource)) return "Choose or drop your Dead or Alive Ultimate Disc 2 ISO";
        return "Disc: " + Path.GetFileName(gameSource);
    }

    /// <summary>
    /// Status line for the Game page; FinishBuild refreshes it after each build.
    /// </summary>
    string BuildStatus()
    {
        if (!built) return "Not built yet: choose or drop your Disc 2 ISO";
        return Updater.Available ? "Built. Updates build again when the game starts" : "Built. Source checkouts rebuild manually";
    }

    /// <summary>
    /// Lists each soundtrack folder that has a tracks.txt, upper-casing its name except for one
    /// folder that gets a shorter label. With none present it returns the import prompt.
    /// </summary>
    static string JukeboxStatus()
    {
        var lists = new[] { "doa3", "doa4", "doaxbv" }.Where(
            a => File.Exists(Path.Combine(Game.Jukebox(), a, "tracks.txt")))
            .Select(a => a == "doaxbv" ? "DOAX" : a.ToUpperInvariant()).ToArray();
        return lists.Length == 0
            ? "Import your DOA3, DOA4, or DOAXBV disc to add its soundtrack to the in-game Jukebox"
            : "In the Jukebox: DOA2U, " + string.Join(", ", lists) + ". Import another disc to add its soundtrack";
    }

    /// <summary>
    /// Shared by the Updates page, the update row and the notices from Update and FinishUpdate.
    /// </summary>
    string UpdateStatus()
    {
        if (!Updater.Available) return "Updates are for the release ZIP; this is a source checkout";
        return pending == null ? "Choose Check to look for a newer release" : "Version " + pending + " is available. Choose Install";
    }

    /// <summary>
    /// The automatic check runs quietly, so a failure there leaves no notice.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (Updater.Available && checkAtStart.Index == 1) Update(true);
    }

    /// <summary>
    /// Runs the updater on a background thread: it installs when a pending version is known and
    /// otherwise checks. The result returns to the UI thread through FinishUpdate. Calls made while
    /// updating is set are ignored, and a quiet call skips the busy check and its notice.
    /// </summary>
    void Update(bool quiet)
    {
        if (updating) return;
        if ((build != null || detecting) && !quiet) { notice = "Wait for the current task to finish"; return; }
        if (!Updater.Available) { notice = UpdateStatus(); return; }
        // Only an install sets taskProgress and installing, so a check never shows the task bar or
        // blocks other tasks.
        bool install = pending != null; if (!quiet) notice = install ? "Downloading " + pending : "Checking for updates";
        if (install) taskProgress = "Downloading update " + pending + "...";
        updating = true; installing = install;
        new Thread(delegate ()
        {
            string version = null, error = null;
            try { version = Updater.Run(install ? "install" : "check"); } catch (Exception ex) { error = ex.Message; }
            // The result is posted only while the form still has a live handle; if the handle is
            // destroyed between the check and the post, BeginInvoke throws and the exception is
            // dropped. A quiet run passes no error, so FinishUpdate treats it as a success.
            if (!IsDisposed && IsHandleCreated) try { BeginInvoke(new Action(delegate () { FinishUpdate(install, version, quiet ? null : error, quiet); })); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Clears the busy flags, records any version found and refreshes both update texts. After a
    /// successful install it restarts the launcher. Because installing is already false,
    /// OnFormClosing lets the Close go through and saves the settings.
    /// </summary>
    void FinishUpdate(bool installed, string version, string error, bool quiet)
    {
        updating = installing = false;
        // The task bar text is cleared only when no build or detection still owns it.
        if (build == null && !detecting) taskProgress = null;
        // On error, pending keeps its previous value. A finished install clears it; a check stores
        // the found version, which may be null.
        if (error == null) pending = installed ? null : version;
        updateRow.Info = pages[UpdatePage].Info = UpdateStatus();
        if (error == null && installed && version != null)
        {
            MessageBox.Show(this, "Updated to " + version + ". The launcher restarts; the game builds again when it starts, which takes a few minutes.",
                Game.Title);
            Process.Start(Application.ExecutablePath); Close(); return;
        }
        if (error != null) notice = error; else if (!quiet) notice = pending != null ? UpdateStatus() : "You have the latest version";
        this.Invalidate();
    }

    /// <summary>
    /// Settings used for play, in which index 3 of the aspect row becomes the current ultrawide
    /// shape from Game.
    /// </summary>
    public Dictionary<string, object> Settings() { return BuildSettings(true); }
    /// <summary>
    /// Starts from a copy of the loaded dictionary and overwrites each key the rows control with
    /// the value for the row's Index, so keys the launcher does not know survive a save.
    /// </summary>
    Dictionary<string, object> BuildSettings(bool forPlay)
    {
        var values = new Dictionary<string, object>(baseSettings);
        values["height"] = Heights[resolution.Index];
        values["displayMode"] = DisplayModes[displayModeRow.Index];
        values["msaa"] = Samples[msaa.Index];
        values["smaa"] = smaa.Index == 1;
        values["sharpen"] = Sharpens[sharpen.Index];
        values["ambientOcclusion"] = ao.Index == 1;
        values["lighting"] = lighting.Index == 1 ? "per-pixel" : "original";
        // Every shape except 4:3 (index 0) counts as widescreen.
        values["widescreen"] = screen.Index != 0;
        // Example: a saved shape outside Screens keeps savedShape set and the row on index 3. A
        // build or close then writes the saved shape back, while play writes
        // Game.UltrawideShape().
        values["screen"] = screen.Index == 3 ? (!forPlay && savedShape != null ? savedShape : Game.UltrawideShape()) : Screens[screen.Index];
        values["vulkan"] = renderer.Index != 0;
        values["d3d12"] = renderer.Index == 2;
        values["vrr"] = vrr.Index == 1;
        values["fps"] = FpsValues[fps.Index];
        values["skipIntro"] = intro.Index == 1;
        values["surround"] = surround.Index == 1;
        values["unlockAll"] = unlock.Index == 0;
        values["freeCamera"] = freeCamera.Index == 1;
        values["randomCpuCostumes"] = cpuCostumes.Index == 1;
        values["dedicationCard"] = dedication.Index == 0;
        values["textureDump"] = Dumps[textureDump.Index];
        values["keyboardPort"] = keyboardPort.Index;
        values["checkUpdates"] = checkAtStart.Index == 1;
        // An empty source leaves whatever game_source the loaded settings held.
        if (!string.IsNullOrEmpty(gameSource)) values["game_source"] = gameSource;
        values["hitVoices"] = voiceSetting.Index != 0;
        // With Hit Voices Off the volume key is not written, so the last level stays in the copied
        // settings.
        if (voiceSetting.Index != 0)
            values["hitVoiceVolume"] = voiceSetting.Index == 1 ? "quiet" : voiceSetting.Index == 3 ? "loud" : "normal";
        return values;
    }

    /// <summary>
    /// Saves nothing when the settings could not be read at start. Only I/O and access errors are
    /// caught and shown, with private paths redacted; other exceptions propagate to the caller.
    /// </summary>
    void TrySaveSettings(bool forPlay)
    {
        if (!settingsReadable) return;
        try { Game.SaveSettings(BuildSettings(forPlay)); }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Your settings could not be saved:\n\n" + Game.RedactPrivate(error.Message), Game.Title);
        }
    }

    static Color Rgb(int r, int g, int b, int a = 255) { return Color.FromArgb(a, r, g, b); }

    /// <summary>
    /// Text for a row's action chip. The Build row shows Cancel only while a game build runs, and
    /// pressing it reaches StartBuild, which cancels.
    /// </summary>
    string Verb(string action)
    {
        if (action == "build") return build != null && task == "build" ? "Cancel" : (built ? "Rebuild" : "Build");
        if (action == "play") return "Launch";
        if (action == "update") return updating ? "Working..." : (pending == null ? "Check" : "Install");
        if (action == "names" || action == "voice-editor" || action == "key-bindings") return "Open Editor";
        if (action == "game" || action == "import" || action == "voices") return "Choose ISO";
        return "Open";
    }

    /// <summary>
    /// Right-aligned state text beside the chip; null for rows that show none.
    /// </summary>
    string RowDetail(Row r)
    {
        if (r.Action == "game") return Game.IsIso(gameSource) ? Path.GetFileName(gameSource) : "No ISO selected";
        if (r.Action == "build") return built ? "Built and ready" : "Not built yet";
        if (r.Action == "update") return pending != null ? "v" + pending + " available" : (Updater.Available ? "Up to date" : "Source checkout");
        return null;
    }

    /// <summary>
    /// Draws the first background image that exists, stretched to 960x540, into the cached bitmap
    /// once. With no image it leaves the plain dark fill.
    /// </summary>
    void DrawBackground()
    {
        string background = new[]
        {
            Game.Private("launcher-background.png"),
            Game.Private("launcher-background.jpg"),
            Path.Combine(Game.Root, "tools\\launcher-background.jpg"),
        }.FirstOrDefault(File.Exists);
        using (var g = Graphics.FromImage(this.background))
        using (var image = background != null ? File.OpenRead(background) : null)
        {
            g.Clear(Rgb(0x10, 0x0d, 0x0c));
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (image != null)
                using (var i = Image.FromStream(image)) g.DrawImage(i, 0, 0, W, H);
        }
    }

    /// <summary>
    /// Vertical metallic gradient: the 90-degree angle makes it run top to bottom across the band
    /// from y to y + h, with five color stops.
    /// </summary>
    static LinearGradientBrush Chrome(float y, float h)
    {
        return new LinearGradientBrush(new RectangleF(0, y, 10, h), Color.White, Color.Gray, 90f)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = new[] { Rgb(251, 251, 249), Rgb(212, 215, 216), Rgb(138, 143, 146), Rgb(201, 204, 204), Rgb(240, 240, 238) },
                Positions = new[] { 0f, 0.38f, 0.52f, 0.7f, 1f },
            },
        };
    }

    /// <summary>
    /// Draws the text offset down and right by d in a dark color first, then the text itself on
    /// top.
    /// </summary>
    static void Shadowed(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat format, int d)
    {
        using (var shadow = new SolidBrush(Rgb(20, 14, 10, 230))) g.DrawString(text, font, shadow, new RectangleF(rect.X + d, rect.Y + d, rect.Width, rect.Height), format);
        g.DrawString(text, font, brush, rect, format);
    }

    /// <summary>
    /// The corner diameter is limited to the shorter side, so a large radius turns the shape into a
    /// capsule. A 42x22 shape with radius 11 gets d = 22, fully round ends. At 0.5 or less a plain
    /// rectangle is used.
    /// </summary>
    static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
    {
        float d = Math.Min(r * 2f, Math.Min(w, h));
        var path = new GraphicsPath();
        if (d <= 0.5f) { path.AddRectangle(new RectangleF(x, y, w, h)); return path; }
        path.AddArc(x, y, d, d, 180f, 90f);
        path.AddArc(x + w - d, y, d, d, 270f, 90f);
        path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
        path.AddArc(x, y + h - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    static GraphicsPath Pill(float x, float y, float w, float h) { return RoundedRect(x, y, w, h, h / 2f); }

    /// <summary>
    /// Builds the mark from DiscordOutline read as x,y pairs; AddBeziers needs 3n+1 points, and the
    /// table gives 49. The two ellipses become holes because of the alternate fill mode. A matrix
    /// then scales the 24-unit design to size and moves it to (x, y).
    /// </summary>
    static GraphicsPath DiscordLogo(float x, float y, float size)
    {
        var points = new PointF[DiscordOutline.Length / 2];
        for (int i = 0; i < points.Length; i++) points[i] = new PointF(DiscordOutline[2 * i], DiscordOutline[2 * i + 1]);
        var path = new GraphicsPath(FillMode.Alternate);
        path.AddBeziers(points);
        path.CloseFigure();
        path.AddEllipse(5.86f, 10.49f, 4.32f, 4.84f);
        path.AddEllipse(13.83f, 10.49f, 4.32f, 4.84f);
        using (var matrix = new Matrix(size / 24f, 0, 0, size / 24f, x, y)) path.Transform(matrix);
        return path;
    }

    /// <summary>
    /// A failure to start a handler does not throw out of this method; the footer notice shows the
    /// address instead.
    /// </summary>
    void OpenDiscord()
    {
        try { Process.Start(DiscordUrl); }
        catch (System.ComponentModel.Win32Exception) { notice = "No browser opened; visit " + DiscordUrl; }
    }

    /// <summary>
    /// While a zoom plays, it only stretches the still frame to the animated scale, centered.
    /// Otherwise it centers and scales layout space when the client size differs from 960x540 and
    /// paints the live scene, which also refreshes the hit rectangles.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        if (animTimer.Enabled)
        {
            g.DrawImage(animFrame,
                (ClientSize.Width - W * sceneScale) / 2f, (ClientSize.Height - H * sceneScale) / 2f,
                W * sceneScale, H * sceneScale);
            return;
        }
        if (ClientSize.Width != W || ClientSize.Height != H)
        {
            g.TranslateTransform((ClientSize.Width - W * sceneScale) / 2f, (ClientSize.Height - H * sceneScale) / 2f);
            g.ScaleTransform(sceneScale, sceneScale);
        }
        PaintScene(g, true);
    }

    /// <summary>
    /// Paints the whole scene in layout coordinates. With updateHitBoxes false, as for the zoom
    /// snapshot, the stored hit rectangles are left as they were.
    /// </summary>
    void PaintScene(Graphics g, bool updateHitBoxes)
    {
        var gold = Rgb(229, 181, 123);
        var goldLight = Rgb(240, 198, 145);
        var text = Rgb(243, 236, 228);
        var textMuted = Rgb(206, 196, 187);
        var textFaint = Rgb(158, 147, 137);
        var ink = Rgb(26, 19, 13);
        var green = Rgb(107, 203, 139);
        var red = Rgb(201, 77, 69);
        var redLight = Rgb(222, 95, 86);

        g.DrawImage(background, 0, 0);
        // Dark, slightly translucent wash over the content area so the background image shows
        // through faintly.
        using (var gradient = new LinearGradientBrush(new Rectangle(RailW, 0, W - RailW, H), Rgb(16, 13, 12, 236), Rgb(16, 13, 12, 212), 0f))
            g.FillRectangle(gradient, RailW, TopH, W - RailW, H - TopH);
        using (var bText = new SolidBrush(text))
        using (var bTextMuted = new SolidBrush(textMuted))
        using (var bTextFaint = new SolidBrush(textFaint))
        using (var bInk = new SolidBrush(ink))
        using (var bGold = new SolidBrush(gold))
        using (var rule = new Pen(Rgb(255, 255, 255, 18)))
        {
            // Rail + Top bar backgrounds
            using (var bRail = new SolidBrush(Rgb(18, 15, 14, 248))) g.FillRectangle(bRail, 0, TopH, RailW, H - TopH);
            g.DrawLine(rule, RailW, TopH, RailW, H);
            using (var bTop = new SolidBrush(Rgb(14, 12, 11, 248))) g.FillRectangle(bTop, 0, 0, W, TopH);
            g.DrawLine(rule, 0, TopH, W, TopH);

            const string appName = "DEAD OR ALIVE 2 ULTIMATE";
            float appW = g.MeasureString(appName, smallFont).Width;
            g.DrawString(appName, smallFont, bTextMuted, new RectangleF(18, 0, appW + 4, TopH), near);
            float statusX = 18 + appW + 14;
            // The status dot is gold when an update is pending or the game is not built, and green
            // only when built with no update pending.
            using (var bDot = new SolidBrush(pending != null ? gold : built ? green : gold))
                g.FillEllipse(bDot, statusX, (TopH - 7) / 2 + 0.5f, 7, 7);
            string statusText = pending != null ? "Update available" : built ? "Ready to play" : "Not built yet";
            g.DrawString(statusText, metaFont, bTextFaint, new RectangleF(statusX + 12, 0, 220, TopH), near);

            var capRects = new RectangleF[3];
            // Caption buttons are placed right to left, 34 wide with 4-pixel gaps. Close ends up
            // at x 914, fullscreen at 876 and minimize at 838.
            float cx = W - 12;
            for (int i = 2; i >= 0; i--)
            {
                cx -= 34 + (i < 2 ? 4 : 0);
                capRects[i] = new RectangleF(cx, 7, 34, 24);
                if (hoverCap == i)
                    using (var bg = RoundedRect(capRects[i].X, capRects[i].Y, capRects[i].Width, capRects[i].Height, 5f))
                    using (var brush = new SolidBrush(i == 2 ? red : Rgb(255, 255, 255, 24)))
                        g.FillPath(brush, bg);
                using (var glyph = new Pen(hoverCap == i ? Color.White : textMuted, 1.5f)
                { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    float mcx = capRects[i].X + capRects[i].Width / 2f, mcy = capRects[i].Y + capRects[i].Height / 2f;
                    // Glyph 0 is a bar, 2 is a cross, and 1 is a single square when windowed or
                    // two overlapping squares in fullscreen.
                    if (i == 0) g.DrawLine(glyph, mcx - 5, mcy + 3, mcx + 5, mcy + 3);
                    else if (i == 2) { g.DrawLine(glyph, mcx - 4, mcy - 4, mcx + 4, mcy + 4); g.DrawLine(glyph, mcx - 4, mcy + 4, mcx + 4, mcy - 4); }
                    else if (!fullscreen) g.DrawRectangle(glyph, mcx - 4.5f, mcy - 4.5f, 9, 9);
                    else { g.DrawRectangle(glyph, mcx - 5, mcy - 2.5f, 7.5f, 7.5f); g.DrawLines(glyph, new[] { new PointF(mcx - 2.5f, mcy - 2.5f), new PointF(mcx - 2.5f, mcy - 5), new PointF(mcx + 5, mcy - 5), new PointF(mcx + 5, mcy + 2.5f), new PointF(mcx + 2.5f, mcy + 2.5f) }); }
                }
            }
            if (updateHitBoxes) caps = capRects;

            // Tabs (left rail)
            var tabRects = new RectangleF[pages.Length];
            // Tabs are 38 tall and 42 apart from y 54, so the six tabs end at y 302.
            float navY = 54;
            for (int i = 0; i < pages.Length; i++)
            {
                var r = new RectangleF(12, navY, 184, 38);
                tabRects[i] = r;
                bool active = i == menu, hover = i == hoverTab;
                // The active tab's fill and border are stronger when focus is on the rail (inPage
                // false).
                if (active)
                    using (var bg = RoundedRect(r.X, r.Y, r.Width, r.Height, 7f))
                    using (var fill = new SolidBrush(inPage ? Rgb(229, 181, 123, 28) : Rgb(229, 181, 123, 52)))
                    using (var border = new Pen(inPage ? Rgb(229, 181, 123, 75) : gold, 1.25f))
                    { g.FillPath(fill, bg); g.DrawPath(border, bg); }
                else if (hover)
                    using (var bg = RoundedRect(r.X, r.Y, r.Width, r.Height, 7f))
                    using (var fill = new SolidBrush(Rgb(255, 255, 255, 14)))
                        g.FillPath(fill, bg);
                using (var tb = new SolidBrush(active ? text : hover ? text : textMuted))
                    g.DrawString(pages[i].Name, active ? navFont : rowFont, tb, new RectangleF(r.X + 14, r.Y, r.Width - 36, r.Height), near);
                // The gold dot marks the active tab, and also the Updates tab while a new version
                // is pending.
                if (active)
                    g.FillEllipse(bGold, r.Right - 18, r.Y + r.Height / 2f - 3, 6, 6);
                else if (i == UpdatePage && pending != null)
                    g.FillEllipse(bGold, r.Right - 18, r.Y + r.Height / 2f - 3, 6, 6);
                navY += 42;
            }
            if (updateHitBoxes) tabs = tabRects;

            // Launch CTA + Join Discord (left rail, bottom)
            g.DrawLine(rule, 16, H - 118, RailW - 16, H - 118);
            var launchR = new RectangleF(14, H - 104, RailW - 28, 42);
            // Play needs a finished build and no task running. The button is also active when it
            // can start a build: not built, a valid ISO chosen and no build running.
            bool ctaReady = built && build == null && !detecting && !installing;
            bool canPrimary = ctaReady || !built && Game.IsIso(gameSource) && build == null;
            using (var bg = RoundedRect(launchR.X, launchR.Y, launchR.Width, launchR.Height, 8f))
            using (var fill = new SolidBrush(canPrimary ? (hoverPlay ? goldLight : gold) : (hoverPlay ? Rgb(255, 255, 255, 28) : Rgb(255, 255, 255, 16))))
            {
                g.FillPath(fill, bg);
                if (!canPrimary)
                {
                    using (var bd = new Pen(Rgb(255, 255, 255, 36)))
                        g.DrawPath(bd, bg);
                }
            }
            // The label follows the same order as PressPrimaryCta: Working... during a build or
            // import, then Play, Build Game or Choose ISO.
            string cta = build != null ? "Working..." : (built ? "Play" : (Game.IsIso(gameSource) ? "Build Game" : "Choose ISO"));
            g.DrawString(cta, ctaFont, canPrimary ? bInk : bText, launchR, center);
            if (ctaReady)
            {
                string hint = gamepadMode ? "START" : "F5";
                using (var hb = new SolidBrush(Rgb(ink.R, ink.G, ink.B, 150)))
                    g.DrawString(hint, smallFont, hb, new RectangleF(launchR.X, launchR.Y, launchR.Width - 12, launchR.Height), far);
            }
            if (updateHitBoxes) playBtn = launchR;

            var discordR = new RectangleF(14, H - 50, RailW - 28, 32);
            if (hoverDiscord)
                using (var bg = RoundedRect(discordR.X, discordR.Y, discordR.Width, discordR.Height, 6f))
                using (var fill = new SolidBrush(Rgb(88, 101, 242, 48)))
                    g.FillPath(fill, bg);
            using (var mark = DiscordLogo(discordR.X + 12, discordR.Y + 8, 16f))
            using (var markBrush = new SolidBrush(hoverDiscord ? Rgb(148, 160, 255, 255) : textFaint))
                g.FillPath(markBrush, mark);
            g.DrawString("Join Discord", metaFont, hoverDiscord ? bText : bTextMuted, new RectangleF(discordR.X + 36, discordR.Y, discordR.Width - 42, discordR.Height), near);
            if (updateHitBoxes) discord = discordR;

            // Header (content area)
            var page = pages[menu];
            var resetR = RectangleF.Empty;
            // The Game page shows a hero banner instead of the title header, so it has no Reset
            // button and resetR stays empty.
            if (menu == GamePage)
            {
                var hero = new RectangleF(ContentX, HeaderY, ContentW, GameHeroH);
                using (var clip = RoundedRect(hero.X, hero.Y, hero.Width, hero.Height, 10f))
                {
                    var state = g.Save();
                    g.SetClip(clip);
                    // Crops a 720x270 region of the background into the 696x196 banner inside the
                    // rounded clip.
                    g.DrawImage(background, hero, new RectangleF(ContentX + 4, 28, 720, 270), GraphicsUnit.Pixel);
                    using (var grad = new LinearGradientBrush(hero, Rgb(14, 11, 10, 18), Rgb(14, 11, 10, 232), 90f)
                    { InterpolationColors = new ColorBlend { Colors = new[] { Rgb(14, 11, 10, 20), Rgb(14, 11, 10, 90), Rgb(14, 11, 10, 238) }, Positions = new[] { 0f, 0.55f, 1f } } })
                        g.FillRectangle(grad, hero);
                    float logoRight = hero.Right - 22;
                    float superW = g.MeasureString("2", bigFont).Width;
                    using (var bright2 = Chrome(hero.Y + 14, 58))
                        Shadowed(g, "2", bigFont, bright2, new RectangleF(hero.X, hero.Y + 14, logoRight - hero.X, 58), far, 2);
                    using (var brightLogo = Chrome(hero.Y + 28, 36))
                        Shadowed(g, "DEAD OR ALIVE", logoFont, brightLogo, new RectangleF(hero.X, hero.Y + 28, logoRight - hero.X - superW + 4, 36), far, 2);
                    using (var brightUlt = Chrome(hero.Y + 66, 24))
                        Shadowed(g, "ULTIMATE", ultimateFont, brightUlt, new RectangleF(hero.X, hero.Y + 66, logoRight - hero.X - 4, 24), far, 2);
                    string heroTitle = built ? "Ready to Fight" : "Build Required";
                    string heroMeta = resolution.Names[resolution.Index] + "  ·  " + displayModeRow.Names[displayModeRow.Index]
                        + "  ·  " + renderer.Names[renderer.Index] + "  ·  " + surround.Names[surround.Index];
                    g.DrawString(heroTitle, titleFont, bText, new RectangleF(hero.X + 20, hero.Bottom - 56, hero.Width - 40, 26), near);
                    g.DrawString(built ? heroMeta : SourceName(), metaFont, bTextMuted, new RectangleF(hero.X + 20, hero.Bottom - 28, hero.Width - 40, 20), near);
                    g.Restore(state);
                    using (var pen = new Pen(Rgb(255, 255, 255, 28))) g.DrawPath(pen, clip);
                }
            }
            else
            {
            float titleW = page.HasDefaults ? ContentW - 140 : ContentW;
            g.DrawString(page.Name, titleFont, bText, new RectangleF(ContentX, 50, titleW, 26), near);
            g.DrawString(page.Info, metaFont, bTextMuted, new RectangleF(ContentX, 77, titleW, 18), near);
            if (page.HasDefaults)
            {
                // The Confirm text shows only while this page is armed and the four-second window
                // is still open.
                bool armed = resetArmedPage == menu && DateTime.UtcNow < resetArmedUntil;
                string resetText = armed ? "Confirm Reset?" : "Reset Defaults";
                float resetW = g.MeasureString(resetText, ctrlFont).Width + 24;
                resetR = new RectangleF(ContentRight - resetW, 56, resetW, 28);
                using (var bg = RoundedRect(resetR.X, resetR.Y, resetR.Width, resetR.Height, 6f))
                using (var fill = new SolidBrush(armed ? Rgb(229, 181, 123, 56) : hoverReset ? Rgb(255, 255, 255, 24) : Rgb(255, 255, 255, 12)))
                using (var pen = new Pen(armed ? gold : hoverReset ? Rgb(255, 255, 255, 50) : Rgb(255, 255, 255, 24)))
                { g.FillPath(fill, bg); g.DrawPath(pen, bg); }
                g.DrawString(resetText, ctrlFont, armed ? bGold : hoverReset ? bText : bTextMuted, resetR, center);
            }
            g.DrawLine(rule, ContentX, HeaderY + 40, ContentRight, HeaderY + 40);
            }
            // An empty rectangle makes the click and hover tests for Reset fail on pages without
            // one.
            if (updateHitBoxes) resetBtn = resetR;

            // Rows; clip to the row area so partial rows don't bleed into the header/footer
            var rows = Rows;
            // Clamping here keeps the selected row in view after any change to the rows, the page
            // or the task bar height, unless the wheel has scrolled since the selection moved.
            ClampScroll(false);
            float[] yTops; float contentTotalH; ComputeRowLayout(rows, out yTops, out contentTotalH);
            int listStart = ListStartY, listBottom = ListBottom, currentRowH = CurrentRowH;
            bool showScrollbar = maxScrollPx > 1f;
            // When a scrollbar is needed, rows stop at 918 so they do not run under the bar at
            // 927.
            float rightEdge = showScrollbar ? 918 : ContentRight;
            var allRects = new RectangleF[rows.Length];
            var allSegments = new RectangleF[rows.Length][];
            var listState = g.Save();
            // A clip a little wider than the content lets row borders show while cutting off rows
            // that reach into the header or the task bar.
            g.SetClip(new RectangleF(ContentX - 2, listStart, ContentW + 4, Math.Max(1, listBottom - listStart)));

            for (int i = 0; i < rows.Length; i++)
            {
                var rowDef = rows[i];
                // Row position on screen is the list start plus the row's layout offset minus the
                // scroll offset.
                float yDraw = listStart + yTops[i] - scrollPx;
                if (rowDef.Section != null)
                {
                    float lblY = yDraw - SectionH;
                    // A section heading sits SectionH above its row and is drawn only if some of
                    // it falls inside the list area.
                    if (lblY + SectionH >= listStart && lblY <= listBottom)
                    {
                        float sectionW = g.MeasureString(rowDef.Section, sectionFont).Width;
                        g.DrawString(rowDef.Section, sectionFont, bTextFaint, new RectangleF(ContentX + 2, lblY, sectionW + 6, SectionH), near);
                        g.DrawLine(rule, ContentX + sectionW + 14, lblY + SectionH / 2 + 1, rightEdge, lblY + SectionH / 2 + 1);
                    }
                }
                // Rows completely outside the list keep an empty rectangle, which HitRow skips,
                // and get no segment rectangles.
                if (yDraw + currentRowH < listStart || yDraw > listBottom) continue;
                var r = new RectangleF(ContentX, yDraw, rightEdge - ContentX, currentRowH);
                allRects[i] = r;
                // The selection highlight shows only while focus is in the page; hover shows
                // either way.
                bool selected = inPage && i == row, hover = i == hoverRow;
                if (selected || hover)
                    using (var bg = RoundedRect(r.X, r.Y, r.Width, r.Height, 6f))
                    using (var fill = new SolidBrush(selected ? Rgb(229, 181, 123, 24) : Rgb(255, 255, 255, 11)))
                    {
                        g.FillPath(fill, bg);
                        if (selected) using (var border = new Pen(Rgb(229, 181, 123, 72))) g.DrawPath(border, bg);
                    }

                // The Advanced row has no control. Collapsed, it summarizes the hidden Renderer
                // and VRR values; expanded, it says the options can be hidden.
                if (rowDef.Action == "toggle-advanced")
                {
                    string arrow = videoAdvancedOpen ? "▾  " : "▸  ";
                    g.DrawString(arrow + rowDef.Label, selected ? rowBoldFont : rowFont, selected ? bGold : bTextMuted, new RectangleF(r.X + 12, r.Y, 180, r.Height), near);
                    string advancedText = videoAdvancedOpen ? "Hide advanced options" : renderer.Names[renderer.Index] + "  ·  VRR " + vrr.Names[vrr.Index];
                    g.DrawString(advancedText, metaFont, bTextFaint, new RectangleF(r.X + 190, r.Y, r.Width - 204, r.Height), far);
                    continue;
                }

                g.DrawString(rowDef.Label, selected ? rowBoldFont : rowFont, selected ? bText : bTextMuted, new RectangleF(r.X + 12, r.Y, 210, r.Height), near);

                if (rowDef.Action != null)
                {
                    // Inline action chip with the row's state beside it
                    string verb = Verb(rowDef.Action);
                    // Chips are at least 88 wide and otherwise size to their verb. The single chip
                    // rectangle becomes the row's only segment, so HitSegment returns 0 over it.
                    float chipW = Math.Max(88, g.MeasureString(verb, ctrlFont).Width + 26);
                    var chip = new RectangleF(r.Right - chipW - 8, r.Y + (r.Height - 26) / 2, chipW, 26);
                    allSegments[i] = new[] { chip };
                    // A Build row whose game build is running is drawn red as a Cancel button.
                    bool isBuild = rowDef.Action == "build" && build != null && task == "build";
                    Color chipFill = isBuild ? (hover ? redLight : red) : (hover ? Rgb(229, 181, 123, 44) : (selected ? Rgb(255, 255, 255, 26) : Rgb(255, 255, 255, 16)));
                    Color chipBorder = isBuild ? red : (hover ? Rgb(229, 181, 123, 150) : Rgb(255, 255, 255, 34));
                    using (var bg = RoundedRect(chip.X, chip.Y, chip.Width, chip.Height, 6f))
                    using (var fill = new SolidBrush(chipFill))
                    using (var border = new Pen(chipBorder))
                    { g.FillPath(fill, bg); g.DrawPath(border, bg); }
                    g.DrawString(verb, ctrlFont, isBuild ? Brushes.White : bText, chip, center);
                    string detail = RowDetail(rowDef);
                    // The detail text is right-aligned against the chip, with at least 20 pixels
                    // of width.
                    if (detail != null) g.DrawString(detail, metaFont, bTextFaint, new RectangleF(r.X + 190, r.Y, Math.Max(20, chip.X - (r.X + 204)), r.Height), far);
                    continue;
                }

                // Toggle rows have two names and treat Index 1 as on; their one segment is the
                // pill.
                if (rowDef.IsToggle)
                {
                    // Toggle pill
                    bool on = rowDef.Index == 1;
                    float tW = 42, tH = 22;
                    var tog = new RectangleF(r.Right - tW - 10, r.Y + (r.Height - tH) / 2, tW, tH);
                    allSegments[i] = new[] { tog };
                    string lab = on ? "On" : "Off";
                    g.DrawString(lab, metaFont, on ? bGold : bTextFaint, new RectangleF(tog.X - 46, r.Y, 38, r.Height), far);
                    using (var pill = Pill(tog.X, tog.Y, tog.Width, tog.Height))
                    using (var fill = new SolidBrush(on ? gold : Rgb(255, 255, 255, 20)))
                    using (var border = new Pen(on ? gold : Rgb(255, 255, 255, 42)))
                    { g.FillPath(fill, pill); g.DrawPath(border, pill); }
                    float knobR = 16;
                    float knobX = on ? tog.Right - knobR - 3 : tog.X + 3;
                    using (var knob = new SolidBrush(on ? ink : text)) g.FillEllipse(knob, knobX, tog.Y + 3, knobR, knobR);
                    continue;
                }

                // Each segment is at least 46 wide or fits its label plus 20, and the group is
                // right-aligned 8 pixels from the row edge.
                int n = rowDef.Names.Length;
                float[] sw = new float[n]; float total = 0;
                for (int k = 0; k < n; k++) { sw[k] = Math.Max(46, g.MeasureString(rowDef.Names[k], ctrlFont).Width + 20); total += sw[k]; }
                float segH = 26;
                float groupX = r.Right - total - 8, groupY = r.Y + (r.Height - segH) / 2;
                var rects = new RectangleF[n];
                using (var groupBg = RoundedRect(groupX, groupY, total, segH, 6f))
                using (var groupFill = new SolidBrush(Rgb(255, 255, 255, 11)))
                using (var groupBorder = new Pen(Rgb(255, 255, 255, 24)))
                {
                    g.FillPath(groupFill, groupBg);
                    float x = groupX;
                    for (int k = 0; k < n; k++)
                    {
                        var seg = new RectangleF(x, groupY, sw[k], segH);
                        rects[k] = seg;
                        // A segment counts as hovered only on the hovered row; the selected
                        // segment turns lighter when its row is selected or the mouse is over it.
                        bool segSel = k == rowDef.Index, segHover = hover && hoverSeg == k;
                        if (segSel)
                            using (var inner = RoundedRect(seg.X + 1.5f, seg.Y + 1.5f, seg.Width - 3, seg.Height - 3, 4.5f))
                            using (var innerFill = new SolidBrush(selected || segHover ? goldLight : gold))
                                g.FillPath(innerFill, inner);
                        else if (segHover)
                            using (var inner = RoundedRect(seg.X + 1.5f, seg.Y + 1.5f, seg.Width - 3, seg.Height - 3, 4.5f))
                            using (var innerFill = new SolidBrush(Rgb(255, 255, 255, 22)))
                                g.FillPath(innerFill, inner);
                        g.DrawString(rowDef.Names[k], ctrlFont, segSel ? bInk : (segHover ? bText : bTextMuted), seg, center);
                        x += sw[k];
                    }
                    g.DrawPath(groupBorder, groupBg);
                }
                allSegments[i] = rects;
            }

            g.Restore(listState);
            if (updateHitBoxes) { rowRects = allRects; segRects = allSegments; }

            // Scrollbar
            if (showScrollbar)
            {
                // The thumb is sized to the visible part of the list, never under 28 and never
                // over the track. Example: track 380 and content 600 give a thumb of 380 x 380 /
                // 600 = 241, which travels 139 pixels as scrollPx goes from 0 to maxScrollPx.
                float barX = ContentRight - 5, listH = Math.Max(40, listBottom - listStart); float thumbH = Math.Max(28, listH * listH / Math.Max(listH, contentTotalH)); float thumbY = listStart + (listH - thumbH) * (scrollPx / maxScrollPx);
                using (var th = new SolidBrush(Rgb(255, 255, 255, 20))) using (var bg = Pill(barX, listStart, 4, listH)) using (var thb = new SolidBrush(Rgb(229, 181, 123, 150))) using (var th2 = Pill(barX, thumbY, 4, thumbH)) { g.FillPath(th, bg); g.FillPath(thb, th2); }
            }

            // Action/task bar above the footer
            var barR = RectangleF.Empty;
            if (HasTaskBar)
            {
                var bar = new RectangleF(ContentX, TaskBarY, ContentW, TaskBarH);
                using (var bg = RoundedRect(bar.X, bar.Y, bar.Width, bar.Height, 6f)) using (var fill = new SolidBrush(Rgb(229, 181, 123, 28))) using (var border = new Pen(Rgb(229, 181, 123, 85)))
                { g.FillPath(fill, bg); g.DrawPath(border, bg); }
                float barRight = bar.Right - 10;
                // The Cancel button shows only while a build or import process exists; detection
                // and installs cannot be cancelled here.
                if (build != null)
                {
                    float buttonW = Math.Max(68, g.MeasureString("Cancel", ctrlFont).Width + 22);
                    barR = new RectangleF(bar.Right - buttonW - 4, bar.Y + 3, buttonW, bar.Height - 6);
                    using (var bg = RoundedRect(barR.X, barR.Y, barR.Width, barR.Height, 5f)) using (var fill = new SolidBrush(hoverCancel ? redLight : red)) g.FillPath(fill, bg);
                    g.DrawString("Cancel", ctrlFont, Brushes.White, barR, center);
                    barRight = barR.X - 8;
                }
                // The ticking text from BuildTick or Update is preferred; without it the text
                // names detection or a generic working state.
                var progressText = taskProgress ?? (detecting ? "Checking the disc..." : "Working...");
                g.DrawString(progressText, ctrlFont, bGold, new RectangleF(bar.X + 12, bar.Y, Math.Max(40, barRight - (bar.X + 12)), bar.Height), near);
            }
            if (updateHitBoxes) cancelBtn = barR;

            // Footer / status bar
            using (var bg = new SolidBrush(Rgb(14, 12, 11, 238))) g.FillRectangle(bg, ContentX - 27, FooterY, W - ContentX + 27, FooterH);
            g.DrawLine(rule, ContentX - 27, FooterY, W, FooterY);

            // The footer describes the hovered row if there is one, otherwise the selected row.
            // The page description shows when focus is on the rail, and any notice overrides both
            // in gold.
            int footerRow = hoverRow >= 0 && hoverRow < rows.Length ? hoverRow : row;
            string footerText = notice != null ? notice : (inPage && footerRow >= 0 && footerRow < rows.Length ? rows[footerRow].Info : page.Info);
            var hints = gamepadMode
                ? (playstationPad ? "L1/R1 Tab  ·  D-Pad Adjust  ·  Start Play" : "LB/RB Tab  ·  D-Pad Adjust  ·  Start Play")
                : "Q/E Tab  ·  Arrows Adjust  ·  F5 Play";

            // The key hints sit on the right, and the description wraps in the space left over,
            // never narrower than 120.
            float hintW = g.MeasureString(hints, smallFont).Width + 8;
            g.DrawString(hints, smallFont, bTextFaint, new RectangleF(ContentRight - hintW, FooterY, hintW, FooterH), far);
            g.DrawString(footerText, metaFont, notice != null ? bGold : bTextMuted, new RectangleF(ContentX, FooterY + 4, Math.Max(120, ContentRight - hintW - ContentX - 18), FooterH - 8), wrap);
        }
    }

    /// <summary>
    /// Acts as a toggle: while a build or import runs it asks to cancel it. Otherwise, after the
    /// busy, ISO and Python checks, it saves the non-play settings and starts the build script on
    /// the ISO, collecting its output lines for BuildTick.
    /// </summary>
    void StartBuild()
    {
        if (build != null)
        {
            CancelBuild(true);
            return;
        }
        if (installing || detecting) { notice = "Wait for the current task to finish"; return; }
        if (!Game.IsIso(gameSource)) { notice = "Choose your Disc 2 ISO first"; return; }
        if (Game.Python == null)
        {
            MessageBox.Show(this, Game.PythonMessage, Game.Title);
            return;
        }
        TrySaveSettings(false);
        // Clearing the previous output under the lock stops BuildTick from showing a line from an
        // earlier task.
        lock (buildLines) buildLines.Clear();
        buildStart = DateTime.Now;
        build = Game.StartPython("tools\\build_game.py", Game.QuoteArg(gameSource),
            line => { lock (buildLines) buildLines.Add(line); });
        task = "build";
        taskProgress = "Building 00:00  ·  Starting...";
        notice = null;
        timer.Start();
    }

    /// <summary>
    /// Kills the running build or import after an optional prompt. The running state is checked
    /// again after the prompt because timer ticks continue while the message box is open, so
    /// BuildTick may finish the task meanwhile. The timer stops first so FinishBuild cannot run on
    /// the killed process.
    /// </summary>
    void CancelBuild(bool ask)
    {
        if (build == null || build.HasExited) return;
        if (ask && MessageBox.Show(this, task == "build" ? "Stop the build?" : "Stop the import?", Game.Title, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        if (build == null || build.HasExited) return;
        timer.Stop();
        voicesNext = null;
        // taskkill with /T and /F ends the whole process tree; it is given up to 10 seconds, and
        // any failure is ignored before the shorter wait on the process itself.
        try { using (var kill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + build.Id) { UseShellExecute = false, CreateNoWindow = true })) kill.WaitForExit(10000); } catch (Exception) { }
        try { build.WaitForExit(5000); } catch (Exception) { }
        build.Dispose(); build = null;
        taskProgress = null;
        // Clearing voicesNext above stops a chained voice import, and the notice reports the kind
        // of task before task goes back to "build".
        notice = task == "build" ? "Build cancelled" : "Import cancelled"; task = "build";
        this.Invalidate();
    }

    /// <summary>
    /// Called first with a null game, it starts detection and calls itself again with the result on
    /// the UI thread. Only the three soundtrack discs are imported; anything else, including
    /// "unknown", only sets a notice.
    /// </summary>
    void ImportDisc(string iso, string game = null)
    {
        // Detect which game the disc holds first, asynchronously, so the UI stays responsive.
        if (game == null)
        {
            DetectDiscAsync(iso, result => ImportDisc(iso, result));
            return;
        }
        if (game != "doa3" && game != "doa4" && game != "doaxbv")
        {
            notice = "Choose a Dead or Alive 3, 4 or Xtreme Beach Volleyball disc to import.";
            return;
        }
        // A "doa4" disc also queues a voice import from the same file once the soundtrack import
        // succeeds.
        StartImport(iso, false, game == "doa4");
    }

    /// <summary>
    /// Starts either the soundtrack import or the voice import, using the same process, output list
    /// and timer as a build, and moves the view to the row that started it.
    /// </summary>
    void StartImport(string iso, bool voices = false, bool thenVoices = false)
    {
        if (build != null) { notice = "Wait for the " + (task != "build" ? "import" : "build") + " to finish"; return; }
        if (installing || detecting) { notice = "Wait for the current task to finish"; return; }
        if (Game.Python == null) { MessageBox.Show(this, Game.PythonMessage, Game.Title); return; }
        // A voice import leaves voicesNext alone; FinishBuild clears it before chaining, so a
        // chain runs at most once.
        if (!voices) voicesNext = thenVoices ? iso : null;
        lock (buildLines) buildLines.Clear();
        buildStart = DateTime.Now;
        build = Game.StartPython(voices ? "tools\\import_doa4_voices.py" : "tools\\import_soundtrack.py", Game.QuoteArg(iso),
            line => { lock (buildLines) buildLines.Add(line); });
        task = voices ? "voices" : "import";
        // Voice imports show the Audio page on Import DOA4 Voices (row 2); soundtrack imports show
        // the Jukebox page on Import Disc (row 0).
        menu = voices ? AudioPage : JukeboxPage; inPage = true; row = voices ? 2 : 0; ClampScroll();
        taskProgress = voices ? "Importing DOA4 hit voices..." : "Importing soundtrack...";
        notice = null; timer.Start();
    }

    /// <summary>
    /// Runs on a thread-pool thread and blocks until the detect script ends. It returns the
    /// script's last output line, or "unknown" when Python is missing, the script runs past 60
    /// seconds, exits with a non-zero code or prints nothing.
    /// </summary>
    string DetectDisc(string iso)
    {
        if (Game.Python == null) return "unknown";
        var lines = new List<string>();
        using (var detect = Game.StartPython("tools\\import_soundtrack.py", "--detect " + Game.QuoteArg(iso),
            line => { lock (lines) lines.Add(line); }))
        {
            // Published so OnFormClosing can kill a detection that is still running; the finally
            // block clears it before the process is disposed.
            detectProcess = detect;
            try
            {
                if (!detect.WaitForExit(60000))
                {
                    try { detect.Kill(); detect.WaitForExit(5000); } catch (Exception) { }
                    return "unknown";
                }
                detect.WaitForExit();
                if (detect.ExitCode != 0) return "unknown";
            }
            finally { detectProcess = null; }
        }
        // The parameterless WaitForExit above lets the asynchronous output finish before the last line is read.
        lock (lines) return lines.LastOrDefault() ?? "unknown";
    }

    /// <summary>
    /// Starts detection in the background and marks it busy so other tasks wait. The callback runs
    /// on the UI thread only if no build or install began in the meantime; otherwise the result is
    /// dropped. Without Python the callback receives "unknown".
    /// </summary>
    void DetectDiscAsync(string path, Action<string> complete)
    {
        if (detecting || build != null || installing) { notice = "Wait for the current task to finish"; Invalidate(); return; }
        detecting = true; taskProgress = "Checking disc: " + Path.GetFileName(path) + "..."; Invalidate();
        ThreadPool.QueueUserWorkItem(delegate
        {
            string game = "unknown";
            try { game = DetectDisc(path); } catch (Exception) { }
            // Nothing is posted to a form that is gone; if the handle dies between this check and
            // BeginInvoke, the exception is caught.
            if (IsDisposed || Disposing) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    detecting = false; if (build == null && !installing) taskProgress = null;
                    if (build == null && !installing) complete(game);
                    Invalidate();
                }));
            }
            catch (InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Ticks every 500 ms during a build or import. The bar text becomes the elapsed minutes and
    /// seconds plus the latest output line, for example "Building 02:15  ·  &lt;line&gt;". When the
    /// process has exited it stops the timer and finishes the task.
    /// </summary>
    void BuildTick()
    {
        string latest; lock (buildLines) latest = buildLines.LastOrDefault();
        taskProgress = (task != "build" ? "Importing " : "Building ") + (DateTime.Now - buildStart).ToString("mm\\:ss") + (latest == null ? "" : "  ·  " + latest.Trim());
        if (build.HasExited) { timer.Stop(); FinishBuild(); }
        this.Invalidate();
    }

    /// <summary>
    /// Collects the exit code and output, disposes the process, and then takes either the import
    /// branch or the build branch. Each branch writes its own log under the private folder,
    /// ignoring I/O errors, and shows the last eight output lines in a message box on failure.
    /// </summary>
    void FinishBuild()
    {
        // The wait without a timeout comes before ExitCode and the collected lines are read, the
        // same order DetectDisc relies on.
        build.WaitForExit();
        var code = build.ExitCode; build.Dispose(); build = null;
        taskProgress = null;
        string[] report; lock (buildLines) report = buildLines.ToArray();
        if (task != "build")
        {
            bool voices = task == "voices";
            task = "build";
            var log = Game.Private(voices ? "voice-import.log" : "import.log");
            try { File.WriteAllLines(log, report); } catch (IOException) { }
            pages[JukeboxPage].Info = JukeboxStatus();
            // A successful soundtrack import with a queued disc starts the voice import and
            // returns, so that import's result decides the final notice.
            if (code == 0 && !voices && voicesNext != null) { var voicesIso = voicesNext; voicesNext = null; StartImport(voicesIso, true, false); return; }
            voicesNext = null;
            // Turn hit voices back on at their default level after a successful voice import.
            if (code == 0 && voices && voiceSetting.Index == 0)
            {
                voiceSetting.Index = voiceSetting.Default;
                TrySaveSettings(false);
            }
            if (code == 0) notice = voices ? "Voices imported. Choose Edit Voices to customize your clips" : "Imported. Open JUKEBOX in the game's main menu";
            else
            {
                notice = voices ? "Voice import failed; see private\\voice-import.log" : "Import failed; see private\\import.log";
                MessageBox.Show(this, "The import failed:\n\n" + string.Join("\n", report.Skip(Math.Max(0, report.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(log), Game.Title);
            }
            return;
        }
        try { File.WriteAllLines(buildLog, report); } catch (IOException) { }
        // built comes from the runner file rather than the exit code, so a failed rebuild keeps an
        // existing game playable.
        built = File.Exists(Game.Runner); pages[GamePage].Info = BuildStatus();
        if (code == 0)
        {
            notice = "Build complete. Choose Start Game (or press F5) to play";
            // On success the selection moves back to Start Game if the Game page is showing.
            if (menu == GamePage) { inPage = true; row = 0; ClampScroll(); }
        }
        else
        {
            notice = "Build failed; see private\\build.log";
            MessageBox.Show(this, "The build failed:\n\n" + string.Join("\n", report.Skip(Math.Max(0, report.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(buildLog), Game.Title);
        }
    }

    /// <summary>
    /// Refuses to close during an install, and asks before killing a running build or import. Any
    /// running detection is killed, then settings are saved; the play variant is used only when
    /// PlayGame set Tag to "play".
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (installing) { notice = "Wait for the update to finish"; e.Cancel = true; this.Invalidate(); return; }
        if (build != null && !build.HasExited)
        {
            if (MessageBox.Show(this, task == "build" ? "Stop the build?" : "Stop the import?", Game.Title, MessageBoxButtons.YesNo) != DialogResult.Yes) { e.Cancel = true; return; }
            // The user already confirmed above, so the cancel runs without a second prompt.
            CancelBuild(false);
        }
        var detector = detectProcess;
        if (detector != null) { try { if (!detector.HasExited) detector.Kill(); } catch (Exception) { } }
        TrySaveSettings(Tag as string == "play");
    }

    static int Clamp(int value, int max) { return Math.Min(Math.Max(value, 0), max); }
    /// <summary>
    /// Wraps into 0..count-1 for negative values too: Wrap(-1, 6) gives 5. A count of 0 gives 0.
    /// </summary>
    static int Wrap(int value, int count) { return count > 0 ? (value % count + count) % count : 0; }

    /// <summary>
    /// Returns the current page's rows, leaving out Advanced rows on a collapsed Video page. Those
    /// rows are last in the page, so the indices of the other rows stay the same when the section
    /// opens or closes.
    /// </summary>
    Row[] Rows
    {
        get
        {
            var rows = pages[menu].Rows;
            if (menu == VideoPage && !videoAdvancedOpen)
                return rows.Where(r => !r.Advanced).ToArray();
            return rows;
        }
    }

    /// <summary>
    /// Runs before each key press and click. It drops the notice, but keeps the reset armed while
    /// its window is open so the confirming click still works.
    /// </summary>
    void ClearTransientState()
    {
        notice = null;
        if (DateTime.UtcNow >= resetArmedUntil) resetArmedPage = -1;
    }

    /// <summary>
    /// Moves to another tab with wrap-around, starting at its first row and disarming any reset;
    /// inPage is not changed.
    /// </summary>
    void SwitchPage(int delta)
    {
        int next = Wrap(menu + delta, pages.Length);
        if (next == menu) return;
        menu = next;
        row = 0;
        scroll = 0;
        scrollPx = 0;
        hoverRow = hoverSeg = -1;
        resetArmedPage = -1;
    }

    /// <summary>
    /// First call arms the reset for four seconds; a second call on the same page inside that
    /// window sets every row with Names back to its Default. Action rows, the hidden advanced rows
    /// and other pages are reset along with nothing else: action rows are untouched, hidden rows
    /// are included.
    /// </summary>
    void ResetCurrentPageDefaults()
    {
        var page = pages[menu];
        if (!page.HasDefaults) return;
        if (resetArmedPage == menu && DateTime.UtcNow < resetArmedUntil)
        {
            foreach (var item in page.Rows)
                if (item.Names != null) item.Index = item.Default;
            resetArmedPage = -1;
            notice = "Defaults restored on " + page.Name;
            return;
        }
        resetArmedPage = menu;
        resetArmedUntil = DateTime.UtcNow.AddSeconds(4);
        notice = "Click Confirm Reset? again to restore defaults on " + page.Name;
    }

    /// <summary>
    /// Steps the selected value by delta with wrap-around, for example Right on 8x goes to Off. It
    /// returns false when there is nothing to change, and Press then moves focus to the rail. For
    /// the Advanced row, Right opens and Left closes; Left on a closed section returns false.
    /// </summary>
    bool ChangeValue(int delta)
    {
        if (!inPage) return false;
        var currentRows = Rows;
        if (row < 0 || row >= currentRows.Length) return false;
        var selected = currentRows[row];
        if (selected.Action == "toggle-advanced")
        {
            if (delta > 0 && !videoAdvancedOpen) { ToggleVideoAdvanced(); return true; }
            if (delta < 0 && videoAdvancedOpen) { ToggleVideoAdvanced(); return true; }
            return delta > 0;
        }
        if (selected.Names == null || selected.Names.Length == 0) return false;
        selected.Index = Wrap(selected.Index + delta, selected.Names.Length);
        return true;
    }

    /// <summary>
    /// Opening also scrolls to the bottom so the revealed rows come into view; closing just clamps,
    /// since the list got shorter.
    /// </summary>
    void ToggleVideoAdvanced()
    {
        videoAdvancedOpen = !videoAdvancedOpen;
        if (videoAdvancedOpen)
        {
            ClampScroll();
            scrollPx = maxScrollPx;
            scroll = (int)Math.Round(scrollPx);
        }
        else ClampScroll();
    }

    /// <summary>
    /// Refuses while any task runs. Without a build it shows the Game page on Build Game (row 2) if
    /// an ISO is chosen, or on the ISO row (1) if not. Otherwise it marks the close as a play close
    /// and closes the form, which saves the play settings in OnFormClosing.
    /// </summary>
    void PlayGame()
    {
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (build != null || detecting) { notice = "Wait for the current task to finish"; return; }
        if (!built)
        {
            menu = GamePage;
            inPage = true;
            row = Game.IsIso(gameSource) ? 2 : 1;
            scroll = 0;
            scrollPx = 0;
            notice = "Build the game first";
            return;
        }
        Tag = "play";
        Close();
    }

    // Primary rail button: Play when built, Build Game when an ISO is chosen, otherwise Choose ISO.
    void PressPrimaryCta()
    {
        if (installing || build != null || detecting) { notice = "Wait for the current task to finish"; return; }
        if (built) { PlayGame(); return; }
        if (Game.IsIso(gameSource)) { menu = GamePage; inPage = true; row = 2; scroll = 0; scrollPx = 0; StartBuild(); return; }
        menu = GamePage;
        inPage = true;
        row = 1;
        scroll = 0;
        scrollPx = 0;
        Accept();
    }

    /// <summary>
    /// Carries out the selected row. From the rail it only moves focus into the page. Rows with
    /// Names step forward one value. Action rows open pickers, editors or tasks, and most of them
    /// refuse while a build, install or detection runs.
    /// </summary>
    void Accept()
    {
        if (!inPage) { inPage = true; row = 0; ClampScroll(); return; }
        var rows = Rows;
        if (row < 0 || row >= rows.Length) return;
        var selected = rows[row];
        if (selected.Names != null) { ChangeValue(1); return; }
        if (selected.Action == "toggle-advanced") { ToggleVideoAdvanced(); return; }
        if (selected.Action == "default") { ResetCurrentPageDefaults(); return; }
        if (selected.Action == "play") { PlayGame(); return; }
        if (selected.Action == "game")
        {
            if (build != null || installing || detecting)
            {
                notice = "Wait for the current task to finish";
                return;
            }
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Dead or Alive Ultimate Disc 2 ISO";
                dialog.Filter = "Xbox ISO|*.iso;*.xiso|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    UseDisc(dialog.FileName, false);
            }
            return;
        }
        if (selected.Action == "build")
        {
            StartBuild();
            return;
        }
        // A picked disc goes through detection first, so a non-soundtrack disc only produces a
        // notice.
        if (selected.Action == "import")
        {
            if (build != null || installing || detecting)
            {
                notice = "Wait for the current task to finish";
                return;
            }
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Dead or Alive 3, Dead or Alive 4 or Xtreme Beach Volleyball ISO";
                dialog.Filter = "Xbox or Xbox 360 ISO|*.iso;*.xiso|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ImportDisc(dialog.FileName, null);
            }
            return;
        }
        // The voice import skips detection and starts on whatever file was picked.
        if (selected.Action == "voices")
        {
            if (build != null || installing || detecting)
            {
                notice = "Wait for the current task to finish";
                return;
            }
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Import voices from your Dead or Alive 4 ISO";
                dialog.Filter = "Xbox 360 ISO|*.iso;*.xiso|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    StartImport(dialog.FileName, true);
            }
            return;
        }
        if (selected.Action == "voice-editor")
        {
            if (build != null || installing || detecting) { notice = "Wait for the current task to finish"; return; }
            var editor = Path.Combine(Game.Root, "VoiceEditor.exe");
            if (!File.Exists(editor)) { notice = "Build the game to get the Voice Editor"; return; }
            try { Process.Start(new ProcessStartInfo(editor) { WorkingDirectory = Game.Root }); }
            catch (Exception error) { notice = "Could not open Voice Editor: " + error.Message; }
            return;
        }
        if (selected.Action == "update")
        {
            Update(false);
            return;
        }
        // The jukebox folder is created first so the explorer fallback has somewhere to open; if
        // starting either program fails, the notice names the folder.
        if (selected.Action == "names")
        {
            string folder = Game.Jukebox(), editor = Path.Combine(Game.Root, "JukeboxEditor.exe");
            Directory.CreateDirectory(folder);
            try
            {
                if (File.Exists(editor))
                {
                    Process.Start(new ProcessStartInfo(editor) { WorkingDirectory = Game.Root });
                }
                else
                {
                    Process.Start("explorer.exe", Game.QuoteArg(folder));
                    notice = "Build the game to get the Jukebox Editor; names.txt in each folder names its tracks";
                }
            }
            catch (Exception)
            {
                notice = "Open " + folder + " to rename tracks";
            }
        }
        else if (selected.Action == "key-bindings")
        {
            using (var dialog = new KeyBindingsDialog())
                dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// The first Back moves focus from the rows to the rail; Escape on the rail closes the window,
    /// while Backspace never does.
    /// </summary>
    void Back(bool canClose)
    {
        if (inPage) inPage = false;
        else if (canClose) Close();
    }

    /// <summary>
    /// Common entry for keyboard and gamepad input; the source sets gamepadMode, which changes the
    /// footer hints and the Play hint. Alt+Enter and Ctrl+Enter are checked before the plain Return
    /// case. Letter keys act only without Ctrl or Alt, so accelerator combinations are ignored.
    /// </summary>
    void Press(Keys key, Keys modifiers, bool fromGamepad)
    {
        if (gamepadMode != fromGamepad) gamepadMode = fromGamepad;
        ClearTransientState();
        bool noAccelerator = (modifiers & (Keys.Control | Keys.Alt)) == 0;
        if (key == Keys.Return && (modifiers & Keys.Alt) != 0) { ToggleFullscreen(); this.Invalidate(); return; }
        if (key == Keys.Return && (modifiers & Keys.Control) != 0) { PlayGame(); this.Invalidate(); return; }
        if (key == Keys.Tab && noAccelerator) { SwitchPage((modifiers & Keys.Shift) != 0 ? -1 : 1); this.Invalidate(); return; }
        if (key == Keys.F11) { ToggleFullscreen(); this.Invalidate(); return; }
        if (key == Keys.F5) { PlayGame(); this.Invalidate(); return; }
        switch (key)
        {
            case Keys.Left:
            case Keys.A:
                if (key == Keys.A && !noAccelerator) break;
                // Left first tries to lower the value; when nothing changes, focus moves to the
                // rail.
                if (!(inPage && ChangeValue(-1))) inPage = false;
                break;
            case Keys.Right:
            case Keys.D:
                if (key == Keys.D && !noAccelerator) break;
                // On the rail, Right enters the page through Accept.
                if (!inPage) Accept(); else ChangeValue(1);
                break;
            case Keys.Up:
            case Keys.W:
                if (key == Keys.W && !noAccelerator) break;
                // On the rail, Up and Down switch tabs instead of rows; in the page the row wraps
                // and the view scrolls to it.
                if (!inPage) SwitchPage(-1);
                else { row = Wrap(row - 1, Rows.Length); ClampScroll(); }
                break;
            case Keys.Down:
            case Keys.S:
                if (key == Keys.S && !noAccelerator) break;
                if (!inPage) SwitchPage(1);
                else { row = Wrap(row + 1, Rows.Length); ClampScroll(); }
                break;
            case Keys.Q:
            case Keys.PageUp:
                if (key == Keys.Q && !noAccelerator) break;
                SwitchPage(-1);
                break;
            case Keys.E:
            case Keys.PageDown:
                if (key == Keys.E && !noAccelerator) break;
                SwitchPage(1);
                break;
            case Keys.Return:
            case Keys.Space:
                Accept();
                break;
            // Keys.Play reaches here from the gamepad's Start button; OnKeyDown filters it out of
            // real key presses.
            case Keys.Play: PlayGame(); break;
            case Keys.Escape:
                Back(true);
                break;
            case Keys.Back:
                Back(false);
                break;
        }
        this.Invalidate();
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Navigation keys go to OnKeyDown instead of moving dialog focus.
        return false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A hardware Play key is ignored, so only the gamepad path can send Play.
        if (e.KeyCode != Keys.Play) Press(e.KeyCode, e.Modifiers, false);
    }

    /// <summary>
    /// Stores the disc as the game source and selects Build Game on the Game page; autoStart, from
    /// the command line or a drop, starts the build at once. Refuses while any task runs.
    /// </summary>
    void UseDisc(string path, bool autoStart)
    {
        if (build != null || installing || detecting) { notice = "Wait for the current task to finish"; return; }
        gameSource = path;
        chooseGame.Info = SourceName();
        menu = GamePage; inPage = true; row = 2; scroll = 0; scrollPx = 0;
        if (autoStart) StartBuild();
        else notice = "Disc selected: " + Path.GetFileName(path) + ". Choose Build to start";
    }

    /// <summary>
    /// Accepts only the first dropped file, and only when Game.IsIso approves it; otherwise null.
    /// </summary>
    static string Dropped(DragEventArgs e)
    {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        return files != null && files.Length > 0 && Game.IsIso(files[0]) ? files[0] : null;
    }

    /// <summary>
    /// Without a Copy effect the drop is refused, so dragging other files shows a no-drop cursor.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e)
    {
        if (Dropped(e) != null) e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// Detection decides what a dropped ISO is for: the three soundtrack discs are imported, and
    /// any other result, "unknown" included, is used as the game disc and starts a build.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs e)
    {
        string path = Dropped(e);
        if (path == null) return;
        DetectDiscAsync(path, delegate(string game)
        {
            if (game == "doa3" || game == "doa4" || game == "doaxbv") ImportDisc(path, game);
            else UseDisc(path, true);
        });
        Activate();
        this.Invalidate();
    }

    /// <summary>
    /// Tries the SDL pad first and falls back to the other reader when that fails, returning 0 when
    /// its library cannot be loaded. A change of pad family repaints only in gamepad mode, since
    /// only the hints depend on it.
    /// </summary>
    int ReadPadButtons()
    {
        int buttons; bool playstation;
        if (SdlPad.Poll(out buttons, out playstation))
        {
            if (playstation != playstationPad)
            {
                playstationPad = playstation;
                if (gamepadMode) this.Invalidate();
            }
            return buttons;
        }
        // XInput fallback.
        try { return Pad.Buttons(); }
        catch (DllNotFoundException) { return 0; }
    }

    // A accepts, B/Back go back, bumpers switch tabs, Start plays; a held D-pad repeats after 350 ms, then every 120 ms.
    void PadTick()
    {
        // The pad is read on every tick, even when inactive, so padHeld stays current and no stale
        // press fires when focus returns.
        int pressed = ReadPadButtons();
        // Drive the launcher only while it is the active window, so gamepad input stays with the game if focus moves away.
        if (ActiveForm != this) { padHeld = pressed; padDirX = padDirY = 0; return; }
        // Only buttons that are down now and were up on the last tick count. With padHeld 0x1000
        // and pressed 0x1001, edge is 0x0001 (Up), so holding A does not repeat it.
        int edge = pressed & ~padHeld;
        padHeld = pressed;
        if ((edge & PadA) != 0) Press(Keys.Return, Keys.None, true);
        if ((edge & PadStart) != 0) Press(Keys.Play, Keys.None, true);
        if ((edge & PadB) != 0 || (edge & PadBack) != 0) Press(Keys.Escape, Keys.None, true);
        if ((edge & PadLeftBumper) != 0) Press(Keys.PageUp, Keys.None, true);
        if ((edge & PadRightBumper) != 0) Press(Keys.PageDown, Keys.None, true);
        int dirX = ((pressed & PadRight) != 0 ? 1 : 0) - ((pressed & PadLeft) != 0 ? 1 : 0);
        int dirY = ((pressed & PadDown) != 0 ? 1 : 0) - ((pressed & PadUp) != 0 ? 1 : 0);
        // On a diagonal the horizontal part wins, so the D-pad never moves the selection and the
        // value at the same time.
        if (dirX != 0) dirY = 0;
        var now = DateTime.UtcNow;
        // A new direction fires once and arms the first repeat at 350 ms; holding it then fires
        // every 120 ms. Releasing counts as a change to 0, which fires nothing.
        if (dirX != padDirX || dirY != padDirY)
        {
            padDirX = dirX; padDirY = dirY;
            padRepeat = now.AddMilliseconds(350);
            if (dirX != 0) Press(dirX < 0 ? Keys.Left : Keys.Right, Keys.None, true);
            else if (dirY != 0) Press(dirY < 0 ? Keys.Up : Keys.Down, Keys.None, true);
        }
        else if ((dirX != 0 || dirY != 0) && now >= padRepeat)
        {
            padRepeat = now.AddMilliseconds(120);
            if (dirX != 0) Press(dirX < 0 ? Keys.Left : Keys.Right, Keys.None, true);
            else Press(dirY < 0 ? Keys.Up : Keys.Down, Keys.None, true);
        }
    }

    /// <summary>
    /// Inverse of the OnPaint transform: removes the centering offset, then divides by sceneScale.
    /// At 1440x810 and scale 1.5, client point (720, 405) maps to (480, 270).
    /// </summary>
    PointF LayoutPoint(Point p) { return new PointF((p.X - (ClientSize.Width - W * sceneScale) / 2f) / sceneScale, (p.Y - (ClientSize.Height - H * sceneScale) / 2f) / sceneScale); }

    /// <summary>
    /// Index of the caption button under the point in layout space, or -1.
    /// </summary>
    int HitCap(float x, float y)
    {
        if (caps == null) return -1;
        for (int i = 0; i < caps.Length; i++) if (caps[i].Contains(x, y)) return i;
        return -1;
    }

    void PressCap(int c)
    {
        // Minimizing is ignored while a zoom plays, so the animation can finish on a visible
        // window.
        if (c == 0 && animTimer.Enabled) return;
        if (c == 0) WindowState = FormWindowState.Minimized;
        else if (c == 1) ToggleFullscreen();
        else Close();
    }

    /// <summary>
    /// Entering fullscreen saves the bounds, moves the window to cover the whole monitor and zooms
    /// the scene up to fill it. Leaving zooms down first; AnimTick moves the window back only when
    /// the animation ends.
    /// </summary>
    void ToggleFullscreen()
    {
        if (animTimer.Enabled) return; // ignore re-entry while a zoom is playing
        if (!fullscreen)
        {
            // Cover the whole screen without copying the old client area.
            fullscreen = true; restoreBounds = Bounds;
            var work = Screen.FromControl(this).Bounds;
            StartZoom(sceneScale, Math.Min(work.Width / (float)W, work.Height / (float)H), true);
            MoveWindowNoCopy(work);
        }
        else
        {
            // Zoom back to the scale that fits the previous window bounds.
            float target = Math.Min(restoreBounds.Width / (float)W, restoreBounds.Height / (float)H);
            StartZoom(sceneScale, target, false);
        }
    }

    /// <summary>
    /// Paints the current scene once at layout size into animFrame, without touching the hit
    /// rectangles; OnPaint then only stretches that frame while the timer runs.
    /// </summary>
    void StartZoom(float from, float to, bool enter)
    {
        using (var g = Graphics.FromImage(animFrame))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            PaintScene(g, false);
        }
        animFrom = from; animTo = to; animMax = enter; animStart = DateTime.Now; animTimer.Start();
    }

    /// <summary>
    /// Advances the zoom every 16 ms over 200 ms. At the end it restores the window when leaving
    /// fullscreen and recomputes the scale from the real client size.
    /// </summary>
    void AnimTick()
    {
        float linear = (float)(DateTime.Now - animStart).TotalMilliseconds / AnimMs;
        if (linear >= 1f)
        {
            animTimer.Stop();
            if (!animMax) { fullscreen = false; MoveWindowNoCopy(restoreBounds); }
            UpdateSceneScale();
        }
        else
        {
            // Smoothstep ease between the start and target scale.
            sceneScale = animFrom + (animTo - animFrom) * (linear * linear * (3f - 2f * linear));
        }
        this.Invalidate();
    }

    int HitTab(float x, float y)
    {
        if (tabs == null) return -1;
        for (int i = 0; i < tabs.Length; i++) if (tabs[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// Points outside the list area miss even where a partly clipped row's rectangle reaches under
    /// the header or footer.
    /// </summary>
    int HitRow(float x, float y)
    {
        if (rowRects == null || y < ListStartY || y >= ListBottom) return -1;
        for (int i = 0; i < rowRects.Length; i++) if (!rowRects[i].IsEmpty && rowRects[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// -1 when the row has no segments. Action rows and toggles have one segment; choice rows have
    /// one per name.
    /// </summary>
    int HitSegment(int rowIndex, float x, float y)
    {
        if (segRects == null || rowIndex < 0 || rowIndex >= segRects.Length || segRects[rowIndex] == null) return -1;
        var positions = segRects[rowIndex];
        for (int i = 0; i < positions.Length; i++) if (positions[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// During a drag it moves the window by the mouse's offset from where the drag began; the drag
    /// ends if the button is released or fullscreen starts. Otherwise it updates hover state and
    /// the cursor, and repaints only when something changed.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (drag != null)
        {
            if (fullscreen || (e.Button & MouseButtons.Left) == 0) { drag = null; return; }
            Location = new Point(Left + e.X - drag.Value.X, Top + e.Y - drag.Value.Y);
            return;
        }
        var p = LayoutPoint(e.Location); int c = HitCap(p.X, p.Y); int ti = HitTab(p.X, p.Y); int ri = HitRow(p.X, p.Y); int si = HitSegment(ri, p.X, p.Y);
        bool overCancel = !cancelBtn.IsEmpty && cancelBtn.Contains(p);
        bool overPlay = !playBtn.IsEmpty && playBtn.Contains(p);
        bool overReset = !resetBtn.IsEmpty && resetBtn.Contains(p);
        bool overDiscord = discord.Contains(p);
        Cursor = overDiscord || overCancel || overPlay || overReset || c >= 0 || ti >= 0 || ri >= 0 ? Cursors.Hand : Cursors.Default;
        bool repaint = false;
        if (c != hoverCap) { hoverCap = c; repaint = true; }
        if (ti != hoverTab) { hoverTab = ti; repaint = true; }
        if (overCancel != hoverCancel) { hoverCancel = overCancel; repaint = true; }
        if (overPlay != hoverPlay) { hoverPlay = overPlay; repaint = true; }
        if (overReset != hoverReset) { hoverReset = overReset; repaint = true; }
        if (overDiscord != hoverDiscord) { hoverDiscord = overDiscord; repaint = true; }
        if (ri != hoverRow || si != hoverSeg) { hoverRow = ri; hoverSeg = si; repaint = true; }
        // Hovering a row also selects it and moves focus into the page, so keyboard and mouse
        // share one selection.
        if (ri >= 0 && (!inPage || ri != row)) { inPage = true; row = ri; repaint = true; }
        if (repaint) this.Invalidate();
    }

    /// <summary>
    /// A drag can start only with the left button, outside fullscreen, in the top bar but not on a
    /// caption button. Any click leaves gamepad mode.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (gamepadMode) { gamepadMode = false; this.Invalidate(); }
        if (fullscreen || e.Button != MouseButtons.Left) return;
        var p = LayoutPoint(e.Location);
        if (p.Y < TopH && HitCap(p.X, p.Y) < 0) drag = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e) { drag = null; }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var p = LayoutPoint(e.Location);
        // Top bar only, not the caption buttons. ToggleFullscreen ignores re-entry mid-animation.
        if (p.Y < TopH && HitCap(p.X, p.Y) < 0) ToggleFullscreen();
    }

    /// <summary>
    /// Each notch scrolls 48 layout pixels regardless of the size of Delta, clamped to the scroll
    /// range. wheelScrolled stops the next paint from scrolling back to the selected row.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (maxScrollPx <= 0.5f) return;
        float next = Math.Max(0f, Math.Min(maxScrollPx, scrollPx + (e.Delta > 0 ? -48 : 48)));
        if (Math.Abs(next - scrollPx) > 0.5f) { scrollPx = next; scroll = (int)Math.Round(scrollPx); wheelScrolled = true; this.Invalidate(); }
    }

    /// <summary>
    /// Clears every hover flag when the mouse leaves the window, repainting only if one was set.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hoverCap >= 0 || hoverTab >= 0 || hoverRow >= 0 || hoverCancel || hoverPlay || hoverReset || hoverDiscord)
        {
            hoverCap = hoverTab = hoverRow = hoverSeg = -1;
            hoverCancel = hoverPlay = hoverReset = hoverDiscord = false;
            this.Invalidate();
        }
    }

    /// <summary>
    /// While a zoom plays, AnimTick sets sceneScale, so resizing from MoveWindowNoCopy does not
    /// override it.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!animTimer.Enabled) UpdateSceneScale();
        this.Invalidate();
    }

    /// <summary>
    /// Tests targets from top to bottom: caption buttons, Discord link, Play, Reset, Cancel, tabs,
    /// then rows. A tab click enters its page. On a row, an action runs Accept, a toggle flips, a
    /// segment is chosen directly, and a click elsewhere on the row steps the value forward.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (gamepadMode) gamepadMode = false;
        ClearTransientState();
        var p = LayoutPoint(e.Location);
        if (HitCap(p.X, p.Y) >= 0) { PressCap(HitCap(p.X, p.Y)); return; }
        if (discord.Contains(p)) { OpenDiscord(); this.Invalidate(); return; }
        if (!playBtn.IsEmpty && playBtn.Contains(p)) { PressPrimaryCta(); this.Invalidate(); return; }
        if (!resetBtn.IsEmpty && resetBtn.Contains(p)) { ResetCurrentPageDefaults(); this.Invalidate(); return; }
        if (!cancelBtn.IsEmpty && cancelBtn.Contains(p)) { CancelBuild(true); this.Invalidate(); return; }
        int ti = HitTab(p.X, p.Y);
        if (ti >= 0)
        {
            if (ti != menu) { menu = ti; row = 0; scroll = 0; scrollPx = 0; hoverRow = hoverSeg = -1; resetArmedPage = -1; }
            inPage = true; this.Invalidate(); return;
        }
        int ri = HitRow(p.X, p.Y); if (ri < 0) return;
        var currentRows = Rows; if (ri >= currentRows.Length) return;
        inPage = true; row = ri; var selected = currentRows[ri];
        if (selected.Action != null) { Accept(); this.Invalidate(); return; }
        if (selected.IsToggle) { ChangeValue(1); this.Invalidate(); return; }
        int si = HitSegment(ri, p.X, p.Y);
        // The bounds check guards against segment rectangles from the last paint that no longer
        // match the row's names.
        if (si >= 0 && si < selected.Names.Length) selected.Index = si;
        else ChangeValue(1);
        this.Invalidate();
    }

    /// <summary>
    /// Builds a row whose Index is 1 when second is true and 0 otherwise; fallback becomes the
    /// Default used by Reset.
    /// </summary>
    static Row Choice(string label, string info, string[] names, bool second, int fallback, bool isToggle = false, string section = null, bool advanced = false)
    {
        return new Row { Label = label, Info = info, Names = names, Index = second ? 1 : 0, Default = fallback, IsToggle = isToggle, Section = section, Advanced = advanced };
    }

    /// <summary>
    /// Flat x,y pairs read by DiscordLogo as Bezier points on a 24-unit grid: 49 points, one start
    /// point plus sixteen curves.
    /// </summary>
    static readonly float[] DiscordOutline =
    {
        20.32f, 4.37f, 18.80f, 3.66f, 17.15f, 3.14f, 15.43f, 2.85f, 15.20f, 3.20f, 14.97f, 3.70f,
        14.74f, 4.14f, 12.90f, 3.86f, 11.06f, 3.86f, 9.25f, 4.14f, 9.08f, 3.75f, 8.84f, 3.27f,
        8.63f, 2.89f, 6.90f, 3.18f, 5.26f, 3.70f, 3.67f, 4.40f, 0.53f, 9.05f, -0.32f, 13.58f,
        0.10f, 18.06f, 2.18f, 19.62f, 4.17f, 20.53f, 6.12f, 21.14f, 6.60f, 20.50f, 7.05f, 19.83f,
        7.43f, 19.12f, 6.78f, 18.87f, 6.15f, 18.57f, 5.55f, 18.23f, 5.68f, 18.10f, 5.82f, 17.90f,
        5.95f, 17.70f, 9.88f, 19.50f, 14.13f, 19.50f, 18.01f, 17.70f, 18.13f, 17.90f, 18.26f, 18.10f,
        18.45f, 18.23f, 17.85f, 18.57f, 17.22f, 18.87f, 16.58f, 19.12f, 16.94f, 19.82f, 17.35f, 20.48f,
        17.80f, 21.12f, 19.76f, 20.51f, 21.75f, 19.60f, 23.80f, 18.09f, 24.30f, 12.90f, 22.96f, 8.40f,
        20.32f, 4.37f,
    };
}
