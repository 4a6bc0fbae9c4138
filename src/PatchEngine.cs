/*
 * Downloads a tab-separated manifest over HTTPS and compares each listed client file's size and
 * SHA-256 with what is on disk. It then downloads the differing files into a cache keyed by hash
 * and installs them with a backup and rollback. CheckAsync builds a PatchPlan of changed files and
 * retired top-level files, and ApplyAsync takes that plan, downloads and verifies the blobs, and
 * hands off to Commit on a worker thread. Every relative path passes through SafePath and Target,
 * which confine files to the client root and reject symlinks or junctions along the way. Progress
 * runs 0–20 while checking, 20–85 while downloading and 86–100 while installing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrateRio {
    public sealed class PatchEngine : IDisposable {
        readonly string root;
        readonly Uri origin;
        readonly HttpClient http;
        public PatchEngine(string folder, Uri server) {
            // Trailing backslashes are trimmed so later prefix checks can append exactly one
            // separator; for example "C:\Game\" becomes "C:\Game".
            root = Path.GetFullPath(folder).TrimEnd('\\');
            origin = server;
            if (server.Scheme != "https" && !(server.Scheme == "http" && server.IsLoopback))
                throw new PatchFailure("Sambungan patch memerlukan HTTPS.");
            // This setting is process-wide, so it affects every connection in the process and not
            // only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects disabled, a 3xx response fails EnsureSuccessStatusCode instead of
            // being followed elsewhere.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromMinutes(3);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DORVOLINGames-Launcher/4.2");
        }
        public void Dispose() { http.Dispose(); }
        /// <summary>
        /// Accepts a path only if it passes a character whitelist, is at most 180 characters, has
        /// no "..", and has no empty, ".", space-ending or dot-ending segment. Each segment's text
        /// before its first dot also must not be a reserved device name, so "Maps/nul.ut2" is
        /// rejected. Apart from autoupdate.ini, the path must sit under one of seven fixed top
        /// folders and use that folder's extension: "Maps/Arena.ut2" passes, while "Maps/Arena.u"
        /// and "Readme.txt" fail.
        /// </summary>
        public static bool SafePath(string name) {
            if (string.IsNullOrEmpty(name) || name.Length > 180 || !System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9_./ -]+$") || name.Contains("..")) return false;
            foreach (string p in name.Split('/')) {
                if (p.Length == 0 || p == "." || p.EndsWith(" ") || p.EndsWith(".")) return false;
                if (System.Text.RegularExpressions.Regex.IsMatch(p.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            }
            if (name == "autoupdate.ini") return true;
            var roots = new Dictionary<string, string[]>(StringComparer.Ordinal) {
                { "System", new[] { ".u", ".csv", ".int" } }, { "Animations", new[] { ".ukx" } }, { "Textures", new[] { ".utx" } },
                { "Maps", new[] { ".ut2" } }, { "StaticMeshes", new[] { ".usx" } }, { "Sounds", new[] { ".uax" } }, { "Music", new[] { ".ogg" } } };
            string[] allowed;
            // The folder name is matched case-sensitively but the extension is lowercased first,
            // so "Maps/X.UT2" passes while "maps/x.ut2" fails.
            return name.Contains('/') && roots.TryGetValue(name.Split('/')[0], out allowed) && allowed.Contains(Path.GetExtension(name).ToLowerInvariant());
        }
        /// <summary>
        /// Turns a manifest path into an absolute path under root, throwing if it is unsafe,
        /// escapes root, is longer than 240 characters or crosses a reparse point.
        /// </summary>
        string Target(string relative) {
            if (!SafePath(relative)) throw new PatchFailure("Path patch tidak selamat.");
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Appending the separator stops a sibling such as "C:\Game2" from matching the root
            // "C:\Game".
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || path.Length > 240) throw new PatchFailure("Path client terlalu panjang atau tidak sah.");
            NoLinks(path);
            return path;
        }
        /// <summary>
        /// Walks from the path up through each parent to root and throws if any existing component,
        /// including root itself, is a reparse point. Components that do not exist yet are skipped.
        /// </summary>
        void NoLinks(string path) {
            string full = Path.GetFullPath(path);
            // The prefix test ends the walk if it climbs above root without an exact match.
            for (string cur = full; !string.IsNullOrEmpty(cur) && cur.StartsWith(root, StringComparison.OrdinalIgnoreCase); cur = Path.GetDirectoryName(cur)) {
                if ((File.Exists(cur) || Directory.Exists(cur))
                    && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                    throw new PatchFailure("Folder patch tidak boleh menggunakan symlink/junction.");
                if (string.Equals(cur, root, StringComparison.OrdinalIgnoreCase)) return;
            }
        }
        /// <summary>
        /// The link check runs both before and after CreateDirectory, so folders that only exist
        /// after creation are examined too.
        /// </summary>
        void MakeParent(string file) {
            NoLinks(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            NoLinks(file);
        }
        /// <summary>
        /// Returns 64 lowercase hex characters with no dashes, the same form CheckAsync stores for
        /// manifest hashes.
        /// </summary>
        public static string Hash(string path) {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Size is compared before hashing, so a file with the wrong length is never read.
        /// </summary>
        bool Matches(string file, PatchFile row) { return File.Exists(file) && new FileInfo(file).Length == row.Size && Hash(file) == row.Hash; }
        static void Report(IProgress<PatchProgress> progress, string stage, string file, int n, int count, long done, long total, double percent, double speed = 0) {
            if (progress != null) progress.Report(new PatchProgress { Stage = stage, File = file, Current = n, Count = count,
                Done = done, Total = total, Percent = percent, Speed = speed });
        }
        /// <summary>
        /// Reads a GET response body as UTF-8, capped at maximum bytes. A declared Content-Length
        /// over the cap is rejected early, and the byte count is checked again while streaming
        /// because the header may be absent or wrong.
        /// </summary>
        async Task<string> Text(string path, int maximum, CancellationToken token) {
            using (var response = await http.GetAsync(new Uri(origin, path), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                // A missing length is null, and comparing null with > yields false, so only the
                // streaming check applies.
                if (length > maximum) throw new PatchFailure("Respons server terlalu besar.");
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var memory = new MemoryStream()) {
                    var buffer = new byte[32768]; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                        if (memory.Length + read > maximum) throw new PatchFailure("Respons server terlalu besar.");
                        memory.Write(buffer, 0, read);
                    }
                    return System.Text.Encoding.UTF8.GetString(memory.ToArray());
                }
            }
        }
        public async Task<List<NewsEntry>> NewsAsync(CancellationToken token) { return NewsFeed.Parse(await Text("/api/news", 8*1024*1024, token).ConfigureAwait(false)); }
        public async Task<Dictionary<string,object>> StatusAsync(CancellationToken token) {
            string raw = await Text("/api/status", 1024*1024, token).ConfigureAwait(false);
            return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
        }
        /// <summary>
        /// Expects a header of "KFXPATCH1", a tab and 32 hex characters, followed by rows of hash,
        /// size and path. One bad row rejects the whole manifest before any disk file is examined.
        /// </summary>
        public async Task<PatchPlan> CheckAsync(IProgress<PatchProgress> progress, CancellationToken token) {
            Report(progress, "Menyambung ke patch.example", "Manifest client", 0, 0, 0, 0, 0);
            string raw = await Text("/patch/manifest.tsv", 2*1024*1024, token).ConfigureAwait(false);
            var plan = new PatchPlan();
            string[] lines = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2 || !System.Text.RegularExpressions.Regex.IsMatch(lines[0].TrimEnd('\r'), "^KFXPATCH1\\t[a-fA-F0-9]{32}$"))
                throw new PatchFailure("Manifest patch tidak sah.");
            // Substring(10) skips the nine-character tag and the tab, leaving the 32-hex version.
            plan.Version = lines[0].TrimEnd('\r').Substring(10);
            // Duplicates are detected case-insensitively, so "Maps/A.ut2" and "Maps/a.ut2" count
            // as the same file.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1)) {
                string[] p = line.TrimEnd('\r').Split('\t');
                // Each size is limited to 256 MiB, and seen.Count > 10000 limits the manifest to
                // 10000 file rows.
                if (p.Length != 3 || !System.Text.RegularExpressions.Regex.IsMatch(p[0], "^[a-fA-F0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(p[1], "^[0-9]+$")
                    || !long.TryParse(p[1], out long size) || size > 256L*1024*1024 || !SafePath(p[2]) || !seen.Add(p[2]) || seen.Count > 10000)
                    throw new PatchFailure("Manifest patch ditolak. Tiada fail client diubah.");
                plan.Files.Add(new PatchFile { Hash = p[0].ToLowerInvariant(), Size = size, Path = p[2] });
            }
            // Hashing runs on the thread pool. With 50 files, progress after the 10th file is 20 ×
            // 10 / 50 = 4%.
            await Task.Run(() => {
                int n = 0;
                foreach (var row in plan.Files) {
                    token.ThrowIfCancellationRequested();
                    string file = Target(row.Path);
                    if (!Matches(file, row)) plan.Changed.Add(row);
                    n++; Report(progress, "Menyemak fail client", row.Path, n, plan.Files.Count, 0, 0, 20.0 * n / plan.Files.Count);
                }
            }, token).ConfigureAwait(false);
            // Retired can only ever hold these three fixed names, and only when they exist
            // directly in root.
            foreach (string obsolete in new[] { "C.S.O Online.url", "cso.ico", "CSOnline.exe" }) {
                string file = Path.Combine(root, obsolete); NoLinks(file);
                if (File.Exists(file)) plan.Retired.Add(obsolete);
            }
            return plan;
        }
        /// <summary>
        /// Matches processes by name whose main module is the System executable under root. If the
        /// module cannot be read, the process counts as open, so an update is refused rather than
        /// risk writing files in use.
        /// </summary>
        public bool GameOpen() {
            string expected = Path.Combine(root, "System", "CS.exe");
            foreach (var proc in Process.GetProcessesByName("CS")) using (proc) {
                try { if (string.Equals(proc.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
            }
            return false;
        }
        public async Task ApplyAsync(PatchPlan plan, IProgress<PatchProgress> progress, CancellationToken token) {
            // An empty plan returns at once without checking whether the game is running.
            if (plan.Changed.Count == 0 && plan.Retired.Count == 0) return;
            if (GameOpen()) throw new PatchFailure("Tutup semua tetingkap CSO sebelum memasang update.");
            // The space check counts the current sizes of changed files for backups, twice
            // DownloadBytes and a 50 MiB margin. For example, 100 MiB existing plus 40 MiB to
            // download needs 230 MiB free.
            long required = plan.Changed.Sum(x => File.Exists(Target(x.Path)) ? new FileInfo(Target(x.Path)).Length : 0);
            long free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            if (free < required + 2 * plan.DownloadBytes + 50 * 1024 * 1024) throw new PatchFailure("Ruang disk tidak mencukupi untuk download dan backup.");
            // Blobs are named by hash, so a verified blob left by an earlier run is reused without
            // downloading.
            string cache = Path.Combine(root, "patch-cache", "v3");
            long done = 0; int n = 0; var stopwatch = Stopwatch.StartNew();
            foreach (var row in plan.Changed) {
                token.ThrowIfCancellationRequested();
                string cached = Path.Combine(cache, row.Hash); MakeParent(cached);
                // A cached blob still advances the byte count, so the progress bar stays
                // proportional.
                if (Matches(cached, row)) { done += row.Size; n++; Report(progress, "Mengesahkan download", row.Path, n, plan.Changed.Count, done, plan.DownloadBytes, 20 + 65.0 * done / Math.Max(1, plan.DownloadBytes)); continue; }
                string partial = cached + ".part";
                try {
                    using (var response = await http.GetAsync(new Uri(origin, "/patch/blobs/" + row.Hash), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                        response.EnsureSuccessStatusCode();
                        // A declared length that differs from the manifest fails at once, and an
                        // absent header is covered by the byte count below.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != row.Size) throw new PatchFailure("Saiz download tidak sepadan.");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                            long copied = 0; var buffer = new byte[65536]; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                                copied += read; if (copied > row.Size) throw new PatchFailure("Download melebihi saiz manifest.");
                                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                // Speed is bytes per second over the whole apply, including cached
                                // files. The 0.1 s floor avoids dividing by zero.
                                long live = done + copied; Report(progress, "Memuat turun patch", row.Path, n + 1, plan.Changed.Count, live, plan.DownloadBytes, 20 + 65.0 * live / Math.Max(1, plan.DownloadBytes), live / Math.Max(0.1, stopwatch.Elapsed.TotalSeconds));
                            }
                        }
                    }
                    // Only a fully verified .part file is renamed into the cache, and the finally
                    // block removes a leftover .part after failure or cancellation.
                    if (!Matches(partial, row)) throw new PatchFailure("Checksum download gagal. Fail asal dikekalkan.");
                    if (File.Exists(cached)) File.Delete(cached);
                    File.Move(partial, cached);
                } finally { if (File.Exists(partial)) File.Delete(partial); }
                done += row.Size; n++; Report(progress, "Mengesahkan download", row.Path, n, plan.Changed.Count, done, plan.DownloadBytes, 20 + 65.0 * done / Math.Max(1, plan.DownloadBytes));
            }
            // This is the last cancellation point, because Commit takes no token and cannot be
            // stopped midway.
            token.ThrowIfCancellationRequested();
            // The check is repeated because the game may have been started during the download.
            if (GameOpen()) throw new PatchFailure("Game sedang dibuka. Tutup semua client, kemudian cuba update semula.");
            await Task.Run(() => Commit(plan, cache, progress)).ConfigureAwait(false);
        }
        /// <summary>
        /// Creates a backup folder made unique by a UTC timestamp and a random suffix, copies
        /// existing live files into it, and writes files.json. It then moves retired files into the
        /// backup and installs each changed file through a staged copy. Any exception triggers a
        /// rollback and a PatchFailure.
        /// </summary>
        void Commit(PatchPlan plan, string cache, IProgress<PatchProgress> progress) {
            string backup = Path.Combine(root, "patch-backups", "launcher-v3-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var moved = new List<string>(); var existed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var applied = new List<PatchFile>();
            Report(progress, "Memasang patch", "Menyimpan backup", 0, plan.Changed.Count, plan.DownloadBytes, plan.DownloadBytes, 86);
            foreach (var row in plan.Changed) {
                string live = Target(row.Path), copy = Path.Combine(backup, row.Path.Replace('/', '\\'));
                MakeParent(copy);
                if (File.Exists(live)) { File.Copy(live, copy, false); existed.Add(row.Path); }
            }
            MakeParent(Path.Combine(backup, "files.json"));
            // files.json records the path, whether the file existed before and the new hash for
            // each changed file.
            File.WriteAllText(Path.Combine(backup, "files.json"), new JavaScriptSerializer().Serialize(plan.Changed.Select(x => new { path = x.Path, existed = existed.Contains(x.Path), hash = x.Hash }).ToArray()));
            try {
                foreach (string obsolete in plan.Retired) {
                    // The names are checked again because the plan is a caller-supplied object
                    // that may have been altered after CheckAsync.
                    if (!new[] { "C.S.O Online.url", "cso.ico", "CSOnline.exe" }.Contains(obsolete)) throw new PatchFailure("Retired path rejected");
                    string file = Path.Combine(root, obsolete); NoLinks(file); if (File.Exists(file)) { File.Move(file, Path.Combine(backup, obsolete)); moved.Add(obsolete); }
                }
                foreach (var row in plan.Changed) {
                    // The staged copy sits beside the live file, so Replace or Move stays on the
                    // same volume.
                    string live = Target(row.Path), staged = live + ".dorvolin-new-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    MakeParent(live);
                    try {
                        File.Copy(Path.Combine(cache, row.Hash), staged, false);
                        if (File.Exists(live)) File.Replace(staged, live, null); else File.Move(staged, live);
                        // The row is recorded before verification, so a file that fails the hash
                        // check is rolled back as well.
                        applied.Add(row);
                        if (!Matches(live, row)) throw new PatchFailure("Pengesahan pemasangan gagal.");
                    } finally { if (File.Exists(staged)) File.Delete(staged); }
                    Report(progress, "Memasang patch", row.Path, applied.Count, plan.Changed.Count, plan.DownloadBytes, plan.DownloadBytes, 86 + 14.0 * applied.Count / plan.Changed.Count);
                }
            } catch {
                // Rollback moves retired files back first, then undoes applied rows newest first.
                // It restores files that existed before from the backup and deletes files that
                // were newly created.
                bool restoreFailed = false;
                foreach (string m in moved) { try { File.Move(Path.Combine(backup, m), Path.Combine(root, m)); } catch { restoreFailed = true; } }
                foreach (var row in applied.AsEnumerable().Reverse()) {
                    try { string live = Target(row.Path); if (existed.Contains(row.Path)) File.Copy(Path.Combine(backup, row.Path.Replace('/', '\\')), live, true); else File.Delete(live); }
                    catch { restoreFailed = true; }
                }
                // The original exception is replaced in both cases, and the backup folder stays on
                // disk. Its path is included in the message only when a restore step failed.
                throw new PatchFailure(restoreFailed ? "Pemasangan gagal dan pemulihan memerlukan bantuan. Backup: " + backup : "Pemasangan gagal. Fail yang telah diganti dipulihkan daripada backup.");
            }
        }
    }
}
