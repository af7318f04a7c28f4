/*
 * Keeps per-slot launcher settings in an INI-style UTF-8 file under the user's application data
 * folder. Load reads the whole file, takes one slot's section and lays its parsed values over that
 * slot's defaults. Any key that is missing or cannot be parsed keeps its default. Save rereads the
 * file, replaces one slot's section and rewrites only sections for slots 1 to 3. Values are
 * percent-escaped on write and unescaped on read, so a login containing '=' or a line break
 * survives the round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CallaVex
{
    internal sealed class ProfileStore
    {
        private readonly string filePath;

        /// <summary>
        /// Creates the folder here so that WriteAll never fails because the directory is missing.
        /// </summary>
        public ProfileStore()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, "JALVALOR");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            filePath = Path.Combine(folder, "launcher-profiles.ini");
        }

        /// <summary>
        /// A missing file or missing section returns Profile.Default(slot) unchanged.
        /// </summary>
        public Profile Load(int slot)
        {
            Profile result = Profile.Default(slot);
            Dictionary<string, string> values = ReadSection("Janela" + slot);

            result.Login = Get(values, "Login", result.Login);
            // The index is migrated only when it was stored. An unparsable index reaches
            // MigrateIndex as -1, and a missing list version reaches it as 0.
            if (values.ContainsKey("ResolutionIndex"))
            {
                result.ResolutionIndex = ClientResolutions.MigrateIndex(
                    GetInt(values, "ResolutionIndex", -1),
                    GetInt(values, "ResolutionListVersion", 0));
            }
            result.ScreenMode = GetInt(values, "ScreenMode", result.ScreenMode);
            result.ColorDepth = GetInt(values, "ColorDepth", result.ColorDepth);
            result.SoundOn = GetBool(values, "SoundOn", result.SoundOn);
            result.MusicOn = GetBool(values, "MusicOn", result.MusicOn);
            result.SoundVolume = GetInt(values, "SoundVolume", result.SoundVolume);
            result.MusicVolume = GetInt(values, "MusicVolume", result.MusicVolume);
            result.BackgroundAudio = GetInt(values, "BackgroundAudio", result.BackgroundAudio);
            result.PerformanceProfile = GetInt(values, "PerformanceProfile", result.PerformanceProfile);

            return result;
        }

        /// <summary>
        /// Read-modify-write: other sections are kept as read, while this slot's section is
        /// replaced whole, so any key not written below is dropped.
        /// </summary>
        public void Save(Profile profile)
        {
            Dictionary<string, Dictionary<string, string>> all = ReadAll();
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["Login"] = profile.Login ?? "";
            // Stored after NormalizeIndex, so the file holds the normalized value rather than the
            // raw one.
            values["ResolutionIndex"] = ClientResolutions.NormalizeIndex(profile.ResolutionIndex).ToString();
            // Written on every save so that a later Load passes the current list version to
            // MigrateIndex along with this index.
            values["ResolutionListVersion"] = ClientResolutions.Version.ToString();
            values["ScreenMode"] = profile.ScreenMode.ToString();
            values["ColorDepth"] = profile.ColorDepth.ToString();
            // Booleans are stored as "1"/"0"; GetBool also accepts "true" in any case.
            values["SoundOn"] = profile.SoundOn ? "1" : "0";
            values["MusicOn"] = profile.MusicOn ? "1" : "0";
            values["SoundVolume"] = profile.SoundVolume.ToString();
            values["MusicVolume"] = profile.MusicVolume.ToString();
            values["BackgroundAudio"] = profile.BackgroundAudio.ToString();
            values["PerformanceProfile"] = profile.PerformanceProfile.ToString();

            // Only slots 1 to 3 reach the file, because WriteAll writes no other section.
            all["Janela" + profile.Slot] = values;
            WriteAll(all);
        }

        private Dictionary<string, string> ReadSection(string section)
        {
            Dictionary<string, Dictionary<string, string>> all = ReadAll();
            if (!all.ContainsKey(section))
            {
                return new Dictionary<string, string>();
            }
            return all[section];
        }

        /// <summary>
        /// Builds section name -&gt; (key -&gt; value) from the file; a missing file gives an empty
        /// map.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ReadAll()
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(filePath))
            {
                return result;
            }

            string current = "";
            string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // A repeated header merges into the existing section instead of resetting it.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2);
                    if (!result.ContainsKey(current))
                    {
                        result[current] = new Dictionary<string, string>();
                    }
                    continue;
                }

                // Splits at the first '=', so the value may contain '='. A line before any header,
                // or one starting with '=', is ignored. A later duplicate key overwrites the
                // earlier one. Example: "Login=a%3Db" gives key "Login" with value "a=b".
                int split = line.IndexOf('=');
                if (split > 0 && current.Length > 0)
                {
                    string key = line.Substring(0, split);
                    string value = Uri.UnescapeDataString(line.Substring(split + 1));
                    result[current][key] = value;
                }
            }

            return result;
        }

        private void WriteAll(Dictionary<string, Dictionary<string, string>> all)
        {
            StringBuilder builder = new StringBuilder();
            // Always writes three headers, even for empty sections, and ignores any other section
            // in the map.
            for (int slot = 1; slot <= 3; slot++)
            {
                string section = "Janela" + slot;
                builder.AppendLine("[" + section + "]");
                Dictionary<string, string> values = all.ContainsKey(section) ? all[section] : new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> item in values)
                {
                    // Keys are written raw; only values are escaped, and a null value becomes
                    // empty.
                    builder.AppendLine(item.Key + "=" + Uri.EscapeDataString(item.Value ?? ""));
                }
                builder.AppendLine();
            }

            File.WriteAllText(filePath, builder.ToString(), Encoding.UTF8);
        }

        private string Get(Dictionary<string, string> values, string key, string fallback)
        {
            return values.ContainsKey(key) ? values[key] : fallback;
        }

        private int GetInt(Dictionary<string, string> values, string key, int fallback)
        {
            int value;
            // A missing key or text that does not parse, such as "abc", returns the fallback.
            return values.ContainsKey(key) && int.TryParse(values[key], out value) ? value : fallback;
        }

        private bool GetBool(Dictionary<string, string> values, string key, bool fallback)
        {
            if (!values.ContainsKey(key))
            {
                return fallback;
            }
            // A present value other than "1" or "true", for example "0" or "yes", reads as false
            // rather than as the fallback.
            return values[key] == "1" || values[key].Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
