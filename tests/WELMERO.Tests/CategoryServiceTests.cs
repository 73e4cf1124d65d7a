namespace WELMERO.Tests;

public sealed class CategoryServiceTests
{
    [Fact]
    public async Task CreateRenameDelete_ManageCategories()
    {
        using var library = await TestLibrary.CreateAsync();

        var created = await library.Categories.CreateAsync(" Casa ");
        var renamed = await library.Categories.RenameAsync(created.Id, "Hogar");
        var other = await library.Categories.CreateAsync("Trabajo");
        await library.Categories.DeleteAsync(other.Id);

        Assert.Equal("Casa", created.Name);
        Assert.Equal(created.CreatedAt, renamed.CreatedAt);
        var remaining = Assert.Single(await library.Categories.ListAsync());
        Assert.Equal((created.Id, "Hogar"), (remaining.Id, remaining.Name));
    }

    [Fact]
    public async Task NameTakenInAnyCase_IsRefused()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.Categories.CreateAsync("Casa");
        var other = await library.Categories.CreateAsync("Trabajo");

        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Categories.CreateAsync("CASA"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Categories.RenameAsync(other.Id, "casa"));
        Assert.Equal("TRABAJO", (await library.Categories.RenameAsync(other.Id, "TRABAJO")).Name);
    }

    [Fact]
    public async Task Delete_LeavesItsSnippetsWithoutCategory()
    {
        using var library = await TestLibrary.CreateAsync();
        var item = await library.TextBoxes.CreateAsync("Nota", "Casa", "Texto");

        await library.Categories.DeleteAsync(item.CategoryId!.Value);

        var stored = Assert.Single(await library.TextBoxes.SearchAsync(null, null));
        Assert.Null(stored.CategoryId);
        Assert.Empty(await library.Categories.ListAsync());
    }
}
