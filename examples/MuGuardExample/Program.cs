// The library's example: a key pair, a release published from a client folder, and a game folder
// updated from that release.
//   keygen  <private key.pem> <public key.txt>
//   publish <client folder> <version> <private key.pem> <release folder>
//           [--launcher <path>] [--ignore <glob>]... [--check <glob>]...
//   update  <release folder> <game folder> <public key.txt> [--full]
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;
using MuGuard.Core.Updating;

switch (args.FirstOrDefault())
{
    case "keygen" when args.Length == 3:
        var pair = SigningKeyPair.Generate();
        File.WriteAllText(args[1], pair.PrivateKeyPem);
        File.WriteAllText(args[2], pair.PublicKeyBase64);
        Console.WriteLine($"Key pair written: {args[1]} (keep it secret), {args[2]}");
        return 0;

    case "publish" when args.Length >= 5:
        var rules = new ReleaseRules(Options("--ignore"), Options("--check"));
        var manifest = await ManifestBuilder.BuildAsync(args[1], args[2], Options("--launcher").LastOrDefault(), rules);
        var compressed = ReleasePublisher.Publish(args[1], manifest, File.ReadAllText(args[3]), args[4]);
        Console.WriteLine($"Release {manifest.Version}: {manifest.Entries.Count} files, {compressed} new objects in {args[4]}");
        return 0;

    case "update" when args.Length >= 4:
        var updater = new GameUpdater(new FolderReleaseSource(args[1]), args[2], File.ReadAllText(args[3]).Trim());
        var signed = await updater.FetchManifestAsync(CancellationToken.None);
        var outdated = await updater.FindOutdatedAsync(signed.Manifest.Entries, args.Contains("--full"), null, CancellationToken.None);
        await updater.DownloadAsync(outdated, null, CancellationToken.None);
        updater.SaveLocalManifest(signed);
        Console.WriteLine($"Release {signed.Manifest.Version} installed in {args[2]}: {outdated.Count} files downloaded");
        return 0;

    default:
        Console.Error.WriteLine("usage: keygen | publish | update (see the top of Program.cs or the README)");
        return 2;
}

// The values that follow each use of an option, e.g. every glob after "--ignore".
IEnumerable<string> Options(string name) =>
    args.Select((value, index) => (value, index)).Where(a => a.index > 0 && args[a.index - 1] == name).Select(a => a.value);
