namespace WELMERO.Core.Models;

/// <summary>
/// One row detected from a tabular clipboard paste. Pure data.
/// </summary>
public sealed record BulkImportSourceRow(
    int RowNumber,
    string Title,
    string Category,
    string Content);

/// <summary>
/// Validation preview for one row: combines the raw paste with a list of human-readable
/// reasons that flag the row as rejected. <see cref="Status"/> reads "OK" when
/// <see cref="IsValid"/> is true, otherwise it joins the reasons.
/// </summary>
public sealed record BulkImportPreviewRow(
    int RowNumber,
    string Title,
    string Category,
    string Content,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A row counts as valid only when its error list is empty; any single reason rejects it.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    /// <summary>
    /// Reasons are joined with " · ", so two errors read "A · B" and a single error shows with no
    /// separator.
    /// </summary>
    public string Status => IsValid ? "OK" : string.Join(" · ", Errors);
}
