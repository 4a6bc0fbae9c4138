/*
 * Launches the built stubs/Server with dotnet against a temp data folder of its own, and returns
 * once port 443 accepts a connection. Tests then swap the served content with Serve or
 * ServeArchive without restarting, since the server reads the folder on each request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BrateRio.Tests
{
    // Starts the stand-in of the DORVOLIN server (stubs/Server) on a fresh data folder, and ends it after.
    public sealed class StandIn : IDisposable
    {
        public static readonly string Project = FindProject();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "BrateRioData-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public StandIn()
        {
            Directory.CreateDirectory(Data);
            // With tests built to bin/Release/<framework>/, the base folder's parent is named
            // Release, so the server is taken from stubs/Server/bin/Release/net10.0.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string dll = Path.Combine(Project, "stubs", "Server", "bin", configuration, "net10.0", "Server.dll");
            // The working directory is the project root because the server reads its certificate
            // from the relative path stubs/cert.
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + Data + "\"") { WorkingDirectory = Project, UseShellExecute = false });
            // Probes every 100 ms. The filter lets the SocketException through once i reaches 300,
            // so startup fails after 301 tries, about 30 seconds.
            for (int i = 0; ; i++)
            {
                try { using (var probe = new TcpClient("127.0.0.1", 443)) return; }
                catch (SocketException) when (i < 300) { Thread.Sleep(100); }
            }
        }

        static string FindProject()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "BrateRio.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        // Empties the data folder, then writes the given files into it.
        public void Serve(Dictionary<string, string> files)
        {
            Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            foreach (var file in files) Write(Path.Combine(Data, file.Key), file.Value);
        }

        public void ServeArchive(Dictionary<string, string> entries)
        {
            // Clears the folder first, so cso.zip is the only file served. Disposing each
            // StreamWriter flushes its entry before the archive closes.
            Serve(new Dictionary<string, string>());
            using (var zip = ZipFile.Open(Path.Combine(Data, "cso.zip"), ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open())) writer.Write(entry.Value);
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Gives only a unique path; nothing exists until a Write targets it.
        /// </summary>
        public static string Folder() { return Path.Combine(Path.GetTempPath(), "BrateRioClient-" + Guid.NewGuid().ToString("N")); }

        public void Dispose()
        {
            // Waiting for the exit frees the port and the server's hold on its files before the
            // data folder is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// Binds the name used by [Collection("server")] to one StandIn shared by every class in that
    /// collection.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<StandIn> { }
}
