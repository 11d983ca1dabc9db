/*
 * Runs a Windows tray application for OpenRouter credits, models and text tools, with helpers for
 * logging, console handling and native window calls. TrayContext owns the app's lifetime: its
 * constructor builds the main form, the text-tool window, the global hotkeys, the tray icon and
 * its menu, and then starts a background watcher thread and a model-check timer. Work from other
 * threads, such as the wait-handle watcher and system theme events, is posted to the UI thread
 * through one hidden control. ExitApp tears everything down once, guarded by a volatile flag that
 * every callback checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OpenRouterGui {
static class NativeMethods {
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
}
enum ButtonKind { Normal, Primary, Tab }
enum ToastKind { Loading, Success, Info, Error }
enum TextToolKind { Translate, Check, Polish }

// Appends one timestamped line to %LOCALAPPDATA%\openRouterGUI\openRouterGUI.log.
// Called from catch blocks, threads and the unhandled-exception handler, so it never throws.
static class Log {
    /// <summary>
    /// Serializes appends so lines from different threads do not interleave within the shared file.
    /// </summary>
    static readonly object Gate = new object();

    public static void Write(string message) {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openRouterGUI");
            Directory.CreateDirectory(dir);
            // Uses the invariant culture with milliseconds, so timestamps read the same on any
            // locale.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
                + " " + message + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(dir, "openRouterGUI.log"), line, new System.Text.UTF8Encoding(false));
        } catch { }
    }
}

// The console around both modes: UTF-8 output for the CLI, no console for the GUI.
static class ConsoleHost {
    [DllImport("kernel32.dll")] static extern bool FreeConsole();

    // Returns the action that puts the previous output encoding back.
    public static Action Prepare() {
        // Saved before the change so the returned action can restore it; setting the encoding can
        // throw when no console is attached, and that is ignored.
        System.Text.Encoding previous = Console.OutputEncoding;
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch { }
        return () => { try { Console.OutputEncoding = previous; } catch { } };
    }

    public static void DetachForGui() {
        try { FreeConsole(); } catch { }
    }
}

// ---------------- TrayContext ---------------------------------------------
sealed class TrayContext : ApplicationContext {
    const string Caption = AppInfo.Name;
    readonly CreditsService _svc;
    readonly MainForm _form;
    readonly TextToolForm _tools;
    readonly HotKeyManager _hotkeys;
    readonly NotifyIcon _notify;
    readonly ContextMenuStrip _menu;
    /// <summary>
    /// Hidden control whose handle belongs to the UI thread; BeginInvoke on it runs callbacks
    /// there.
    /// </summary>
    readonly Control _sync;              // UI-thread handle for marshalling
    readonly EventWaitHandle _showEvent;
    readonly ToastWindow _toast = new ToastWindow();
    readonly System.Windows.Forms.Timer _checkTimer = new System.Windows.Forms.Timer { Interval = 5000 };
    Icon _trayIcon;
    bool _checking;
    /// <summary>
    /// Volatile because the watcher thread reads it while the UI thread sets it.
    /// </summary>
    volatile bool _exiting;

    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    public TrayContext(EventWaitHandle showEvent, CreditsService svc) {
        _showEvent = showEvent;
        _svc = svc;
        _sync = new Control();
        // BeginInvoke needs a handle, and creating it here ties it to the constructing UI thread
        // before any other thread posts to it.
        _ = _sync.Handle; // force creation of the window handle
        _form = new MainForm(svc);

        _hotkeys = new HotKeyManager();
        _tools = new TextToolForm(svc, _hotkeys);
        // The form and the tray menu open a tool with showHook false, while a hotkey press passes
        // true.
        _form.ToolRequested += k => _tools.OpenFor(k, showHook: false);
        _hotkeys.ToolPressed += k => _tools.OpenFor(k, showHook: true);

        // Null failures, because only a configuration change is being shown here and no
        // registration result is passed.
        _tools.ConfigChanged += () => _form.ShowToolHotkeys(svc.Settings.LoadTextTools(), null);

        int iconPx = Icons.Px(16, 96);
        Color iconColor = Color.FromArgb(48, 48, 48);

        _menu = new ContextMenuStrip();
        _menu.Items.Add(new ToolStripMenuItem(AppInfo.Name + " " + AppInfo.Version) { Enabled = false });
        _menu.Items.Add(Entry("Show openRouterGUI", "wallet", (s, e) => _form.ShowAndActivate(), iconColor, iconPx));
        _menu.Items.Add(Entry("Refresh balance", "refresh-cw",
            async (s, e) => await _form.RefreshBalanceAsync(), iconColor, iconPx));
        _menu.Items.Add(new ToolStripSeparator());
        foreach (TextToolKind kind in TextToolKinds.All) {
            // Each menu closure keeps its own kind.
            TextToolKind k = kind;
            _menu.Items.Add(Entry(TextToolKinds.Title(k), TextToolKinds.IconName(k),
                (s, e) => _tools.OpenFor(k, showHook: false), iconColor, iconPx));
        }
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Entry("Exit", "x", (s, e) => ExitApp(), iconColor, iconPx));

        _notify = new NotifyIcon { Text = "openRouterGUI - credits, models, chat and text tools", ContextMenuStrip = _menu };
        ApplyTrayIcon();
        _notify.MouseUp += OnMouseUp;
        _notify.MouseDoubleClick += OnDoubleClick;
        _notify.Visible = true;

        // Register the text-tool hotkeys. Failure to register one must not block startup.
        try {
            TextToolsConfig cfg = svc.Settings.LoadTextTools();
            // Returns each kind whose hotkey could not be registered along with its message; all
            // tools registered when it is empty.
            Dictionary<TextToolKind, string> failures = _hotkeys.Apply(cfg);
            _form.ShowToolHotkeys(cfg, failures);
            if (failures.Count > 0) {
                // For example, two failures give "Title: message; Title: message" in one toast and
                // one log line.
                string detail = string.Join("; ", failures.Select(
                    f => TextToolKinds.Title(f.Key) + ": " + f.Value));
                Log.Write("hotkeys not registered: " + detail);
                try { _toast.ShowToast(ToastKind.Error, Caption, "Hotkey not registered", detail, 8000); }
                catch (Exception tex) { Log.Write("toast failed: " + tex.Message); }
            }
        } catch (Exception ex) { Log.Write("hotkeys failed: " + ex.Message); }

        SystemEvents.UserPreferenceChanged += OnPreferenceChanged;

        // Listen for "show" requests signalled through the wait handle.
        Thread watcher = new Thread(WaitForShowSignal) { IsBackground = true, Name = "show-signal" };
        watcher.Start();

        _checkTimer.Tick += async (s, e) => {
            // The first tick comes 5000 ms after start; from then on checks run every 300000 ms
            // (five minutes).
            _checkTimer.Interval = 5 * 60 * 1000;
            await RunCheckAsync();
        };
        _checkTimer.Start();
        // Closing the main window ends the app; during ExitApp the flag stops it from running
        // twice.
        _form.FormClosed += (s, e) => { if (!_exiting) ExitApp(); };
        _form.Show();
    }

    /// <summary>
    /// A DWORD value of 1 means light; a missing key, a non-int value or any error counts as dark.
    /// </summary>
    static bool TaskbarIsLight() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) {
                object v = key == null ? null : key.GetValue("SystemUsesLightTheme");
                return v is int && (int)v == 1;
            }
        } catch { return false; }
    }

    /// <summary>
    /// If the resource is missing or loading fails, the current icon stays in place.
    /// </summary>
    void ApplyTrayIcon() {
        string resource = TaskbarIsLight() ? "trayicon-light.png" : "trayicon.png";
        Icon fresh = null;
        try {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                if (s == null) return;
                using (Bitmap bmp = new Bitmap(s)) {
                    Size size = SystemInformation.SmallIconSize;
                    using (Bitmap small = new Bitmap(bmp, size)) {
                        // GetHicon creates a native icon handle; the clone is a managed copy, so
                        // the handle can be destroyed in the finally block.
                        IntPtr h = small.GetHicon();
                        try { fresh = (Icon)Icon.FromHandle(h).Clone(); }
                        finally { DestroyIcon(h); }
                    }
                }
            }
        } catch (Exception ex) { Log.Write("tray icon failed: " + ex.Message); return; }

        // The old icon is disposed only after the tray shows the new one, so the tray never holds
        // a disposed icon.
        Icon old = _trayIcon;
        _trayIcon = fresh;
        _notify.Icon = fresh;
        if (old != null) old.Dispose();
    }

    void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) {
        if (_exiting) return;
        // The handler is posted to the UI thread, and _exiting is checked again in case exit
        // begins before the post runs.
        try { _sync.BeginInvoke(new Action(() => { if (!_exiting) ApplyTrayIcon(); })); }
        catch { }
    }

    void OnMouseUp(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        DateTime now = DateTime.UtcNow;
        // With a 500 ms double-click time, a second release 300 ms after the first closes the menu
        // the first one opened and shows the form; resetting to MinValue makes a third click start
        // over.
        if ((now - _lastLeftUp).TotalMilliseconds <= SystemInformation.DoubleClickTime) {
            _lastLeftUp = DateTime.MinValue;
            try { _menu.Close(); } catch { }
            _form.ShowAndActivate();
            return;
        }
        _lastLeftUp = now;
        try {
            // A left single-click opens the same context menu as a right-click through
            // NotifyIcon's non-public ShowContextMenu; if that method is not found, nothing
            // happens.
            MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mi != null) mi.Invoke(_notify, null);
        } catch (Exception ex) { Log.Write("ShowContextMenu failed: " + ex.Message); }
    }

    void OnDoubleClick(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left || _exiting) return;
        try { _menu.Close(); } catch { }
        _form.ShowAndActivate();
    }

    /// <summary>
    /// Time of the last left release; MinValue means no click is waiting to pair.
    /// </summary>
    DateTime _lastLeftUp = DateTime.MinValue;

    void WaitForShowSignal() {
        while (!_exiting) {
            try {
                // The 500 ms timeout lets the loop notice _exiting within half a second even
                // without a signal.
                if (!_showEvent.WaitOne(500)) continue;
                if (_exiting) break;
                _sync.BeginInvoke(new Action(() => { if (!_exiting) _form.ShowAndActivate(); }));
            } catch { break; }
        }
    }

    async Task RunCheckAsync() {
        // The flag stops overlapping checks if one lasts longer than the timer interval; ticks run
        // on the UI thread, so a plain bool is enough.
        if (_checking || _exiting) return;
        _checking = true;
        try {
            List<string> fresh = await _svc.CheckNewModelsAsync();
            if (_exiting || fresh.Count == 0) return;
            _form.MarkModelsStale(fresh);
            string names = string.Join(", ", fresh.Take(3));
            // For five models a to e the body reads "5 new OpenRouter models: a, b, c and 2 more";
            // one model gives "1 new OpenRouter model: a".
            string more = fresh.Count > 3 ? " and " + (fresh.Count - 3) + " more" : "";
            string body = fresh.Count + " new OpenRouter model" + (fresh.Count == 1 ? "" : "s") + ": " + names + more;
            try { _toast.ShowToast(ToastKind.Info, Caption, "New models", body, 8000); }
            catch (Exception ex) { Log.Write("toast failed: " + ex.Message); }
        } catch (Exception ex) { Log.Write("model check failed: " + ex.Message); }
        finally { _checking = false; }
    }

    void ExitApp() {
        if (_exiting) return;
        _exiting = true;
        Log.Write("exit requested");
        // This static event is removed first so a theme change during teardown cannot post work to
        // disposed objects.
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        _checkTimer.Stop(); _checkTimer.Dispose();
        _notify.Visible = false; _notify.Dispose();
        _menu.Dispose();
        if (_trayIcon != null) _trayIcon.Dispose();
        try { _toast.Close(); _toast.Dispose(); } catch { }
        _showEvent.Set(); // unblock the watcher thread so it exits
        try { _hotkeys.Dispose(); } catch { } // unregister while its window still runs
        try { _tools.AllowExit = true; _tools.Close(); _tools.Dispose(); } catch { }
        try { _form.AllowExit = true; _form.Close(); _form.Dispose(); } catch { }
        _sync.Dispose();
        // The message loop ends only after every window and handle above has been released.
        ExitThread();
    }

    protected override void Dispose(bool disposing) {
        // This covers disposal without ExitApp; hiding the icon first keeps it from staying in the
        // notification area.
        if (disposing && !_exiting) {
            _exiting = true;
            try { _notify.Visible = false; _notify.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }

    // Builds a menu entry with its context-menu icon. iconColor/iconPx are the
    // monochrome glyph colour and the pixel size it is rendered at.
    static ToolStripMenuItem Entry(string text, string icon, EventHandler click, Color iconColor, int iconPx) {
        ToolStripMenuItem mi = new ToolStripMenuItem(text) {
            Image = Icons.Get(icon, iconColor, iconPx)
        };
        mi.Click += click;
        return mi;
    }
}
}
