/*
 * Declares writing and reading a LibraryBackup at a caller-given path, plus writing a safety
 * backup without a path and getting a string back.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ILibraryBackupFileService
{
    Task WriteAsync(string path, LibraryBackup backup, CancellationToken cancellationToken = default);
    Task<LibraryBackup> ReadAsync(string path, CancellationToken cancellationToken = default);
    Task<string> WriteSafetyBackupAsync(LibraryBackup backup, CancellationToken cancellationToken = default);
}
