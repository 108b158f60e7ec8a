namespace MuGuard.Launcher;

internal static class Program
{
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromMinutes(5);

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The game root is the launcher's own folder, so the launcher must sit next to the game
        // files. Under Mono the process is mono itself, so the path is the launcher's own .exe.
        var executablePath = Application.ExecutablePath;
        var gameRoot = Path.GetDirectoryName(executablePath)!;
        var afterUpdate = args.Contains(SingleInstance.AfterUpdateArgument);

        // A second copy brings the running one to the front and exits.
        using var instance = SingleInstance.TryAcquire(gameRoot, afterUpdate);
        if (instance is null)
        {
            return;
        }

        // The long timeout covers large file downloads, which share this client with the manifest
        // and token requests.
        using var httpClient = new HttpClient { Timeout = HttpTimeout };
        var workflow = new LauncherWorkflow(LauncherSettings.Load(), gameRoot, executablePath, httpClient);
        var mainForm = new LauncherForm(workflow);
        instance.ListenForShow(mainForm);
        Application.Run(mainForm);
    }
}
