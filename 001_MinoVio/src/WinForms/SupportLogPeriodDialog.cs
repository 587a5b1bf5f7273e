/*
 * A fixed-size modal dialog for picking the start and end dates of a log export. FromDate and
 * ToDate return only the date part of each picker. Continue closes the dialog with OK only when
 * the start date is not after the end date. Otherwise it shows a message and keeps the dialog
 * open. Cancel closes it through its DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MinoVio.WinForms
{
    internal sealed class SupportLogPeriodDialog : Form
    {
        private readonly DateTimePicker from;
        private readonly DateTimePicker to;
        /// <summary>
        /// .Date drops the time of day. For example, 5 March 14:00 to 5 March 09:00 compares as
        /// equal, so that range is accepted.
        /// </summary>
        internal DateTime FromDate { get { return from.Value.Date; } }
        internal DateTime ToDate { get { return to.Value.Date; } }

        internal SupportLogPeriodDialog(DateTime fromDate, DateTime toDate)
        {
            Text = "Perioadă export log";
            Icon = AppIcon.Value;
            Font = Theme.Font(10, false); BackColor = Theme.Background;
            ClientSize = new Size(460, 210); FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 4 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The rows are labels, pickers, the validation message and the buttons.
            foreach (int height in new[] { 28, 34, 56, 48 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(SupportUi.Label("De la data"), 0, 0); layout.Controls.Add(SupportUi.Label("Până la data"), 1, 0);
            from = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = fromDate, Dock = DockStyle.Fill, AccessibleName = "De la data" };
            to = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = toDate, Dock = DockStyle.Fill, AccessibleName = "Până la data" };
            layout.Controls.Add(from, 0, 1); layout.Controls.Add(to, 1, 1);
            var validation = SupportUi.Label("", 9, false, Theme.Danger);
            validation.Dock = DockStyle.Fill;
            layout.Controls.Add(validation, 0, 2); layout.SetColumnSpan(validation, 2);
            var cancel = new AppButton("Renunță", false) { Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel };
            var accept = new AppButton("Continuă", true) { Dock = DockStyle.Fill };
            accept.Click += delegate
            {
                // Returning without setting DialogResult keeps the modal dialog open. Setting it
                // to OK below closes the dialog.
                if (FromDate > ToDate) { SupportUi.SetText(validation, "Verificați intervalul de date."); from.Focus(); return; }
                DialogResult = DialogResult.OK;
            };
            layout.Controls.Add(cancel, 0, 3); layout.Controls.Add(accept, 1, 3);
            Controls.Add(layout); AcceptButton = accept; CancelButton = cancel;
            // The start-date picker gets focus each time the dialog appears.
            Shown += delegate { from.Focus(); };
        }
    }
}
