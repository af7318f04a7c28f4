/*
 * Reports whether a client executable from a given folder is running. IsAnyClientRunning tries
 * each known executable name in turn. IsProcessRunningAtPath looks up processes by image name and
 * disposes each one after testing it. IsProcessAtPath compares a candidate's main module path with
 * the expected path. Any exception along the way yields false rather than propagating.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CallaVex
{
    // Confirma que o executável principal ativo pertence ao cliente na pasta
    // inspecionada.
    internal static class JalvalorClientProcessGuard
    {
        private static readonly string[] ClientExecutables =
        {
            "jalvalor.exe",
            "jalvalor_client.exe"
        };

        /// <summary>
        /// Returns true on the first executable name with a matching process; a missing folder is
        /// caught by the per-file existence check.
        /// </summary>
        public static bool IsAnyClientRunning(string clientDirectory)
        {
            if (String.IsNullOrEmpty(clientDirectory))
                return false;

            for (int i = 0; i < ClientExecutables.Length; i++)
            {
                if (IsProcessRunningAtPath(Path.Combine(clientDirectory, ClientExecutables[i])))
                    return true;
            }
            return false;
        }

        public static bool IsProcessRunningAtPath(string executablePath)
        {
            // A running process only counts when the executable still exists at that exact path on
            // disk.
            if (String.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
                return false;

            // GetProcessesByName expects the name without ".exe", for example "jalvalor".
            string imageName = Path.GetFileNameWithoutExtension(executablePath);
            if (String.IsNullOrEmpty(imageName))
                return false;

            Process[] processes;
            // A failed lookup is treated as no match.
            try { processes = Process.GetProcessesByName(imageName); }
            catch { return false; }

            for (int i = 0; i < processes.Length; i++)
            {
                // The finally disposes each inspected Process, including the one that matched.
                try
                {
                    if (IsProcessAtPath(processes[i], executablePath))
                        return true;
                }
                finally { processes[i].Dispose(); }
            }
            return false;
        }

        public static bool IsProcessAtPath(Process process, string executablePath)
        {
            try
            {
                if (process == null || String.IsNullOrEmpty(executablePath) || process.HasExited)
                    return false;

                // Reading MainModule can throw, for example when access is denied; the catch below
                // turns that into false.
                ProcessModule mainModule = process.MainModule;
                if (mainModule == null || String.IsNullOrEmpty(mainModule.FileName))
                    return false;

                // Both sides are resolved with GetFullPath and compared ignoring case, so relative
                // or differently cased paths to the same file match.
                return String.Equals(
                    Path.GetFullPath(mainModule.FileName),
                    Path.GetFullPath(executablePath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
