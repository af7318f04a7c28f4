/*
 * Moves a game folder onto the .pak layout by sending obsolete files under Data to a backup folder
 * and then deleting them. Run builds a keep set from the client catalog and the PlayerPakLayout
 * lists, and collects everything under Data. When there is work and no client is running, it
 * checks each catalog file's size and SHA-256 before calling ApplyValidated. ApplyValidated moves
 * the stale files into .jalvalor-legacy-data, rolls those moves back on any failure, and deletes
 * the backup only after success. NoLinks guards the paths that get read, moved or deleted against
 * reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using NorviRex;

namespace CallaVex {
internal static class PakMigration {
    internal static void NoLinks(string path) {
        string full = Path.GetFullPath(path);
        // Walks from the full path up through each ancestor until GetDirectoryName returns null at
        // the root. For C:\Game\Data\a.pak it checks a.pak, Data, Game and C:\. Entries that do
        // not exist are skipped.
        for (string cursor = full; !String.IsNullOrEmpty(cursor);
            cursor = Path.GetDirectoryName(cursor)) {
            if (Directory.Exists(cursor) || File.Exists(cursor)) {
                FileAttributes attrs = File.GetAttributes(cursor);
                if ((attrs & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("A pasta do jogo contem um link. A limpeza foi cancelada: " + cursor);
                }
            }
        }
    }

    private static void Collect(string directory, List<string> files, List<string> directories) {
        NoLinks(directory);
        foreach (string file in Directory.GetFiles(directory)) {
            NoLinks(file);
            files.Add(file);
        }
        foreach (string child in Directory.GetDirectories(directory)) {
            // A child directory is added only after its own subtree, so the list runs
            // deepest-first. Deleting in list order therefore empties children before their
            // parents.
            Collect(child, files, directories);
            directories.Add(child);
        }
    }

    public static void Run(string directory) {
        // The trailing separator is trimmed so that Substring(root.Length + 1) starts right after
        // the separator.
        string root = Path.GetFullPath(directory).TrimEnd('\\', '/');
        NoLinks(root);
        string data = Path.Combine(root, "Data");
        string legacy = Path.Combine(root, ".jalvalor-legacy-data");
        if (!File.Exists(Path.Combine(data, "catalog.pak"))) {
            throw new IOException("Conclua o download do cliente .pak antes de jogar.");
        }
        ClientFileCatalog catalog = ClientFileCatalog.Load(root);
        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        keep.Add(ClientFileCatalog.RelativePath);
        foreach (ClientFileRecord record in catalog.Files) {
            if (record.Path.StartsWith("Data/", StringComparison.OrdinalIgnoreCase)) {
                // Substring(5) drops "Data/". A record such as Data/sub/x.pak, or a non-.pak file
                // under Data, rejects the whole catalog.
                if (record.Path.Substring(5).Contains("/") ||
                    !record.Path.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("O catalogo nao corresponde ao cliente .pak.");
                }
                keep.Add(record.Path);
            }
        }
        foreach (string optional in PlayerPakLayout.OptionalLanguagePaks) {
            keep.Add(optional);
        }
        foreach (string required in PlayerPakLayout.Required) {
            // The check only covers required entries that start with data/. Each of these must
            // come from the catalog or the optional language list.
            if (required.StartsWith("data/") && !keep.Contains(required)) {
                throw new InvalidDataException("Pacote obrigatorio ausente: " + required);
            }
        }
        List<string> dataFiles = new List<string>();
        List<string> dirs = new List<string>();
        Collect(data, dataFiles, dirs);
        List<string> stale = new List<string>();
        foreach (string file in dataFiles) {
            // For root C:\Game and file C:\Game\Data\a.pak, this gives Data/a.pak, which is
            // compared case-insensitively against the keep set.
            string relative = file.Substring(root.Length + 1).Replace('\\', '/');
            if (!keep.Contains(relative)) stale.Add(file);
        }
        string[] oldRuntime = { "ogg.dll", "vorbisfile.dll", "wzAudio.dll", "update-public-key.xml" };
        bool hasRuntime = false;
        foreach (string item in oldRuntime) {
            if (File.Exists(Path.Combine(root, item))) hasRuntime = true;
        }
        // Returning early when there is nothing to clean skips the running-client check and the
        // hashing of every catalog file.
        if (stale.Count == 0 && dirs.Count == 0 && !Directory.Exists(legacy) && !hasRuntime) return;
        if (JalvalorClientProcessGuard.IsAnyClientRunning(root)) {
            throw new IOException("Feche o jogo para concluir a limpeza dos arquivos antigos.");
        }
        // Every catalog record is verified, not only the ones under Data, before anything is
        // moved.
        foreach (ClientFileRecord record in catalog.Files) {
            string full = Path.Combine(root, record.Path.Replace('/', Path.DirectorySeparatorChar));
            NoLinks(full);
            if (!File.Exists(full) || new FileInfo(full).Length != record.Size ||
                ClientFileCatalog.Hash(full) != record.Sha256) {
                throw new CryptographicException("Limpeza adiada: arquivo novo ausente ou danificado: " +
                    record.Path);
            }
        }
        ApplyValidated(root, stale, dirs);
        // The old runtime files are removed only after ApplyValidated has returned without
        // throwing.
        foreach (string item in oldRuntime) {
            string full = Path.Combine(root, item);
            NoLinks(full);
            if (File.Exists(full)) File.Delete(full);
        }
    }

    internal static void ApplyValidated(string root, List<string> obsolete, List<string> dirs) {
        root = Path.GetFullPath(root).TrimEnd('\\', '/');
        NoLinks(root);
        // The trailing separator keeps a sibling folder such as DataX from passing the prefix
        // checks below.
        string data = Path.Combine(root, "Data") + Path.DirectorySeparatorChar;
        string legacy = Path.Combine(root, ".jalvalor-legacy-data");
        NoLinks(legacy);
        List<string> moved = new List<string>();
        // Every path is validated before the first move, so a bad entry throws while Data is still
        // untouched.
        foreach (string file in obsolete) {
            if (!Path.GetFullPath(file).StartsWith(data, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Limpeza fora de Data recusada.");
            }
            NoLinks(file);
            NoLinks(Path.Combine(legacy, file.Substring(data.Length)));
        }
        foreach (string dir in dirs) {
            if (!Path.GetFullPath(dir).StartsWith(data, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Diretorio fora de Data.");
            }
            NoLinks(dir);
        }
        try {
            foreach (string file in obsolete) {
                string relative = file.Substring(data.Length);
                // Before macro.txt is moved, it is copied to Common\User. An existing user macro
                // is kept, and the old one is saved once as macro-before-pak.txt.
                if (relative.Equals("macro.txt", StringComparison.OrdinalIgnoreCase)) {
                    string userDir = Path.Combine(root, "Common", "User");
                    NoLinks(userDir);
                    Directory.CreateDirectory(userDir);
                    string userMacro = Path.Combine(userDir, "macro.txt");
                    NoLinks(userMacro);
                    if (!File.Exists(userMacro)) {
                        File.Copy(file, userMacro);
                    } else {
                        string backup = Path.Combine(userDir, "macro-before-pak.txt");
                        NoLinks(backup);
                        if (!File.Exists(backup)) File.Copy(file, backup);
                    }
                }
                string target = Path.Combine(legacy, relative);
                // An existing backup at the target throws, which triggers the rollback below.
                if (File.Exists(target)) throw new IOException("Backup pendente em " + target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Move(file, target);
                moved.Add(file);
            }
            foreach (string dir in dirs) {
                // Only directories that are empty after the moves are deleted. Because the list is
                // deepest-first, a nested empty folder goes before its parent.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) {
                    Directory.Delete(dir);
                }
            }
        } catch {
            // Restores only files moved by this attempt, keeping Data loadable.
            for (int i = moved.Count - 1; i >= 0; i--) {
                // Moves are undone in reverse order. A file is put back only when its original
                // path is free again.
                string original = moved[i];
                string backup = Path.Combine(legacy, original.Substring(data.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(original));
                if (!File.Exists(original)) File.Move(backup, original);
            }
            throw;
        }
        // The backup is deleted only after every move and directory removal succeeded. Collect's
        // deepest-first order lets the directories be removed one by one.
        if (Directory.Exists(legacy)) {
            List<string> backupFiles = new List<string>();
            List<string> backupDirs = new List<string>();
            Collect(legacy, backupFiles, backupDirs);
            foreach (string file in backupFiles) File.Delete(file);
            foreach (string child in backupDirs) Directory.Delete(child);
            Directory.Delete(legacy);
        }
    }
}
}
