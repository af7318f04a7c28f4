// Stand-in for the publisher's release tooling, which can't be had here. It fills the folder that
// the stand-in host serves, through the launcher's own code for every format the launcher reads:
//   publisher <launcher.exe> <jalvalor.exe> <private key> <output folder> [version]
// writes <output>/client (a client folder with a signed Data/catalog.pak) and <output>/site
// (manifest.json, client-manifest.json, full/client.zip, updates/update-<version>.zip and the
// three language packs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using CallaVex;
using DradeNor;
using NorviRex;

internal static class Publisher
{
    private const string Site = "https://" + FullClientSecurity.DownloadHost + "/";

    private static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: publisher <launcher.exe> <jalvalor.exe> <private key> <output folder> [version]");
            return 2;
        }
        string version = args.Length > 4 ? args[4] : ReleaseIntegrity.LauncherVersion;
        string key = File.ReadAllText(args[2]);
        string output = Path.GetFullPath(args[3]);
        string client = Path.Combine(output, "client");
        string site = Path.Combine(output, "site");
        if (Directory.Exists(output))
            Directory.Delete(output, true);
        Directory.CreateDirectory(Path.Combine(client, "Data"));

        File.Copy(args[0], Path.Combine(client, "launcher.exe"));
        File.Copy(args[1], Path.Combine(client, "jalvalor.exe"));
        foreach (string required in PlayerPakLayout.Required)
            if (required.StartsWith("data/", StringComparison.Ordinal))
                File.WriteAllText(Path.Combine(client, "Data", Path.GetFileName(required)), "JALVALOR placeholder " + required + "\n");
        ClientFileCatalog.CreateSigned(client, version, Path.GetFullPath(args[2]));

        List<UpdateManifestFile> files = Describe(client, "");
        FullClientManifest full = new FullClientManifest();
        full.SchemaVersion = FullClientSecurity.SchemaVersion;
        full.Version = version;
        full.PackageFile = "client.zip";
        full.PackageUrl = Site + "full/client.zip";
        full.Files = files;
        foreach (UpdateManifestFile file in files)
            full.ExpandedSize += file.Size;
        full.FilesSha256 = FullClientSecurity.ComputeFilesSha256(files);
        string fullPackage = Path.Combine(site, "full", full.PackageFile);
        Zip(client, "", fullPackage);
        full.Sha256 = ClientFileCatalog.Hash(fullPackage);
        full.PackageSize = new FileInfo(fullPackage).Length;
        full.Signature = Sign(key, FullClientSecurity.BuildFullClientSignaturePayload(full));
        File.WriteAllText(Path.Combine(site, "client-manifest.json"), new JavaScriptSerializer().Serialize(full));

        UpdateManifest update = new UpdateManifest();
        update.SchemaVersion = UpdateApplier.UpdateSchemaVersion;
        update.Version = version;
        update.PackageFile = "update-" + version + ".zip";
        update.PackageUrl = Site + "updates/" + update.PackageFile;
        update.Files = Describe(client, "Data/");
        update.FilesSha256 = FullClientSecurity.ComputeFilesSha256(update.Files);
        string updatePackage = Path.Combine(site, "updates", update.PackageFile);
        Zip(client, "Data/", updatePackage);
        update.Sha256 = ClientFileCatalog.Hash(updatePackage);
        update.PackageSize = new FileInfo(updatePackage).Length;
        update.Signature = Sign(key, UpdateApplier.BuildUpdateSignaturePayload(update.SchemaVersion, update.Version, update.Sha256, update.PackageSize, update.FilesSha256));
        File.WriteAllText(Path.Combine(site, "manifest.json"), new JavaScriptSerializer().Serialize(update));

        foreach (string locale in new[] { "en", "es", "pt" })
        {
            byte[] pak = Encoding.UTF8.GetBytes("JALVALOR language " + locale + "\n");
            string sha256;
            using (SHA256 hasher = SHA256.Create())
                sha256 = BitConverter.ToString(hasher.ComputeHash(pak)).Replace("-", "").ToLowerInvariant();
            string pakFile = Path.Combine(site, "languages", locale, sha256, Path.GetFileName(LanguagePacks.PakPath(locale)));
            Directory.CreateDirectory(Path.GetDirectoryName(pakFile));
            File.WriteAllBytes(pakFile, pak);
            string signed = "JALVALOR-LANGUAGE\n2\n" + locale + "\n" + version + "\n1\n" +
                LanguagePacks.PakPath(locale) + "\t" + pak.Length.ToString(CultureInfo.InvariantCulture) + "\t" + sha256 + "\n";
            File.WriteAllText(Path.Combine(site, "languages", locale, "language.manifest"), signed + "SIGNATURE\t" + Sign(key, signed) + "\n");
        }
        Console.WriteLine("Published " + version + " to " + output);
        return 0;
    }

    /// <summary>
    /// Every file of the client folder whose path starts with prefix, with forward slashes.
    /// </summary>
    private static List<UpdateManifestFile> Describe(string client, string prefix)
    {
        List<UpdateManifestFile> files = new List<UpdateManifestFile>();
        foreach (string path in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
        {
            string relative = path.Substring(client.Length + 1).Replace('\\', '/');
            if (relative.StartsWith(prefix, StringComparison.Ordinal))
                files.Add(new UpdateManifestFile { Path = relative, Size = new FileInfo(path).Length, Sha256 = ClientFileCatalog.Hash(path) });
        }
        files.Sort(delegate(UpdateManifestFile left, UpdateManifestFile right) { return string.CompareOrdinal(left.Path, right.Path); });
        return files;
    }

    private static void Zip(string client, string prefix, string package)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(package));
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (UpdateManifestFile file in Describe(client, prefix))
                archive.CreateEntryFromFile(Path.Combine(client, file.Path), file.Path);
    }

    private static string Sign(string privateKey, string payload)
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(privateKey);
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
        }
    }
}
