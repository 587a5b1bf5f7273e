/*
 * A modal dialog that builds a support log package in the background, shows a preview of it, and
 * sends it once. The user must tick consent and fill in the subject and description first. When
 * the dialog is shown, it loads the support settings, runs the prepare callback on the thread pool
 * with the settings' API key, and puts the package's preview in the text box. The send handler
 * uploads through SupportDiagnosticsClient and, if a ticket journal was passed in, records the
 * ticket. Both handlers share one cancellation source. Closing the dialog cancels it, and it is
 * disposed after close.
 */
using MinoVio.Support;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MinoVio.WinForms
{
    internal sealed class SupportJournalDialog : Form
    {
        internal const string PrivacyNotice = "Pachetul poate conține comenzi, răspunsuri, texte de bonuri, sume și identificatori ai clientului sau echipamentului. Este trimis către Suport EvnoNo pentru depanare. Parolele și tokenurile identificabile sunt mascate automat, dar verificați previzualizarea și nu trimiteți date personale sau confidențiale care nu sunt necesare. Puteți renunța fără trimitere.";
        /// <summary>
        /// One shared client for every instance of the dialog. It doesn't follow redirects or keep
        /// cookies, and it times out after 60 seconds. A testClient passed to the constructor
        /// replaces it for sends.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(60) };
        private readonly AppButton send, cancel;
        private readonly CheckBox consent;
        private readonly TextBox preview, description, subject, contact;
        private readonly Label status;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private EvnoNoSupportSettings settings;
        private SupportLogPackage package;
        /// <summary>
        /// sending is true only while a request is in flight. attempted stays true once a send
        /// starts, so this dialog never enables a second send, not even after a failure.
        /// </summary>
        private bool sending, attempted;

        /// <summary>
        /// prepare gets the API key and the cancellation token and runs off the UI thread.
        /// narrative shrinks the notice row, shows shorter text and leaves the description empty.
        /// lastError only picks the titles.
        /// </summary>
        internal SupportJournalDialog(bool lastError, Func<string, CancellationToken, SupportLogPackage> prepare, Func<CancellationToken, Task<EvnoNoSupportSettings>> loadSettings = null, HttpClient testClient = null, SupportTicketJournal tickets = null, string ticketTitle = null, bool narrative = false)
        {
            Name = "SupportJournalDialog"; Text = "Trimitere către Suport EvnoNo";
            Icon = AppIcon.Value; Font = Theme.Font(10, false); BackColor = Theme.Background;
            ClientSize = new Size(720, 650); MinimumSize = new Size(620, 560);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 18), ColumnCount = 1, RowCount = 10 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, narrative ? 64 : 108));
            // Row 2 holds the status label. Status() switches its height between 44 and 0.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            // The default title fills the subject and, unless narrative is set, also the
            // description. That lets the user send without typing anything.
            if (ticketTitle == null) ticketTitle = lastError ? "Trimitere ultima eroare - Suport EvnoNo" : "Export Log - Suport EvnoNo";
            Label Row(string text, int row, int size = 10, bool bold = false)
            {
                var label = SupportUi.Label(text, size, bold); label.AutoSize = false; label.Dock = DockStyle.Fill; label.Margin = Padding.Empty;
                layout.Controls.Add(label, 0, row); return label;
            }
            // Empty text hides the status label and collapses its row. Any other text shows the
            // label and gives the row 44 pixels.
            void Status(string text) { SupportUi.SetText(status, text); status.Visible = !string.IsNullOrEmpty(text); layout.RowStyles[2].Height = status.Visible ? 44f : 0f; }
            Row(narrative ? "Tichet de suport" : (lastError ? "Trimite ultima eroare" : "Export Log → Suport EvnoNo"), 0, 18, true);
            Row(narrative ? "Descrierea și datele de identificare afișate vor fi trimise către Suport EvnoNo pentru soluționarea problemei. Includeți doar informațiile necesare. Puteți renunța fără trimitere." : PrivacyNotice, 1);
            status = Row("Se pregătește pachetul…", 2); status.Name = "SupportJournalStatus"; status.ForeColor = Theme.Muted;
            var subjectRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            subjectRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); subjectRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            subjectRow.Controls.Add(SupportUi.Label("Subiect", 10, true), 0, 0);
            subject = new TextBox { Name = "SupportSubject", AccessibleName = "Subiect", Multiline = false, MaxLength = 200, Dock = DockStyle.Fill, Text = ticketTitle };
            subjectRow.Controls.Add(subject, 1, 0);
            layout.Controls.Add(subjectRow, 0, 3);
            var descriptionRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            descriptionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); descriptionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            descriptionRow.Controls.Add(SupportUi.Label("Descriere", 10, true), 0, 0);
            // In narrative mode the description starts empty, so the send button stays disabled
            // until the user types something that isn't whitespace.
            description = new TextBox { Name = "SupportDescription", AccessibleName = "Descriere", Multiline = true, Dock = DockStyle.Fill, MaxLength = 3800, Text = narrative ? "" : ticketTitle, ScrollBars = ScrollBars.Vertical };
            descriptionRow.Controls.Add(description, 1, 0);
            layout.Controls.Add(descriptionRow, 0, 4);
            var contactRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 8, 0, 0) };
            contactRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); contactRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            contactRow.Controls.Add(SupportUi.Label("Contact (opțional)"), 0, 0);
            contact = new TextBox { Name = "SupportContact", AccessibleName = "Contact (opțional)", Dock = DockStyle.Fill, MaxLength = 320 }; contactRow.Controls.Add(contact, 1, 0);
            layout.Controls.Add(contactRow, 0, 5);
            Row("Previzualizare date", 6, bold: true);
            preview = new TextBox { Name = "SupportPreview", AccessibleName = "Previzualizare date", Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 9), BackColor = Color.White };
            layout.Controls.Add(preview, 0, 7);
            consent = new CheckBox { Name = "SupportConsent", Text = "Am verificat datele și solicit trimiterea lor către Suport EvnoNo.", Checked = false, Dock = DockStyle.Fill, AutoSize = false };
            layout.Controls.Add(consent, 0, 8);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            cancel = new AppButton("Renunță", false) { Name = "SupportCancel", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            send = new AppButton("Trimite către suport", true) { Name = "SupportSend", Dock = DockStyle.Fill, Enabled = false, Margin = Padding.Empty };
            actions.Controls.Add(cancel, 0, 0); actions.Controls.Add(send, 1, 0); layout.Controls.Add(actions, 0, 9);
            Controls.Add(layout); CancelButton = cancel;

            // Sending is allowed only when every condition holds. For example, with the package
            // ready and consent ticked, a description of only spaces still keeps the button
            // disabled.
            void UpdateSend() { send.Enabled = package != null && consent.Checked && !sending && !attempted && !string.IsNullOrWhiteSpace(subject.Text) && !string.IsNullOrWhiteSpace(description.Text); }
            subject.TextChanged += delegate { UpdateSend(); }; consent.CheckedChanged += delegate { UpdateSend(); }; description.TextChanged += delegate { UpdateSend(); };
            cancel.Click += delegate { Close(); };
            // Cancelling on FormClosing stops a pending settings load, prepare or send. The source
            // is disposed only on FormClosed, after that cancellation has run.
            FormClosing += delegate { cancellation.Cancel(); };
            FormClosed += delegate { cancellation.Dispose(); };

            Shown += async delegate
            {
                // The caret goes to the start of the subject and focus goes to the cancel button,
                // so the prefilled title isn't left selected.
                subject.Select(0, 0); subject.ScrollToCaret(); cancel.Focus();
                var token = cancellation.Token;
                try
                {
                    // Without an injected loader, a DefaultSupportSettingsService built with null
                    // is used.
                    var loader = loadSettings ?? new DefaultSupportSettingsService(null).LoadAsync;
                    settings = await loader(token).ConfigureAwait(true);
                    // ConfigureAwait(true) brings the code back to the UI thread, which the later
                    // writes to controls need.
                    var prepared = await Task.Run(() => prepare(settings.ApiKey, token), token).ConfigureAwait(true);
                    package = prepared;
                    // package is assigned before this check. If the dialog closed in the meantime,
                    // the controls are left untouched.
                    if (IsDisposed || token.IsCancellationRequested) return;
                    preview.Text = package.Preview; Status("");
                    UpdateSend();
                }
                catch (OperationCanceledException) { }
                catch (Exception) when (token.IsCancellationRequested) { }
                catch (Exception ex) { if (!IsDisposed) { status.ForeColor = Theme.Danger; Status(ex.Message); } }
            };
            send.Click += async delegate
            {
                // A second check that stops repeated or early clicks, whatever the button state
                // is.
                if (attempted || sending || !send.Enabled || !consent.Checked || package == null) return;
                // attempted is set before the first await, so a fast second click returns at the
                // check above.
                sending = attempted = true; UpdateSend();
                consent.Enabled = subject.Enabled = description.Enabled = contact.Enabled = false;
                Status("Se trimite pachetul…"); SupportUi.SetText(cancel, "Oprește așteptarea");
                // The send stops when the dialog closes or after 60 seconds, whichever comes
                // first.
                using var sendCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                sendCancellation.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    string text = subject.Text.Trim(), body = description.Text.Trim();
                    // Without a ticket journal, ticket stays null, and null is passed to
                    // SendAsync.
                    var ticket = tickets?.Begin(settings, text, body);
                    string reference = await new SupportDiagnosticsClient(testClient ?? Http).SendAsync(settings, package, body, contact.Text, sendCancellation.Token, ticket, text).ConfigureAwait(true);
                    // The ticket is saved only after SendAsync returns a reference. A failed send
                    // never records it.
                    if (ticket != null) tickets.Save(ticket);
                    if (!IsDisposed) { status.ForeColor = Theme.Success; Status("Trimitere confirmată. Sesizare: " + reference); ticket = null; }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        status.ForeColor = Theme.Danger;
                        // Timeouts, cancellations and HTTP errors get a message saying delivery is
                        // unconfirmed and to check with support before resending. A JsonException
                        // means the server's confirmation was unreadable. Any other error shows
                        // its own message.
                        Status((ex is OperationCanceledException || ex is HttpRequestException) ? "Trimiterea nu a fost confirmată. Verificați în suport dacă pachetul a fost primit înainte de a-l trimite din nou." : ex is JsonException ? "Confirmarea serverului este invalidă. Verificați primirea în suport înainte de repetarea trimiterii." : ex.Message);
                    }
                }
                finally { sending = false; if (!IsDisposed) { UpdateSend(); SupportUi.SetText(cancel, "Închide"); cancel.Focus(); } }
            };
        }
    }
}
