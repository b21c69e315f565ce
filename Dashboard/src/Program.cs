/*
 * Starts the dashboard window on an STA thread with visual styles, unless the WebView2 runtime
 * check fails.
 */
using System;
using System.Windows.Forms;
using Dashboard.Services;

namespace Dashboard;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!WebView2Bootstrapper.EnsureRuntime()) return;
        Application.Run(new Form1());
    }
}
