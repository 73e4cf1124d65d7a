namespace WELMERO.Tests;

public sealed class BulkImportServiceTests
{
    [Fact]
    public async Task WriteTemplate_WritesTheHeaderRowAlone()
    {
        using var library = await TestLibrary.CreateAsync();
        var path = Path.Combine(library.DataDirectory, "plantilla.csv");

        await library.BulkImport.WriteTemplateAsync(path);

        Assert.Equal("Título,Categoría,Texto\r\n", await File.ReadAllTextAsync(path));
        Assert.False((await library.BulkImport.PrepareAsync(path)).CanImport);
    }

    [Fact]
    public async Task TemplateWithRowsAdded_ImportsRowsWithTheirCategories()
    {
        using var library = await TestLibrary.CreateAsync();
        var path = Path.Combine(library.DataDirectory, "lote.csv");
        await library.BulkImport.WriteTemplateAsync(path);
        await File.AppendAllTextAsync(path, "Saludo,Correo,Hola\r\nFirma, correo ,Ana\r\nNota,,Texto\r\n");

        var preview = await library.BulkImport.PrepareAsync(path);
        await library.BulkImport.ImportAsync(preview);

        Assert.True(preview.CanImport);
        var items = (await library.TextBoxes.SearchAsync(null, null)).OrderBy(x => x.Title).Select(x => (x.Title, x.CategoryName, x.Content));
        Assert.Equal([("Firma", "Correo", "Ana"), ("Nota", null, "Texto"), ("Saludo", "Correo", "Hola")], items);
    }

    [Fact]
    public async Task PreviewWithRowInError_ShowsErrorsByRowNumber_AndCannotBeImported()
    {
        using var library = await TestLibrary.CreateAsync();
        var path = Path.Combine(library.DataDirectory, "lote.csv");
        await File.WriteAllTextAsync(path, "Título,Categoría,Texto\nBien,,Texto\n,,\n  ,Casa\n");

        var preview = await library.BulkImport.PrepareAsync(path);

        Assert.Equal([(2, "OK"), (4, "Título obligatorio · Texto obligatorio")], preview.Rows.Select(x => (x.RowNumber, x.Status)));
        Assert.False(preview.CanImport);
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.BulkImport.ImportAsync(preview));
        Assert.Empty(await library.TitlesAsync());
    }

    [Fact]
    public async Task QuotedFields_WithCommasQuotesAndLineBreaks_ComeThroughWhole()
    {
        using var library = await TestLibrary.CreateAsync();
        var path = Path.Combine(library.DataDirectory, "lote.csv");
        await File.WriteAllTextAsync(path, "Título,Categoría,Texto\r\n\"Uno, dos\",\"Casa \"\"A\"\"\",\"Línea 1\r\nLínea 2\"\r\nSiguiente,,x");

        var preview = await library.BulkImport.PrepareAsync(path);

        Assert.Equal([(2, "Uno, dos", "Casa \"A\"", "Línea 1\r\nLínea 2"), (3, "Siguiente", null, "x")],
            preview.Rows.Select(x => (x.RowNumber, x.Title, x.Category, x.Content)));
    }
}
