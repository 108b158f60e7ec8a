/*
 * Runs the launcher's update-and-play sequence for one game folder. Before touching game files,
 * each sync fetches the signed release manifest through one shared GameUpdater and checks whether
 * the launcher executable itself is out of date. If it is, the check replaces the launcher and
 * starts the new copy instead of going on. Otherwise every game file except the launcher is
 * checked, the outdated ones are downloaded, and the manifest is saved as the installed release.
 * _installedRelease is the shared state: PrepareAsync or UpdateAsync sets it, FindNewReleaseAsync
 * compares against it, and StartGameAsync needs it before it can request a launch token.
 */
using System.ComponentModel;
using System.Diagnostics;
using MuGuard.Core.Launching;
using MuGuard.Core.Manifests;
using MuGuard.Core.Updating;

namespace MuGuard.Launcher;

/// <summary>
/// Everything the launcher does besides drawing, so the window code only reacts to status
/// and progress notifications.
/// </summary>
internal sealed class LauncherWorkflow
{
    private readonly LauncherSettings _settings;
    private readonly string _gameRoot;
    private readonly string _executablePath;
    private readonly HttpClient _httpClient;
    private readonly GameUpdater _updater;
    /// <summary>
    /// Set by PrepareAsync when an older release is found and by UpdateAsync after a completed
    /// sync. While it is null, FindNewReleaseAsync returns null and StartGameAsync throws if a
    /// token URL is configured.
    /// </summary>
    private string? _installedRelease;

    public LauncherWorkflow(
        LauncherSettings settings,
        string gameRoot,
        string executablePath,
        HttpClient httpClient)
    {
        _settings = settings;
        _gameRoot = gameRoot;
        _executablePath = executablePath;
        _httpClient = httpClient;
        // One updater serves every call, bound to the configured update URL, the game root as
        // target folder and the configured public key.
        _updater = new GameUpdater(new HttpReleaseSource(_httpClient, _settings.UpdateUrl), _gameRoot, _settings.PublicKeyBase64);
    }

    /// <summary>The installed release as far as known; null until one is found.</summary>
    public string? InstalledRelease => _installedRelease;

    public string GameRoot => _gameRoot;

    public Uri? SiteUrl => _settings.SiteUrl;

    /// <summary>
    /// What the player is shown and which button is active.
    /// </summary>
    public async Task<StartState> PrepareAsync(
        IProgress<UpdateProgress> progress,
        IProgress<string> status,
        CancellationToken cancellationToken)
    {
        LauncherSelfUpdate.CleanUp(_executablePath);
        status.Report("Checking for updates…");
        var signed = await _updater.FetchManifestAsync(cancellationToken).ConfigureAwait(false);

        // The launcher check comes before any game-file work. The new copy is started with
        // AfterUpdateArgument, which makes its single-instance check wait up to 30 seconds for
        // this copy to release the mutex.
        if (await LauncherSelfUpdate.IsOutdatedAsync(signed.Manifest, _executablePath, cancellationToken).ConfigureAwait(false))
        {
            status.Report("Updating the launcher…");
            await LauncherSelfUpdate.ReplaceAsync(_updater, signed.Manifest, _executablePath, cancellationToken).ConfigureAwait(false);
            Process.Start(new ProcessStartInfo(_executablePath, SingleInstance.AfterUpdateArgument)
            {
                UseShellExecute = false,
                WorkingDirectory = _gameRoot
            });
            return StartState.LauncherReplaced;
        }

        // The local manifest gives three outcomes: missing gives NotInstalled, a different version
        // gives UpdateAvailable and records the old one, and an equal version goes straight to a
        // quick sync with fullCheck false. Example: local 1.2 and server 1.3 give UpdateAvailable
        // with InstalledRelease 1.2.
        var installed = _updater.LoadLocalManifest()?.Manifest.Version;
        AvailableRelease = signed.Manifest.Version;
        if (installed is null)
        {
            return StartState.NotInstalled;
        }
        if (installed != signed.Manifest.Version)
        {
            _installedRelease = installed;
            return StartState.UpdateAvailable;
        }

        // UpdateAsync returns false only when it replaced the launcher itself, so false maps to
        // LauncherReplaced rather than Play.
        return await UpdateAsync(false, progress, status, cancellationToken).ConfigureAwait(false)
            ? StartState.Play
            : StartState.LauncherReplaced;
    }

    /// <summary>
    /// The release offered by the server; set while preparing.
    /// </summary>
    public string? AvailableRelease { get; private set; }

