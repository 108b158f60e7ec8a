using System.Globalization;
using System.Text;

namespace MuGuard.Core.Updating;

/// <summary>
/// Hashes of the local files checked against size and modification time, so the
/// daily check doesn't hash the whole game. A mismatch reads as a change.
/// </summary>
public sealed class LocalFileCache
{
    private const int FieldCount = 4;

    private sealed record Record(string Sha256, long Size, long ModifiedTicks);

    /// <summary>
    /// Paths compare without case, matching file systems that ignore case.
    /// </summary>
    private readonly Dictionary<string, Record> _records = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the cache, an empty one comes back when it's missing.</summary>
    public static LocalFileCache Load(string path)
    {
        LocalFileCache cache = new();

        if (!File.Exists(path))
        {
            return cache;
        }

        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            // The path is the last field and keeps any spaces in it, since the split stops after
            // four fields.
            string[] fields = line.Split(' ', FieldCount);

            // Malformed lines are skipped, which only costs a rehash of that file.
            if (fields.Length == FieldCount
                && long.TryParse(fields[1], CultureInfo.InvariantCulture, out long size)
                && long.TryParse(fields[2], CultureInfo.InvariantCulture, out long ticks))
            {
                cache._records[fields[3]] = new Record(fields[0], size, ticks);
            }
        }

        return cache;
    }

    /// <returns>The remembered hash, or null when the file changed or isn't known.</returns>
    public string? TryGet(string path, FileInfo file)
    {
        if (!_records.TryGetValue(path, out Record? record)
            || record.Size != file.Length
            || record.ModifiedTicks != file.LastWriteTimeUtc.Ticks)
        {
            return null;
        }

        return record.Sha256;
    }

    public void Set(string path, FileInfo file, string sha256)
    {
        _records[path] = new Record(sha256, file.Length, file.LastWriteTimeUtc.Ticks);
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        IEnumerable<string> lines = _records.Select(r =>
            FormattableString.Invariant(
                $"{r.Value.Sha256} {r.Value.Size} {r.Value.ModifiedTicks} {r.Key}"));

        // The whole file is rewritten, so records of files no longer in any manifest persist until
        // a full check.
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }
}
