/*
 * Declares file operations for bulk import: writing a template to a path and reading its rows
 * back.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface IBulkImportFileService
{
    Task WriteTemplateAsync(string path, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BulkImportSourceRow>> ReadAsync(string path, CancellationToken cancellationToken = default);
}
