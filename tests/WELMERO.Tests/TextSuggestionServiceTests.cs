/*
 * Feeds real library titles and category names into the static TextSuggestionService helpers and
 * checks which entries they return and in what order.
 */
using WELMERO.Core.Services;

namespace WELMERO.Tests;

public sealed class TextSuggestionServiceTests
{
    [Fact]
    public async Task SuggestTitles_RanksTheLibraryTitlesThatMatchTheInput()
    {
        using var library = await TestLibrary.CreateAsync();
        foreach (var title in new[] { "Firma correo", "Correo", "Correo de bienvenida", "Respuesta al correo", "Factura" })
            await library.TextBoxes.CreateAsync(title, null, "Texto");
        var titles = (await library.TextBoxes.SearchAsync(null, null)).Select(x => x.Title);

        // The input is trimmed and matched without case. The expected order puts the exact match
        // first, then the title that starts with it, then the two that contain it further in, and
        // Factura is left out.
        Assert.Equal(["Correo", "Correo de bienvenida", "Firma correo", "Respuesta al correo"], TextSuggestionService.SuggestTitles(titles, " correo "));
        // Blank title input suggests nothing.
        Assert.Empty(TextSuggestionService.SuggestTitles(titles, " "));
    }

    [Fact]
    public async Task SuggestCategories_RanksTheLibraryCategories_AndListsAllForEmptyInput()
    {
        using var library = await TestLibrary.CreateAsync();
        foreach (var category in new[] { "Trabajo", "Casa", "Teletrabajo" })
            await library.TextBoxes.CreateAsync("Nota", category, "Texto");
        var categories = await library.TextBoxes.ListCategoryNamesAsync();

        // "Trabajo" starts with the input and ranks above "Teletrabajo", which only contains it.
        Assert.Equal(["Trabajo", "Teletrabajo"], TextSuggestionService.SuggestCategories(categories, "tra"));
        // Unlike titles, empty category input returns every category, in alphabetical order.
        Assert.Equal(["Casa", "Teletrabajo", "Trabajo"], TextSuggestionService.SuggestCategories(categories, ""));
    }
}
