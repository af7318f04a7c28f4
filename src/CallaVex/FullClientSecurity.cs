/*
 * Decides whether an installed client needs no repair, an incremental update or a full reinstall,
 * by checking a signed full-client manifest and auditing the files on disk against it.
 * ValidateFullClientManifest checks the manifest's fields, its package URL, a recomputed digest of
 * its file list and its signature before DetermineRepairAction trusts any entry.
 * DetermineRepairAction then merges in the incremental manifest's entries, hashes the local files
 * in parallel through AuditFile, and maps each file's status to the action needed. Every manifest
 * path goes through TryNormalizeManagedPath and TryResolveManagedPath, so it must stay relative
 * and resolve inside the client directory before any file is opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CallaVex
{
    static class FullClientSecurity
    {
        public const int SchemaVersion = 1;
        public const string DownloadHost = "downloads.example";
        /// <summary>
        /// 8589934592 is 2^33 bytes, so a package larger than 8 GiB is rejected.
        /// </summary>
        public const long MaxPackageBytes = 8589934592L;
        public const long MaxExpandedBytes = 8589934592L;
        public const int MaxFiles = 25000;

        public static Uri ValidateDownloadUri(string value)
        {
            Uri uri;
            // For https, the default port is 443, so an explicit port other than 443 is rejected.
            // Any user info, query or fragment also fails the check.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !uri.Host.Equals(DownloadHost, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                (!uri.IsDefaultPort && uri.Port != 443) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("URL do cliente completo não autorizada.");
            return uri;
        }

        public static Uri BuildFreshManifestUri(string value, string nonce)
        {
            Uri baseUri = ValidateDownloadUri(value);
            // The nonce must be 1 to 32 ASCII digits, and the path must match exactly, case
            // included.
            if (!string.Equals(baseUri.AbsolutePath, "/client-manifest.json", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(nonce) ||
                !Regex.IsMatch(nonce, "^[0-9]{1,32}$"))
                throw new InvalidDataException("URL do catálogo completo não autorizada.");
            // The base URI was validated with an empty query, so "_=" plus the nonce becomes the
            // whole query. For example, nonce 17 gives "/client-manifest.json?_=17".
            return new UriBuilder(baseUri) { Query = "_=" + nonce }.Uri;
        }

        public static string BuildFullClientSignaturePayload(FullClientManifest manifest)
        {
            if (manifest == null)
                return "";

            // Fields are joined with '\n'. Text fields are trimmed and hashes lower-cased, so
            // surrounding spaces or hex case in the manifest do not change the bytes that are
            // signed.
            return
                "JALVALOR-FULL-CLIENT\n" +
                manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture) + "\n" +
                (manifest.Version ?? "").Trim() + "\n" +
                (manifest.PackageFile ?? "").Trim() + "\n" +
                (manifest.PackageUrl ?? "").Trim() + "\n" +
                (manifest.Sha256 ?? "").ToLowerInvariant() + "\n" +
                manifest.PackageSize.ToString(CultureInfo.InvariantCulture) + "\n" +
                manifest.ExpandedSize.ToString(CultureInfo.InvariantCulture) + "\n" +
                (manifest.FilesSha256 ?? "").ToLowerInvariant();
        }

        public static bool ValidateFullClientManifest(FullClientManifest manifest)
        {
            Version version;
            // PackageFile must be a bare file name: "pkg/a.zip" fails because GetFileName returns
            // "a.zip", which differs from the input.
            if (manifest == null ||
                manifest.SchemaVersion != SchemaVersion ||
                !Version.TryParse(NormalizeVersion(manifest.Version), out version) ||
                string.IsNullOrWhiteSpace(manifest.PackageFile) ||
                Path.GetFileName(manifest.PackageFile) != manifest.PackageFile ||
                !Regex.IsMatch(manifest.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                !Regex.IsMatch(manifest.FilesSha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                manifest.PackageSize <= 0 || manifest.PackageSize > MaxPackageBytes ||
                manifest.ExpandedSize <= 0 || manifest.ExpandedSize > MaxExpandedBytes ||
                manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > MaxFiles ||
                string.IsNullOrEmpty(manifest.Signature))
                return false;

            Uri packageUri;
            // Any URL outside the allowed host or scheme makes the whole manifest invalid rather
            // than throwing to the caller.
            try { packageUri = ValidateDownloadUri(manifest.PackageUrl); }
            catch { return false; }
            // The last segment of the URL path must name the same file as PackageFile, compared
            // case-sensitively.
            if (!string.Equals(Path.GetFileName(packageUri.LocalPath), manifest.PackageFile, StringComparison.Ordinal))
                return false;

            // The stored FilesSha256 is only accepted if it matches a digest recomputed from the
            // listed entries. An empty result means an entry was unsafe or repeated.
            string calculatedFiles = ComputeFilesSha256(manifest.Files);
            if (string.IsNullOrEmpty(calculatedFiles) || !string.Equals(calculatedFiles, manifest.FilesSha256, StringComparison.OrdinalIgnoreCase))
                return false;

            // The signature check runs last, over the payload built from the already validated
            // fields.
            return TrustedUpdateKey.Verify(BuildFullClientSignaturePayload(manifest), manifest.Signature);
        }

        /// <summary>
        /// Each entry adds "path\nsize\nsha256\n", using the normalized path and a lower-case hash,
        /// after a case-insensitive sort by that path. Input order, separator spelling and hash case
        /// therefore do not change the result. Any null, unsafe, zero-size or repeated entry
        /// returns "", which callers treat as failure.
        /// </summary>
        public static string ComputeFilesSha256(IList<UpdateManifestFile> sourceFiles)
        {
            if (sourceFiles == null || sourceFiles.Count == 0)
                return "";

            // The entries are copied into a new list so that sorting does not reorder the caller's
            // list.
            List<UpdateManifestFile> files = new List<UpdateManifestFile>();
            for (int i = 0; i < sourceFiles.Count; i++)
                files.Add(sourceFiles[i]);
            // Null entries and null paths sort as "". They are then rejected in the loop below.
            files.Sort(delegate(UpdateManifestFile left, UpdateManifestFile right) {
                return string.Compare((left == null ? "" : left.Path ?? "").Replace('\\', '/'), (right == null ? "" : right.Path ?? "").Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
            });

            StringBuilder builder = new StringBuilder();
            string previousPath = null;
            for (int i = 0; i < files.Count; i++)
            {
                UpdateManifestFile file = files[i];
                string normalized;
                // The sort key uses the same separator replacement as normalization, so equal
                // paths end up adjacent. Comparing each path only with the previous one is
                // therefore enough to find duplicates.
                if (file == null ||
                    !TryNormalizeManagedPath(file.Path, out normalized) ||
                    !Regex.IsMatch(file.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                    file.Size <= 0 ||
                    string.Equals(previousPath, normalized, StringComparison.OrdinalIgnoreCase))
                    return "";

                builder.Append(normalized).Append('\n');
                builder.Append(file.Size.ToString(CultureInfo.InvariantCulture)).Append('\n');
                builder.Append(file.Sha256.ToLowerInvariant()).Append('\n');
                previousPath = normalized;
            }

            // The text is hashed as UTF-8 and returned as 64 lower-case hex characters.
            using (SHA256 sha256 = new SHA256Cng())
            {
                return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())));
            }
        }

        public static ClientRepairAction DetermineRepairAction(string clientDirectory, FullClientManifest fullManifest, UpdateManifest incrementalManifest, Action<int> reportProgress)
        {
            // An invalid or unsigned full manifest gives no list to audit against, so the client
            // is rebuilt from the full package.
            if (!ValidateFullClientManifest(fullManifest))
                return ClientRepairAction.FullRepair;

            Dictionary<string, UpdateManifestFile> incrementalFiles = BuildIncrementalFileMap(incrementalManifest);
            // A null incremental manifest is allowed and yields an empty map. A present one must
            // have entries, and every entry must survive normalization. A null, unsafe or
            // duplicate entry shrinks the map below the list count.
            if (incrementalManifest != null &&
                (incrementalManifest.Files == null ||
                 incrementalManifest.Files.Count == 0 ||
                 incrementalFiles.Count != incrementalManifest.Files.Count))
                return ClientRepairAction.FullRepair;

            Dictionary<string, string> retiredFiles = ClientResourceMigration.GetRetiredFiles(incrementalManifest);
            HashSet<string> remoteFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries retired by the migration are skipped. Each remaining path must normalize and
            // be unique case-insensitively, otherwise the full manifest is not usable.
            for (int i = 0; i < fullManifest.Files.Count; i++)
            {
                if (ClientResourceMigration.IsRetired(fullManifest.Files[i], retiredFiles)) continue;
                string normalized;
                if (!TryNormalizeManagedPath(fullManifest.Files[i].Path, out normalized) ||
                    !remoteFiles.Add(normalized))
                    return ClientRepairAction.FullRepair;
            }

            List<UpdateManifestFile> audit = new List<UpdateManifestFile>();
            List<bool> requiredFiles = new List<bool>();
            List<bool> incrementalFallback = new List<bool>();
            for (int i = 0; i < fullManifest.Files.Count; i++)
            {
                UpdateManifestFile source = fullManifest.Files[i];
                if (ClientResourceMigration.IsRetired(source, retiredFiles)) continue;
                string normalized;
                // The return value can be ignored here because the loop above already proved that
                // every non-retired path normalizes.
                TryNormalizeManagedPath(source.Path, out normalized);
                UpdateManifestFile expected;
                // When the incremental manifest also lists the file, its size and hash are the
                // expected ones. Only such files count as "required", meaning the incremental
                // update can restore them.
                bool hasIncremental = incrementalFiles.TryGetValue(normalized, out expected);
                audit.Add(hasIncremental ? expected : source);
                requiredFiles.Add(hasIncremental);
                incrementalFallback.Add(false);
            }
            // Files listed only in the incremental manifest are audited too, and are flagged so
            // that a missing one may still be handled incrementally.
            foreach (KeyValuePair<string, UpdateManifestFile> entry in incrementalFiles)
            {
                if (remoteFiles.Contains(entry.Key)) continue;
                audit.Add(entry.Value);
                requiredFiles.Add(true);
                incrementalFallback.Add(true);
            }

            ManagedFileStatus[] results = new ManagedFileStatus[audit.Count];
            int completed = 0;
            object progressLock = new object();
            ParallelOptions options = new ParallelOptions();
            // The number of workers is the processor count, capped at 4: 2 cores give 2 workers
            // and 16 cores give 4.
            options.MaxDegreeOfParallelism = Math.Min(4, Math.Max(1, Environment.ProcessorCount));
            // Each iteration writes only its own slot of results. The lock guards just the shared
            // counter and the callback.
            Parallel.For(0, audit.Count, options, delegate(int i) {
                results[i] = AuditFile(clientDirectory, audit[i]);
                lock (progressLock)
                {
                    completed++;
                    // Progress is reported every 64 files and once at the end. For example, 128 of
                    // 300 done reports 128*100/300 = 42. With an empty audit list, the loop body
                    // never runs, so there is no division by zero.
                    if (reportProgress != null && (completed % 64 == 0 || completed == audit.Count))
                        reportProgress(completed * 100 / audit.Count);
                }
            });

            bool needsIncremental = false;
            for (int i = 0; i < results.Length; i++)
            {
                // A file that is not healthy can only be fixed incrementally if the incremental
                // manifest covers it (required). It must also be either modified, or missing while
                // being one of the migration's added files. Anything else, such as an unsafe or
                // unreadable file, needs a full repair.
                if (results[i] == ManagedFileStatus.Healthy) continue;
                bool safeIncrementalFallback =
                    incrementalFallback[i] &&
                    // Only the retired-resource migration may add content outside the
                    // full package; a missing file outside it needs a full repair.
                    retiredFiles.Count > 0 &&
                    results[i] == ManagedFileStatus.Missing;
                // For example, a full-package file with no incremental entry that is Modified
                // returns FullRepair. The same file listed in the incremental manifest sets
                // needsIncremental instead.
                if (!requiredFiles[i] || (results[i] != ManagedFileStatus.Modified && !safeIncrementalFallback))
                    return ClientRepairAction.FullRepair;
                needsIncremental = true;
            }
            return needsIncremental ? ClientRepairAction.Incremental : ClientRepairAction.None;
        }

        public static bool VerifyInstallation(string clientDirectory, FullClientManifest manifest, Action<int> reportProgress)
        {
            return VerifyInstallation(clientDirectory, manifest, null, reportProgress);
        }

        public static bool VerifyInstallation(string clientDirectory, FullClientManifest fullManifest, UpdateManifest incrementalManifest, Action<int> reportProgress)
        {
            // The installation counts as verified only when the audit finds nothing to repair.
            return DetermineRepairAction(clientDirectory, fullManifest, incrementalManifest, reportProgress) == ClientRepairAction.None;
        }

        private static Dictionary<string, UpdateManifestFile> BuildIncrementalFileMap(UpdateManifest manifest)
        {
            // Null and unsafe entries are dropped. Duplicate paths overwrite each other, and the
            // last one wins. In both cases the map gets smaller, which the caller detects by
            // comparing counts.
            Dictionary<string, UpdateManifestFile> files = new Dictionary<string, UpdateManifestFile>(StringComparer.OrdinalIgnoreCase);
            if (manifest == null || manifest.Files == null)
                return files;
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                UpdateManifestFile file = manifest.Files[i];
                string normalized;
                if (file != null && TryNormalizeManagedPath(file.Path, out normalized))
                    files[normalized] = file;
            }
            return files;
        }

        internal static ManagedFileStatus AuditFile(string clientDirectory, UpdateManifestFile expected)
        {
            string normalized;
            string localPath;
            // Invalid input, or a path that resolves outside the client directory, is never
            // opened.
            if (string.IsNullOrEmpty(clientDirectory) ||
                expected == null ||
                !TryNormalizeManagedPath(expected.Path, out normalized) ||
                !TryResolveManagedPath(clientDirectory, normalized, out localPath))
                return ManagedFileStatus.UnsafeOrUnreadable;

            try
            {
                // The reparse check comes before the existence test, so a link or junction
                // anywhere along the path is reported as unsafe rather than followed.
                if (HasReparsePoint(clientDirectory, localPath))
                    return ManagedFileStatus.UnsafeOrUnreadable;
                if (!File.Exists(localPath))
                    return ManagedFileStatus.Missing;

                FileInfo info = new FileInfo(localPath);
                // Data/Macro.txt counts as healthy whenever it exists, without comparing its size
                // or hash.
                if (string.Equals(normalized, "Data/Macro.txt", StringComparison.OrdinalIgnoreCase))
                    return ManagedFileStatus.Healthy;
                // A size mismatch is reported without reading the file. Only files of the expected
                // length are hashed.
                if (info.Length != expected.Size)
                    return ManagedFileStatus.Modified;

                using (SHA256 sha256 = new SHA256Cng())
                using (FileStream stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    // ToHex produces lower case, so the comparison ignores case to accept manifest
                    // hashes in either case.
                    return string.Equals(ToHex(hash), expected.Sha256, StringComparison.OrdinalIgnoreCase)
                        ? ManagedFileStatus.Healthy
                        : ManagedFileStatus.Modified;
                }
            }
            catch (IOException)
            {
                // IO and access errors become a status, not an exception. DetermineRepairAction
                // turns this status into a full repair.
                return ManagedFileStatus.UnsafeOrUnreadable;
            }
            catch (UnauthorizedAccessException)
            {
                return ManagedFileStatus.UnsafeOrUnreadable;
            }
        }

        private static bool TryResolveManagedPath(string rootDirectory, string normalizedRelativePath, out string localPath)
        {
            localPath = null;
            try
            {
                // Adding a trailing separator to the root keeps a sibling such as "C:\GameX" from
                // passing the prefix test meant for "C:\Game\".
                string root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath collapses any ".." segments before the containment check, so escapes
                // are caught even though normalization already rejects them.
                string resolved = Path.GetFullPath(Path.Combine(root, normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return false;
                localPath = resolved;
                return true;
            }
            catch { return false; }
        }

        internal static bool HasReparsePoint(string rootDirectory, string localPath)
        {
            // The walk goes from the file up through each ancestor until GetDirectoryName returns
            // null at the volume root. So a reparse point above the client directory also counts.
            string path = Path.GetFullPath(localPath);
            while (!string.IsNullOrEmpty(path))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        return true;
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }

                path = Path.GetDirectoryName(path);
            }
            return false;
        }

        private static bool TryNormalizeManagedPath(string path, out string normalized)
        {
            // The out value is assigned even when the method returns false, but callers use it
            // only on success.
            normalized = (path ?? "").Replace('\\', '/');
            // Colons rule out drive letters and alternate data streams, and NUL rules out
            // truncated names.
            if (normalized.Length == 0 ||
                normalized.StartsWith("/", StringComparison.Ordinal) ||
                normalized.EndsWith("/", StringComparison.Ordinal) ||
                normalized.IndexOf(':') >= 0 ||
                normalized.IndexOf('\0') >= 0 ||
                Path.IsPathRooted(normalized))
                return false;

            string[] parts = normalized.Split('/');
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Length == 0 || parts[i] == "." || parts[i] == "..")
                    return false;
            return true;
        }

        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            string[] parts = value.Trim().Split('.');
            StringBuilder builder = new StringBuilder(value.Trim());
            for (int i = parts.Length; i < 4; i++)
                builder.Append(".0");
            return builder.ToString();
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder result = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                result.Append(hash[i].ToString("x2"));
            return result.ToString();
        }
    }
}
