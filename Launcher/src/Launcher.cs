using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

// Game settings (saved in private/launcher.json), starting the game and the
// update script through Python, and controller polling for the launcher.

internal static class Game
{
    public const string Title = "Dead or Alive 2 Ultimate";
    public const string PythonMessage =
        "Install Python 3.12 or newer from https://www.python.org/downloads/windows/ " +
        "and tick Add python.exe to PATH.";

    public static readonly string Root =
        AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    public static readonly string Runner = Path.Combine(
        Root, @"build\recomp-program-mingw\recomp_program_runner.exe");
    private static readonly Regex PrivatePath = PrivatePattern(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.UserName);
    public static string Private(string name) { return Path.Combine(Root, "private", name); }

    // The jukebox folder sits beside the launcher; a copy that only exists
    // under private/ is moved back there.
    public static string Jukebox()
    {
        var folder = Path.Combine(Root, "jukebox");
        var legacy = Private("jukebox");
        try
        {
            // Moved only when the copy beside the launcher is absent; a failed move is ignored and
            // the path beside the launcher is returned regardless.
            if (!Directory.Exists(folder) && Directory.Exists(legacy))
                Directory.Move(legacy, folder);
        }
        catch (Exception) { }
        return folder;
    }

    // Matches the user's home folder and user name inside paths.
    static Regex PrivatePattern(string home, string user)
    {
        home = (home ?? "").TrimEnd('\\', '/');
        var sources = new List<string>();
        // A bare drive root such as C: is left out, since it would match the start of every path
        // on that drive.
        if (home.Length > 0 && !home.EndsWith(":"))
            sources.Add(string.Join(@"[\\/]", home.Split('\\', '/').Select(Regex.Escape)));
        // The last home folder and the user name also match alone after any slash, so D:\bob\save
        // becomes D:\~\save.
        foreach (var name in new[] { home.Split('\\', '/').Last(), user })
            if (!string.IsNullOrEmpty(name)) sources.Add(@"(?<=[\\/])" + Regex.Escape(name));
        return sources.Count == 0 ? null
            : new Regex("(?:" + string.Join("|", sources) + @")(?![\w.-])",
                RegexOptions.IgnoreCase);
    }
    // Replaces the user's home folder and user name with "~" before text is
    // shown or logged.
    public static string RedactPrivate(string text) { return PrivatePath == null ? text : PrivatePath.Replace(text, "~"); }

