/*
 * Shows the game site's launcher page in an embedded WebView2 over a painted fallback with a
 * title, and keeps navigation to that one page. LoadAsync creates the browser with its own data
 * folder, turns off browser UI features, hooks the navigation events and loads the page. The view
 * stays hidden until a load succeeds with a 2xx status, and after each failed load a 10-second
 * timer retries until one succeeds. ShowRelease changes the release query and navigates again.
 * Other links and new windows are cancelled and sent to the system browser.
 */
namespace MuGuard.Launcher;

using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The game site's launcher page, embedded above the buttons.
/// </summary>
internal sealed class SitePanel : Panel
{
    private const string PagePath = "Launcher";

    private readonly Uri? _site;
    private readonly string _title;
    private WebView2? _view;
    private string? _release;
    /// <summary>
    /// A WinForms timer, so its ticks run on the UI thread alongside the navigation handlers.
    /// </summary>
    private readonly System.Windows.Forms.Timer _retry = new() { Interval = 10000 };

    public SitePanel(Uri? site, string title)
    {
        _site = site;
        _title = title;
        DoubleBuffered = true;
        BackColor = Theme.BackgroundBottom;
    }

    public async Task LoadAsync()
    {
        if (_site is null)
        {
            // With no site configured, no browser is created and only the painted title shows.
            return;
        }
        try
        {
            // Kept away from the machine's own browser profile.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuLauncher", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: folder);

            // Hidden at first so the painted title shows until the page has actually loaded.
            var view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.BackgroundBottom, Visible = false };
            Controls.Add(view);
            await view.EnsureCoreWebView2Async(environment);

            var core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                OpenInBrowser(e.Uri);
            };
            core.NavigationCompleted += (_, e) =>
            {
                // Cancellations (e.g. while navigating away) are not failures.
                if (e.WebErrorStatus is CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    return;
                }
                // A failure or a non-2xx status such as 404 or 503 hides the view so the fallback
                // shows, and starts the retry.
                view.Visible = e.IsSuccess && e.HttpStatusCode is >= 200 and < 300;
                if (!view.Visible)
                {
                    _retry.Start();
                }
            };
            _retry.Tick += (_, _) =>
            {
                _retry.Stop();
                // PageAddress is read at tick time, so a retry picks up a release set by
                // ShowRelease in the meantime.
                core.Navigate(PageAddress);
            };

            // Assigned only after setup, so a ShowRelease call before this just records the
            // release, which the first navigation below then includes.
            _view = view;
            core.Navigate(PageAddress);
        }
        catch (Exception ex)
        {
            // Any exception during setup is logged and swallowed, leaving the painted fallback.
            LauncherLog.Error("Site page", ex);
        }
    }

    /// <summary>
    /// Shows the launcher page for the given release; the plain launcher page for null.
    /// </summary>
    public void ShowRelease(string? release)
    {
        // An unchanged release does nothing, so repeated calls do not reload the page.
        if (release == _release)
        {
            return;
        }
        _release = release;
        _view?.CoreWebView2?.Navigate(PageAddress);
    }

    /// <summary>
    /// Resolved against the site address: for a site root ending in a slash, release 1.3 gives that
    /// root plus Launcher?release=1.3, with the release escaped.
    /// </summary>
    private string PageAddress => _site is null
        ? "about:blank"
        : new Uri(_site, _release is null ? PagePath : PagePath + "?release=" + Uri.EscapeDataString(_release)).ToString();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var rect = ClientRectangle;
        Theme.PaintBackground(e.Graphics, rect);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // The title fills a 70-pixel band ending 10 pixels below the vertical centre, aligned to
        // its bottom; the subtitle starts 4 pixels lower.
        var title = new Rectangle(0, rect.Height / 2 - 60, rect.Width, 70);
        TextRenderer.DrawText(e.Graphics, _title, Theme.HeroFont, title, Theme.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
        var subtitle = new Rectangle(0, title.Bottom + 4, rect.Width, 24);
        TextRenderer.DrawText(e.Graphics, "MU Online", Theme.SubtitleFont, subtitle, Theme.TextDim, TextFormatFlags.HorizontalCenter);
    }

    /// <summary>
    /// Scheme, host and port must match the site and the path must equal the launcher page's path,
    /// ignoring case; the query is not compared, so any release parameter passes. With no site set,
    /// every navigation is cancelled.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only the site's launcher page stays inside; everything else
        // opens in the browser and the page stays put.
        if (_site is not null && Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
            && target.GetLeftPart(UriPartial.Authority) == _site.GetLeftPart(UriPartial.Authority)
            && target.AbsolutePath.Equals(new Uri(_site, PagePath).AbsolutePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        e.Cancel = true;
        OpenInBrowser(e.Uri);
    }

    private static void OpenInBrowser(string address)
    {
        // Only absolute http and https addresses go to the shell; anything else is dropped without
        // notice.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _retry.Dispose();
            _view?.Dispose();
        }
        base.Dispose(disposing);
    }
}
