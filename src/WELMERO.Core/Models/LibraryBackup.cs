/*
 * Immutable records for a library snapshot: schema version, export time, categories, text boxes
 * and folders, where folders default to null when omitted.
 */
namespace WELMERO.Core.Models;

/// <summary>Library snapshot for backup and restore.</summary>
public sealed record LibraryBackup(
    int SchemaVersion,
    DateTimeOffset ExportedAtUtc,
    IReadOnlyList<LibraryCategorySnapshot> Categories,
    IReadOnlyList<LibraryTextBoxSnapshot> TextBoxes,
    IReadOnlyList<LibraryFolderSnapshot>? Folders = null);

/// <summary>
/// Carries the same four fields as the Category record, for storing categories inside a backup.
/// </summary>
public sealed record LibraryCategorySnapshot(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
