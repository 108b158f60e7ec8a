/*
 * An HttpListener on a free loopback port serves the release, handling one request at a time on a
 * background loop and recording each path and query in Requests. PublishAsync builds and signs the
 * client folder into Root/release and sets the only version the token service accepts, so
 * publishing again makes a token request for the older version answer 409. Settings and Workflow
 * connect the launcher to this server and to the game folder beside the client folder.
 */
using System.Net;
using System.Net.Sockets;
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;

namespace MuGuard.Launcher.Tests;

/// <summary>
/// A release published from a client folder and served on loopback, as the launcher reads it:
/// the files under /release/, and a token service at /token that answers 409 for any release
/// but the served one. The game folder is beside it.
/// </summary>
internal sealed class TestRelease : IDisposable
{
    /// <summary>
    /// Generated once per test run: releases are signed with its private key, and the settings
    /// carry its public key.
    /// </summary>
    private static readonly SigningKeyPair Key = SigningKeyPair.Generate();
    private readonly HttpListener _listener = new();
    private string _version = "";

    /// <summary>Keeps the launcher's own data (accounts, preferences, log) out of the user's folder.</summary>
    static TestRelease()
    {
        var folder = Path.Combine(Path.GetTempPath(), "muguard-tests-" + Guid.NewGuid().ToString("N"));
        // The launcher's data is then expected in a MuLauncher folder under this redirected
        // location.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        UserData = Path.Combine(folder, "MuLauncher");
    }

    public static string UserData { get; }

    public TestRelease()
    {
        // Binding port 0 lets the system pick a free port, which is then released so HttpListener
        // can use it in its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        // The serve loop runs in the background until Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    public Uri Address { get; }

    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "muguard-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Client => Path.Combine(Root, "client");

    /// <summary>
    /// The folder is created on every read, so it exists before the workflow uses it.
    /// </summary>
    public string Game => Directory.CreateDirectory(Path.Combine(Root, "game")).FullName;

    public List<string> Requests { get; } = [];

    public LauncherSettings Settings(string gameExecutable = "main.exe", Uri? tokenUrl = null, Uri? siteUrl = null) =>
        new(new Uri(Address, "release/"), gameExecutable, "connect", tokenUrl, Key.PublicKeyBase64, null, 2, siteUrl);

    public LauncherWorkflow Workflow(HttpClient http, LauncherSettings? settings = null) =>
        new(settings ?? Settings(), Game, Path.Combine(Game, "MuGuardLauncher.exe"), http);

    public void Write(string path, string content)
    {
        var file = Path.Combine(Client, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public async Task PublishAsync(string version)
    {
        var manifest = await ManifestBuilder.BuildAsync(Client, version, null, new ReleaseRules([], []));
        // The output goes to Root/release, which the server serves under /release/.
        ReleasePublisher.Publish(Client, manifest, Key.PrivateKeyPem, Path.Combine(Root, "release"));
        // From here on, only this version gets a token.
        _version = version;
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // The leading slash is stripped so the path maps onto Root: /release/x reads
            // Root/release/x.
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // Additions to Requests are made under a lock on the list itself.
            lock (Requests)
            {
                Requests.Add(context.Request.Url.PathAndQuery);
            }
            var file = Path.Combine(Root, path);
            byte[] body;
            if (path == "token")
            {
                // The body is read as name=value, and the value is the release asked for: asking
                // for 1.0 while 1.0 is served gives 200 with token-1.0, and while 1.1 is served it
                // gives 409.
                var release = new StreamReader(context.Request.InputStream).ReadToEnd().Split('=')[1];
                context.Response.StatusCode = release == _version ? 200 : 409;
                body = System.Text.Encoding.UTF8.GetBytes("token-" + release);
            }
            else if (path == "Launcher")
            {
                body = System.Text.Encoding.UTF8.GetBytes("<p>The launcher page</p>");
            }
            else if (path.StartsWith("release/", StringComparison.Ordinal) && File.Exists(file))
            {
                body = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
                body = [];
            }
            // The status code is set before the body is written, and Close ends the response.
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
