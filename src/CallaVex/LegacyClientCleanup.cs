/*
 * Removes a fixed list of leftover files from a client folder, then prunes their parent folders
 * from the deepest upward if they are now empty. Last, it deletes the old update key file, but
 * only when its trimmed text equals the current key file's. Every path goes through
 * GetSafeChildPath, which rejects anything resolving outside the normalized root. Each step
 * swallows its own errors, so one locked or missing item does not stop the rest. Run never reports
 * failure to its caller.
 */
using System;
using System.IO;
using System.Text;
using DradeNor;

namespace CallaVex
{
    internal static class LegacyClientCleanup
    {
        /// <summary>
        /// Paths are relative to the client root and built with Path.Combine, so they carry the
        /// platform separator.
        /// </summary>
        private static readonly string[] LegacyFiles =
        {
            "PacketList.txt",
            "wsctlc.log",
            Path.Combine("Common", "Logs", "MuError.log"),
            Path.Combine("DevAssets", "GoldPets", "dinorant_gold_armor_concept.png"),
            Path.Combine("DevAssets", "GoldPets", "dinorant_uv_bone_regions.png"),
            Path.Combine("DevAssets", "GoldPets", "dkbackleg2.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dkfrontleg2.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dkfrontShd_gold.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dkhead2_gold.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dkheadwing.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dkneck2.jpg"),
            Path.Combine("DevAssets", "GoldPets", "dksaddle.jpg"),
            Path.Combine("DevAssets", "GoldPets", "KMUA2_tex_caiyun_source.png"),
            Path.Combine("DevAssets", "GoldPets", "KMUA2_tex_caiyun_source.tga")
        };

        public static void Run(string clientDirectory)
        {
            if (String.IsNullOrEmpty(clientDirectory))
                return;

            string root;
            // This uses the same normalization as the preflight check, with exactly one trailing
            // separator, which the StartsWith containment test needs. If GetFullPath throws on
            // malformed input, cleanup does nothing.
            try
            {
                root = Path.GetFullPath(clientDirectory).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch { return; }

            for (int i = 0; i < LegacyFiles.Length; i++)
            {
                string path = GetSafeChildPath(root, LegacyFiles[i]);
                if (path == null)
                    continue;

                try
                {
                    // Per-file errors are ignored, so the loop carries on with the next entry.
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }
            }

            // The order matters: a child folder has to go before its parent can be empty.
            // DevAssets is removed only after GoldPets is gone and nothing else remains.
            DeleteEmptyDirectory(root, Path.Combine("DevAssets", "GoldPets"));
            DeleteEmptyDirectory(root, "DevAssets");
            DeleteEmptyDirectory(root, Path.Combine("Common", "Logs"));
            DeleteEmptyDirectory(root, "Common");
            // This runs last; it is independent of the file and folder removals above.
            RemoveLegacyPublicKey(root);
        }

        private static void RemoveLegacyPublicKey(string root)
        {
            string legacyKey = GetSafeChildPath(root, "update-public-key.xml");
            string currentKey = GetSafeChildPath(
                root,
                ReleaseIntegrity.UpdatePublicKeyRelativePath.Replace('/', Path.DirectorySeparatorChar));
            // If either path escapes the root or cannot be resolved, neither file is touched.
            if (legacyKey == null || currentKey == null)
                return;

            try
            {
                // Both files must exist and their contents must match after trimming surrounding
                // whitespace. A key that differs in any other character is kept.
                if (File.Exists(legacyKey) && File.Exists(currentKey) &&
                    String.Equals(
                        File.ReadAllText(legacyKey, Encoding.UTF8).Trim(),
                        File.ReadAllText(currentKey, Encoding.UTF8).Trim(),
                        StringComparison.Ordinal))
                {
                    File.Delete(legacyKey);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the resolved absolute path, or null if resolving throws or the result does not
        /// start with root. For example, "..\other" under root "C:\Client\" resolves to "C:\other"
        /// and yields null.
        /// </summary>
        private static string GetSafeChildPath(string root, string relativePath)
        {
            try
            {
                string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    ? fullPath
                    : null;
            }
            catch { return null; }
        }

        private static void DeleteEmptyDirectory(string root, string relativePath)
        {
            string path = GetSafeChildPath(root, relativePath);
            if (path == null)
                return;

            try
            {
                // The delete is non-recursive and happens only when the folder has no entries, so
                // a folder still holding anything is left in place.
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                    Directory.Delete(path, false);
            }
            catch { }
        }
    }
}
