using System.Text;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Infrastructure.Files;

/// <summary>
/// Bulk import files are UTF-8 CSV with a header row, comma-separated and quoted as in RFC 4180.
/// </summary>
public sealed class CsvBulkImportFileService : IBulkImportFileService
{
    private const string Header = "Título,Categoría,Texto";

    public Task WriteTemplateAsync(string path, CancellationToken cancellationToken = default) =>
        File.WriteAllTextAsync(path, Header + "\r\n", Encoding.UTF8, cancellationToken);

    public async Task<IReadOnlyList<BulkImportSourceRow>> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var text = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        var records = ParseRecords(text);
        var rows = new List<BulkImportSourceRow>();
        // The header is record 1, as a spreadsheet numbers its rows; empty records keep their
        // number but give no row.
        for (var index = 1; index < records.Count; index++)
        {
            var fields = records[index];
            if (fields.All(field => field.Length == 0))
                continue;
            rows.Add(new BulkImportSourceRow(index + 1, FieldAt(fields, 0), FieldAt(fields, 1), FieldAt(fields, 2)));
        }

        return rows;
    }

    private static string FieldAt(List<string> fields, int index) =>
        index < fields.Count ? fields[index] : string.Empty;

    /// <summary>
    /// A quoted field may hold commas, line breaks and doubled quotes; records end at CRLF, LF or CR
    /// outside quotes.
    /// </summary>
    private static List<List<string>> ParseRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"')
                    field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    field.Append(text[++i]);
                else
                    quoted = false;
            }
            else if (ch == '"')
                quoted = true;
            else if (ch == ',')
            {
                record.Add(field.ToString());
                field.Clear();
            }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                record.Add(field.ToString());
                field.Clear();
                records.Add(record);
                record = [];
            }
            else
                field.Append(ch);
        }

        // The last record needs no line break after it.
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            records.Add(record);
        }

        return records;
    }
}
