/*
 * These tests run the real launcher window on the shared UI thread against a TestRelease, clicking
 * its buttons and reading its private fields by reflection while polling until the expected state
 * appears. The first test installs, checks the version label, the site request and the site panel,
 * then plays and reads back the token the game received. The second starts a release check, lets
 * Repair install a newer release while that check is still pending, and checks that the window
 * ends on that release, ready to play.
 */
using System.Diagnostics;
using System.Reflection;

namespace MuGuard.Launcher.Tests;

public class LauncherFormTests
{
    [Fact]
    public async Task TheWindowOffersInstallThenPlaysAndShowsTheSitePageWithThePendingRelease()
    {
        using var release = new TestRelease();
        using var http = new HttpClient();
        release.Write("game.sh", "#!/bin/sh\necho \"$MUGUARD_LAUNCH_TOKEN\" > started.txt\n");
        await release.PublishAsync("1.0");
        // The token URL and the site URL both point at the test server, whose token service
        // answers only for the served release.
        var settings = release.Settings("game.sh", new Uri(release.Address, "token"), release.Address);

        await UiThread.RunAsync(async () =>
        {
            using var form = new LauncherForm(release.Workflow(http, settings));
            form.Show();
            var play = Field<ThemedButton>(form, "_play");

            await UntilAsync(() => play.Enabled && play.Text == "INSTALL");
            play.PerformClick();
            await UntilAsync(() => play.Enabled && play.Text == "PLAY");
            Assert.Equal("Version 1.0", Field<Label>(form, "_version").Text);
            // Showing the site page requested /Launcher with the installed release in the query.
            Assert.Contains("/Launcher?release=1.0", release.Requests);
            Assert.True(Field<SitePanel>(form, "_site").Controls[0].Visible);

            // The script is written as plain text, so it is made executable before Play starts it.
            Process.Start("chmod", "+x " + Path.Combine(release.Game, "game.sh")).WaitForExit();
            play.PerformClick();
            var started = Path.Combine(release.Game, "started.txt");
            await UntilAsync(() => File.Exists(started));
            // The script echoes the launch token it received, and the server's token for release
            // 1.0 is token-1.0.
            Assert.Equal("token-1.0", File.ReadAllText(started).Trim());
            form.Close();
        });
    }

    [Fact]
    public async Task AReleaseCheckThatReturnsDuringRepairDoesNotOfferTheReleaseRepairInstalled()
    {
        using var release = new TestRelease();
        using var http = new HttpClient();
        release.Write("game.sh", "");
        await release.PublishAsync("1.0");

        await UiThread.RunAsync(async () =>
        {
            using var form = new LauncherForm(release.Workflow(http, release.Settings("game.sh")));
            form.Show();
            var play = Field<ThemedButton>(form, "_play");
            var repair = Field<ThemedButton>(form, "_repair");
            await UntilAsync(() => play.Enabled && play.Text == "INSTALL");
            play.PerformClick();
            await UntilAsync(() => repair.Enabled && play.Text == "PLAY");

            // The check (as on window activation) awaits the manifest while Repair installs 1.1.
            await release.PublishAsync("1.1");
            // The private CheckReleaseAsync is invoked as window activation would call it, with a
            // null argument, and its task is kept so that it is still pending when Repair starts.
            var check = (Task)typeof(LauncherForm).GetMethod("CheckReleaseAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(form, [null])!;
            repair.PerformClick();
            await check;
            // After both finish, the label shows 1.1 and Play stays enabled as PLAY rather than
            // offering an update.
            await UntilAsync(() => repair.Enabled && Field<Label>(form, "_version").Text == "Version 1.1");
            Assert.Equal("PLAY", play.Text);
            Assert.True(play.Enabled);
            form.Close();
        });
    }

    /// <summary>
    /// Reads a private instance field by name; if no field has that name, GetField returns null and
    /// the call fails.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Polls every 50 ms for up to 200 tries, about ten seconds, then asserts so that a condition
    /// never met fails the test; awaiting the delay lets the window keep handling messages in
    /// between.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }
}
