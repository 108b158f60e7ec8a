namespace MuGuard.Launcher;

/// <summary>What <see cref="LauncherWorkflow.PrepareAsync"/> found: which button the player gets.</summary>
internal enum StartState
{
    NotInstalled,
    UpdateAvailable,
    Play,
    LauncherReplaced
}
