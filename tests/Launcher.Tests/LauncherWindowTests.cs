/*
 * Tests for the launcher window's localized texts, its recovery-mode start and the cleanup of old
 * client files. The language tests change the process-wide display language through
 * LanguagePacks.SetDisplayLanguage and always set it back to "pt" in a finally block. Other tests,
 * such as the plain LauncherText lookup, expect Portuguese texts without choosing a language
 * first. Each test builds its form or files in its own new temporary folder from TestSite, so
 * tests never share a client folder.
 */
using System.IO;
using CallaVex;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherWindowTests
    {
        [Fact]
        public void MainWindowShowsItsTextsInTheSelectedLanguage()
        {
            string client = TestSite.NewFolder();
            try
            {
                LanguagePacks.SetDisplayLanguage("en");
                // The form reads the display language when it is built, so it is created only
                // after "en" is chosen.
                using (LauncherForm form = TestSite.NewForm(client))
                {
                    Assert.Equal("PLAY", form.playButton.Text);
                    Assert.Equal("REPAIR FILES", form.repairButton.Text);
                    Assert.Equal("Version 0.0.69", form.versionLabel.Text);
                    Assert.Equal("Checking for updates...", form.statusLabel.Text);
                    Assert.Equal("English", form.languageList.Text);
                }
            }
            finally
            {
                // The second form below is built outside the try block and checks the Portuguese
                // texts, so it relies on this reset having run.
                LanguagePacks.SetDisplayLanguage("pt");
            }
            using (LauncherForm form = TestSite.NewForm(client))
            {
                Assert.Equal("JALVALOR", form.Text);
                Assert.Equal("ATUALIZAÇÃO", form.headerLabel.Text);
                Assert.Equal("Estado da atualização", form.statusCaption.Text);
                Assert.Equal("Configurações", form.settingsButton.Text);
                Assert.Equal("Versão 0.0.69", form.versionLabel.Text);
                Assert.Equal("Português", form.languageList.Text);
            }
        }

        [Fact]
        public void RecoveryStartShowsThatTheUpdateWasNotApplied()
        {
            string client = TestSite.NewFolder();
            // Passing true as the first argument starts the form in recovery mode, which
            // TestSite.NewForm never does.
            using (LauncherForm form = new LauncherForm(true, client, Path.Combine(client, "launcher.exe")))
            {
                Assert.StartsWith("A atualização não foi aplicada", form.statusLabel.Text);
                // No update check has run on this form, so Play is still refused with the "check
                // not finished" text.
                form.Play();
                Assert.Equal("A verificação completa ainda não foi concluída.", form.statusLabel.Text);
            }
        }

        [Fact]
        public void LauncherTextPicksTheSelectedLanguage()
        {
            // Portuguese keys map to themselves, and a key with no translation comes back
            // unchanged under every language.
            Assert.Equal("Jogo", LauncherText.Get("Jogo"));
            Assert.Equal("Texto sem tradução", LauncherText.Get("Texto sem tradução"));
            try
            {
                LanguagePacks.SetDisplayLanguage("en");
                Assert.Equal("Game", LauncherText.Get("Jogo"));
                Assert.Equal("Texto sem tradução", LauncherText.Get("Texto sem tradução"));
                LanguagePacks.SetDisplayLanguage("es");
                Assert.Equal("Juego", LauncherText.Get("Jogo"));
            }
            finally
            {
                LanguagePacks.SetDisplayLanguage("pt");
            }
        }

        [Fact]
        public void LegacyCleanupRemovesListedFilesAndEmptiedFoldersOnly()
        {
            string root = TestSite.NewFolder();
            string client = Path.Combine(root, "client");
            Directory.CreateDirectory(Path.Combine(client, "DevAssets", "GoldPets"));
            Directory.CreateDirectory(Path.Combine(client, "Common", "Logs"));
            Directory.CreateDirectory(Path.Combine(client, "Data", "Configs", "System"));
            File.WriteAllText(Path.Combine(client, "PacketList.txt"), "x");
            File.WriteAllText(Path.Combine(client, "DevAssets", "GoldPets", "dksaddle.jpg"), "x");
            File.WriteAllText(Path.Combine(client, "Common", "Logs", "MuError.log"), "x");
            File.WriteAllText(Path.Combine(client, "Common", "Logs", "other.log"), "x");
            File.WriteAllText(Path.Combine(root, "PacketList.txt"), "outside");
            File.WriteAllText(Path.Combine(client, "update-public-key.xml"), "old key");
            File.WriteAllText(Path.Combine(client, "Data", "Configs", "System", "update-public-key.xml"), "new key");

            // The client path is given in a "..\client" form, and the PacketList.txt in the parent
            // folder must survive, so the cleanup may act only inside the resolved client folder.
            LegacyClientCleanup.Run(Path.Combine(client, "..", "client"));

            Assert.False(File.Exists(Path.Combine(client, "PacketList.txt")));
            // DevAssets held only a listed file, so emptying it removes GoldPets and then
            // DevAssets itself.
            Assert.False(Directory.Exists(Path.Combine(client, "DevAssets")));
            Assert.False(File.Exists(Path.Combine(client, "Common", "Logs", "MuError.log")));
            // Common\Logs still holds a file that is not listed, so it and its parents stay.
            Assert.True(File.Exists(Path.Combine(client, "Common", "Logs", "other.log")));
            Assert.True(File.Exists(Path.Combine(root, "PacketList.txt")));
            // The root key file differs from the copy under Data\Configs\System, so it is kept.
            Assert.True(File.Exists(Path.Combine(client, "update-public-key.xml")));

            // Once the root copy matches the newer copy apart from a trailing newline, the test
            // expects the cleanup to delete it.
            File.WriteAllText(Path.Combine(client, "update-public-key.xml"), "new key\n");
            LegacyClientCleanup.Run(client);
            Assert.False(File.Exists(Path.Combine(client, "update-public-key.xml")));
        }
    }
}
