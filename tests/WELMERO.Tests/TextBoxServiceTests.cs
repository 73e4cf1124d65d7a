/*
 * Exercises TextBoxService against a real SQLite library: creation with trimming and category
 * reuse, validation, update, delete, search with case-insensitive and literal matching, clipboard
 * copy and category listing. Each test builds its own TestLibrary, so no data carries over between
 * tests.
 */
namespace WELMERO.Tests;

public sealed class TextBoxServiceTests
{
    [Fact]
    public async Task Create_TrimsFields_AndReusesCategoryInAnyCase()
    {
        using var library = await TestLibrary.CreateAsync();

        var first = await library.TextBoxes.CreateAsync("  Saludo ", " Correo ", " Hola ");
        var second = await library.TextBoxes.CreateAsync("Firma", "correo", "Un saludo");
        var uncategorised = await library.TextBoxes.CreateAsync("Nota", "   ", "Texto");

        Assert.Equal("Saludo", first.Title);
        // The title is trimmed, but the content keeps its surrounding spaces.
        Assert.Equal(" Hola ", first.Content);
        Assert.NotNull(first.CategoryId);
        // "correo" finds the category created from " Correo " regardless of case, and the listing
        // below shows that the first spelling, Correo, is the one kept.
        Assert.Equal(first.CategoryId, second.CategoryId);
        // A whitespace-only category means no category rather than a blank one.
        Assert.Null(uncategorised.CategoryId);
        Assert.Equal(["Correo"], await library.TextBoxes.ListCategoryNamesAsync());
    }

    [Fact]
    public async Task Create_RefusesEmptyTitleOrContent()
    {
        using var library = await TestLibrary.CreateAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => library.TextBoxes.CreateAsync("  ", null, "Texto"));
        await Assert.ThrowsAsync<ArgumentException>(() => library.TextBoxes.CreateAsync("Título", null, ""));
        // Neither refused call leaves a row behind.
        Assert.Empty(await library.TitlesAsync());
    }

    [Fact]
    public async Task Update_KeepsCreationDate_AndRefusesMissingSnippet()
    {
        using var library = await TestLibrary.CreateAsync();
        var created = await library.TextBoxes.CreateAsync("Antes", null, "Texto");

        var updated = await library.TextBoxes.UpdateAsync(created.Id, "Después", "Trabajo", "Nuevo");

        // Editing replaces title, category and content but keeps the original creation time.
        Assert.Equal(created.CreatedAt, updated.CreatedAt);
        var stored = Assert.Single(await library.TextBoxes.SearchAsync(null, null));
        Assert.Equal(("Después", "Trabajo", "Nuevo", created.CreatedAt), (stored.Title, stored.CategoryName, stored.Content, stored.CreatedAt));
        // An unknown id throws InvalidOperationException instead of doing nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.TextBoxes.UpdateAsync(Guid.NewGuid(), "X", null, "Y"));
    }

    [Fact]
    public async Task Delete_RemovesSnippet()
    {
        using var library = await TestLibrary.CreateAsync();
        var kept = await library.TextBoxes.CreateAsync("Queda", null, "Texto");
        var removed = await library.TextBoxes.CreateAsync("Sale", null, "Texto");

        await library.TextBoxes.DeleteAsync(removed.Id);

        Assert.Equal([kept.Title], await library.TitlesAsync());
        // Deleting the same id a second time fails, in the same way as updating a missing snippet.
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.TextBoxes.DeleteAsync(removed.Id));
    }

    [Fact]
    public async Task Search_MatchesTitleOrContentInAnyCase_AndFiltersByCategory()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.TextBoxes.CreateAsync("Factura de luz", "Casa", "Pagar");
        await library.TextBoxes.CreateAsync("Recordatorio", "Trabajo", "Enviar la FACTURA");
        await library.TextBoxes.CreateAsync("Otro", "Casa", "Nada");

        // The padded, lower-case query matches an upper-case word in one title and in one content,
        // so both fields are searched without regard to case.
        Assert.Equal(["Factura de luz", "Recordatorio"], await library.TitlesAsync(" factura "));
        Assert.Equal(["Factura de luz", "Otro"], await library.TitlesAsync(null, "casa"));
        // Query and category together narrow the result to the snippet that meets both.
        Assert.Equal(["Factura de luz"], await library.TitlesAsync("factura", "Casa"));
    }

    [Fact]
    public async Task Search_TakesPercentAndUnderscoreLiterally()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.TextBoxes.CreateAsync("Descuento 50%", null, "Texto");
        await library.TextBoxes.CreateAsync("Descuento 500", null, "Texto");
        await library.TextBoxes.CreateAsync("mi_archivo", null, "Texto");
        await library.TextBoxes.CreateAsync("mixarchivo", null, "Texto");

        // In a SQL LIKE pattern % and _ are wildcards. Passed unescaped, "50%" would also match
        // "Descuento 500" and "i_a" would match "mixarchivo", so a single result shows they are
        // taken literally.
        Assert.Equal(["Descuento 50%"], await library.TitlesAsync("50%"));
        Assert.Equal(["mi_archivo"], await library.TitlesAsync("i_a"));
    }

    [Fact]
    public async Task Copy_PutsContentOnClipboard_AndEmptyClipboardIsAnError()
    {
        using var library = await TestLibrary.CreateAsync();
        // Reading before anything has been copied throws instead of returning empty text.
        Assert.Throws<InvalidOperationException>(() => library.TextBoxes.ReadClipboardText());
        var item = await library.TextBoxes.CreateAsync("Firma", null, "Atentamente,\nAna");

        library.TextBoxes.Copy(item);

        Assert.Equal("Atentamente,\nAna", library.TextBoxes.ReadClipboardText());
    }

    [Fact]
    public async Task ListCategoryNames_ListsEachCategoryOnceInOrder()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.TextBoxes.CreateAsync("Uno", "trabajo", "Texto");
        await library.TextBoxes.CreateAsync("Dos", "Casa", "Texto");
        await library.TextBoxes.CreateAsync("Tres", "Trabajo", "Texto");

        // "Trabajo" reuses the category created as "trabajo", so it appears once under its first
        // spelling, and the names come back sorted.
        Assert.Equal(["Casa", "trabajo"], await library.TextBoxes.ListCategoryNamesAsync());
    }
}
