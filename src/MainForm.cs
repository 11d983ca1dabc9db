/*
 * Builds and runs the application's main window, which has four views (credits, models, chat and
 * tools) stacked in one body panel and switched by SelectView from the header tabs or Ctrl+1 to
 * Ctrl+4. All data comes from the CreditsService passed to the constructor: the balance is shown
 * from a cached snapshot on first show and then refreshed live, by the Refresh button and by a
 * ten-minute timer. Models are fetched lazily the first time the models or chat view opens, and
 * are filtered and sorted into a row list that a virtual-mode grid reads by index; the same list
 * fills the chat model box. Chat keeps the whole conversation in memory and sends it with every
 * request, using a generation counter so replies that arrive after "New conversation" are dropped.
 * Closing or minimizing the window only hides it until AllowExit is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenRouterGui
{
    /// <summary>
    /// Owns every control, font and timer of the window; the async handlers all run on the UI
    /// thread, so the plain bool flags below are read and written from one thread only.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Page opened by the "Open OpenRouter..." button on the credits view.
        /// </summary>
        private const string CreditsUrl = "https://openrouter.ai/settings/credits";

        private readonly CreditsService _svc;
        /// <summary>
        /// Tab buttons and their views are parallel arrays: index 0 is credits, 1 models, 2 chat
        /// and 3 tools, matching the Ctrl+1 to Ctrl+4 shortcuts.
        /// </summary>
        private readonly FlatButton[] _tabs = new FlatButton[4];
        private readonly Panel[] _views = new Panel[4];
        /// <summary>
        /// Index of the visible view; MarkModelsStale reads it to decide whether to reload models
        /// at once.
        /// </summary>
        private int _currentView;

        // credits
        private readonly Label _keyChip = new Label();
        /// <summary>
        /// Kept so the balance card can be reached after construction; the card's own SizeChanged
        /// handler sizes the note label.
        /// </summary>
        private CardPanel _balanceCard;
        private readonly Label _remaining = new Label();
        private readonly Label _remainingNote = new Label();
        private readonly Label _usageDaily = new Label();
        private readonly Label _usageWeekly = new Label();
        private readonly Label _usageMonthly = new Label();
        private readonly Label _usageTotal = new Label();
        private readonly FlatButton _btnRefresh = new FlatButton();
        private readonly TextBox _apiKeyBox = new TextBox();
        private readonly TextBox _mgmtKeyBox = new TextBox();
        private readonly Label _apiHint = new Label();
        private readonly Label _mgmtHint = new Label();
        /// <summary>
        /// 10 * 60 * 1000 ms is ten minutes between automatic balance refreshes; the timer is only
        /// started in OnFirstShown.
        /// </summary>
        private readonly System.Windows.Forms.Timer _balanceTimer = new System.Windows.Forms.Timer { Interval = 10 * 60 * 1000 };
        /// <summary>
        /// 0 when idle, 1 while a balance refresh runs; swapped with Interlocked.Exchange so a
        /// timer tick, a button click and a key save cannot start overlapping refreshes.
        /// </summary>
        private int _refreshing;

        // models
        private readonly TextBox _search = new TextBox();
        private readonly Label _modelsStatus = new Label();
        private readonly BufferedGrid _grid = new BufferedGrid();
        private readonly FlatButton _btnReload = new FlatButton();
        /// <summary>
        /// Set once a model list has been received; MarkModelsStale clears it so the next visit
        /// fetches again.
        /// </summary>
        private bool _modelsLoaded;
        /// <summary>
        /// Stops a second fetch from starting while one is still awaited.
        /// </summary>
        private bool _modelsLoading;
        /// <summary>
        /// Full list from the service; only LoadModelsAsync replaces it.
        /// </summary>
        private List<ModelRow> _allModels = new List<ModelRow>();
        /// <summary>
        /// Filtered and sorted copy of _allModels; the virtual grid's row index is an index into
        /// this list.
        /// </summary>
        private List<ModelRow> _viewRows = new List<ModelRow>();
        /// <summary>
        /// -1 means the default order (favorites first, then by Id); 0 to 5 are grid column indexes
        /// chosen by clicking a header.
        /// </summary>
        private int _sortCol = -1;
        private bool _sortAsc = true;

        // chat
        private readonly ComboBox _chatModel = new ComboBox();
        private readonly RichTextBox _log = new RichTextBox();
        private readonly TextBox _input = new TextBox();
        private readonly FlatButton _btnSend = new FlatButton();
        /// <summary>
        /// Every turn of the current chat, oldest first; the whole list is sent with each request.
        /// </summary>
        private readonly List<Turn> _conversation = new List<Turn>();
        /// <summary>
        /// True while a request is awaited; SendChatAsync returns early while it is set.
        /// </summary>
        private bool _chatBusy;
        /// <summary>
        /// Bumped by NewConversation; a pending send captures the value and drops its result when
        /// the number no longer matches.
        /// </summary>
        private int _chatGeneration;

        // tools
        private readonly Label[] _toolHotkeys = new Label[3];
        /// <summary>
        /// Raised with the tool's kind when its button on the tools view is clicked; the window
        /// itself does nothing else with the click.
        /// </summary>
        public event Action<TextToolKind> ToolRequested;

        /// <summary>
        /// Shared fonts created in the constructor and disposed in the Disposed handler.
        /// </summary>
        private Font _boldFont;
        private Font _smallFont;
        private Font _bigFont;
        // The chat log's fonts, one per size and style, shared by every piece of the log.
        private readonly Dictionary<(float, FontStyle), Font> _logFonts = new Dictionary<(float, FontStyle), Font>();

        /// <summary>
        /// Layout is built between SuspendLayout and ResumeLayout so the nested panels are measured
        /// once; the Build methods read the fonts created just above, so they must run after them.
        /// </summary>
        public MainForm(CreditsService svc)
        {
            _svc = svc;
            SuspendLayout();
            Text = AppInfo.Name;
            Font = new Font("Segoe UI", 9F);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 620);
            MinimumSize = new Size(660, 520);
            KeyPreview = true;
            // Takes the icon of the running executable; any failure is ignored and the window
            // keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _boldFont = new Font(Font, FontStyle.Bold);
            _smallFont = new Font("Segoe UI", 8.25F);
            _bigFont = new Font("Segoe UI Semibold", 22F);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Bg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // One full-width column over three rows: a 44 px header, a body that takes all
            // remaining height and a 28 px footer.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            root.Controls.Add(BuildHeader(), 0, 0);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 0, 12, 8) };
            // The order here fixes each view's index, which must match the tab order in
            // BuildHeader and the shortcuts in ProcessCmdKey.
            _views[0] = BuildCreditsView();
            _views[1] = BuildModelsView();
            _views[2] = BuildChatView();
            _views[3] = BuildToolsView();
            foreach (var v in _views)
            {
                // All four views fill the same body panel; SelectView keeps exactly one of them
                // visible.
                v.Dock = DockStyle.Fill;
                body.Controls.Add(v);
            }
            root.Controls.Add(body, 0, 1);

            root.Controls.Add(BuildFooter(), 0, 2);
            Controls.Add(root);

            // Shows the credits view first; index 0 starts no model loading.
            SelectView(0);
            // Layout sizes above are written for 96 DPI and are scaled by the monitor DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(true);

            // The tick awaits the refresh; a tick that arrives while another refresh is running
            // returns at once because of the _refreshing guard.
            _balanceTimer.Tick += async (s, e) => { await RefreshBalanceAsync(); };
            // Runs once the handle exists, so the dark title bar can be applied and ScaleGrid can
            // read the window's real DPI.
            Load += (s, e) =>
            {
                Theme.DarkTitleBar(this);
                ScaleGrid();
            };
            // OnFirstShown unsubscribes itself, so its work happens only on the first show.
            Shown += OnFirstShown;
            FormClosing += OnFormClosing;
            // Releases the timer and every font the form created, including all cached chat-log
            // fonts.
            Disposed += (s, e) =>
            {
                _balanceTimer.Dispose();
                if (_boldFont != null) _boldFont.Dispose();
                if (_smallFont != null) _smallFont.Dispose();
                if (_bigFont != null) _bigFont.Dispose();
                foreach (Font font in _logFonts.Values) font.Dispose();
            };
        }

        // --- widget helpers --------------------------------------------------------------------

        private Label MakeLabel(string text, Color color, Font font = null)
        {
            // Auto-sized, transparent label with no margin; the font falls back to the form font
            // when none is given.
            return new Label
            {
                Text = text,
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = true,
                Font = font ?? Font,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Gives a text box the flat dark look used by every input on the window.
        /// </summary>
        private static void StyleTextBox(TextBox tb)
        {
            tb.BackColor = Theme.Bg;
            tb.ForeColor = Theme.Text;
            tb.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// All buttons made here are 30 px tall with an 8 px gap to the right; callers override
        /// Margin where a button ends a row.
        /// </summary>
        private FlatButton MakeButton(string text, int width, ButtonKind kind = ButtonKind.Normal, string icon = "")
        {
            return new FlatButton
            {
                Text = text,
                Kind = kind,
                IconName = icon,
                Size = new Size(width, 30),
                Margin = new Padding(0, 0, 8, 0)
            };
        }

        // --- header and footer -----------------------------------------------------------------

        private Control BuildHeader()
        {
            // Tabs take the stretching left column, the key chip sits in the auto-sized right
            // column.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Theme.Bg,
                Margin = Padding.Empty,
                Padding = new Padding(12, 6, 12, 0)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var tabsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Theme.Bg,
                Margin = Padding.Empty
            };
            string[] names = { "Credits", "Models", "Chat", "Tools" };
            string[] icons = { "wallet", "boxes", "message-square", "wrench" };
            // Creates the four tab buttons in the same order as the views array.
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop counter because a C# for-loop variable is shared by all
                // iterations; capturing i would make every tab select view 4.
                int idx = i;
                var tab = new FlatButton
                {
                    Text = names[i],
                    IconName = icons[i],
                    Kind = ButtonKind.Tab,
                    Size = new Size(108, 34),
                    Margin = new Padding(0, 0, 4, 0),
                    TabStop = true
                };
                tab.Click += (s, e) => SelectView(idx);
                _tabs[i] = tab;
                tabsPanel.Controls.Add(tab);
            }
            header.Controls.Add(tabsPanel, 0, 0);

            // Starts red with "no key" until RefreshKeyStatus reports the stored key.
            _keyChip.AutoSize = true;
            _keyChip.Text = "no key";
            _keyChip.ForeColor = Theme.Danger;
            _keyChip.BackColor = Theme.Layer;
            _keyChip.Padding = new Padding(10, 4, 10, 4);
            _keyChip.Anchor = AnchorStyles.Right;
            _keyChip.Margin = new Padding(0, 0, 0, 4);
            _keyChip.Font = _smallFont ?? Font;
            header.Controls.Add(_keyChip, 1, 0);
            return header;
        }

        private Control BuildFooter()
        {
            // Footer flows left to right without wrapping; the Paint handler below draws its top
            // border.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Theme.Bg,
                Padding = new Padding(12, 5, 12, 0),
                Margin = Padding.Empty
            };
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Stroke))
                {
                    // One-pixel separator line across the top edge of the footer.
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
                }
            };
            // Reads like "name version · holder · ", with a literal "(c)" in the holder replaced
            // by the © sign.
            var author = MakeLabel(AppInfo.Name + " " + AppInfo.Version + " · " + AppInfo.CopyrightHolder.Replace("(c)", "©") + " · ", Theme.Muted, _smallFont);
            // The visible text is the footer address with its scheme prefix removed; all three
            // link colours are the accent so it never turns into a visited colour.
            var link = new LinkLabel
            {
                Text = "https://apps.example".Replace("https://", ""),
                AutoSize = true,
                Font = _smallFont ?? Font,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.Accent,
                VisitedLinkColor = Theme.Accent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            link.LinkClicked += (s, e) => OpenUrl("https://apps.example");
            footer.Controls.Add(author);
            footer.Controls.Add(link);
            return footer;
        }

        // --- credits tab -----------------------------------------------------------------------

        private static void SetCue(TextBox tb, string cue)
        {
            // The cue banner message needs a real window handle; before the handle exists the call
            // is deferred to HandleCreated, and because that handler stays attached the cue is set
            // again if the handle is recreated. Any exception from the native call is swallowed.
            if (tb.IsHandleCreated)
            {
                try { SendMessage(tb.Handle, 0x1501, IntPtr.Zero, cue); } catch { }  // EM_SETCUEBANNER
            }
            else
            {
                tb.HandleCreated += (s, e) =>
                {
                    try { SendMessage(tb.Handle, 0x1501, IntPtr.Zero, cue); } catch { }
                };
            }
        }

        /// <summary>
        /// Builds the credits view: a balance card over a keys card, inside a scrolling outer
        /// panel.
        /// </summary>
        private Panel BuildCreditsView()
        {
            // The page below is docked to the top and grows with its content, so this outer panel
            // scrolls when the window is shorter than the cards.
            var outer = new Panel { AutoScroll = true, BackColor = Theme.Bg };
            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                BackColor = Theme.Bg,
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // balance card
            var card = new CardPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16), Margin = new Padding(0, 0, 0, 10) };
            _balanceCard = card;
            var inner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Theme.Layer, Margin = Padding.Empty };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // Caption and large balance number side by side on one line.
            var topRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Layer, Margin = new Padding(0, 0, 0, 2) };
            var remainingLabel = MakeLabel("Remaining balance", Theme.Muted);
            // The 16 px top margin lowers the small caption so it sits beside the 22 pt number
            // rather than at its top.
            remainingLabel.Margin = new Padding(0, 16, 14, 0);
            _remaining.AutoSize = true;
            _remaining.Text = "--";
            _remaining.Font = _bigFont ?? Font;
            _remaining.ForeColor = Theme.Text;
            _remaining.BackColor = Color.Transparent;
            _remaining.Margin = Padding.Empty;
            topRow.Controls.Add(remainingLabel);
            topRow.Controls.Add(_remaining);
            inner.Controls.Add(topRow);

            _remainingNote.AutoSize = true;
            _remainingNote.Text = "";
            _remainingNote.Font = _smallFont ?? Font;
            _remainingNote.ForeColor = Theme.Muted;
            _remainingNote.BackColor = Color.Transparent;
            _remainingNote.Margin = new Padding(0, 0, 0, 12);
            inner.Controls.Add(_remainingNote);

            // Four equal 25% columns for today, last 7 days, this month and total.
            var usageRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, RowCount = 1, BackColor = Theme.Layer, Margin = new Padding(0, 0, 0, 12) };
            for (int i = 0; i < 4; i++)
            {
                usageRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            // The column index passed to UsageCell decides which outer margins are removed.
            usageRow.Controls.Add(UsageCell("Today", _usageDaily, 0), 0, 0);
            usageRow.Controls.Add(UsageCell("Last 7 days", _usageWeekly, 1), 1, 0);
            usageRow.Controls.Add(UsageCell("This month", _usageMonthly, 2), 2, 0);
            usageRow.Controls.Add(UsageCell("Total used", _usageTotal, 3), 3, 0);
            inner.Controls.Add(usageRow);

            var buttonRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Layer, Margin = Padding.Empty };
            _btnRefresh.Text = "Refresh";
            _btnRefresh.IconName = "refresh-cw";
            _btnRefresh.Kind = ButtonKind.Primary;
            _btnRefresh.Size = new Size(110, 30);
            _btnRefresh.Margin = new Padding(0, 0, 8, 0);
            // Manual refresh; shares the re-entry guard with the timer.
            _btnRefresh.Click += async (s, e) => await RefreshBalanceAsync();
            var btnTop = MakeButton("Open OpenRouter...", 180, ButtonKind.Normal, "external-link");
            btnTop.Click += (s, e) => OpenUrl(CreditsUrl);
            buttonRow.Controls.Add(_btnRefresh);
            buttonRow.Controls.Add(btnTop);
            inner.Controls.Add(buttonRow);

            card.Controls.Add(inner);
            // Caps the note's width so long messages wrap inside the card. For example a 400 px
            // card with 16 px padding on each side gives 400 - 32 - 4 = 364 px; the width never
            // drops below 100 px.
            card.SizeChanged += (s, e) =>
            {
                _remainingNote.MaximumSize = new Size(Math.Max(100, card.Width - card.Padding.Horizontal - 4), 0);
            };
            page.Controls.Add(card);

            // keys card
            var keyCard = new CardPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 12, 16, 14), Margin = Padding.Empty };
            // Two columns: input fields stretch on the left, buttons auto-size on the right.
            var keys = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Layer, Margin = Padding.Empty };
            keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            keys.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var keyTitle = MakeLabel("API keys (stored encrypted for your Windows account)", Theme.Muted);
            keyTitle.Margin = new Padding(0, 0, 0, 10);
            keys.Controls.Add(keyTitle, 0, 0);
            keys.SetColumnSpan(keyTitle, 2);

            var apiSave = MakeButton("Save", 84, ButtonKind.Normal, "save");
            // The 18 px top margin lines the button up with the text box, which sits under a small
            // caption.
            apiSave.Margin = new Padding(8, 18, 0, 0);
            apiSave.Click += async (s, e) => await SaveApiKeyAsync();
            // API key row goes into table row 1, under the title in row 0.
            AddKeyRow(keys, 1, "API key (chat, usage figures) - sk-or-v1-...", _apiKeyBox, "sk-or-v1-...", _apiHint, apiSave);

            var mgmtButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Layer, Margin = new Padding(8, 18, 0, 0) };
            var save = MakeButton("Save", 84, ButtonKind.Normal, "save");
            // Save passes the trimmed box text; when the box is empty it sends an empty key, the
            // same value Clear sends.
            save.Click += async (s, e) => await SaveManagementKeyAsync(false);
            var clear = MakeButton("Clear", 84, ButtonKind.Normal, "trash-2");
            clear.Margin = new Padding(0);
            // Clear passes an empty key to the service.
            clear.Click += async (s, e) => await SaveManagementKeyAsync(true);
            mgmtButtons.Controls.Add(save);
            mgmtButtons.Controls.Add(clear);
            AddKeyRow(keys, 2, "Management key (exact balance) - optional", _mgmtKeyBox, "sk-or-mg-...", _mgmtHint, mgmtButtons);
            // Default hint until RefreshKeyStatus reports a stored or environment management key.
            _mgmtHint.Text = "Create one at openrouter.ai/settings/management-keys";

            keyCard.Controls.Add(keys);
            page.Controls.Add(keyCard);

            outer.Controls.Add(page);
            return outer;
        }

        /// <summary>
        /// Builds one usage tile and also styles the value label passed in, setting its text to
        /// "--" until a balance is rendered.
        /// </summary>
        private Control UsageCell(string label, Label value, int index)
        {
            var cell = new CardPanel { BackColor = Theme.Bg, Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(10, 6, 10, 8) };
            // Gives an 8 px gap between tiles: the first tile has no left margin, the last no
            // right margin, the rest 4 px each side. With index 0 the margin is 0 left and 4
            // right.
            cell.Margin = new Padding(index == 0 ? 0 : 4, 0, index == 3 ? 0 : 4, 0);
            var col = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, BackColor = Theme.Bg, Margin = Padding.Empty };
            col.Controls.Add(MakeLabel(label, Theme.Muted, _smallFont));
            value.AutoSize = true;
            value.Text = "--";
            value.Font = new Font("Segoe UI Semibold", 11.5F);
            value.ForeColor = Theme.Text;
            value.BackColor = Color.Transparent;
            value.Margin = Padding.Empty;
            col.Controls.Add(value);
            cell.Controls.Add(col);
            return cell;
        }

        /// <summary>
        /// Column 0 of the given row gets a caption, the masked text box and a hint label stacked
        /// vertically; column 1 gets the buttons control.
        /// </summary>
        private void AddKeyRow(TableLayoutPanel table, int row, string label, TextBox box, string cue, Label hint, Control buttons)
        {
            var col = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, BackColor = Theme.Layer, Margin = new Padding(0, 0, 0, 10) };
            col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var lbl = MakeLabel(label, Theme.Muted, _smallFont);
            lbl.Margin = new Padding(0, 0, 0, 3);
            col.Controls.Add(lbl);
            StyleTextBox(box);
            // Masks the typed key; the box is cleared again after each save.
            box.UseSystemPasswordChar = true;
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(0, 0, 0, 3);
            // Cue text shows only while the box is empty.
            SetCue(box, cue);
            col.Controls.Add(box);
            hint.AutoSize = true;
            hint.Font = _smallFont ?? Font;
            hint.ForeColor = Theme.Muted;
            hint.BackColor = Color.Transparent;
            hint.Margin = Padding.Empty;
            col.Controls.Add(hint);
            table.Controls.Add(col, 0, row);
            table.Controls.Add(buttons, 1, row);
        }

        // --- models tab ------------------------------------------------------------------------

        private Panel BuildModelsView()
        {
            // Three rows: search bar, status line, and the grid taking the remaining height.
            var outer = new Panel { BackColor = Theme.Bg };
            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Bg,
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var row1 = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 6) };
            row1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row1.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            StyleTextBox(_search);
            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 4, 8, 0);
            SetCue(_search, "Search by name or ID...");
            // Every keystroke re-filters and re-sorts the full list.
            _search.TextChanged += (s, e) => ApplyModelView();
            _btnReload.Text = "Reload";
            _btnReload.IconName = "refresh-cw";
            _btnReload.Size = new Size(100, 30);
            _btnReload.Margin = new Padding(0);
            // Passing true reloads even when models were already loaded.
            _btnReload.Click += async (s, e) => await LoadModelsAsync(true);
            row1.Controls.Add(_search, 0, 0);
            row1.Controls.Add(_btnReload, 1, 0);
            page.Controls.Add(row1, 0, 0);

            _modelsStatus.AutoSize = true;
            // Stays until the first load ends, because ApplyModelView only writes the status once
            // _modelsLoaded is set.
            _modelsStatus.Text = "Loading models...";
            _modelsStatus.ForeColor = Theme.Muted;
            _modelsStatus.Font = _smallFont ?? Font;
            _modelsStatus.Margin = new Padding(2, 0, 0, 6);
            page.Controls.Add(_modelsStatus, 0, 1);

            ConfigureGrid();
            page.Controls.Add(_grid, 0, 2);
            outer.Controls.Add(page);
            return outer;
        }

        /// <summary>
        /// Sets up the read-only model grid. Rows are never stored in the grid: with VirtualMode
        /// on, each cell value is requested through CellValueNeeded and read from _viewRows, and
        /// all sorting is done in ApplyModelView.
        /// </summary>
        private void ConfigureGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.Margin = Padding.Empty;
            _grid.BackgroundColor = Theme.Layer;
            _grid.BorderStyle = BorderStyle.None;
            _grid.GridColor = Theme.Stroke;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _grid.EnableHeadersVisualStyles = false;
            _grid.RowHeadersVisible = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.ReadOnly = true;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Virtual mode means only RowCount is set; values come from OnCellValueNeeded.
            _grid.VirtualMode = true;
            // A fixed header height is needed so ScaleGrid's value is kept.
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 32;
            _grid.RowTemplate.Height = 26;
            _grid.ShowCellToolTips = true;
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.Layer,
                ForeColor = Theme.Muted,
                SelectionBackColor = Theme.Layer,
                SelectionForeColor = Theme.Muted,
                Font = _boldFont,
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.Layer,
                ForeColor = Theme.Text,
                SelectionBackColor = Color.FromArgb(63, 77, 87),
                SelectionForeColor = Theme.Text,
                Font = Font,
                Padding = new Padding(4, 0, 4, 0)
            };

            // Column order matters: indexes 0 to 5 (favorite, name, ID, context, input price,
            // output price) are hard-coded in the cell handlers, in ApplyModelView and in
            // ScaleGrid.
            var fav = new DataGridViewTextBoxColumn
            {
                HeaderText = "",
                Width = 40,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                Resizable = DataGridViewTriState.False,
                ToolTipText = "Favorite"
            };
            // The symbol font is used for the text stars, which show only when OnCellPainting has
            // no icon to draw.
            fav.DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 11F) };
            // Name and ID share the free width in a 34:36 ratio and never go below 120 px.
            var nameCol = new DataGridViewTextBoxColumn
            {
                HeaderText = "Name",
                FillWeight = 34,
                MinimumWidth = 120,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };
            var idCol = new DataGridViewTextBoxColumn
            {
                HeaderText = "ID",
                FillWeight = 36,
                MinimumWidth = 120,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };
            var ctxCol = NumColumn("Context", 76);
            var inCol = NumColumn("Input $/1M", 90);
            var outCol = NumColumn("Output $/1M", 100);
            _grid.Columns.AddRange(new DataGridViewColumn[] { fav, nameCol, idCol, ctxCol, inCol, outCol });

            _grid.CellValueNeeded += OnCellValueNeeded;
            _grid.CellFormatting += OnCellFormatting;
            _grid.CellPainting += OnCellPainting;
            _grid.CellClick += OnGridCellClick;
            _grid.CellDoubleClick += OnGridCellDoubleClick;
            _grid.ColumnHeaderMouseClick += OnGridHeaderClick;
            Theme.DarkControl(_grid);
        }

        /// <summary>
        /// Converts the 96-DPI pixel sizes to the window's DPI once it is loaded. A zero width
        /// marks a Fill column that is left alone. At 144 DPI the factor is 1.5, so the favorite
        /// column becomes 78 px, context 156, header height 48 and row height 39.
        /// </summary>
        private void ScaleGrid()
        {
            double factor = ControlDpi.Of(this) / 96.0;
            int[] widths = { 52, 0, 0, 104, 128, 140 };
            for (int i = 0; i < widths.Length; i++)
            {
                if (widths[i] > 0)
                {
                    // These widths replace the ones set in ConfigureGrid.
                    _grid.Columns[i].Width = (int)Math.Round(widths[i] * factor);
                }
            }
            _grid.ColumnHeadersHeight = (int)Math.Round(32 * factor);
            _grid.RowTemplate.Height = (int)Math.Round(26 * factor);
        }

        /// <summary>
        /// Fixed-width, right-aligned, muted column for numbers; the header text is right-aligned
        /// too so it lines up with the values.
        /// </summary>
        private static DataGridViewTextBoxColumn NumColumn(string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = Theme.Muted },
                HeaderCell = { Style = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } }
            };
        }

        /// <summary>
        /// Supplies each cell's text from _viewRows; a row index outside that list gets no value.
        /// </summary>
        private void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _viewRows.Count) return;
            var m = _viewRows[e.RowIndex];
            switch (e.ColumnIndex)
            {
                // Text stars, used only when the painted icon is unavailable.
                case 0: e.Value = m.Favorite ? "★" : "☆"; break;
                case 1:
                    // Models without a display name show their Id; new ones get a "   NEW" suffix
                    // after the name.
                    string name = m.Name.Length > 0 ? m.Name : m.Id;
                    e.Value = m.IsNew ? name + "   NEW" : name;
                    break;
                case 2: e.Value = m.Id; break;
                // A context length of 0 and a missing price both show as an empty cell rather than
                // a zero.
                case 3: e.Value = m.ContextLength > 0 ? Format.ContextLabel(m.ContextLength) : ""; break;
                case 4: e.Value = m.InputPrice.HasValue ? Format.PriceLabel(m.InputPrice) : ""; break;
                case 5: e.Value = m.OutputPrice.HasValue ? Format.PriceLabel(m.OutputPrice) : ""; break;
            }
        }

        /// <summary>
        /// Star colour follows the favorite flag; new models get a tinted background and coloured
        /// name, except on the row holding the current cell so the selection colours stay visible.
        /// </summary>
        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _viewRows.Count) return;
            var m = _viewRows[e.RowIndex];
            if (e.ColumnIndex == 0)
            {
                e.CellStyle.ForeColor = m.Favorite ? Theme.Star : Theme.Muted;
            }
            if (m.IsNew && _grid.CurrentCell?.RowIndex != e.RowIndex)
            {
                e.CellStyle.BackColor = Theme.NewRow;
                if (e.ColumnIndex == 1) e.CellStyle.ForeColor = Theme.NewTag;
            }
        }

        /// <summary>
        /// Draws the favorite column as a centred icon sized for the current DPI. Background,
        /// border and selection are painted first, then the icon, and Handled stops the default
        /// text from being drawn on top. For a 52 px cell and a 16 px icon the icon starts 18 px
        /// in. If no icon is returned, normal painting of the star text goes on.
        /// </summary>
        private void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= _viewRows.Count) return;
            bool fav = _viewRows[e.RowIndex].Favorite;
            var icon = Icons.Get(fav ? "star-filled" : "star", fav ? Theme.Star : Theme.Muted, Icons.Px(16, ControlDpi.Of(this)));
            if (icon == null) return;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            e.Graphics.DrawImage(
                icon,
                e.CellBounds.X + (e.CellBounds.Width - icon.Width) / 2,
                e.CellBounds.Y + (e.CellBounds.Height - icon.Height) / 2,
                icon.Width,
                icon.Height);
            e.Handled = true;
        }

        /// <summary>
        /// A click in the star column toggles the favorite and saves it through the service; a
        /// failed save is only logged and the new state is kept on screen. The list is not
        /// re-sorted until ApplyModelView runs again.
        /// </summary>
        private void OnGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _viewRows.Count) return;
            var m = _viewRows[e.RowIndex];
            if (e.ColumnIndex == 0)
            {
                // the star column toggles the favorite; clicking anywhere else picks the model for chat
                m.Favorite = !m.Favorite;
                try { _svc.SetFavorite(m.Id, m.Favorite); } catch (Exception ex) { Log.Write("favorite failed: " + ex.Message); }
                _grid.InvalidateRow(e.RowIndex);
                return;
            }
            // Any other column picks the row's model in the chat model box.
            SelectChatModel(m.Id);
        }

        /// <summary>
        /// Double-click opens the model's page, built from its Id; the star column is excluded so
        /// quick toggling does not open pages.
        /// </summary>
        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _viewRows.Count || e.ColumnIndex == 0) return;
            OpenUrl("https://openrouter.ai/" + _viewRows[e.RowIndex].Id);
        }

        /// <summary>
        /// Clicking the sorted column flips its direction; another column starts ascending. Nothing
        /// here returns to the default order (-1).
        /// </summary>
        private void OnGridHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex == _sortCol)
            {
                _sortAsc = !_sortAsc;
            }
            else
            {
                _sortCol = e.ColumnIndex;
                _sortAsc = true;
            }
            ApplyModelView();
        }

        /// <summary>
        /// Rebuilds _viewRows from _allModels: a case-insensitive substring filter on Id or Name,
        /// then the chosen order, then resets the sort glyphs and the grid row count. A search of "
        /// GPT " becomes "gpt" and matches any Id or Name containing it.
        /// </summary>
        private void ApplyModelView()
        {
            string q = _search.Text.Trim().ToLowerInvariant();
            IEnumerable<ModelRow> rows = _allModels;
            if (q.Length > 0)
            {
                rows = rows.Where(m => m.Id.ToLowerInvariant().Contains(q) || m.Name.ToLowerInvariant().Contains(q));
            }
            IOrderedEnumerable<ModelRow> ordered;
            if (_sortCol < 0)
            {
                // Default order: favorites first, then Id in ordinal order.
                ordered = rows.OrderByDescending(m => m.Favorite).ThenBy(m => m.Id, StringComparer.Ordinal);
            }
            else
            {
                switch (_sortCol)
                {
                    // Ascending on the star column puts favorites first.
                    case 0: ordered = _sortAsc ? rows.OrderByDescending(m => m.Favorite) : rows.OrderBy(m => m.Favorite); break;
                    // Sorts by the same text the name column shows: the name, or the Id when the
                    // name is empty.
                    case 1: ordered = _sortAsc ? rows.OrderBy(m => m.Name.Length > 0 ? m.Name : m.Id, StringComparer.OrdinalIgnoreCase) : rows.OrderByDescending(m => m.Name.Length > 0 ? m.Name : m.Id, StringComparer.OrdinalIgnoreCase); break;
                    case 2: ordered = _sortAsc ? rows.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase) : rows.OrderByDescending(m => m.Id, StringComparer.OrdinalIgnoreCase); break;
                    case 3: ordered = _sortAsc ? rows.OrderBy(m => m.ContextLength) : rows.OrderByDescending(m => m.ContextLength); break;
                    default:
                        // unpriced models always go last
                        var key = _sortCol == 4
                            ? (Func<ModelRow, double?>)(m => m.InputPrice)
                            : (m => m.OutputPrice);
                        // Models without a price sort last in both directions. Prices 2, none and
                        // 0.5 give 0.5, 2, none ascending and 2, 0.5, none descending.
                        ordered = rows.OrderBy(m => key(m).HasValue ? 0 : 1);
                        ordered = _sortAsc
                            ? ordered.ThenBy(m => key(m).GetValueOrDefault())
                            : ordered.ThenByDescending(m => key(m).GetValueOrDefault());
                        break;
                }
                // Ties are broken by Id so rows with equal keys keep a fixed order between
                // refreshes.
                ordered = ordered.ThenBy(m => m.Id, StringComparer.Ordinal);
            }
            _viewRows = ordered.ToList();
            // Clears every glyph before marking the sorted column, so only one header shows an
            // arrow.
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                c.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            if (_sortCol >= 0 && _sortCol < _grid.Columns.Count)
            {
                _grid.Columns[_sortCol].HeaderCell.SortGlyphDirection = _sortAsc ? SortOrder.Ascending : SortOrder.Descending;
            }
            // Dropping to zero first makes the grid create fresh rows and ask for every value
            // again, even when the filtered count did not change.
            _grid.RowCount = 0;
            _grid.RowCount = _viewRows.Count;
            _grid.Invalidate();
            // Before the first successful load the "Loading" or error message is left in place.
            if (_modelsLoaded)
            {
                SetModelsStatus(_viewRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " model" + (_viewRows.Count == 1 ? "" : "s") + " - click a row to pick it for chat, double-click to open on openrouter.ai", false);
            }
        }

        /// <summary>
        /// Error text is drawn in the danger colour, anything else muted.
        /// </summary>
        private void SetModelsStatus(string text, bool error)
        {
            _modelsStatus.Text = text;
            _modelsStatus.ForeColor = error ? Theme.Danger : Theme.Muted;
        }

        /// <summary>
        /// Fetches the model list unless it is already loaded (and not forced) or a fetch is in
        /// progress. On success it replaces the list and refreshes both the grid and the chat model
        /// box; on failure the old list and the loaded flag stay as they were and the error goes to
        /// the status line.
        /// </summary>
        private async Task LoadModelsAsync(bool force)
        {
            if ((_modelsLoaded && !force) || _modelsLoading) return;
            _modelsLoading = true;
            _btnReload.Enabled = false;
            SetModelsStatus("Loading models...", false);
            try
            {
                var rows = await _svc.ListModelsAsync();
                // The window may have been disposed while awaiting; nothing is touched then.
                if (IsDisposed) return;
                _allModels = rows;
                _modelsLoaded = true;
                ApplyModelView();
                // Keeps the chat model box in step with the new list.
                PopulateChatModels();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                SetModelsStatus("Could not load models: " + ex.Message, true);
            }
            finally
            {
                // Runs on every path, so a failed or abandoned fetch never blocks later ones.
                _modelsLoading = false;
                if (!IsDisposed) _btnReload.Enabled = true;
            }
        }

        /// <summary>
        /// Called with the names of newly seen models: the next visit reloads the list, and the
        /// status line shows up to five names. With seven names it reads "7 new OpenRouter models:
        /// a, b, c, d, e, and 2 more". That text stays until a reload finishes, when ApplyModelView
        /// replaces it with the model count.
        /// </summary>
        public void MarkModelsStale(List<string> names)
        {
            if (IsDisposed) return;
            _modelsLoaded = false;
            if (names.Count > 0)
            {
                string shown = string.Join(", ", names.Take(5));
                string more = names.Count > 5 ? ", and " + (names.Count - 5) + " more" : "";
                SetModelsStatus(names.Count + " new OpenRouter model" + (names.Count == 1 ? "" : "s") + ": " + shown + more, false);
            }
            // If the models view is on screen the reload starts now instead of on the next visit.
            if (_currentView == 1 && Visible)
            {
                // Started without awaiting; LoadModelsAsync catches its own exceptions.
                var ignored = LoadModelsAsync(false);
            }
        }

        // --- chat tab --------------------------------------------------------------------------

        private Panel BuildChatView()
        {
            var outer = new Panel { BackColor = Theme.Bg };
            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Bg,
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var topRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 6) };
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var modelLabel = MakeLabel("Model:", Theme.Muted);
            modelLabel.Anchor = AnchorStyles.Left;
            modelLabel.Margin = new Padding(0, 0, 8, 0);
            _chatModel.Dock = DockStyle.Fill;
            _chatModel.Margin = new Padding(0, 3, 8, 0);
            // An editable drop-down, so a model Id can be typed that is not in the list;
            // ResolveChatModelId decides which one is used.
            _chatModel.DropDownStyle = ComboBoxStyle.DropDown;
            _chatModel.FlatStyle = FlatStyle.Flat;
            _chatModel.BackColor = Theme.Bg;
            _chatModel.ForeColor = Theme.Text;
            // Autocomplete matches the item texts, which come from ModelItem.ToString.
            _chatModel.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _chatModel.AutoCompleteSource = AutoCompleteSource.ListItems;
            _chatModel.MaxDropDownItems = 16;
            Theme.DarkControl(_chatModel);
            var newChat = MakeButton("New conversation", 170, ButtonKind.Normal, "message-square-plus");
            newChat.Margin = new Padding(0);
            newChat.Click += (s, e) => NewConversation();
            topRow.Controls.Add(modelLabel, 0, 0);
            topRow.Controls.Add(_chatModel, 1, 0);
            topRow.Controls.Add(newChat, 2, 0);
            page.Controls.Add(topRow, 0, 0);

            _log.Dock = DockStyle.Fill;
            _log.Margin = Padding.Empty;
            _log.ReadOnly = true;
            _log.BackColor = Theme.Layer;
            _log.ForeColor = Theme.Text;
            _log.BorderStyle = BorderStyle.None;
            _log.DetectUrls = false;   // chat text must never turn into clickable links
            // Keeps the selection state while the log is not focused, since styling works by
            // selecting text.
            _log.HideSelection = false;
            _log.TabStop = false;
            Theme.DarkControl(_log);
            var logCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(6), Margin = Padding.Empty };
            logCard.Controls.Add(_log);
            page.Controls.Add(logCard, 0, 1);

            var inputRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Bg, Margin = new Padding(0, 8, 0, 0) };
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            StyleTextBox(_input);
            // Multiline with AcceptsReturn so Shift+Enter can insert a newline; plain Enter is
            // caught in OnInputKeyDown.
            _input.Multiline = true;
            _input.AcceptsReturn = true;
            _input.ScrollBars = ScrollBars.Vertical;
            _input.Height = 58;
            _input.Dock = DockStyle.Fill;
            _input.Margin = new Padding(0, 0, 8, 0);
            SetCue(_input, "Type a message. Enter sends, Shift+Enter adds a line.");
            _input.KeyDown += OnInputKeyDown;
            Theme.DarkControl(_input);
            _btnSend.Text = "Send";
            _btnSend.IconName = "send";
            _btnSend.Kind = ButtonKind.Primary;
            _btnSend.Size = new Size(90, 58);
            _btnSend.Margin = new Padding(0);
            _btnSend.Click += async (s, e) => await SendChatAsync();
            inputRow.Controls.Add(_input, 0, 0);
            inputRow.Controls.Add(_btnSend, 1, 0);
            page.Controls.Add(inputRow, 0, 2);

            outer.Controls.Add(page);
            return outer;
        }

        /// <summary>
        /// Plain Enter sends and SuppressKeyPress keeps it from inserting a newline; with Shift
        /// held the key falls through and the box adds a line.
        /// </summary>
        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Enter) && !e.Shift)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                // Started without awaiting; SendChatAsync catches request failures itself.
                var ignored = SendChatAsync();
            }
        }

        /// <summary>
        /// Refills the chat model box from _allModels, favorites first and then by Id. The current
        /// choice is read before Items.Clear wipes it and is selected again afterwards; the first
        /// item is selected only when nothing was chosen or typed before.
        /// </summary>
        private void PopulateChatModels()
        {
            string current = ResolveChatModelId();
            _chatModel.BeginUpdate();
            try
            {
                _chatModel.Items.Clear();
                foreach (var m in _allModels.OrderByDescending(x => x.Favorite).ThenBy(x => x.Id, StringComparer.Ordinal))
                {
                    // Shows "Name (Id)", or just the Id when the model has no name.
                    _chatModel.Items.Add(new ModelItem
                    {
                        Id = m.Id,
                        Display = m.Name.Length > 0 ? m.Name + " (" + m.Id + ")" : m.Id
                    });
                }
            }
            finally
            {
                _chatModel.EndUpdate();
            }
            if (current.Length > 0)
            {
                SelectChatModel(current);
            }
            if (_chatModel.SelectedIndex < 0 && _chatModel.Items.Count > 0 && current.Length == 0)
            {
                _chatModel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Selects the item whose Id matches exactly, filling the box first if it is empty while
        /// models are loaded. With no match the selection is left as it was.
        /// </summary>
        private void SelectChatModel(string id)
        {
            if (_chatModel.Items.Count == 0 && _allModels.Count > 0)
            {
                PopulateChatModels();
            }
            for (int i = 0; i < _chatModel.Items.Count; i++)
            {
                var item = _chatModel.Items[i] as ModelItem;
                if (item != null && item.Id == id)
                {
                    _chatModel.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// If the box text still equals the selected item's display text, the item's Id is used;
        /// otherwise the text was edited and is taken as a raw Id, trimmed. Picking "Foo (a/b)"
        /// gives "a/b"; typing " x/y " gives "x/y".
        /// </summary>
        private string ResolveChatModelId()
        {
            var item = _chatModel.SelectedItem as ModelItem;
            if (item != null && _chatModel.Text == item.Display)
            {
                return item.Id;
            }
            return _chatModel.Text.Trim();
        }

        /// <summary>
        /// Bumping the generation first makes any reply still in flight be dropped; Send is enabled
        /// again at once, even while that request has not returned.
        /// </summary>
        private void NewConversation()
        {
            _chatGeneration++;
            _conversation.Clear();
            _log.Clear();
            _chatBusy = false;
            _btnSend.Enabled = true;
        }

        /// <summary>Appends "Who" + "text" blocks and returns the character range of the text so a
        /// failed turn can be struck through afterwards.</summary>
        private (int start, int length) AppendLogBlock(string who, string text, Color whoColor, Color textColor, HorizontalAlignment align)
        {
            // Each piece is inserted at the end, then selected and given its own colour, font and
            // alignment. Styling the empty caret before inserting would throw in Mono's RichTextBox
            // on an empty line.
            void Piece(string s, Color color, FontStyle style, float size)
            {
                // Each piece starts at the current end of the log.
                int from = _log.TextLength;
                _log.SelectionStart = from;
                _log.SelectionLength = 0;
                _log.SelectedText = s;
                // Selects exactly the text just inserted so the style below applies only to it.
                _log.Select(from, _log.TextLength - from);
                _log.SelectionAlignment = align;
                _log.SelectionColor = color;
                _log.SelectionFont = LogFont(size, style);
            }
            if (who.Length > 0)
            {
                // Speaker line in small bold, skipped when who is empty (error lines).
                Piece(who + "\n", whoColor, FontStyle.Bold, 8F);
            }
            // The returned range starts after the speaker line so it covers only the message text.
            // For an empty log, who "You" and text "hi", the speaker piece takes 4 characters and
            // the method returns (4, 2).
            int start = _log.TextLength;
            Piece(text, textColor, FontStyle.Regular, 9.5F);
            int length = _log.TextLength - start;
            // Blank-line gap between blocks, in a small font so it takes less height.
            Piece("\n\n", textColor, FontStyle.Regular, 6F);
            // Moves the caret to the end so the newest block scrolls into view.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
            return (start, length);
        }

        /// <summary>
        /// Returns one Font per size and style pair, creating it on first use; the same instance is
        /// reused for every later piece, and all of them are disposed with the form.
        /// </summary>
        private Font LogFont(float size, FontStyle style)
        {
            if (!_logFonts.TryGetValue((size, style), out Font font))
            {
                _logFonts[(size, style)] = font = new Font("Segoe UI", size, style);
            }
            return font;
        }

        /// <summary>
        /// Greys out and strikes through the given range, then puts the caret back at the end with
        /// nothing selected. Any exception is only logged.
        /// </summary>
        private void MarkFailed(int start, int length)
        {
            try
            {
                _log.Select(start, length);
                _log.SelectionColor = Theme.Muted;
                _log.SelectionFont = LogFont(9.5F, FontStyle.Strikeout);
                _log.SelectionStart = _log.TextLength;
                _log.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                Log.Write("mark failed turn: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the input with the whole conversation. Blank input or a request already running
        /// does nothing. The user turn is added and shown before the request; on success the reply
        /// is appended as an assistant turn, and on failure the user turn is removed from the
        /// history, its text struck through and the error shown.
        /// </summary>
        private async Task SendChatAsync()
        {
            if (_chatBusy) return;
            string text = _input.Text.Trim();
            if (text.Length == 0) return;
            // The model is read before the input is cleared.
            string model = ResolveChatModelId();
            _input.Clear();

            var userTurn = new Turn { Role = "user", Text = text };
            _conversation.Add(userTurn);
            var block = AppendLogBlock("You", text, Theme.Muted, Theme.Accent, HorizontalAlignment.Right);
            _chatBusy = true;
            _btnSend.Enabled = false;
            // Captured so the result can be checked against NewConversation calls made during the
            // await.
            int generation = _chatGeneration;
            try
            {
                // Builds the request from a copy, so turns added while awaiting are not part of
                // it.
                var messages = _conversation.Select(t => new ChatMessage(t.Role, t.Text)).ToList();
                string reply = await _svc.SendChatAsync(model, messages);
                // A newer conversation has started or the window is gone, so the reply is not
                // added.
                if (generation != _chatGeneration || IsDisposed) return;
                _conversation.Add(new Turn { Role = "assistant", Text = reply });
                AppendLogBlock("Assistant", reply, Theme.Muted, Theme.Text, HorizontalAlignment.Left);
            }
            catch (Exception ex)
            {
                if (generation != _chatGeneration || IsDisposed) return;
                // Removing the unanswered turn keeps the next request from sending two user
                // messages in a row.
                _conversation.Remove(userTurn);
                MarkFailed(block.start, block.length);
                AppendLogBlock("", ex.Message, Theme.Danger, Theme.Danger, HorizontalAlignment.Left);
            }
            finally
            {
                // When the generation changed, NewConversation has already reset the busy flag and
                // button, so nothing is reset here.
                if (generation == _chatGeneration && !IsDisposed)
                {
                    _chatBusy = false;
                    _btnSend.Enabled = true;
                    _input.Focus();
                }
            }
        }

        // --- tools tab -------------------------------------------------------------------------

        private Panel BuildToolsView()
        {
            var outer = new Panel { AutoScroll = true, BackColor = Theme.Bg };
            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                BackColor = Theme.Bg,
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var hint = MakeLabel("Text tools: translate, proofread or rewrite a text with an OpenRouter model. Languages, models and global hotkeys are set with the gear icon in the tool window.", Theme.Muted, _smallFont);
            hint.Margin = new Padding(0, 4, 0, 14);
            page.Controls.Add(hint, 0, 0);
            page.SetColumnSpan(hint, 2);

            // Row 0 holds the hint, so tool i goes into row i + 1.
            for (int i = 0; i < 3; i++)
            {
                // Declared inside the loop, so each button's handler captures its own kind.
                var kind = TextToolKinds.All[i];
                var button = new FlatButton
                {
                    Text = TextToolKinds.Title(kind),
                    IconName = TextToolKinds.IconName(kind),
                    Size = new Size(190, 54),
                    Margin = new Padding(0, 0, 16, 10),
                    Font = new Font("Segoe UI Semibold", 11F)
                };
                // Only raises ToolRequested; opening the tool is left to the subscribers.
                button.Click += (s, e) => ToolRequested?.Invoke(kind);
                var info = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Theme.Bg, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 0, 10) };
                info.Controls.Add(MakeLabel(TextToolKinds.Description(kind), Theme.Text));
                // Replaced with the real hotkey by ShowToolHotkeys.
                _toolHotkeys[i] = MakeLabel("Hotkey: not set", Theme.Muted, _smallFont);
                info.Controls.Add(_toolHotkeys[i]);
                page.Controls.Add(button, 0, i + 1);
                page.Controls.Add(info, 1, i + 1);
            }

            outer.Controls.Add(page);
            return outer;
        }

        /// <summary>
        /// Writes each tool's configured hotkey, or "not set" when empty, and adds any registration
        /// failure in red. With hotkey "Ctrl+Alt+T" and failure "in use" the label reads "Hotkey:
        /// Ctrl+Alt+T (could not be registered: in use)". A null failures map, or a null message,
        /// leaves the label muted.
        /// </summary>
        public void ShowToolHotkeys(TextToolsConfig config, IDictionary<TextToolKind, string> failures = null)
        {
            if (IsDisposed) return;
            for (int i = 0; i < 3; i++)
            {
                var kind = TextToolKinds.All[i];
                string hotkey = config.Get(kind).Hotkey;
                string shown = hotkey.Length == 0 ? "Hotkey: not set" : "Hotkey: " + hotkey;
                bool failed = failures != null && failures.TryGetValue(kind, out string failure) && failure != null;
                if (failed) shown = shown + " (could not be registered: " + failures[kind] + ")";
                _toolHotkeys[i].Text = shown;
                _toolHotkeys[i].ForeColor = failed ? Theme.Danger : Theme.Muted;
            }
        }

        // --- balance and keys --------------------------------------------------------------------

        private void RenderBalance(BalanceSnapshot snap)
        {
            if (snap.Error.Length > 0)
            {
                _remaining.Text = "--";
                _remainingNote.ForeColor = snap.ErrorAuth ? Theme.Danger : Theme.Muted;
                _remainingNote.Text = snap.Error;
            }
            else if (snap.Remaining.HasValue)
            {
                _remaining.Text = Format.Dollars2(snap.Remaining.Value);
                _remainingNote.ForeColor = Theme.Muted;
                _remainingNote.Text = "";
            }
            else
            {
                _remaining.Text = "--";
                _remainingNote.ForeColor = Theme.Muted;
                _remainingNote.Text = snap.HasManagementKey ? "" : "no limit set on the key; add a Management key for the exact balance";
            }
            _usageDaily.Text = Format.Money(snap.UsageDaily);
            _usageWeekly.Text = Format.Money(snap.UsageWeekly);
            _usageMonthly.Text = Format.Money(snap.UsageMonthly);
            _usageTotal.Text = Format.Money(snap.UsageTotal);
            if (snap.ManagementError)
            {
                _remainingNote.ForeColor = Theme.Danger;
                _remainingNote.Text = "Management key invalid - balance unavailable";
            }
        }

        /// <summary>
        /// Public, so other callers can trigger a refresh too. The exchange returns the old value:
        /// 1 means a refresh is already running and this call returns at once. Failures are only
        /// logged and the previous figures stay on screen.
        /// </summary>
        public async Task RefreshBalanceAsync()
        {
            if (IsDisposed) return;
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            _btnRefresh.Enabled = false;
            try
            {
                var snap = await _svc.RefreshBalanceAsync();
                if (IsDisposed) return;
                RenderBalance(snap);
                // Updates the key chip and hints with the latest key state as well.
                RefreshKeyStatus();
            }
            catch (Exception ex)
            {
                Log.Write("refresh failed: " + ex);
            }
            finally
            {
                // Reset even when the window has been disposed, so the guard cannot stay stuck.
                Interlocked.Exchange(ref _refreshing, 0);
                if (!IsDisposed) _btnRefresh.Enabled = true;
            }
        }

        /// <summary>
        /// Reads key presence, a short hint and the source from the service. The chip turns green
        /// with the hint, or red with "no key"; the hint labels say whether each key came from an
        /// environment variable or from storage.
        /// </summary>
        private void RefreshKeyStatus()
        {
            var info = _svc.KeyStatus();
            _keyChip.Text = info.HasApiKey ? "key " + info.ApiHint : "no key";
            _keyChip.ForeColor = info.HasApiKey ? Theme.Ok : Theme.Danger;
            _apiHint.Text = !info.HasApiKey
                ? ""
                : (info.ApiSource == Settings.SourceEnvironment ? "set by environment variable (OPENROUTER_API_KEY): " + info.ApiHint : "stored: " + info.ApiHint);
            if (info.HasManagement)
            {
                _mgmtHint.Text = info.ManagementSource == Settings.SourceEnvironment ? "set by environment variable (OPENROUTER_MANAGEMENT_KEY): " + info.ManagementHint : "stored: " + info.ManagementHint;
            }
            else
            {
                _mgmtHint.Text = "Create one at openrouter.ai/settings/management-keys";
            }
        }

        /// <summary>
        /// Blank input is ignored; the key is saved, the box cleared, the status updated and the
        /// balance refreshed with the new key.
        /// </summary>
        private async Task SaveApiKeyAsync()
        {
            string key = _apiKeyBox.Text.Trim();
            if (key.Length == 0) return;
            _svc.SaveApiKey(key);
            _apiKeyBox.Clear();
            RefreshKeyStatus();
            await RefreshBalanceAsync();
        }

        /// <summary>
        /// Saves the trimmed box text, or an empty key when clear is true, then refreshes like
        /// SaveApiKeyAsync.
        /// </summary>
        private async Task SaveManagementKeyAsync(bool clear)
        {
            _svc.SaveManagementKey(clear ? "" : _mgmtKeyBox.Text.Trim());
            _mgmtKeyBox.Clear();
            RefreshKeyStatus();
            await RefreshBalanceAsync();
        }

        /// <summary>
        /// Marks the chosen tab, shows only its view and records it as current. The models view
        /// starts a one-time model load; the chat view loads models, fills the model box and
        /// focuses the input.
        /// </summary>
        private void SelectView(int index)
        {
            _currentView = index;
            for (int i = 0; i < _tabs.Length; i++)
            {
                _tabs[i].Selected = (i == index);
                // Forces the tab to repaint in its new selected state.
                _tabs[i].Invalidate();
                _views[i].Visible = (i == index);
            }
            if (index == 1)
            {
                var ignored = LoadModelsAsync(false);
            }
            if (index == 2)
            {
                var ignored = FillChatModelsAsync();
                _input.Focus();
            }
        }

        /// <summary>
        /// LoadModelsAsync returns at once when models are already loaded, so the model box is
        /// filled here if it is still empty.
        /// </summary>
        private async Task FillChatModelsAsync()
        {
            await LoadModelsAsync(false);
            if (_chatModel.Items.Count == 0 && _allModels.Count > 0)
            {
                PopulateChatModels();
            }
        }

        /// <summary>
        /// Ctrl+1 to Ctrl+4 switch views from anywhere in the window; returning true consumes the
        /// key so the focused control never sees it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.D1))
            {
                SelectView(0);
                return true;
            }
            if (keyData == (Keys.Control | Keys.D2))
            {
                SelectView(1);
                return true;
            }
            if (keyData == (Keys.Control | Keys.D3))
            {
                SelectView(2);
                return true;
            }
            if (keyData == (Keys.Control | Keys.D4))
            {
                SelectView(3);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs once: shows the key status and any cached balance at once, then starts a live
        /// refresh without awaiting it and starts the ten-minute timer. A failure reading the cache
        /// is logged and does not stop the refresh.
        /// </summary>
        private void OnFirstShown(object sender, EventArgs e)
        {
            Shown -= OnFirstShown;
            try
            {
                RefreshKeyStatus();
                var cached = _svc.CachedBalance();
                if (cached != null) RenderBalance(cached);
            }
            catch (Exception ex)
            {
                Log.Write("cached balance failed: " + ex.Message);
            }
            var ignored = RefreshBalanceAsync();
            _balanceTimer.Start();
        }

        /// <summary>
        /// A close by the user only hides the window unless AllowExit is set; closes for any other
        /// reason go ahead.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !AllowExit)
            {
                e.Cancel = true;
                Hide();
            }
        }

        // --- native calls ------------------------------------------------------------------------

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // --- red X keeps the app alive ----------------------------------------------------------

        /// <summary>While false, closing or minimizing the window by the user only hides it.</summary>
        public bool AllowExit { get; set; }

        /// <summary>
        /// Minimizing hides the window unless exit is allowed. The hide is queued with BeginInvoke
        /// so it runs after the current resize, and the state is checked again then because it may
        /// have changed.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Minimized && !AllowExit && Visible && IsHandleCreated)
            {
                try { BeginInvoke((Action)(() => { if (!IsDisposed && WindowState == FormWindowState.Minimized && !AllowExit) Hide(); })); } catch { }
            }
        }

        /// <summary>
        /// Brings the window back from hidden or minimized state and tries to give it focus.
        /// IsIconic catches a window minimized at the native level even when WindowState was
        /// already reset.
        /// </summary>
        public void ShowAndActivate()
        {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            if (NativeMethods.IsIconic(Handle))
            {
                try { NativeMethods.ShowWindow(Handle, 9); } catch { }  // SW_RESTORE
                WindowState = FormWindowState.Normal;
            }
            // Native foreground request followed by the WinForms activation; a failure of the
            // native call is ignored.
            try { NativeMethods.SetForegroundWindow(Handle); } catch { }
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Shell execute hands the address to the system's default handler; the returned process
        /// object is disposed at once and any failure is only logged.
        /// </summary>
        public static void OpenUrl(string url)
        {
            try
            {
                var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write("open url failed: " + ex.Message);
            }
        }

        // --- small models ------------------------------------------------------------------------

        private sealed class ModelItem
        {
            /// <summary>
            /// Id is what ResolveChatModelId returns; Display is the combo text.
            /// </summary>
            public string Id = "";
            public string Display = "";
            /// <summary>
            /// The combo box and its autocomplete show this text.
            /// </summary>
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// One chat message; Role is "user" or "assistant" as set in SendChatAsync.
        /// </summary>
        private sealed class Turn
        {
            public string Role = "";
            public string Text = "";
        }
    }
}
