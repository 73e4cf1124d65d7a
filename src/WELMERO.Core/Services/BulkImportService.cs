/*
 * Reads rows from an import file, validates each into a preview, and writes nothing until
 * ImportAsync is called. Callers run PrepareAsync, inspect the preview, then pass that same
 * preview to ImportAsync. ImportAsync refuses the preview when CanImport is false and otherwise
 * sends all rows to the repository in one batch.
 */
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Core.Services;

public sealed class BulkImportService
{
    private readonly IBulkImportFileService _fileService;
    private readonly IBulkImportRepository _repository;

    public BulkImportService(IBulkImportFileService fileService, IBulkImportRepository repository)
    {
        _fileService = fileService;
        _repository = repository;
    }

    public Task WriteTemplateAsync(string path, CancellationToken cancellationToken = default) =>
        _fileService.WriteTemplateAsync(path, cancellationToken);

    public async Task<BulkImportPreview> PrepareAsync(string path, CancellationToken cancellationToken = default)
    {
        var rows = await _fileService.ReadAsync(path, cancellationToken).ConfigureAwait(false);
        return new BulkImportPreview(rows.Select(ValidateRow).ToArray());
    }

    public Task ImportAsync(BulkImportPreview preview, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        if (!preview.CanImport)
            throw new InvalidOperationException("El lote contiene errores o no tiene filas válidas. Corrija el archivo antes de importar.");

        var items = preview.Rows.Select(row => new BulkImportItem(row.Title, row.Category, row.Content)).ToArray();
        return _repository.ImportBatchAsync(items, cancellationToken);
    }

    /// <summary>
    /// Errors are collected rather than thrown, so one row can carry both messages. The title is
    /// trimmed and must not be empty, and a blank category becomes null. Content is kept untrimmed,
    /// and only an empty string is flagged.
    /// </summary>
    private static BulkImportPreviewRow ValidateRow(BulkImportSourceRow source)
    {
        var errors = new List<string>();
        var title = source.Title.Trim();
        var category = string.IsNullOrWhiteSpace(source.Category) ? null : source.Category.Trim();
        if (title.Length == 0)
            errors.Add("Título obligatorio");
        if (source.Content.Length == 0)
            errors.Add("Texto obligatorio");
        return new BulkImportPreviewRow(source.RowNumber, title, category, source.Content, errors);
    }
}
