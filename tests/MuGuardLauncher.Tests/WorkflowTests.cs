/*
 * These tests drive LauncherWorkflow from start to finish against a TestRelease, with progress
 * reporters that report nowhere. The first test installs, checks the start state, shows a quick
 * update missing same-size damage that Repair's full check finds, and sees a newly published
 * release from both the running workflow and a restarted one. The second starts a shell-script
 * game with a launch token and an auto login, then sees the token refused once a newer release is
 * published.
 */
using System.Diagnostics;
using MuGuard.Core.Launching;
using MuGuard.Core.Updating;

namespace MuGuard.Launcher.Tests;

public class WorkflowTests
{
    /// <summary>
    /// These progress objects have no handler, so every report is dropped.
    /// </summary>
    private static readonly IProgress<UpdateProgress> NoProgress = new Progress<UpdateProgress>();
    private static readonly IProgress<string> NoStatus = new Progress<string>();

    [Fact]
    public async Task InstallsThenOffersPlayThenAnUpdateAndRepairsADamagedFile()
    {
        using var release = new TestRelease();
        using var http = new HttpClient();
        release.Write("main.exe", "game");
        release.Write("Data/World1.bmd", new string('w', 2000));
        await release.PublishAsync("1.0");
        var workflow = release.Workflow(http);
        var none = CancellationToken.None;

        // Before any install the state is NotInstalled, yet the available release is already
        // known.
        Assert.Equal(StartState.NotInstalled, await workflow.PrepareAsync(NoProgress, NoStatus, none));
        Assert.Equal("1.0", workflow.AvailableRelease);
        Assert.Null(workflow.InstalledRelease);
        Assert.True(await workflow.UpdateAsync(false, NoProgress, NoStatus, none));
        Assert.Equal("1.0", workflow.InstalledRelease);
        Assert.Equal(StartState.Play, await workflow.PrepareAsync(NoProgress, NoStatus, none));

        // Same size and time: only the full check of Repair sees it.
        var world = Path.Combine(release.Game, "Data/World1.bmd");
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(world, time);
        // A quick update after pinning the time fetches nothing, so this size and time become what
        // the next quick update accepts.
        Assert.True(await workflow.UpdateAsync(false, NoProgress, NoStatus, none));
        File.WriteAllText(world, new string('x', 2000));
        File.SetLastWriteTimeUtc(world, time);
        // Same size and same time, so the quick update keeps the damaged content.
        Assert.True(await workflow.UpdateAsync(false, NoProgress, NoStatus, none));
        Assert.StartsWith("x", File.ReadAllText(world));
        // True runs Repair's full check, which restores the released content.
        Assert.True(await workflow.UpdateAsync(true, NoProgress, NoStatus, none));
        Assert.Equal(new string('w', 2000), File.ReadAllText(world));

        release.Write("main.exe", "game 2");
        await release.PublishAsync("1.1");
        // The running workflow sees 1.1 without installing it.
        Assert.Equal("1.1", await workflow.FindNewReleaseAsync(none));
        // A new workflow on the same game folder reads the installed 1.0 from disk and reports
        // that an update is available.
        var restarted = release.Workflow(http);
        Assert.Equal(StartState.UpdateAvailable, await restarted.PrepareAsync(NoProgress, NoStatus, none));
        Assert.Equal("1.0", restarted.InstalledRelease);
    }

    [Fact]
    public async Task StartsTheGameWithALaunchTokenAndTheAutoLoginOnlyForTheCurrentRelease()
    {
        using var release = new TestRelease();
        using var http = new HttpClient();
        release.Write("game.sh", "#!/bin/sh\necho \"$MUGUARD_LAUNCHER $MUGUARD_LAUNCH_TOKEN $MUGUARD_AUTO_LOGIN $*\" > started.txt\n");
        await release.PublishAsync("1.0");
        var workflow = release.Workflow(http, release.Settings("game.sh", new Uri(release.Address, "token")));
        var none = CancellationToken.None;

        // Before anything is installed there is no game to start.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.StartGameAsync(null, none));
        await workflow.UpdateAsync(false, NoProgress, NoStatus, none);
        // The script is written as plain text, so it is made executable before it is started.
        Process.Start("chmod", "+x " + Path.Combine(release.Game, "game.sh")).WaitForExit();
        await workflow.StartGameAsync("sealed-login", none);

        var started = Path.Combine(release.Game, "started.txt");
        // The game runs as its own process, so the test waits up to 100 × 50 ms for its output
        // file.
        for (var i = 0; i < 100 && !File.Exists(started); i++)
        {
            await Task.Delay(50);
        }
        // The game sees MUGUARD_LAUNCHER as 1, the token for 1.0, the sealed login that was passed
        // in, and connect as its argument.
        Assert.Equal("1 token-1.0 sealed-login connect", File.ReadAllText(started).Trim());

        await release.PublishAsync("1.1");
        // Once 1.1 is served, the token service answers 409 for the installed 1.0, and the
        // workflow turns that into a LaunchTokenException that asks for an update.
        var outdated = await Assert.ThrowsAsync<LaunchTokenException>(() => workflow.StartGameAsync(null, none));
        Assert.True(outdated.UpdateRequired);
    }
}
