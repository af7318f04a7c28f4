/*
 * Runs the launcher's update check and repair paths against the published test site and client
 * folders. The form fetches the manifest, VerifyClient chooses an incremental update or a full
 * repair, and PrepareUpdate or PrepareFullRepair returns the runner's argument list. The tests
 * then run the runner themselves with its restart target replaced by a script. TestSite.Serve
 * swaps one site file only inside its using block, so the refusal cases leave the site as
 * published. The last test checks that ReliableDownload continues from a partial file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CallaVex;
using Xunit;

namespace Launcher.Tests
{
    public class UpdateFlowTests
    {
        [Fact]
        public void StartCheckEndsReadyOnAPublishedClient()
        {
            string client = TestSite.NewClient();
            using (LauncherForm form = TestSite.NewForm(client))
            {
                // On an unchanged published client the check ends with all files verified and the
                // progress bar full.
                form.CheckForUpdates();
                Assert.Equal("Arquivos verificados. Pronto para jogar.", form.statusLabel.Text);
                Assert.Equal(100, form.progressBar.Value);
            }
            // After the check the Portuguese pack is installed and passes verification in the
            // client folder.
            Assert.True(LanguagePacks.VerifyInstalled(client, "pt"));
        }

        [Fact]
        public void AlteredManifestIsRefusedAndRetried()
        {
            string client = TestSite.NewClient();
            string manifest = File.ReadAllText(Path.Combine(TestSite.Site, "manifest.json"));
            using (LauncherForm form = TestSite.NewForm(client))
            {
                using (TestSite.Serve("manifest.json", Encoding.UTF8.GetBytes(manifest.Replace("\"Version\":\"0.0.69\"", "\"Version\":\"0.0.70\""))))
                    form.CheckForUpdates();
                // Changing the version breaks the manifest signature, and the form schedules a
                // retry in 30 seconds.
                Assert.Equal("Falha ao verificar a atualização: Manifesto de atualização sem assinatura válida. Nova tentativa em 30 segundos.", form.statusLabel.Text);
                // Only the first "Size": is changed, so a value like 123 becomes 1123, and the
                // launcher reports the manifest as incomplete.
                using (TestSite.Serve("manifest.json", Encoding.UTF8.GetBytes(new Regex("\"Size\":").Replace(manifest, "\"Size\":1", 1))))
                    form.CheckForUpdates();
                Assert.Equal("Falha ao verificar a atualização: Manifesto de atualização incompleto. Nova tentativa em 30 segundos.", form.statusLabel.Text);
                using (TestSite.Serve("manifest.json", new byte[0]))
                    form.CheckForUpdates();
                Assert.Contains("Manifesto de atualização vazio ou inválido.", form.statusLabel.Text);
            }
        }

        [Fact]
        public void ModifiedPakIsRestoredThroughTheUpdateRunner()
        {
            string client = TestSite.NewClient();
            string pak = Path.Combine(client, "Data", "world1.pak");
            byte[] original = File.ReadAllBytes(pak);
            // Upper-casing the text changes the pak's content so that VerifyClient finds it
            // modified.
            File.WriteAllText(pak, File.ReadAllText(pak).ToUpperInvariant());
            string[] arguments;
            using (LauncherForm form = TestSite.NewForm(client))
            {
                UpdateManifest manifest = form.FetchUpdateManifest();
                Assert.Equal(ClientRepairAction.Incremental, form.VerifyClient(manifest));
                arguments = form.PrepareUpdate(manifest);
                Assert.Equal("Atualização validada. Aplicando...", form.statusLabel.Text);
            }
            Assert.Equal("--apply-update", arguments[0]);
            // Position four of the argument list holds the program the runner starts once it is
            // done.
            arguments[4] = TestSite.RestartScript(client);
            // A "sleep 2" process takes the launcher's place; its id in position three makes the
            // runner wait until it ends, which is checked right after.
            using (Process launcher = Process.Start("sleep", "2"))
            {
                arguments[3] = launcher.Id.ToString();
                // The runner is taken from the folder of the downloaded package, as the launcher
                // runs it.
                TestSite.RunRunner(Path.Combine(Path.GetDirectoryName(arguments[1]), "jalvalor-update-runner.exe"), arguments);
                Assert.True(launcher.HasExited);
            }

            // The pak is back to its original bytes, the package was deleted, and the restart
            // script ran with no arguments.
            Assert.Equal(original, File.ReadAllBytes(pak));
            Assert.False(File.Exists(arguments[1]));
            Assert.Equal("started", File.ReadAllText(Path.Combine(client, "restarted.txt")).Trim());
        }

        [Fact]
        public void MissingFilesAreRestoredThroughTheFullRepair()
        {
            string client = TestSite.NewClient();
            // Missing files, including the game executable, make VerifyClient choose a full repair
            // instead of an incremental one.
            File.Delete(Path.Combine(client, "Data", "world1.pak"));
            File.Delete(Path.Combine(client, "jalvalor.exe"));
            string[] arguments;
            using (LauncherForm form = TestSite.NewForm(client))
            {
                Assert.Equal(ClientRepairAction.FullRepair, form.VerifyClient(form.FetchUpdateManifest()));
                arguments = form.PrepareFullRepair(true);
                Assert.Equal("Reparo completo validado. Aplicando...", form.statusLabel.Text);
            }
            Assert.Equal("--apply-client-repair", arguments[0]);
            // Here position three gets int.MaxValue instead of a live process id.
            arguments[3] = int.MaxValue.ToString();
            arguments[4] = TestSite.RestartScript(client);
            TestSite.RunRunner(Path.Combine(Path.GetDirectoryName(arguments[1]), "jalvalor-update-runner.exe"), arguments);

            Assert.True(File.Exists(Path.Combine(client, "Data", "world1.pak")));
            Assert.True(ClientSecurityPreflight.Verify(client));
            Assert.Equal("started", File.ReadAllText(Path.Combine(client, "restarted.txt")).Trim());
        }

        [Fact]
        public void PackageAlteredOnTheHostIsRefusedBeforeAnySession()
        {
            string client = TestSite.NewClient();
            string pak = Path.Combine(client, "Data", "world2.pak");
            File.WriteAllText(pak, File.ReadAllText(pak).ToUpperInvariant());
            // The cached package is deleted so that the launcher has to download the changed file
            // served below.
            string cached = Path.Combine(TestSite.Updates, "update-0.0.69.zip");
            if (File.Exists(cached))
                File.Delete(cached);
            byte[] package = File.ReadAllBytes(Path.Combine(TestSite.Site, "updates", "update-0.0.69.zip"));
            package[package.Length - 1] ^= 1;
            string sessions = Path.Combine(TestSite.Updates, "sessions");
            // The session folders are counted first, so the test can show a refused package starts
            // no session.
            int sessionCount = Directory.Exists(sessions) ? Directory.GetDirectories(sessions).Length : 0;
            using (LauncherForm form = TestSite.NewForm(client))
            using (TestSite.Serve("updates/update-0.0.69.zip", package))
            {
                UpdateManifest manifest = form.FetchUpdateManifest();
                Assert.Equal(ClientRepairAction.Incremental, form.VerifyClient(manifest));
                // PrepareUpdate must throw the integrity message and not return an argument list.
                Exception refused = Assert.ThrowsAny<Exception>(() => form.PrepareUpdate(manifest));
                Assert.Equal("A atualização baixada falhou na verificação de integridade.", refused.Message);
            }
            // The bad download is not kept in the cache after it is refused.
            Assert.False(File.Exists(cached));
            Assert.Equal(sessionCount, Directory.Exists(sessions) ? Directory.GetDirectories(sessions).Length : 0);
        }

        [Fact]
        public void DownloadResumesFromItsPartialFile()
        {
            byte[] package = File.ReadAllBytes(Path.Combine(TestSite.Site, "full", "client.zip"));
            string target = Path.Combine(TestSite.NewFolder(), "client.zip");
            // The first 1000 bytes are written as a .part file, so the fetch should ask only for
            // the rest.
            File.WriteAllBytes(target + ".part", package.Take(1000).ToArray());
            long reported = 0;

            // Fetch takes the expected total length, the allowed host, a byte limit and a callback
            // that receives the number of bytes done.
            ReliableDownload.Fetch(new Uri("https://downloads.example/full/client.zip"), target, package.Length,
                FullClientSecurity.DownloadHost, FullClientSecurity.MaxPackageBytes, done => reported = done);

            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.Equal(package.Length, reported);
            Assert.False(File.Exists(target + ".part"));
            // The host's access log must show a 206 partial response for the remaining bytes; a
            // 5000-byte package would log "206 4000".
            Assert.Contains("\"GET /full/client.zip HTTP/1.1\" 206 " + (package.Length - 1000),
                File.ReadAllText(Path.Combine(TestSite.Root, "..", "host", "access.log")));
        }
    }
}
