using System;
using System.Linq;
using System.Windows;

namespace OopsSetup
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = e.Args.Select(a => a.ToLowerInvariant()).ToList();
            var win = new MainWindow(args.Contains("/uninstall"));
            // /shot <file> snapshots the window to the file and exits
            int i = args.IndexOf("/shot");
            // The index comes from the lowercased list, but the file name is read from the
            // original arguments, so its case is kept.
            if (i >= 0 && i + 1 < e.Args.Length)
            {
                win.SnapshotMode = true; win.ShowActivated = false;
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = -20000;
                win.Show();
                await win.Snapshot(e.Args[i + 1]);
                Shutdown(); return;
            }
            win.Show();
        }
    }
}
