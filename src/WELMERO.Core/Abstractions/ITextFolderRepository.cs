/*
 * Declares storage for a folder tree that holds text boxes, with folders addressed by Guid and a
 * nullable parent id. Each folder also carries visibility, color, image and password settings.
 * Each text box links to at most one folder, since GetTextBoxFolderIdAsync returns a single
 * nullable id. Text boxes can be searched inside one folder or across the folders the caller has
 * unlocked.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ITextFolderRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// includeHidden chooses whether folders whose IsVisible is false are listed too.
    /// </summary>
    Task<IReadOnlyList<TextFolder>> ListFoldersAsync(
        Guid? parentFolderId,
        bool includeHidden,
        CancellationToken cancellationToken = default);

    Task<TextFolder> GetFolderAsync(Guid id, CancellationToken cancellationToken = default);

    Task<int> CountUnfiledAsync(CancellationToken cancellationToken = default);

    Task<TextFolder> CreateFolderAsync(string name, Guid? parentFolderId, CancellationToken cancellationToken = default);
    Task<TextFolder> RenameFolderAsync(Guid id, string name, CancellationToken cancellationToken = default);
    Task<TextFolder> MoveFolderAsync(Guid id, Guid? parentFolderId, CancellationToken cancellationToken = default);
    Task DeleteFolderAsync(Guid id, CancellationToken cancellationToken = default);
    Task SetFolderVisibilityAsync(Guid id, bool isVisible, CancellationToken cancellationToken = default);
    Task SetFolderColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default);
    Task SetFolderImageAsync(Guid id, string? customImageFileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// The password data is nullable both when set and when read, while TextFolder itself only
    /// carries HasPassword.
    /// </summary>
    Task SetFolderPasswordAsync(Guid id, FolderPasswordData? password, CancellationToken cancellationToken = default);
    Task<FolderPasswordData?> GetFolderPasswordAsync(Guid id, CancellationToken cancellationToken = default);

    Task SetTextBoxFolderAsync(Guid textBoxId, Guid? folderId, CancellationToken cancellationToken = default);
    Task<Guid?> GetTextBoxFolderIdAsync(Guid textBoxId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TextBoxItem>> SearchTextBoxesAsync(
        Guid? folderId,
        string query,
        string categoryName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike SearchTextBoxesAsync, this takes no single folder id and instead a collection of
    /// unlocked folder ids.
    /// </summary>
    Task<IReadOnlyList<TextBoxItem>> SearchAccessibleTextBoxesAsync(
        string query,
        string categoryName,
        IReadOnlyCollection<Guid> unlockedFolderIds,
        CancellationToken cancellationToken = default);
}
