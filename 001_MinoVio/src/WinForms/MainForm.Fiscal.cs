/*
 * Builds the support page: a button that opens the support centre in the default browser, a button
 * that sends a new ticket or log package, and a list of the tickets sent from this installation.
 * The tickets live in a SupportTicketJournal kept in a ProtectedSupportStore under the app's
 * storage root. RenderSupportTickets redraws the list from that journal, and RefreshSupportAsync
 * fetches updates for the tickets the client may access, saves them and redraws. A one-minute
 * timer refreshes while the page is visible, and supportLifetime is cancelled on stop so an
 * in-flight refresh ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;
using MinoVio.Support;

namespace MinoVio.WinForms;

internal sealed partial class MainForm
{
    /// <summary>
    /// A client just for support calls, with a 15-second timeout; the main http client has none.
    /// </summary>
    private readonly HttpClient supportHttp = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// 60 000 ms, so one refresh per minute while the page is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer supportTimer = new() { Interval = 60000 };
    /// <summary>
    /// Cancelled by StopAsync and Dispose; every refresh request uses its token.
    /// </summary>
    private readonly CancellationTokenSource supportLifetime = new();
    /// <summary>
    /// Assigned in BuildSupport; it stays null until then.
    /// </summary>
    private SupportTicketJournal supportTickets = null!;
    private DefaultSupportSettingsService supportSettings = null!;
    private readonly ListView supportList = new()
    {
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        ForeColor = Theme.Text
    };
    private readonly Label supportStatus = Theme.Label("Tichetele trimise din această instalare. Click pe un tichet pentru detalii.", true);
    private AppButton supportRefresh = null!;
    private AppButton supportCreate = null!;
    private bool refreshingSupport;

    private void BuildSupport()
    {
        // This local store shadows the ConnectStore field, which is reached through this.store for
        // its root.
        var store = new ProtectedSupportStore(this.store.Root);
        supportTickets = new SupportTicketJournal(store);
        supportSettings = new DefaultSupportSettingsService(store);
        var page = Page("Support");
        var actions = AddCard(page, 150);
        var heading = Add(actions, Theme.Label("Contactează Suport EvnoNo", false));
        heading.Font = Theme.Font(12, true);
        var center = Button(actions, "Deschide - Centru Suport EvnoNo", () =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://support.example/") { UseShellExecute = true }); }
            catch (Exception exception) { status.Text = $"Centrul de suport nu poate fi deschis: {exception.Message}"; }
            return Task.CompletedTask;
        }, true);
        supportCreate = Button(actions, "Trimite Tichet de suport", CreateSupportAsync);
        actions.Resize += (_, _) =>
        {
            var width = actions.ClientSize.Width - 24;
            heading.SetBounds(12, 12, width, 26);
            center.SetBounds(12, 46, width, 38);
            supportCreate.SetBounds(12, 92, width, 38);
        };
        // Widening the card by one pixel raises Resize, so the layout handler above runs once
        // during build.
        actions.Width += 1;

        var tickets = AddCard(page, 300);
        var title = Add(tickets, Theme.Label("Tichetele trimise", false));
        title.Font = Theme.Font(12, true);
        supportRefresh = Button(tickets, "Actualizează", () => RefreshSupportAsync(true));
        supportList.Columns.Add("Data", 110);
        supportList.Columns.Add("Tichet", 80);
        supportList.Columns.Add("Subiect", 180);
        supportList.Columns.Add("Stare", 130);
        supportList.AccessibleName = "Tichetele de suport trimise";
        tickets.Controls.AddRange([supportList, supportStatus]);
        supportList.MouseClick += (_, e) =>
        {
            // Only a left click on an actual row opens details; clicks on empty space find no
            // item.
            if (e.Button == MouseButtons.Left && supportList.HitTest(e.Location).Item?.Tag is SupportTicketRecord item) SupportDetails(item);
        };
        supportList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return && supportList.SelectedItems.Count > 0 && supportList.SelectedItems[0].Tag is SupportTicketRecord item)
            {
                // Suppressing the key press keeps Enter from reaching the list as well.
                e.SuppressKeyPress = true;
                SupportDetails(item);
            }
        };
        tickets.Resize += (_, _) =>
        {
            var width = tickets.ClientSize.Width - 24;
            title.SetBounds(12, 12, Math.Max(100, width - 130), 34);
            supportRefresh.SetBounds(tickets.Width - 128, 12, 116, 34);
            supportList.SetBounds(12, 54, width, 184);
            supportStatus.SetBounds(12, 244, width, 44);
            // Date and ticket columns have fixed widths; the rest is split between subject and
            // status. At width 476 each gets 153, status 149 after the 4 px allowance.
            supportList.Columns[0].Width = 105;
            supportList.Columns[1].Width = 65;
            supportList.Columns[2].Width = Math.Max(100, (width - 170) / 2);
            supportList.Columns[3].Width = Math.Max(100, (width - 170) / 2 - 4);
        };
        // Same one-pixel nudge to run the tickets layout once.
        tickets.Width += 1;

        supportTimer.Tick += async (_, _) => { if (Visible && page.Visible) await RefreshSupportAsync(false); };
        supportTimer.Start();
        RenderSupportTickets();
    }

    private void RenderSupportTickets()
    {
        try
        {
            supportList.BeginUpdate();
            supportList.Items.Clear();
            // Newest tickets first, ordered by their UTC creation time.
            foreach (var item in supportTickets.Read().OrderByDescending(t => t.CreatedUtc))
            {
                supportList.Items.Add(new ListViewItem(
                [
                    item.CreatedUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                    item.TicketNumber.HasValue ? $"#{item.TicketNumber}" : "—",
                    item.Title,
                    item.Status
                ]) { Tag = item });
            }
        }
        catch (Exception exception) { supportStatus.Text = $"Jurnalul de suport nu poate fi citit: {exception.Message}"; }
        finally { supportList.EndUpdate(); }
    }

    private void SupportDetails(SupportTicketRecord item)
    {
        using var dialog = new SupportTicketDetailsDialog(item);
        dialog.ShowDialog(this);
    }

    private async Task RefreshSupportAsync(bool manual)
    {
        // refreshingSupport blocks overlap between the timer, page visits and manual refreshes.
        if (refreshingSupport || stopping || supportLifetime.IsCancellationRequested) return;
        refreshingSupport = true;
        supportRefresh.Enabled = false;
        try
        {
            // Automatic refreshes skip tickets whose status is "Închis"; a manual refresh includes
            // them. Tickets without ClientAccess are never fetched.
            var pending = supportTickets.Read().Where(t => t.ClientAccess && (manual || t.Status != "Închis")).ToArray();
            foreach (var ticket in pending)
            {
                await SupportTicketJournal.RefreshAsync(supportHttp, ticket, supportLifetime.Token);
                // Checked after each fetch so a stop does not save a ticket whose refresh was
                // interrupted.
                supportLifetime.Token.ThrowIfCancellationRequested();
                supportTickets.Save(ticket);
            }
            if (!IsDisposed)
            {
                RenderSupportTickets();
                supportStatus.Text = pending.Length == 0 ? "Nu există tichete de actualizat." : $"Ultima actualizare: {DateTime.Now:HH:mm:ss}";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!IsDisposed) supportStatus.Text = $"Starea nu poate fi actualizată: {exception.Message}"; }
        finally
        {
            refreshingSupport = false;
            // The button is not re-enabled during shutdown.
            if (!IsDisposed && !stopping) supportRefresh.Enabled = true;
        }
    }

    private async Task CreateSupportAsync()
    {
        if (stopping) return;
        using var choice = new SupportSendChoiceDialog();
        if (choice.ShowDialog(this) != DialogResult.OK) return;
        var kind = choice.Choice;
        // The log period defaults to today only; the date dialog appears only for the Log choice.
        var from = DateTime.Today;
        var to = DateTime.Today;
        if (kind == SupportSendChoice.Log)
        {
            using var period = new SupportLogPeriodDialog(from, to);
            if (period.ShowDialog(this) != DialogResult.OK) return;
            from = period.FromDate;
            to = period.ToDate;
        }
        supportCreate.Enabled = false;
        try
        {
            // Settings and token are captured now, so the package uses the values at click time
            // even if they change while the dialog is open.
            var snapshotSettings = settings;
            var snapshotToken = apiToken;
            // A Ticket choice sends only the metadata request; the other choices build a log
            // package, with LastError selecting the last-error variant and the chosen date range.
            using var dialog = new SupportJournalDialog(
                kind == SupportSendChoice.LastError,
                (key, ct) => kind == SupportSendChoice.Ticket
                    ? SupportLogPackage.CreateRequest(SupportPackageFactory.Metadata(snapshotSettings), key, ct)
                    : SupportPackageFactory.Create(store, snapshotSettings, kind == SupportSendChoice.LastError, from, to, snapshotToken, key, ct),
                supportSettings.LoadAsync,
                tickets: supportTickets,
                ticketTitle: kind == SupportSendChoice.Ticket ? "Tichet de suport EvnoNo.Connect" : null,
                narrative: kind == SupportSendChoice.Ticket);
            dialog.ShowDialog(this);
            // Redraws first from the local journal, then fetches server updates.
            RenderSupportTickets();
            await RefreshSupportAsync(false);
        }
        catch (Exception exception) { supportStatus.Text = exception.Message; }
        finally { if (!IsDisposed && !stopping) supportCreate.Enabled = true; }
    }
}
