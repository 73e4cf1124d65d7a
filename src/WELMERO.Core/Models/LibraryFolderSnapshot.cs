/*
 * Immutable record holding one library folder's state; ParentFolderId links it to a parent folder,
 * and ColorHex defaults to null when omitted.
 */
using System;

namespace WELMERO.Core.Models;

public sealed record LibraryFolderSnapshot(
    Guid Id,
    string Name,
    Guid? ParentFolderId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool IsVisible,
    string? CustomImageFileName,
    FolderPasswordData? Password,
    string? CustomImageBase64,
    string? ColorHex = null);
