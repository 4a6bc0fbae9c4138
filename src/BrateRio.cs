/*
 * Runs a borderless WPF launcher window whose layout is loaded from an embedded XAML resource and
 * whose images and video are copied out of embedded resources into the local app-data folder. A
 * single Primary button drives a small state machine (retry, install, update, ready): it checks
 * the client through PatchEngine, applies patches either in-process or through an elevated copy of
 * this executable, and finally starts the game. Each long operation is bracketed by Begin and End,
 * which share the busy flag and a per-operation cancellation source linked to the window's
 * lifetime source. A 30-second timer and the News tab refresh server status and news in the
 * background while no operation is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using Path = System.IO.Path;

namespace BrateRio
{
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Used both as the HTTPS base address for the engine and registration, and as the TCP host
        /// for the game gateway probe on port 7451.
        /// </summary>
        const string Domain = "playserver.example";
        /// <summary>
        /// Not readonly because InstallClientAsync switches the launcher to the folder the user
        /// picks.
        /// </summary>
        string root;
        readonly string assets;
        /// <summary>
        /// Replaced together with root on install, so every call goes through this field rather
        /// than a cached copy.
        /// </summary>
        PatchEngine engine;
        readonly Grid view;
        /// <summary>
        /// Cancelled only when the window is allowed to close; every operation source and the news
        /// timeout are linked to it.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Exists only between Begin and End; null otherwise, so the cancel paths check for null
        /// first.
        /// </summary>
        CancellationTokenSource operation;
        readonly MediaElement video;
        readonly DispatcherTimer timer = new DispatcherTimer();
        string patchTitle = "PATCH NOTES", patchNotes = "Menyemak nota patch…";
        List<NewsEntry> news = new List<NewsEntry>();
        bool newsLoaded, newsRefreshing, showingNews;
        PatchPlan plan;
        /// <summary>
        /// commit is true while the install stage runs, which blocks cancellation; closeAfter
        /// records a close request made while busy so End can finish it.
        /// </summary>
        bool busy, commit, userPaused, closeAfter;
        /// <summary>
        /// One of "retry", "install", "update" or "ready"; any other value makes the Primary button
        /// run RefreshAsync.
        /// </summary>
        string state = "retry";

        /// <summary>
        /// Looks up a named element in the loaded XAML tree; a wrong name or type fails at the call
        /// site, not here.
        /// </summary>
        T E<T>(string name) where T : FrameworkElement { return (T)view.FindName(name); }
        void Text(string name, string value) { E<TextBlock>(name).Text = value; }

        public LauncherWindow(string clientRoot)
        {
            root = clientRoot; assets = ExtractAssets();
            engine = new PatchEngine(root, new Uri("https://" + Domain));
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrateRio.UI.xaml"))
                view = (Grid)XamlReader.Load(stream);
            Content = view;
            Title = "BrateRio";
            Background = new SolidColorBrush(Color.FromRgb(9, 13, 19));
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            // Fits the window into the work area with a margin, e.g. a 1366-pixel-wide work area
            // gives 1280, a 1280-pixel one gives 1220.
            Width = Math.Min(1280, SystemParameters.WorkArea.Width - 60);
            Height = Math.Min(800, SystemParameters.WorkArea.Height - 50);
            MinWidth = 900; MinHeight = 610;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            video = E<MediaElement>("BackgroundVideo");
            // Rewinding on end makes the background video loop; UpdateVideo then decides whether
            // it should actually keep playing.
            video.MediaEnded += delegate { video.Position = TimeSpan.Zero; UpdateVideo(); };
            video.MediaFailed += delegate { E<Image>("Poster").Visibility = Visibility.Visible; };
            try
            {
                E<Image>("Logo").Source = Image("logo.jpg");
                E<Image>("Poster").Source = Image("poster.jpg");
                Icon = BitmapFrame.Create(new Uri(Path.Combine(assets, "launcher.ico")), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (File.Exists(Path.Combine(assets, "background.mp4"))) video.Source = new Uri(Path.Combine(assets, "background.mp4"));
            }
            catch { }

            E<FrameworkElement>("HeaderDrag").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                // Walks up from the clicked element to the header; if a Button lies in between,
                // dragging is skipped so header buttons still receive their clicks.
                for (DependencyObject o = e.OriginalSource as DependencyObject; o != null && o != sender; o = VisualTreeHelper.GetParent(o))
                    if (o is Button) return;
                // DragMove is only valid while the left button is held, so a release that raced
                // the event does not start a drag.
                if (e.LeftButton == MouseButtonState.Pressed) DragMove();
            };
            E<Button>("Minimize").Click += delegate { WindowState = WindowState.Minimized; };
            E<Button>("CloseWindow").Click += delegate { Close(); };
            E<Button>("Primary").Click += async delegate {
                // Ignores clicks while an operation runs, in addition to the button being disabled
                // by Begin.
                if (busy) return;
                if (state == "update") await UpdateAsync();
                else if (state == "install") await InstallClientAsync();
                else if (state == "ready") await PlayAsync();
                else await RefreshAsync();
            };
            E<Button>("PlayTab").Click += delegate { E<Grid>("NotesOverlay").Visibility = Visibility.Collapsed; };
            E<Button>("NewsTab").Click += async delegate { ShowNews(); await NewsAsync(); };
            E<Button>("PatchNotes").Click += delegate { ShowNotes(); };
            E<Button>("CloseNotes").Click += delegate { E<Grid>("NotesOverlay").Visibility = Visibility.Collapsed; };
            E<Button>("FooterWebsite").Click += delegate { Open("/"); };
            E<Button>("Register").Click += delegate { E<Grid>("RegisterOverlay").Visibility = Visibility.Visible; E<TextBox>("NewUsername").Focus(); };
            E<Button>("CloseRegister").Click += delegate {
                E<PasswordBox>("NewPassword").Clear(); E<PasswordBox>("ConfirmPassword").Clear();
                E<Grid>("RegisterOverlay").Visibility = Visibility.Collapsed; };
            E<Button>("SubmitRegister").Click += async delegate { await RegisterAsync(); };
            E<Button>("VideoToggle").Click += delegate { userPaused = !userPaused; UpdateVideo(); };
            // Cancellation is refused once the install stage has started, so files are not left
            // half-replaced.
            E<Button>("CancelPatch").Click += delegate { if (operation != null && !commit) operation.Cancel(); };
            Activated += delegate { UpdateVideo(); };
            Deactivated += delegate { UpdateVideo(); };
            StateChanged += delegate { UpdateVideo(); };
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
                // A close during an operation is postponed: the operation is asked to stop and End
                // calls Close again once busy is cleared, at which point lifetime is cancelled.
                if (busy) { e.Cancel = true; closeAfter = true; if (operation != null && !commit) operation.Cancel(); }
                else lifetime.Cancel();
            };
            Closed += delegate { timer.Stop(); video.Close(); engine.Dispose(); };
            Loaded += async delegate { UpdateVideo(); await RefreshAsync(); };
            timer.Interval = TimeSpan.FromSeconds(30);
            // Skips the periodic refresh while an operation runs, so it does not compete with
            // patching.
            timer.Tick += async delegate { if (!busy) { await Task.WhenAll(ServerAsync(), NewsAsync()); } };
            timer.Start();
        }

        /// <summary>
        /// Copies each embedded asset to the app-data folder and returns that folder; a missing
        /// resource throws and stops the window from being built.
        /// </summary>
        static string ExtractAssets()
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateRio", "assets-v4");
            Directory.CreateDirectory(directory);
            foreach (var name in new[] { "logo.jpg", "poster.jpg", "launcher.ico", "background.mp4" })
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrateRio.Asset." + name))
            {
                if (stream == null) throw new Exception("Missing asset");
                var target = Path.Combine(directory, name);
                // An existing file of the same length is treated as current and left alone; only
                // the length is compared.
                if (File.Exists(target) && new FileInfo(target).Length == stream.Length) continue;
                // Writes to a side file first and then swaps it in, so an interrupted copy never
                // leaves a truncated asset under the real name.
                var temporary = target + ".new";
                using (var output = File.Create(temporary)) stream.CopyTo(output);
                if (File.Exists(target)) File.Delete(target);
                File.Move(temporary, target);
            }
            return directory;
        }

        /// <summary>
        /// Validates locally, posts the credentials as JSON, and reports the outcome in the
        /// RegisterResult text; the submit button is disabled for the duration.
        /// </summary>
        async Task RegisterAsync()
        {
            var button = E<Button>("SubmitRegister");
            var username = E<TextBox>("NewUsername").Text.Trim();
            var password = E<PasswordBox>("NewPassword").Password;
            // Usernames are 4 to 16 letters, digits or underscores and passwords 8 to 72
            // characters that must match the confirmation; anything else stops before any request
            // is made.
            if (!Regex.IsMatch(username, "^[A-Za-z0-9_]{4,16}$") || password.Length < 8 || password.Length > 72 || password != E<PasswordBox>("ConfirmPassword").Password)
            { Text("RegisterResult", "Semak username, panjang password dan pengesahan password."); return; }
            button.IsEnabled = false;
            try
            {
                // Redirects are not followed, so a redirect comes back as a non-success status and
                // is reported as a failure.
                var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    var body = new JavaScriptSerializer().Serialize(new { username = username, password = password });
                    using (var response = await client.PostAsync("https://" + Domain + "/api/register", new StringContent(body, Encoding.UTF8, "application/json")))
                    {
                        var text = await response.Content.ReadAsStringAsync();
                        // A body that is not a JSON object throws here and ends in the generic
                        // unreachable-server message.
                        var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                        // PatchFailure carries the server's detail text to the catch below, which
                        // shows its message; every other exception gets the generic text.
                        if (!response.IsSuccessStatusCode) throw new PatchFailure(values.ContainsKey("detail") ? Convert.ToString(values["detail"]) : "Pendaftaran gagal.");
                        E<PasswordBox>("NewPassword").Clear(); E<PasswordBox>("ConfirmPassword").Clear(); E<TextBox>("NewUsername").Clear();
                        Text("RegisterResult", "Akaun berjaya dicipta. Login dalam game untuk memilih character.");
                    }
                }
            }
            catch (Exception ex) { Text("RegisterResult", ex is PatchFailure ? ex.Message : "Server tidak dapat dicapai. Cuba lagi."); }
            finally { button.IsEnabled = true; }
        }

        /// <summary>
        /// Asks for an empty target folder, repoints root and the engine at it, runs the elevated
        /// installer, then remembers the folder and checks the new client.
        /// </summary>
        async Task InstallClientAsync()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Pilih folder kosong untuk full client DORVOLIN";
                dialog.SelectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVOLIN Games", "Client");
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // A non-empty folder is rejected before anything changes, so root and the engine
                // stay as they were.
                if (!FullClientInstaller.Empty(dialog.SelectedPath)) { Text("ClientState", "Pilih folder kosong supaya fail sedia ada tidak ditimpa."); return; }
                root = dialog.SelectedPath; engine.Dispose(); engine = new PatchEngine(root, new Uri("https://" + Domain));
            }
            // Begin runs only after the dialog, so cancelling the dialog never shows the progress
            // overlay.
            Begin();
            try {
                await ElevatedUpdateAsync(true);
                // The chosen folder is saved only after the elevated install returned without
                // throwing.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateRio", "client-root.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(data)); File.WriteAllText(data, root);
                Ready(await engine.CheckAsync(new Progress<PatchProgress>(Progress), operation.Token));
            } catch (Exception ex) { Failed(ex); }
            finally { End(); }
        }

        /// <summary>
        /// OnLoad caching reads the file fully during EndInit so it is not kept open, and Freeze
        /// makes the image read-only.
        /// </summary>
        BitmapImage Image(string name) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(Path.Combine(assets, name)); image.EndInit(); image.Freeze(); return image; }
        void Open(string path) { try { Process.Start(new ProcessStartInfo("https://" + Domain + path) { UseShellExecute = true }); } catch { Text("ClientState", "Website tidak dapat dibuka. Layari " + Domain + "."); } }
        /// <summary>
        /// Plays only when the user has not paused it, no operation is running and the window is
        /// active and not minimized; otherwise pauses.
        /// </summary>
        void UpdateVideo() { if (video == null) return; bool active = !userPaused && !busy && IsActive && WindowState != WindowState.Minimized; if (active) video.Play(); else video.Pause(); E<Button>("VideoToggle").Content = userPaused ? "MAINKAN LATAR" : "JEDA LATAR"; }
        void ShowNotes() { showingNews = false; Text("NotesTitle", patchTitle); Text("NotesBody", patchNotes); E<Grid>("NotesOverlay").Visibility = Visibility.Visible; }
        /// <summary>
        /// Picks the largest unit the value reaches, e.g. 1536 gives 1.5 KB and 1073741824 gives
        /// 1.00 GB; below 1024 the raw byte count is shown.
        /// </summary>
        static string Size(long n) { if (n >= 1073741824L) return (n / 1073741824.0).ToString("0.00") + " GB"; if (n >= 1048576L) return (n / 1048576.0).ToString("0.0") + " MB"; if (n >= 1024L) return (n / 1024.0).ToString("0.0") + " KB"; return n + " B"; }
        /// <summary>
        /// Renders one progress report into the overlay; it is called both through
        /// Progress&lt;T&gt; and directly by the elevated-job polling loop.
        /// </summary>
        void Progress(PatchProgress p)
        {
            // The install stage is recognised by its exact stage text; while in it, cancel is
            // disabled and a do-not-close message is shown.
            commit = p.Stage == "Memasang patch"; E<Button>("CancelPatch").IsEnabled = !commit;
            Text("ProgressTitle", p.Stage); Text("ProgressFile", p.File ?? "");
            // Only the bar is clamped to 0–100; the percentage text shows the reported value as
            // is.
            E<ProgressBar>("ProgressBar").Value = Math.Max(0, Math.Min(100, p.Percent));
            Text("ProgressPercent", p.Percent.ToString("0") + "%");
            // Shown only when a total is known, e.g. Done 524288000 of Total 1073741824 reads
            // 500.0 MB / 1.00 GB, with the speed appended when positive.
            Text("ProgressBytes", p.Total > 0 ? Size(p.Done) + " / " + Size(p.Total) + (p.Speed > 0 ? "  ·  " + Size((long)p.Speed) + "/s" : "") : "");
            Text("ProgressDetail", commit ? "Jangan tutup launcher. Fail asal disimpan dalam backup." : p.Count > 0 ? "Fail " + p.Current + " / " + p.Count : "Menyambung dengan selamat ke " + Domain + ".");
        }

        /// <summary>
        /// Must be called before any use of operation.Token; the new source is linked to lifetime
        /// so closing the window also cancels it.
        /// </summary>
        void Begin() { busy = true; commit = false; operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); E<Grid>("Overlay").Visibility = Visibility.Visible; E<Button>("Primary").IsEnabled = false; E<Button>("CancelPatch").IsEnabled = true; UpdateVideo(); }
        /// <summary>
        /// Always runs from finally blocks; it disposes the operation source and, if a close was
        /// postponed, performs it now that busy is false.
        /// </summary>
        void End() { busy = false; commit = false; E<Grid>("Overlay").Visibility = Visibility.Collapsed; E<Button>("Primary").IsEnabled = true; if (operation != null) { operation.Dispose(); operation = null; } UpdateVideo(); if (closeAfter) Close(); }
        void Ready(PatchPlan value)
        {
            // Any changed or retired file means an update is needed; with none the client counts
            // as ready to play.
            plan = value; state = plan.Changed.Count + plan.Retired.Count > 0 ? "update" : "ready";
            E<Button>("Primary").Content = state == "update" ? "UPDATE" : "PLAY NOW";
            Text("ClientState", state == "update" ? plan.Changed.Count + plan.Retired.Count + " fail · " + Size(plan.DownloadBytes) + " perlu dikemas kini." : "Client terkini. Sedia untuk bermain.");
            // Shows the first eight characters of the plan version, so a shorter version string
            // throws here and is reported through Failed.
            Text("BuildLabel", "LAUNCHER 4.2  ·  BUILD " + plan.Version.Substring(0, 8).ToUpperInvariant() + "  ·  " + Domain);
        }
        void Failed(Exception error)
        {
            state = "retry"; E<Button>("Primary").Content = "CUBA SEMULA";
            // PatchFailure messages are shown verbatim, cancellation gets its own message, and any
            // other error is treated as a connection problem.
            Text("ClientState", error is PatchFailure ? error.Message : error is OperationCanceledException ? "Operasi dibatalkan. Fail yang telah siap dimuat turun disimpan." : "Tidak dapat menyambung ke " + Domain + ". Semak internet/DNS dan cuba semula.");
        }
        async Task RefreshAsync()
        {
            Begin();
            // Status and news start alongside the client check and are awaited only after End, so
            // the overlay closes without waiting for them.
            var refresh = Task.WhenAll(ServerAsync(), NewsAsync());
            try
            {
                // Without the game executable the launcher switches to install mode instead of
                // checking; the return still runs End through finally.
                if (!File.Exists(Path.Combine(root, "System", "CS.exe"))) { state = "install"; E<Button>("Primary").Content = "INSTALL CLIENT"; Text("ClientState", "Full client akan dimuat turun daripada Cloudflare R2."); return; }
                Ready(await engine.CheckAsync(new Progress<PatchProgress>(Progress), operation.Token));
            }
            catch (Exception error) { Failed(error); }
            finally { End(); }
            await refresh;
        }

        /// <summary>
        /// Checks again rather than trusting the stored plan, applies it if needed, then checks
        /// once more so the UI reflects the final state.
        /// </summary>
        async Task UpdateAsync()
        {
            Begin();
            try
            {
                var value = await engine.CheckAsync(new Progress<PatchProgress>(Progress), operation.Token);
                if (value.Changed.Count + value.Retired.Count > 0)
                {
                    // An administrator process patches directly; otherwise the work is delegated
                    // to an elevated child process.
                    if (Worker.IsAdministrator)
                        await engine.ApplyAsync(value, new Progress<PatchProgress>(Progress), operation.Token);
                    else
                        await ElevatedUpdateAsync();
                }
                Ready(await engine.CheckAsync(new Progress<PatchProgress>(Progress), operation.Token));
            }
            catch (Exception error) { Failed(error); }
            finally { End(); }
        }

        /// <summary>
        /// Starts this executable elevated with a mode flag, the client root and a fresh job
        /// folder, then talks to it only through files in that folder.
        /// </summary>
        async Task ElevatedUpdateAsync(bool install = false)
        {
            var directory = Path.Combine(Path.GetTempPath(), "BrateRioJobs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Process process;
            // Refusing the Windows elevation prompt surfaces as Win32Exception, which is turned
            // into a PatchFailure with a readable message.
            try { var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, (install ? "--install-elevated \"" : "--apply-elevated \"") + root + "\" \"" + directory + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }; process = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { throw new PatchFailure("Update dibatalkan. Kebenaran Windows diperlukan untuk folder client."); }
            using (process)
            {
                while (!process.HasExited)
                {
                    // Cancellation is passed on by writing a cancel marker file into the job
                    // folder on each poll; the child is not killed from here.
                    if (operation.IsCancellationRequested) File.WriteAllText(Path.Combine(directory, "cancel"), "cancel");
                    // The progress file may be missing or half written while the child updates it,
                    // so read or parse failures are ignored until the next poll.
                    try { var p = new JavaScriptSerializer().Deserialize<PatchProgress>(File.ReadAllText(Path.Combine(directory, "progress.json"))); Progress(p); } catch { }
                    await Task.Delay(150);
                }
                process.WaitForExit();
            }
            var result = Path.Combine(directory, "result.json");
            // A missing result file is treated as a crash of the updater; a present one must hold
            // ok, and message when ok is false.
            if (!File.Exists(result)) throw new PatchFailure("Updater terhenti. Semak semula client sebelum bermain.");
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
            if (!Convert.ToBoolean(values["ok"])) throw new PatchFailure(Convert.ToString(values["message"]));
        }

        /// <summary>
        /// Re-checks the client, probes the game gateway only when nothing needs updating, and
        /// launches the game after the overlay is closed.
        /// </summary>
        async Task PlayAsync()
        {
            Begin();
            bool ready = false;
            try
            {
                plan = await engine.CheckAsync(new Progress<PatchProgress>(Progress), operation.Token);
                Ready(plan);
                if (plan.Changed.Count == 0 && plan.Retired.Count == 0) { Text("ProgressTitle", "Menyambung ke Battlefield"); Text("ProgressFile", Domain); await GatewayAsync(operation.Token); ready = true; }
            }
            catch (Exception error) { Failed(error); }
            finally { End(); }
            // The game is not started if the user asked to close the launcher during the check.
            if (ready && !closeAfter)
            {
                try
                {
                    // The game is started elevated from its System folder with the server host and
                    // port on the command line.
                    Process.Start(new ProcessStartInfo(Path.Combine(root, "System", "CS.exe"), "-updated -BishopIP=" + Domain + " -BishopPort=7451 -window") { WorkingDirectory = Path.Combine(root, "System"), UseShellExecute = true, Verb = "runas" });
                    Text("ClientState", "Game dibuka. Login dan pilih Battlefield → Room 1.");
                    WindowState = WindowState.Minimized;
                }
                catch { Text("ClientState", "Game tidak dapat dibuka atau kebenaran Windows dibatalkan."); }
            }
        }

        /// <summary>
        /// Measures time to connect and then receive exactly 44 bytes from the gateway; each phase
        /// has its own 5-second limit.
        /// </summary>
        async Task<long> GatewayAsync(CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            using (var client = new TcpClient())
            {
                var connect = client.ConnectAsync(Domain, 7451);
                // If the delay finished first because the token was cancelled, an
                // OperationCanceledException is raised; a plain timeout becomes a PatchFailure.
                if (await Task.WhenAny(connect, Task.Delay(5000, token)) != connect) { token.ThrowIfCancellationRequested(); throw new PatchFailure("Domain game belum boleh dicapai. Semak DNS-only " + Domain + " dan cuba lagi."); }
                await connect;
                var data = new byte[44]; int offset = 0;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(5000);
                    while (offset < data.Length)
                    {
                        var reading = client.GetStream().ReadAsync(data, offset, data.Length - offset, timeout.Token);
                        // The infinite delay completes only when the timeout or caller token
                        // fires, which turns a stalled read into a cancellation exception.
                        if (await Task.WhenAny(reading, Task.Delay(-1, timeout.Token)) != reading) timeout.Token.ThrowIfCancellationRequested();
                        int read = await reading;
                        // A zero-byte read means the server closed the connection before sending
                        // all 44 bytes.
                        if (read == 0) throw new PatchFailure("Gateway game belum sedia.");
                        offset += read;
                    }
                }
            }
            return clock.ElapsedMilliseconds;
        }

        /// <summary>
        /// Shows cached news, a placeholder when the list is empty, or a loading message before the
        /// first successful fetch.
        /// </summary>
        void ShowNews() { showingNews = true; Text("NotesTitle", "DORVOLIN NEWS"); Text("NotesBody", newsLoaded ? (news.Count > 0 ? NewsFeed.Notes(news) : "Belum ada berita. Nantikan pengumuman DORVOLIN.") : "Memuatkan berita daripada playserver.example…"); E<Grid>("NotesOverlay").Visibility = Visibility.Visible; }

        async Task NewsAsync()
        {
            // A plain flag is enough to prevent overlapping fetches because all callers run on the
            // UI thread.
            if (newsRefreshing) return;
            newsRefreshing = true;
            try
            {
                // The fetch gets 15 seconds and is also cancelled when the window closes.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) { linked.CancelAfter(15000); news = await engine.NewsAsync(linked.Token); }
                newsLoaded = true;
                // The first news entry fills the release panel on the main view.
                Text("ReleaseDate", news.Count > 0 ? news[0].Date : "DORVOLIN NEWS");
                Text("ReleaseTitle", news.Count > 0 ? news[0].Title : "Nantikan pengumuman DORVOLIN");
                Text("ReleaseNotes", news.Count > 0 ? news[0].Body : "Berita yang diterbitkan oleh admin akan muncul di sini.");
                // Rebuilds the overlay only if it is currently open on the news view, so patch
                // notes being read are not replaced.
                if (showingNews && E<Grid>("NotesOverlay").Visibility == Visibility.Visible) ShowNews();
            }
            catch
            { if (!newsLoaded) { Text("ReleaseTitle", "Berita belum dapat dimuatkan"); Text("ReleaseNotes", "Klik NEWS untuk cuba semula."); if (showingNews) Text("NotesBody", "Berita belum dapat dimuatkan. Klik NEWS untuk cuba semula."); } }
            finally { newsRefreshing = false; }
        }

        /// <summary>
        /// Fills the status panel from the engine status call and a gateway probe; the server
        /// counts as online only when both succeed.
        /// </summary>
        async Task ServerAsync()
        {
            try
            {
                var values = await engine.StatusAsync(lifetime.Token);
                var apiOnline = values.ContainsKey("online") && Convert.ToBoolean(values["online"]);
                // A missing players entry throws and drops to the outer catch, which marks
                // everything offline.
                int count = Convert.ToInt32(values["players"]);
                Text("Population", "Room 1 · " + count + " pemain online");
                // Fewer than 32 players reads LOW, 32 to 95 MID and 96 or more HIGH; e.g. 40 gives
                // MID.
                Text("ServerLoad", count < 32 ? "LOW" : count < 96 ? "MID" : "HIGH");
                // Replaces the texts ShowNotes displays, but only when the status carries a
                // release object.
                if (values["release"] is Dictionary<string, object> release) { patchTitle = Convert.ToString(release["title"]); patchNotes = Convert.ToString(release["notes"]); }
                long gatewayMs;
                // A failed probe affects only the online indicator and ping text; population and
                // notes stay updated.
                try { gatewayMs = await GatewayAsync(lifetime.Token); apiOnline = apiOnline && gatewayMs >= 0; Text("Ping", gatewayMs + " ms · " + Domain); }
                catch { apiOnline = false; Text("Ping", "Semak sambungan domain game"); }
                Text("ServerOnline", apiOnline ? "ONLINE" : "OFFLINE");
                Text("SystemState", apiOnline ? "ALL SYSTEMS OPERATIONAL" : "CONNECTION REQUIRED");
                E<Ellipse>("StatusDot").Fill = new SolidColorBrush(apiOnline ? Color.FromRgb(103, 215, 164) : Color.FromRgb(225, 164, 82));
            }
            catch { Text("ServerOnline", "OFFLINE"); Text("Population", "Room 1 · Tidak dapat dicapai"); Text("SystemState", "CONNECTION REQUIRED"); }
        }
    }
}
