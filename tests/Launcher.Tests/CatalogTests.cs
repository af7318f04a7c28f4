/*
 * Tests for the signed client catalog. A catalog is written with CreateSigned and read back with
 * Load, and the tests check how Parse, PakCatalog.Read and CreateSigned react to altered text, a
 * corrupted pak, a misplaced key and a key that is not the pair. Several tests edit the catalog
 * text and then call Resign, so that only the structural checks, not the signature, can reject it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NorviRex;
using Xunit;

namespace Launcher.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Re-signs edited catalog text with the test key. Everything before the last "SIGNATURE\t"
        /// line is kept as the signed body, so Parse gets past the signature and must reject the
        /// edit on its own rules.
        /// </summary>
        private static string Resign(string text)
        {
            string unsigned = text.Substring(0, text.LastIndexOf("SIGNATURE\t", StringComparison.Ordinal));
            return unsigned + "SIGNATURE\t" + TestSite.Sign(unsigned) + "\n";
        }

        [Fact]
        public void SignedCatalogLoadsBack()
        {
            string client = TestSite.NewClient();
            File.WriteAllText(Path.Combine(client, "Data", "extra.pak"), "extra");

            ClientFileCatalog.CreateSigned(client, "0.0.70", TestSite.PrivateKey);

            ClientFileCatalog catalog = ClientFileCatalog.Load(client);
            Assert.Equal("0.0.70", catalog.Version);
            ClientFileRecord extra = catalog.Files.Find(file => file.Path == "Data/extra.pak");
            Assert.Equal(5, extra.Size);
            Assert.Equal(ClientFileCatalog.Hash(Path.Combine(client, "Data", "extra.pak")), extra.Sha256);
            // The catalog file itself is not one of the records it lists.
            Assert.DoesNotContain(catalog.Files, file => file.Path == ClientFileCatalog.RelativePath);
        }

        [Fact]
        public void ParseRefusesChangedWrongOrIncompleteCatalogs()
        {
            string text = PakCatalog.Read(Path.Combine(TestSite.Root, "client", ClientFileCatalog.RelativePath));
            Assert.Equal("0.0.69", ClientFileCatalog.Parse(text).Version);
            string[] lines = text.Split('\n');
            // The test treats the fourth line as the count of file lines. Wrapping it in newlines
            // makes the Replace calls below match only that whole line.
            string count = "\n" + lines[3] + "\n";

            // A tab-delimited 35 is changed to 36 without re-signing, so the signature check
            // throws.
            Assert.Throws<CryptographicException>(() => ClientFileCatalog.Parse(text.Replace("\t35\t", "\t36\t")));
            // The count is raised by one and re-signed, so the signature holds and Parse throws
            // InvalidDataException because the count no longer matches.
            Assert.Throws<InvalidDataException>(() => ClientFileCatalog.Parse(Resign(text.Replace(count, "\n" + (int.Parse(lines[3]) + 1) + "\n"))));
            // A path that climbs with ".." is refused even when correctly signed.
            Assert.Throws<InvalidDataException>(() => ClientFileCatalog.Parse(Resign(text.Replace("Data/world1.pak\t", "Data/../world1.pak\t"))));
            // Lowering the count by one and dropping the world1 line keeps the count consistent,
            // so the only failure left is the missing required file. The message names that file
            // as lowercase data/world1.pak.
            string withoutWorld1 = text.Replace(count, "\n" + (int.Parse(lines[3]) - 1) + "\n");
            foreach (string line in lines)
                if (line.StartsWith("Data/world1.pak\t", StringComparison.Ordinal))
                    withoutWorld1 = withoutWorld1.Replace(line + "\n", "");
            Assert.Equal("Catalogo incompleto: data/world1.pak",
                Assert.Throws<InvalidDataException>(() => ClientFileCatalog.Parse(Resign(withoutWorld1))).Message);
        }

        [Fact]
        public void PakCatalogRefusesAChangedHeaderOrBody()
        {
            string client = TestSite.NewClient();
            string pak = Path.Combine(client, ClientFileCatalog.RelativePath);
            byte[] original = File.ReadAllBytes(pak);

            byte[] header = (byte[])original.Clone();
            // A changed header byte is refused as malformed (InvalidDataException). A flipped bit
            // near the end of the body below passes the header checks and fails as a
            // CryptographicException.
            header[12] = 3;
            File.WriteAllBytes(pak, header);
            Assert.Throws<InvalidDataException>(() => PakCatalog.Read(pak));

            byte[] body = (byte[])original.Clone();
            body[body.Length - 2] ^= 1;
            File.WriteAllBytes(pak, body);
            Assert.Throws<CryptographicException>(() => PakCatalog.Read(pak));
        }

        [Fact]
        public void CreateSignedRefusesAKeyInsideTheFolderOrNotThePair()
        {
            string client = TestSite.NewClient();
            string inside = Path.Combine(client, "key.xml");
            File.Copy(TestSite.PrivateKey, inside);
            // A private key stored inside the client folder is refused.
            Assert.Throws<CryptographicException>(() => ClientFileCatalog.CreateSigned(client, "0.0.70", inside));
            File.Delete(inside);

            string other = Path.Combine(TestSite.NewFolder(), "other.xml");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                File.WriteAllText(other, rsa.ToXmlString(true));
            // A freshly generated key that is not the pair is refused. The following assert shows
            // the failed call leaves the existing 0.0.69 catalog in place.
            Assert.Throws<CryptographicException>(() => ClientFileCatalog.CreateSigned(client, "0.0.70", other));
            Assert.Equal("0.0.69", ClientFileCatalog.Load(client).Version);
        }
    }
}
