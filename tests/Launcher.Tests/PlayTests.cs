/*
 * Tests for starting the game client and for the stored per-window settings. Settings are saved by
 * ProfileStore into a shared profile file under the roaming application data folder, so one test's
 * saves are visible to the next. Play is refused until CheckForUpdates has run, and a successful
 * start writes the window's settings into the 32-bit current-user registry view. The other tests
 * cover the settings dialog, the file-integrity preflight and how the profile file treats odd text
 * and bad numbers.
 */
using System;
using System.Diagnostics;
using System.IO;
using CallaVex;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// Both the store and these tests use this path, so tests can edit the stored text by hand.
        /// </summary>
        private static readonly string ProfileFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALVALOR", "launcher-profiles.ini");

        [Fact]
        public void PlayStartsTheClientWithEachWindowsSettingsUpToThree()
        {
            ProfileStore store = new ProfileStore();
            // Slot numbers start at 1, and only Login is changed from the defaults.
            Profile first = Profile.Default(1);
            first.Login = "alpha";
            store.Save(first);
            string client = TestSite.NewClient();
            using (LauncherForm form = TestSite.NewForm(client))
            {
                // Before any update check the launcher refuses to start the client.
                form.Play();
                Assert.Equal("A verificação completa ainda não foi concluída.", form.statusLabel.Text);
                form.CheckForUpdates();
                try
                {
                    form.Play();
                    Assert.Equal("Cliente iniciado.", form.statusLabel.Text);
                    Assert.False(form.clients[0].HasExited);
                    // The client settings live in the 32-bit registry view, so the key is opened
                    // there and not in the native view.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                    using (RegistryKey key = root.OpenSubKey(LanguagePacks.RegistryPath))
                    {
                        Assert.Equal("alpha", key.GetValue("Login"));
                        // Both values are compared with int 1, so they must be stored as numbers
                        // and not as strings.
                        Assert.Equal(1, key.GetValue("Slot"));
                        Assert.Equal(1, key.GetValue("MusicOn"));
                    }
                    // With one client already running, two of these starts succeed and the third
                    // reaches the limit of three windows.
                    form.Play();
                    form.Play();
                    form.Play();
                    Assert.Equal("Limite de janelas atingido.", form.statusLabel.Text);
                }
                finally
                {
                    // Entries that are null are skipped, and every started client is killed even
                    // when an assertion above fails.
                    foreach (Process started in form.clients)
                        if (started != null)
                            started.Kill();
                }
            }
        }

        [Fact]
        public void SettingsDialogSavesEveryWindow()
        {
            using (SettingsForm dialog = new SettingsForm(new ProfileStore()))
            {
                // Page 0 is stored as slot 1 and page 1 as slot 2.
                dialog.pages[0].login.Text = "alpha";
                dialog.pages[0].windowed.Checked = true;
                // Resolution index 1 is stored as it is and maps to "1024x768" in
                // ClientResolutions.Items.
                dialog.pages[0].resolution.SelectedIndex = 1;
                dialog.pages[1].login.Text = "beta";
                dialog.pages[1].windowed.Checked = false;
                dialog.pages[1].musicOn.Checked = false;
                // SaveAll writes every page in one call, not just the page that is shown.
                dialog.SaveAll();
            }
            // A new store reads the saved file again, so these checks prove the values were
            // written to disk and not just held in memory.
            ProfileStore store = new ProfileStore();
            Assert.Equal("alpha", store.Load(1).Login);
            Assert.Equal("1024x768", ClientResolutions.Items[store.Load(1).ResolutionIndex]);
            // A checked windowed box is saved as ScreenMode 1 and an unchecked box as 0.
            Assert.Equal(1, store.Load(1).ScreenMode);
            Assert.Equal("beta", store.Load(2).Login);
            Assert.Equal(0, store.Load(2).ScreenMode);
            Assert.False(store.Load(2).MusicOn);
        }

        [Fact]
        public void PreflightRefusesLibrariesChangedPinnedFilesAndABrokenCatalog()
        {
            string client = TestSite.NewClient();
            Assert.True(ClientSecurityPreflight.Verify(client));

            // An empty dsound.dll is enough to fail, so the library's presence alone is refused.
            File.WriteAllText(Path.Combine(client, "dsound.dll"), "");
            Assert.False(ClientSecurityPreflight.Verify(client));
            File.Delete(Path.Combine(client, "dsound.dll"));

            string core = Path.Combine(client, "Data", "core.pak");
            byte[] original = File.ReadAllBytes(core);
            // A shorter file fails, and the same-length file with one flipped bit below fails too,
            // so the check covers content as well as size.
            File.WriteAllText(core, "short");
            Assert.False(ClientSecurityPreflight.Verify(client));
            byte[] changed = (byte[])original.Clone();
            changed[0] ^= 1;
            File.WriteAllBytes(core, changed);
            Assert.False(ClientSecurityPreflight.Verify(client));
            // The pinned file is put back first, so only the missing catalog causes the last
            // failure.
            File.WriteAllBytes(core, original);

            File.Delete(Path.Combine(client, "Data", "catalog.pak"));
            Assert.False(ClientSecurityPreflight.Verify(client));
        }

        [Fact]
        public void ProfileStoreKeepsOtherSlotsOddValuesAndFallsBackOnBadNumbers()
        {
            ProfileStore store = new ProfileStore();
            Profile first = Profile.Default(1);
            // Leading and trailing spaces, an equals sign and a newline must all come back
            // exactly, so the stored text is escaped.
            first.Login = " a=b\nc ";
            store.Save(first);
            Profile third = Profile.Default(3);
            third.SoundVolume = 3;
            // Saving slot 3 must leave the earlier slot 1 untouched.
            store.Save(third);
            Assert.Equal(" a=b\nc ", store.Load(1).Login);
            Assert.Equal(3, store.Load(3).SoundVolume);

            // A value that does not parse as a number loads as the slot's default and does not
            // throw.
            File.WriteAllText(ProfileFile, File.ReadAllText(ProfileFile).Replace("SoundVolume=3", "SoundVolume=x"));
            Assert.Equal(Profile.Default(3).SoundVolume, store.Load(3).SoundVolume);
        }

        [Fact]
        public void ResolutionIndexOfAnUnknownListOrOutOfRangeLoadsTheDefault()
        {
            ProfileStore store = new ProfileStore();
            // Slot 1 has no list version, so its index belongs to an unknown list; slot 2 names
            // version 2 but 99 is out of range, so both load the default.
            File.WriteAllText(ProfileFile, "[Janela1]\nResolutionIndex=3\n[Janela2]\nResolutionIndex=99\nResolutionListVersion=2\n");
            Assert.Equal(ClientResolutions.DefaultIndex, store.Load(1).ResolutionIndex);
            Assert.Equal(ClientResolutions.DefaultIndex, store.Load(2).ResolutionIndex);
        }
    }
}
