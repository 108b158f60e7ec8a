using System.IO;
using System.Text.Json;

namespace MuGuard.Launcher;

/// <summary>The launcher's own preferences, in the folder its own data already uses. Read once
/// at start-up and written when the player acts on them, so a failure never blocks playing.</summary>
internal sealed class LauncherPreferences
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Closes the launcher once the game window is open.</summary>
    public bool CloseAfterPlay { get; set; }

    public static LauncherPreferences Load()
    {
        try
        {
            string path = FilePath;
            if (File.Exists(path))
            {
                // A file holding JSON null yields null, which is replaced by defaults.
                return JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(path)) ?? new();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable preferences are treated as missing: the player only loses choices
            // made before something failed, and can make them again.
        }

        return new();
    }

    /// <summary>
    /// Unlike Load, failures here reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuLauncher", "preferences.json");
}
