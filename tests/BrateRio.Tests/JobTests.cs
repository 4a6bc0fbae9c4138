/*
 * Runs the launcher's patch engine, worker, installer, news and status calls end to end against
 * the StandIn server. Each test first replaces the served data through Serve or ServeArchive, then
 * checks the client folder, the worker's exit code and its result.json. All tests of the "server"
 * collection share one server process. xUnit runs a collection's tests one at a time, so one
 * test's data never overlaps another's and the player count starts at zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace BrateRio.Tests
{
    // The jobs of shared/PROJECT.md through the program's own classes, against the stand-in at the program's own addresses.
    [Collection("server")]
    public sealed class JobTests
    {
        readonly StandIn standIn;
        public JobTests(StandIn server) { standIn = server; }

        /// <summary>
        /// Keys start with patch/, so Serve writes them into the data folder's patch subfolder and
        /// the manifest lists them relative to it, as System/Core.u and so on.
        /// </summary>
        static readonly Dictionary<string, string> Patch = new Dictionary<string, string> {
            { "patch/System/Core.u", "core v2" }, { "patch/System/Engine.int", "engine v2" }, { "patch/Maps/Room1.ut2", "room v2" } };

        // A client with Core.u as served, Engine.int outdated, Room1.ut2 missing, and the obsolete cso.ico.
        static string Client()
        {
            // Folder only names a fresh temp path, and the first Write creates it. CS.exe has no
            // manifest row either, yet the first test expects only cso.ico to be retired.
            string root = StandIn.Folder();
            StandIn.Write(Path.Combine(root, "System", "CS.exe"), "game");
            StandIn.Write(Path.Combine(root, "System", "Core.u"), "core v2");
            StandIn.Write(Path.Combine(root, "System", "Engine.int"), "engine v1");
            StandIn.Write(Path.Combine(root, "cso.ico"), "icon");
            return root;
        }

        static PatchEngine Engine(string root) { return new PatchEngine(root, new Uri("https://playserver.example")); }

        static PatchPlan Check(string root)
        {
            using (var engine = Engine(root)) return engine.CheckAsync(null, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Job folders sit under the temp BrateRioJobs folder because the worker refuses any other
        /// place and exits with 2, as RuleTests shows. The Guid keeps each job apart.
        /// </summary>
        static string Job() { return Path.Combine(Path.GetTempPath(), "BrateRioJobs", Guid.NewGuid().ToString("N")); }

        static Dictionary<string, object> Result(string job)
        {
            // The worker writes result.json into the job folder. JavaScriptSerializer turns JSON
            // objects into Dictionary<string, object> and booleans into bool.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(job, "result.json")));
        }

        /// <summary>
        /// GetResult rethrows a PatchFailure as itself, not wrapped in AggregateException, which
        /// the Assert.Throws calls rely on; Check does the same.
        /// </summary>
        static void Install(string root) { FullClientInstaller.Install(root, null, CancellationToken.None).GetAwaiter().GetResult(); }

        [Fact]
        public async Task CheckFindsChangedMissingAndRetiredFiles()
        {
            standIn.Serve(Patch);
            PatchPlan plan = Check(Client());
            // Paths come back in the manifest's form, and ordinal order puts Maps before System
            // because 'M' (77) sorts before 'S' (83).
            Assert.Equal(new[] { "Maps/Room1.ut2", "System/Engine.int" }, plan.Changed.Select(x => x.Path).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { "cso.ico" }, plan.Retired);
            using (var http = new HttpClient())
                Assert.Equal((await http.GetStringAsync("https://playserver.example/patch/manifest.tsv")).Split('\n')[0].Substring(10), plan.Version);
        }

        [Fact]
        public void UpdateThroughTheWorkerAppliesThePatchAndKeepsABackup()
        {
            standIn.Serve(Patch);
            string root = Client(), job = Job();
            Assert.Equal(0, Worker.Run(root, job));
            Assert.True(Convert.ToBoolean(Result(job)["ok"]));
            Assert.Equal("engine v2", File.ReadAllText(Path.Combine(root, "System", "Engine.int")));
            Assert.Equal("room v2", File.ReadAllText(Path.Combine(root, "Maps", "Room1.ut2")));
            Assert.False(File.Exists(Path.Combine(root, "cso.ico")));
            // The retired cso.ico must be moved, not lost: exactly one copy has to exist somewhere
            // under patch-backups, whatever subfolder holds it.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "patch-backups"), "cso.ico", SearchOption.AllDirectories));
            // A second check against the same manifest must find nothing left to do, so the update
            // left the client matching the manifest.
            PatchPlan after = Check(root);
            Assert.Empty(after.Changed);
            Assert.Empty(after.Retired);
        }

        [Fact]
        public void InstallThroughTheWorkerUnpacksTheClientIntoAnEmptyFolder()
        {
            // Entries sit under cso/ and are expected at the client root without that prefix. The
            // Guid makes the archive's bytes, and so its SHA-256, new on every run.
            standIn.ServeArchive(new Dictionary<string, string> { { "cso/System/CS.exe", "game " + Guid.NewGuid() }, { "cso/System/Core.u", "core" } });
            string root = StandIn.Folder(), job = Job();
            // The third argument true asks the worker for a full install rather than a patch. The
            // client folder doesn't exist yet, and the install still has to accept it as empty.
            Assert.Equal(0, Worker.Run(root, job, true));
            Assert.True(Convert.ToBoolean(Result(job)["ok"]));
            Assert.StartsWith("game ", File.ReadAllText(Path.Combine(root, "System", "CS.exe")));
            // Besides the unpacked files, the install is expected to place the launcher's own exe
            // in the client folder.
            Assert.True(File.Exists(Path.Combine(root, "BrateRio.exe")));
        }

        [Fact]
        public async Task NewsGivesThePublishedEntriesInOrderWithTheirMytDates()
        {
            // 1767196800 is midnight at UTC+8 but 16:00 UTC of the day before, so the expected
            // label holds only if the date is shown in Malaysia time. The second item has no
            // published_at and is expected to show NEWS instead.
            standIn.Serve(new Dictionary<string, string> { { "news.json",
                "{\"news\": [{\"title\": \"Room 2 dibuka\", \"body\": \"Mulai malam ini.\", \"published_at\": 1767196800}, {\"title\": \"Selamat datang\", \"body\": \"Server dibuka.\"}]}" } });
            using (var engine = Engine(StandIn.Folder()))
            {
                List<NewsEntry> news = await engine.NewsAsync(CancellationToken.None);
                Assert.Equal(new[] { "Room 2 dibuka", "Selamat datang" }, news.Select(x => x.Title));
                Assert.Equal(new[] { "01 JAN 2026 · MYT", "NEWS" }, news.Select(x => x.Date));
                Assert.Equal("Mulai malam ini.", news[0].Body);
            }
        }

        [Fact]
        public async Task StatusGivesOnlinePlayersAndTheRelease()
        {
            standIn.Serve(new Dictionary<string, string> { { "release.json", "{\"title\": \"Patch 4.2\", \"notes\": \"Map baharu.\"}" } });
            using (var player = new TcpClient("playserver.example", 7451))
            using (var engine = Engine(StandIn.Folder()))
            {
                // Reading the 44-byte greeting proves the gateway took the connection. The server
                // counts a player before it writes the greeting, so players is already 1 when
                // status is asked.
                Assert.True(player.GetStream().Read(new byte[44], 0, 44) > 0);
                Dictionary<string, object> status = await engine.StatusAsync(CancellationToken.None);
                Assert.True(Convert.ToBoolean(status["online"]));
                Assert.Equal(1, Convert.ToInt32(status["players"]));
                var release = (Dictionary<string, object>)status["release"];
                Assert.Equal("Patch 4.2", release["title"]);
                Assert.Equal("Map baharu.", release["notes"]);
            }
        }

        [Fact]
        public void CancelFileStopsTheWorkerAndLeavesTheClientAsItWas()
        {
            standIn.Serve(Patch);
            string root = Client(), job = Job();
            // The cancel file exists before the worker starts. The worker must then exit with 1
            // and leave every client file as it was.
            StandIn.Write(Path.Combine(job, "cancel"), "cancel");
            Assert.Equal(1, Worker.Run(root, job));
            Dictionary<string, object> result = Result(job);
            Assert.False(Convert.ToBoolean(result["ok"]));
            Assert.Equal("Download dibatalkan. Fail asal dikekalkan.", result["message"]);
            Assert.Equal("engine v1", File.ReadAllText(Path.Combine(root, "System", "Engine.int")));
            Assert.False(File.Exists(Path.Combine(root, "Maps", "Room1.ut2")));
            Assert.True(File.Exists(Path.Combine(root, "cso.ico")));
        }

        [Fact]
        public void ManifestWithoutFilesOrWithARepeatedPathIsRefused()
        {
            // Empty data has no patch folder, so the manifest holds only its header line and the
            // check must call it invalid.
            standIn.Serve(new Dictionary<string, string>());
            Assert.Equal("Manifest patch tidak sah.", Assert.Throws<PatchFailure>(() => Check(StandIn.Folder())).Message);
            // The two paths differ only in letter case, and the check must refuse this manifest
            // with the message that no client file was changed.
            standIn.Serve(new Dictionary<string, string> { { "patch/System/Core.u", "a" }, { "patch/System/core.u", "b" } });
            Assert.Equal("Manifest patch ditolak. Tiada fail client diubah.", Assert.Throws<PatchFailure>(() => Check(StandIn.Folder())).Message);
        }

        [Fact]
        public void ArchiveEntryOutsideCsoIsRefusedAndTheTargetStaysEmpty()
        {
            // Only the second entry lies outside cso/. Empty(root) confirms that not even the
            // valid first entry was written before the refusal.
            standIn.ServeArchive(new Dictionary<string, string> { { "cso/System/CS.exe", "game " + Guid.NewGuid() }, { "other/System/Core.u", "core" } });
            string root = StandIn.Folder();
            Assert.Equal("Struktur archive tidak sah.", Assert.Throws<PatchFailure>(() => Install(root)).Message);
            Assert.True(FullClientInstaller.Empty(root));
        }

        [Fact]
        public void ResumedDownloadEndsWithTheWholeArchiveInstalled()
        {
            standIn.ServeArchive(new Dictionary<string, string> { { "cso/System/CS.exe", "game " + Guid.NewGuid() } });
            string archive = Path.Combine(standIn.Data, "cso.zip");
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateRio", "downloads");
            Directory.CreateDirectory(downloads);
            byte[] bytes = File.ReadAllBytes(archive);
            // Plants a partial download named by the archive's SHA-256 plus .zip.part, holding the
            // first half by integer division: 5 bytes of an 11-byte archive.
            File.WriteAllBytes(Path.Combine(downloads, PatchEngine.Hash(archive) + ".zip.part"), bytes.Take(bytes.Length / 2).ToArray());
            string root = StandIn.Folder();
            Install(root);
            Assert.StartsWith("game ", File.ReadAllText(Path.Combine(root, "System", "CS.exe")));
        }
    }
}
