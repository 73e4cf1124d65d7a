using System.Text.Json;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;
using WELMERO.Infrastructure.Storage;

namespace WELMERO.Infrastructure.Files;

/// <summary>
/// Keeps backups as indented UTF-8 JSON files; safety backups go to their own folder, one new file
/// each.
/// </summary>
public sealed class JsonLibraryBackupFileService : ILibraryBackupFileService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _safetyBackupDirectory;

    public JsonLibraryBackupFileService(string? safetyBackupDirectory = null)
    {
        // When no directory is given, safety backups go to the application's default backups path.
        _safetyBackupDirectory = safetyBackupDirectory ?? AppPaths.BackupsDirectory;
    }

    public async Task WriteAsync(string path, LibraryBackup backup, CancellationToken cancellationToken = default)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, backup, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LibraryBackup> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        try
        {
            // A literal null deserializes to null and is refused like malformed JSON.
            return await JsonSerializer.DeserializeAsync<LibraryBackup>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("El archivo no contiene un respaldo.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("El archivo de respaldo no es válido.", exception);
        }
    }

    public async Task<string> WriteSafetyBackupAsync(LibraryBackup backup, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_safetyBackupDirectory);
        // The UTC time dates the file; the random suffix keeps two backups in a row apart.
        var fileName = $"respaldo-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json";
        var path = Path.Combine(_safetyBackupDirectory, fileName);
        await WriteAsync(path, backup, cancellationToken).ConfigureAwait(false);
        return path;
    }
}
