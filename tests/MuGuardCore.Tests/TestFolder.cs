/*
 * Gives each test its own uniquely named folder under the temporary path, writes text files into
 * it by relative path, and deletes the whole tree when disposed.
 */
namespace MuGuard.Core.Tests;

/// <summary>A fresh folder under the temporary path, deleted with its content.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "muguard-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        // Parent folders are created first so nested paths such as Data/b.bin can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Combine(string relativePath) => Path.Combine(Root, relativePath);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
