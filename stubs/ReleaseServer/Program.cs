// STAND-IN for the game's own servers, which are not rebuilt here. One program on this machine's
// loopback, on the addresses the launcher's build settings name by default:
//   /release/...  the files of a release folder (manifest.txt, manifest.sig, objects/...) as they lie;
//   POST /token   the token service: a fresh random token for the release named in the served
//                 manifest.txt, 409 Conflict ("outdated") for any other release;
//   /Launcher     the site's launcher page, showing the pending release of its `release` query;
//   GamePort      a TCP port standing for the game server: it accepts connections and closes them.
// Run: dotnet run --project stubs/ReleaseServer -- --Release=<release folder>
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.FileProviders;
using MuGuard.Core.Manifests;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5280");
var app = builder.Build();
var releaseFolder = Path.GetFullPath(app.Configuration["Release"] ?? throw new ArgumentException("--Release=<folder> is missing"));
var gamePort = app.Configuration.GetValue("GamePort", 5281);

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(releaseFolder),
    RequestPath = "/release",
    ServeUnknownFileTypes = true,
});

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var current = Manifest.Parse(await File.ReadAllTextAsync(Path.Combine(releaseFolder, ReleaseLayout.ManifestFile))).Version;
    return form["release"] == current
        ? Results.Text(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)))
        : Results.Conflict("The release is outdated");
});

app.MapGet("/Launcher", (string? release) => Results.Content(
    "<html><body><h1>Realm of Embers</h1><p>News of the realm: the stand-in site page.</p>"
    + (release is null ? "" : $"<p>Version {WebUtility.HtmlEncode(release)} is ready to install.</p>")
    + "</body></html>", "text/html", Encoding.UTF8));

var gameServer = new TcpListener(IPAddress.Loopback, gamePort);
gameServer.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using var connection = await gameServer.AcceptTcpClientAsync();
    }
});

app.Run();
