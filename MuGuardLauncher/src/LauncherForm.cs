/*
 * Drives the launcher window. On first show it loads the site panel and asks the workflow whether
 * the game can be played, needs an install or update, or whether the launcher itself was replaced,
 * then keeps the bottom panel in step with that answer. Two fields carry the shared state: the
 * ready flag gates the server and release checks, and the pending release turns the play button
 * into an install or update button. Timers and window activation poll the server and new releases.
 * Updates, repair and play all run through the workflow, with one cancellation source that closing
 * the window cancels.
 */
using System.Drawing;
using System.Windows.Forms;
using MuGuard.Core.Updating;

namespace MuGuard.Launcher;

internal sealed class LauncherForm : Form
{
    // One 960x620 window: the website above, the game panel below it.
    private const string GameTitle = "Realm of Embers";
    private const int WindowWidth = 960;
    private const int WindowHeight = 620;
    /// <summary>
    /// The site panel takes the top 452 pixels; the separator is painted at this height and the
    /// info rows start 16 pixels below it, at 468.
    /// </summary>
    private const int SiteHeight = 452;
    private const int AccountLabelWidth = 66;
    private const int AccountWidth = 200;
    private const int SmallButtonWidth = 70;
    private const int EdgeGap = 24;
    private const int ButtonWidth = 96;
    private const int ButtonHeight = 30;
    private const int PlayWidth = 200;
    private const int PlayHeight = 58;

    private readonly LauncherWorkflow _workflow;
    private readonly SitePanel _site;
    /// <summary>
    /// Set once the workflow reports a playable or release-pending state, and cleared when an
    /// update starts. Server and release checks do nothing while it is false, and both test it
    /// again after awaiting, so a check that finishes during an update leaves the panel alone.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The release waiting to be installed, or null. While set, the play button reads Install or
    /// Update, a press installs instead of starting the game, and release polling stops looking.
    /// </summary>
    private string? _newRelease;

    private readonly Label _version = new()
    {
        AutoSize = false,
        BackColor = Color.Transparent,
        ForeColor = Theme.TextDim,
        Font = Theme.DetailFont,
        TextAlign = ContentAlignment.TopCenter,
    };

    private readonly Label _status = new()
    {
        AutoSize = false,
        BackColor = Color.Transparent,
        ForeColor = Theme.Text,
        Font = Theme.StatusFont,
        Text = "Starting…",
    };

