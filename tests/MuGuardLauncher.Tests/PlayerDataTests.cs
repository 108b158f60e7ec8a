/*
 * Each test works in the launcher's user data folder, which TestRelease's static constructor moves
 * under the temporary path. Accounts are reloaded from disk to check what was kept. The settings
 * test runs on the UI thread and reads back the config.ini the dialog wrote, and the log test
 * fills the log first to see it moved aside.
 */
using System.Security.Cryptography;
using System.Text;

namespace MuGuard.Launcher.Tests;

/// <summary>What the launcher keeps for the player: accounts, settings, preferences, the log.</summary>
public class PlayerDataTests
{
    /// <summary>
    /// Reading this property runs TestRelease's static constructor, which redirects XDG_DATA_HOME
    /// before any store is loaded.
    /// </summary>
    private static string UserData => TestRelease.UserData;

    [Fact]
    public void SavedAccountsAreAddedProtectedHandedToTheGameAndRemoved()
    {
        var store = AccountStore.Load();
        store.Add("hero", "first");
        // The login differs from hero only in case, so it replaces hero and its password.
        store.Add("HERO", "p@ss word");
        store.Add("mage", "spell");
        // The password is not stored as plain text in accounts.json.
        Assert.DoesNotContain("p@ss word", File.ReadAllText(Path.Combine(UserData, "accounts.json")));

        var reloaded = AccountStore.Load();
        // The replaced login keeps its first place but takes the new spelling, and the account
        // added last becomes the last login.
        Assert.Equal(["HERO", "mage"], reloaded.Logins);
        Assert.Equal("mage", reloaded.LastLogin);
        // The auto login is base64 of data sealed with ProtectedData for the current user with the
        // MuGuard.AutoLogin entropy; unsealed it reads login, newline, password, and the lookup
        // ignores case.
        var sealedLogin = ProtectedData.Unprotect(
            Convert.FromBase64String(reloaded.GetAutoLogin("hero")!), Encoding.UTF8.GetBytes("MuGuard.AutoLogin"), DataProtectionScope.CurrentUser);
        Assert.Equal("HERO\np@ss word", Encoding.UTF8.GetString(sealedLogin));
        Assert.Null(reloaded.GetAutoLogin("nobody"));

        reloaded.SetLastLogin("hero");
        // Removal also ignores case, and removing the account that is the last login clears
        // LastLogin.
        reloaded.Remove("Hero");
        Assert.Equal(["mage"], AccountStore.Load().Logins);
        Assert.Null(AccountStore.Load().LastLogin);
    }

    [Fact]
    public Task TheSettingsDialogWritesConfigIniAndTheCloseAfterPlayPreference() => UiThread.RunAsync(() =>
    {
        var game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "muguard-" + Guid.NewGuid().ToString("N"))).FullName;
        // The file starts with a 640 × 480 window and an unrelated [Extra] section that must
        // survive the save.
        File.WriteAllText(Path.Combine(game, "config.ini"), "[Window]\nWidth=640\nHeight=480\n[Extra]\nKeep=1\n");
        using var form = new SettingsForm(game, new LauncherPreferences());
        form.Show();

        // The lists are found by their order on the form, and the first one shows the current
        // resolution.
        var lists = form.Controls.OfType<ComboBox>().ToList();
        Assert.Equal("640 × 480", lists[0].SelectedItem);
        lists[2].SelectedIndex = 1;
        form.Controls.OfType<ThemedCheckBox>().Single(c => c.Text.StartsWith("Close")).Checked = true;
        form.Controls.OfType<ThemedSlider>().First().Value = 7;
        form.Controls.OfType<ThemedButton>().Single(b => b.Text == "Save").PerformClick();

        var ini = File.ReadAllText(Path.Combine(game, "config.ini"));
        // The saved file uses CRLF line endings although the original used plain newlines.
        Assert.Contains("Width=640\r\nHeight=480\r\n", ini);
        Assert.Contains("[Extra]\r\nKeep=1\r\n", ini);
        Assert.Contains("SoundVolume=7\r\n", ini);
        Assert.Contains("Font=Liberation Sans\r\n", ini);
        // The close-after-play box is saved to the preferences and read back here from disk.
        Assert.True(LauncherPreferences.Load().CloseAfterPlay);
        Directory.Delete(game, recursive: true);
        return Task.CompletedTask;
    });

    [Fact]
    public void ErrorsAreLoggedForThePlayersReportAndAFullLogIsMovedAside()
    {
        var log = Path.Combine(UserData, "launcher.log");
        Directory.CreateDirectory(UserData);
        // The log starts at 300 KB, which the next write treats as full.
        File.WriteAllText(log, new string('.', 300 * 1024));

        LauncherLog.Error("Play", new InvalidOperationException("the game is missing"));

        // The full log was moved aside whole as launcher.log.old, then the error was written to
        // launcher.log with its source and exception type.
        Assert.Equal(300 * 1024, new FileInfo(log + ".old").Length);
        Assert.Contains("Play: System.InvalidOperationException: the game is missing", File.ReadAllText(log));
    }
}
