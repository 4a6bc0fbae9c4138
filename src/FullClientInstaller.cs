/*
 * Installs a full game client into an empty folder. It fetches a JSON manifest and validates its
 * download host, hash format and size limits, then checks disk space. It downloads the archive
 * with resume support and checks its SHA-256. Extraction goes into a sibling staging folder,
 * rejecting unsafe or duplicate entry paths, and the staging folder replaces the destination only
 * after a recheck shows the destination is still empty. Progress is one percentage: download
 * covers 0–75, extraction 75–99, and the final move reports 99.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace BrateRio { public static class FullClientInstaller {
 /// <summary>
 /// A missing directory counts as empty, so Install can target a folder that does not exist yet.
 /// </summary>
 public static bool Empty(string root) { return !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any(); }
 public static async Task Install(string root, IProgress<PatchProgress> progress, CancellationToken ct) {
  // Trimming the trailing backslash keeps the later prefix comparisons against the staging name
  // consistent.
  root=Path.GetFullPath(root).TrimEnd('\\');CheckParents(root);if(!Empty(root))throw new PatchFailure("Pilih folder kosong untuk memasang full client.");
  // Redirects are off, so the archive request cannot end up at a host other than the one validated
  // below.
  using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var http=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(30)}) {
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   var json=await http.GetStringAsync("https://portal.example/assets/client-installer.json").ConfigureAwait(false);
   var info=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
   // A missing manifest key throws KeyNotFoundException from the dictionary indexer, not
   // PatchFailure.
   string hash=Convert.ToString(info["sha256"]);long size=Convert.ToInt64(info["size"]),unpacked=Convert.ToInt64(info["unpacked"]);
   var uri=new Uri(Convert.ToString(info["url"]));
   // The hash must be exactly 64 lowercase hex characters, the archive at most 4 GiB and the
   // unpacked total at most 8 GiB.
   if(uri.Scheme!="https"||uri.Host!="download.portal.example"||!Regex.IsMatch(hash,"^[a-f0-9]{64}$")||size<1||size>4294967296L||unpacked<1||unpacked>8589934592L)throw new PatchFailure("Manifest installer tidak sah.");
   string downloadDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrateRio","downloads");Directory.CreateDirectory(downloadDir);
   // Naming the cache file by its hash lets a later run with the same manifest reuse an already
   // downloaded archive.
   string zip=Path.Combine(downloadDir,hash+".zip");
   // For example, a 3 GiB archive unpacking to 6 GiB needs just over 9 GiB plus 100 MiB free on
   // the destination drive.
   if(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace<unpacked+size+100L*1024*1024)throw new PatchFailure("Ruang disk tidak mencukupi untuk full client.");
   await DownloadArchive(http,uri,zip,hash,size,progress,ct).ConfigureAwait(false);
   await ExtractToClient(zip,root,unpacked,progress,ct).ConfigureAwait(false);
  }
 }
 internal static async Task DownloadArchive(HttpClient http,Uri uri,string zip,string hash,long size,IProgress<PatchProgress> progress,CancellationToken ct) {
  string part=zip+".part";
  // A cached archive with the right length and hash skips the network entirely.
  if(File.Exists(zip)&&new FileInfo(zip).Length==size&&PatchEngine.Hash(zip)==hash)return;
  long existing=File.Exists(part)?new FileInfo(part).Length:0;
  // A complete .part whose hash matches is promoted to the final name without downloading.
  if(existing==size&&PatchEngine.Hash(part)==hash){if(File.Exists(zip))File.Delete(zip);File.Move(part,zip);return;}
  // A .part at or beyond the expected size but with a bad hash cannot be resumed, so it is
  // discarded.
  if(existing>=size){File.Delete(part);existing=0;}
  var request=new HttpRequestMessage(HttpMethod.Get,uri);
  // With 1000 bytes already on disk, this asks for "bytes=1000-".
  if(existing>0)request.Headers.Range=new RangeHeaderValue(existing,null);
  using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false)){
   response.EnsureSuccessStatusCode();
   // A plain 200 means the server ignored the range, so the download restarts and FileMode.Create
   // truncates the partial file.
   if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent)existing=0; else if(response.Content.Headers.ContentRange==null||response.Content.Headers.ContentRange.From!=existing)throw new PatchFailure("Respons resume download tidak sah.");
   using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
   using(var output=new FileStream(part,existing>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,1<<16,true)){
    var buffer=new byte[1<<16];long done=existing;var sw=Stopwatch.StartNew();int count;
    while((count=await input.ReadAsync(buffer,0,buffer.Length,ct).ConfigureAwait(false))>0){done+=count;if(done>size)throw new PatchFailure("Saiz download melebihi manifest.");await output.WriteAsync(buffer,0,count,ct).ConfigureAwait(false);
     // Speed counts only bytes from this session, and the 0.1 s floor avoids dividing by zero at
     // the start.
     if(progress!=null)progress.Report(new PatchProgress{Stage="Memuat turun full client",File="Cloudflare R2 · cso.zip",Done=done,Total=size,Percent=75.0*done/size,Speed=(done-existing)/Math.Max(.1,sw.Elapsed.TotalSeconds)});
    }
   }
  }
  // The .part file is deleted on a size or hash mismatch, so the next attempt starts fresh instead
  // of resuming corrupt data.
  ct.ThrowIfCancellationRequested();if(new FileInfo(part).Length!=size||PatchEngine.Hash(part)!=hash){File.Delete(part);throw new PatchFailure("Checksum full client gagal. Cuba download semula.");}if(File.Exists(zip))File.Delete(zip);File.Move(part,zip);
 }
 internal static async Task ExtractToClient(string zip,string root,long unpacked,IProgress<PatchProgress> progress,CancellationToken ct) {
  root=Path.GetFullPath(root).TrimEnd('\\');CheckParents(root);
  if(!Empty(root))throw new PatchFailure("Folder destinasi mesti kosong.");
  // The staging folder sits beside root so the final Directory.Move is a rename within the same
  // parent.
  string staging=root+".install-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(staging);
  try{
   using(var archive=System.IO.Compression.ZipFile.OpenRead(zip)){
    // The case-insensitive set rejects entries that differ only by letter case.
    long done=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if(archive.Entries.Count>10000)throw new PatchFailure("Terlalu banyak fail dalam archive.");
    foreach(var entry in archive.Entries){
     ct.ThrowIfCancellationRequested();
     string rel=entry.FullName.Replace('\\','/');
     // Every entry must sit under the archive's cso/ folder, and that prefix is stripped.
     if(!rel.StartsWith("cso/",StringComparison.OrdinalIgnoreCase))throw new PatchFailure("Struktur archive tidak sah.");
     rel=rel.Substring(4);
     // Directory entries and the three listed shortcut, icon and launcher files are skipped.
     if(rel.Length==0||rel.EndsWith("/")||new[]{"C.S.O Online.url","cso.ico","CSOnline.exe"}.Contains(rel,StringComparer.OrdinalIgnoreCase))continue;
     string[] parts=rel.Split(new char[]{'/'});
     // Segment checks apply to the name before its first dot, so "con.txt" is rejected like "CON".
     // The high 16 bits of ExternalAttributes hold a Unix mode, where 0xA000 marks a symlink.
     if(parts.Any(x=>{
      if(x.Length==0||x=="."||x==".."||x.EndsWith(".")||x.EndsWith(" ")||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0)return true;
      string baseName=x.Split(new char[]{'.'})[0];
      return Regex.IsMatch(baseName,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase);
     })||rel.StartsWith("/")||!names.Add(rel)||((entry.ExternalAttributes>>16)&0xF000)==0xa000)throw new PatchFailure("Path archive ditolak.");
     string fullPath=Path.GetFullPath(Path.Combine(staging,rel.Replace('/',Path.DirectorySeparatorChar)));
     // The resolved path must stay inside staging. Each entry is also capped at 512 MiB, and the
     // full path at 245 characters.
     if(!fullPath.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||fullPath.Length>245||entry.Length>512L*1024*1024)throw new PatchFailure("Path/saiz fail tidak disokong.");
     // The sum of declared entry sizes may not exceed the manifest's unpacked total.
     done+=entry.Length;if(done>unpacked)throw new PatchFailure("Archive melebihi had ekstrak.");
     Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
     using(var source=entry.Open())using(var target=File.Create(fullPath))await source.CopyToAsync(target,1<<16,ct).ConfigureAwait(false);
     if(progress!=null)progress.Report(new PatchProgress{Stage="Mengekstrak full client",File=rel,Done=done,Total=unpacked,Percent=75+24.0*done/Math.Max(1,unpacked)});
    }
   }
   if(!File.Exists(Path.Combine(staging,"System","CS.exe")))throw new PatchFailure("Game executable tiada dalam archive.");
   // Copies the running executable into the client folder.
   File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location,Path.Combine(staging,"BrateRio.exe"),true);
   ct.ThrowIfCancellationRequested();CheckParents(root);
   // The destination is rechecked just before the move, in case something was written there during
   // extraction.
   if(!Empty(root))throw new PatchFailure("Folder destinasi telah berubah; pemasangan dihentikan.");
   if(progress!=null)progress.Report(new PatchProgress{Stage="Memasang patch",File="Menyiapkan client",Percent=99});
   // The non-recursive delete only removes root if it is empty, so Directory.Move can create it.
   if(Directory.Exists(root))Directory.Delete(root,false);
   Directory.Move(staging,root);
  }finally{
   // After a successful move staging no longer exists, so this only cleans up failures, and the
   // prefix check limits what the recursive delete can remove.
   if(Directory.Exists(staging)&&staging.StartsWith(root+".install-",StringComparison.OrdinalIgnoreCase))Directory.Delete(staging,true);
  }
 }
 private static void CheckParents(string root) {
  // Walks from root up to the drive root and rejects any existing path component that is a reparse
  // point.
  for(string path=root;path!=null;path=Path.GetDirectoryName(path)){
   if((Directory.Exists(path)||File.Exists(path))&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new PatchFailure("Folder install tidak boleh menggunakan symlink/junction.");
  }
 }
}}
