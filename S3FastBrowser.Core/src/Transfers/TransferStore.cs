using System.Text.Json;
using System.Text.Json.Serialization;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.Core.Transfers;

/// <summary>One unfinished job as saved between sessions; its providers are found again by drive id.</summary>
public sealed class TransferRecord
{
    public Guid Id { get; init; }
    public string SourceDriveId { get; init; } = "local";
    public string DestinationDriveId { get; init; } = "local";
    public required StoragePath SourcePath { get; init; }
    public required StoragePath DestinationPath { get; init; }
    public TransferKind Kind { get; init; }
    public bool DeleteSource { get; init; }
    public ConflictMode Conflict { get; init; }
    public long TotalBytes { get; init; }
    public TransferCheckpoint? Checkpoint { get; init; }
    public string? Error { get; init; }
    public TransferState State { get; init; }
}

/// <summary>The unfinished transfers, kept in "transfers.json" under <see cref="AppPaths.DataDirectory"/>.</summary>
public static class TransferStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter(), new StoragePathConverter() }
    };

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "transfers.json");

    /// <summary>An absent or unreadable file gives no records.</summary>
    public static IReadOnlyList<TransferRecord> Load()
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<TransferRecord>>(File.ReadAllText(FilePath), Options) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>Replaces the file with these jobs; written beside it first so a crash never leaves half a file.</summary>
    internal static void Save(IEnumerable<TransferJob> jobs)
    {
        var records = jobs.Select(j => new TransferRecord
        {
            Id = j.Id,
            SourceDriveId = j.SourceDriveId, DestinationDriveId = j.DestinationDriveId,
            SourcePath = j.SourcePath, DestinationPath = j.DestinationPath,
            Kind = j.Kind, DeleteSource = j.DeleteSource, Conflict = j.Conflict,
            TotalBytes = j.TotalBytes, Checkpoint = Snapshot(j.Checkpoint), Error = j.Error, State = j.State,
        }).ToList();
        lock (Gate)
        {
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(records, Options));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    /// <summary>The engine adds parts under a lock on the checkpoint while a transfer runs.</summary>
    private static TransferCheckpoint? Snapshot(TransferCheckpoint? checkpoint)
    {
        if (checkpoint is null) return null;
        lock (checkpoint)
            return new TransferCheckpoint
            {
                Size = checkpoint.Size, PartSize = checkpoint.PartSize, PartCount = checkpoint.PartCount,
                SourceETag = checkpoint.SourceETag, SourceModified = checkpoint.SourceModified,
                ResumeToken = checkpoint.ResumeToken, Parts = new(checkpoint.Parts),
            };
    }

    /// <summary>Only Container and Key: the derived members (Parent above all) do not belong in the file.</summary>
    private sealed class StoragePathConverter : JsonConverter<StoragePath>
    {
        private sealed record Stored(string Container, string Key);

        public override StoragePath Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var stored = JsonSerializer.Deserialize<Stored>(ref reader) ?? throw new JsonException();
            return new StoragePath(stored.Container, stored.Key);
        }

        public override void Write(Utf8JsonWriter writer, StoragePath value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new Stored(value.Container, value.Key));
    }
}
