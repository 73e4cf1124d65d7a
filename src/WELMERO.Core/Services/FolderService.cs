/*
 * Manages folders of text boxes and forwards most changes to the repository once ids and input
 * pass validation. An optional per-folder password is stored as a salted PBKDF2 verifier together
 * with its iteration count. A successful unlock is remembered in an in-memory set that lasts as
 * long as this instance. GetLockedBarrierAsync reads that set to decide whether a folder may be
 * entered, and text-box moves and folder-scoped searches ask it first. Folders and text boxes are
 * sorted here, after the repository returns them.
 */
using System.Security.Cryptography;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Core.Services;

public sealed class FolderService
{
    private readonly ITextFolderRepository _repository;
    /// <summary>
    /// Ids unlocked in this session. SetPasswordAsync, UnlockAsync and ChangePasswordAsync add to
    /// it, Lock and RemovePasswordAsync remove single ids, and ResetSessionLocks empties it. It is
    /// not persisted, so a new instance starts with every protected folder locked.
    /// </summary>
    private readonly HashSet<Guid> _unlockedFolderIds = [];
    /// <summary>
    /// The cost applies only to newly set passwords. Each verifier is stored with its own count, so
    /// older passwords still verify with the count they were created with.
    /// </summary>
    private const int PasswordIterations = 210_000;
    private const int SaltBytes = 16;
    private const int VerifierBytes = 32;

    public FolderService(ITextFolderRepository repository) => _repository = repository;

    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        _repository.InitializeAsync(cancellationToken);

    /// <summary>
    /// Sorting happens in memory. The date and count modes break ties by name, compared in the
    /// current culture ignoring case, and an unknown mode falls back to name ascending.
    /// </summary>
    public async Task<IReadOnlyList<TextFolder>> ListAsync(Guid? parentFolderId, FolderSortMode sortMode, bool includeHidden = false, CancellationToken cancellationToken = default)
    {
        var folders = await _repository.ListFoldersAsync(parentFolderId, includeHidden, cancellationToken).ConfigureAwait(false);
        return sortMode switch
        {
            FolderSortMode.NameDescending => folders.OrderByDescending(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            FolderSortMode.CreatedNewest => folders.OrderByDescending(x => x.CreatedAt).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            FolderSortMode.CreatedOldest => folders.OrderBy(x => x.CreatedAt).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            FolderSortMode.CountDescending => folders.OrderByDescending(x => x.TextBoxCount).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            FolderSortMode.CountAscending => folders.OrderBy(x => x.TextBoxCount).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            _ => folders.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray()
        };
    }

    public Task<TextFolder?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        return _repository.GetFolderAsync(id, cancellationToken);
    }

    public Task<int> CountUnfiledAsync(CancellationToken cancellationToken = default) =>
        _repository.CountUnfiledAsync(cancellationToken);

    public Task<TextFolder> CreateAsync(string name, Guid? parentFolderId = null, CancellationToken cancellationToken = default)
    {
        // A null parent creates a top-level folder; only a parent that is given is checked.
        if (parentFolderId is { } parent) EnsureId(parent);
        return _repository.CreateFolderAsync(NormalizeName(name), parentFolderId, cancellationToken);
    }

