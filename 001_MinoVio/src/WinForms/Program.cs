/*
 * Starts the desktop app: it sets Romanian (ro-RO) as the default culture, lets only one instance
 * run, works out the data folder and whether monitoring starts, then runs MainForm. A second
 * instance activates the first one and exits without opening a window. The data folder comes from
 * a --data-dir= argument, then the DataDirectory app setting, then a fixed folder under
 * LocalApplicationData. Monitoring is on unless the --no-monitor argument is given or
 * MonitorOnStartup parses to false.
 */
using MinoVio.Platforms.Windows;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MinoVio.WinForms;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // DefaultThreadCurrentCulture also covers threads that have no culture set, such as
        // thread-pool threads, so work done in the background formats the same way as the UI.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("ro-RO");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("ro-RO");
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using SingleInstance single=new(null);
        // When another instance already holds the primary role, that instance is brought forward
        // and Main returns before any form is created.
        if(!single.IsPrimary){single.ActivateExisting();return;}
        using Mutex mutex = new(false, "EvnoNo.Connect.Running");
        // Only the first argument that starts with the exact, case-sensitive prefix counts.
        string? data=args.FirstOrDefault(a=>a.StartsWith("--data-dir=",StringComparison.Ordinal));
        string? configured=System.Configuration.ConfigurationManager.AppSettings["DataDirectory"];
        // A given path goes through GetFullPath, so a relative path is resolved against the
        // current directory. For example, "--data-dir=logs" becomes "<current dir>\logs", and the
        // argument wins over the app setting.
        string dir=data is null&&string.IsNullOrWhiteSpace(configured)
            ? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "User Name", "ro.fendedex.minovio", "Data", "MinoVio")
            : System.IO.Path.GetFullPath(data is null ? configured! : data.Substring("--data-dir=".Length));
        // If MonitorOnStartup is missing or can't be parsed, monitoring stays on. Only a value
        // that parses to false, such as "False", turns it off.
        bool monitor=!args.Contains("--no-monitor")&&
            !(bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MonitorOnStartup"],out bool monitorSetting) && !monitorSetting);
        // An exception from building or running the form is shown in an error box, and the app
        // then ends.
        try{using var form=new MainForm(dir,monitor);
            if(System.Configuration.ConfigurationManager.AppSettings["PreviewMode"]=="true")form.Text="EvnoNo.Connect · previzualizare";
            Application.Run(form);}
        catch(Exception ex){MessageBox.Show(ex.Message,"EvnoNo.Connect",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}
