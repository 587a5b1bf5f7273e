using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;

namespace MinoVio.WinForms;

/// <summary>
/// Reads or prints an MF or JE report, or downloads the ANAF export (RF), for the range chosen in
/// its fields. The work itself is the run function MainForm hands in.
/// </summary>
internal sealed class FiscalReportDialog : Form
{
    private readonly string kind;
    private readonly Func<ReportOptions, CancellationToken, IProgress<AnafTransferProgress>, Task<Transaction?>> run;
    private readonly Func<bool> canRun;
    private readonly RadioButton byDate = new() { Name = "ReportByDate", Text = "După dată", Checked = true, AutoSize = true };
    private readonly RadioButton byZ = new() { Name = "ReportByZ", Text = "După Z", AutoSize = true };
    private readonly RadioButton byReceipt = new() { Name = "ReportByReceipt", Text = "După bon", AutoSize = true };
    private readonly DateTimePicker from = new() { Name = "ReportFrom", Format = DateTimePickerFormat.Custom, Dock = DockStyle.Fill };
    private readonly DateTimePicker to = new() { Name = "ReportTo", Format = DateTimePickerFormat.Custom, Dock = DockStyle.Fill };
    private readonly CheckBox useTime = new() { Name = "ReportUseTime", Text = "Cu ore (interval exact)", AutoSize = true };
    private readonly NumericUpDown first = new() { Name = "ReportFirst", Minimum = 1, Maximum = 999999, Value = 1, Width = 100 };
    private readonly NumericUpDown last = new() { Name = "ReportLast", Minimum = 1, Maximum = 999999, Value = 1, Width = 100 };
    private readonly CheckBox detailed = new() { Name = "ReportDetailed", Text = "Detaliat", AutoSize = true };
    private readonly ComboBox documentType = new() { Name = "ReportDocumentType", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox print = new() { Name = "ReportPrint", Text = "Tipărește pe echipament", AutoSize = true };
    private readonly EntryBox folder = new() { Name = "ReportFolder", Dock = DockStyle.Fill };
    private readonly ProgressBar progressBar = new() { Dock = DockStyle.Fill, Maximum = 100 };
    private readonly Label progressText = Theme.Label("", true);
    private readonly TextBox result = new() { Name = "ReportResult", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.White, Font = new Font(FontFamily.GenericMonospace, 9) };
    private readonly AppButton runButton, saveButton, closeButton;
    private CancellationTokenSource? running;
    private bool lastAccepted;

    public FiscalReportDialog(string kind, string host, Func<ReportOptions, CancellationToken, IProgress<AnafTransferProgress>, Task<Transaction?>> run, Func<Task> export, Func<bool> canRun, string anafFolder)
    {
        this.kind = kind;
        this.run = run;
        this.canRun = canRun;
        Text = kind switch { "MF" => "Raport MF · memorie fiscală", "JE" => "Raport JE · jurnal electronic", _ => "Export ANAF" };
        Icon = AppIcon.Value;
        Font = Theme.Font(10); BackColor = Theme.Background;
        ClientSize = new Size(640, 600); MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12), ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control control, float height = 34)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var caption = Theme.Label(label, false);
            caption.Dock = DockStyle.Fill; caption.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(caption, 0, layout.RowStyles.Count - 1);
            layout.Controls.Add(control, 1, layout.RowStyles.Count - 1);
        }
        FlowLayoutPanel Flow(params Control[] controls)
        {
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            flow.Controls.AddRange(controls);
            return flow;
        }
        var heading = Theme.Label($"{Text} · {host}", false);
        heading.Font = Theme.Font(12, true);
        heading.Dock = DockStyle.Fill;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.Controls.Add(heading, 0, 0); layout.SetColumnSpan(heading, 2);

        from.Value = DateTime.Today;
        to.Value = DateTime.Today.AddDays(1).AddSeconds(-1);
        Row("Interval", kind == "JE" ? Flow(byDate, byZ, byReceipt) : Flow(byDate, byZ));
        Row("De la", from);
        Row("Până la", to);
        if (kind == "JE") Row("", useTime);
        Row("Numere", Flow(first, Theme.Label("până la", true), last));
        if (kind == "MF") Row("Opțiuni", Flow(detailed, print));
        if (kind == "JE")
        {
            documentType.Items.AddRange(["Toate documentele", "Bonuri fiscale", "Rapoarte X", "Rapoarte Z", "Intrări/ieșiri numerar"]);
            documentType.SelectedIndex = 0;
            Row("Documente", documentType);
            Row("Opțiuni", print);
        }
        if (kind == "RF")
        {
            folder.Text = anafFolder;
            var browse = new AppButton("Alege…", false) { Width = 90, Margin = new Padding(6, 0, 0, 0) };
            browse.Click += (_, _) =>
            {
                using var choose = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Folderul local pentru fișierele ANAF" };
                if (choose.ShowDialog(this) == DialogResult.OK) folder.Text = choose.SelectedPath;
            };
            var folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            folderRow.Controls.Add(folder, 0, 0); folderRow.Controls.Add(browse, 1, 0);
            Row("Folder local", folderRow, 38);
            progressText.Dock = DockStyle.Fill;
            Row("Transfer", progressBar, 24);
            Row("", progressText, 24);
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(result, 0, layout.RowStyles.Count - 1); layout.SetColumnSpan(result, 2);

        runButton = new AppButton(kind == "RF" ? "Descarcă" : "Execută", true) { Name = "ReportRun", Width = 150 };
        saveButton = new AppButton("Salvează în fișier", false) { Name = "ReportSave", Width = 160, Enabled = false };
        closeButton = new AppButton("Închide", false) { Name = "ReportClose", Width = 110 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
        buttons.Controls.AddRange([closeButton, saveButton, runButton]);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.Controls.Add(buttons, 0, layout.RowStyles.Count - 1); layout.SetColumnSpan(buttons, 2);
        layout.RowCount = layout.RowStyles.Count;
        Controls.Add(layout);

        foreach (var control in new Control[] { byDate, byZ, byReceipt, useTime, print }) control.Click += (_, _) => UpdateFields();
        runButton.Click += async (_, _) => await RunAsync();
        saveButton.Click += async (_, _) => await export();
        // While a run is in progress the button cancels it; otherwise it closes the dialog.
        closeButton.Click += (_, _) => { if (running is not null) running.Cancel(); else Close(); };
        FormClosing += (_, _) => running?.Cancel();
        UpdateFields();
        UpdateAvailability();
    }

    private void UpdateFields()
    {
        var dates = byDate.Checked;
        from.Enabled = to.Enabled = useTime.Enabled = dates;
        first.Enabled = last.Enabled = !dates;
        from.CustomFormat = to.CustomFormat = useTime.Checked && dates ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy";
        documentType.Enabled = byReceipt.Enabled = !print.Checked;
    }

    /// <summary>
    /// The options the fields describe. Times are kept only for a JE read by date with hours.
    /// </summary>
    internal ReportOptions Options()
    {
        var withTime = kind == "JE" && byDate.Checked && useTime.Checked;
        return new ReportOptions(kind, !byDate.Checked, withTime ? from.Value : from.Value.Date, withTime ? to.Value : to.Value.Date,
            (int)first.Value, (int)last.Value, kind != "RF" && print.Checked, kind == "MF" && detailed.Checked,
            kind == "RF" ? folder.Text.Trim() : "", kind == "JE" && byReceipt.Checked ? "Receipt" : null, withTime,
            kind == "JE" ? Math.Max(0, documentType.SelectedIndex) : 0);
    }

    private async Task RunAsync()
    {
        if (running is not null || !canRun()) return;
        using var cancellation = new CancellationTokenSource();
        running = cancellation;
        closeButton.Text = "Oprește";
        progressBar.Value = 0;
        progressText.Text = "";
        UpdateAvailability();
        try
        {
            var transfer = new Progress<AnafTransferProgress>(ShowProgress);
            var transaction = await run(Options(), cancellation.Token, transfer);
            if (transaction is not null)
            {
                result.Text = ReportResultText.Display(transaction).Replace("\r\n", "\n").Replace("\n", "\r\n");
                lastAccepted = transaction.Outcome == Outcome.Accepted && !string.IsNullOrWhiteSpace(transaction.Reply?.ReceiptInfo);
            }
        }
        finally
        {
            running = null;
            if (!IsDisposed)
            {
                closeButton.Text = "Închide";
                UpdateAvailability();
            }
        }
    }

    private void ShowProgress(AnafTransferProgress progress)
    {
        if (IsDisposed) return;
        var percent = progress.Stage == AnafTransferStage.Completed ? 100 : progress.TotalBytes > 0 ? (int)Math.Min(100, progress.Bytes * 100 / progress.TotalBytes.Value) : 0;
        progressBar.Value = percent;
        progressText.Text = progress.Stage switch
        {
            AnafTransferStage.Preparing => "Se conectează la serverul EvnoNo…",
            AnafTransferStage.Downloading => $"Se descarcă: {progress.Bytes / 1024.0:0.0} KB" + (progress.TotalBytes is { } total ? $" din {total / 1024.0:0.0} KB" : ""),
            AnafTransferStage.Extracting => "Se salvează și se extrag fișierele…",
            _ => "Transfer finalizat."
        };
    }

    /// <summary>
    /// Re-reads canRun: running needs it, and saving needs it and an accepted result with text.
    /// </summary>
    public void UpdateAvailability()
    {
        if (IsDisposed) return;
        var allowed = canRun();
        runButton.Enabled = allowed && running is null;
        saveButton.Enabled = allowed && running is null && lastAccepted;
    }
}
