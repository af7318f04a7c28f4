/*
 * Tests for language packs. The tests drive LauncherForm.ChangeLanguage against the test site,
 * including a served pak altered by one bit. They also call LanguagePacks.Parse and
 * InstallManifest directly on manifests built here. The chosen language lives in the registry and
 * is shared between tests, so a test that changes it sets it back to "pt" afterwards. The pt
 * expectations in the failure test rely on that.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CallaVex;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests
{
    public class LanguageTests
    {
        private static readonly byte[] Pak = Encoding.UTF8.GetBytes("pack\n");

        /// <summary>
        /// Manifest text is a fixed header of magic, format 2, locale, version and a file count of
        /// 1, then the file lines. The signature covers everything before the "SIGNATURE\t" line.
        /// </summary>
        private static string Manifest(string locale, string version, string fileLines)
        {
            string signed = "JALVALOR-LANGUAGE\n2\n" + locale + "\n" + version + "\n1\n" + fileLines;
            return signed + "SIGNATURE\t" + TestSite.Sign(signed) + "\n";
        }

        private static string FileLine(string locale)
        {
            // One file line has the form path, tab, byte count, tab, SHA-256 of Pak. For Pak the
            // count is 5.
            return "Data/language-" + locale + ".pak\t" + Pak.Length + "\t" + TestSite.Sha256(Pak) + "\n";
        }

        [Fact]
        public void SwitchingLanguageInstallsThePackAndKeepsTheChoice()
        {
            string client = TestSite.NewClient();
            try
            {
                using (LauncherForm form = TestSite.NewForm(client))
                {
                    form.ChangeLanguage("en");
                    Assert.Equal("en", LanguagePacks.Selected);
                    Assert.Equal("PLAY", form.playButton.Text);
                    Assert.Equal("Language verified. Ready to play.", form.statusLabel.Text);
                }
                Assert.True(File.Exists(Path.Combine(client, "Data", "language-en.pak")));
                Assert.True(File.Exists(Path.Combine(client, "Common", "Languages", "en", "language.manifest")));
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                using (RegistryKey key = root.OpenSubKey(LanguagePacks.RegistryPath))
                    Assert.Equal("Eng", key.GetValue("LangSelection"));
            }
            finally
            {
                // Puts the shared registry selection back to "pt", so other tests start from
                // Portuguese.
                LanguagePacks.SaveSelection("pt");
            }
        }

        [Fact]
        public void FailedSwitchKeepsThePreviousLanguage()
        {
            string client = TestSite.NewClient();
            // Takes the first hash-named folder under languages/en. Within the using block, Serve
            // answers that pak URL with the altered bytes.
            string folder = Directory.GetDirectories(Path.Combine(TestSite.Site, "languages", "en"))[0];
            byte[] altered = File.ReadAllBytes(Path.Combine(folder, "language-en.pak"));
            altered[0] ^= 1;
            using (LauncherForm form = TestSite.NewForm(client))
            using (TestSite.Serve("languages/en/" + Path.GetFileName(folder) + "/language-en.pak", altered))
            {
                form.ChangeLanguage("en");
                // After the failed install the selection, the list text and the Portuguese status
                // all stay on the previous language. Neither the pak nor the en manifest folder is
                // left behind.
                Assert.Equal("pt", LanguagePacks.Selected);
                Assert.Equal("Português", form.languageList.Text);
                Assert.Equal("Não foi possível instalar o idioma. A seleção anterior foi mantida.", form.statusLabel.Text);
            }
            Assert.False(File.Exists(Path.Combine(client, "Data", "language-en.pak")));
            Assert.False(Directory.Exists(Path.Combine(client, "Common", "Languages", "en")));
        }

        [Fact]
        public void ParseRefusesAnyManifestThatIsNotExactlySigned()
        {
            Assert.Equal("0.0.69", LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en")), "en").Version);
            // A manifest signed for "en" is refused when parsed as "es".
            Assert.Throws<InvalidDataException>(() => LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en")), "es"));
            // Two file lines under a declared count of 1 are refused.
            Assert.Throws<InvalidDataException>(() => LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en") + FileLine("es")), "en"));
            // Editing the version after signing breaks the signature.
            Assert.Throws<CryptographicException>(() => LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en")).Replace("0.0.69", "0.0.70"), "en"));
            // CRLF line endings are refused as malformed, even though the content is otherwise the
            // same.
            Assert.Throws<InvalidDataException>(() => LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en")).Replace("\n", "\r\n"), "en"));
        }

        [Fact]
        public void InstallRefusesAnOlderVersionAndRollsBackABadDownload()
        {
            string client = TestSite.NewFolder();
            string installed = Path.Combine(client, "Common", "Languages", "en", "language.manifest");
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(installed, Manifest("en", "0.0.70", FileLine("en")));
            LanguageManifest older = LanguagePacks.Parse(Manifest("en", "0.0.69", FileLine("en")), "en");
            // The installed 0.0.70 manifest is newer than the 0.0.69 one, so the install is
            // refused before any download.
            Assert.Throws<InvalidOperationException>(() => LanguagePacks.InstallManifest(client, older, null, (uri, limit, exact) => Pak));

            File.Delete(installed);
            string pak = Path.Combine(client, "Data", "language-en.pak");
            Directory.CreateDirectory(Path.GetDirectoryName(pak));
            File.WriteAllText(pak, "old");
            // The downloader returns "PACK\n", whose hash differs from the manifest's hash of
            // "pack\n", so the install throws. The old pak is left unchanged, no manifest is
            // written, and no language-stage-* folder remains.
            Assert.Throws<CryptographicException>(() => LanguagePacks.InstallManifest(client, older, null, (uri, limit, exact) => Encoding.UTF8.GetBytes("PACK\n")));
            Assert.Equal("old", File.ReadAllText(pak));
            Assert.False(File.Exists(installed));
            Assert.Empty(Directory.GetDirectories(Path.Combine(client, "Common", "Languages"), "language-stage-*"));
        }
    }
}
