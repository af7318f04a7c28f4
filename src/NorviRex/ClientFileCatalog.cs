/*
 * Builds, signs, loads and verifies a tab-separated catalog that lists each client file's relative
 * path, size and lower-case SHA-256. Load reads the catalog either through PakCatalog or as legacy
 * UTF-8 text. Parse checks an RSA signature against a public key embedded as an assembly resource
 * before accepting the entries, then requires a set of core files. CreateSigned scans the game
 * folder through Collect and Exclude, signs the result with a private key that must match the
 * embedded public key, runs the signed text through Parse, and only then replaces the catalog via
 * a ".partial" temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace NorviRex
{
/// <summary>
/// One catalog line: a forward-slash relative path, a byte size and a lower-case hex SHA-256.
/// </summary>
sealed class ClientFileRecord { public string Path; public long Size; public string Sha256; }
sealed class ClientFileCatalog
{
    public const string RelativePath = "Data/catalog.pak";
    public const string LegacyRelativePath = "Data/Configs/System/client-files.manifest";
    public string Version;
    public readonly List<ClientFileRecord> Files = new List<ClientFileRecord>();
    public static string PublicKey()
    {
        // A missing resource throws rather than returning an empty key.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalvalorUpdatePublicKey"))
        {
            if (stream == null) throw new CryptographicException("Chave publica incorporada ausente.");
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
    public static string Hash(string path)
    {
        // BitConverter gives upper-case pairs joined by dashes. After stripping and lower-casing,
        // the result matches the catalog's "^[a-f0-9]{64}$" format.
        using (SHA256 sha = new SHA256Cng()) using (Stream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    public static bool SafePath(string path)
    {
        // Only forward slashes and a fixed set of characters are allowed, up to 220 characters.
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains("\\") || !Regex.IsMatch(path, @"^[A-Za-z0-9_! .()/\-]+$")) return false;
        // Segments ending in a dot or a space are refused. For example, "Data/a./b" fails.
        foreach (string part in path.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) return false;
        return true;
    }
    public static bool Exclude(string path)
    {
        // Language packs and the Common/Languages tree are left out of the catalog, so they are
        // neither hashed nor required.
        if (PlayerPakLayout.IsOptionalLanguagePath(path) ||
            path.Replace('\\', '/').StartsWith("Common/Languages/", StringComparison.OrdinalIgnoreCase))
            return true;
        string lower = path.Replace('\\','/').ToLowerInvariant();
        // Collect passes directories with a trailing "/", so prefixes such as "update/" also skip
        // the whole directory. The catalog files themselves are excluded so they never list their
        // own hash.
        return lower==RelativePath.ToLowerInvariant() || lower==LegacyRelativePath.ToLowerInvariant() || lower.StartsWith("common/user/") || lower.StartsWith(".jalvalor-") || lower.StartsWith("update/") || lower.StartsWith("screenshots/") || lower.StartsWith("devassets/") || lower.StartsWith("common/logs/") || lower.StartsWith("documentos/") || lower=="packetlist.txt" || lower=="wsctlc.log" || lower.EndsWith(".log") || lower.EndsWith(".tmp") || lower.EndsWith(".partial");
    }
    public static ClientFileCatalog Load(string root)
    {
        string binary = Path.Combine(root, RelativePath);
        // The binary catalog takes precedence. If neither file exists, reading the legacy path
        // throws.
        return Parse(File.Exists(binary) ? PakCatalog.Read(binary) : File.ReadAllText(Path.Combine(root, LegacyRelativePath), Encoding.UTF8));
    }
    public static ClientFileCatalog Parse(string text)
    {
        // Carriage returns are refused, so the signed bytes cannot change with line-ending
        // conversion.
        if (text.Length > 8 * 1024 * 1024 || text.Contains("\r")) throw new InvalidDataException("Catalogo de arquivos invalido.");
        int separator = text.LastIndexOf("SIGNATURE\t", StringComparison.Ordinal);
        // The marker must start a line after at least one byte of content. LastIndexOf uses the
        // final marker if the text contains more than one.
        if (separator <= 0 || text[separator - 1] != '\n') throw new CryptographicException("Assinatura do catalogo ausente.");
        string unsigned = text.Substring(0, separator);
        // 10 is the length of "SIGNATURE\t". Trim drops the trailing newline before Base64
        // decoding.
        byte[] signature = Convert.FromBase64String(text.Substring(separator + 10).Trim());
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // The key is loaded only for this check and is not saved in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PublicKey());
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(unsigned), CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Assinatura do catalogo de arquivos invalida.");
        }
        string[] lines = unsigned.Split('\n');
        int count;
        // Layout: "JALVALOR-FILES", format "1", an x.y.z version without leading zeros, the entry
        // count, then one line per entry. The signed text ends with '\n', so Split yields a
        // trailing empty element. Count 2 thus gives 7 elements, hence count + 5.
        if (lines.Length < 6 || lines[0] != "JALVALOR-FILES" || lines[1] != "1" || !Regex.IsMatch(lines[2], @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$") || !int.TryParse(lines[3], out count) || count < 1 || count > 25000 || lines.Length != count + 5) throw new InvalidDataException("Estrutura do catalogo de arquivos invalida.");
        ClientFileCatalog catalog = new ClientFileCatalog { Version = lines[2] };
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < count; i++)
        {
            string[] parts = lines[i + 4].Split('\t'); long size;
            // NumberStyles.None accepts digits only, so signs and spaces fail. The hash must
            // already be lower case. The catalog may not list its own path, and paths repeated in
            // any case are rejected.
            if (parts.Length != 3 || !SafePath(parts[0]) || !seen.Add(parts[0]) || parts[0].Equals(RelativePath, StringComparison.OrdinalIgnoreCase) || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 0 || !Regex.IsMatch(parts[2], "^[a-f0-9]{64}$")) throw new InvalidDataException("Entrada invalida no catalogo.");
            catalog.Files.Add(new ClientFileRecord { Path = parts[0], Size = size, Sha256 = parts[2] });
        }
        // If data/core.pak is listed, the pak layout's file list is required; otherwise the legacy
        // executable and data set is. The set of paths ignores case, so "Data/core.pak" also
        // selects the pak layout.
        string[] required = seen.Contains("data/core.pak")
            ? PlayerPakLayout.Required
            : new string[] { "launcher.exe", "jalvalor.exe", "ogg.dll", "vorbisfile.dll", "wzAudio.dll", "Data/Enc1.dat", "Data/Dec2.dat" };
        foreach (string item in required) if (!seen.Contains(item)) throw new InvalidDataException("Catalogo incompleto: " + item);
        return catalog;
    }
    public static void CreateSigned(string root, string version, string privateKeyPath) { CreateSigned(root, version, privateKeyPath, false); }
    public static void CreateSigned(string root, string version, string privateKeyPath, bool overlay)
    {
        if (!Regex.IsMatch(version ?? "", @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")) throw new InvalidDataException("Versao invalida.");
        // The root keeps a single trailing separator, so the relative paths in Collect begin right
        // after root.Length.
        root = Path.GetFullPath(root).TrimEnd('\\','/') + Path.DirectorySeparatorChar;
        // The private key must not live inside the scanned folder, otherwise it could be hashed
        // into the catalog.
        if (Path.GetFullPath(privateKeyPath).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("A chave privada deve ficar fora do jogo.");
        Dictionary<string, ClientFileRecord> entries = new Dictionary<string, ClientFileRecord>(StringComparer.OrdinalIgnoreCase);
        // Overlay mode keeps the existing catalog's entries. Files found on disk then overwrite
        // matching paths, and absent files remain listed.
        if (overlay) foreach (ClientFileRecord inherited in ClientFileCatalog.Load(root).Files) entries.Add(inherited.Path, inherited);
        List<string> paths = new List<string>(); Collect(root, root, paths);
        foreach (string path in paths) {
            string local=Path.Combine(root,path); entries[path]=new ClientFileRecord{Path=path,Size=new FileInfo(local).Length,Sha256=Hash(local)}; }
        // Paths are written in case-insensitive order, matching the case-insensitive dictionary
        // keys.
        List<string> ordered = new List<string>(entries.Keys); ordered.Sort(StringComparer.OrdinalIgnoreCase);
        if (ordered.Count == 0 || ordered.Count > 25000) throw new InvalidDataException("Quantidade de arquivos invalida.");
        StringBuilder builder = new StringBuilder("JALVALOR-FILES\n1\n"+version+"\n"+ordered.Count.ToString(CultureInfo.InvariantCulture)+"\n");
        foreach (string path in ordered) { ClientFileRecord file=entries[path]; builder.Append(file.Path).Append('\t').Append(file.Size.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(file.Sha256).Append('\n'); }
        string unsigned = builder.ToString(); string signed;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(privateKeyPath));
            // Only the public half is compared, which rejects a key pair other than the embedded
            // one before anything is signed.
            if (rsa.ToXmlString(false).Trim() != PublicKey().Trim()) throw new CryptographicException("Chave privada diferente da chave oficial.");
            signed = unsigned + "SIGNATURE\t" + Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(unsigned), CryptoConfig.MapNameToOID("SHA256"))) + "\n";
        }
        // The signed text is parsed back before writing, so a signature, structure or
        // required-file error throws and leaves the existing catalog untouched.
        Parse(signed);
        // The format follows the same data/core.pak test that Parse uses to choose the required
        // list.
        bool binaryCatalog = entries.ContainsKey("data/core.pak");
        string output = Path.Combine(root, binaryCatalog ? RelativePath : LegacyRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        // Writing to ".partial" first, a suffix that Exclude skips, means an interrupted run never
        // leaves a half-written catalog under the real name.
        string tmp = output + ".partial"; if (binaryCatalog) PakCatalog.Write(tmp, signed); else File.WriteAllText(tmp, signed, new UTF8Encoding(false));
        // Replace swaps in the new file when a catalog exists; otherwise the temporary file is
        // simply renamed.
        if (File.Exists(output)) File.Replace(tmp,output,null); else File.Move(tmp,output);
    }
    static void Collect(string root, string directory, List<string> paths)
    {
        // A junction at any scanned directory stops the scan instead of descending through it.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Juncao na pasta do jogo.");
        foreach (string dir in Directory.GetDirectories(directory)) if (!Exclude(dir.Substring(root.Length).Replace('\\','/') + "/")) Collect(root,dir,paths);
        // Each file kept must pass SafePath and must not be a reparse point. An .xml file
        // containing the element names of an RSA private key in XML form aborts the run.
        foreach (string file in Directory.GetFiles(directory)) { string relative=file.Substring(root.Length).Replace('\\','/'); if (!Exclude(relative)) { if (!SafePath(relative) || (File.GetAttributes(file) & FileAttributes.ReparsePoint)!=0) throw new IOException("Caminho invalido: "+relative); if (relative.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(File.ReadAllText(file), "<(D|P|Q|DP|DQ|InverseQ)>")) throw new CryptographicException("Chave privada encontrada no jogo: "+relative); paths.Add(relative); } }
    }
}
static class PlayerPakLayout
{
    /// <summary>
    /// These packs may be present or absent, and Exclude keeps them out of the catalog.
    /// </summary>
    public static readonly string[] OptionalLanguagePaks = new[] { "Data/language-pt.pak","Data/language-en.pak","Data/language-es.pak" };
    /// <summary>
    /// Backslashes are converted and the comparison ignores case, so "Data\LANGUAGE-EN.PAK"
    /// matches.
    /// </summary>
    public static bool IsOptionalLanguagePath(string path) { string n=(path ?? "").Replace('\\','/'); foreach(string item in OptionalLanguagePaks) if(string.Equals(n,item,StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// These names are lower case and are matched against Parse's case-insensitive set, so on-disk
    /// capitalization does not matter.
    /// </summary>
    public static readonly string[] Required = new[] {"launcher.exe","jalvalor.exe","data/core.pak","data/interface.pak","data/items.pak","data/monsters.pak","data/players.pak","data/npcs.pak","data/effects.pak","data/music.pak","data/sound.pak","data/world1.pak","data/world2.pak","data/world3.pak","data/world4.pak","data/world5.pak","data/world7.pak","data/world8.pak","data/world9.pak","data/world10.pak","data/world11.pak","data/world12.pak","data/world19.pak","data/world25.pak","data/world31.pak","data/world32.pak","data/world34.pak","data/world35.pak","data/world38.pak","data/world39.pak","data/world40.pak","data/world41.pak","data/world42.pak","data/world43.pak","data/world47.pak","data/world52.pak","data/world55.pak","data/world56.pak","data/world80.pak"};
}
}
