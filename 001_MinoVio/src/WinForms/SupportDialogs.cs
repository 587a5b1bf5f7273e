using System.Drawing;
using System.Windows.Forms;
using MinoVio.Support;

namespace MinoVio.WinForms;

internal enum SupportSendChoice { Ticket, Log, LastError }

/// <summary>
/// Asks what to send to support: a ticket, the journal of a period, or the last error.
/// </summary>
internal sealed class SupportSendChoiceDialog : Form
{
    private readonly RadioButton ticket, log, lastError;

    public SupportSendChoiceDialog()
    {
        Text = "Trimite către Suport EvnoNo";
        Icon = AppIcon.Value;
        Font = Theme.Font(10); BackColor = Theme.Background;
        ClientSize = new Size(420, 230); FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 14), ColumnCount = 2, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        foreach (var height in new[] { 32, 34, 34, 34, 48 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        var heading = SupportUi.Label("Ce doriți să trimiteți?", 11, true);
        layout.Controls.Add(heading, 0, 0); layout.SetColumnSpan(heading, 2);
        ticket = new RadioButton { Name = "SupportChoiceTicket", Text = "Tichet de suport (descrierea problemei)", Checked = true, Dock = DockStyle.Fill };
        log = new RadioButton { Name = "SupportChoiceLog", Text = "Log (jurnalul unei perioade)", Dock = DockStyle.Fill };
        lastError = new RadioButton { Name = "SupportChoiceLastError", Text = "Ultima eroare", Dock = DockStyle.Fill };
        var row = 1;
        foreach (var option in new[] { ticket, log, lastError }) { layout.Controls.Add(option, 0, row); layout.SetColumnSpan(option, 2); row++; }
        var cancel = new AppButton("Renunță", false) { Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel };
        var accept = new AppButton("Continuă", true) { Dock = DockStyle.Fill, DialogResult = DialogResult.OK };
        layout.Controls.Add(cancel, 0, 4); layout.Controls.Add(accept, 1, 4);
        Controls.Add(layout); AcceptButton = accept; CancelButton = cancel;
    }

    public SupportSendChoice Choice => log.Checked ? SupportSendChoice.Log : lastError.Checked ? SupportSendChoice.LastError : SupportSendChoice.Ticket;
}

/// <summary>
/// A sent ticket with its status and the reply from support.
/// </summary>
internal sealed class SupportTicketDetailsDialog : Form
{
    public SupportTicketDetailsDialog(SupportTicketRecord ticket)
    {
        Text = "Tichet de suport";
        Icon = AppIcon.Value;
        Font = Theme.Font(10); BackColor = Theme.Background;
        Size = new Size(560, 440); MinimumSize = new Size(360, 300);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
        Padding = new Padding(12);
        var text = new TextBox
        {
            Name = "SupportTicketDetails",
            Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.White,
            Text = $"Tichet: {(ticket.TicketNumber.HasValue ? "#" + ticket.TicketNumber : "—")}\r\n" +
                   $"Trimis: {ticket.CreatedUtc.ToLocalTime():dd.MM.yyyy HH:mm}\r\n" +
                   $"Stare: {ticket.Status}\r\n" +
                   $"Confirmat de suport: {(ticket.Confirmed ? "da" : "nu")}\r\n\r\n" +
                   $"Subiect: {ticket.Title}\r\n\r\nDescriere:\r\n{ticket.Description}\r\n\r\n" +
                   $"Răspuns suport:\r\n{(string.IsNullOrWhiteSpace(ticket.Reply) ? "—" : ticket.Reply)}"
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        var close = new AppButton("Închide", false) { Width = 100, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        Controls.Add(text); Controls.Add(buttons);
        CancelButton = close;
    }
}
