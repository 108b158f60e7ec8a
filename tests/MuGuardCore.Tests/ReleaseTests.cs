using System.Text;
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;
using MuGuard.Core.Updating;

namespace MuGuard.Core.Tests;

public class ReleaseTests
{
    private static readonly SigningKeyPair Key = SigningKeyPair.Generate();

    [Fact]
    public async Task BuildsTheManifestOfAFolderWithIgnoreAndClientCheckRules()
    {
        using var client = new TestFolder();
        client.Write("main.exe", "game");
        client.Write("Data/World1/terrain.att", "terrain");
        client.Write("logs/today.log", "log");
        var rules = new ReleaseRules(["*.log"], ["Data/**"]);

        var manifest = await ManifestBuilder.BuildAsync(client.Root, "2026.05.1", "main.exe", rules);

        Assert.Equal(["Data/World1/terrain.att", "main.exe"], manifest.Entries.Select(e => e.Path));
        Assert.True(manifest.Find("data/world1/TERRAIN.att")!.ClientChecked);
        var game = manifest.Find("main.exe")!;
        Assert.False(game.ClientChecked);
        Assert.Equal(4, game.Size);
        Assert.Equal(await FileHasher.HashAsync(client.Combine("main.exe")), game.Sha256);
    }

    [Fact]
    public async Task PublishesObjectsByHashAndASignedManifestThatReadsBack()
    {
        using var client = new TestFolder();
        using var release = new TestFolder();
        client.Write("a.txt", "same");
        client.Write("My Data/b.txt", "same");
        client.Write("c.txt", "other");
        var manifest = await ManifestBuilder.BuildAsync(client.Root, "1.0", null, new ReleaseRules([], []));

        // Two files with one content share one object.
        Assert.Equal(2, ReleasePublisher.Publish(client.Root, manifest, Key.PrivateKeyPem, release.Root));
        Assert.Equal(0, ReleasePublisher.Publish(client.Root, manifest, Key.PrivateKeyPem, release.Root));

        var entry = manifest.Find("My Data/b.txt")!;
        using (var compressed = File.OpenRead(release.Combine(ReleaseLayout.GetObjectPath(entry.Sha256))))
        using (var reader = new StreamReader(ObjectCompression.Decompress(compressed)))
        {
            Assert.Equal("same", reader.ReadToEnd());
        }

        var text = File.ReadAllBytes(release.Combine(ReleaseLayout.ManifestFile));
        var signed = SignedManifest.Verify(text, File.ReadAllBytes(release.Combine(ReleaseLayout.SignatureFile)), Key.PublicKeyBase64);
        Assert.Equal(manifest.ToText(), signed.Manifest.ToText());
        Assert.Equal(Encoding.UTF8.GetString(text), signed.Manifest.ToText());
    }

    [Fact]
    public void ANewKeyPairSignsAndVerifiesWhileAnotherKeyOrOtherDataDoesNot()
    {
        var data = Encoding.UTF8.GetBytes("MUGUARD-MANIFEST 1\nversion 1\n");
        var signature = ManifestSignature.Sign(data, Key.PrivateKeyPem);

        Assert.True(ManifestSignature.Verify(data, signature, Key.PublicKeyBase64));
        Assert.False(ManifestSignature.Verify(data, signature, SigningKeyPair.Generate().PublicKeyBase64));
        Assert.False(ManifestSignature.Verify(Encoding.UTF8.GetBytes("MUGUARD-MANIFEST 1\nversion 2\n"), signature, Key.PublicKeyBase64));
    }

    [Fact]
    public void AManifestWhoseSignatureDoesNotMatchIsRefusedBeforeParsing()
    {
        var text = Encoding.UTF8.GetBytes("not a manifest");
        var signature = ManifestSignature.Sign(Encoding.UTF8.GetBytes("something else"), Key.PrivateKeyPem);

        Assert.Throws<InvalidDataException>(() => SignedManifest.Verify(text, signature, Key.PublicKeyBase64));
    }

    [Fact]
    public async Task AReleaseMadeByTheNet10BuildVerifiesAndDecompressesOnEveryTarget()
    {
        var fixture = Path.Combine(AppContext.BaseDirectory, "Fixture");
        using var game = new TestFolder();
        var updater = new GameUpdater(new FolderReleaseSource(fixture), game.Root, File.ReadAllText(Path.Combine(fixture, "public.txt")).Trim());

        var signed = await updater.FetchManifestAsync(CancellationToken.None);
        await updater.DownloadAsync(signed.Manifest.Entries, null, CancellationToken.None);

        Assert.Equal("Hello from the .NET 10 build\n", File.ReadAllText(game.Combine("hello.txt")));
    }
}
