/*
 * Declares exporting a LibrarySnapshot and replacing stored library data with a snapshot the
 * caller supplies.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ILibrarySnapshotRepository
{
    Task<LibrarySnapshot> ExportSnapshotAsync(CancellationToken cancellationToken = default);
    Task ReplaceSnapshotAsync(LibrarySnapshot snapshot, CancellationToken cancellationToken = default);
}
