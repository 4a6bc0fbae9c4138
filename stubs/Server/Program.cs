// Stand-in for the DORVOLIN server, which can't be had here: not the real server, only what the launcher calls.
// HTTPS on 127.0.0.1:443 for playserver.example, portal.example and download.portal.example, and the game gateway on TCP 7451.
// It serves the data folder named on its command line, read afresh on every request (see README.md for its layout).
// Run it from the project's root, after stubs/setup.sh: dotnet run --project stubs/Server -- DATA
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Answers the launcher's calls from files in the data folder. Accounts are kept only in memory, in
// a set that ignores case. The player count is the number of open gateway connections. The
// manifest's first line is KFXPATCH1 followed by the lowercase MD5 of the rows after it. Blobs are
// found by SHA-256, and the patch folder is hashed again on every lookup.
string data = Path.GetFullPath(args[0]), patch = Path.Combine(data, "patch"), archive = Path.Combine(data, "cso.zip");
var accounts = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
int players = 0;

var gateway = new TcpListener(IPAddress.Loopback, 7451);
gateway.Start();
_ = Task.Run(async () =>
{
    byte[] greeting = Encoding.ASCII.GetBytes("DORVOLIN stand-in gateway, Room 1 ready.".PadRight(44));
    while (true)
    {
        var client = await gateway.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            Interlocked.Increment(ref players);
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    await stream.WriteAsync(greeting);
                    var buffer = new byte[256];
                    while (await stream.ReadAsync(buffer) > 0) { }
                }
            }
            catch (IOException) { }
            finally { Interlocked.Decrement(ref players); }
        });
    }
});

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine("stubs", "cert", "server.crt"), Path.Combine("stubs", "cert", "server.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

string Read(string name) => File.Exists(Path.Combine(data, name)) ? File.ReadAllText(Path.Combine(data, name)) : null;
string Hash(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
List<(string Path, string Hash, long Size)> Files() => !Directory.Exists(patch) ? new() :
    Directory.EnumerateFiles(patch, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
        .Select(file => (Path.GetRelativePath(patch, file).Replace('\\', '/'), Hash(file), new FileInfo(file).Length)).ToList();

app.MapGet("/", () => Results.Content("<h1>DORVOLIN Games</h1>", "text/html"));
app.MapGet("/api/status", () => Results.Json(new { online = true, players, release = JsonNode.Parse(Read("release.json") ?? "null") }));
app.MapGet("/api/news", () => Results.Content(Read("news.json") ?? "{\"news\": []}", "application/json"));
app.MapPost("/api/register", (Account account) =>
{
    if (account.username == null || !Regex.IsMatch(account.username, "^[A-Za-z0-9_]{4,16}$"))
        return Results.BadRequest(new { detail = "Username mesti 4 hingga 16 huruf, nombor atau _." });
    if (account.password == null || account.password.Length < 8 || account.password.Length > 72)
        return Results.BadRequest(new { detail = "Password mesti 8 hingga 72 aksara." });
    if (!accounts.TryAdd(account.username, true))
        return Results.Conflict(new { detail = "Username sudah digunakan." });
    return Results.Ok(new { username = account.username });
});
app.MapGet("/patch/manifest.tsv", () =>
{
    string rows = string.Concat(Files().Select(file => file.Hash + "\t" + file.Size + "\t" + file.Path + "\n"));
    return Results.Text("KFXPATCH1\t" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(rows))) + "\n" + rows, "text/tab-separated-values");
});
app.MapGet("/patch/blobs/{sha256}", (string sha256) =>
{
    var file = Files().FirstOrDefault(row => row.Hash == sha256.ToLowerInvariant());
    return file.Path == null ? Results.NotFound() : Results.File(Path.Combine(patch, file.Path), "application/octet-stream");
});
app.MapGet("/assets/client-installer.json", () =>
{
    if (!File.Exists(archive)) return Results.NotFound();
    using var zip = ZipFile.OpenRead(archive);
    return Results.Json(new { url = "https://download.portal.example/cso.zip", sha256 = Hash(archive), size = new FileInfo(archive).Length, unpacked = zip.Entries.Sum(entry => entry.Length) });
});
app.MapGet("/cso.zip", () => File.Exists(archive) ? Results.File(archive, "application/zip", enableRangeProcessing: true) : Results.NotFound());
app.Run();

record Account(string username, string password);
