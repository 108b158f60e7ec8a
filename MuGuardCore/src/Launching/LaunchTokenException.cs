namespace MuGuard.Core.Launching;

/// <summary>
/// The token service refused the start; <see cref="UpdateRequired"/> when the installed release is
/// no longer the current one.
/// </summary>
public sealed class LaunchTokenException(string message, bool updateRequired) : Exception(message)
{
    public bool UpdateRequired { get; } = updateRequired;
}
