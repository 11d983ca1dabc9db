/*
 * Shows one of the three text tools at a time in a single window, and lets the user edit the
 * settings of all of them in a modal dialog. OpenFor picks the tool, and ShowTool fills the title
 * and summary from the loaded config. RunAsync sends the trimmed input with that tool's model and
 * system prompt through CreditsService, then puts the reply or the error message on screen. The
 * settings dialog saves a fresh config, applies the hotkeys again and raises Saved. The main
 * window then reloads the config from storage and raises ConfigChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenRouterGui
{
    /// <summary>One window for the three text tools: the current tool's title and settings, the
    /// text in, Run, and the result out.</summary>
    internal sealed class TextToolForm : Form
    {
        private readonly CreditsService _svc;
        private readonly HotKeyManager _hotkeys;
        /// <summary>
        /// Loaded in the constructor and replaced after each settings save. ShowTool and RunAsync
        /// read the entry for the tool in _kind from it.
        /// </summary>
        private TextToolsConfig _config;
        /// <summary>
        /// The tool on screen; it starts as Translate until OpenFor switches it.
        /// </summary>
        private TextToolKind _kind = TextToolKind.Translate;
        /// <summary>
        /// True while a request is pending, so Run clicks and hotkey runs are ignored until it
        /// ends.
        /// </summary>
        private bool _busy;

        private readonly Label _title = new Label();
        private readonly Label _summary = new Label();
        private readonly FlatButton _btnSettings = new FlatButton();
        private readonly TextBox _input = new TextBox();
        private readonly FlatButton _btnRun = new FlatButton();
        private readonly SpinnerControl _spinner = new SpinnerControl();
        private readonly Label _error = new Label();
        private readonly TextBox _output = new TextBox();
        private readonly FlatButton _btnCopy = new FlatButton();

        /// <summary>Raised after the settings were saved, so the Tools tab can show the new
        /// hotkeys.</summary>
        public event Action ConfigChanged;

        /// <summary>While false, closing the window by the user only hides it.</summary>
        public bool AllowExit { get; set; }

        public TextToolForm(CreditsService svc, HotKeyManager hotkeys)
        {
            _svc = svc;
            _hotkeys = hotkeys;
            // This form keeps its own copy of the settings and the dialog loads another one. Edits
            // only reach this form through the reload in OpenSettings.
            _config = svc.Settings.LoadTextTools();
            // Layout stays suspended while every control is built and resumes once at the end, so
            // the table is laid out with everything already in place.
            SuspendLayout();
            Text = "openRouterGUI - text tools";
            Font = new Font("Segoe UI", 9F);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 520);
            MinimumSize = new Size(480, 400);
            // If the icon cannot be taken from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The five rows are header, input, run row, output and Copy button. The three AutoSize
            // rows take their controls' height and the two 50 percent rows split the rest, so
            // input and output get equal height when the window is resized.
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Theme.Bg, Padding = new Padding(12) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Column 0 takes all spare width, which pushes the gear button in column 1 to the
            // right edge.
            var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var titles = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Theme.Bg, Margin = Padding.Empty };
            _title.AutoSize = true;
            _title.Font = new Font("Segoe UI Semibold", 14F);
            _title.Margin = Padding.Empty;
            _summary.AutoSize = true;
            _summary.ForeColor = Theme.Muted;
            _summary.Margin = Padding.Empty;
            titles.Controls.Add(_title);
            titles.Controls.Add(_summary);
            _btnSettings.IconName = "settings";
            _btnSettings.Size = new Size(36, 32);
            _btnSettings.Margin = Padding.Empty;
            _btnSettings.Anchor = AnchorStyles.Right;
            _btnSettings.Click += (s, e) => OpenSettings();
            header.Controls.Add(titles, 0, 0);
            header.Controls.Add(_btnSettings, 1, 0);
            page.Controls.Add(header, 0, 0);

            StyleBox(_input);
            _input.Margin = new Padding(0, 0, 0, 8);
            page.Controls.Add(_input, 0, 1);

            var runRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 8) };
            _btnRun.Text = "Run";
            _btnRun.IconName = "play";
            _btnRun.Kind = ButtonKind.Primary;
            _btnRun.Size = new Size(100, 30);
            _btnRun.Margin = new Padding(0, 0, 8, 0);
            // The handler awaits RunAsync, which catches request failures itself and shows them in
            // _error.
            _btnRun.Click += async (s, e) => await RunAsync();
            _spinner.Margin = new Padding(0, 1, 8, 0);
            _error.AutoSize = true;
            _error.ForeColor = Theme.Danger;
            _error.Margin = new Padding(0, 8, 0, 0);
            runRow.Controls.Add(_btnRun);
            runRow.Controls.Add(_spinner);
            runRow.Controls.Add(_error);
            page.Controls.Add(runRow, 0, 2);

            StyleBox(_output);
            // Read-only, so in this form only RunAsync changes the output; the Copy button copies
            // it.
            _output.ReadOnly = true;
            _output.Margin = new Padding(0, 0, 0, 8);
            page.Controls.Add(_output, 0, 3);

            _btnCopy.Text = "Copy";
            _btnCopy.IconName = "copy";
            _btnCopy.Size = new Size(100, 30);
            _btnCopy.Margin = Padding.Empty;
            _btnCopy.Click += (s, e) => CopyOutput();
            page.Controls.Add(_btnCopy, 0, 4);

            Controls.Add(page);
            // Filled before layout resumes, so the header is measured with the real title and
            // summary.
            ShowTool();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(true);

            Load += (s, e) => Theme.DarkTitleBar(this);
            FormClosing += (s, e) =>
            {
                // Only a user close is turned into a hide, as in the main window.
                if (e.CloseReason == CloseReason.UserClosing && !AllowExit)
                {
                    // Cancelling keeps the form and its state. Other close reasons, or AllowExit
                    // set to true, let it close.
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Shared setup for the input and output boxes. AcceptsReturn lets Enter insert a line
        /// break instead of going to a form-level button.
        /// </summary>
        private static void StyleBox(TextBox box)
        {
            box.Multiline = true;
            box.AcceptsReturn = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Dock = DockStyle.Fill;
            box.BackColor = Theme.Layer;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            Theme.DarkControl(box);
        }

        private void ShowTool()
        {
            // Example: Translate with its defaults (Input "auto", Output "en", no model) gives the
            // summary "Model: not set · auto-detect → English". An empty Output reads "same
            // language".
            TextToolSettings tool = _config.Get(_kind);
            _title.Text = TextToolKinds.Title(_kind);
            string from = tool.Input == "auto" ? "auto-detect" : LanguageCatalog.NameOf(tool.Input);
            string to = tool.Output.Length == 0 ? "same language" : LanguageCatalog.NameOf(tool.Output);
            _summary.Text = "Model: " + (tool.Model.Length == 0 ? "not set" : tool.Model) + " · " + from + " → " + to;
        }

        /// <summary>Switches to a tool and brings the window to the front. When the tool's global
        /// hotkey opened it, the clipboard's text becomes the input and the tool runs at once.</summary>
        public void OpenFor(TextToolKind kind, bool showHook)
        {
            // Calls that arrive after the form is disposed do nothing.
            if (IsDisposed) return;
            // The old error is cleared only when the tool changes, so reopening the same tool
            // keeps it visible.
            if (_kind != kind) _error.Text = "";
            _kind = kind;
            ShowTool();
            bool run = false;
            if (showHook)
            {
                // Reading the clipboard can throw, for instance while another program holds it
                // open. The failure is then logged and nothing runs, but the window is still
                // brought up.
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        _input.Text = Clipboard.GetText();
                        // Only text taken from the clipboard starts a run. When the clipboard has
                        // no text, the hotkey just opens the tool with its old input.
                        run = true;
                    }
                }
                catch (Exception ex) { Log.Write("text tools: clipboard failed: " + ex.Message); }
            }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            // The Win32 call that raises the window. Any exception from it is ignored, and
            // Activate runs either way.
            try { NativeMethods.SetForegroundWindow(Handle); } catch { }
            Activate();
            _input.Focus();
            if (run)
            {
                // Not awaited, so OpenFor returns at once; RunAsync shows its own errors in the
                // window.
                var ignored = RunAsync();
            }
        }

        private async Task RunAsync()
        {
            // An empty input does nothing, as in the chat; one request runs at a time.
            string text = _input.Text.Trim();
            // Repeat clicks during a request, and input that is blank after trimming, return
            // before any state changes.
            if (_busy || text.Length == 0) return;
            // Kind and settings are read once, so the request uses the tool shown when Run started
            // even if the user switches tools during the wait.
            TextToolKind kind = _kind;
            TextToolSettings tool = _config.Get(kind);
            _busy = true;
            _btnRun.Enabled = false;
            _spinner.Running = true;
            _error.Text = "";
            try
            {
                var messages = new List<ChatMessage> { new ChatMessage("user", text) };
                // The only message is the user's text; what the tool does comes from the system
                // prompt built from its kind and settings.
                string reply = await _svc.SendChatAsync(tool.Model, messages, TextToolKinds.SystemPrompt(kind, tool));
                // The form may have been disposed while the request was pending; in that case no
                // control is touched.
                if (IsDisposed) return;
                _output.Text = reply;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                _error.Text = ex.Message;
            }
            finally
            {
                // Reset even when the form is gone, so the flag cannot stay set. The controls are
                // only updated while the form exists.
                _busy = false;
                if (!IsDisposed)
                {
                    _btnRun.Enabled = true;
                    _spinner.Running = false;
                }
            }
        }

        private void CopyOutput()
        {
            // An empty result is not copied, so the clipboard keeps what it held.
            if (_output.Text.Length == 0) return;
            // A clipboard failure appears in the error label instead of being thrown.
            try { Clipboard.SetText(_output.Text); }
            catch (Exception ex) { _error.Text = "could not copy: " + ex.Message; }
        }

        private void OpenSettings()
        {
            // The dialog is modal and is disposed when ShowDialog returns.
            using (var dialog = new TextToolSettingsForm(_svc, _hotkeys))
            {
                // Saved can fire several times while the dialog stays open because of a hotkey
                // problem. Each time, the config is reloaded from storage, not taken from the
                // dialog.
                dialog.Saved += () =>
                {
                    _config = _svc.Settings.LoadTextTools();
                    _error.Text = "";
                    ShowTool();
                    // Raised after ShowTool, so listeners see this window already updated.
                    ConfigChanged?.Invoke();
                };
                dialog.ShowDialog(this);
            }
        }
    }

    /// <summary>The gear's window: model, languages and hotkey of each tool, with the problem that
    /// keeps a tool's hotkey from working on its row.</summary>
    internal sealed class TextToolSettingsForm : Form
    {
        private readonly CreditsService _svc;
        private readonly HotKeyManager _hotkeys;
        /// <summary>
        /// One row of editors per tool, added in the order of TextToolKinds.All; Save and
        /// ShowProblems walk this map.
        /// </summary>
        private readonly Dictionary<TextToolKind, Row> _rows = new Dictionary<TextToolKind, Row>();

        /// <summary>Raised after each save, whether or not a hotkey had a problem.</summary>
        public event Action Saved;

        public TextToolSettingsForm(CreditsService svc, HotKeyManager hotkeys)
        {
            _svc = svc;
            _hotkeys = hotkeys;
            // The dialog's own copy of the config. The row editors start from it, and the Load
            // handler applies its hotkeys.
            TextToolsConfig config = svc.Settings.LoadTextTools();
            SuspendLayout();
            Text = "Text tool settings";
            Font = new Font("Segoe UI", 9F);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The dialog sizes itself to the table instead of using a fixed client size.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Column 0 holds the tool names and columns 1 to 4 the editors; row 0 is the header.
            var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 5, BackColor = Theme.Bg, Padding = new Padding(12), Dock = DockStyle.Fill };
            string[] headers = { "", "Model", "Text language", "Result language", "Hotkey" };
            for (int i = 0; i < headers.Length; i++)
            {
                table.Controls.Add(new Label { Text = headers[i], AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 8, 4) }, i, 0);
            }
            // Each tool takes two rows, its editors and then its problem label. With three tools,
            // r runs 1, 3 and 5, and the buttons land in row 7.
            int r = 1;
            foreach (TextToolKind kind in TextToolKinds.All)
            {
                TextToolSettings tool = config.Get(kind);
                // Model is an editable drop-down, so a typed id is kept; Input and Output are
                // fixed lists. The model list starts empty and is filled once the id cache has
                // loaded.
                var row = new Row
                {
                    Model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 240, Text = tool.Model },
                    Input = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 },
                    Output = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 },
                    Hotkey = new HotKeyBox { Width = 140, Value = tool.Hotkey },
                    Problem = new Label { AutoSize = true, ForeColor = Theme.Danger, Margin = new Padding(0, 0, 0, 10) },
                };
                row.Model.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                row.Model.AutoCompleteSource = AutoCompleteSource.ListItems;
                row.Input.Items.AddRange(LangItem.Inputs().ToArray());
                LangItem.Select(row.Input, tool.Input);
                // Only the translation needs a result language of its own.
                row.Output.Items.AddRange(LangItem.Outputs(kind != TextToolKind.Translate).ToArray());
                LangItem.Select(row.Output, tool.Output);
                foreach (ComboBox box in new[] { row.Model, row.Input, row.Output })
                {
                    box.FlatStyle = FlatStyle.Flat;
                    box.BackColor = Theme.Layer;
                    box.ForeColor = Theme.Text;
                    box.Margin = new Padding(0, 0, 8, 2);
                    Theme.DarkControl(box);
                }
                row.Hotkey.Margin = new Padding(0, 0, 0, 2);
                table.Controls.Add(new Label { Text = TextToolKinds.Title(kind), AutoSize = true, Margin = new Padding(0, 4, 12, 2) }, 0, r);
                table.Controls.Add(row.Model, 1, r);
                table.Controls.Add(row.Input, 2, r);
                table.Controls.Add(row.Output, 3, r);
                table.Controls.Add(row.Hotkey, 4, r);
                // The problem label spans the four editor columns under its tool.
                table.Controls.Add(row.Problem, 1, r + 1);
                table.SetColumnSpan(row.Problem, 4);
                _rows[kind] = row;
                r += 2;
            }

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Anchor = AnchorStyles.Right, Margin = new Padding(0, 6, 0, 0) };
            var save = new FlatButton { Text = "Save", IconName = "save", Kind = ButtonKind.Primary, Size = new Size(96, 30), Margin = new Padding(0, 0, 8, 0) };
            save.Click += (s, e) => Save();
            // Cancel carries DialogResult.Cancel and closes the dialog by itself. Save has no
            // DialogResult, so Save decides whether to close.
            var cancel = new FlatButton { Text = "Cancel", IconName = "x", Size = new Size(96, 30), Margin = Padding.Empty, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 0, r);
            table.SetColumnSpan(buttons, 5);
            Controls.Add(table);
            CancelButton = cancel;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(true);

            // On Load, the hotkeys of the stored config are applied at once and any problems are
            // shown per row. The model ids are then fetched asynchronously.
            Load += async (s, e) =>
            {
                Theme.DarkTitleBar(this);
                // The stored hotkeys' current problems, such as one that does not parse.
                ShowProblems(ApplyHotkeys(config));
                await ModelIdCache.EnsureLoadedAsync(_svc);
                // The dialog may have been cancelled and disposed while the ids were loading.
                if (IsDisposed) return;
                foreach (Row row in _rows.Values)
                {
                    // The model text is saved before the items are added and written back
                    // afterwards, so the stored or typed id stays in the box.
                    string typed = row.Model.Text;
                    row.Model.Items.AddRange(ModelIdCache.Ids.Cast<object>().ToArray());
                    row.Model.Text = typed;
                }
            };
        }

        /// <summary>
        /// Returns each tool's hotkey problem keyed by kind; an empty map means no hotkey had a
        /// problem.
        /// </summary>
        private Dictionary<TextToolKind, string> ApplyHotkeys(TextToolsConfig config)
        {
            try
            {
                return _hotkeys.Apply(config);
            }
            catch (Exception ex)
            {
                // Nothing could be registered: every tool with a hotkey has that problem.
                Log.Write("text tools: hotkeys failed: " + ex.Message);
                // Example: if Apply throws while Translate and Rewrite have hotkeys and Proofread
                // has none, those two get the exception message and Proofread gets no entry.
                return TextToolKinds.All.Where(k => config.Get(k).Hotkey.Length > 0)
                    .ToDictionary(k => k, k => ex.Message);
            }
        }

        private void ShowProblems(Dictionary<TextToolKind, string> problems)
        {
            // Every row is written, so a row with no entry loses its earlier problem text.
            foreach (var pair in _rows)
            {
                pair.Value.Problem.Text = problems.TryGetValue(pair.Key, out string problem) ? problem : "";
            }
        }

        private void Save()
        {
            // Starts from a fresh config with defaults and overwrites every field of every row, so
            // nothing from the stored config carries over.
            var config = new TextToolsConfig();
            foreach (var pair in _rows)
            {
                TextToolSettings tool = config.Get(pair.Key);
                // Trimmed; an empty id is stored as is and shows as "not set" in the tool window.
                tool.Model = pair.Value.Model.Text.Trim();
                tool.Input = LangItem.CodeOf(pair.Value.Input);
                tool.Output = LangItem.CodeOf(pair.Value.Output);
                tool.Hotkey = pair.Value.Hotkey.Value;
            }
            // Stored before the hotkeys are applied, so a hotkey that fails is still kept and its
            // problem shows again next time.
            _svc.Settings.SaveTextTools(config);
            var problems = ApplyHotkeys(config);
            ShowProblems(problems);
            // Raised before the close decision, so listeners reload even when the dialog stays
            // open.
            Saved?.Invoke();
            // The window stays open while a hotkey has a problem.
            if (problems.Count == 0)
            {
                // Setting DialogResult on a modal dialog closes it and returns from ShowDialog.
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// The editors of one tool's row, plus the label for its hotkey problem.
        /// </summary>
        private sealed class Row
        {
            public ComboBox Model, Input, Output;
            public HotKeyBox Hotkey;
            public Label Problem;
        }
    }
}
