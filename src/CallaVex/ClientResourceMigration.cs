/*
 * Removes interface assets listed in a fixed retirement table, but only for an update manifest
 * whose signature verifies against the embedded key and whose file list ships every listed
 * replacement and none of the old paths. Run first requires that manifest, no client process
 * running from the directory, and a Healthy audit of the executable and of every replacement. Only
 * then does it delete each old file that still carries its recorded hash, and afterwards it
 * removes emptied folders beneath Data/Interface. GetRetiredFiles and IsRetired expose the same
 * table to other callers, again only for an authenticated manifest. Every filesystem path is
 * resolved through GetSafeChildPath, which refuses paths that leave the client directory or cross
 * a reparse point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CallaVex
{
    internal static class ClientResourceMigration
    {
        /// <summary>
        /// One table entry: OldPath and OldSha256 identify the file to remove, and a null NewPath
        /// means no replacement has to be present before that file is removed.
        /// </summary>
        internal sealed class RetiredResource
        {
            public readonly string OldPath;
            public readonly string NewPath;
            public readonly string OldSha256;

            public RetiredResource(string oldPath, string newPath, string oldSha256)
            {
                OldPath = oldPath;
                NewPath = newPath;
                OldSha256 = oldSha256;
            }
        }

        // Source paths and hashes inventoried before the native Season 13 replacements.
        private static readonly RetiredResource[] Resources = new RetiredResource[]
        {
            new RetiredResource("Data/Interface/BITUi/party_s13_bg.OZT", "Data/Interface/BITUi/party_bg.OZT", "1b58be3799c3ded3a8790f3a77046e1a370c7f2ae3a30bd513201979b27ba2e9"),
            new RetiredResource("Data/Interface/BITUi/party_s13_bg_hover.OZT", "Data/Interface/BITUi/party_bg_hover.OZT", "02841b4ed2f2980793f2f2812c0082047c953fb8fc452340ba6c56c677808f1d"),
            new RetiredResource("Data/Interface/BITUi/party_s13_crown.OZT", "Data/Interface/BITUi/party_crown.OZT", "31407c985a58d1d44b2ac33b547c75c6e1cafbae4223c246a33db326bb905eeb"),
            new RetiredResource("Data/Interface/BITUi/party_s13_drag.OZT", "Data/Interface/BITUi/party_drag.OZT", "fcedb2fbd732770db16f53e79edc81ccebacedee2e4392fc8368efee25f79734"),
            new RetiredResource("Data/Interface/BITUi/party_s13_hp.OZT", "Data/Interface/BITUi/party_hp.OZT", "f8fdc18b8c1e873b7d42ba51d16b555bddd5f16a89516f21658a9267d2a23e09"),
            new RetiredResource("Data/Interface/BITUi/party_s13_minus_hover.OZT", "Data/Interface/BITUi/party_minus_hover.OZT", "8f1d5289e9bb1131a795480deb47465d8a6460c3c1c6c6a86ac0f674bc7179bd"),
            new RetiredResource("Data/Interface/BITUi/party_s13_minus_normal.OZT", "Data/Interface/BITUi/party_minus_normal.OZT", "2b709233e8a8b1c7b0a93f015d7ef61b332e5c0cc05e0c0c8ba7129e81f8532f"),
            new RetiredResource("Data/Interface/BITUi/party_s13_mp.OZT", "Data/Interface/BITUi/party_mp.OZT", "aa9ed21e91bdedd4855fce23c2f3213febb5ebe89a478a72567fe7138fa92f4d"),
            new RetiredResource("Data/Interface/BITUi/party_s13_plus_hover.OZT", "Data/Interface/BITUi/party_plus_hover.OZT", "037db8e4804e99a943a330754c9f1fab6bbd7cf734c5e12e85b77da805dea88f"),
            new RetiredResource("Data/Interface/BITUi/party_s13_plus_normal.OZT", "Data/Interface/BITUi/party_plus_normal.OZT", "f458fbe923307c3e87d40dc79f71c96f8f2dc7d170a5521af3cc9db20f3a253f"),
            new RetiredResource("Data/Interface/BITUi/party_s13_x_hover.OZT", "Data/Interface/BITUi/party_x_hover.OZT", "e58834b560292613dc180e2155830fcf3294bb573353a4cf2626fd97e5955b3c"),
            new RetiredResource("Data/Interface/BITUi/party_s13_x_normal.OZT", "Data/Interface/BITUi/party_x_normal.OZT", "1552f644bda32f3f60713d2b3c04703334d96200933158276257309b7bac14cd"),
            new RetiredResource("Data/Interface/BITUi/season13_friend_native.OZT", "Data/Interface/BITUi/friend_native.OZT", "f1674a4651b82afdf6f5ed00a768337bfc366c4f8292c64daece539764710d31"),
            new RetiredResource("Data/Interface/BITUi/season13_mix_inventory_native.OZT", "Data/Interface/BITUi/mix_inventory_native.OZT", "f8f274caee622688b65fbd9dbf5eccf19dbecab1203370fce15c36a91df93348"),
            new RetiredResource("Data/Interface/BITUi/season13_party_controls.OZT", "Data/Interface/BITUi/party_controls.OZT", "ff3a175a385eda13a9b16a2eb39660b0072fb623264c2e8230cf44894a03fe7a"),
            new RetiredResource("Data/Interface/BITUi/season13_party_native.OZT", "Data/Interface/BITUi/party_native.OZT", "c7ca2f266cdeab2e3f19fae5c74222adfa82898302c6594ea3319eec5b322b28"),
            new RetiredResource("Data/Interface/ChatS13/chat_bg01.OZT", "Data/Interface/Chat/chat_bg01.OZT", "341919458bd10b8f261590432f30aaa4ed3c195d9ddb781ed9a369ce8dbece89"),
            new RetiredResource("Data/Interface/ChatS13/chat_bg02.OZT", "Data/Interface/Chat/chat_bg02.OZT", "c195595c23825d366e3dace4bdab1806eeca37f33037011697984574bdacd644"),
            new RetiredResource("Data/Interface/ChatS13/chat_bg03.OZT", "Data/Interface/Chat/chat_bg03.OZT", "38e5c6760a6bebeff94faf3e6e96ab882a747dcd1eaf75d68d36fcd2c02566e0"),
            new RetiredResource("Data/Interface/ChatS13/chat_btbg01.OZT", "Data/Interface/Chat/chat_btbg01.OZT", "bb55e54a0dc0a28926352da8c09621be4008b7096f3a7f292e74a23d2745dcd1"),
            new RetiredResource("Data/Interface/ChatS13/chat_btbg02.OZT", "Data/Interface/Chat/chat_btbg02.OZT", "6af023608210d99cdff9d6141b87a0fc6c1a244ad182dd36c4b06b2397ba8785"),
            new RetiredResource("Data/Interface/ChatS13/chat_btchat01.OZT", "Data/Interface/Chat/chat_btchat01.OZT", "14e5a5a9e7473815a13dc66e71f7350d74708d35a77d513189644a94c0231623"),
            new RetiredResource("Data/Interface/ChatS13/chat_btchat02.OZT", "Data/Interface/Chat/chat_btchat02.OZT", "a85427b7b9cda095f0fd8a8ad111495eac9f882f3e1b571ae02a20c697f3bbbe"),
            new RetiredResource("Data/Interface/ChatS13/chat_btopac01.OZT", "Data/Interface/Chat/chat_btopac01.OZT", "b02d2c356259d2a11b66ec67580f74ac0126fb52e3c336926bde12c97b2e4af8"),
            new RetiredResource("Data/Interface/ChatS13/chat_btopac02.OZT", "Data/Interface/Chat/chat_btopac02.OZT", "8ab331702093d0b05750c84b80dd38e8cfe75a910325b8d3efacc62bc8b3601c"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll1_01.OZT", "Data/Interface/Chat/chat_btscroll1_01.OZT", "8cb48b4d5cac42083edb2cc607c5f04731f3da4f3a13e3af822c919ff5627ade"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll1_02.OZT", "Data/Interface/Chat/chat_btscroll1_02.OZT", "25a6cad040d58908807f8192ee36856051608a513d6e0f2796f6998212fc0bae"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll1_03.OZT", "Data/Interface/Chat/chat_btscroll1_03.OZT", "b07b74e6dfd00f059407ebabc261b89df91440d5acdf66a096f64bbbc4ea46ff"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll1_04.OZT", "Data/Interface/Chat/chat_btscroll1_04.OZT", "d5f3330e586a4ed25c4b4fad36c1435d42aa07cf32c19ea4b641c6c64561848d"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll2_01.OZT", "Data/Interface/Chat/chat_btscroll2_01.OZT", "2ce7508ce4a3ab81544c95f494a8fa8cfdc47d4c79d624e69d7e16ff62c98359"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll2_02.OZT", "Data/Interface/Chat/chat_btscroll2_02.OZT", "8429cd91361d683f3feb8495b551277251f74e5a76bcc887c9d9f67d0a3500be"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll2_03.OZT", "Data/Interface/Chat/chat_btscroll2_03.OZT", "98b3ebaf802ef9bae33947b4e90d337ba386899a3e9a57958ecc97fe69c31266"),
            new RetiredResource("Data/Interface/ChatS13/chat_btscroll2_04.OZT", "Data/Interface/Chat/chat_btscroll2_04.OZT", "fdd9c03eac1491121ab9bfeeb9f251c6acaf6841a104b6033172695232bf18ef"),
            new RetiredResource("Data/Interface/ChatS13/chat_btsize01.OZT", "Data/Interface/Chat/chat_btsize01.OZT", "02d77aa57f2269d6a61bc5bc3349950593e3c05d03e3353af1389bb863af3ac3"),
            new RetiredResource("Data/Interface/ChatS13/chat_btsize02.OZT", "Data/Interface/Chat/chat_btsize02.OZT", "a2bcdde86963ad6c26149c7f4f2b1f96c6f8ab10b755c247a5990adbaee06376"),
            new RetiredResource("Data/Interface/ChatS13/Chat_I5.OZT", "Data/Interface/Chat/Chat_I5.OZT", "430c2856e8ed86b796f1b1584465f2c6b318bbcb731d56dd16e574544c58dda9"),
            new RetiredResource("Data/Interface/ChatS13/chat_sizearrow.OZT", "Data/Interface/Chat/chat_sizearrow.OZT", "4a206a67704bd951a60aee527d5b9b8af45a1445fa4e6b21a1fc2c73501b39cb"),
            new RetiredResource("Data/Interface/ChatS13/chat_textbar01.OZT", "Data/Interface/Chat/chat_textbar01.OZT", "bcfc16782a611fe29a643579caa47931229fef24dd5868124a550db0e0996f58"),
            new RetiredResource("Data/Interface/ChatS13/chat_textbar02.OZT", "Data/Interface/Chat/chat_textbar02.OZT", "3095dd46d296bb1995650c9c1f5bb00914750f0770929b052d2884009edd9692"),
            new RetiredResource("Data/Interface/ChatS13/chat_textbar03.OZT", "Data/Interface/Chat/chat_textbar03.OZT", "9c1e73ada5d04bf93a551f619b09d724a22828b953499136e2b97a369d0557de"),
            new RetiredResource("Data/Interface/Season13Quest/myquest_panel.OZT", null, "4ac5cd13b7151e3fb8bd18403a4bfa37fb6b8b991756514c784a336e5e16fa17"),
            new RetiredResource("Data/Interface/Season13Quest/myquest_skin_hires.OZT", "Data/Interface/Quest/myquest_skin_hires.OZT", "58b0d5e5895cdbe903fc8d372148168a883b3e4e10df9e139c1bb85d058ecf62"),
            new RetiredResource("Data/Interface/Season13Quest/myquest_skin_hires.tga", null, "56f820d91c0dc9191f4946527e74bcacd622fc45659fab52b17791570aa9ee8f"),
            new RetiredResource("Data/Interface/Season13Quest/quest_title.OZT", null, "d18ab629c4a8e6ab38f62fe00bcc12503d3945415f9a880328ec419ffad03cd1"),
            new RetiredResource("Data/Interface/Season13Quest/scroll01.OZT", null, "157418119fe5dd825d3e6830ed69a8f5bdeca630dd28776c5fcad9cc884dc777"),
            new RetiredResource("Data/Interface/Season13Quest/scroll02.OZT", null, "4754c5d6aa21f925e7d7459572bdfef9a64c810cf5f0605149f3de13a05259c7"),
            new RetiredResource("Data/Interface/Season13Quest/scroll03.OZT", null, "0643cffa42fb37a0ba609cac3489b66d95f6506de98d084f84a3e8d4c17e475c"),
            new RetiredResource("Data/Interface/Season13Quest/scroll04.OZT", null, "8f08a14cde09adb37317f83a2891569a60504adc5cac8328209c01a94c3df823"),
            new RetiredResource("Data/Interface/Season13Quest/scrollbar_atlas.OZT", "Data/Interface/Quest/scrollbar_atlas.OZT", "9a4c8b7c364528fa1cc0cce5af1c909e09dea593dc731cfa842729456282662f"),
            new RetiredResource("Data/Interface/Season13Quest/scrollbar_atlas.tga", null, "4d086f914cda1afc377ab9c460ef46a165d56f2a6d7ef2a0073b798df3a70f1e"),
            new RetiredResource("Data/Interface/Season13Quest/tab_hover.OZT", "Data/Interface/Quest/tab_hover.OZT", "6a199e69c4d960e5c86c26ef0503c19018e6866f3cc143a856e5bc8aa5364163"),
            new RetiredResource("Data/Interface/Season13Quest/tab_hover.tga", null, "0b43d619b705278e1d364d6d37cbc12746598bbf6c0b37ee7714903b5ed2dce7"),
            new RetiredResource("Data/Interface/Season13Quest/tab_normal.OZT", "Data/Interface/Quest/tab_normal.OZT", "8b0831a2b14145806134824a248c4e2563772643c8723d0f0e5b13966947c448"),
            new RetiredResource("Data/Interface/Season13Quest/tab_normal.tga", null, "ac2e5967f7ba96f5b7683127b9a62e4ddbdaebae9ff11bf897199acea3bc6e9d"),
            new RetiredResource("Data/Interface/Season13Quest/tab_selected.OZT", "Data/Interface/Quest/tab_selected.OZT", "880c61464c5d7079f5cb418f2d24578b91fd7f276846ce04b2c3ad9f9f1abeff"),
            new RetiredResource("Data/Interface/Season13Quest/tab_selected.tga", null, "b41ab604d6b2cc29b64b6272cbf4666462108cddea9a020427e9c70da6e97c90"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/MyQuestInfo.ozg", null, "2c4b5309a84599851fe2249216a4e5e1a5605432fd9ac23926dc7a2b5b9d44d7"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/MyQuestInfoTest.ozg", null, "90e693867b6a57cc19ee3a041310f846b36c5e3ccb7303066bdfa13d6a514058"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/MyQuestInfo_I1.ozd", null, "541f17dbb5e108469989d749355a8b6f3cbd6e35b0352bd15cdb0cf0cdaefc39"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/QuestJournal.ozg", null, "1e2e923923b697f957c3b918ed830ab24874a4876e9ab38daba4b3145375564a"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/QuestJournaltest.ozg", null, "ca5c9a9f0ef5a347e49ae654d65f5e9829707086ad5613c29c5eab39e566039e"),
            new RetiredResource("Data/Interface/Season13Quest/OriginalGFx/QuestJournal_I1.ozd", null, "ff34e6e86674c4d9ba550f752bc45e6d604a6d38f49837a73b04929520b328ff")
        };

        /// <summary>
        /// Returns a map from OldPath to OldSha256, keyed case-insensitively, that holds every
        /// table entry when the manifest authenticates and is empty otherwise. Each OldPath must be
        /// unique in the table, because a duplicate makes Add throw ArgumentException.
        /// </summary>
        internal static Dictionary<string, string> GetRetiredFiles(UpdateManifest manifest)
        {
            Dictionary<string, string> retired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (GetAuthenticatedReplacementFiles(manifest) == null)
            {
                return retired;
            }
            for (int index = 0; index < Resources.Length; index++)
            {
                retired.Add(Resources[index].OldPath, Resources[index].OldSha256);
            }
            return retired;
        }

        /// <summary>
        /// Returns the manifest's files keyed by forward-slash path, or null when a structural
        /// check, the file-list digest, the signature or the replacement rules fail. Example:
        /// schema 2, version 0.0.69, a 5000000-byte package, 64-hex digests and 1 to 25000 files
        /// pass the first test; version 0.0.13, a version such as "1" that does not parse, size 0,
        /// a size above 8589934592 bytes, or 25001 files fail it.
        /// </summary>
        private static Dictionary<string, UpdateManifestFile> GetAuthenticatedReplacementFiles(UpdateManifest manifest)
        {
            Version manifestVersion;
            // Recomputing the file-list digest and comparing it with FilesSha256 ties the list to
            // the signed payload below, because any changed entry changes the digest, which then
            // no longer equals the signed value.
            if (manifest == null || manifest.SchemaVersion != UpdateApplier.UpdateSchemaVersion ||
                !Version.TryParse(manifest.Version, out manifestVersion) || manifestVersion < new Version(0, 0, 14) ||
                manifest.PackageSize <= 0L || manifest.PackageSize > FullClientSecurity.MaxPackageBytes ||
                !Regex.IsMatch(manifest.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > FullClientSecurity.MaxFiles ||
                !Regex.IsMatch(manifest.FilesSha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                !string.Equals(FullClientSecurity.ComputeFilesSha256(manifest.Files),
                    manifest.FilesSha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The signed text is six newline-separated lines in fixed order: a tag, the schema
            // number, the trimmed version, the lowercase package hash, the invariant-culture size
            // and the lowercase file-list hash. Example: version 0.0.69 and size 5000000 give
            // JALVALOR-UPDATE, 2, 0.0.69, the hash, 5000000 and the list hash. Because of the
            // lowercasing, a manifest with uppercase hex still matches a signature made over
            // lowercase text.
            string payload = "JALVALOR-UPDATE\n2\n" + manifest.Version.Trim() + "\n" +
                manifest.Sha256.ToLowerInvariant() + "\n" +
                manifest.PackageSize.ToString(CultureInfo.InvariantCulture) + "\n" +
                manifest.FilesSha256.ToLowerInvariant();
            if (!TrustedUpdateKey.Verify(payload, manifest.Signature))
            {
                return null;
            }
            // Backslashes become forward slashes so that lookups match the table's paths, and two
            // entries that differ only in case or slash direction make Add throw
            // ArgumentException.
            Dictionary<string, UpdateManifestFile> files = new Dictionary<string, UpdateManifestFile>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < manifest.Files.Count; index++)
            {
                files.Add(manifest.Files[index].Path.Replace('\\', '/'), manifest.Files[index]);
            }
            // Run indexes this entry and audits it before deleting anything, so a manifest without
            // it is rejected here and that lookup cannot miss.
            if (!files.ContainsKey("jalvalor.exe"))
            {
                return null;
            }
            for (int index = 0; index < Resources.Length; index++)
            {
                RetiredResource resource = Resources[index];
                // If the manifest still lists an old path, deleting it would remove a file the
                // update still expects. If a NewPath is absent from the manifest, Run's
                // files[NewPath] lookup would throw KeyNotFoundException. Either case rejects the
                // whole manifest.
                if (files.ContainsKey(resource.OldPath) ||
                    (resource.NewPath != null && !files.ContainsKey(resource.NewPath)))
                {
                    return null;
                }
            }
            return files;
        }

        /// <summary>
        /// Returns true only when the entry's path, with backslashes turned into forward slashes,
        /// is in the retired map and its Sha256 equals the recorded old hash ignoring case. A null
        /// entry, a null path or a null hash gives false, while a null map throws. Example:
        /// Data\Interface\ChatS13\chat_bg01.OZT is looked up as
        /// Data/Interface/ChatS13/chat_bg01.OZT, and only a matching hash marks it as retired.
        /// </summary>
        internal static bool IsRetired(UpdateManifestFile expected,
            Dictionary<string, string> retired)
        {
            if (expected != null)
            {
                string expectedHash;
                if (retired.TryGetValue((expected.Path ?? "").Replace('\\', '/'), out expectedHash))
                {
                    return string.Equals(expected.Sha256, expectedHash, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless every check passes. It swallows IOException,
        /// UnauthorizedAccessException and CryptographicException, so a failed migration leaves
        /// files in place instead of stopping the caller.
        /// </summary>
        public static void Run(string clientDirectory, UpdateManifest manifest)
        {
            try
            {
                Dictionary<string, UpdateManifestFile> files = GetAuthenticatedReplacementFiles(manifest);
                // The null check comes first so that files is never indexed after authentication
                // fails. jalvalor.exe is known to be in files, and it must audit as Healthy with no
                // client running from this directory before anything is touched.
                if (files == null || string.IsNullOrEmpty(clientDirectory) || JalvalorClientProcessGuard.IsAnyClientRunning(clientDirectory) ||
                    FullClientSecurity.AuditFile(clientDirectory, files["jalvalor.exe"]) != ManagedFileStatus.Healthy)
                {
                    return;
                }
                // All replacements are audited before the first deletion, so a single missing or
                // altered replacement leaves every old file in place. Entries with a null NewPath
                // are skipped, and the others are present in files because of the manifest rule.
                for (int index = 0; index < Resources.Length; index++)
                {
                    if (Resources[index].NewPath != null &&
                        FullClientSecurity.AuditFile(clientDirectory, files[Resources[index].NewPath]) !=
                        ManagedFileStatus.Healthy)
                    {
                        return;
                    }
                }
                for (int index = 0; index < Resources.Length; index++)
                {
                    RetiredResource resource = Resources[index];
                    string old = GetSafeChildPath(clientDirectory, resource.OldPath);
                    // Old paths that resolve outside the directory, cross a reparse point or are
                    // already gone are skipped, so a repeated run touches only what is left.
                    if (old == null || !File.Exists(old))
                    {
                        continue;
                    }
                    // A locked or protected file is skipped without ending the loop, so the
                    // remaining old files are still processed.
                    try
                    {
                        UpdateManifestFile expected = new UpdateManifestFile();
                        expected.Path = resource.OldPath;
                        // The table records no size, so the expected size is read from the file on
                        // disk, and the recorded OldSha256 is the only table value in the audited
                        // entry.
                        expected.Size = new FileInfo(old).Length;
                        expected.Sha256 = resource.OldSha256;
                        // The path is resolved again just before File.Delete, so a reparse point
                        // that appeared during the audit still stops the deletion.
                        if (FullClientSecurity.AuditFile(clientDirectory, expected) ==
                            ManagedFileStatus.Healthy && GetSafeChildPath(clientDirectory, resource.OldPath) != null)
                        {
                            File.Delete(old);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                // Collects every folder that held an old file, plus its ancestors down to but not
                // including Data/Interface. Example:
                // Data/Interface/Season13Quest/OriginalGFx/MyQuestInfo.ozg adds
                // Data/Interface/Season13Quest/OriginalGFx and Data/Interface/Season13Quest.
                // Data/Interface then fails the prefix test and the loop stops.
                HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < Resources.Length; index++)
                {
                    // Every OldPath in the table contains a slash, so LastIndexOf never returns -1
                    // here; an entry without one would make Substring throw.
                    string folder = Resources[index].OldPath.Substring(0,
                        Resources[index].OldPath.LastIndexOf('/'));
                    while (folder.StartsWith("Data/Interface/", StringComparison.OrdinalIgnoreCase))
                    {
                        folders.Add(folder);
                        folder = folder.Substring(0, folder.LastIndexOf('/'));
                    }
                }
                List<string> candidates = new List<string>(folders);
                // Sorting longest paths first puts each child folder ahead of its parent, so
                // OriginalGFx is removed first and Season13Quest can then be found empty in the
                // same pass.
                candidates.Sort((left, right) => right.Length.CompareTo(left.Length));
                foreach (string relative in candidates)
                {
                    string candidate = GetSafeChildPath(clientDirectory, relative);
                    try
                    {
                        // Only a folder with no files or subfolders is deleted, and the delete is
                        // not recursive, so any folder that still holds something, including files
                        // the table does not name, stays.
                        if (candidate != null && Directory.Exists(candidate) &&
                            Directory.GetFileSystemEntries(candidate).Length == 0)
                        {
                            Directory.Delete(candidate, false);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (CryptographicException)
            {
            }
        }

        /// <summary>
        /// Returns the full path of relative under clientDirectory, or null when it resolves
        /// outside the directory, when it or any existing ancestor up to the drive root is a
        /// reparse point, or when any step throws. Example: root C:\Game\ with ../x resolves to
        /// C:\x and is rejected. Trimming and re-adding one separator also stops C:\GameOld\x from
        /// passing the prefix test.
        /// </summary>
        private static string GetSafeChildPath(string clientDirectory, string relative)
        {
            try
            {
                string root = Path.GetFullPath(clientDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // The walk ends when Path.GetDirectoryName returns null at the drive root, so
                // folders above the client directory are checked too. A client directory reached
                // through a junction therefore yields null for every path.
                for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    if ((File.Exists(current) || Directory.Exists(current)) &&
                        (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    {
                        return null;
                    }
                }
                return full;
            }
            catch
            {
                // Invalid characters, a null relative path, over-long paths and failed attribute
                // lookups all end here as null, which Run treats as a path to skip.
                return null;
            }
        }
    }
}
