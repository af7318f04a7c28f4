/*
 * Downloads, verifies and installs signed language packs for the client, and stores the chosen
 * language in the current user's 32-bit registry view. Every locale string first passes through
 * Normalize, so the folder, prefix and pack path helpers all throw on unsupported languages. A
 * manifest is fetched, parsed and signature-checked, then InstallManifest stages each missing or
 * damaged file, swaps it in with backups, re-audits everything and only then writes the local
 * manifest. VerifyInstalled later reads that written manifest back to check the installed files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NorviRex;
namespace CallaVex {
 static class LanguagePacks {
  internal const string RegistryPath=@"Software\JALVALOR\Season2_5\Config";
  internal const string DownloadRoot="https://"+FullClientSecurity.DownloadHost+"/languages/";
  /// <summary>
  /// Per-file cap of 64 MiB and whole-pack cap of 256 MiB, both in bytes.
  /// </summary>
  const long MaxFileBytes=64L*1024*1024, MaxPackBytes=256L*1024*1024;
  /// <summary>
  /// Read once when the type initializes; SaveSelection and SetDisplayLanguage replace it
  /// afterwards.
  /// </summary>
  static string selected=ReadSelection();
  public static string Selected{get{return selected;}}
  public static string Normalize(string locale){
   // Maps accepted spellings to the codes "en", "es" or "pt", ignoring case and surrounding
   // spaces; null is treated as empty and, like any other unknown value, throws.
   switch((locale??"").Trim().ToLowerInvariant()) {
    case "en":case "eng":case "english":return "en";
    case "es":case "spn":case "spanish":return "es";
    case "pt":case "por":case "pt-br":case "brazilianportuguese":return "pt";
   }
   throw new ArgumentException("Unsupported language.");
  }
  /// <summary>
  /// Gives the value kept in the registry, so ReadSelection can map it back through Normalize.
  /// </summary>
  public static string Folder(string locale){locale=Normalize(locale);return locale=="en"?"Eng":(locale=="es"?"Spn":"Por");}
  public static string Prefix(string locale){return "Common/Languages/"+Normalize(locale)+"/";}
  public static string PakPath(string locale){return "Data/language-"+Normalize(locale)+".pak";}
  public static bool IsLanguageAssetPath(string path){return PlayerPakLayout.IsOptionalLanguagePath(path);}
  static string ReadSelection(){
   try{
    using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32))
    using(RegistryKey key=root.OpenSubKey(RegistryPath))return Normalize(key==null?"pt":Convert.ToString(key.GetValue("LangSelection","Por")));
   }catch{return "pt";}
  }
  public static void SaveSelection(string locale){
   locale=Normalize(locale);
   using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32))
   using(RegistryKey key=root.CreateSubKey(RegistryPath))key.SetValue("LangSelection",Folder(locale),RegistryValueKind.String);
   selected=locale;
  }
  /// <summary>
  /// Changes the language in memory only, without writing the registry.
  /// </summary>
  internal static void SetDisplayLanguage(string locale){selected=Normalize(locale);}
  public static LanguageManifest Parse(string text,string expectedLocale){
   expectedLocale=Normalize(expectedLocale);
   // Text containing a carriage return is rejected, so lines are split on '\n' alone and the
   // signed bytes match exactly.
   if(text==null||text.Length>1024*1024||text.IndexOf('\r')>=0)throw new InvalidDataException("Invalid language manifest.");
   int sigOffset=text.LastIndexOf("SIGNATURE\t",StringComparison.Ordinal);
   // The signature must be the last line, must start a line, and the text must end with a newline.
   if(sigOffset<=0||text[sigOffset-1]!='\n'||!text.EndsWith("\n",StringComparison.Ordinal))throw new CryptographicException("Missing language signature.");
   // Skips the 10-character "SIGNATURE\t" marker and drops the final newline: for
   // "A\nSIGNATURE\tXYZ\n", sigOffset is 2 and length 16, giving Substring(12, 3) = "XYZ".
   string signed=text.Substring(0,sigOffset),signature=text.Substring(sigOffset+10,text.Length-sigOffset-11);
   if(signature.IndexOf('\n')>=0||!TrustedUpdateKey.Verify(signed,signature))throw new CryptographicException("Invalid language signature.");
   string[] lines=signed.Split('\n');int count;Version version;
   // The signed part ends in '\n', so Split yields a trailing empty entry: five header lines,
   // count file lines and that empty entry make count+6, which is 7 for the single allowed file.
   if(lines.Length<7||lines[0]!="JALVALOR-LANGUAGE"||lines[1]!="2"||lines[2]!=expectedLocale||!Regex.IsMatch(lines[3],@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")||!Version.TryParse(lines[3],out version)||!int.TryParse(lines[4],NumberStyles.None,CultureInfo.InvariantCulture,out count)||count!=1||lines.Length!=count+6)throw new InvalidDataException("Invalid language manifest structure.");
   LanguageManifest manifest=new LanguageManifest{Locale=expectedLocale,Version=lines[3],SignedText=text};
   string expectedPak=PakPath(expectedLocale);long total=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(string line in new ArraySegment<string>(lines,5,count)) {
    string[] p=line.Split('\t');long size;
    // The one entry must name exactly this locale's pack path, such as "Data/language-pt.pak",
    // with a size from 1 byte to 64 MiB and a lowercase 64-digit hex SHA-256.
    if(p.Length!=3||!ClientFileCatalog.SafePath(p[0])||!string.Equals(p[0],expectedPak,StringComparison.Ordinal)||!seen.Add(p[0])||!long.TryParse(p[1],NumberStyles.None,CultureInfo.InvariantCulture,out size)||size<=0||size>MaxFileBytes||!Regex.IsMatch(p[2],"^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid language file.");
    total+=size;if(total>MaxPackBytes)throw new InvalidDataException("Language pack is too large.");
    manifest.Files.Add(new UpdateManifestFile{Path=p[0],Size=size,Sha256=p[2]});
   }
   return manifest;
  }
  static string SafeLocal(string root,string relative){
   // Trailing separators are trimmed so that the prefix test below always compares against root
   // plus exactly one separator.
   root=Path.GetFullPath(root).TrimEnd('\\','/');
   if(!ClientFileCatalog.SafePath(relative))throw new IOException("Invalid language path.");
   string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
   if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||FullClientSecurity.HasReparsePoint(root,full))throw new IOException("Unsafe language path.");
   return full;
  }
  static byte[] Download(Uri uri,long limit,long exact){
   // Only HTTPS requests to the download host on the default port, under /languages/, with no user
   // info or fragment, are allowed.
   if(uri.Scheme!="https"||uri.Host!=FullClientSecurity.DownloadHost||!uri.IsDefaultPort||uri.UserInfo.Length!=0||uri.Fragment.Length!=0||!uri.AbsolutePath.StartsWith("/languages/",StringComparison.Ordinal))throw new IOException("Unauthorized language address.");
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
   request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);request.UserAgent="JALVALOR Languages/2";
   using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){
    // A ContentLength of -1 (unknown) passes here; the limit and exact size are then enforced
    // while reading.
    if(response.StatusCode!=HttpStatusCode.OK||response.ResponseUri!=uri||response.ContentLength>limit||(exact>=0&&response.ContentLength>=0&&response.ContentLength!=exact))throw new IOException("Invalid language response.");
    using(Stream input=response.GetResponseStream())using(MemoryStream output=new MemoryStream()){
     byte[] b=new byte[65536];int r;while((r=input.Read(b,0,b.Length))>0){if(output.Length+r>limit)throw new IOException("Language download exceeded its limit.");output.Write(b,0,r);}
     if(exact>=0&&output.Length!=exact)throw new IOException("Incomplete language download.");
     return output.ToArray();
    }
   }
  }
  public static LanguageManifest Fetch(string locale){
   locale=Normalize(locale);
   // The tick-count query string makes every manifest request URL unique.
   string url=DownloadRoot+locale+"/language.manifest?_="+DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
   byte[] data=Download(new Uri(url),1024*1024,-1);
   return Parse(new UTF8Encoding(false,true).GetString(data),locale);
  }
  public static bool VerifyInstalled(string root,string locale){
   try{
    string manifestFile=SafeLocal(root,Prefix(locale)+"language.manifest");
    LanguageManifest manifest=Parse(File.ReadAllText(manifestFile,new UTF8Encoding(false,true)),locale);
    foreach(UpdateManifestFile file in manifest.Files)if(FullClientSecurity.AuditFile(root,file)!=ManagedFileStatus.Healthy)return false;
    return true;
   }catch{return false;}
  }
  public static void Ensure(string root,string locale,Action<string,int> progress){
   locale=Normalize(locale);root=Path.GetFullPath(root);
   if(progress!=null)progress(LauncherText.Get("Verificando arquivos do idioma..."),0);
   // Passes the real Download so InstallManifest can also be driven with another downloader.
   InstallManifest(root,Fetch(locale),progress,Download);
  }
  internal static void InstallManifest(string root,LanguageManifest manifest,Action<string,int> progress,Func<Uri,long,long,byte[]> download){
   // Re-parses the signed text, so a manifest object is only trusted through its verified
   // signature.
   manifest=Parse(manifest.SignedText,manifest.Locale);string locale=manifest.Locale;root=Path.GetFullPath(root);
   string localManifest=SafeLocal(root,Prefix(locale)+"language.manifest");
   // Refuses an older version than the installed manifest; an unreadable or invalid local manifest
   // is ignored rather than blocking the install.
   if(File.Exists(localManifest)){LanguageManifest current;try{current=Parse(File.ReadAllText(localManifest),locale);if(new Version(manifest.Version)<new Version(current.Version))throw new InvalidOperationException("Language version rollback rejected.");}catch(InvalidOperationException){throw;}catch{}}
   var toInstall=new List<UpdateManifestFile>();
   foreach(UpdateManifestFile file in manifest.Files)if(FullClientSecurity.AuditFile(root,file)!=ManagedFileStatus.Healthy)toInstall.Add(file);
   // Checked again after downloading, since a game window may have been opened during the
   // downloads.
   if(toInstall.Count>0&&JalvalorClientProcessGuard.IsAnyClientRunning(root))throw new IOException(LauncherText.Get("Feche todas as janelas do jogo para mudar o idioma."));
   string stageRelative="Common/Languages/language-stage-"+Guid.NewGuid().ToString("N"),stage=SafeLocal(root,stageRelative);
   Directory.CreateDirectory(stage);var applied=new List<string>();
   try{
    int done=0;
    foreach(UpdateManifestFile file in toInstall){
     string staged=SafeLocal(stage,"new/"+file.Path);Directory.CreateDirectory(Path.GetDirectoryName(staged));
     // Downloads fill 0–80 percent: the first of four files reports 1*80/4 = 20.
     if(progress!=null)progress(LauncherText.Get("Baixando arquivos do idioma...")+" "+(++done)+"/"+toInstall.Count,done*80/Math.Max(1,toInstall.Count));
     // The hash in the URL path and the expected size passed as both limit and exact bind each
     // download to its manifest entry.
     byte[] data=download(new Uri(DownloadRoot+locale+"/"+file.Sha256+"/"+Uri.EscapeDataString(Path.GetFileName(file.Path))),file.Size,file.Size);
     File.WriteAllBytes(staged,data);if(ClientFileCatalog.Hash(staged)!=file.Sha256)throw new CryptographicException("Language checksum mismatch.");
    }
    if(toInstall.Count>0&&JalvalorClientProcessGuard.IsAnyClientRunning(root))throw new IOException(LauncherText.Get("Feche todas as janelas do jogo para mudar o idioma."));
    foreach(UpdateManifestFile file in toInstall){
     string target=SafeLocal(root,file.Path),backup=SafeLocal(stage,"old/"+file.Path);
     Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(backup));
     // The path is recorded before the copy, so rollback also covers a copy that fails partway.
     if(File.Exists(target))File.Copy(target,backup,false);applied.Add(file.Path);
     File.Copy(SafeLocal(stage,"new/"+file.Path),target,true);
    }
    // Every manifest file, not only the replaced ones, must audit as healthy before the manifest
    // is written.
    foreach(UpdateManifestFile file in manifest.Files)if(FullClientSecurity.AuditFile(root,file)!=ManagedFileStatus.Healthy)throw new IOException("Language verification failed after installation.");
    Directory.CreateDirectory(Path.GetDirectoryName(localManifest));
    string temp=localManifest+".partial";
    if(FullClientSecurity.HasReparsePoint(root,temp))throw new IOException("Unsafe language manifest path.");
    // Writing to a .partial file and then replacing or moving it means the local manifest only
    // changes after the files are verified.
    File.WriteAllText(temp,manifest.SignedText,new UTF8Encoding(false));
    if(File.Exists(localManifest))File.Replace(temp,localManifest,null);else File.Move(temp,localManifest);
    if(progress!=null)try{progress(LauncherText.Get("Idioma verificado. Pronto para jogar."),100);}catch{}
   }catch{
    // Restores in reverse order: a backed-up file is copied back, and a file that did not exist
    // before is deleted.
    for(int i=applied.Count-1;i>=0;i--){
     string target=SafeLocal(root,applied[i]),backup=SafeLocal(stage,"old/"+applied[i]);
     if(File.Exists(backup))File.Copy(backup,target,true);
     else if(File.Exists(target))File.Delete(target);
    }
    throw;
   }finally{
    string languages=Path.Combine(root,"Common","Languages");
    // Deletes the stage only if it is a language-stage folder under Common/Languages with no
    // reparse point, and ignores any deletion error.
    if(stage.StartsWith(languages+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(stage).StartsWith("language-stage-",StringComparison.Ordinal)&&!FullClientSecurity.HasReparsePoint(root,stage))
     try{Directory.Delete(stage,true);}catch{}
   }
  }
 }
}
