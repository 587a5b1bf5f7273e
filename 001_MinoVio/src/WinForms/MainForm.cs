/*
 * The main window. It owns the store, the token store, the HTTP client and the command service,
 * builds every page, and holds the shared flags the other partial files check. The lock file
 * opened in the constructor stays open until Dispose. A user close only hides the window to the
 * tray; StopAsync is the real exit: it cancels timers, probes, searches and monitoring, waits for
 * the current operation, the monitor loop and the search, then sets allowClose and closes.
 * RunAsync gates every manual action. Ui moves events from worker threads onto the UI thread. The
 * journal page lists the latest 200 transactions and can mark an unconfirmed one as checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;

namespace MinoVio.WinForms;

internal sealed partial class MainForm : Form
{
    private readonly EntryBox addressEntry = new();
    private readonly EntryBox tokenEntry = new();
    private readonly EntryBox deviceEntry = new();
    private readonly Label addressLabel = Theme.Label("IP echipament", false);
    private readonly Label tokenLabel = Theme.Label("Token API", false);
    private readonly Label deviceLabel = Theme.Label("ID echipament", false);
    private readonly Label searchStatus = Theme.Label("Detectare automată în rețeaua locală.", true);
    private readonly Label connectionResult = Theme.Label("ID 0 folosește echipamentul implicit din EvnoNo.", true);
    private readonly FlowLayoutPanel searchResults = new() { AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly CheckBox startup = new() { Text = "Rulează la pornirea Windows", ForeColor = Theme.Text, BackColor = Color.White, Font = Theme.Font(9.5f, false) };
    private AppButton searchButton = null!;
    /// <summary>
    /// Nullable because the layout code runs before it is created; LayoutConnection bails out until
    /// saveConnection exists.
    /// </summary>
    private AppButton? continueButton;
    private AppButton saveConnection = null!;
    private Card connectionCard = null!;
    private bool layingOutConnection;
    private readonly ConnectStore store;
    private readonly TokenStore tokens;
    /// <summary>
    /// Opened with FileShare.None, so while this form lives, any other open of the same lock file
    /// fails.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// No client timeout; limits come from the tokens callers pass, such as the 4-second probe
    /// token.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly CommandService service;
    private ConnectSettings settings;
    private string? apiToken;
    /// <summary>
    /// The full endpoint behind the address box, which shows only the host; InputEndpoint rebuilds
    /// a URI from both.
    /// </summary>
    private string? connectionTemplate;
    private string? reportText, reportFileName;
    /// <summary>
    /// busy marks a RunAsync action in progress, stopping a shutdown in progress, and allowClose
    /// lets FormClosing actually close.
    /// </summary>
    private bool busy, stopping, allowClose;
    private bool probing, changingAddress, changingStartup, initialized;
    private bool monitorRequested, resourcesDisposed;
    /// <summary>
    /// Starts completed so StopAsync can await it even when no action has ever run.
    /// </summary>
    private Task currentOperation = Task.CompletedTask;
    private Task? monitorTask, searchTask;
    private CancellationTokenSource? monitorCancellation, searchCancellation, probeCancellation;
    private NetworkSearchSession? networkSearch;
    /// <summary>
    /// Raised by CancelProbe; a probe applies its result only if this is unchanged.
    /// </summary>
    private long connectionRevision;
    /// <summary>
    /// Probe interval of 15 seconds while the window is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer connectionTimer = new() { Interval = 15000 };
    private readonly ToolTip tips = new();
    private NotifyIcon? tray;
    /// <summary>
    /// Route name to page control; nav maps each route to its sidebar button and its compact
    /// top-bar button.
    /// </summary>
    private readonly Dictionary<string, Control> pages = new();
    private readonly Dictionary<string, List<AppButton>> nav = new();
    private readonly TableLayoutPanel shell = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, BackColor = Theme.Background };
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly Panel sidebar = new() { Dock = DockStyle.Fill, BackColor = Theme.Sidebar };
    private readonly FlowLayoutPanel compactNav = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, BackColor = Theme.Sidebar };
    private readonly Label title = Theme.Label("Conexiune", false);
    private readonly Label status = Theme.Label("Configurează conexiunea pentru a începe.", false);
    private readonly Label footer = Theme.Label("EvnoNo.Connect 0.1.4 · Windows", true);
    private readonly StatusDot dot = new();
    private readonly AppButton stop = new() { Text = "Stop/Închide" }, compactStop = new() { Text = "Stop/Închide", Width = 108 };
    private readonly DataGridView journal = new();
    private readonly Label journalCount = Theme.Label("Jurnal de operațiuni", true);
    private readonly EntryBox receiptEntry = new(), responseEntry = new();
    private readonly Label monitorStatus = Theme.Label("Monitorizare oprită.", true), queueCount = Theme.Label("Bonuri în așteptare: —", false), processingFile = Theme.Label("În procesare: —", false);
    private readonly System.Windows.Forms.Timer queueTimer = new() { Interval = 1000 };
    private FolderBridge? activeBridge;
    private bool refreshingQueue;
    private AppButton monitorButton = null!;
    private AppButton saveFolders = null!;
    private FiscalReportDialog? reportDialog;
    private bool exporting;

    internal MainForm(string root, bool autoMonitor)
    {
        store = new ConnectStore(root);
        // Opened first; if another process holds the lock, construction throws before anything
        // else is touched.
        lease = new FileStream(Path.Combine(root, ".instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        settings = store.LoadSettings().WithWindowsFolderDefaults();
        tokens = new TokenStore(root);
        apiToken = tokens.Read();
        service = new CommandService(new FiscalApiClient(http), store);
        // When set, InitializeAsync starts monitoring for the saved address without prompting.
        monitorRequested = autoMonitor;
        Text = "EvnoNo.Connect";
        Font = Theme.Font(10);
        ForeColor = Theme.Text;
        BackColor = Theme.Background;
        Size = new Size(760, 560);
        MinimumSize = new Size(360, 420);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        Icon = AppIcon.Value;
        // The support page is built after the other pages and needs the store created above.
        BuildShell();
        BuildConnection();
        BuildOperations();
        BuildReports();
        BuildFiles();
        BuildJournal();
        BuildSupport();
        BuildTray();
        service.Changed += () => Ui(RefreshJournal);
        connectionTimer.Tick += async (_, _) => await ProbeAsync();
        dot.Click += async (_, _) => await ProbeAsync();
        stop.Click += async (_, _) => await StopAsync();
        compactStop.Click += async (_, _) => await StopAsync();
        // A user close only hides to the tray. Any other close, including the one StopAsync
        // triggers after setting allowClose, cancels monitoring, search and probe.
        FormClosing += (_, e) =>
        {
            if (!allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            monitorCancellation?.Cancel();
            searchCancellation?.Cancel();
            probeCancellation?.Cancel();
        };
        // Ignored until the first Shown. Hiding the window stops the probe timer and drops any
        // in-flight probe.
        VisibleChanged += (_, _) =>
        {
            if (!initialized) return;
            if (Visible) { connectionTimer.Start(); _ = ProbeAsync(); }
            else { connectionTimer.Stop(); CancelProbe(); }
        };
        Resize += (_, _) => ResizeShell();
        Shown += async (_, _) => await InitializeAsync();
        // Filling the fields goes through SetAddress, so the address change does not count as a
        // user edit.
        SetAddress(settings.Address);
        tokenEntry.Text = apiToken ?? "";
        deviceEntry.Text = settings.DeviceId.ToString(CultureInfo.InvariantCulture);
        receiptEntry.Text = settings.ReceiptFolder;
        responseEntry.Text = settings.ResponseFolder;
        ShowPage("Connection");
        ResizeShell();
    }

    /// <summary>
    /// Runs once, on the first Shown; from then on VisibleChanged and ProbeAsync are allowed to
    /// act.
    /// </summary>
    private async Task InitializeAsync()
    {
        initialized = true;
        try
        {
            // Saves the settings as loaded, including the folder defaults filled in at
            // construction.
            store.SaveSettings(settings);
            // The startup checkbox is set from the actual Windows state; changingStartup keeps
            // that from being written back.
            changingStartup = true;
            try
            {
                startup.Checked = MinoVio.Platforms.Windows.WindowsStartup.IsEnabled();
                settings = settings with { StartWithWindows = startup.Checked };
            }
            finally { changingStartup = false; }
            RefreshJournal();
            // Restores the first accepted stored report with text (MF, JE, BONINFO, RAPZINFO or
            // ZREP commands) so it can be exported again. ShowReport overwrites the status, so the
            // previous text is put back.
            if (store.ReadTransactions().FirstOrDefault(t => t.Outcome == Outcome.Accepted && !string.IsNullOrWhiteSpace(t.Reply?.ReceiptInfo) &&
                t.Commands.Any(c => c.StartsWith("MF", StringComparison.Ordinal) || c.StartsWith("JE", StringComparison.Ordinal) || c.StartsWith("BONINFO", StringComparison.Ordinal) || c.StartsWith("RAPZINFO", StringComparison.Ordinal) || c.StartsWith("ZREP", StringComparison.Ordinal))) is { } last)
            {
                var previousStatus = status.Text;
                ShowReport(last);
                status.Text = previousStatus;
            }
            connectionTimer.Start();
            _ = ProbeAsync();
            // The bridge folders are created before monitoring may start automatically.
            await Task.Run(() => settings.GetBridgeFolders().EnsureCreated());
            if (monitorRequested && !string.IsNullOrWhiteSpace(settings.Address)) await StartMonitorAsync(false);
            else monitorStatus.Text = "Configurează IP-ul pentru pornirea automată a monitorizării.";
        }
        catch (Exception exception) { status.Text = $"Inițializare: {exception.Message}"; }
    }

    private void BuildShell()
    {
        status.BackColor = Theme.Info;
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(12, 6, 12, 6);
        status.Margin = compactNav.Margin = Padding.Empty;
        status.AutoSize = true;
        status.MinimumSize = new Size(0, 30);
        content.Margin = sidebar.Margin = Padding.Empty;
        // A 192 px sidebar column beside the content; rows are top bar, status, compact nav,
        // content and footer.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 192));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        Controls.Add(shell);
        shell.Controls.Add(sidebar, 0, 0);
        shell.SetRowSpan(sidebar, 5);
        var brand = new Panel { Dock = DockStyle.Top, Height = 76 };
        var brandIcon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(12, 17), Size = new Size(28, 36) };
        // A missing resource just leaves the icon empty.
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("EvnoNo.Brand.png");
        if (stream != null)
        {
            using var source = Image.FromStream(stream);
            // Image.FromStream needs its stream to stay open, so a copy is kept and the source
            // image and stream are disposed.
            brandIcon.Image = new Bitmap(source);
        }
        var brandName = Theme.Label("EvnoNo", false);
        brandName.Font = Theme.Font(17, true);
        brandName.ForeColor = Color.White;
        brandName.SetBounds(46, 10, 142, 30);
        var version = Theme.Label("Connect · 0.1.4", true);
        version.ForeColor = Theme.SidebarText;
        version.SetBounds(46, 40, 140, 22);
        brand.Controls.AddRange([brandIcon, brandName, version]);
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 0), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 114, Padding = new Padding(12) };
        stop.SetBounds(12, 3, 168, 40);
        var separator = new Panel { BackColor = ColorTranslator.FromHtml("#302D53"), Location = new Point(12, 51), Size = new Size(168, 1) };
        var appName = Theme.Label("EvnoNo.Connect", false);
        appName.ForeColor = Color.White;
        appName.Font = Theme.Font(9.5f, true);
        appName.SetBounds(12, 65, 170, 20);
        var platform = Theme.Label("Windows", true);
        platform.ForeColor = Theme.SidebarText;
        platform.SetBounds(12, 87, 170, 20);
        bottom.Controls.AddRange([stop, separator, appName, platform]);
        sidebar.Controls.Add(nav);
        sidebar.Controls.Add(bottom);
        // Docked controls are laid out in reverse order of adding, so brand takes the top, bottom
        // the base, and nav fills what is left.
        sidebar.Controls.Add(brand);
        (string Text, string Route, string Glyph)[] items = [("Conexiune", "Connection", "connection"), ("Operațiuni", "Operations", "operations"), ("Fișiere", "Files", "files"), ("Jurnal", "Journal", "journal"), ("Suport", "Support", "support")];
        foreach (var (text, route, glyph) in items)
        {
            var button = new AppButton { Text = text, Navigation = true, Glyph = glyph, Size = new Size(168, 40), Margin = new Padding(0, 0, 0, 6) };
            button.Click += (_, _) => ShowPage(route);
            nav.Controls.Add(button);
            var top = new AppButton { Text = text, Navigation = true, Glyph = glyph, Size = new Size(142, 40), Margin = new Padding(4) };
            top.Click += (_, _) => ShowPage(route);
            compactNav.Controls.Add(top);
            // Both buttons are kept per route so ShowPage can highlight them together.
            this.nav[route] = [button, top];
        }
        var topBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
        dot.Location = new Point(12, 8);
        title.Font = Theme.Font(16, true);
        title.SetBounds(52, 4, 380, 40);
        title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        topBar.Controls.AddRange([dot, title]);
        shell.Controls.Add(topBar, 1, 0);
        shell.Controls.Add(status, 1, 1);
        shell.Controls.Add(compactNav, 1, 2);
        shell.Controls.Add(content, 1, 3);
        var footerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
        footer.Dock = DockStyle.Fill;
        footer.Padding = new Padding(12, 0, 0, 0);
        footer.Font = Theme.Font(8);
        compactStop.Dock = DockStyle.Right;
        footerPanel.Controls.Add(footer);
        footerPanel.Controls.Add(compactStop);
        shell.Controls.Add(footerPanel, 1, 4);
    }

    private void ResizeShell()
    {
        // Below 620 px the sidebar column collapses to zero and the wrapping top nav and the
        // footer stop button appear instead.
        var compact = ClientSize.Width < 620;
        shell.ColumnStyles[0].Width = compact ? 0 : 192;
        sidebar.Visible = !compact;
        compactNav.Visible = compact;
        compactStop.Visible = compact;
        foreach (var page in pages.Values.OfType<FlowLayoutPanel>()) SizeCards(page);
    }

    private FlowLayoutPanel Page(string route)
    {
        var page = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(12), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Visible = false };
        page.SizeChanged += (_, _) => SizeCards(page);
        content.Controls.Add(page);
        pages[route] = page;
        return page;
    }

    private static void SizeCards(FlowLayoutPanel page)
    {
        // A scrollbar's width is always reserved, so cards keep their size when a scrollbar
        // appears. At client width 600 with 24 px padding and a 17 px scrollbar, cards are 558
        // wide; they are never narrower than 220.
        var width = Math.Max(220, page.ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 1);
        foreach (Control child in page.Controls) if (child.Width != width) child.Width = width;
    }

    private static Card AddCard(FlowLayoutPanel page, int height = 200)
    {
        // The 500 px width is provisional; SizeCards sets the real width when the page resizes.
        var card = new Card { Width = 500, Height = height };
        page.Controls.Add(card);
        return card;
    }

    private static T Add<T>(Control parent, T child) where T : Control { parent.Controls.Add(child); return child; }

    private static AppButton Button(Control parent, string text, Func<Task> click, bool primary = false)
    {
        var button = new AppButton { Text = text, Primary = primary };
        button.Click += async (_, _) => await click();
        parent.Controls.Add(button);
        return button;
    }

    private void ShowPage(string route)
    {
        if (stopping) return;
        foreach (var item in pages) item.Value.Visible = item.Key == route;
        if (pages.TryGetValue(route, out var visible)) visible.BringToFront();
        // Reports has no nav entry, so Operations stays highlighted while it is shown.
        var navigation = route == "Reports" ? "Operations" : route;
        foreach (var item in nav) foreach (var button in item.Value) { button.Selected = item.Key == navigation; button.Invalidate(); }
        title.Text = route switch { "Operations" => "Operațiuni", "Reports" => "Rapoarte fiscale", "Files" => "Fișiere și foldere", "Journal" => "Jurnal de operațiuni", "Support" => "Suport", _ => "Conexiune" };
        if (route == "Journal") RefreshJournal();
        if (route == "Files") _ = RefreshQueueAsync();
        if (route == "Support")
        {
            RenderSupportTickets();
            _ = RefreshSupportAsync(true);
        }
    }

    private void BuildTray()
    {
        var menu = new ContextMenuStrip { Font = Theme.Font(9) };
        // Hides a visible, non-minimized window; otherwise brings it back.
        menu.Items.Add("Afișare/Ascundere EvnoNo.Connect", null, (_, _) => { if (Visible && WindowState != FormWindowState.Minimized) Hide(); else ShowExisting(); });
        var operations = new ToolStripMenuItem("Operațiuni casă");
        (string Text, string Command)[] tests = [("Raport X", "X^"), ("Raport Z", "Z^"), ("+ numerar", "IN"), ("- numerar", "OUT"), ("Status", "STATUS^")];
        // The tray operations bring the window forward and open the operations page before running
        // the command, so prompts and results are visible.
        foreach (var item in tests) operations.DropDownItems.Add(item.Text, null, async (_, _) => { ShowExisting(); ShowPage("Operations"); await OperationAsync(item.Command, item.Text); });
        menu.Items.Add(operations);
        menu.Items.Add(new ToolStripSeparator());
        (string Text, string Route)[] pagesList = [("Conexiune", "Connection"), ("Fișiere și foldere", "Files"), ("Jurnal", "Journal"), ("Suport", "Support")];
        foreach (var item in pagesList) menu.Items.Add(item.Text, null, (_, _) => { ShowExisting(); ShowPage(item.Route); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Stop/Închide EvnoNo.Connect", null, async (_, _) => await StopAsync());
        // The tray operations submenu is disabled in the same cases RunAsync would refuse the
        // action.
        menu.Opening += (_, _) => operations.Enabled = !busy && !stopping && searchCancellation is null && !service.IsProcessingFile;
        tray = new NotifyIcon
        {
            Text = "EvnoNo.Connect",
            Icon = Icon ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                if (Visible && WindowState != FormWindowState.Minimized) Hide(); else ShowExisting();
            }
        };
    }

    private void ShowExisting()
    {
        if (stopping) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // Restarts probing, since hiding the window stopped the timer.
        connectionTimer.Start();
        _ = ProbeAsync();
    }

    protected override void WndProc(ref Message m)
    {
        // SingleInstance.ActivationMessageId brings this window forward.
        if (m.Msg == (int)Platforms.Windows.SingleInstance.ActivationMessageId) ShowExisting();
        base.WndProc(ref m);
    }

    private void Ui(Action action)
    {
        // Events that arrive after disposal are dropped.
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // BeginInvoke queues the action without waiting. The InvalidOperationException raised
            // when the handle no longer exists is ignored.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
        else action();
    }

    /// <summary>
    /// While the report dialog is open it owns the prompt, so the prompt appears above it.
    /// </summary>
    private bool Confirm(string caption, string message) => MessageBox.Show(reportDialog ?? (IWin32Window)this, message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    private async Task RunAsync(Func<Task> action)
    {
        // Refused while another action runs or during shutdown, then while a file is processed or
        // a search runs; the last two say why in the status bar.
        if (busy || stopping) return;
        if (service.IsProcessingFile)
        {
            status.Text = "Se procesează un bon. Operațiunile manuale sunt blocate până la finalizarea lui.";
            return;
        }
        if (searchCancellation is not null) { status.Text = "Oprește căutarea în rețea înainte de a continua."; return; }
        busy = true;
        CancelProbe();
        content.Enabled = false;
        UseWaitCursor = true;
        UpdateExport();
        // RunContinuationsAsynchronously keeps StopAsync's continuation from running inline inside
        // this finally.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        currentOperation = completed.Task;
        // Any exception from the action ends up as status text; callers never see it.
        try { await action(); }
        catch (Exception exception) { status.Text = exception.Message; }
        finally
        {
            busy = false;
            // During shutdown the content stays disabled.
            content.Enabled = !stopping;
            UseWaitCursor = false;
            UpdateExport();
            completed.TrySetResult(true);
        }
    }

    private async Task StopAsync()
    {
        if (stopping) return;
        stopping = true;
        // Everything is stopped first, so nothing new can start while StopAsync waits below.
        stop.Enabled = compactStop.Enabled = false;
        content.Enabled = false;
        supportTimer.Stop();
        supportLifetime.Cancel();
        connectionTimer.Stop();
        CancelProbe();
        searchCancellation?.Cancel();
        monitorCancellation?.Cancel();
        status.Text = "Se oprește aplicația. Se așteaptă finalizarea operațiunii curente…";
        // Closing owned dialogs lets the operations awaiting them finish, so the awaits below can
        // complete.
        foreach (var child in OwnedForms) child.Close();
        // The waits follow the order: current action, then monitor loop, then search; the window
        // closes only after all three.
        await currentOperation;
        if (monitorTask is not null) await monitorTask;
        if (searchTask is not null) await searchTask;
        allowClose = true;
        Close();
    }

    private void BuildJournal()
    {
        // A plain Panel rather than Page(), so SizeCards skips it and the grid just fills the
        // space.
        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Visible = false, BackColor = Theme.Background };
        pages["Journal"] = page;
        content.Controls.Add(page);
        journalCount.Dock = DockStyle.Top;
        journalCount.Height = 30;
        journal.Dock = DockStyle.Fill;
        journal.ReadOnly = true;
        journal.AllowUserToAddRows = journal.AllowUserToDeleteRows = false;
        journal.MultiSelect = false;
        journal.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        journal.RowHeadersVisible = false;
        journal.BackgroundColor = Color.White;
        journal.BorderStyle = BorderStyle.None;
        journal.AutoGenerateColumns = false;
        journal.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        journal.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        journal.RowTemplate.Height = 40;
        journal.DefaultCellStyle = new DataGridViewCellStyle { Font = Theme.Font(9), ForeColor = Theme.Text, BackColor = Color.White, SelectionBackColor = Theme.Info, SelectionForeColor = Theme.Text, Padding = new Padding(6), WrapMode = DataGridViewTriState.True };
        journal.EnableHeadersVisualStyles = false;
        journal.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Info, ForeColor = Theme.Text, Font = Theme.Font(9, true), Padding = new Padding(6) };
        journal.ColumnHeadersHeight = 34;
        journal.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        journal.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Data", FillWeight = 28 });
        journal.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Operațiune", FillWeight = 38 });
        journal.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rezultat", FillWeight = 34 });
        journal.CellClick += (_, e) => { if (e.RowIndex >= 0 && journal.Rows[e.RowIndex].Tag is Transaction transaction) Details(transaction); };
        journal.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return && journal.CurrentRow?.Tag is Transaction transaction) { e.Handled = true; Details(transaction); } };
        page.Controls.Add(journal);
        page.Controls.Add(journalCount);
    }

    private void RefreshJournal()
    {
        // No columns means BuildJournal has not run yet.
        if (journal.Columns.Count == 0) return;
        try
        {
            var transactions = store.ReadTransactions();
            journal.Rows.Clear();
            // Only the first 200 transactions are shown; the count line reports the full total.
            foreach (var transaction in transactions.Take(200))
            {
                var index = journal.Rows.Add(transaction.Created.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), transaction.Source,
                    transaction.Outcome == Outcome.Accepted ? "Confirmat" : transaction.Outcome == Outcome.Rejected ? "Respins" : transaction.Outcome == Outcome.Reconciled ? "Verificat manual" : "Neconfirmat");
                journal.Rows[index].Tag = transaction;
            }
            journal.ClearSelection();
            journalCount.Text = $"{Math.Min(200, transactions.Count)} din {transactions.Count} operațiuni · istoricul complet este păstrat local";
        }
        catch (Exception exception) { status.Text = $"Jurnalul nu poate fi citit: {exception.Message}"; }
    }

    private void Details(Transaction transaction)
    {
        using var dialog = new Form
        {
            Icon = AppIcon.Value,
            Text = "Detaliile operațiunii",
            Size = new Size(620, 460),
            MinimumSize = new Size(340, 280),
            StartPosition = FormStartPosition.CenterParent,
            Font = Theme.Font(10),
            BackColor = Theme.Background,
            MinimizeBox = false,
            MaximizeBox = false
        };
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font = Theme.Font(9),
            Text = $"{transaction.Created.ToLocalTime():dd.MM.yyyy HH:mm:ss}\r\n{transaction.Source}\r\nID: {transaction.Id}\r\n{transaction.Endpoint}\r\n\r\nComenzi:\r\n{string.Join("\r\n", transaction.Commands)}\r\n\r\n{Describe(transaction)}\r\n{transaction.Reply?.ReceiptInfo}\r\n{transaction.Reply?.RawResponse}"
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        var close = new AppButton { Text = "Închide", Width = 90 };
        close.Click += (_, _) => dialog.Close();
        buttons.Controls.Add(close);
        // The "checked on device" action appears only for transactions needing review; the prompt
        // notes that no command is resent.
        if (transaction.NeedsReview)
        {
            var reconcile = new AppButton { Text = "Am verificat rezultatul pe echipament", Width = 300 };
            reconcile.Click += async (_, _) =>
            {
                if (MessageBox.Show(dialog, "Ai verificat pe echipament rezultatul? Operațiunea va fi marcată ca verificată. Nicio comandă nu este retrimisă.", "Confirmare verificare", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                reconcile.Enabled = false;
                // On success the journal is redrawn and the dialog closes; on failure the button
                // comes back so the user can retry.
                try { await service.ReconcileAsync(transaction.Id); RefreshJournal(); dialog.Close(); }
                catch (Exception exception) { MessageBox.Show(dialog, exception.Message); reconcile.Enabled = true; }
            };
            buttons.Controls.Add(reconcile);
        }
        dialog.Padding = new Padding(12);
        dialog.Controls.Add(text);
        dialog.Controls.Add(buttons);
        dialog.CancelButton = close;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Outcomes other than Accepted, Rejected and Reconciled count as unconfirmed; when the reply
    /// has no error text, the message says the app stopped during the operation.
    /// </summary>
    private static string Describe(Transaction result) =>
        result.Outcome == Outcome.Accepted ? $"Confirmat de EvnoNo · număr: {result.Reply?.ReceiptNumber}" :
        result.Outcome == Outcome.Rejected ? $"Respins / indisponibil · {result.Reply?.ErrorCode}: {result.Reply?.ErrorInfo}" :
        result.Outcome == Outcome.Reconciled ? "Verificat manual pe echipament." :
        $"Rezultat neconfirmat · {result.Reply?.ErrorInfo ?? "Aplicația s-a oprit în timpul operațiunii."} Verifică echipamentul înainte de continuare.";
    protected override void Dispose(bool disposing)
    {
        // resourcesDisposed makes a second Dispose call do nothing.
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            supportTimer.Dispose();
            // Cancelled before disposal so any refresh still awaiting ends with cancellation.
            supportLifetime.Cancel();
            supportLifetime.Dispose();
            supportHttp.Dispose();
            queueTimer.Dispose();
            connectionTimer.Dispose();
            tray?.Dispose();
            tips.Dispose();
            http.Dispose();
            // Disposing the lease releases the lock file.
            lease.Dispose();
            monitorCancellation?.Dispose();
            searchCancellation?.Dispose();
            probeCancellation?.Dispose();
        }
        base.Dispose(disposing);
    }
}