    public static Dictionary<string, object> LoadSettings(out bool readable)
    {
        var path = Private("launcher.json");
        // A missing or blank file counts as readable: a fresh start, not a damaged file. Any read
        // or parse error gives readable = false with empty settings.
        if (!File.Exists(path)) { readable = true; return new Dictionary<string, object>(); }
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(text)) { readable = true; return new Dictionary<string, object>(); }
            var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            // A file that parses as `null` (someone wrote "null") has to count as
            // unreadable.
            if (parsed == null) { readable = false; return new Dictionary<string, object>(); }
            readable = true;
            return parsed;
        }
        catch (Exception) { readable = false; return new Dictionary<string, object>(); }
    }
    public static Dictionary<string, object> LoadSettings()
    { bool ok; return LoadSettings(out ok); }

    public static void SaveSettings(Dictionary<string, object> settings)
    {
        Directory.CreateDirectory(Path.Combine(Root, "private"));
        var path = Private("launcher.json");
        // The GUID suffix keeps two saves from sharing a temp file; CreateNew refuses an existing
        // one.
        var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        var text = new JavaScriptSerializer().Serialize(settings);
        // If writing or swapping throws, the finally removes the leftover temp file and the
        // exception still reaches the caller.
        try
        {
            // Written to a temp file first and then swapped in, so the save
            // file holds either the previous contents or the complete new
            // contents, never a truncated file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var data = new UTF8Encoding(false).GetBytes(text);
                stream.Write(data, 0, data.Length);
                // Pushes the bytes to disk before the swap.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { } }
    }

    public static int Int(Dictionary<string, object> s, string key, int fallback)
    {
        try
        {
            object value;
            // Non-numeric strings and values outside Int32 throw inside Convert and give fallback;
            // a fractional number is rounded to nearest, ties to even.
            return s.TryGetValue(key, out value) && value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : fallback;
        }
        catch (Exception) { return fallback; }
    }
    /// <summary>
    /// Only a real JSON bool counts; the string "true" gives fallback. Str likewise takes only a
    /// JSON string.
    /// </summary>
    public static bool Bool(Dictionary<string, object> s, string key, bool fallback)
    { object value; return s.TryGetValue(key, out value) && value is bool ? (bool)value : fallback; }
    public static string Str(Dictionary<string, object> s, string key, string fallback)
    { object value; return s.TryGetValue(key, out value) && value is string ? (string)value : fallback; }
    // The saved "screen" shape; settings that carry only "widescreen" map to
    // 16:9 or 4:3.
    public static string ScreenShape(Dictionary<string, object> s)
    {
        return Str(s, "screen", Bool(s, "widescreen", true) ? "16:9" : "4:3");
    }

    // The primary display's shape as width:height. A display no wider than
    // 16:9, or at least 3:1, gets 64:27.
    public static string UltrawideShape()
    {
        var size = Screen.PrimaryScreen.Bounds;
        // Cross-multiplying avoids rounding: 1920x1080 gives 17280 <= 17280 and becomes 64:27,
        // 5120x1440 is past 3:1 and also 64:27, while 2560x1080 comes back as 2560:1080.
        if (size.Width * 9 <= size.Height * 16 || size.Width >= size.Height * 3) return "64:27";
        return size.Width + ":" + size.Height;
    }

    public static bool IsIso(string path)
    {
        return !string.IsNullOrEmpty(path) && File.Exists(path) &&
            (path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) ||
             path.EndsWith(".xiso", StringComparison.OrdinalIgnoreCase));
    }

    // Windows command-line quoting (MSDN "Parsing C++ command-line
    // arguments"): inside quotes, backslashes only need doubling before a
    // quote or the end. A path like C:\Users\X\ would otherwise swallow
    // the closing quote.
    public static string QuoteArg(string arg)
    {
        if (string.IsNullOrEmpty(arg)) return "\"\"";
        var sb = new StringBuilder();
        sb.Append('"');
        int backslashes = 0;
        for (int i = 0; i < arg.Length; i++)
        {
            var c = arg[i];
            if (c == '\\') { backslashes++; continue; }
            // A run of n backslashes before a quote becomes 2n+1 so the quote stays literal: a"b
            // becomes "a\"b" and a\"b becomes "a\\\"b".
            if (c == '"')
            {
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
                backslashes = 0;
                continue;
            }
            // Backslashes not followed by a quote are copied unchanged, so C:\a b stays "C:\a b".
            if (backslashes > 0) { sb.Append('\\', backslashes); backslashes = 0; }
            sb.Append(c);
        }
        // Trailing backslashes are doubled so the closing quote survives: C:\a b\ becomes "C:\a
        // b\\".
        if (backslashes > 0) sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    private static string[] python;
    private static bool pythonFound;
    // The bundled interpreter if it exists; otherwise `py -3` or `python` from
    // PATH, whichever is found first to be 3.12 or newer.
    static readonly string BundledPython = Path.Combine(Root, @"tools\python\python.exe");

    public static string[] Python
    {
        get
        {
            // The search runs once per launcher run; a null result is cached too, so a Python
            // installed later is seen only after a restart.
            if (pythonFound) return python;
            pythonFound = true;
            if (File.Exists(BundledPython)) { python = new[] { BundledPython }; return python; }
            foreach (var candidate in new[] { new[] { "py", "-3" }, new[] { "python" } })
            {
                var extra = candidate.Length > 1
                    ? string.Join(" ", candidate.Skip(1)) + " " : "";
                try
                {
                    // The check calls sys.exit(True), exit code 1, below 3.12 and sys.exit(False),
                    // code 0, otherwise.
                    using (var p = Process.Start(new ProcessStartInfo(candidate[0],
                        extra + "-c \"import sys; sys.exit(sys.version_info < (3, 12))\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                    // A hung interpreter would otherwise freeze the launcher;
                    // 30 s is far beyond any real check.
                    {
                        if (p.WaitForExit(30000) && p.ExitCode == 0) return python = candidate;
                    }
                }
                catch (Win32Exception) { }
            }
            return null;
        }
    }

    // Runs a script from the launcher folder and relays its output lines,
    // with private paths redacted.
    public static Process StartPython(string script, string arguments, Action<string> onLine)
    {
        // Callers must check Python for null first; it is indexed directly here.
        var extra = Python.Length > 1 ? string.Join(" ", Python.Skip(1)) + " " : "";
        // -u turns off Python's output buffering so lines reach onLine as they are printed.
        var psi = new ProcessStartInfo(Python[0],
            extra + "-u " + QuoteArg(Path.Combine(Root, script)) + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // Makes the script write UTF-8, matching the decoding set above.
        psi.EnvironmentVariables["PYTHONUTF8"] = "1";
        // The bundled interpreter must not pick up import paths or user
        // site-packages configured on the machine.
        if (Python[0] == BundledPython)
        { psi.EnvironmentVariables.Remove("PYTHONHOME"); psi.EnvironmentVariables.Remove("PYTHONPATH"); psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1"; }
        var process = new Process { StartInfo = psi };
        // e.Data is null once a stream ends. onLine can run from two threads at once.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) onLine(RedactPrivate(e.Data)); };
        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) onLine(RedactPrivate(e.Data)); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

    public static string Play()
    {
        if (!File.Exists(Runner)) return "The game is not built yet. Build it in Launcher.exe first.";
        if (Python == null) return PythonMessage;
        var dir = Private("play-logs");
        Directory.CreateDirectory(dir);
        // Two launches within the same second share, and overwrite, one log file.
        var log = Path.Combine(dir, "launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log");
        // -1 is ASFW_ANY, letting the game's process bring its window to the front; a missing
        // entry point is ignored.
        try { AllowSetForegroundWindow(-1); } catch (EntryPointNotFoundException) { }
        int exit;
        using (var writer = new StreamWriter(log, false, new UTF8Encoding(false)))
        {
            var sync = new object();
            using (var process = StartPython("tools\\run_game.py", "--play --saved", line =>
            {
                // Both streams call back on pool threads, possibly at once; the lock keeps their
                // writes apart.
                lock (sync) writer.WriteLine(line);
            }))
            {
                // WaitForExit without a timeout also waits for both redirected streams to end, so
                // every line is in the log before the writer closes.
                process.WaitForExit();
                exit = process.ExitCode;
            }
        }
        if (exit == 0) return null;
        // The log is read only after the writer is disposed; at most the last 20 lines go into the
        // message.
        var lines = File.ReadAllLines(log);
        // The log path is redacted because the launcher folder may sit under the home folder.
        return "The game stopped with exit code " + exit + ".\n\n" +
            string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 20))) + "\n\nFull log: " + RedactPrivate(log);
    }
}

internal static class Pad
{
    /// <summary>
    /// Field order and sizes follow XINPUT_STATE, a packet number followed by XINPUT_GAMEPAD, so
    /// XInput can fill it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct State
    {
        public uint Packet;
        public ushort Buttons;
        public byte LT;
        public byte RT;
        public short LX;
        public short LY;
        public short RX;
        public short RY;
    }
    [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int user, out State state);

    // XInput buttons of all four controllers combined, with the left stick
    // acting as the D-pad.
    public static int Buttons()
    {
        var mask = 0;
        for (var user = 0; user < 4; user++)
        {
            State state;
            // A nonzero result, such as an empty slot, skips that controller.
            if (XInputGetState(user, out state) != 0) continue;
            var bits = state.Buttons;
            // XInput's Y axis points up; bits 1, 2, 4 and 8 are its D-pad up, down, left and
            // right, and 16000 is about half the 32767 range.
            if (state.LY > 16000) bits |= 1;
            if (state.LY < -16000) bits |= 2;
            if (state.LX < -16000) bits |= 4;
            if (state.LX > 16000) bits |= 8;
            mask |= bits;
        }
        return mask;
    }
}

// Controllers read through SDL3, which also tells whether a pad is a
// PlayStation one. The DLL is loaded by full path from the launcher folder;
// a missing file only turns this off, and SDL is started the first time it
// is polled.
internal static class SdlPad
{
    // SDL_INIT_GAMEPAD and the SDL_GamepadType values of PlayStation pads.
    private const uint InitGamepad = 0x00002000;
    private const int TypePs3 = 4, TypePs4 = 5, TypePs5 = 6;
    // SDL_GamepadButton and SDL_GamepadAxis values.
    private const int BtnSouth = 0, BtnEast = 1, BtnBack = 4, BtnStart = 6;
    private const int BtnLeftShoulder = 9, BtnRightShoulder = 10;
    private const int BtnDpadUp = 11, BtnDpadDown = 12, BtnDpadLeft = 13, BtnDpadRight = 14;
    private const int AxisLeftX = 0, AxisLeftY = 1;
    /// <summary>
    /// Loading by full path first makes the SDL3.dll imports bind to this module; the flags let its
    /// dependencies come from its own folder or System32.
    /// </summary>
    private static readonly bool Loaded = LoadLibraryEx(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SDL3.dll"), IntPtr.Zero, 0x00000100 /* LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR */ | 0x00000800 /* LOAD_LIBRARY_SEARCH_SYSTEM32 */) != IntPtr.Zero;
    private static readonly Dictionary<int, IntPtr> OpenPads = new Dictionary<int, IntPtr>();
    private static bool started, broken;

    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SDL_Init(uint flags);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_GetGamepads(out int count);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_GetGamepadTypeForID(int instanceId);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_OpenGamepad(int instanceId);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_CloseGamepad(IntPtr gamepad);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SDL_GetGamepadButton(IntPtr gamepad, int button);
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern short SDL_GetGamepadAxis(IntPtr gamepad, int axis);
    // The id list SDL hands back has to be freed, every poll.
    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_free(IntPtr memory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

    [DllImport("SDL3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_UpdateGamepads();

    private static bool EnsureStarted()
    {
        if (!Loaded || broken) return false;
        if (!started)
        {
            // If SDL_Init returns false, started stays false and the next poll tries again; only a
            // missing DLL or entry point sets broken for good.
            try { started = SDL_Init(InitGamepad); }
            catch (DllNotFoundException) { broken = true; return false; }
            catch (EntryPointNotFoundException) { broken = true; return false; }
        }
        return started;
    }

    // Reads every connected pad; true when SDL could be read. Pads are opened
    // the first time they appear and kept open until they go away.
    public static bool Poll(out int buttons, out bool playstation)
    {
        buttons = 0; playstation = false;
        if (!EnsureStarted()) return false;
        try
        {
            SDL_UpdateGamepads();
            int count;
            var ids = SDL_GetGamepads(out count);
            var current = new HashSet<int>();
            if (ids != IntPtr.Zero)
            {
                try
                {
                    for (var i = 0; i < count; i++)
                    {
                        // Instance ids are 32-bit, read four bytes apart from the returned array.
                        var id = Marshal.ReadInt32(ids, i * 4);
                        current.Add(id);
                        var type = SDL_GetGamepadTypeForID(id);
                        if (type == TypePs3 || type == TypePs4 || type == TypePs5) playstation = true;
                        if (!OpenPads.ContainsKey(id))
                        {
                            var pad = SDL_OpenGamepad(id);
                            if (pad != IntPtr.Zero) OpenPads[id] = pad;
                        }
                    }
                }
                finally { SDL_free(ids); }
            }
            // A pad that has gone away is closed and dropped here, or its
            // stale handle would keep answering instead of returning zero.
            foreach (var id in OpenPads.Keys.Where(k => !current.Contains(k)).ToList())
            {
                SDL_CloseGamepad(OpenPads[id]);
                OpenPads.Remove(id);
            }
            foreach (var pad in OpenPads.Values)
            {
                var bits = 0;
                var lx = SDL_GetGamepadAxis(pad, AxisLeftX);
                var ly = SDL_GetGamepadAxis(pad, AxisLeftY);
                // SDL's Y axis runs downward; the launcher's bits run upward.
                if (SDL_GetGamepadButton(pad, BtnDpadUp) || ly < -16000) bits |= 1;
                if (SDL_GetGamepadButton(pad, BtnDpadDown) || ly > 16000) bits |= 2;
                if (SDL_GetGamepadButton(pad, BtnDpadLeft) || lx < -16000) bits |= 4;
                if (SDL_GetGamepadButton(pad, BtnDpadRight) || lx > 16000) bits |= 8;
                // These bits reuse the XInput values (Start 0x10, Back 0x20, shoulders 0x100 and
                // 0x200, A 0x1000, B 0x2000), so masks from Pad and SdlPad line up.
                if (SDL_GetGamepadButton(pad, BtnStart)) bits |= 16;
                if (SDL_GetGamepadButton(pad, BtnBack)) bits |= 32;
                if (SDL_GetGamepadButton(pad, BtnLeftShoulder)) bits |= 0x100;
                if (SDL_GetGamepadButton(pad, BtnRightShoulder)) bits |= 0x200;
                if (SDL_GetGamepadButton(pad, BtnSouth)) bits |= 0x1000;
                if (SDL_GetGamepadButton(pad, BtnEast)) bits |= 0x2000;
                buttons |= bits;
            }
            return true;
        }
        catch (DllNotFoundException) { broken = true; return false; }
        catch (EntryPointNotFoundException) { broken = true; return false; }
    }

    // Closes every pad that Poll opened.
    public static void Shutdown()
    {
        // Nothing to close when SDL never started or was marked broken.
        if (!started || broken) return;
        try
        {
            foreach (var pad in OpenPads.Values) SDL_CloseGamepad(pad);
            OpenPads.Clear();
        }
        catch (Exception) { }
    }
}

internal static class Updater
{
    /// <summary>
    /// Updates are offered only when a VERSION file sits in the launcher folder.
    /// </summary>
    public static readonly bool Available = File.Exists(Path.Combine(Game.Root, "VERSION"));

    // Runs one update-script command and returns its first output line; on
    // failure the last output line becomes the error message.
    public static string Run(string command)
    {
        if (Game.Python == null) throw new IOException(Game.PythonMessage);
        var lines = new List<string>();
        using (var process = Game.StartPython("tools\\update.py", command, line =>
        {
            lock (lines) lines.Add(line);
        }))
        {
            // Waits for both streams to finish, so lines is complete when checked.
            process.WaitForExit();
            lock (lines)
            {
                if (process.ExitCode != 0)
                    throw new IOException(lines.LastOrDefault() ?? "update.py failed");
                // The first line may come from either stream; with no output the result is null.
                return lines.FirstOrDefault();
            }
        }
    }
}

// One row in a settings page.
internal class Row
{
    public string Label, Info, Action, Section;
    public string[] Names;
    public int Index, Default;
    public bool IsToggle, Advanced;
}
internal class Page { public string Name, Info; public Row[] Rows; public bool HasDefaults; }
