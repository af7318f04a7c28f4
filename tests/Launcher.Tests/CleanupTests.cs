/*
 * Tests for cleanup and migration after downloads. These cover deleting finished download files
 * and update-session folders, moving stale Data content out only when every catalog file still
 * matches, and the rule for which retired resources may be removed under a signed update manifest.
 * Files are created under TestSite.Updates or a fresh client folder, the step is run, and the
 * tests check exactly what was deleted and what survived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using CallaVex;
using Xunit;

namespace Launcher.Tests
{
    public class CleanupTests
    {
        [Fact]
        public void FinishedDownloadsAndSessionsAreDeleted()
        {
            // A session folder named by a GUID in "N" form (32 hex digits) is removed with its
            // contents. The folder named "keep" and its runner survive, as does notes.txt.
            string session = Path.Combine(TestSite.Updates, "sessions", Guid.NewGuid().ToString("N"));
            string other = Path.Combine(TestSite.Updates, "sessions", "keep");
            Directory.CreateDirectory(session);
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(Path.Combine(TestSite.Updates, "full"));
            // Covers a top-level .zip, a .part file under full, and the files inside the GUID
            // session. Every one of these must be gone after Run.
            string[] finished = {
                Path.Combine(TestSite.Updates, "old.zip"), Path.Combine(TestSite.Updates, "full", "client.zip.part"),
                Path.Combine(session, "client.zip"), Path.Combine(session, "jalvalor-update-runner.exe") };
            foreach (string file in finished)
                File.WriteAllText(file, "x");
            File.WriteAllText(Path.Combine(TestSite.Updates, "notes.txt"), "x");
            File.WriteAllText(Path.Combine(other, "jalvalor-update-runner.exe"), "x");

            CompletedDownloadCleanup.Run();

            foreach (string file in finished)
                Assert.False(File.Exists(file), file);
            Assert.False(Directory.Exists(session));
            Assert.True(File.Exists(Path.Combine(TestSite.Updates, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(other, "jalvalor-update-runner.exe")));
        }

        [Fact]
        public void PakMigrationMovesStaleDataOutUnlessACatalogFileChanged()
        {
            string client = TestSite.NewClient();
            string stale = Path.Combine(client, "Data", "old", "legacy.bmd");
            Directory.CreateDirectory(Path.GetDirectoryName(stale));
            File.WriteAllText(stale, "old");
            string core = Path.Combine(client, "Data", "core.pak");
            byte[] original = File.ReadAllBytes(core);
            // Overwriting core.pak makes its hash differ from the catalog.
            File.WriteAllText(core, "changed");

            // Migration throws before moving anything, so the stale legacy.bmd is still there.
            Assert.Throws<CryptographicException>(() => PakMigration.Run(client));
            Assert.True(File.Exists(stale));

            // With core.pak restored, migration removes Data/old. The .jalvalor-legacy-data folder
            // does not remain afterwards, and core.pak is kept.
            File.WriteAllBytes(core, original);
            PakMigration.Run(client);
            Assert.False(Directory.Exists(Path.Combine(client, "Data", "old")));
            Assert.False(Directory.Exists(Path.Combine(client, ".jalvalor-legacy-data")));
            Assert.True(File.Exists(core));
        }

        private static UpdateManifest SignedManifest(List<UpdateManifestFile> files)
        {
            // The manifest is signed with the test key over the payload that
            // UpdateApplier.BuildUpdateSignaturePayload builds for schema 2. This lets
            // GetRetiredFiles accept it and judge only its file list.
            UpdateManifest manifest = new UpdateManifest { SchemaVersion = 2, Version = "0.0.69", Sha256 = new string('b', 64), PackageSize = 10, Files = files };
            manifest.FilesSha256 = FullClientSecurity.ComputeFilesSha256(files);
            manifest.Signature = TestSite.Sign(UpdateApplier.BuildUpdateSignaturePayload(2, manifest.Version, manifest.Sha256, manifest.PackageSize, manifest.FilesSha256));
            return manifest;
        }

        [Fact]
        public void RetiredFilesNeedEveryReplacementAndNoOldPath()
        {
            List<UpdateManifestFile> files = new List<UpdateManifestFile>();
            files.Add(new UpdateManifestFile { Path = "jalvalor.exe", Size = 1, Sha256 = new string('c', 64) });
            string oldPath = null;
            // Reads the private static Resources list by reflection. Every non-null NewPath is
            // added to the manifest, and oldPath ends as the OldPath of the last resource in the
            // list.
            foreach (object resource in (IEnumerable)typeof(ClientResourceMigration)
                .GetField("Resources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            {
                ClientResourceMigration.RetiredResource retired = (ClientResourceMigration.RetiredResource)resource;
                oldPath = retired.OldPath;
                if (retired.NewPath != null)
                    files.Add(new UpdateManifestFile { Path = retired.NewPath, Size = 1, Sha256 = new string('d', 64) });
            }
            // With jalvalor.exe and every replacement present, some retired files are reported.
            Assert.NotEmpty(ClientResourceMigration.GetRetiredFiles(SignedManifest(files)));

            List<UpdateManifestFile> withOldPath = new List<UpdateManifestFile>(files);
            withOldPath.Add(new UpdateManifestFile { Path = oldPath, Size = 1, Sha256 = new string('e', 64) });
            // Listing one old path in the manifest as well means nothing is reported as retired.
            Assert.Empty(ClientResourceMigration.GetRetiredFiles(SignedManifest(withOldPath)));

            // Removes the most recently added entry, which is the last replacement path when any
            // resource has one. A single missing replacement then makes the result empty.
            files.RemoveAt(files.Count - 1);
            Assert.Empty(ClientResourceMigration.GetRetiredFiles(SignedManifest(files)));
        }
    }
}
