/*
 * Removes leftover update archives from the per-user JALVALOR folder under LocalApplicationData,
 * but only when no process named jalvalor-update-runner or jalvalor-client-download is running. It
 * clears .zip and .zip.part files from downloads, updates and updates\full. In each
 * updates\sessions subfolder with a 32-character lowercase hex name, it also removes
 * jalvalor-update-runner.exe, then deletes the subfolder once it is empty. Any exception,
 * including the reparse-point IOException from PakMigration.NoLinks, silently ends the whole pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CallaVex {
/// <summary>
/// Deletes finished .zip and .zip.part leftovers from the per-user JALVALOR folder.
/// </summary>
internal static class CompletedDownloadCleanup {
    public static void Run() {
        try {
            Process[] runners = Process.GetProcessesByName("jalvalor-update-runner");
            bool busy = runners.Length > 0;
            // Each Process returned is disposed before deciding, so no handles leak when cleanup
            // is skipped.
            foreach (Process runner in runners) runner.Dispose();
            if (busy) return;
            Process[] downloaders = Process.GetProcessesByName("jalvalor-client-download");
            busy = downloaders.Length > 0;
            foreach (Process downloader in downloaders) downloader.Dispose();
            if (busy) return;
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR");
            CleanFlat(Path.Combine(root, "downloads"), false);
            CleanFlat(Path.Combine(root, "updates"), false);
            CleanFlat(Path.Combine(root, "updates", "full"), false);
            string sessions = Path.Combine(root, "updates", "sessions");
            PakMigration.NoLinks(sessions);
            if (!Directory.Exists(sessions)) return;
            foreach (string directory in Directory.GetDirectories(sessions)) {
                string name = Path.GetFileName(directory);
                // Only names like 0123456789abcdef0123456789abcdef are touched; uppercase hex or
                // any other length is skipped.
                if (!Regex.IsMatch(name, "^[a-f0-9]{32}$")) continue;
                CleanFlat(directory, true);
                // A session folder holding anything besides the removed files stays in place.
                if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
            }
        } catch {
            // Cleanup is opportunistic. A busy file will be collected on next run.
        }
    }

    private static void CleanFlat(string directory, bool runner) {
        PakMigration.NoLinks(directory);
        if (!Directory.Exists(directory)) return;
        foreach (string file in Directory.GetFiles(directory)) {
            // Lowercasing lets a name such as PATCH.ZIP match.
            string name = Path.GetFileName(file).ToLowerInvariant();
            if (name.EndsWith(".zip") || name.EndsWith(".zip.part") ||
                (runner && name == "jalvalor-update-runner.exe")) {
                PakMigration.NoLinks(file);
                File.Delete(file);
            }
        }
    }
}
}
