/*
 * Exports the library to a backup file, reads backups back and restores them, and rejects any
 * backup that fails a structural check. Export and restore both take a snapshot from the
 * repository and wrap it with CreateBackup, which stamps the current schema version and UTC time.
 * ReadAsync and RestoreAsync both run Validate, so a backup built in memory is checked as well as
 * one read from disk. Validate checks categories first, then folders in two passes (their own
 * fields, then parent links and sibling names), then text boxes. It throws InvalidDataException at
 * the first problem, and text boxes come last because they are checked against the category and
 * folder ID sets built before them.
 */
using System.Security.Cryptography;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Core.Services;

public sealed class LibraryBackupService
{
    /// <summary>
    /// Version written by every export; Validate accepts only this and the legacy version.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Backups with this version carry no folders: any Folders they hold are ignored by both
    /// Validate and RestoreAsync.
    /// </summary>
    private const int LegacySchemaVersion = 1;
    private readonly ILibrarySnapshotRepository repository;
    private readonly ILibraryBackupFileService fileService;

    public LibraryBackupService(ILibrarySnapshotRepository repository, ILibraryBackupFileService fileService)
    {
        this.repository = repository;
        this.fileService = fileService;
    }

    public async Task ExportAsync(string path, CancellationToken cancellationToken = default)
    {
        var snapshot = await repository.ExportSnapshotAsync(cancellationToken);
        var backup = CreateBackup(snapshot);
        await fileService.WriteAsync(path, backup, cancellationToken);
    }

