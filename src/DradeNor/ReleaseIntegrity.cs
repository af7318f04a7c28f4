/*
 * Holds release constants: the relative location of the update public key file, two version
 * strings, and a table of critical files, each given as a relative path, an exact byte size and a
 * hex SHA-256 digest.
 */

namespace DradeNor
{
    internal sealed class CriticalFileSpec
    {
        public readonly string RelativePath;
        public readonly long Size;
        public readonly string Sha256;

        public CriticalFileSpec(string relativePath, long size, string sha256)
        {
            RelativePath = relativePath;
            Size = size;
            Sha256 = sha256;
        }
    }

    internal static class ReleaseIntegrity
    {
        public const string UpdatePublicKeyRelativePath = "Data/Configs/System/update-public-key.xml";
        public const string LauncherVersion = "0.0.69";
        public const string AssemblyVersion = "0.0.69.0";

        /// <summary>
        /// Paths use forward slashes, sizes are in bytes, and each digest is 64 lowercase hex
        /// characters.
        /// </summary>
        public static readonly CriticalFileSpec[] CriticalFiles = new CriticalFileSpec[]
        {
            new CriticalFileSpec("jalvalor.exe", 5120L, "a3bb6f9369ead3b8745f97a2c88d79b0f54b165e976822b8a593aec9d313bd6e"),
            new CriticalFileSpec("Data/core.pak", 35L, "76874dc83f1c40a0682dff1e9e1badde357be43f62b49b715dbb8e2cb8e914e8")
        };
    }
}
