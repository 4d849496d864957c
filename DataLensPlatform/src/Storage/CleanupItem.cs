/*
 * Describes one cleanup candidate: its paths, size, risk, kind and an optional command.
 */
namespace DataLens.Platform.Storage;

public sealed record CleanupItem(
    string Id,
    string Title,
    string Detail,
    string Icon,
    string[] Paths,
    long Bytes,
    Risk Risk,
    CleanupKind Kind,
    string? Command = null,
    bool Nested = false);