    private readonly Label _detail = new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        BackColor = Color.Transparent,
        ForeColor = Theme.TextDim,
        Font = Theme.DetailFont,
    };

    private readonly ThemedProgressBar _progress = new();

    private readonly ThemedButton _play = new("PLAY", primary: true) { Enabled = false };

    private readonly Label _server = new()
    {
        AutoSize = false,
        BackColor = Color.Transparent,
        ForeColor = Theme.TextDim,
        Font = Theme.DetailFont,
        TextAlign = ContentAlignment.MiddleRight,
    };

    private readonly ThemedButton _repair = new("Repair") { Enabled = false };
    private readonly ThemedButton _settings = new("Settings");

    private readonly Label _accountLabel = new()
    {
        Text = "Account",
        AutoSize = false,
        BackColor = Color.Transparent,
        ForeColor = Theme.TextDim,
        TextAlign = ContentAlignment.MiddleLeft,
    };

    private readonly ComboBox _account = SettingsForm.CreateComboBox();
    private readonly ThemedButton _addAccount = new("Add");
    private readonly ThemedButton _removeAccount = new("Remove");
    private readonly AccountStore _accounts = AccountStore.Load();
    private readonly LauncherPreferences _preferences = LauncherPreferences.Load();
    /// <summary>
    /// Cancelled when the window starts closing, which ends any pending workflow call; every
    /// handler treats that cancellation as a quiet return.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Polls the server every 15 seconds; both timers start only once the form is ready and stop
    /// for the length of an update.
    /// </summary>
    private readonly System.Windows.Forms.Timer _serverCheck = new() { Interval = 15_000 };
    private readonly System.Windows.Forms.Timer _releaseCheck = new() { Interval = 60_000 };
    /// <summary>
    /// Bounds the fresh release check made before starting the game, so a slow check delays play by
    /// at most ten seconds; running out counts as finding nothing.
    /// </summary>
    private static readonly TimeSpan PlayReleaseCheckTimeout = TimeSpan.FromSeconds(10);
    private static readonly Color ServerOnline = Color.FromArgb(110, 205, 120);
    private static readonly Color ServerOffline = Color.FromArgb(225, 90, 80);

    public LauncherForm(LauncherWorkflow workflow)
    {
        _workflow = workflow;
        _site = new SitePanel(workflow.SiteUrl, GameTitle);
        Theme.Apply(this);

        Text = GameTitle;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(WindowWidth, WindowHeight);
        DoubleBuffered = true;
        // ExtractAssociatedIcon can return null, in which case the current icon is kept.
        Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (icon is not null)
        {
            Icon = icon;
        }

        LayoutControls();
        Paint += (_, e) => Theme.PaintSeparator(e.Graphics, 0, SiteHeight, WindowWidth);

        // These handlers catch their own failures, since nothing awaits these event lambdas.
        _play.Click += async (_, _) => await PlayAsync();
        _repair.Click += async (_, _) => await UpdateAsync(fullCheck: true);
        _settings.Click += (_, _) => ShowSettings();
        _addAccount.Click += (_, _) => AddAccount();
        _removeAccount.Click += (_, _) => RemoveAccount();
        _account.SelectedIndexChanged += (_, _) => AccountChanged();
        // The selection handler is attached above, so restoring the last login also runs
        // AccountChanged; a saved login no longer in the list falls back to the placeholder and is
        // recorded as null.
        ShowAccounts(_accounts.LastLogin);
        Shown += async (_, _) =>
        {
            // The site load is started but not awaited, so the update check below runs while the
            // page loads.
            _site.LoadAsync();
            await StartAsync();
        };
        FormClosing += (_, _) => _closing.Cancel();
        _serverCheck.Tick += async (_, _) => await CheckServerAsync();
        _releaseCheck.Tick += async (_, _) => await CheckReleaseAsync();
        // Each time the window regains focus a release check runs at once, without waiting for the
        // next 60-second tick.
        Activated += async (_, _) => await CheckReleaseAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timers and token source are owned here; the child controls are disposed by the
            // base form.
            _serverCheck.Dispose();
            _releaseCheck.Dispose();
            _closing.Dispose();
        }

        base.Dispose(disposing);
    }

    private void LayoutControls()
    {
        // 688 pixels: the 960-pixel window minus the 200-pixel play column and three 24-pixel
        // gaps.
        const int width = WindowWidth - EdgeGap - PlayWidth - EdgeGap - EdgeGap; // left of the play column
        const int info = SiteHeight + 16;
        _site.SetBounds(0, 0, WindowWidth, SiteHeight);
        _status.SetBounds(EdgeGap, info, width, 26);
        _detail.SetBounds(EdgeGap, info + 28, width, 18);
        _progress.SetBounds(EdgeGap, info + 52, width, 8);

        // The button row spans y 544 to 574, inside the 620-pixel window.
        int bar = info + 76;
        _accountLabel.SetBounds(EdgeGap, bar, AccountLabelWidth, ButtonHeight);
        _account.SetBounds(90, bar + 1, AccountWidth, ButtonHeight);
        const int small = 300;
        _addAccount.SetBounds(small, bar, SmallButtonWidth, ButtonHeight);
        _removeAccount.SetBounds(small + SmallButtonWidth + 8, bar, SmallButtonWidth, ButtonHeight);
        // Settings at x 510 and Repair at x 616 sit 10 pixels apart, and Repair ends at 712, the
        // right edge of the info column.
        _settings.SetBounds(EdgeGap + width - ButtonWidth - ButtonWidth - 10, bar, ButtonWidth, ButtonHeight);
        _repair.SetBounds(EdgeGap + width - ButtonWidth, bar, ButtonWidth, ButtonHeight);

        // x 736: the 200-pixel column for server status, play button (y 498) and version (y 564)
        // ends 24 pixels from the right edge.
        const int panel = WindowWidth - EdgeGap - PlayWidth; // right-aligned column
        _server.SetBounds(panel, info + 2, PlayWidth, 20);
        _server.TextAlign = ContentAlignment.MiddleCenter;
        _play.SetBounds(panel, info + ButtonHeight, PlayWidth, PlayHeight);
        _version.SetBounds(panel, info + ButtonHeight + PlayHeight + 8, PlayWidth, 18);

        Controls.AddRange([_site, _version, _status, _detail, _progress, _accountLabel, _account, _addAccount, _removeAccount, _settings, _repair, _server, _play]);
    }

    private void ShowAccounts(string? selectedLogin)
    {
        _account.Items.Clear();
        // Index 0 is a placeholder for no saved account: the game then shows its own login.
        _account.Items.Add("Log in in the game");
        foreach (string login in _accounts.Logins)
        {
            _account.Items.Add(login);
        }

        // A null login selects the placeholder directly; an unknown one gets -1 from IndexOf,
        // which the next line raises to 0.
        int index = selectedLogin is null ? 0 : _account.Items.IndexOf(selectedLogin);
        _account.SelectedIndex = Math.Max(index, 0); // not found, or nothing saved
        // The placeholder can't be removed, so Remove is enabled only for a real saved login.
        _removeAccount.Enabled = _account.SelectedIndex > 0;
    }

    /// <summary>The nickname to open the game with, or <c>null</c> when the game logs in itself.</summary>
    private string? SelectedLogin => _account.SelectedIndex > 0 ? _account.SelectedItem as string : null;

    private void AccountChanged()
    {
        _removeAccount.Enabled = _account.SelectedIndex > 0;
        // Each change of selection is stored at once, so the next start selects the same account;
        // the placeholder stores null.
        _accounts.SetLastLogin(SelectedLogin);
    }

    private void AddAccount()
    {
        using AccountForm form = new();
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            _accounts.Add(form.Login, form.Password);
            // Rebuilding with the new login selected also records it as the last login through the
            // selection handler.
            ShowAccounts(form.Login);
        }
    }

    private void RemoveAccount()
    {
        string? login = SelectedLogin;
        // The placeholder yields a null login, so there is nothing to remove and no question is
        // asked.
        if (login is not null
            && MessageBox.Show(this, $"Remove the saved account {login}?", "Remove account",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            _accounts.Remove(login);
            // Rebuilding with null selects the placeholder, which the selection handler then
            // stores as the last login.
            ShowAccounts(null);
        }
    }

    /// <summary>Checks what is needed and announces a new version without installing it. The
    /// player keeps the version already installed, so playing never interrupts a download;
    /// the update itself only starts with a button press.</summary>
    private async Task StartAsync()
    {
        // Progress objects created on the UI thread post their callbacks back to it, so the
        // workflow can report while the labels are updated safely from there.
        Progress<UpdateProgress> progress = new(ShowProgress);
        Progress<string> status = new(text => _status.Text = text);
        try
        {
            switch (await _workflow.PrepareAsync(progress, status, _closing.Token))
            {
                case StartState.Play:
                    BecomeReady();
                    await CheckServerAsync();
                    break;
                // The launcher itself was replaced, so this instance closes without enabling
                // Repair.
                case StartState.LauncherReplaced:
                    Close();
                    return;
                default: // a release is waiting: it is installed only on request
                    _newRelease = _workflow.AvailableRelease;
                    _version.Text = _workflow.InstalledRelease is { } release ? "Version " + release : string.Empty;
                    _detail.Text = string.Empty;
                    _ready = true;
                    // Only the server timer starts: release polling would return at once while a
                    // release is pending.
                    _serverCheck.Start();
                    ShowNewRelease();
                    await CheckServerAsync();
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the window is closing, so Repair is left disabled.
            return;
        }
        catch (Exception exception)
        {
            LauncherLog.Error("Start", exception);
            _status.Text = "Couldn't check for updates. Press Repair or try again later.";
            _detail.Text = string.Empty;
        }

        // Reached after a playable state, a pending release or a failed check; Repair becomes
        // available in each of those cases.
        _repair.Enabled = true;
    }

    private void BecomeReady()
    {
        _progress.Fraction = 1;
        _detail.Text = string.Empty;
        _version.Text = "Version " + _workflow.InstalledRelease;
        _ready = true;
        _serverCheck.Start();
        _releaseCheck.Start();
        // Passing null clears any release announcement on the site panel.
        _site.ShowRelease(null);
    }

    private async Task UpdateAsync(bool fullCheck)
    {
        // Everything that could start the game or another update is switched off first; clearing
        // the ready flag and the pending release makes any check still awaiting drop its result.
        _play.Enabled = false;
        _repair.Enabled = false;
        _ready = false;
        _newRelease = null;
        SetPlayText("PLAY");
        _serverCheck.Stop();
        _releaseCheck.Stop();

        Progress<UpdateProgress> progress = new(ShowProgress);
        Progress<string> status = new(text => _status.Text = text);
        try
        {
            // A false result closes the launcher instead of returning to the ready state.
            if (!await _workflow.UpdateAsync(fullCheck, progress, status, _closing.Token))
            {
                Close();
                return;
            }

            BecomeReady();
            await CheckServerAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            // After a failure the ready flag stays false and both timers stay stopped; only
            // Repair, re-enabled below, tries again.
            LauncherLog.Error("Update", exception);
            _status.Text = "Couldn't update the game. Press Repair or try again later.";
            _detail.Text = string.Empty;
        }

        _repair.Enabled = true;
    }

    private async Task<bool> CheckServerAsync()
    {
        // Returns false without polling before the form is ready or during an update, which
        // PlayAsync reads as not playable.
        if (!_ready)
        {
            return false;
        }

        bool online;
        try
        {
            online = await _workflow.IsServerOnlineAsync(_closing.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        if (!_ready)
        {
            return false; // an update started while waiting
        }

        if (_newRelease is not null)
        {
            ShowNewRelease(); // a pending update keeps the play button for itself
        }
        else
        {
            // The play button follows the server only when no release is pending.
            _play.Enabled = online;
            _status.Text = online ? "Ready to play" : "Waiting for the server";
        }

        _server.Text = online ? "● Server online" : "● Server offline";
        _server.ForeColor = online ? ServerOnline : ServerOffline;
        // The result lets PlayAsync start the game only after the server has just been seen
        // online.
        return online;
    }

    /// <summary>Offers a new release without interrupting play: it is installed only on a
    /// command, in <see cref="PlayAsync"/>.</summary>
    private async Task CheckReleaseAsync(TimeSpan? timeout = null)
    {
        // Skips while not ready and once a release is pending, so a found release isn't replaced
        // until it is installed.
        if (!_ready || _newRelease is not null)
        {
            return;
        }

        // Linked to the closing token, so both closing the window and the optional timeout cancel
        // the check.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        if (timeout is { } limit)
        {
            linked.CancelAfter(limit);
        }

        string? found;
        try
        {
            found = await _workflow.FindNewReleaseAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            return; // the form is closing or the check timed out: neither is a reason to interrupt the game
        }
        catch (Exception exception)
        {
            LauncherLog.Error("Release check", exception);
            return; // keep the installed one; the repair button is still there if something is wrong
        }

        // The ready flag and the installed release are tested again because an update may have
        // started, or installed the found release, while the check awaited.
        if (found is not null && _ready && found != _workflow.InstalledRelease)
        {
            _newRelease = found;
            ShowNewRelease();
        }
    }

    private void ShowNewRelease()
    {
        // While the game runs the button is disabled and the text asks to close it; with no
        // installed release the Install text applies whether or not a game is running.
        bool running = _workflow.IsGameRunning;
        bool install = _workflow.InstalledRelease is null;
        SetPlayText(install ? "INSTALL" : "UPDATE");
        _play.Enabled = !running;
        _status.Text = install
            ? "The game isn't installed yet. Press Install to download version " + _newRelease + "."
            : running
                ? "Update " + _newRelease + " is out. Close the game to install it."
                : "Update " + _newRelease + " is out. Press Update to install it.";
        _site.ShowRelease(_newRelease);
    }

    private void SetPlayText(string text)
    {
        _play.Text = text;
        _play.Invalidate(); // a custom-drawn button repaints only on request
    }

    private void ShowProgress(UpdateProgress progress)
    {
        // A total of zero counts as complete, avoiding a division by zero; 30 of 120 done gives
        // 0.25.
        _progress.Fraction = progress.Total == 0 ? 1 : (double)progress.Done / progress.Total;
        _detail.Text = progress.CurrentPath;
    }

    private void ShowSettings()
    {
        using SettingsForm form = new(_workflow.GameRoot, _preferences);
        form.ShowDialog(this);
    }

    private async Task PlayAsync()
    {
        // With a release pending the button reads Install or Update, so a press installs instead
        // of playing.
        if (_newRelease is not null)
        {
            await UpdateAsync(fullCheck: false);
            return;
        }

        _play.Enabled = false;
        // The open window count is shown when the limit is reached, and the button is re-enabled
        // so the player can try again after closing one.
        if (!_workflow.CanStartAnotherWindow(out int open))
        {
            _status.Text = $"{open} game windows are open: only {_workflow.MaxGameWindows} per computer are allowed. Close one to play.";
            _play.Enabled = true;
            return;
        }

        // Whatever the background polling managed to find, a fresh check gets a chance first.
        await CheckReleaseAsync(PlayReleaseCheckTimeout);
        // When a release turns up or the server is offline, the checks above have already set the
        // button and status text, so nothing is re-enabled here.
        if (_newRelease is not null || !await CheckServerAsync())
        {
            // A release the player didn't ask for stops playing the same way an
            // unavailable server does: the panel keeps saying why.
            return;
        }

        try
        {
            _status.Text = "Starting the game…";
            string? autoLogin = null;
            if (SelectedLogin is { } login)
            {
                // A null auto-login means the stored password couldn't be read, and the game isn't
                // started without it.
                autoLogin = _accounts.GetAutoLogin(login);
                if (autoLogin is null)
                {
                    _status.Text = "The saved password can't be read. Add the account again.";
                    _play.Enabled = true;
                    return;
                }
            }

            await _workflow.StartGameAsync(autoLogin, _closing.Token);
            // Closing after a successful start cancels the shared token like any other close.
            if (_preferences.CloseAfterPlay)
            {
                Close();
                return;
            }
            else
            {
                _status.Text = "Ready to play";
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (MuGuard.Core.Launching.LaunchTokenException exception) when (exception.UpdateRequired)
        {
            // The token service demanded an update: its message stays in the status while a
            // regular, non-full update runs.
            _status.Text = exception.Message;
            await UpdateAsync(fullCheck: false);
            return;
        }
        catch (Exception exception)
        {
            LauncherLog.Error("Play", exception);
            MessageBox.Show(this, "The game couldn't be started. Try again later.", "Couldn't start the game", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Reached after a start that keeps the launcher open, or after a failed start, so the
        // player can press Play again.
        _play.Enabled = true;
    }
}
