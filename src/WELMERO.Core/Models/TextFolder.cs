/*
 * Holds one folder's stored state, with its parent link, visibility, password flag and text box
 * count.
 */
namespace WELMERO.Core.Models;

public sealed record TextFolder(
    Guid Id,
    string Name,
    Guid? ParentFolderId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool IsVisible,
    string? CustomImageFileName,
    bool HasPassword,
    int TextBoxCount,
    string? ColorHex = null);
