/*
 * Calls the update runner as a separate launcher.exe process with hand-built argument lists and
 * checks what it refuses and what it leaves behind. Each case writes a package, signs a payload
 * with the test private key, clears update-error.log, runs the runner, then reads that log for the
 * expected message. A passing ClientSecurityPreflight.Verify, or a file that stays deleted, shows
 * the client folder was not changed. The last test checks the full-client catalog validation
 * directly without the runner.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using CallaVex;
using NorviRex;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The update runner's own checks, run as the launcher runs it: launcher.exe with
    /// --apply-update or --apply-client-repair.
    /// </summary>
    public class RunnerRuleTests
    {
        private static readonly string Runner = Path.Combine(TestSite.Root, "client", "launcher.exe");
        /// <summary>
        /// The same 64-character value goes into both the signed payload and the argument list, so
        /// it never causes a mismatch.
        /// </summary>
        private static readonly string FilesSha256 = new string('a', 64);

        /// <summary>
        /// A zip of the given entries under the updates folder, and the runner's ten values for it.
        /// </summary>
        private static string[] UpdateArguments(string client, string signedVersion, params string[] entries)
        {
            string folder = Path.Combine(TestSite.Updates, "rules");
            Directory.CreateDirectory(folder);
            // The zip is named after the client folder, which is a new unique folder for each
            // test, so tests do not overwrite each other's packages.
            string package = Path.Combine(folder, Path.GetFileName(client) + ".zip");
            using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        writer.Write("new " + entry);
            // Hash and size are taken after the archive is closed, so they match the bytes the
            // runner reads.
            string sha256 = ClientFileCatalog.Hash(package);
            long size = new FileInfo(package).Length;
            // The payload signs signedVersion, but the arguments always pass "0.0.69"; any other
            // signedVersion makes the signature fail to match.
            string signature = TestSite.Sign(UpdateApplier.BuildUpdateSignaturePayload(2, signedVersion, sha256, size, FilesSha256));
            // The log is deleted so the test reads only messages from this run.
            File.Delete(Path.Combine(TestSite.Updates, "update-error.log"));
            // The fourth value is where the launcher's process id goes, and the fifth is the
            // program the runner starts after it finishes.
            return new[] { "--apply-update", package, client, int.MaxValue.ToString(), TestSite.RestartScript(client), "2", "0.0.69",
                sha256, size.ToString(CultureInfo.InvariantCulture), FilesSha256, signature };
        }

        [Fact]
        public void UpdateWithABadSignatureChangesNothing()
        {
            string client = TestSite.NewClient();
            // The package is signed as 0.0.70 while the arguments say 0.0.69, so the runner must
            // reject it before changing any file.
            TestSite.RunRunner(Runner, UpdateArguments(client, "0.0.70", "Data/core.pak"));
            Assert.Contains("Pacote de atualização não autenticado.", TestSite.ErrorLog());
            Assert.True(ClientSecurityPreflight.Verify(client));
        }

        [Fact]
        public void UpdateEntryLeavingTheFolderIsRefused()
        {
            string client = TestSite.NewClient();
            // The signature is valid here, so the ".." entry is the only reason the package is
            // refused.
            TestSite.RunRunner(Runner, UpdateArguments(client, "0.0.69", "Data/core.pak", "../../escaped.txt"));
            Assert.Contains("Caminho inseguro no ZIP.", TestSite.ErrorLog());
            Assert.True(ClientSecurityPreflight.Verify(client));
        }

        [Fact]
        public void UpdateFailingMidwayRollsEveryFileBack()
        {
            string client = TestSite.NewClient();
            // A folder already sits at Data\sub, so writing the third entry fails after core.pak
            // and new.pak have been written.
            Directory.CreateDirectory(Path.Combine(client, "Data", "sub"));
            TestSite.RunRunner(Runner, UpdateArguments(client, "0.0.69", "Data/core.pak", "Data/new.pak", "Data/sub"));
            Assert.Contains("Data/sub", TestSite.ErrorLog());
            // A passing preflight shows core.pak was restored, and the next check shows the new
            // file was removed again.
            Assert.True(ClientSecurityPreflight.Verify(client));
            Assert.False(File.Exists(Path.Combine(client, "Data", "new.pak")));
        }

        /// <summary>
        /// The published full catalog with one field changed and signed again, and the runner's
        /// thirteen values for it, over a copy of the published package.
        /// </summary>
        private static string[] RepairArguments(string client, string packageName, long expandedSizeChange)
        {
            FullClientManifest catalog = new JavaScriptSerializer().Deserialize<FullClientManifest>(
                File.ReadAllText(Path.Combine(TestSite.Site, "client-manifest.json")));
            // The changed size is signed again below, so the catalog passes its signature check
            // but no longer matches the real package.
            catalog.ExpandedSize += expandedSizeChange;
            string package = Path.Combine(TestSite.Updates, "rules-" + Path.GetFileName(client), packageName);
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            // The package is a copy of the published one with only its file name changing, so a
            // name other than client.zip differs from the catalog's file name and address.
            File.Copy(Path.Combine(TestSite.Site, "full", "client.zip"), package);
            File.Delete(Path.Combine(TestSite.Updates, "update-error.log"));
            return new[] { "--apply-client-repair", package, client, int.MaxValue.ToString(), TestSite.RestartScript(client), "1",
                catalog.Version, catalog.PackageFile, catalog.PackageUrl, catalog.Sha256, catalog.PackageSize.ToString(CultureInfo.InvariantCulture),
                catalog.ExpandedSize.ToString(CultureInfo.InvariantCulture), catalog.FilesSha256,
                TestSite.Sign(FullClientSecurity.BuildFullClientSignaturePayload(catalog)) };
        }

        [Fact]
        public void FullRepairRefusesAPackageNamedOtherThanItsAddress()
        {
            string client = TestSite.NewClient();
            // jalvalor.exe is deleted so that a repair that was wrongly applied would bring it
            // back; its absence afterwards shows nothing was written.
            File.Delete(Path.Combine(client, "jalvalor.exe"));
            TestSite.RunRunner(Runner, RepairArguments(client, "other.zip", 0));
            Assert.Contains("Pacote completo não corresponde ao catálogo.", TestSite.ErrorLog());
            Assert.False(File.Exists(Path.Combine(client, "jalvalor.exe")));
        }

        [Fact]
        public void FullRepairWithAnotherExpandedSizeLeavesTheFolderAsItWas()
        {
            string client = TestSite.NewClient();
            File.Delete(Path.Combine(client, "jalvalor.exe"));
            // The size is off by one byte, so the runner must notice a gap of a single byte.
            TestSite.RunRunner(Runner, RepairArguments(client, "client.zip", 1));
            Assert.Contains("O tamanho expandido do cliente completo diverge do catálogo.", TestSite.ErrorLog());
            Assert.False(File.Exists(Path.Combine(client, "jalvalor.exe")));
        }

        [Fact]
        public void FullCatalogValidationCoversFilesHostAndSignature()
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            string text = File.ReadAllText(Path.Combine(TestSite.Site, "client-manifest.json"));
            Assert.True(FullClientSecurity.ValidateFullClientManifest(json.Deserialize<FullClientManifest>(text)));

            FullClientManifest changedFiles = json.Deserialize<FullClientManifest>(text);
            // The file list is changed without signing again, so the signature check alone is
            // enough to reject it.
            changedFiles.Files[0].Size++;
            Assert.False(FullClientSecurity.ValidateFullClientManifest(changedFiles));

            FullClientManifest otherHost = json.Deserialize<FullClientManifest>(text);
            otherHost.PackageUrl = "https://mirror.example/full/client.zip";
            // This copy is signed again with the test key but still fails, so the download host is
            // checked apart from the signature.
            otherHost.Signature = TestSite.Sign(FullClientSecurity.BuildFullClientSignaturePayload(otherHost));
            Assert.False(FullClientSecurity.ValidateFullClientManifest(otherHost));

            FullClientManifest otherFields = json.Deserialize<FullClientManifest>(text);
            otherFields.Version = "0.0.70";
            otherFields.Signature = TestSite.Sign(FullClientSecurity.BuildFullClientSignaturePayload(otherFields));
            // The version is set back after signing, so the signature covers different fields from
            // the ones left in the catalog.
            otherFields.Version = "0.0.69";
            Assert.False(FullClientSecurity.ValidateFullClientManifest(otherFields));
        }
    }
}
