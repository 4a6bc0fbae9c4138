/*
 * Runs in one of two modes chosen by the command line: an elevated worker that installs or patches
 * a client folder, or the normal launcher window. The worker checks for administrator rights and a
 * job folder under the temp directory. It watches that folder for a cancel marker and runs either
 * a full install or a check followed by an apply. It then reports through progress.json and
 * result.json written in that folder. The window mode resolves the client root and holds a
 * per-root named mutex while the WPF application runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace BrateRio
{
    public static class Worker
    {
        /// <summary>
        /// Queries the current Windows identity on every read; nothing is cached.
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Serializes to a sibling ".new" file first and then replaces or moves it into place, so a
        /// process polling the path sees the previous complete JSON or the new one rather than a
        /// partly written file.
        /// </summary>
        static void Save(string path, object data)
        {
            string temporary = path + ".new";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(data));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Returns 2 when not elevated or when validation fails, 1 when the work throws and 0 on
        /// success; result.json is written only in the last two cases.
        /// </summary>
        public static int Run(string root, string job, bool install = false)
        {
            if (!IsAdministrator) return 2;
            root = Path.GetFullPath(root);
            job = Path.GetFullPath(job);
            string allowed = Path.Combine(Path.GetTempPath(), "BrateRioJobs") + Path.DirectorySeparatorChar;
            // The trailing separator on allowed keeps a sibling folder such as BrateRioJobsX from
            // passing the prefix test. Outside install mode, root must already contain
            // System\CS.exe.
            if (!job.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) || !install && !File.Exists(Path.Combine(root, "System", "CS.exe"))) return 2;
            Directory.CreateDirectory(job);
            CancellationTokenSource cancel = new CancellationTokenSource();
            // Starts immediately and repeats every 100 ms, so creating a file named cancel in the
            // job folder trips the token within about a tenth of a second.
            using (Timer watch = new Timer(delegate(object state)
            {
                if (File.Exists(Path.Combine(job, "cancel"))) cancel.Cancel();
            }, null, 0, 100))
            using (PatchEngine engine = new PatchEngine(root, new Uri("https://playserver.example")))
            {
                try
                {
                    IProgress<PatchProgress> progress = new ProgressFile(Path.Combine(job, "progress.json"));
                    // GetAwaiter().GetResult() blocks on each task and rethrows its exception
                    // unwrapped, so the catch below can tell PatchFailure and cancellation apart.
                    if (install) FullClientInstaller.Install(root, progress, cancel.Token).GetAwaiter().GetResult();
                    else
                    {
                        PatchPlan plan = engine.CheckAsync(progress, cancel.Token).GetAwaiter().GetResult();
                        engine.ApplyAsync(plan, progress, cancel.Token).GetAwaiter().GetResult();
                    }
                    Save(Path.Combine(job, "result.json"), new { ok = true, message = "Update selesai" });
                    return 0;
                }
                catch (Exception exception)
                {
                    // Only a PatchFailure message is passed through; cancellation and every other
                    // exception map to fixed text.
                    Save(Path.Combine(job, "result.json"), new { ok = false, message = exception is PatchFailure ? exception.Message : exception is OperationCanceledException ? "Download dibatalkan. Fail asal dikekalkan." : "Update gagal. Semak internet dan folder client, kemudian cuba lagi." });
                    return 1;
                }
            }
        }

        sealed class ProgressFile : IProgress<PatchProgress>
        {
            readonly string path;
            public ProgressFile(string file) { path = file; }
            public void Report(PatchProgress p)
            {
                // A failed progress write is swallowed so it cannot abort the install or patch.
                try { Save(path, p); }
                catch { }
            }
        }
    }

    public static class Entry
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The elevated modes need exactly three arguments; any other form falls through to the
            // window.
            if (args.Length == 3 && (args[0] == "--apply-elevated" || args[0] == "--install-elevated")) return Worker.Run(args[1], args[2], args[0] == "--install-elevated");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            if (args.Length == 2 && args[0] == "--client-root") root = Path.GetFullPath(args[1]);
            root = Path.GetFullPath(root);
            // Strips trailing separators except on a bare drive root, so "D:\Games\" and
            // "D:\Games" give the same mutex key while "C:\" stays valid.
            if (root.Length > Path.GetPathRoot(root).Length) root = root.TrimEnd('\\', '/');
            // The saved root is consulted only when the launcher has no arguments and its own
            // folder lacks the client executable.
            if (args.Length == 0 && !File.Exists(Path.Combine(root, "System", "CS.exe")))
            {
                string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateRio", "client-root.txt");
                if (File.Exists(saved))
                {
                    string value = File.ReadAllText(saved).Trim();
                    if (Path.IsPathRooted(value) && File.Exists(Path.Combine(value, "System", "CS.exe"))) root = Path.GetFullPath(value);
                }
            }
            string key;
            // The key is the first 20 hex characters of the SHA-256 of the lowercased root, so
            // paths that differ only in case share one instance.
            using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "").Substring(0, 20);
            using (Mutex instance = new Mutex(false, "Local\\BrateRio-" + key))
            {
                // A zero timeout means no waiting: if another process holds the mutex, this one
                // shows a notice and exits with 1.
                if (!instance.WaitOne(0)) { System.Windows.MessageBox.Show("Launcher untuk client ini sudah dibuka.", "DORVOLIN Games"); return 1; }
                // The finally releases the mutex only after app.Run returns or startup fails.
                try
                {
                    Application app = new Application();
                    app.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
                    {
                        System.Windows.MessageBox.Show("Launcher mengalami ralat. Tutup dan buka semula launcher.", "DORVOLIN Games");
                        // Marking it handled keeps the dispatcher running after the notice instead
                        // of ending the application.
                        e.Handled = true;
                    };
                    return app.Run(new LauncherWindow(root));
                }
                catch
                {
                    System.Windows.MessageBox.Show("Launcher tidak dapat dibuka. Semak ruang disk dan kebenaran folder pengguna, kemudian cuba lagi.", "DORVOLIN Games");
                    return 2;
                }
                finally { instance.ReleaseMutex(); }
            }
        }
    }
}
