using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace OpenRouterGui;

// Global hotkeys for the text tools and the field that records them.

internal readonly struct HotKeySpec(uint modifiers, Keys key) : IEquatable<HotKeySpec>
{
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;

    public uint Modifiers { get; } = modifiers;
    public Keys Key { get; } = key;

    // A held modifier may be part of a chord, never a key of its own.
    public static bool IsModifierKey(Keys k)
    {
        var code = k & Keys.KeyCode;
        return code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu
               || code == Keys.LWin || code == Keys.RWin
               || code == Keys.LControlKey || code == Keys.RControlKey
               || code == Keys.LShiftKey || code == Keys.RShiftKey
               || code == Keys.LMenu || code == Keys.RMenu;
    }

    public static bool TryParse(string text, out HotKeySpec spec)
    {
        spec = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        uint mods = 0;
        Keys? key = null;
        foreach (string token in text.Split('+'))
        {
            string part = token.Trim();
            if (part.Length == 0)
                return false;
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control":
                    mods |= ModControl;
                    continue;
                case "alt":
                    mods |= ModAlt;
                    continue;
                case "shift":
                    mods |= ModShift;
                    continue;
                case "win": case "windows":
                    mods |= ModWin;
                    continue;
            }
            if (key != null)
                return false; // two keys
            Keys parsed;
            // A single digit maps to D0 to D9; otherwise Enum.TryParse would read "5" as the
            // numeric enum value 5.
            if (part.Length == 1 && part[0] >= '0' && part[0] <= '9')
                parsed = Keys.D0 + (part[0] - '0');
            else if (char.IsDigit(part[0]) || part.IndexOf(',') >= 0 ||
                     !Enum.TryParse(part, true, out parsed))
                return false;
            // Any key carrying a modifier flag or naming a modifier is rejected, so the key part
            // is always one plain key.
            if (IsModifierKey(parsed) || (parsed & Keys.Modifiers) != 0 || parsed == Keys.None)
                return false;
            key = parsed;
        }
        // A chord needs both a key and at least one modifier; "R" or "Ctrl" alone fail.
        if (key == null || mods == 0)
            return false;
        spec = new HotKeySpec(mods, key.Value);
        return true;
    }

    // The key printed the way it types (digits as digits, not "D0").
    public static string KeyName(Keys key) => key is >= Keys.D0 and <= Keys.D9
        ? ((char)('0' + (key - Keys.D0))).ToString()
        : key.ToString();

    // "Ctrl+Shift+R".
    public override string ToString()
    {
        var parts = new List<string>();
        if ((Modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((Modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((Modifiers & ModShift) != 0) parts.Add("Shift");
        if ((Modifiers & ModWin) != 0) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join("+", parts);
    }

    public bool Equals(HotKeySpec other) => Modifiers == other.Modifiers && Key == other.Key;
    public override bool Equals(object obj) => obj is HotKeySpec other && Equals(other);
    /// <summary>
    /// unchecked lets the multiplication wrap instead of throwing when large modifier values
    /// overflow.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Modifiers * 397 ^ (int)Key);

    // The canonical spelling of a valid hotkey text, "" otherwise.
    public static string Canonical(string text) => TryParse(text, out var spec) ? spec.ToString() : "";
}

// A hidden message-only window owning the global hotkeys.
internal sealed class HotKeyWindow : NativeWindow, IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int ErrorHotKeyAlreadyRegistered = 1409;
    /// <summary>
    /// A parent of -3 (HWND_MESSAGE) makes this a message-only window that is never shown.
    /// </summary>
    private static readonly IntPtr HwndMessage = new IntPtr(-3);
    // MOD_NOREPEAT: a held chord fires once, not repeatedly.
    private const uint ModNoRepeat = 0x4000;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event Action<int> HotKeyPressed;
    private readonly HashSet<int> _registered = new();

    public HotKeyWindow()
    {
        CreateHandle(Environment.OSVersion.Platform == PlatformID.Win32NT ? new CreateParams { Parent = HwndMessage } : new CreateParams { Caption = "" });
    }

    // null = registered; anything else is the reason the chord is dead.
    public string Register(int id, HotKeySpec spec)
    {
        // Re-registering an id first drops its previous chord.
        Unregister(id);
        if (!RegisterHotKey(Handle, id, spec.Modifiers | ModNoRepeat, (uint)spec.Key))
        {
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return error == ErrorHotKeyAlreadyRegistered
                ? "already in use by another application"
                : new Win32Exception(error).Message;
        }
        _registered.Add(id);
        return null;
    }

    public void Unregister(int id)
    {
        // Only ids this window registered are released.
        if (_registered.Remove(id))
            UnregisterHotKey(Handle, id);
    }

    public void UnregisterAll()
    {
        // Iterates over a copy of the set before clearing it.
        foreach (int id in new List<int>(_registered))
            UnregisterHotKey(Handle, id);
        _registered.Clear();
    }

    // A failing handler is logged and never takes the window down.
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey)
        {
            try
            {
                // WParam carries the id passed to RegisterHotKey.
                HotKeyPressed?.Invoke(m.WParam.ToInt32());
            }
            catch (Exception error)
            {
                Log.Write($"hotkey handler failed: {error.Message}");
            }
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            UnregisterAll();
            DestroyHandle();
        }
    }
}

