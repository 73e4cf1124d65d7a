/*
 * Declares storing one batch of bulk import items in a single call.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface IBulkImportRepository
{
    Task ImportBatchAsync(IReadOnlyList<BulkImportItem> items, CancellationToken cancellationToken = default);
}
