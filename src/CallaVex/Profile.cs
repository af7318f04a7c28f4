namespace CallaVex
{
    /// <summary>
    /// Settings of one game window (slot 1 to 3), as ProfileStore keeps them and the game reads them.
    /// </summary>
    internal sealed class Profile
    {
        public int Slot;
        public string Login;
        public int ResolutionIndex;
        /// <summary>
        /// 1 is a window, 0 is full screen.
        /// </summary>
        public int ScreenMode;
        /// <summary>
        /// Bits per pixel: 32 or 16.
        /// </summary>
        public int ColorDepth;
        public bool SoundOn;
        public bool MusicOn;
        /// <summary>
        /// Volumes run from 0 to 10.
        /// </summary>
        public int SoundVolume;
        public int MusicVolume;
        /// <summary>
        /// 0 mutes all audio, 1 mutes only the music, 2 keeps audio on.
        /// </summary>
        public int BackgroundAudio;
        /// <summary>
        /// 0 high performance, 1 balanced, 2 power saving.
        /// </summary>
        public int PerformanceProfile;

        public static Profile Default(int slot)
        {
            Profile profile = new Profile();
            profile.Slot = slot;
            profile.Login = "";
            profile.ResolutionIndex = ClientResolutions.DefaultIndex;
            profile.ScreenMode = 1;
            profile.ColorDepth = 32;
            profile.SoundOn = true;
            profile.MusicOn = true;
            profile.SoundVolume = 10;
            profile.MusicVolume = 10;
            profile.BackgroundAudio = 1;
            profile.PerformanceProfile = 1;
            return profile;
        }
    }

    /// <summary>
    /// The resolutions the settings window offers. A stored index belongs to the list version saved
    /// beside it; ProfileStore writes Version with every index.
    /// </summary>
    internal static class ClientResolutions
    {
        public const int Version = 2;
        public static readonly string[] Items = { "800x600", "1024x768", "1280x720", "1280x1024", "1366x768", "1600x900", "1920x1080" };
        public const int DefaultIndex = 1;

        public static int NormalizeIndex(int index)
        {
            return index >= 0 && index < Items.Length ? index : DefaultIndex;
        }

        /// <summary>
        /// Keeps an index stored with the current list version; an index of any other version names
        /// an entry of a list this launcher does not know, so it gives the default entry.
        /// </summary>
        public static int MigrateIndex(int index, int listVersion)
        {
            return listVersion == Version ? NormalizeIndex(index) : DefaultIndex;
        }
    }
}
