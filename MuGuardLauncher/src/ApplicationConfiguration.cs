namespace MuGuard.Launcher;

/// <summary>
/// What the SDK generates for Windows Forms on .NET 6 and later; .NET Framework needs its own.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
