using WELMERO.Core.Models;

namespace WELMERO.Tests;

public sealed class FolderServiceTests
{
    [Fact]
    public async Task CreateRenameMoveDelete_ManageFolders()
    {
        using var library = await TestLibrary.CreateAsync();
        var work = await library.Folders.CreateAsync(" Trabajo ");
        var home = await library.Folders.CreateAsync("Casa");
        var child = await library.Folders.CreateAsync("Facturas", work.Id);

        await library.Folders.RenameAsync(child.Id, "Recibos");
        await library.Folders.MoveAsync(child.Id, home.Id);
        await library.Folders.MoveAsync(work.Id, home.Id);

        Assert.Equal("Trabajo", work.Name);
        var inHome = await library.Folders.ListAsync(home.Id, FolderSortMode.NameAscending);
        Assert.Equal(["Recibos", "Trabajo"], inHome.Select(x => x.Name));
        var roots = await library.Folders.ListAsync(null, FolderSortMode.NameAscending, includeHidden: true);
        Assert.Equal(["Casa"], roots.Select(x => x.Name));
    }

    [Fact]
    public async Task Delete_RemovesSubfolders_AndLeavesTheirSnippetsUnfiled()
    {
        using var library = await TestLibrary.CreateAsync();
        var root = await library.Folders.CreateAsync("Trabajo");
        var child = await library.Folders.CreateAsync("Facturas", root.Id);
        var inRoot = await library.TextBoxes.CreateAsync("Uno", null, "Texto");
        var inChild = await library.TextBoxes.CreateAsync("Dos", null, "Texto");
        await library.Folders.MoveTextBoxAsync(inRoot.Id, root.Id);
        await library.Folders.MoveTextBoxAsync(inChild.Id, child.Id);

        await library.Folders.DeleteAsync(root.Id);

        Assert.Null(await library.Folders.GetAsync(child.Id));
        Assert.Null(await library.Folders.GetTextBoxFolderIdAsync(inChild.Id));
        Assert.Equal(2, await library.Folders.CountUnfiledAsync());
    }

