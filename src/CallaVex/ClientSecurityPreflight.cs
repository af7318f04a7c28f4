/*
 * Decides whether a client folder passes a chain of checks, returning false at the first failure.
 * The folder must exist, and none of a fixed list of library names may sit in its root. Each entry
 * of ReleaseIntegrity.CriticalFiles must resolve inside the folder with the expected byte size and
 * SHA-256 hex digest. Finally, ClientFileCatalog.Load must finish without throwing. The root
 * string is normalized once and reused by every check, so path joins and the prefix test agree.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorviRex;
using DradeNor;

namespace CallaVex
{
    internal static class ClientSecurityPreflight
    {
        /// <summary>
        /// Matched by name in the root folder only, whatever the file holds; subfolders are not
        /// searched.
        /// </summary>
        private static readonly string[] UnexpectedLocalLibraries =
        {
            "d3d9.dll", "dinput8.dll", "dsound.dll", "dxgi.dll",
            "opengl32.dll", "version.dll", "winmm.dll"
        };

        public static bool Verify(string clientDirectory)
        {
            if (String.IsNullOrEmpty(clientDirectory) || !Directory.Exists(clientDirectory))
                return false;

            // Trailing separators are stripped and exactly one is appended, so "C:\Client\\" and
            // "C:\Client" both become "C:\Client\". That separator stops the StartsWith test from
            // accepting a sibling such as "C:\ClientOld\x".
            string root = Path.GetFullPath(clientDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            for (int i = 0; i < UnexpectedLocalLibraries.Length; i++)
            {
                if (File.Exists(Path.Combine(root, UnexpectedLocalLibraries[i])))
                    return false;
            }

            for (int i = 0; i < ReleaseIntegrity.CriticalFiles.Length; i++)
            {
                CriticalFileSpec spec = ReleaseIntegrity.CriticalFiles[i];
                // GetFullPath resolves any "..", so the containment test sees the real target:
                // "../x.dll" lands outside root and fails.
                string path = Path.GetFullPath(Path.Combine(
                    root,
                    spec.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    return false;

                FileInfo file = new FileInfo(path);
                // Size is compared first, so a mismatched file is rejected without being hashed.
                if (file.Length != spec.Size ||
                    !String.Equals(ComputeSha256(path), spec.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            try
            {
                // An exception of any type counts as failure.
                ClientFileCatalog.Load(root);
            }
            catch { return false; }

            return true;
        }

        private static string ComputeSha256(string path)
        {
            // Readers and deleters may share the file, and the stream uses a 64 KiB buffer with a
            // sequential-scan hint.
            using (SHA256 sha256 = new SHA256Cng())
            using (FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                1 << 16,
                FileOptions.SequentialScan))
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Two lowercase hex digits per byte give 64 characters for the 32-byte digest.
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
