/*
 * Hands out a strictly increasing sequence number per access device and keeps the latest value for
 * each device in a JSON file. Next reads the whole file, bumps one device's counter and rewrites
 * the file through a temporary copy before returning the number. A process-wide lock wraps this
 * read-modify-write so that concurrent calls in one process never see the same value. A missing
 * file starts every device at zero, and an unreadable or malformed file makes Next throw instead
 * of restarting the count.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace drariZa;

/// <summary>
/// Persists per-access-device action sequence watermarks in a JSON file.
/// It stores only access-device sequence watermarks.
/// </summary>
public sealed class WindowsRemoteActionSequenceStore
{
    /// <summary>
    /// Read rejects a file whose schema_version differs from this value, so changing it makes
    /// existing files fail to load.
    /// </summary>
    private const int SchemaVersion = 1;
    private const string DefaultFileName = "remote-action-sequences-v1.json";
    /// <summary>
    /// Static, so every instance in the process shares this one lock, even instances using
    /// different paths; it does not coordinate separate processes.
    /// </summary>
    private static readonly object SharedGate = new();

    private readonly string path;

    public WindowsRemoteActionSequenceStore(string? explicitPath = null)
    {
        // Without an explicit path, the file is remote-action-sequences-v1.json in a drariZa
        // folder under the roaming application-data directory.
        path = string.IsNullOrWhiteSpace(explicitPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "drariZa", DefaultFileName)
            : Path.GetFullPath(explicitPath);
    }

    /// <summary>
    /// Reserves the next strictly increasing sequence for one access device
    /// and saves it before returning it.
    /// </summary>
    public long Next(string accessDeviceId)
    {
        var normalized = WindowsAccessContract.RequireAccessDeviceId(accessDeviceId);
        lock (SharedGate)
        {
            var state = Read();
            // A device with no entry leaves current at 0, so its first number is 1; a stored 41
            // yields 42.
            state.Sequences.TryGetValue(normalized, out var current);
            // Checked first so the exhausted case gets a named error rather than the
            // OverflowException that checked would raise.
            if (current == long.MaxValue)
            {
                throw new InvalidOperationException("remote_action_sequence_exhausted");
            }
            var next = checked(current + 1);
            state.Sequences[normalized] = next;
            // Saved before returning, so a failed write throws and the caller never uses a number
            // that was not persisted.
            WriteAtomic(state);
            return next;
        }
    }

    private StoredSequences Read()
    {
        if (!File.Exists(path)) return NewState();
        try
        {
            var state = JsonSerializer.Deserialize<StoredSequences>(File.ReadAllText(path, Encoding.UTF8), JsonOptions())
                ?? throw new InvalidDataException("remote_action_sequence_store_invalid");
            // Only the exact schema version is accepted; a file with no sequences object is
            // rejected too.
            if (state.SchemaVersion != SchemaVersion || state.Sequences is null) throw new InvalidDataException("remote_action_sequence_store_invalid");
            foreach (var pair in state.Sequences)
            {
                WindowsAccessContract.RequireAccessDeviceId(pair.Key);
                if (pair.Value < 0) throw new InvalidDataException("remote_action_sequence_store_invalid");
            }
            return state;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            // I/O, access, JSON and validation failures all surface as one InvalidDataException,
            // with the cause kept as the inner exception.
            throw new InvalidDataException("remote_action_sequence_store_invalid", error);
        }
    }

    private void WriteAtomic(StoredSequences state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidDataException("remote_action_sequence_store_path_invalid"));
        // A random name per write means CreateNew never meets a leftover file from an earlier
        // attempt.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough, together with Flush(true), pushes the bytes to disk before the rename
            // below.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(JsonSerializer.Serialize(state, JsonOptions()));
                writer.Flush();
                stream.Flush(true);
            }
            // Overwriting replaces the old file in one step, so a reader sees either the old or
            // the new content.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this only cleans up
            // after a failure.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static StoredSequences NewState() => new()
    {
        SchemaVersion = SchemaVersion,
        Sequences = new Dictionary<string, long>(StringComparer.Ordinal)
    };

    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = false, WriteIndented = true };

    private sealed class StoredSequences
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
        [JsonPropertyName("sequences")] public Dictionary<string, long> Sequences { get; set; } = new(StringComparer.Ordinal);
    }
}
