/*
 * Summarizes the per-row validity of an import preview and decides whether importing may proceed.
 */
namespace WELMERO.Core.Models;

public sealed record BulkImportPreview(IReadOnlyList<BulkImportPreviewRow> Rows)
{
    public int ValidCount => Rows.Count(row => row.IsValid);
    public int ErrorCount => Rows.Count - ValidCount;
    /// <summary>
    /// An empty preview cannot import even though its error count is zero.
    /// </summary>
    public bool CanImport => Rows.Count > 0 && ErrorCount == 0;
}
