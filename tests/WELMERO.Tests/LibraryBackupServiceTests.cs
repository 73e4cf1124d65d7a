using WELMERO.Core.Models;
using WELMERO.Core.Services;

namespace WELMERO.Tests;

public sealed class LibraryBackupServiceTests
{
    /// <summary>
    /// Only the byte-for-byte round trip of this file matters; the restore test compares it against
    /// these exact bytes.
    /// </summary>
    private static readonly byte[] PngBytes = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    /// <summary>
    /// Categories, snippets and folders: one locked with a password, one with an image in the
    /// assets folder and one with a colour.
    /// </summary>
    private static async Task<TestLibrary> CreateFilledLibraryAsync()
    {
        var library = await TestLibrary.CreateAsync();
        var locked = await library.Folders.CreateAsync("Privada");
        var pictured = await library.Folders.CreateAsync("Fotos");
        // Nested under the pictured folder, so the backup has to carry a parent link as well as
        // the colour.
        var coloured = await library.Folders.CreateAsync("Color", pictured.Id);
        await library.Folders.SetPasswordAsync(locked.Id, "clave1");
        Directory.CreateDirectory(library.AssetsDirectory);
        await File.WriteAllBytesAsync(Path.Combine(library.AssetsDirectory, "portada.png"), PngBytes);
        await library.Folders.SetImageAsync(pictured.Id, "portada.png");
        await library.Folders.SetColorAsync(coloured.Id, "#A1B2C3");
        var secret = await library.TextBoxes.CreateAsync("Secreto", "Casa", "Texto");
        var note = await library.TextBoxes.CreateAsync("Nota", "Trabajo", "Texto");
        // No category, so the backup also covers a snippet with a null category.
        await library.TextBoxes.CreateAsync("Suelta", null, "Texto");
        await library.Folders.MoveTextBoxAsync(secret.Id, locked.Id);
        await library.Folders.MoveTextBoxAsync(note.Id, coloured.Id);
        // Hidden, yet the export test still counts three folders, so hidden folders must be
        // exported too.
        await library.Folders.SetVisibilityAsync(coloured.Id, false);
        return library;
    }

    private static LibraryBackup SmallBackup(int schemaVersion, DateTimeOffset date, Guid? categoryId = null)
    {
        var category = new LibraryCategorySnapshot(Guid.NewGuid(), "Casa", date, date);
        var folder = new LibraryFolderSnapshot(Guid.NewGuid(), "Carpeta", null, date, date, true, null, null, null);
        // Overriding the category lets a test point the snippet at a category absent from the
        // backup.
        var textBox = new LibraryTextBoxSnapshot(Guid.NewGuid(), "Nota", categoryId ?? category.Id, "Texto", date, date);
        return new LibraryBackup(schemaVersion, date, [category], [textBox], [folder]);
    }

    [Fact]
    public async Task Export_WritesTheWholeLibraryToAFile()
    {
        using var library = await CreateFilledLibraryAsync();
        var path = Path.Combine(library.DataDirectory, "respaldo.json");

        await library.Backups.ExportAsync(path);

        var backup = await library.Backups.ReadAsync(path);
        var snapshot = await library.TextBoxRepository.ExportSnapshotAsync();
        Assert.Equal(LibraryBackupService.CurrentSchemaVersion, backup.SchemaVersion);
        // Strict equivalence: the file holds exactly what the repository snapshot holds, with no
        // extra or missing members.
        Assert.Equivalent(snapshot, new LibrarySnapshot(backup.Categories, backup.TextBoxes, backup.Folders), strict: true);
        Assert.Equal(3, backup.Folders!.Count);
        Assert.Equal(3, backup.TextBoxes.Count);
    }

    [Fact]
    public async Task Restore_BringsBackTheLibraryAsItWas()
    {
        using var library = await CreateFilledLibraryAsync();
        var before = await library.TextBoxRepository.ExportSnapshotAsync();
        var lockedId = before.Folders!.Single(x => x.Name == "Privada").Id;
        var path = Path.Combine(library.DataDirectory, "respaldo.json");
        await library.Backups.ExportAsync(path);
        // Hidden folders are listed too, so the folder containing the hidden one is gone before
        // the restore.
        foreach (var folder in await library.Folders.ListAsync(null, FolderSortMode.NameAscending, includeHidden: true))
            await library.Folders.DeleteAsync(folder.Id);
        foreach (var category in await library.Categories.ListAsync())
            await library.Categories.DeleteAsync(category.Id);
        // This snippet and category are absent from the backup, so strict equality afterwards
        // shows a restore replaces the library rather than merging into it.
        await library.TextBoxes.CreateAsync("Nueva", "Otra", "Texto");
        // The restore has to write the image file back from the backup, not find it still on disk.
        Directory.Delete(library.AssetsDirectory, true);

        await library.Backups.RestoreAsync(await library.Backups.ReadAsync(path));

        Assert.Equivalent(before, await library.TextBoxRepository.ExportSnapshotAsync(), strict: true);
        Assert.Equal(PngBytes, await File.ReadAllBytesAsync(Path.Combine(library.AssetsDirectory, "portada.png")));
        // Clears any unlock held this session, so the check reads the restored password alone.
        library.Folders.ResetSessionLocks();
        Assert.False(await library.Folders.CanAccessAsync(lockedId));
        Assert.True(await library.Folders.UnlockAsync(lockedId, "clave1"));
    }

