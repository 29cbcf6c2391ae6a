/*
 * Starts one of three things. A bare window for the window-follow check, the self-test, or the
 * main window. Pixel handling and visual styles are set before any window exists. The self-test
 * writes its log to the console and sets exit code 0 or 1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
[assembly: InternalsVisibleTo("TimingClicker.Tests")]
namespace TimingClicker {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            Native.UseRealPixels();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The self-test's window-follow check starts a copy of this exe so, then moves and resizes it.
            if (args.Length > 0 && args[0] == "--test-window") { Application.Run(new Form { Text = "Window follow test" }); return; }
            if (args.Length > 1 && args[0] == "--self-test") {
                StringBuilder log = new StringBuilder();
                // An exception is logged and counts as a failure, so the exit code is always set.
                try { Environment.ExitCode = SelfTest.Run(args[1], log) ? 0 : 1; }
                catch (Exception e) { log.AppendLine(e.ToString()); Environment.ExitCode = 1; }
                Console.Write(log);
                return;
            }
            Application.Run(new MainForm());
        }
    }
}
