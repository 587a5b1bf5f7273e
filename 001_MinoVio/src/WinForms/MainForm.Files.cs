/*
 * Builds the folder-monitoring page and runs the loop that hands receipt files to a FolderBridge.
 * StartMonitorAsync saves the folders, wires the bridge events and stores monitorTask.
 * MonitorLoopAsync runs the bridge on a worker thread and, however it ends, clears monitorTask,
 * activeBridge and monitorCancellation and re-enables the folder fields. A non-null monitorTask
 * means monitoring is on: folder saving is refused then, and SaveAndTestAsync awaits it before
 * changing the endpoint. While a file is being processed, RefreshProcessingControls disables the
 * connection, operations and reports pages; a one-second timer and the bridge events keep the
 * waiting count current.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;
using MinoVio.Platforms.Windows;

namespace MinoVio.WinForms;

internal sealed partial class MainForm
{
    private void BuildFiles()
    {
        var page = Page("Files");
        var card = AddCard(page, 250);
        var heading = Add(card, Theme.Label("Monitorizare · Windows", false));
        heading.Font = Theme.Font(12, true);
        var receiptLabel = Add(card, Theme.Label("Bonuri", false));
        var responseLabel = Add(card, Theme.Label("Răspuns", false));
        var help = Add(card, Theme.Label("Monitorizarea pornește automat cu aplicația, pentru IP-ul salvat. Sunt preluate fișierele TXT existente și cele noi.", true));
        card.Controls.AddRange([receiptEntry, responseEntry, monitorStatus, queueCount, processingFile]);
        queueCount.Font = Theme.Font(10, true);
        processingFile.AutoEllipsis = true;
        // The one-second timer refreshes only while this page is shown; RefreshQueueAsync also
        // skips a tick when the previous refresh is still running.
        queueTimer.Tick += async (_, _) => { if (Visible && page.Visible) await RefreshQueueAsync(); };
        queueTimer.Start();
        saveFolders = Button(card, "Salvează folderele", () => RunAsync(async () =>
        {
            if (monitorTask is not null) throw new InvalidOperationException("Oprește monitorizarea înainte de a schimba folderele.");
            var changed = ReadFolders();
            // The folders are created on a worker thread before the settings are saved, so a path
            // that cannot be created fails without being stored.
            await Task.Run(() => changed.GetBridgeFolders().EnsureCreated());
            store.SaveSettings(changed);
            settings = changed;
            receiptEntry.Text = settings.ReceiptFolder;
            responseEntry.Text = settings.ResponseFolder;
            await RefreshQueueAsync();
            monitorStatus.Text = "Foldere salvate. Monitorizare oprită.";
            status.Text = "Folderele de bonuri și răspuns au fost salvate.";
        }));
        monitorButton = Button(card, "Pornește monitorizarea", async () =>
        {
            // Clearing monitorRequested stops SaveAndTestAsync from restarting monitoring. The
            // loop ends after the current operation, and its finally restores the buttons.
            if (monitorTask is not null) { monitorRequested = false; monitorCancellation?.Cancel(); monitorStatus.Text = "Se oprește după operațiunea curentă…"; return; }
            await RunAsync(() => StartMonitorAsync(true));
        }, true);
        void LayoutCard()
        {
            var width = card.ClientSize.Width;
            // Below 410 px each label goes above its field instead of sitting in a left column.
            var stacked = width < 410;
            var fieldLeft = stacked ? 12 : 98;
            var fieldWidth = width - fieldLeft - 12;
            var y = 12;
            heading.SetBounds(12, y, width - 24, 26);
            y += 34;
            foreach (var (label, field) in new[] { (receiptLabel, receiptEntry), (responseLabel, responseEntry) })
            {
                label.SetBounds(12, y, stacked ? width - 24 : 82, stacked ? 22 : 32);
                if (stacked) y += 24;
                field.SetBounds(fieldLeft, y, Math.Max(60, fieldWidth), 32);
                y += 40;
            }
            help.SetBounds(12, y, width - 24, 42);
            y += 48;
            queueCount.SetBounds(12, y, width - 24, 24);
            y += 26;
            processingFile.SetBounds(12, y, width - 24, 24);
            y += 30;
            // The two buttons split the width with an 8 px gap: at width 500, half is 234 and the
            // second button starts at x 254.
            var half = (width - 32) / 2;
            saveFolders.SetBounds(12, y, half, 34);
            monitorButton.SetBounds(20 + half, y, half, 34);
            y += 42;
            monitorStatus.SetBounds(12, y, width - 24, 44);
            var contentHeight = y + 56;
            // Changing the height raises Resize and calls back here; comparing first stops that
            // from looping.
            if (card.Height != contentHeight) card.Height = contentHeight;
        }
        card.Resize += (_, _) => LayoutCard();
        LayoutCard();
    }

    private void RefreshProcessingControls()
    {
        var processing = service.IsProcessingFile;
        reportDialog?.UpdateAvailability();
        // While a file is processed, the manual pages and the status dot are disabled so no
        // command can reach the device at the same time.
        foreach (var route in new[] { "Connection", "Operations", "Reports" }) pages[route].Enabled = !processing && !stopping;
        dot.Enabled = !processing && !stopping;
        processingFile.Text = $"În procesare: {activeBridge?.CurrentFile ?? "—"}";
        tips.SetToolTip(processingFile, processingFile.Text);
        if (processing)
        {
            // Also stops any connection probe while a file is being processed.
            CancelProbe();
            status.Text = "Se procesează un bon. Operațiunile manuale sunt blocate până la finalizarea lui.";
        }
        else if (status.Text == "Se procesează un bon. Operațiunile manuale sunt blocate până la finalizarea lui.") status.Text = "Operațiunile manuale sunt disponibile.";
    }

    private async Task RefreshQueueAsync()
    {
        // refreshingQueue stops timer ticks and bridge events from starting overlapping scans.
        if (refreshingQueue || IsDisposed || stopping) return;
        refreshingQueue = true;
        try
        {
            var folders = settings.GetBridgeFolders();
            var queue = await Task.Run(() => FolderQueueStatus.Capture(folders, null));
            // The count is dropped if the window is closing or the folders changed while the scan
            // ran on the worker thread.
            if (IsDisposed || stopping || folders != settings.GetBridgeFolders()) return;
            queueCount.Text = $"Bonuri în așteptare: {queue.WaitingCount?.ToString() ?? "—"}";
            tips.SetToolTip(queueCount, queue.Error ?? queueCount.Text);
            RefreshProcessingControls();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            queueCount.Text = "Bonuri în așteptare: —";
            tips.SetToolTip(queueCount, exception.Message);
        }
        finally { refreshingQueue = false; }
    }

    private ConnectSettings ReadFolders()
    {
        // Takes the trimmed folder fields and fills empty ones with the Windows defaults.
        var changed = (settings with { ReceiptFolder = receiptEntry.Text.Trim(), ResponseFolder = responseEntry.Text.Trim() }).WithWindowsFolderDefaults();
        // The result is discarded; any exception GetBridgeFolders raises reaches the caller before
        // anything is saved.
        _ = changed.GetBridgeFolders();
        return changed;
    }

    private async Task StartMonitorAsync(bool confirm)
    {
        // Only one monitor loop may exist, and none may start during shutdown.
        if (monitorTask is not null || stopping) return;
        var endpoint = SavedEndpoint();
        var changed = ReadFolders();
        var folders = changed.GetBridgeFolders();
        // confirm is true when the user starts monitoring by hand; automatic starts skip the
        // prompt.
        if (confirm && !Confirm("Pornire monitorizare", $"Fișierele TXT existente și cele noi din {folders.Receipt} vor fi trimise către {endpoint.Host}. Continui?")) return;
        store.SaveSettings(changed);
        settings = changed;
        monitorRequested = true;
        monitorCancellation = new CancellationTokenSource();
        monitorButton.Text = "Oprește monitorizarea";
        receiptEntry.Enabled = responseEntry.Enabled = saveFolders.Enabled = false;
        monitorStatus.Text = $"Monitorizare activă: {folders.Receipt}";
        var bridge = new FolderBridge(service);
        activeBridge = bridge;
        // The bridge raises its events from its worker thread, so Ui moves the handling onto the
        // UI thread.
        bridge.ProcessingChanged += () => Ui(() => { RefreshProcessingControls(); _ = RefreshQueueAsync(); });
        bridge.Message += text => Ui(() => { monitorStatus.Text = text; RefreshJournal(); });
        // monitorTask is assigned only after the events are wired. MonitorLoopAsync yields first,
        // so this assignment always happens before its finally can reset monitorTask to null.
        monitorTask = MonitorLoopAsync(bridge, folders, endpoint, monitorCancellation.Token);
        await Task.Yield();
    }

    private async Task MonitorLoopAsync(FolderBridge bridge, BridgeFolders folders, Uri endpoint, CancellationToken token)
    {
        // Without this yield, a bridge that finished synchronously would run the finally before
        // monitorTask was assigned, leaving a finished task stored as if monitoring were still on.
        await Task.Yield();
        try
        {
            // The bridge runs on the thread pool. The code after the await resumes on the UI
            // thread, so the labels can be updated directly.
            await Task.Run(() => bridge.RunAsync(folders, endpoint, apiToken, token));
            monitorStatus.Text = "Monitorizare oprită.";
        }
        catch (OperationCanceledException) { monitorStatus.Text = "Monitorizare oprită."; }
        catch (Exception exception)
        {
            monitorStatus.Text = $"Monitorizare oprită: {exception.Message}";
            status.Text = exception.Message;
        }
        finally
        {
            activeBridge = null;
            monitorTask = null;
            monitorCancellation?.Dispose();
            monitorCancellation = null;
            monitorButton.Text = "Pornește monitorizarea";
            receiptEntry.Enabled = responseEntry.Enabled = saveFolders.Enabled = true;
            RefreshProcessingControls();
            // The final refresh shows the queue as it stands once monitoring has stopped.
            await RefreshQueueAsync();
            RefreshJournal();
        }
    }
}