    [Fact]
    public async Task Folders_HaveAtMostTwoLevels()
    {
        using var library = await TestLibrary.CreateAsync();
        var root = await library.Folders.CreateAsync("Trabajo");
        var other = await library.Folders.CreateAsync("Casa");
        var child = await library.Folders.CreateAsync("Facturas", root.Id);

        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.CreateAsync("Tercer nivel", child.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.MoveAsync(other.Id, child.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.MoveAsync(root.Id, other.Id));
    }

    [Fact]
    public async Task FolderNames_AreUniquePerLevelInAnyCase()
    {
        using var library = await TestLibrary.CreateAsync();
        var root = await library.Folders.CreateAsync("Trabajo");
        var child = await library.Folders.CreateAsync("Casa", root.Id);
        await library.Folders.CreateAsync("Casa");

        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.CreateAsync("TRABAJO"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.CreateAsync("casa", root.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.RenameAsync(root.Id, "CASA"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.MoveAsync(child.Id, null));
    }

    [Fact]
    public async Task List_SortsOneLevelWithSnippetCounts_AndHidesHiddenUnlessAsked()
    {
        using var library = await TestLibrary.CreateAsync();
        var b = await library.Folders.CreateAsync("B");
        var c = await library.Folders.CreateAsync("C");
        var a = await library.Folders.CreateAsync("A");
        var bChild = await library.Folders.CreateAsync("B1", b.Id);
        var hidden = await library.Folders.CreateAsync("Oculta");
        await library.Folders.SetVisibilityAsync(hidden.Id, false);
        foreach (var folder in new Guid?[] { b.Id, bChild.Id, a.Id, null })
        {
            var item = await library.TextBoxes.CreateAsync("Nota", null, "Texto");
            if (folder is { } id)
                await library.Folders.MoveTextBoxAsync(item.Id, id);
        }

        async Task<string> Names(FolderSortMode mode) =>
            string.Concat((await library.Folders.ListAsync(null, mode)).Select(x => x.Name));
        Assert.Equal("ABC", await Names(FolderSortMode.NameAscending));
        Assert.Equal("CBA", await Names(FolderSortMode.NameDescending));
        Assert.Equal("ACB", await Names(FolderSortMode.CreatedNewest));
        Assert.Equal("BCA", await Names(FolderSortMode.CreatedOldest));
        Assert.Equal("BAC", await Names(FolderSortMode.CountDescending));
        Assert.Equal("CAB", await Names(FolderSortMode.CountAscending));
        var counts = (await library.Folders.ListAsync(null, FolderSortMode.NameAscending, includeHidden: true)).Select(x => (x.Name, x.TextBoxCount));
        Assert.Equal([("A", 1), ("B", 2), ("C", 0), ("Oculta", 0)], counts);
        Assert.Equal(1, await library.Folders.CountUnfiledAsync());
    }

    [Fact]
    public async Task VisibilityColourAndImage_AreStored()
    {
        using var library = await TestLibrary.CreateAsync();
        var folder = await library.Folders.CreateAsync("Trabajo");

        await library.Folders.SetVisibilityAsync(folder.Id, false);
        await library.Folders.SetColorAsync(folder.Id, " #a1b2c3 ");
        await library.Folders.SetImageAsync(folder.Id, " portada.png ");
        Assert.Empty(await library.Folders.ListAsync(null, FolderSortMode.NameAscending));
        await library.Folders.SetVisibilityAsync(folder.Id, true);

        var stored = Assert.Single(await library.Folders.ListAsync(null, FolderSortMode.NameAscending));
        Assert.Equal(("#A1B2C3", "portada.png"), (stored.ColorHex, stored.CustomImageFileName));
        await Assert.ThrowsAsync<ArgumentException>(() => library.Folders.SetColorAsync(folder.Id, "#ABC"));
    }

    [Fact]
    public async Task Password_SetUnlockLockChangeRemove()
    {
        using var library = await TestLibrary.CreateAsync();
        var folder = await library.Folders.CreateAsync("Privada");

        await library.Folders.SetPasswordAsync(folder.Id, "clave1");
        Assert.True(await library.Folders.CanAccessAsync(folder.Id));
        library.Folders.Lock(folder.Id);
        Assert.False(await library.Folders.CanAccessAsync(folder.Id));
        Assert.False(await library.Folders.UnlockAsync(folder.Id, "otra"));
        Assert.True(await library.Folders.UnlockAsync(folder.Id, "clave1"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.ChangePasswordAsync(folder.Id, "otra", "clave2"));
        await library.Folders.ChangePasswordAsync(folder.Id, "clave1", "clave2");
        library.Folders.Lock(folder.Id);
        Assert.False(await library.Folders.UnlockAsync(folder.Id, "clave1"));
        await library.Folders.RemovePasswordAsync(folder.Id, "clave2");

        Assert.False((await library.Folders.GetAsync(folder.Id))!.HasPassword);
        Assert.True(await library.Folders.CanAccessAsync(folder.Id));
    }

    [Fact]
    public async Task AccessCheck_ReturnsLockedParentFirst_AndHiddenFolderIsAnError()
    {
        using var library = await TestLibrary.CreateAsync();
        var parent = await library.Folders.CreateAsync("Privada");
        var child = await library.Folders.CreateAsync("Sub", parent.Id);
        await library.Folders.SetPasswordAsync(parent.Id, "clave1");
        await library.Folders.SetPasswordAsync(child.Id, "clave2");
        library.Folders.ResetSessionLocks();

        Assert.Equal(parent.Id, (await library.Folders.GetLockedBarrierAsync(child.Id))!.Id);
        await library.Folders.UnlockAsync(parent.Id, "clave1");
        Assert.Equal(child.Id, (await library.Folders.GetLockedBarrierAsync(child.Id))!.Id);

        await library.Folders.SetVisibilityAsync(parent.Id, false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.GetLockedBarrierAsync(child.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.CanAccessAsync(parent.Id));
    }

    [Fact]
    public async Task MoveTextBox_IntoAndOutOfFolder_RefusingLockedDestination()
    {
        using var library = await TestLibrary.CreateAsync();
        var open = await library.Folders.CreateAsync("Abierta");
        var locked = await library.Folders.CreateAsync("Cerrada");
        await library.Folders.SetPasswordAsync(locked.Id, "clave1");
        library.Folders.Lock(locked.Id);
        var item = await library.TextBoxes.CreateAsync("Nota", null, "Texto");

        await library.Folders.MoveTextBoxAsync(item.Id, open.Id);
        Assert.Equal(open.Id, await library.Folders.GetTextBoxFolderIdAsync(item.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.MoveTextBoxAsync(item.Id, locked.Id));
        Assert.Equal(open.Id, await library.Folders.GetTextBoxFolderIdAsync(item.Id));

        await library.Folders.MoveTextBoxAsync(item.Id, null);
        Assert.Null(await library.Folders.GetTextBoxFolderIdAsync(item.Id));
    }

    [Fact]
    public async Task Search_InOneFolder_RefusesLockedFolder()
    {
        using var library = await TestLibrary.CreateAsync();
        var folder = await library.Folders.CreateAsync("Privada");
        var inside = await library.TextBoxes.CreateAsync("Dentro", null, "Texto");
        await library.TextBoxes.CreateAsync("Fuera", null, "Texto");
        await library.Folders.MoveTextBoxAsync(inside.Id, folder.Id);

        var found = await library.Folders.SearchAsync(folder.Id, "dentro", null, TextBoxSortMode.NameAscending);
        var unfiled = await library.Folders.SearchAsync(null, null, null, TextBoxSortMode.NameAscending);
        await library.Folders.SetPasswordAsync(folder.Id, "clave1");
        library.Folders.Lock(folder.Id);

        Assert.Equal(["Dentro"], found.Select(x => x.Title));
        Assert.Equal(["Fuera"], unfiled.Select(x => x.Title));
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.Folders.SearchAsync(folder.Id, null, null, TextBoxSortMode.NameAscending));
    }

    [Fact]
    public async Task SearchAccessible_LeavesOutLockedAndHiddenFolders_AndSorts()
    {
        using var library = await TestLibrary.CreateAsync();
        var locked = await library.Folders.CreateAsync("Privada");
        var lockedChild = await library.Folders.CreateAsync("Sub", locked.Id);
        var hidden = await library.Folders.CreateAsync("Oculta");
        var open = await library.Folders.CreateAsync("Abierta");
        await library.TextBoxes.CreateAsync("E", null, "xxxxx");
        foreach (var (title, content, folder) in new[] { ("A", "xxx", locked.Id), ("B", "x", lockedChild.Id), ("C", "xx", hidden.Id), ("D", "xxxx", open.Id) })
            await library.Folders.MoveTextBoxAsync((await library.TextBoxes.CreateAsync(title, null, content)).Id, folder);
        await library.Folders.SetPasswordAsync(locked.Id, "clave1");
        await library.Folders.SetVisibilityAsync(hidden.Id, false);
        library.Folders.Lock(locked.Id);

        async Task<string> Titles(TextBoxSortMode mode) =>
            string.Concat((await library.Folders.SearchAccessibleAsync(null, null, mode)).Select(x => x.Title));
        Assert.Equal("DE", await Titles(TextBoxSortMode.NameAscending));
        await library.Folders.UnlockAsync(locked.Id, "clave1");
        Assert.Equal("ABDE", await Titles(TextBoxSortMode.NameAscending));
        Assert.Equal("EDBA", await Titles(TextBoxSortMode.NameDescending));
        Assert.Equal("DBAE", await Titles(TextBoxSortMode.CreatedNewest));
        Assert.Equal("EABD", await Titles(TextBoxSortMode.CreatedOldest));
        Assert.Equal("EDAB", await Titles(TextBoxSortMode.SizeDescending));
        Assert.Equal("BADE", await Titles(TextBoxSortMode.SizeAscending));
    }
}
