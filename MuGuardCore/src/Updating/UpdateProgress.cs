namespace MuGuard.Core.Updating;

/// <summary>What partial progress means depends on the stage.</summary>
public enum UpdateStage
{
    FetchingManifest,
    CheckingFiles,
    Downloading,
    RemovingFiles
}

/// <param name="Done">Bytes processed so far, the unit depends on the stage.</param>
/// <param name="Total">Bytes in total, also in the stage's unit.</param>
/// <param name="CurrentPath">The file being processed, if there is one at the moment.</param>
public sealed record UpdateProgress(UpdateStage Stage, long Done, long Total, string? CurrentPath);