    [Fact]
    public async Task Restore_WritesTheSafetyBackupOfTheCurrentLibraryFirst()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.TextBoxes.CreateAsync("Actual", null, "Texto");
        var backup = SmallBackup(2, DateTimeOffset.UtcNow);

        // The same backup twice: the first safety copy holds "Actual", the second holds the
        // library left by the first restore, and the two paths must differ so neither overwrites
        // the other.
        var first = await library.Backups.RestoreAsync(backup);
        var second = await library.Backups.RestoreAsync(backup);

        Assert.StartsWith(library.SafetyBackupDirectory, first);
        Assert.NotEqual(first, second);
        Assert.Equal(["Actual"], (await library.Backups.ReadAsync(first!)).TextBoxes.Select(x => x.Title));
        Assert.Equal(["Nota"], (await library.Backups.ReadAsync(second!)).TextBoxes.Select(x => x.Title));
    }

    [Fact]
    public async Task Backup_KeepsDateOffsetsThroughRestoreExportAndRead()
    {
        using var library = await TestLibrary.CreateAsync();
        // Offset +02:00 and 1234567 ticks (0.1234567 s) test that neither the offset nor the
        // seven-digit fraction is lost.
        var date = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)).AddTicks(1234567);
        var path = Path.Combine(library.DataDirectory, "respaldo.json");

        await library.Backups.RestoreAsync(SmallBackup(2, date));
        await library.Backups.ExportAsync(path);

        var category = Assert.Single((await library.Backups.ReadAsync(path)).Categories);
        // The offset is compared separately because DateTimeOffset equality compares only the UTC
        // instant.
        Assert.Equal((date, date.Offset), (category.CreatedAt, category.CreatedAt.Offset));
    }

    [Fact]
    public async Task InvalidBackup_LeavesTheLibraryAsItWas()
    {
        using var library = await TestLibrary.CreateAsync();
        await library.TextBoxes.CreateAsync("Actual", "Casa", "Texto");

        // A snippet pointing at a category the backup does not contain is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => library.Backups.RestoreAsync(SmallBackup(2, DateTimeOffset.UtcNow, Guid.NewGuid())));
        await Assert.ThrowsAsync<InvalidDataException>(() => library.Backups.RestoreAsync(SmallBackup(3, DateTimeOffset.UtcNow)));
        var date = DateTimeOffset.UtcNow;
        var root = new LibraryFolderSnapshot(Guid.NewGuid(), "Raíz", null, date, date, true, null, null, null);
        var child = root with { Id = Guid.NewGuid(), Name = "Hija", ParentFolderId = root.Id };
        var grandchild = child with { Id = Guid.NewGuid(), Name = "Nieta", ParentFolderId = child.Id };
        // Folders listed before their parents are refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => library.Backups.RestoreAsync(new LibraryBackup(2, date, [], [], [grandchild, child, root])));

        // All three refusals left the snippet untouched and created no safety backup, so checks
        // run before anything is written.
        Assert.Equal(["Actual"], await library.TitlesAsync());
        Assert.False(Directory.Exists(library.SafetyBackupDirectory));
    }

    [Fact]
    public async Task FileWithoutBackup_IsInvalidData()
    {
        using var library = await TestLibrary.CreateAsync();
        var path = Path.Combine(library.DataDirectory, "respaldo.json");

        // A JSON null and a truncated document must both surface as InvalidDataException, not as a
        // null backup or a parser exception.
        foreach (var content in new[] { "null", "{ \"SchemaVersion\": " })
        {
            await File.WriteAllTextAsync(path, content);
            await Assert.ThrowsAsync<InvalidDataException>(() => library.Backups.ReadAsync(path));
        }
    }

    [Fact]
    public async Task SchemaOneBackup_DropsItsFolders()
    {
        using var library = await TestLibrary.CreateAsync();

        // Folders in a schema 1 backup are ignored while its snippets are still restored.
        await library.Backups.RestoreAsync(SmallBackup(1, DateTimeOffset.UtcNow));

        Assert.Empty(await library.Folders.ListAsync(null, FolderSortMode.NameAscending, includeHidden: true));
        Assert.Equal(["Nota"], await library.TitlesAsync());
    }
}
