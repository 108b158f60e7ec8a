/*
 * Maps the game's window, render, audio and UI options to keys in config.ini, using defaults for
 * missing or unparsable values. Load reads through FromIni. Save reloads the current file,
 * overwrites only these keys through WriteTo and writes it back, so other sections and lines are
 * kept. Volumes are clamped to 0..MaximumVolume both when read and when written.
 */
using MuGuard.Core.Manifests;

namespace MuGuard.Core.Settings;

/// <summary>
/// The game settings, in the game folder's `config.ini`.
/// </summary>
public sealed class GameSettings
{
    public const string FileName = "config.ini";
    public const int MaximumVolume = 10;

    private const string WindowSection = "Window";
    private const string AudioSection = "Audio";
    private const string UiSection = "UI";
    private const string RenderSection = "Render";

    public int Width { get; set; } = 1024;
    public int Height { get; set; } = 768;
    public bool Windowed { get; set; } = true;
    public bool VSync { get; set; } = true;
    public int SoundVolume { get; set; } = 5;
    public int MusicVolume { get; set; } = 5;
    public bool ModernInterface { get; set; } = true;
    public string Font { get; set; } = "";

    /// <summary>
    /// Font choices as stored value and display label; the empty name matches what FromIni yields
    /// when no Font key exists.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Label)> Fonts =
    [
        ("", "Default"),
        ("Liberation Sans", "Liberation Sans"),
        ("DejaVu Sans", "DejaVu Sans"),
    ];

    public static GameSettings Load(string gameRoot) =>
        FromIni(IniDocument.Load(Path.Combine(gameRoot, FileName)));

    public static GameSettings FromIni(IniDocument ini) => new()
    {
        Width = ini.GetInt(WindowSection, "Width", 1024),
        Height = ini.GetInt(WindowSection, "Height", 768),
        Windowed = ini.GetBool(WindowSection, "Windowed", true),
        VSync = ini.GetBool(RenderSection, "VSync", true),
        SoundVolume = Math.Clamp(ini.GetInt(AudioSection, "SoundVolume", 5), 0, MaximumVolume),
        MusicVolume = Math.Clamp(ini.GetInt(AudioSection, "MusicVolume", 5), 0, MaximumVolume),
        ModernInterface = ini.GetBool(UiSection, "ModernHud", true),
        Font = ini.Get(UiSection, "Font") ?? "",
    };

    public void Save(string gameRoot)
    {
        var path = Path.Combine(gameRoot, FileName);
        // Reloading, rather than writing a fresh document, keeps unrelated keys, comments and
        // sections already in the file.
        var ini = IniDocument.Load(path);
        WriteTo(ini);
        ini.Save(path);
    }

    public void WriteTo(IniDocument ini)
    {
        ini.SetInt(WindowSection, "Width", Width);
        ini.SetInt(WindowSection, "Height", Height);
        ini.SetBool(WindowSection, "Windowed", Windowed);
        ini.SetBool(RenderSection, "VSync", VSync);
        ini.SetInt(AudioSection, "SoundVolume", Math.Clamp(SoundVolume, 0, MaximumVolume));
        ini.SetInt(AudioSection, "MusicVolume", Math.Clamp(MusicVolume, 0, MaximumVolume));
        ini.SetBool(UiSection, "ModernHud", ModernInterface);
        ini.Set(UiSection, "Font", Font);
    }
}
