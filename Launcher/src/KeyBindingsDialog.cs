/*
 * Lets the user remap fourteen inputs, labelled like gamepad controls, to keyboard keys, and
 * stores them as a flat JSON object of name-to-key strings in keyboard.json under Game.Private.
 * The constructor loads saved bindings over the defaults, then builds one label and one key button
 * per Specs entry. The bound array, indexed like Specs and buttons, is the state every handler
 * edits. Clicking a key button sets listening, ProcessCmdKey takes the next recognised key and
 * swaps it in, and RefreshButtons redraws after each change. Nothing reaches disk until Save calls
 * SaveBindings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class KeyBindingsDialog : Form
{
    private const string DefaultHint = "Click a key to rebind it. Click it again to cancel.";

    private readonly Label hint;
    /// <summary>
    /// Key name per Specs entry, in the spellings CanonicalKeyName and KeyNameFromCode produce; an
    /// empty string means unbound and is shown as "-".
    /// </summary>
    private readonly string[] bound = new string[Specs.Length];
    private readonly Button[] buttons = new Button[Specs.Length];
    /// <summary>
    /// Index of the Specs entry waiting for a key press, or -1 when none is.
    /// </summary>
    private int listening = -1;

    public KeyBindingsDialog()
    {
        Text = "Key Bindings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        BackColor = Color.FromArgb(24, 20, 18);
        ForeColor = Color.FromArgb(240, 232, 224);
        ClientSize = new Size(460, 344);

        // bound must be filled before RefreshButtons runs at the end, since a null entry would
        // throw on its Length check.
        LoadBindings();

        Font labelFont = new Font("Arial", 10f, FontStyle.Bold);
        Font keyFont = new Font("Arial", 9.5f, FontStyle.Bold);

        for (int i = 0; i < Specs.Length; i++)
        {
            // Fourteen entries fill two columns of seven; for example i = 9 gives column 1, row 2,
            // so the label sits at x 238, y 95 and its button at x 330, y 90.
            int column = i / 7;
            int row = i % 7;
            int x = 18 + column * 220;
            int y = 18 + row * 36;

            Controls.Add(new Label
            {
                Text = Specs[i].Label,
                Font = labelFont,
                ForeColor = Color.FromArgb(228, 218, 208),
                Location = new Point(x, y + 5),
                Size = new Size(88, 22),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // Copied each iteration so every click handler captures its own index rather than the
            // shared loop variable.
            int index = i;
            Button keyButton = new Button
            {
                Font = keyFont,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 36, 32),
                ForeColor = Color.FromArgb(248, 240, 230),
                Location = new Point(x + 92, y),
                Size = new Size(106, 28),
                TabStop = false
            };
            keyButton.FlatAppearance.BorderColor = Color.FromArgb(110, 92, 80);
            keyButton.Click += (sender, e) => ToggleListen(index);
            buttons[i] = keyButton;
            Controls.Add(keyButton);
        }

        hint = new Label
        {
            Text = DefaultHint,
            Font = new Font("Arial", 9f, FontStyle.Italic),
            ForeColor = Color.FromArgb(196, 180, 166),
            Location = new Point(18, 276),
            Size = new Size(424, 20)
        };
        Controls.Add(hint);

        Button defaultsButton = MakeActionButton("Defaults", 18, 304, 100);
        defaultsButton.Click += (sender, e) => ResetDefaults();

        Button cancelButton = MakeActionButton("Cancel", 246, 304, 92);
        // Closing here skips SaveBindings, so keyboard.json keeps its old contents whatever was
        // rebound or reset.
        cancelButton.Click += (sender, e) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Button saveButton = MakeActionButton("Save", 346, 304, 96);
        saveButton.BackColor = Color.FromArgb(164, 58, 36);
        saveButton.Click += (sender, e) =>
        {
            // DialogResult is set only after the file has been written.
            SaveBindings();
            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.Add(defaultsButton);
        Controls.Add(cancelButton);
        Controls.Add(saveButton);

        RefreshButtons();
    }

    /// <summary>
    /// Builds a bottom-row button with the shared look; callers attach the click handler and add it
    /// to Controls.
    /// </summary>
    private static Button MakeActionButton(string text, int x, int y, int w)
    {
        return new Button
        {
            Text = text,
            Font = new Font("Arial", 9.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(52, 42, 38),
            ForeColor = Color.FromArgb(248, 240, 230),
            Location = new Point(x, y),
            Size = new Size(w, 28),
            TabStop = false,
            FlatAppearance = { BorderColor = Color.FromArgb(120, 98, 84) }
        };
    }

    /// <summary>
    /// Starts every entry at its default, then overlays keyboard.json: a value is taken only if it
    /// is a string that CanonicalKeyName accepts or is empty, which means explicitly unbound;
    /// unknown names and non-string values keep the default. Any read or parse exception is
    /// swallowed, leaving whatever bound held at that point.
    /// </summary>
    private void LoadBindings()
    {
        for (int i = 0; i < Specs.Length; i++)
            bound[i] = Specs[i].DefaultKey;

        string path = Game.Private("keyboard.json");
        if (!File.Exists(path))
            return;

        try
        {
            Dictionary<string, object> values = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (values == null)
                return;

            // Marks entries the file set, so the clearing pass below only ever touches defaults.
            bool[] loaded = new bool[Specs.Length];
            for (int i = 0; i < Specs.Length; i++)
            {
                object value;
                if (values.TryGetValue(Specs[i].JsonKey, out value) && value is string)
                {
                    string keyName = CanonicalKeyName((string)value);
                    if (keyName != null || ((string)value).Length == 0)
                    {
                        bound[i] = keyName ?? "";
                        loaded[i] = true;
                    }
                }
            }

            // A default that collides with a loaded binding is cleared.
            for (int i = 0; i < Specs.Length; i++)
            {
                for (int j = 0; j < Specs.Length; j++)
                {
                    // For example, if the file maps a to X but omits b, b's default X matches and
                    // b is cleared; a loaded entry is never cleared, even if two loaded entries
                    // share a key.
                    if (!loaded[i] && loaded[j] && bound[i].Length > 0 &&
                        string.Equals(bound[i], bound[j], StringComparison.OrdinalIgnoreCase))
                    {
                        bound[i] = "";
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes the JSON by hand, one line per Specs entry in array order with no comma after the
    /// last; the folder is created first so the write does not fail when it is absent.
    /// </summary>
    private void SaveBindings()
    {
        Directory.CreateDirectory(Game.Private(""));
        StringBuilder json = new StringBuilder();
        json.Append("{\n");
        for (int i = 0; i < Specs.Length; i++)
        {
            json.AppendFormat("  \"{0}\": \"{1}\"{2}\n",
                Specs[i].JsonKey,
                bound[i] ?? "",
                i + 1 < Specs.Length ? "," : "");
        }
        json.Append("}\n");
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(Game.Private("keyboard.json"), json.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Changes only the in-memory bindings and drops any pending listen.
    /// </summary>
    private void ResetDefaults()
    {
        listening = -1;
        for (int i = 0; i < Specs.Length; i++)
            bound[i] = Specs[i].DefaultKey;
        hint.Text = "Defaults restored. Click Save to keep them.";
        RefreshButtons();
    }

    private void ToggleListen(int index)
    {
        // Clicking the listening button again cancels; clicking another button moves listening to
        // it.
        listening = listening == index ? -1 : index;
        hint.Text = listening >= 0
            ? "Press the new key for " + Specs[listening].Label + "..."
            : DefaultHint;
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        for (int i = 0; i < Specs.Length; i++)
        {
            bool isListening = i == listening;
            buttons[i].Text = isListening ? "Press a key..." : bound[i].Length > 0 ? bound[i] : "-";
            buttons[i].BackColor = isListening ? Color.FromArgb(164, 58, 36) : Color.FromArgb(44, 36, 32);
        }
    }

    /// <summary>
    /// Returns the dialog's spelling of a stored name, or null if it is not one: single characters
    /// pass only as A–Z or 0–9, upper-cased, so "z" becomes "Z"; longer names match the list
    /// ignoring case and return its casing, so "esc" becomes "Esc".
    /// </summary>
    private static string CanonicalKeyName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        if (name.Length == 1)
        {
            char c = char.ToUpperInvariant(name[0]);
            if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9')
                return c.ToString();
            return null;
        }

        // Must hold the same names KeyNameFromCode returns, or a key bound in the dialog would be
        // dropped on the next load.
        string[] knownNames =
        {
            "Backspace", "Tab", "Enter", "Shift", "Ctrl", "Esc", "Space",
            "Left", "Up", "Right", "Down",
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F12"
        };
        foreach (string known in knownNames)
        {
            if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                return known;
        }
        return null;
    }

    /// <summary>
    /// Returns null for keys outside the table; letters and digits come from their offset in the
    /// Keys enum, so Keys.D7 gives '0' + 7, "7".
    /// </summary>
    private static string KeyNameFromCode(Keys code)
    {
        if (code >= Keys.A && code <= Keys.Z)
            return ((char)('A' + (code - Keys.A))).ToString();
        if (code >= Keys.D0 && code <= Keys.D9)
            return ((char)('0' + (code - Keys.D0))).ToString();

        switch (code)
        {
            case Keys.Back:
                return "Backspace";
            case Keys.Tab:
                return "Tab";
            case Keys.Return:
                return "Enter";
            // Generic, left and right Shift codes all give one name, so either Shift key binds the
            // same way.
            case Keys.ShiftKey:
            case Keys.LShiftKey:
            case Keys.RShiftKey:
                return "Shift";
            case Keys.ControlKey:
            case Keys.LControlKey:
            case Keys.RControlKey:
                return "Ctrl";
            case Keys.Escape:
                return "Esc";
            case Keys.Space:
                return "Space";
            case Keys.Left:
                return "Left";
            case Keys.Up:
                return "Up";
            case Keys.Right:
                return "Right";
            case Keys.Down:
                return "Down";
            case Keys.F1:
                return "F1";
            case Keys.F2:
                return "F2";
            case Keys.F3:
                return "F3";
            case Keys.F4:
                return "F4";
            case Keys.F5:
                return "F5";
            case Keys.F6:
                return "F6";
            case Keys.F7:
                return "F7";
            case Keys.F8:
                return "F8";
            case Keys.F9:
                return "F9";
            case Keys.F12:
                return "F12";
            default:
                return null;
        }
    }

    /// <summary>
    /// Overriding ProcessCmdKey lets keys such as arrows, Tab and Enter reach the dialog before
    /// they are handled as navigation. A key outside the table falls through to the base class and
    /// listening stays on.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (listening >= 0)
        {
            // Masking with Keys.KeyCode drops modifier flags, so Ctrl+Z binds as Z.
            string keyName = KeyNameFromCode(keyData & Keys.KeyCode);
            if (keyName != null)
            {
                // Whichever binding held the key takes over the previous one.
                for (int i = 0; i < Specs.Length; i++)
                {
                    // Example: a is Z and b is X; listening on a, pressing X sets b to Z and a to
                    // X. If a was unbound, b becomes unbound.
                    if (i != listening && string.Equals(bound[i], keyName, StringComparison.OrdinalIgnoreCase))
                        bound[i] = bound[listening];
                }
                bound[listening] = keyName;
                listening = -1;
                hint.Text = DefaultHint;
                RefreshButtons();
                // Returning true marks the key as handled so it is not processed further.
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Each entry gives the JSON key, on-screen label and default key name; array order fixes both
    /// the grid position and the order of fields in the saved file.
    /// </summary>
    private static readonly BindingSpec[] Specs =
    {
        new BindingSpec("a", "A", "Z"),
        new BindingSpec("b", "B", "X"),
        new BindingSpec("x", "X", "A"),
        new BindingSpec("y", "Y", "S"),
        new BindingSpec("white", "White", "Q"),
        new BindingSpec("black", "Black", "W"),
        new BindingSpec("ltrig", "L Trigger", "E"),
        new BindingSpec("rtrig", "R Trigger", "R"),
        new BindingSpec("up", "D-Pad Up", "Up"),
        new BindingSpec("down", "D-Pad Down", "Down"),
        new BindingSpec("left", "D-Pad Left", "Left"),
        new BindingSpec("right", "D-Pad Right", "Right"),
        new BindingSpec("start", "Start", "Enter"),
        new BindingSpec("back", "Back", "Backspace")
    };

    private struct BindingSpec
    {
        public string JsonKey;
        public string Label;
        public string DefaultKey;

        public BindingSpec(string jsonKey, string label, string defaultKey)
        {
            JsonKey = jsonKey;
            Label = label;
            DefaultKey = defaultKey;
        }
    }
}
