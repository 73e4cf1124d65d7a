/*
 * Builds one isolated library for each test. Every repository shares a single SQLite connection
 * factory on a file inside a per-instance temporary folder. The services are wired over those
 * repositories with an in-memory clipboard and file-based import and backup helpers. Callers go
 * through CreateAsync, which initializes the text-box and folder services before handing the
 * library out, and they dispose it to remove the folder.
 */
using Microsoft.Data.Sqlite;
using WELMERO.Core.Services;
using WELMERO.Infrastructure.Files;
using WELMERO.Infrastructure.Repositories;
using WELMERO.Infrastructure.Storage;
using WELMERO.Stubs;

namespace WELMERO.Tests;

/// <summary>
/// A new library on a temporary SQLite file, joined the way a caller joins it.
/// </summary>
public sealed class TestLibrary : IDisposable
{
    private TestLibrary()
    {
        // DataDirectory's initializer runs before this constructor body, so the path is already
        // set when the database file name is built from it.
        var connectionFactory = new SqliteConnectionFactory(Path.Combine(DataDirectory, "library.db"));
        TextBoxRepository = new SqliteTextBoxRepository(connectionFactory, AssetsDirectory);
        Settings = new SqliteSettingsRepository(connectionFactory);
        TextBoxes = new TextBoxService(TextBoxRepository, new MemoryClipboardService());
        Categories = new CategoryService(TextBoxRepository);
        Folders = new FolderService(new SqliteFolderRepository(connectionFactory));
        BulkImport = new BulkImportService(new CsvBulkImportFileService(), TextBoxRepository);
        Backups = new LibraryBackupService(TextBoxRepository, new JsonLibraryBackupFileService(SafetyBackupDirectory));
    }

    /// <summary>
    /// A new GUID in N format for each instance keeps tests from sharing a database file or assets
    /// folder.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "welmero-tests", Guid.NewGuid().ToString("N"));
    public string AssetsDirectory => Path.Combine(DataDirectory, "assets");
    public string SafetyBackupDirectory => Path.Combine(DataDirectory, "backups");
    public SqliteTextBoxRepository TextBoxRepository { get; }
    public SqliteSettingsRepository Settings { get; }
    public TextBoxService TextBoxes { get; }
    public CategoryService Categories { get; }
    public FolderService Folders { get; }
    public BulkImportService BulkImport { get; }
    public LibraryBackupService Backups { get; }

    public static async Task<TestLibrary> CreateAsync()
    {
        var library = new TestLibrary();
        await library.TextBoxes.InitializeAsync();
        await library.Folders.InitializeAsync();
        return library;
    }

    /// <summary>
    /// Titles are sorted so tests can compare against a fixed list whatever order the search
    /// returns them in.
    /// </summary>
    public async Task<IReadOnlyList<string>> TitlesAsync(string? query = null, string? category = null) =>
        (await TextBoxes.SearchAsync(query, category)).Select(x => x.Title).Order().ToArray();

    public void Dispose()
    {
        // Pooled connections can keep library.db open, which would make the recursive delete below
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataDirectory, true);
    }
}