// The text tools' global hotkeys.
internal sealed class HotKeyManager : IDisposable
{
    private readonly HotKeyWindow _window = new();

    // A tool's hotkey was pressed.
    public event Action<TextToolKind> ToolPressed;

    public HotKeyManager()
    {
        _window.HotKeyPressed += id =>
        {
            // Hotkey ids are tool indexes plus one, so id 1 is the first kind; other ids are
            // ignored.
            if (id >= 1 && id <= TextToolKinds.All.Length)
                ToolPressed?.Invoke(TextToolKinds.All[id - 1]);
        };
    }

    // Registers the configured hotkeys. Returns a problem per kind for the
    // settings window to show: an invalid chord or a combination another
    // application holds.
    public Dictionary<TextToolKind, string> Apply(TextToolsConfig config)
    {
        var problems = new Dictionary<TextToolKind, string>();
        // Everything is released first, so a tool whose hotkey was cleared or became invalid loses
        // its old chord.
        _window.UnregisterAll();

        for (int index = 0; index < TextToolKinds.All.Length; index++)
        {
            TextToolKind kind = TextToolKinds.All[index];
            string text = config.Get(kind).Hotkey;
            if (text.Length == 0)
                continue;
            if (!HotKeySpec.TryParse(text, out HotKeySpec spec))
            {
                problems[kind] = $"\"{text}\" is not a valid hotkey";
                continue;
            }
            // A failed registration still leaves the other tools registered.
            string error = _window.Register(index + 1, spec);
            if (error != null)
                problems[kind] = $"{spec} is {error}";
        }
        return problems;
    }

    public void Dispose() => _window.Dispose();
}

// A text field that records a hotkey combination instead of typing.
internal sealed class HotKeyBox : TextBox
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetKeyState(int vKey);

    public event EventHandler ValueChanged;

    public string Value
    {
        get => _value;
        set
        {
            _value = HotKeySpec.Canonical(value);
            // A hotkey that does not parse leaves the field empty.
            Text = _value.Length == 0 ? "" : _value;
        }
    }

    private string _value = "";

    public HotKeyBox()
    {
        ShortcutsEnabled = false;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        BorderStyle = BorderStyle.FixedSingle;
        // A combination box, not a text field.
        Cursor = Cursors.Arrow;
    }

    // Every key but Tab is recorded; Tab keeps moving the focus.
    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) != Keys.Tab;

    /// <summary>
    /// Returning false keeps shortcuts such as Ctrl+C from being handled as commands, so they reach
    /// OnKeyDown and are recorded.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => false;

    /// <summary>
    /// The typed character is never inserted into the text.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) => e.Handled = true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        Keys key = e.KeyCode;
        if (key == Keys.Tab)
        {
            base.OnKeyDown(e);
            return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;

        // The key event carries no Windows-key flag, so it is read through
        // the left and right Windows virtual keys.
        bool win = (GetKeyState((int)Keys.LWin) & 0x8000) != 0
                   || (GetKeyState((int)Keys.RWin) & 0x8000) != 0;
        uint mods = (e.Control ? HotKeySpec.ModControl : 0)
                    | (e.Alt ? HotKeySpec.ModAlt : 0)
                    | (e.Shift ? HotKeySpec.ModShift : 0)
                    | (win ? HotKeySpec.ModWin : 0);

        // Backspace or Delete alone clears the field; with a modifier it is
        // a chord like any other.
        if ((key == Keys.Back || key == Keys.Delete) && mods == 0)
        {
            Set("");
            return;
        }
        if (HotKeySpec.IsModifierKey(key) || key == Keys.None)
            return; // still choosing
        if (mods == 0)
            return; // a chord needs a modifier
        Set(new HotKeySpec(mods, key).ToString());
    }

    private void Set(string v)
    {
        // The event fires only on a real change, not when the same chord is pressed again.
        if (v == _value)
            return;
        Value = v;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
