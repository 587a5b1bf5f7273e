using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;
using MinoVio.Platforms.Windows;
using MinoVio.Support;
using MinoVio.WinForms;
using Xunit;

namespace MinoVio.Tests;

public class ProgramTests
{
    private static T Field<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    /// <summary>Opens the dialog, lets the test fill its fields, clicks run and returns the options that reached run.</summary>
    private static ReportOptions Run(string kind, Action<FiscalReportDialog> fill)
    {
        ReportOptions? seen = null;
        using var dialog = new FiscalReportDialog(kind, "127.0.0.1", (options, _, _) => { seen = options; return Task.FromResult<Transaction?>(null); },
            () => Task.CompletedTask, () => true, "/tmp/anaf");
        dialog.Show();
        fill(dialog);
        Field<Button>(dialog, "ReportRun").PerformClick();
        Application.DoEvents();
        dialog.Close();
        return seen!;
    }

    [Fact]
    public void ReportDialogTurnsItsFieldsIntoReportOptions()
    {
        var mf = Run("MF", d =>
        {
            Field<RadioButton>(d, "ReportByZ").Checked = true;
            Field<NumericUpDown>(d, "ReportFirst").Value = 3;
            Field<NumericUpDown>(d, "ReportLast").Value = 7;
            Field<CheckBox>(d, "ReportDetailed").Checked = true;
        });
        Assert.Equal(new ReportReadSelection("ReadText", "Z", null, null, 3, 7, true), mf.ReadSelection());
        Assert.False(mf.Print);

        var from = new DateTime(2026, 3, 4, 8, 30, 0);
        var je = Run("JE", d =>
        {
            Field<CheckBox>(d, "ReportUseTime").Checked = true;
            Field<DateTimePicker>(d, "ReportFrom").Value = from;
            Field<DateTimePicker>(d, "ReportTo").Value = from.AddHours(2);
            Field<ComboBox>(d, "ReportDocumentType").SelectedIndex = 1;
        });
        Assert.Equal(new ReportReadSelection("ReadText", "Date", "2026-03-04T08:30:00", "2026-03-04T10:30:00", 1, 1, false, true, 1), je.ReadSelection());

        var rf = Run("RF", d => Field<EntryBox>(d, "ReportFolder").Text = "/tmp/anaf/out");
        Assert.Equal("RF", rf.Kind);
        Assert.Equal("/tmp/anaf/out", rf.OutputPath);
        Assert.Equal("Date", AnafDownload.Selection(rf).Mode);
    }

    [Fact]
    public void SupportSettingsAcceptOnlyHttpsWithAKey()
    {
        Assert.Equal("https://support.local/api/t", new EvnoNoSupportSettings { Address = "https://support.local/api/t", ApiKey = "k" }.Validate().AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => new EvnoNoSupportSettings { Address = "http://support.local/api/t", ApiKey = "k" }.Validate());
        Assert.Throws<InvalidOperationException>(() => new EvnoNoSupportSettings { Address = "https://u:p@support.local/api/t", ApiKey = "k" }.Validate());
        Assert.Throws<InvalidOperationException>(() => new EvnoNoSupportSettings { Address = "https://support.local/api/t", ApiKey = " " }.Validate());
    }

    [Fact]
    public void TicketJournalKeepsRecordsAcrossInstances()
    {
        using var folder = new TempFolder();
        var settings = new EvnoNoSupportSettings { Address = "https://support.local:8443/api/t", ApiKey = "k" };
        var ticket = new SupportTicketJournal(new ProtectedSupportStore(folder.Path)).Begin(settings, "Subiect", "Descriere");
        Assert.Equal("https://support.local:8443", ticket.ApiOrigin);
        Assert.Equal(64, ticket.Token.Length);

        var again = new SupportTicketJournal(new ProtectedSupportStore(folder.Path));
        var read = again.Read().Single();
        Assert.Equal((ticket.Id, ticket.Token, false), (read.Id, read.Token, read.Confirmed));
        read.Confirmed = true;
        read.TicketNumber = 4;
        again.Save(read);
        Assert.Equal(4, new SupportTicketJournal(new ProtectedSupportStore(folder.Path)).Read().Single().TicketNumber);
        Assert.DoesNotContain("Subiect", File.ReadAllText(Path.Combine(folder.Path, "support-tickets.dat")));
    }

    [Fact]
    public void WindowsStartupSetsAndClearsTheRunValue()
    {
        var before = WindowsStartup.IsEnabled();
        try
        {
            WindowsStartup.SetEnabled(true);
            Assert.True(WindowsStartup.IsEnabled());
            WindowsStartup.SetEnabled(false);
            Assert.False(WindowsStartup.IsEnabled());
        }
        finally { WindowsStartup.SetEnabled(before); }
    }
}
