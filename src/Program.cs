/*
 * Entry point: it answers a runtime check with an exit code, forwards the command to a running
 * instance, or starts the player window on a Windows Forms synchronization context.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace IxleVel;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The exit code is 0 when a WebView2 runtime version string is found, and 1 when it is
        // empty or the query throws.
        if (args.Length == 1 && args[0] == "--check-runtime")
        {
            try
            {
                Environment.ExitCode =
                    string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())
                        ? 1 : 0;
            }
            catch { Environment.ExitCode = 1; }
            return;
        }
        // More than one argument exits without doing anything.
        if (args.Length > 1) return;
        string command = args.Length == 0 ? "" : args[0];
        // The mutex is named per user name in the Local namespace, so each user session gets its
        // own single instance.
        using var singleton = new System.Threading.Mutex(
            true, @"Local\IxleVel." +
                 Environment.UserName, out bool first);
        if (!first)
        {
            CommandWindow.Send(command);
            return;
        }
        // When no instance was already running, --quit and --capture end here without opening a
        // window.
        if (command is "--quit" or "--capture") return;
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        var context = new System.Windows.Forms.WindowsFormsSynchronizationContext();
        System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        System.Windows.Forms.Application.Run(new Player(command));
    }
}
