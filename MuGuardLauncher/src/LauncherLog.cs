namespace MuGuard.Launcher;

/// <summary>A log next to the other local state, so a player's report says what failed.</summary>
internal static class LauncherLog
{
    /// <summary>
    /// 256 KB: past this the log is moved aside to one ".old" copy, so at most about twice this
    /// stays on disk.
    /// </summary>
    private const long MaximumSize = 256 * 1024;

    public static void Error(string action, Exception exception)
    {
        try
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The size is checked before writing, so the current file may pass the limit by one
            // entry.
            if (File.Exists(path) && new FileInfo(path).Length > MaximumSize)
            {
                // Overwriting the older copy keeps exactly one previous log.
                File.Move(path, path + ".old", overwrite: true);
            }

            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {action}: {exception}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Logging must never be the thing that breaks.
        }
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuLauncher", "launcher.log");
}
