/*
 * Starts the launcher. It stops with a message on 32-bit Windows, and returns as soon as
 * UpdateApplier.TryRun reports that it handled the arguments. Otherwise it holds a named mutex so
 * that a second launcher in the same session exits at once. The first instance runs
 * LegacyClientCleanup on its own folder, then shows LauncherForm until the form closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CallaVex
{
    internal static class Program
    {
        private const string SingleInstanceMutexName = @"Local\CallaVex";

        [STAThread]
        private static void Main(string[] args)
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show(
                    "O novo JALVALOR requer Windows de 64 bits.",
                    "JALVALOR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (UpdateApplier.TryRun(args))
                return;

            // Recovery mode needs exactly one argument, so any extra argument turns it off.
            bool updateRecovery =
                args != null &&
                args.Length == 1 &&
                string.Equals(args[0], "--update-recovery", StringComparison.OrdinalIgnoreCase);

            bool createdNewInstance;
            using (Mutex singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNewInstance))
            {
                if (!createdNewInstance)
                    return;

                try
                {
                    LegacyClientCleanup.Run(Application.StartupPath);

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new LauncherForm(updateRecovery));
                }
                finally
                {
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex, and the exception is swallowed so that shutdown still finishes.
                    try { singleInstanceMutex.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }
            }
        }
    }
}