    /// <summary>
    /// Downloads what is missing or changed. fullCheck verifies what is already there as well;
    /// that is what Repair is for.
    /// </summary>
    public async Task<bool> UpdateAsync(
        bool fullCheck,
        IProgress<UpdateProgress> progress,
        IProgress<string> status,
        CancellationToken cancellationToken)
    {
        LauncherSelfUpdate.CleanUp(_executablePath);
        status.Report("Checking for updates…");
        var signed = await _updater.FetchManifestAsync(cancellationToken).ConfigureAwait(false);
        var manifest = signed.Manifest;

        if (await LauncherSelfUpdate.IsOutdatedAsync(manifest, _executablePath, cancellationToken).ConfigureAwait(false))
        {
            status.Report("Updating the launcher…");
            await LauncherSelfUpdate.ReplaceAsync(_updater, manifest, _executablePath, cancellationToken).ConfigureAwait(false);
            Process.Start(new ProcessStartInfo(_executablePath, SingleInstance.AfterUpdateArgument)
            {
                UseShellExecute = false,
                WorkingDirectory = _gameRoot
            });
            // false means a new launcher process was started; no game files were checked and the
            // local manifest was left as it was.
            return false;
        }

        // The launcher's own entry is skipped by case-insensitive path match, since the
        // self-update above handles it; all other entries are checked.
        var files = manifest.Entries
            .Where(e => !string.Equals(e.Path, manifest.LauncherPath, StringComparison.OrdinalIgnoreCase));
        status.Report("Checking game files…");
        var outdated = await _updater.FindOutdatedAsync(files, fullCheck, progress, cancellationToken).ConfigureAwait(false);
        if (outdated.Count > 0)
        {
            status.Report($"Downloading {outdated.Count} files…");
            await _updater.DownloadAsync(outdated, progress, cancellationToken).ConfigureAwait(false);
        }

        // Saved only after the downloads return without throwing. A failed or cancelled download
        // therefore leaves the previous local manifest, and PrepareAsync still sees the old
        // version.
        _updater.SaveLocalManifest(signed);
        _installedRelease = manifest.Version;
        status.Report("Ready to play");
        return true;
    }

    /// <summary>
    /// A different signed release for the already installed one, or null while they match.
    /// </summary>
    public async Task<string?> FindNewReleaseAsync(CancellationToken cancellationToken)
    {
        // With no known installed release there is nothing to compare, so no request is made.
        // Example: installed 1.2 and server 1.2 give null; server 1.3 gives "1.3".
        var installed = _installedRelease;
        if (installed is null)
        {
            return null;
        }
        var signed = await _updater.FetchManifestAsync(cancellationToken).ConfigureAwait(false);
        return signed.Manifest.Version == installed ? null : signed.Manifest.Version;
    }

    /// <summary>
    /// The game started by this launcher, by executable path. Any other process with the same
    /// name is not taken into account.
    /// </summary>
    public bool IsGameRunning
    {
        get
        {
            // Processes are found by file name without extension, then kept only if their main
            // module resolves to this full path, so a copy run from another folder is not counted.
            var expected = Path.GetFullPath(Path.Combine(_gameRoot, _settings.GameExecutable));
            var processName = Path.GetFileNameWithoutExtension(_settings.GameExecutable);
            var processes = Process.GetProcessesByName(processName);
            // Every Process object returned is disposed after the check, matched or not.
            var running = processes.Any(p => !p.HasExited && IsFromPath(p, expected));
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return running;
        }
    }

    private static bool IsFromPath(Process process, string expectedPath)
    {
        try
        {
            var path = process.MainModule?.FileName;
            // A null module path counts as a match, the same as the unreadable-path case below.
            return path is null || string.Equals(Path.GetFullPath(path), expectedPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // Without permission to read the path, the process is counted as the game's.
            return true;
        }
    }

    /// <summary>True while nothing is configured, so the button is not disabled without a reason.</summary>
    public Task<bool> IsServerOnlineAsync(CancellationToken cancellationToken)
    {
        var address = _settings.ServerAddress;
        return address is null ? Task.FromResult(true) : ServerStatus.IsOnlineAsync(address, cancellationToken);
    }

    /// <summary>
    /// Counts every live process with the game's file name in any folder, unlike IsGameRunning; a
    /// MaxGameWindows of zero or less means no limit. Example: a limit of 3 with 2 running gives
    /// true and running = 2, while 3 running gives false.
    /// </summary>
    public bool CanStartAnotherWindow(out int running)
    {
        var processName = Path.GetFileNameWithoutExtension(_settings.GameExecutable);
        var processes = Process.GetProcessesByName(processName);
        running = processes.Count(p => !p.HasExited);
        foreach (var process in processes)
        {
            process.Dispose();
        }
        return _settings.MaxGameWindows <= 0 || running < _settings.MaxGameWindows;
    }

    public int MaxGameWindows => _settings.MaxGameWindows;

    /// <summary>
    /// Starts the game, with a launch token when a token address is configured.
    /// </summary>
    public async Task StartGameAsync(string? autoLogin, CancellationToken cancellationToken)
    {
        // Started directly, without the shell, from the game root; the variables set below go only
        // to this child's environment.
        var startInfo = new ProcessStartInfo(Path.Combine(_gameRoot, _settings.GameExecutable), _settings.GameArguments)
        {
            UseShellExecute = false,
            WorkingDirectory = _gameRoot
        };
        startInfo.Environment["MUGUARD_LAUNCHER"] = "1";
        if (autoLogin is not null)
        {
            startInfo.Environment[AccountStore.AutoLoginVariable] = autoLogin;
        }

        // The token request needs _installedRelease, so with a token URL configured this must
        // follow a PrepareAsync or UpdateAsync that set it; otherwise it throws before any request
        // is made.
        if (_settings.TokenUrl is not null)
        {
            var client = new LaunchTokenClient(_httpClient, _settings.TokenUrl);
            var release = _installedRelease
                ?? throw new InvalidOperationException("The game is not updated yet");
            var token = await client.RequestAsync(release, cancellationToken).ConfigureAwait(false);
            startInfo.Environment["MUGUARD_LAUNCH_TOKEN"] = token;
        }

        // Only the launcher's handle to the process is disposed; the game keeps running and
        // nothing waits for it.
        Process.Start(startInfo)?.Dispose();
    }
}
