// Stand-in SSMS host: starts the main window and loads the add-in into it.
using System;
using System.Windows.Forms;

namespace SsmsHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var window = new HostWindow();
            window.Shown += (s, e) => _ = window.LoadPackageAsync();
            Application.Run(window);
        }
    }
}
