/*
 * Starts the application by loading translations, then either runs the self test and exits or
 * opens the main window. The --selftest flag may appear anywhere in the arguments, and the whole
 * argument list goes to SelfTest.Run.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Evnonex
{
    /* Entry point of the customer‑facing updater.
     *
     * Self test:   --selftest
     */
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs and clipboard access.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Translations load before either path, so both the self test and the UI can use I18n.
            I18n.Load();
            foreach (string arg in args)
            {
                if (arg != "--selftest") continue;
                // Starts at 1, so an exception thrown by the self test still gives a failing exit
                // code.
                int code = 1;
                try
                {
                    code = SelfTest.Run(args);
                }
                catch (Exception ex)
                {
                    // A self-test crash is appended to a text file beside the executable, and
                    // failure to write it is ignored.
                    try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evnonex-selftest.txt"), "FATAL: " + ex + "\r\n"); } catch { }
                }
                Environment.ExitCode = code;
                try
                {
                    string msg = "self-test finished (exit " + code + ")\n\n" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evnonex-selftest.txt");
                    // Reports the exit code and the file path, with a warning icon unless the code
                    // is 0.
                    MessageBox.Show(msg, "EVNONEX-SHOP self-test", MessageBoxButtons.OK, code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                catch { }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread show a message box instead of ending the
            // process.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                try { MessageBox.Show(I18n.T("crash_title") + "\n\n" + e.Exception.Message, I18n.T("app_title_serial"), MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
            };
            Application.Run(new MainForm());
        }
    }
}
