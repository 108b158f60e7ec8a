using MuGuard.Core.Manifests;
using MuGuard.Core.Settings;

namespace MuGuard.Core.Tests;

public class RulesTests
{
    private const string Hash = "5b202290af1d22ae39e0e68b38598dd23ac95adba1b7c8de29fcc09a14399db9";
    private const string Head = "MUGUARD-MANIFEST 1\nversion 1\n";

    [Fact]
    public void ParsesCrlfTextWithSpacedPathsAndWritesItBackAsLf()
    {
        var text = $"MUGUARD-MANIFEST 1\r\nversion 2026.05.1\r\nlauncher Launcher.exe\r\n\r\nfile {Hash} 0 - Launcher.exe\r\nfile {Hash} 10 c My Data/a b.dat\r\n";

        var manifest = Manifest.Parse(text);

        Assert.Equal("2026.05.1", manifest.Version);
        Assert.True(manifest.Find("my data/A B.dat")!.ClientChecked);
        Assert.Equal(10, manifest.Find("My Data/a b.dat")!.Size);
        Assert.Equal(text.Replace("\r", "").Replace("\n\n", "\n"), manifest.ToText());
    }

    [Theory]
    [InlineData("")]
    [InlineData("MUGUARD-MANIFEST 2\nversion 1\n")]
    [InlineData("MUGUARD-MANIFEST 1\n")]
    [InlineData("MUGUARD-MANIFEST 1\nversion \n")]
    [InlineData(Head + "name x\n")]
    [InlineData(Head + "file " + Hash + " 1 -\n")]
    [InlineData(Head + "file 5B202290AF1D22AE39E0E68B38598DD23AC95ADBA1B7C8DE29FCC09A14399DB9 1 - a\n")]
    [InlineData(Head + "file " + Hash + " -1 - a\n")]
    [InlineData(Head + "file " + Hash + " 1 x a\n")]
    [InlineData(Head + "file " + Hash + " 1 - ../a\n")]
    [InlineData(Head + "file " + Hash + " 1 - a/ b\n")]
    [InlineData(Head + "file " + Hash + " 1 - a//b\n")]
    [InlineData(Head + "file " + Hash + " 1 - /a\n")]
    [InlineData(Head + "file " + Hash + " 1 - C:/a\n")]
    [InlineData(Head + "file " + Hash + " 1 - a\\b\n")]
    [InlineData(Head + "file " + Hash + " 1 - a\nfile " + Hash + " 1 - A\n")]
    [InlineData(Head + "launcher b.exe\nfile " + Hash + " 1 - a\n")]
    [InlineData(Head + "launcher ../b.exe\n")]
    public void RefusesMalformedManifests(string text)
    {
        Assert.Throws<ManifestFormatException>(() => Manifest.Parse(text));
    }

    [Fact]
    public void APathThatWouldLeaveTheFolderIsRefused()
    {
        Assert.Throws<ManifestFormatException>(() => RelativePath.ToLocal(Path.GetTempPath(), "a/../../b"));
        Assert.Throws<ManifestFormatException>(() => new Manifest("a b", null, []));
    }

    [Theory]
    [InlineData("*.log", "logs/a.log", true)]
    [InlineData("*.log", "A.LOG", true)]
    [InlineData("*.log", "a.log.bak", false)]
    [InlineData("Data/*", "Data/World1/a.att", false)]
    [InlineData("Data/**", "Data/World1/a.att", true)]
    [InlineData("Data/*.bmd", "Old/Data/a.bmd", false)]
    [InlineData("?.txt", "ab.txt", false)]
    [InlineData("a.b", "axb", false)]
    public void GlobsMatchNamesAtAnyDepthAndPathsFromTheRoot(string pattern, string path, bool expected)
    {
        Assert.Equal(expected, new GlobPattern(pattern).IsMatch(path));
    }

    [Fact]
    public void GameSettingsSaveAndLoadKeepingUnknownSectionsAndComments()
    {
        using var game = new TestFolder();
        game.Write(GameSettings.FileName, "; written by the game\n[Window]\nWidth = 800\nWindowed=2\n\n[Network]\nHost=example\n[Audio]\nSoundVolume=15\nMusicVolume=x\n");

        var settings = GameSettings.Load(game.Root);
        Assert.Equal((800, 768, true), (settings.Width, settings.Height, settings.Windowed));
        Assert.Equal((10, 5), (settings.SoundVolume, settings.MusicVolume));
        settings.Width = 1920;
        settings.Font = GameSettings.Fonts[1].Name;
        settings.Save(game.Root);

        Assert.Equal(
            "; written by the game\r\n[Window]\r\nWidth=1920\r\nWindowed=1\r\nHeight=768\r\n\r\n[Network]\r\nHost=example\r\n"
            + "[Audio]\r\nSoundVolume=10\r\nMusicVolume=5\r\n[Render]\r\nVSync=1\r\n[UI]\r\nModernHud=1\r\nFont=Liberation Sans\r\n",
            File.ReadAllText(game.Combine(GameSettings.FileName)));
        Assert.Equal("Liberation Sans", GameSettings.Load(game.Root).Font);
    }
}
