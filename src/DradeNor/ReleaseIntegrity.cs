/*
 * Holds release constants: the relative location of the update public key file, two version
 * strings, and a table of critical files, each given as a relative path, an exact byte size and a
 * hex SHA-256 digest.
 */
using System.Security.Cryptography;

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
            new CriticalFileSpec("jalvalor.exe", 10427392L, "19c482205a3bcb97417c3e6d88c35f17453299a3f4348c99873caa355b4757c7"),
            new CriticalFileSpec("Data/core.pak", 232774L, "49982e0c693a07f939b637b522093f9d2bfff88eae59fc5c9b76f5396aa60908")
        };
    }
}
