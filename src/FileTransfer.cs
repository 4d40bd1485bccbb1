/*
 * Immutable records for a file transfer's progress snapshot and for a batch of clipboard-copied
 * files.
 */
namespace QuaraTra;

/// <summary>
/// Omitted trailing fields default to null, null and false.
/// </summary>
sealed record TransferUpdate(bool Outgoing, TransferState State, string Name, int Index, int Count, long Done, long Total, string? Message = null, string? Folder = null, bool Clipboard = false);

sealed record ClipboardBatch(uint Batch, FilePurpose Purpose, string Folder, string[] Items, long Stamp);