    /// <summary>
    /// Returns the backup only once Validate accepts it.
    /// </summary>
    public async Task<LibraryBackup> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var backup = await fileService.ReadAsync(path, cancellationToken);
        Validate(backup);
        return backup;
    }

    public async Task<string?> RestoreAsync(LibraryBackup backup, CancellationToken cancellationToken = default)
    {
        // Validated again here because the argument need not come from ReadAsync.
        Validate(backup);

        // The current library is saved as a safety backup before anything is replaced, so if that
        // write throws the replace never runs; the returned path is whatever the file service
        // reports and may be null.
        var current = await repository.ExportSnapshotAsync(cancellationToken);
        var safetyBackupPath = await fileService.WriteSafetyBackupAsync(CreateBackup(current), cancellationToken);
        // Folders are resolved exactly as in Validate, so a legacy backup restores with no
        // folders, and its text boxes were already checked against an empty folder set.
        var snapshot = new LibrarySnapshot(
            backup.Categories,
            backup.TextBoxes,
            backup.SchemaVersion == LegacySchemaVersion
                ? Array.Empty<LibraryFolderSnapshot>()
                : backup.Folders ?? Array.Empty<LibraryFolderSnapshot>());
        await repository.ReplaceSnapshotAsync(snapshot, cancellationToken);
        return safetyBackupPath;
    }

    /// <summary>
    /// A null folder list in the snapshot becomes an empty array, so a backup built here never
    /// holds null folders.
    /// </summary>
    private static LibraryBackup CreateBackup(LibrarySnapshot snapshot)
        => new(
            CurrentSchemaVersion,
            DateTimeOffset.UtcNow,
            snapshot.Categories,
            snapshot.TextBoxes,
            snapshot.Folders ?? Array.Empty<LibraryFolderSnapshot>());

    private static void Validate(LibraryBackup backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (backup.Categories is null || backup.TextBoxes is null)
        {
            throw new InvalidDataException("El respaldo no contiene colecciones válidas.");
        }
        // Any other version, for example 0 or 3, is rejected before any content is inspected.
        if (backup.SchemaVersion is not (LegacySchemaVersion or CurrentSchemaVersion))
        {
            throw new InvalidDataException($"Versión de respaldo no soportada: {backup.SchemaVersion}. Compatibles: {LegacySchemaVersion} y {CurrentSchemaVersion}.");
        }

        // Resolved the same way as in RestoreAsync, so the checks below cover exactly the folders
        // that would be restored.
        var folders = backup.SchemaVersion == LegacySchemaVersion
            ? Array.Empty<LibraryFolderSnapshot>()
            : backup.Folders ?? Array.Empty<LibraryFolderSnapshot>();
        var categoryIds = new HashSet<Guid>();
        // Category names must be unique ignoring case, so "Work" and "work" count as duplicates; a
        // name with leading or trailing whitespace is also rejected.
        var categoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in backup.Categories)
        {
            if (category.Id == Guid.Empty)
            {
                throw new InvalidDataException("El respaldo contiene una categoría con ID inválido.");
            }
            if (string.IsNullOrWhiteSpace(category.Name) || category.Name != category.Name.Trim())
            {
                throw new InvalidDataException("El respaldo contiene un nombre de categoría inválido.");
            }
            if (!categoryIds.Add(category.Id))
            {
                throw new InvalidDataException("El respaldo contiene IDs de categoría duplicados.");
            }
            if (!categoryNames.Add(category.Name))
            {
                throw new InvalidDataException("El respaldo contiene nombres de categoría duplicados.");
            }
        }

        // First folder pass checks each folder on its own and fills folderIds, which the text box
        // checks later rely on.
        var folderIds = new HashSet<Guid>();
        foreach (var folder in folders)
        {
            if (folder.Id == Guid.Empty || !folderIds.Add(folder.Id))
            {
                throw new InvalidDataException("El respaldo contiene un ID de carpeta inválido o duplicado.");
            }
            if (string.IsNullOrWhiteSpace(folder.Name) || folder.Name != folder.Name.Trim())
            {
                throw new InvalidDataException("El respaldo contiene un nombre de carpeta inválido.");
            }
            // The name must be a bare file name: Path.GetFileName strips any directory part, so a
            // value such as "img/a.png" differs from its result and is rejected.
            if (folder.CustomImageFileName is not null && Path.GetFileName(folder.CustomImageFileName) != folder.CustomImageFileName)
            {
                throw new InvalidDataException("El respaldo contiene una referencia de imagen de carpeta inválida.");
            }
            if (folder.ColorHex is not null)
            {
                // Accepts exactly "#" plus six hex digits in either case, such as "#1A2b3C"; a
                // shorter form or one with an alpha channel fails.
                var isHex = folder.ColorHex.Length == 7
                    && folder.ColorHex[0] == '#'
                    && folder.ColorHex.Skip(1).All(Uri.IsHexDigit);
                if (!isHex)
                {
                    throw new InvalidDataException("El respaldo contiene un color de carpeta inválido.");
                }
            }
            if (folder.Password is not null)
            {
                // Iterations must lie between 10,000 and 2,000,000 inclusive.
                if (string.IsNullOrWhiteSpace(folder.Password.SaltBase64)
                    || string.IsNullOrWhiteSpace(folder.Password.VerifierBase64)
                    || folder.Password.Iterations < 10_000
                    || folder.Password.Iterations > 2_000_000)
                {
                    throw new InvalidDataException("El respaldo contiene metadatos de contraseña inválidos.");
                }
                try
                {
                    var salt = Convert.FromBase64String(folder.Password.SaltBase64);
                    var verifier = Convert.FromBase64String(folder.Password.VerifierBase64);
                    // Decoded salt must be 8 to 64 bytes and the verifier 16 to 64 bytes; this
                    // InvalidDataException is not a FormatException, so the catch below lets it
                    // through unchanged.
                    if (salt.Length is < 8 or > 64 || verifier.Length is < 16 or > 64)
                    {
                        throw new InvalidDataException("El respaldo contiene metadatos de contraseña inválidos.");
                    }
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException("El respaldo contiene metadatos de contraseña inválidos.", exception);
                }
            }
            if (folder.CustomImageBase64 is not null)
            {
                // The encoded length is capped before decoding, which bounds the work and memory
                // FromBase64String can use; the decoded size is checked separately in
                // ValidateFolderImage.
                if (folder.CustomImageBase64.Length > 7_000_000)
                {
                    throw new InvalidDataException("La imagen de carpeta del respaldo supera el límite permitido.");
                }
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(folder.CustomImageBase64);
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException("El respaldo contiene una imagen de carpeta inválida.", exception);
                }
                ValidateFolderImage(folder.CustomImageFileName, bytes);
            }
        }

        // Second pass checks structure: a parent must exist in the list and must itself have no
        // parent, so nesting stops at two levels, and a folder naming itself as its parent fails
        // because it then has a parent.
        var folderScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (folder.ParentFolderId is { } parentId)
            {
                var parent = folders.FirstOrDefault(x => x.Id == parentId)
                    ?? throw new InvalidDataException($"La carpeta \"{folder.Name}\" referencia una carpeta principal inexistente.");
                if (parent.ParentFolderId is not null)
                {
                    throw new InvalidDataException("El respaldo contiene más de dos niveles de carpetas.");
                }
            }
            // Sibling names must be unique ignoring case. The key joins the parent GUID, or "ROOT"
            // for a top-level folder, with the name, so "Docs" may appear once at the root and
            // once under each parent.
            var scope = $"{folder.ParentFolderId?.ToString("D") ?? "ROOT"}|{folder.Name}";
            if (!folderScopes.Add(scope))
            {
                throw new InvalidDataException("El respaldo contiene nombres de carpeta duplicados en el mismo nivel.");
            }
        }

        // Text box IDs must be unique and titles non-blank and trimmed, but content only needs to
        // be non-empty, so whitespace-only content passes.
        var textIds = new HashSet<Guid>();
        foreach (var textBox in backup.TextBoxes)
        {
            if (textBox.Id == Guid.Empty)
            {
                throw new InvalidDataException("El respaldo contiene una caja con ID inválido.");
            }
            if (!textIds.Add(textBox.Id))
            {
                throw new InvalidDataException("El respaldo contiene IDs de caja duplicados.");
            }
            if (string.IsNullOrWhiteSpace(textBox.Title) || textBox.Title != textBox.Title.Trim())
            {
                throw new InvalidDataException("El respaldo contiene una caja con título inválido.");
            }
            if (string.IsNullOrEmpty(textBox.Content))
            {
                throw new InvalidDataException($"La caja \"{textBox.Title}\" no tiene contenido.");
            }
            if (textBox.CategoryId is { } categoryId && !categoryIds.Contains(categoryId))
            {
                throw new InvalidDataException($"La caja \"{textBox.Title}\" referencia una categoría inexistente.");
            }
            // For a legacy backup folderIds is empty, so any text box that names a folder is
            // rejected.
            if (textBox.FolderId is { } folderId && !folderIds.Contains(folderId))
            {
                throw new InvalidDataException($"La caja \"{textBox.Title}\" referencia una carpeta inexistente.");
            }
        }
    }

    /// <summary>
    /// Requires a file name whenever image data exists, limits the extension to .png, .jpg or .jpeg
    /// ignoring case, and limits the decoded size to 1 to 5,242,880 bytes.
    /// </summary>
    private static void ValidateFolderImage(string? fileName, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidDataException("El respaldo contiene una imagen sin nombre de archivo.");
        }
        var extension = Path.GetExtension(fileName);
        if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("El respaldo contiene un formato de imagen de carpeta no soportado.");
        }
        if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024)
        {
            throw new InvalidDataException("La imagen de carpeta del respaldo supera el límite permitido.");
        }
        // Compares the leading bytes with the fixed signature for the declared type: eight bytes
        // for .png, three shared by .jpg and .jpeg; an array that is too short fails the length
        // guard instead of throwing.
        var matchesSignature = extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? bytes.Length >= 8
                && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A
            : bytes.Length >= 3
                && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!matchesSignature)
        {
            throw new InvalidDataException("La imagen de carpeta del respaldo no coincide con su formato declarado.");
        }
    }
}
