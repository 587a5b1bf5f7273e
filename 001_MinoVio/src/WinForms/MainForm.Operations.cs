/*
 * Builds the operations and reports pages and runs manual commands against the saved endpoint.
 * Each action goes through RunAsync, which refuses it while another operation, a file being
 * processed or a network search is in progress. Commands are wrapped by FiscalCommands.Target with
 * the saved device ID and sent through CommandService.ExecuteAsync; cash in and out first ask for
 * an amount. Reports open FiscalReportDialog, which calls back into ExecuteReportDialogAsync to
 * print, read or export and into ExportReportAsync to save the last report text. reportText and
 * reportFileName hold that last result between the two calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;

namespace MinoVio.WinForms;

internal sealed partial class MainForm
{
    private void BuildOperations()
    {
        var page = Page("Operations");
        var card = AddCard(page, 310);
        var help = Add(card, Theme.Label("Acțiuni pentru echipamentul configurat", false));
        help.ForeColor = Theme.Muted;
        var buttons = new List<AppButton>();
        (string Text, string Command)[] tests = [("Raport X", "X^"), ("Raport Z", "Z^"), ("+ numerar", "IN"), ("- numerar", "OUT"), ("Status", "STATUS^")];
        // Each button's lambda captures its own item, so every button sends its own command.
        foreach (var item in tests) buttons.Add(Button(card, item.Text, () => OperationAsync(item.Command, item.Text)));
        buttons.Add(Button(card, "Setări conexiune", () => { ShowPage("Connection"); return Task.CompletedTask; }));
        buttons.Add(Button(card, "Export ANAF", () => { OpenReports("RF"); return Task.CompletedTask; }));
        buttons.Add(Button(card, "Rapoarte", () => { ShowPage("Reports"); return Task.CompletedTask; }));
        var cancel = Button(card, "Anulare bon deschis", () => OperationAsync("VB^", "Anulare bon deschis"));
        var note = Add(card, Theme.Label("Rapoartele și operațiunile disponibile depind de modelul echipamentului și de versiunea serverului EvnoNo.", true));
        void LayoutCard()
        {
            var width = card.ClientSize.Width;
            var half = (width - 32) / 2;
            help.SetBounds(12, 12, width - 24, 28);
            for (var index = 0; index < buttons.Count; index++)
                buttons[index].SetBounds(12 + index % 2 * (half + 8), 46 + index / 2 * 42, half, 34);
            cancel.SetBounds(12, 214, width - 24, 34);
            note.SetBounds(12, 256, width - 24, 50);
            // The card height is fixed, whatever the width.
            card.Height = 318;
        }
        card.Resize += (_, _) => LayoutCard();
        LayoutCard();
    }

    private Task OperationAsync(string operation, string caption) => RunAsync(async () =>
    {
        var command = operation;
        if (operation is "IN" or "OUT")
        {
            var amount = PromptAmount(operation == "IN");
            // A cancelled amount dialog ends the operation without sending anything.
            if (amount is null) return;
            command = FiscalCommands.Cash(operation == "IN", amount.Value);
        }
        var endpoint = SavedEndpoint();
        // Only X^ and Z^ among these buttons ask for confirmation; Z^ adds a warning. Cash
        // operations were already confirmed through the amount dialog.
        if (operation is not ("IN" or "OUT" or "VB^" or "STATUS^") && !Confirm(caption, $"Trimiți operațiunea către {endpoint.Host}?{(command == "Z^" ? " Raportul Z închide ziua fiscală." : "")}"))
            return;
        var result = await service.ExecuteAsync(endpoint, FiscalCommands.Target([command], settings.DeviceId), caption, apiToken);
        // A STATUS^ sent by hand also updates the connection dot.
        if (command == "STATUS^") SetConnected(result.Outcome == Outcome.Accepted);
        status.Text = command == "STATUS^" && result.Outcome == Outcome.Accepted ? $"Conectat la EvnoNo · {endpoint.Host}" : Describe(result);
    });

    private decimal? PromptAmount(bool incoming)
    {
        using var dialog = new Form
        {
            Icon = AppIcon.Value,
            Text = incoming ? "Introducere numerar" : "Extragere numerar",
            ClientSize = new Size(350, 148),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            Font = Theme.Font(10),
            BackColor = Theme.Background,
            MinimizeBox = false,
            MaximizeBox = false
        };
        Add(dialog, Theme.Label("Suma în RON, de exemplu 25,50", false)).SetBounds(12, 10, 326, 26);
        var input = Add(dialog, new EntryBox());
        input.SetBounds(12, 44, 326, 32);
        decimal? amount = null;
        var ok = new AppButton { Text = "Execută", Primary = true };
        ok.SetBounds(12, 98, 155, 34);
        var cancel = new AppButton { Text = "Renunță", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(183, 98, 155, 34);
        ok.Click += (_, _) =>
        {
            // The comma becomes a dot and the invariant culture parses it: "25,50" gives 25.50.
            // AllowDecimalPoint rejects signs and thousands separators, so "1.000,5" becomes
            // "1.000.5" and fails.
            if (!decimal.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            {
                MessageBox.Show(dialog, "Introdu o sumă în lei, de exemplu 25,50.");
                return;
            }
            try
            {
                // The built command is discarded. If Cash throws ArgumentException, its message is
                // shown and the dialog stays open.
                FiscalCommands.Cash(incoming, value);
                amount = value;
                dialog.DialogResult = DialogResult.OK;
            }
            catch (ArgumentException exception) { MessageBox.Show(dialog, exception.Message); }
        };
        dialog.Controls.AddRange([ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => input.Input.Focus();
        // amount is set only on the OK path, so closing or cancelling returns null.
        return dialog.ShowDialog(this) == DialogResult.OK ? amount : null;
    }

    private void BuildReports()
    {
        var page = Page("Reports");
        var choices = AddCard(page, 122);
        var title = Add(choices, Theme.Label("Rapoarte", false));
        title.Font = Theme.Font(12, true);
        var mf = Button(choices, "Raport MF", () => { OpenReports("MF"); return Task.CompletedTask; });
        var je = Button(choices, "Raport JE", () => { OpenReports("JE"); return Task.CompletedTask; });
        var anaf = Button(choices, "Export ANAF", () => { OpenReports("RF"); return Task.CompletedTask; });
        void LayoutChoices()
        {
            var width = choices.ClientSize.Width;
            var half = (width - 32) / 2;
            title.SetBounds(12, 12, width - 24, 26);
            mf.SetBounds(12, 46, half, 34);
            je.SetBounds(20 + half, 46, half, 34);
            anaf.SetBounds(12, 88, width - 24, 34);
            choices.Height = 134;
        }
        choices.Resize += (_, _) => LayoutChoices();
        LayoutChoices();
    }

    private void OpenReports(string kind)
    {
        // Reports use the same blocking rules as RunAsync, checked before the dialog opens.
        if (busy || stopping || service.IsProcessingFile) { status.Text = "Se procesează un bon. Operațiunile manuale sunt blocate până la finalizarea lui."; return; }
        // The output folder defaults to Documents\EvnoNo\ANAF unless one was saved.
        using var dialog = new FiscalReportDialog(kind, string.IsNullOrWhiteSpace(settings.Address) ? "EvnoNo" : SavedEndpoint().Host,
            ExecuteReportDialogAsync, ExportReportAsync, () => !busy && !stopping && !service.IsProcessingFile,
            string.IsNullOrWhiteSpace(settings.AnafLocalFolder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EvnoNo", "ANAF") : settings.AnafLocalFolder);
        // While the dialog is open, Confirm, the save dialog and UpdateExport use it as the owner
        // and availability target.
        reportDialog = dialog;
        try { dialog.ShowDialog(this); }
        finally { reportDialog = null; }
    }

    private async Task<Transaction?> ExecuteReportDialogAsync(ReportOptions options, CancellationToken cancellationToken, IProgress<AnafTransferProgress> progress)
    {
        // Stays null when RunAsync refuses the action, the user declines, or the action throws
        // (RunAsync shows the error in the status bar).
        Transaction? result = null;
        await RunAsync(async () =>
        {
            // MF and JE without printing read the report text; RF starts an export; every other
            // case builds a print command.
            var readSaft = options.Kind is "MF" or "JE" && !options.Print;
            var startsExport = options.Kind == "RF";
            var command = readSaft || startsExport ? null : options.Build();
            if (readSaft) options.ReadSelection();
            var endpoint = SavedEndpoint();
            var caption = options.Kind == "RF" ? "Export ANAF" : $"Raport {options.Kind}";
            if (startsExport)
            {
                // The selection and local folder are validated before confirming; the folder is
                // saved only once the user confirms.
                AnafDownload.Selection(options);
                var localFolder = AnafDownload.ValidateLocalFolder(options.OutputPath);
                if (!Confirm(caption, $"Descarci fișierele ANAF de la {endpoint.Host}, pentru intervalul selectat, în folderul local:\r\n{localFolder}?")) return;
                settings = settings with { AnafLocalFolder = localFolder };
                store.SaveSettings(settings);
            }
            else if (!readSaft && !Confirm(caption, $"Tipărești raportul pe {endpoint.Host}, pentru intervalul selectat?")) return;
            // Clearing the previous text disables export while the new request runs.
            reportText = null;
            UpdateExport();
            result = startsExport
                ? await service.ExportAnafAsync(endpoint, options, settings.DeviceId, apiToken, cancellationToken, progress)
                : readSaft
                    ? await service.ReadReportAsync(endpoint, options, settings.DeviceId, apiToken, cancellationToken)
                    : await service.ExecuteAsync(endpoint, FiscalCommands.Target([command!], settings.DeviceId), caption, apiToken);
            ShowReport(result);
        });
        return result;
    }

    private void ShowReport(Transaction result)
    {
        // An accepted export that names a folder reports the folder; all other results use the
        // usual description.
        status.Text = result.Outcome == Outcome.Accepted && !string.IsNullOrEmpty(result.Reply?.ExportFolder)
            ? $"Export ANAF salvat local · {result.Reply!.ExportFolder}" : Describe(result);
        // Only accepted results leave text that can be exported.
        reportText = result.Outcome == Outcome.Accepted ? result.Reply?.ReceiptInfo : null;
        reportFileName = result.Reply?.ExportFileName;
        UpdateExport();
    }

    private void UpdateExport() => reportDialog?.UpdateAvailability();

    private Task ExportReportAsync() => RunAsync(async () =>
    {
        // exporting stops a second save dialog opening while one is in progress.
        if (exporting || string.IsNullOrWhiteSpace(reportText)) return;
        var text = reportText!;
        exporting = true;
        UpdateExport();
        try
        {
            using var save = new SaveFileDialog
            {
                Filter = "Fișier text UTF-8 (*.txt)|*.txt|Toate fișierele (*.*)|*.*",
                DefaultExt = "txt",
                AddExtension = true,
                FileName = reportFileName ?? $"EvnoNo.Connect-raport-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                Title = "Salvează raportul EvnoNo",
                OverwritePrompt = true
            };
            // The save dialog belongs to the report dialog when that is open, so it appears above
            // it.
            if (save.ShowDialog(reportDialog ?? (IWin32Window)this) != DialogResult.OK)
            {
                status.Text = "Salvare anulată.";
                return;
            }
            // Written as UTF-8 without a byte-order mark, on a worker thread.
            await Task.Run(() => File.WriteAllText(save.FileName, text, new UTF8Encoding(false)));
            status.Text = $"Fișier salvat: {save.FileName}";
        }
        catch (Exception exception) { status.Text = $"Exportul nu a reușit: {exception.Message}"; }
        finally
        {
            exporting = false;
            UpdateExport();
        }
    });
}