    public Task<TextFolder> RenameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        return _repository.RenameFolderAsync(id, NormalizeName(name), cancellationToken);
    }

    public Task<TextFolder> MoveAsync(Guid id, Guid? parentFolderId, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        // A null parent moves the folder to the top level. Only the direct self-parent case is
        // rejected here.
        if (parentFolderId is { } parent)
        {
            EnsureId(parent);
            if (parent == id)
                throw new InvalidOperationException("Una carpeta no puede moverse dentro de sí misma.");
        }

        return _repository.MoveFolderAsync(id, parentFolderId, cancellationToken);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        return _repository.DeleteFolderAsync(id, cancellationToken);
    }

    public Task SetVisibilityAsync(Guid id, bool isVisible, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        return _repository.SetFolderVisibilityAsync(id, isVisible, cancellationToken);
    }

    public Task SetColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        return _repository.SetFolderColorAsync(id, NormalizeColor(colorHex), cancellationToken);
    }

    public Task SetImageAsync(Guid id, string? customImageFileName, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        // A blank or whitespace file name clears the image by storing null; any other name is
        // trimmed.
        var normalized = string.IsNullOrWhiteSpace(customImageFileName) ? null : customImageFileName.Trim();
        return _repository.SetFolderImageAsync(id, normalized, cancellationToken);
    }

    /// <summary>
    /// No existing password is checked here; ChangePasswordAsync adds that check. A fresh salt is
    /// drawn each time, so the same password yields a different verifier. The id is marked unlocked
    /// only after the repository write completes, so a failed write leaves the session set
    /// unchanged.
    /// </summary>
    public async Task SetPasswordAsync(Guid id, string password, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        ValidatePassword(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var verifier = Derive(password, salt, PasswordIterations);
        await _repository.SetFolderPasswordAsync(
            id,
            new FolderPasswordData(
                Convert.ToBase64String(salt),
                Convert.ToBase64String(verifier),
                PasswordIterations),
            cancellationToken).ConfigureAwait(false);
        _unlockedFolderIds.Add(id);
    }

    public async Task<bool> VerifyPasswordAsync(Guid id, string password, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        var data = await _repository.GetFolderPasswordAsync(id, cancellationToken).ConfigureAwait(false);
        // A folder without stored password data accepts any password, so UnlockAsync,
        // ChangePasswordAsync and RemovePasswordAsync succeed on unprotected folders.
        if (data is null) return true;
        var salt = Convert.FromBase64String(data.SaltBase64);
        var expected = Convert.FromBase64String(data.VerifierBase64);
        // PBKDF2 is recomputed with the stored salt and iteration count, and the comparison takes
        // the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(Derive(password, salt, data.Iterations), expected);
    }

    public bool IsUnlocked(Guid id)
    {
        EnsureId(id);
        return _unlockedFolderIds.Contains(id);
    }

    /// <summary>
    /// A wrong password returns false and leaves the set untouched. A correct one adds the id until
    /// Lock, RemovePasswordAsync or ResetSessionLocks removes it.
    /// </summary>
    public async Task<bool> UnlockAsync(Guid id, string password, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        if (!await VerifyPasswordAsync(id, password, cancellationToken).ConfigureAwait(false))
            return false;
        _unlockedFolderIds.Add(id);
        return true;
    }

    public void Lock(Guid id)
    {
        EnsureId(id);
        _unlockedFolderIds.Remove(id);
    }

    public void ResetSessionLocks() => _unlockedFolderIds.Clear();

    /// <summary>
    /// Returns the folder that blocks access, or null when access is open, and looks only at the
    /// direct parent, not further ancestors. The parent is checked first: a missing or hidden
    /// parent throws, and a locked parent is returned before the folder's own visibility is
    /// checked. For example, a hidden folder A inside a locked folder B returns B; once B is
    /// unlocked, the same call throws because A is hidden.
    /// </summary>
    public async Task<TextFolder?> GetLockedBarrierAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureId(id);
        var folder = await _repository.GetFolderAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("La carpeta ya no existe.");
        if (folder.ParentFolderId is Guid parentId)
        {
            var parent = await _repository.GetFolderAsync(parentId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("La carpeta principal ya no existe.");
            if (!parent.IsVisible)
                throw new InvalidOperationException("La carpeta principal está oculta.");
            if (parent.HasPassword && !_unlockedFolderIds.Contains(parent.Id))
                return parent;
        }

        if (!folder.IsVisible)
            throw new InvalidOperationException("La carpeta está oculta.");
        return folder.HasPassword && !_unlockedFolderIds.Contains(folder.Id) ? folder : null;
    }

    /// <summary>
    /// Returns true only when there is no barrier. Exceptions for hidden or missing folders
    /// propagate instead of becoming false.
    /// </summary>
    public async Task<bool> CanAccessAsync(Guid id, CancellationToken cancellationToken = default) =>
        await GetLockedBarrierAsync(id, cancellationToken).ConfigureAwait(false) is null;

    /// <summary>
    /// The current password is verified first. SetPasswordAsync then checks the new password's
    /// length and draws a new salt.
    /// </summary>
    public async Task ChangePasswordAsync(Guid id, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        if (!await VerifyPasswordAsync(id, currentPassword, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("La contraseña actual no es correcta.");
        await SetPasswordAsync(id, newPassword, cancellationToken).ConfigureAwait(false);
        _unlockedFolderIds.Add(id);
    }

    public async Task RemovePasswordAsync(Guid id, string currentPassword, CancellationToken cancellationToken = default)
    {
        if (!await VerifyPasswordAsync(id, currentPassword, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("La contraseña actual no es correcta.");
        // Passing null clears the stored password data.
        await _repository.SetFolderPasswordAsync(id, null, cancellationToken).ConfigureAwait(false);
        _unlockedFolderIds.Remove(id);
    }

    public async Task MoveTextBoxAsync(Guid textBoxId, Guid? folderId, CancellationToken cancellationToken = default)
    {
        EnsureId(textBoxId);
        // A null destination leaves the text box unfiled and needs no access check. A destination
        // that is locked, or has a locked parent, is refused, and a hidden one throws from the
        // barrier check.
        if (folderId is { } destination)
        {
            EnsureId(destination);
            if (await GetLockedBarrierAsync(destination, cancellationToken).ConfigureAwait(false) is not null)
                throw new InvalidOperationException("La carpeta de destino está bloqueada.");
        }

        await _repository.SetTextBoxFolderAsync(textBoxId, folderId, cancellationToken).ConfigureAwait(false);
    }

    public Task<Guid?> GetTextBoxFolderIdAsync(Guid textBoxId, CancellationToken cancellationToken = default)
    {
        EnsureId(textBoxId);
        return _repository.GetTextBoxFolderIdAsync(textBoxId, cancellationToken);
    }

    public async Task<IReadOnlyList<TextBoxItem>> SearchAsync(Guid? folderId, string? query, string? categoryName, TextBoxSortMode sortMode, CancellationToken cancellationToken = default)
    {
        // A null folder skips the barrier check. The query is trimmed, but the category name is
        // passed as given.
        if (folderId is { } id && await GetLockedBarrierAsync(id, cancellationToken).ConfigureAwait(false) is not null)
            throw new InvalidOperationException("La carpeta está bloqueada.");
        var items = await _repository.SearchTextBoxesAsync(folderId, query?.Trim(), categoryName, cancellationToken).ConfigureAwait(false);
        return Sort(items, sortMode);
    }

    public async Task<IReadOnlyList<TextBoxItem>> SearchAccessibleAsync(string? query, string? categoryName, TextBoxSortMode sortMode, CancellationToken cancellationToken = default)
    {
        // The unlocked ids are copied into a new collection at call time.
        var items = await _repository.SearchAccessibleTextBoxesAsync(
            query?.Trim(),
            categoryName,
            [.. _unlockedFolderIds],
            cancellationToken).ConfigureAwait(false);
        return Sort(items, sortMode);
    }

    /// <summary>
    /// Uses the same tie-breaking as folder listing, by title, with content length as the size key.
    /// It is static, so callers can re-sort results without a repository call.
    /// </summary>
    public static IReadOnlyList<TextBoxItem> Sort(IReadOnlyList<TextBoxItem> items, TextBoxSortMode sortMode) =>
        sortMode switch
        {
            TextBoxSortMode.NameDescending => items.OrderByDescending(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            TextBoxSortMode.CreatedNewest => items.OrderByDescending(x => x.CreatedAt).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            TextBoxSortMode.CreatedOldest => items.OrderBy(x => x.CreatedAt).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            TextBoxSortMode.SizeDescending => items.OrderByDescending(x => x.ContentLength).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            TextBoxSortMode.SizeAscending => items.OrderBy(x => x.ContentLength).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            _ => items.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToArray()
        };

    /// <summary>
    /// Derives a 32-byte verifier with PBKDF2 and SHA-256 over the password's UTF-8 bytes.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, VerifierBytes);

    private static void ValidatePassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (password.Length < 4)
            throw new ArgumentException("La contraseña debe tener al menos 4 caracteres.", nameof(password));
    }

    private static string? NormalizeColor(string? colorHex)
    {
        if (string.IsNullOrWhiteSpace(colorHex)) return null;
        var normalized = colorHex.Trim().ToUpperInvariant();
        // After trimming and upper-casing, only "#" plus six hex digits passes: " #a1b2c3 "
        // becomes "#A1B2C3", while "a1b2c3" or "#abc" throws.
        if (normalized.Length != 7 || normalized[0] != '#' || normalized.Skip(1).Any(ch => !Uri.IsHexDigit(ch)))
            throw new ArgumentException("El color de carpeta no es válido.", nameof(colorHex));
        return normalized;
    }

    private static string NormalizeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException("El nombre de la carpeta es obligatorio.", nameof(name));
        // The 80-character limit applies to the trimmed name, so surrounding spaces do not count.
        if (trimmed.Length > 80) throw new ArgumentException("El nombre de la carpeta no puede superar 80 caracteres.", nameof(name));
        return trimmed;
    }

    /// <summary>
    /// Guard run before repository calls; Guid.Empty is treated as no id.
    /// </summary>
    private static void EnsureId(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("El identificador no es válido.", nameof(id));
    }
}
