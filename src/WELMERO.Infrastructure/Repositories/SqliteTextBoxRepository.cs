/*
 * Stores text boxes, categories and folders in a SQLite database and implements four repository
 * interfaces on top of one connection factory. Each public method opens its own connection, runs
 * parameterized commands synchronously and returns an already completed Task, so errors surface as
 * exceptions thrown during the call. InitializeAsync creates only the base tables; the folders
 * table and the text_boxes.folder_id column appear only once ReplaceSnapshotAsync runs
 * EnsureFolderSchema, so ExportSnapshotAsync probes for them before reading. Ids are stored as
 * "D"-format Guid strings and timestamps as round-trip "O" strings. Folder images live as files in
 * an assets directory and travel inside snapshots as Base64 text.
 */
using System.Globalization;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;
using WELMERO.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace WELMERO.Infrastructure.Repositories;

/// <summary>
/// Keeps no open connection between calls; its only state is the two fields set in the constructor.
/// </summary>
public sealed class SqliteTextBoxRepository :
    ITextBoxRepository,
    ICategoryRepository,
    IBulkImportRepository,
    ILibrarySnapshotRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Directory holding folder image files: ReadFolderImageBase64 reads single files from it and
    /// RestoreFolderImages deletes and rebuilds it as a whole.
    /// </summary>
    private readonly string _folderAssetsDirectory;

    public SqliteTextBoxRepository(
        SqliteConnectionFactory connectionFactory,
        string? folderAssetsDirectory = null)
    {
        _connectionFactory = connectionFactory;
        // A null argument falls back to the application-wide folder assets path, while a
        // caller-supplied directory overrides it.
        _folderAssetsDirectory = folderAssetsDirectory ?? AppPaths.FolderAssetsDirectory;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        // The script can be rerun because every statement uses IF NOT EXISTS, and schema_info
        // receives its single version-1 row only while the table is empty. Category names are
        // unique under NOCASE, so "Work" and "work" collide. The category_id foreign key declares
        // ON DELETE SET NULL, which SQLite applies only when foreign key enforcement is on for the
        // connection. No folders table is created here.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS schema_info (
                version INTEGER NOT NULL
            );

            INSERT INTO schema_info(version)
            SELECT 1
            WHERE NOT EXISTS (SELECT 1 FROM schema_info);

            CREATE TABLE IF NOT EXISTS categories (
                id TEXT NOT NULL PRIMARY KEY,
                name TEXT NOT NULL COLLATE NOCASE UNIQUE,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS text_boxes (
                id TEXT NOT NULL PRIMARY KEY,
                title TEXT NOT NULL,
                category_id TEXT NULL,
                content TEXT NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                FOREIGN KEY(category_id) REFERENCES categories(id) ON DELETE SET NULL
            );

            CREATE INDEX IF NOT EXISTS ix_text_boxes_title ON text_boxes(title COLLATE NOCASE);
            CREATE INDEX IF NOT EXISTS ix_text_boxes_category ON text_boxes(category_id);

            CREATE TABLE IF NOT EXISTS app_settings (
                key TEXT NOT NULL PRIMARY KEY,
                value TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            """;
        // Microsoft.Data.Sqlite runs every statement of the multi-statement script in order within
        // this one call.
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The category lookup or creation and the insert share one transaction, so if the insert
    /// fails, a category created for it is rolled back as well. The returned item carries
    /// categoryName exactly as passed, not the stored spelling: passing "work" when "Work" already
    /// exists returns the existing id together with the name "work".
    /// </summary>
    public Task<TextBoxItem> CreateAsync(
        string title,
        string? categoryName,
        string content,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        // Disposing the transaction without reaching Commit rolls it back, which is what undoes
        // partial work whenever an exception is thrown below.
        using var transaction = connection.BeginTransaction();

        Guid? categoryId = null;
        // Null, empty or whitespace-only names leave the box uncategorized, so category_id is
        // stored as SQL NULL.
        if (!string.IsNullOrWhiteSpace(categoryName))
            categoryId = EnsureCategory(connection, transaction, categoryName);

        // A single timestamp is used for both columns, so a new box always has created_at equal to
        // updated_at.
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO text_boxes(id, title, category_id, content, created_at, updated_at)
            VALUES($id, $title, $category_id, $content, $created_at, $updated_at);
            """;
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$title", title);
        // DBNull.Value is what binds SQL NULL; the object cast lets the ?? operator combine a
        // string with DBNull.
        command.Parameters.AddWithValue("$category_id", categoryId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$created_at", now.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updated_at", now.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        transaction.Commit();

        return Task.FromResult(new TextBoxItem(id, title, categoryId, categoryName, content, now, now));
    }

    /// <summary>
    /// Reads created_at first, both to confirm the row exists and to rebuild the returned item with
    /// its original creation time, because the UPDATE never touches that column. A null or blank
    /// categoryName clears the box's category instead of keeping the old one.
    /// </summary>
    public Task<TextBoxItem> UpdateAsync(
        Guid id,
        string title,
        string? categoryName,
        string content,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        using var existing = connection.CreateCommand();
        existing.Transaction = transaction;
        existing.CommandText = "SELECT created_at FROM text_boxes WHERE id = $id LIMIT 1;";
        existing.Parameters.AddWithValue("$id", id.ToString("D"));
        // ExecuteScalar yields null when no row matches, and the "as string" cast also maps any
        // non-text value to null, so both cases count as a missing box.
        var createdRaw = existing.ExecuteScalar() as string;
        if (createdRaw is null)
            throw new InvalidOperationException("La caja que intenta editar ya no existe.");

        Guid? categoryId = null;
        if (!string.IsNullOrWhiteSpace(categoryName))
            categoryId = EnsureCategory(connection, transaction, categoryName);

        var updated = DateTimeOffset.UtcNow;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE text_boxes
            SET title = $title,
                category_id = $category_id,
                content = $content,
                updated_at = $updated_at
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$category_id", categoryId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$updated_at", updated.ToString("O", CultureInfo.InvariantCulture));

        // A second guard after the existence check; throwing here, before Commit, also discards
        // any category that EnsureCategory created for this update.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("No se pudo actualizar la caja.");

        transaction.Commit();

        // RoundtripKind restores the exact offset written by the "O" format, so the returned
        // creation time matches the stored one.
        var created = DateTimeOffset.Parse(createdRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return Task.FromResult(new TextBoxItem(id, title, categoryId, categoryName, content, created, updated));
    }

    /// <summary>
    /// Runs a single statement without a transaction; deleting an id that is already gone throws
    /// rather than silently succeeding.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM text_boxes WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));

        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("La caja que intenta eliminar ya no existe.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Every item is inserted inside one transaction, so an exception or a cancellation partway
    /// through discards the whole batch, including categories created for it. Because
    /// EnsureCategory sees earlier inserts within the same transaction, items with "News" and
    /// "news" end up sharing one new category. Each item gets a fresh Guid and its own UtcNow
    /// stamp; no check is made against existing titles. An empty list commits an empty transaction.
    /// </summary>
    public Task ImportBatchAsync(
        IReadOnlyList<BulkImportItem> items,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        foreach (var item in items)
        {
            // Checked once per item; a cancellation here throws before Commit, so the rollback
            // leaves no partial batch behind.
            cancellationToken.ThrowIfCancellationRequested();
            Guid? categoryId = null;
            if (!string.IsNullOrWhiteSpace(item.Category))
                categoryId = EnsureCategory(connection, transaction, item.Category);

            var now = DateTimeOffset.UtcNow;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO text_boxes(id, title, category_id, content, created_at, updated_at)
                VALUES($id, $title, $category_id, $content, $created_at, $updated_at);
                """;
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
            command.Parameters.AddWithValue("$title", item.Title);
            command.Parameters.AddWithValue("$category_id", categoryId?.ToString("D") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$content", item.Content);
            command.Parameters.AddWithValue("$created_at", now.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$updated_at", now.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads categories, folders and text boxes on one connection without an explicit transaction
    /// and builds a LibrarySnapshot from them. Categories come back ordered by name
    /// case-insensitively, folders with roots first, and text boxes in creation order, with the id
    /// breaking ties.
    /// </summary>
    public Task<LibrarySnapshot> ExportSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();

        var categories = new List<LibraryCategorySnapshot>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT id, name, created_at, updated_at
                FROM categories
                ORDER BY name COLLATE NOCASE ASC;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                categories.Add(new LibraryCategorySnapshot(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
            }
        }

        var folders = new List<LibraryFolderSnapshot>();
        // The folders table exists only after EnsureFolderSchema has run, so on a database that
        // has never had a snapshot replaced, the folder list stays empty.
        if (HasTable(connection, "folders"))
        {
            using var command = connection.CreateCommand();
            // Rows with a NULL parent sort first, then by created_at and id, which gives a stable
            // roots-first order.
            command.CommandText =
                """
                SELECT id, name, parent_folder_id, created_at, updated_at, is_visible,
                       custom_image_file_name, password_salt, password_verifier, password_iterations, color_hex
                FROM folders
                ORDER BY CASE WHEN parent_folder_id IS NULL THEN 0 ELSE 1 END, created_at ASC, id ASC;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Read once because the file name is stored in the snapshot and is also used to
                // load the image bytes from disk.
                var customImage = reader.IsDBNull(6) ? null : reader.GetString(6);
                // Password data is built only when the salt, verifier and iteration count are all
                // non-null; if any one is missing, the folder is exported with no password. The
                // image bytes come from the assets directory, not from the database.
                folders.Add(new LibraryFolderSnapshot(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                    DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.GetInt32(5) != 0,
                    customImage,
                    reader.IsDBNull(7) || reader.IsDBNull(8) || reader.IsDBNull(9)
                        ? null
                        : new FolderPasswordData(
                            reader.GetString(7),
                            reader.GetString(8),
                            reader.GetInt32(9)),
                    ReadFolderImageBase64(customImage),
                    reader.IsDBNull(10) ? null : reader.GetString(10)));
            }
        }

        // Databases that have not been migrated lack folder_id. Selecting NULL AS folder_id in
        // that case keeps the column at index 6 in both query shapes, so the same reader code
        // serves both.
        var folderIdSupported = HasColumn(connection, "text_boxes", "folder_id");
        var textBoxes = new List<LibraryTextBoxSnapshot>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = folderIdSupported
                ? """
                  SELECT id, title, category_id, content, created_at, updated_at, folder_id
                  FROM text_boxes
                  ORDER BY created_at ASC, id ASC;
                  """
                : """
                  SELECT id, title, category_id, content, created_at, updated_at, NULL AS folder_id
                  FROM text_boxes
                  ORDER BY created_at ASC, id ASC;
                  """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                textBoxes.Add(new LibraryTextBoxSnapshot(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                    reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6))));
            }
        }

        // The snapshot is fully materialized in memory, including the Base64 contents of every
        // folder image file that was found.
        return Task.FromResult(new LibrarySnapshot(
            categories,
            textBoxes,
            folders));
    }

    /// <summary>
    /// Replaces the whole library in one transaction. The order is: ensure the folder schema,
    /// delete text boxes, then folders, then categories; insert categories, then folders, then text
    /// boxes; commit. Only after all of that are the image files rewritten. Deleting referencing
    /// rows first and inserting referenced rows first keeps every foreign key pointing at an
    /// existing row at each step. The file rewrite runs after the commit and outside the
    /// transaction.
    /// </summary>
    public Task ReplaceSnapshotAsync(LibrarySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // SQLite DDL is transactional, so if a later step throws, the table and column additions
        // made here are rolled back along with the data.
        EnsureFolderSchema(connection, transaction);

        // Text boxes go first because they reference both folders and categories.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM text_boxes;";
            delete.ExecuteNonQuery();
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM folders;";
            delete.ExecuteNonQuery();
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM categories;";
            delete.ExecuteNonQuery();
        }

        // A snapshot holding two category names that differ only in case violates the NOCASE
        // unique constraint and rolls back the entire replacement.
        foreach (var category in snapshot.Categories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO categories(id, name, created_at, updated_at)
                VALUES($id, $name, $created_at, $updated_at);
                """;
            insert.Parameters.AddWithValue("$id", category.Id.ToString("D"));
            insert.Parameters.AddWithValue("$name", category.Name);
            insert.Parameters.AddWithValue("$created_at", category.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$updated_at", category.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.ExecuteNonQuery();
        }

        // A null folder list is treated as empty. The sort puts every root before any child, and
        // because LINQ OrderBy is stable, snapshot order is kept within each group.
        foreach (var folder in (snapshot.Folders ?? Array.Empty<LibraryFolderSnapshot>())
                     .OrderBy(x => x.ParentFolderId is null ? 0 : 1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO folders(
                    id, parent_folder_id, name, created_at, updated_at, is_visible,
                    custom_image_file_name, color_hex, password_salt, password_verifier, password_iterations)
                VALUES(
                    $id, $parent_id, $name, $created_at, $updated_at, $is_visible,
                    $image, $color, $salt, $verifier, $iterations);
                """;
            insert.Parameters.AddWithValue("$id", folder.Id.ToString("D"));
            insert.Parameters.AddWithValue("$parent_id", folder.ParentFolderId?.ToString("D") ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$name", folder.Name);
            insert.Parameters.AddWithValue("$created_at", folder.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$updated_at", folder.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$is_visible", folder.IsVisible ? 1 : 0);
            insert.Parameters.AddWithValue("$image", folder.CustomImageFileName ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$color", (object?)folder.ColorHex ?? DBNull.Value);
            insert.Parameters.AddWithValue("$salt", folder.Password?.SaltBase64 ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$verifier", folder.Password?.VerifierBase64 ?? (object)DBNull.Value);
            // The nullable int either boxes to an integer value or falls back to DBNull, so a
            // folder without a password stores NULL in all three password columns.
            insert.Parameters.AddWithValue("$iterations", folder.Password?.Iterations ?? (object)DBNull.Value);
            insert.ExecuteNonQuery();
        }

        // Inserted last so that their category_id and folder_id values refer to rows already
        // written above.
        foreach (var textBox in snapshot.TextBoxes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO text_boxes(id, title, category_id, content, created_at, updated_at, folder_id)
                VALUES($id, $title, $category_id, $content, $created_at, $updated_at, $folder_id);
                """;
            insert.Parameters.AddWithValue("$id", textBox.Id.ToString("D"));
            insert.Parameters.AddWithValue("$title", textBox.Title);
            insert.Parameters.AddWithValue("$category_id", textBox.CategoryId?.ToString("D") ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$content", textBox.Content);
            insert.Parameters.AddWithValue("$created_at", textBox.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$updated_at", textBox.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$folder_id", textBox.FolderId?.ToString("D") ?? (object)DBNull.Value);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
        // Runs only after a successful commit, so a failed database replacement leaves the image
        // directory untouched.
        RestoreFolderImages(snapshot.Folders ?? Array.Empty<LibraryFolderSnapshot>());
        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty or null query matches every box; otherwise a box matches if its title or content
    /// contains the query as a substring, ignoring ASCII letter case, because NOCASE folds only
    /// ASCII letters. An empty category matches all boxes, while a name matches case-insensitively
    /// and excludes uncategorized boxes, since their joined c.name is NULL. Results are sorted
    /// newest update first, then by title.
    /// </summary>
    public Task<IReadOnlyList<TextBoxItem>> SearchAsync(
        string query,
        string categoryName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT b.id, b.title, b.category_id, c.name, b.content, b.created_at, b.updated_at
            FROM text_boxes b
            LEFT JOIN categories c ON c.id = b.category_id
            WHERE ($query = '' OR b.title COLLATE NOCASE LIKE $pattern ESCAPE '\' OR b.content COLLATE NOCASE LIKE $pattern ESCAPE '\')
              AND ($category = '' OR c.name = $category COLLATE NOCASE)
            ORDER BY b.updated_at DESC, b.title COLLATE NOCASE ASC;
            """;

        // Mapping null to "" makes the "$query = ''" branch of the WHERE clause match all rows.
        var normalizedQuery = query ?? string.Empty;
        command.Parameters.AddWithValue("$query", normalizedQuery);
        // Wraps the escaped query in wildcards: "50%" becomes "%50\%%", which matches a literal
        // "50%" anywhere in the text.
        command.Parameters.AddWithValue("$pattern", $"%{EscapeLike(normalizedQuery)}%");
        command.Parameters.AddWithValue("$category", categoryName ?? string.Empty);

        using var reader = command.ExecuteReader();
        var result = new List<TextBoxItem>();
        while (reader.Read())
        {
            // A LEFT JOIN leaves both the category id and name NULL for uncategorized boxes, so
            // both are read defensively.
            Guid? categoryId = reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2));
            result.Add(new TextBoxItem(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                categoryId,
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return Task.FromResult<IReadOnlyList<TextBoxItem>>(result);
    }

    /// <summary>
    /// Returns full category records sorted by name, ignoring ASCII case.
    /// </summary>
    public Task<IReadOnlyList<Category>> ListCategoriesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, created_at, updated_at FROM categories ORDER BY name COLLATE NOCASE ASC;";
        using var reader = command.ExecuteReader();

        var result = new List<Category>();
        while (reader.Read())
        {
            result.Add(new Category(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return Task.FromResult<IReadOnlyList<Category>>(result);
    }

    /// <summary>
    /// Rejects a name that already exists under a case-insensitive comparison before inserting, and
    /// throws InvalidOperationException if it does. The new category gets the same timestamp for
    /// creation and update.
    /// </summary>
    public Task<Category> CreateCategoryAsync(string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();

        using var existsCommand = connection.CreateCommand();
        existsCommand.CommandText = "SELECT 1 FROM categories WHERE name = $name COLLATE NOCASE LIMIT 1;";
        existsCommand.Parameters.AddWithValue("$name", name);
        if (existsCommand.ExecuteScalar() is not null)
            throw new InvalidOperationException("Ya existe una categoría con ese nombre.");

        var id = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;

        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO categories(id, name, created_at, updated_at) VALUES($id, $name, $created, $updated);";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$created", now.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updated", now.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();

        return Task.FromResult(new Category(id, name, now, now));
    }

    /// <summary>
    /// Confirms the category exists, reading created_at for the returned value, then looks for a
    /// clash with any other id. Excluding the category's own id allows a case-only rename such as
    /// "work" to "Work".
    /// </summary>
    public Task<Category> RenameCategoryAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();

        using (var existingCommand = connection.CreateCommand())
        {
            existingCommand.CommandText = "SELECT created_at FROM categories WHERE id = $id LIMIT 1;";
            existingCommand.Parameters.AddWithValue("$id", id.ToString("D"));
            var createdRaw = existingCommand.ExecuteScalar() as string;
            if (createdRaw is null)
                throw new InvalidOperationException("La categoría que intenta editar ya no existe.");

            using var duplicateCommand = connection.CreateCommand();
            duplicateCommand.CommandText = "SELECT 1 FROM categories WHERE name = $name COLLATE NOCASE AND id <> $id LIMIT 1;";
            duplicateCommand.Parameters.AddWithValue("$name", name);
            duplicateCommand.Parameters.AddWithValue("$id", id.ToString("D"));
            if (duplicateCommand.ExecuteScalar() is not null)
                throw new InvalidOperationException("Ya existe otra categoría con ese nombre.");

            var updated = DateTimeOffset.UtcNow;

            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE categories SET name = $name, updated_at = $updated WHERE id = $id;";
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$updated", updated.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$id", id.ToString("D"));

            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("No se pudo actualizar la categoría.");

            var created = DateTimeOffset.Parse(createdRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Task.FromResult(new Category(id, name, created, updated));
        }
    }

    /// <summary>
    /// Deleting a missing id throws. Boxes that reference the category rely on the table's ON
    /// DELETE SET NULL rule, which is applied only when foreign keys are enforced on the
    /// connection.
    /// </summary>
    public Task DeleteCategoryAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM categories WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));

        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("La categoría que intenta eliminar ya no existe.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns only the names, in the same case-insensitive order as ListCategoriesAsync.
    /// </summary>
    public Task<IReadOnlyList<string>> ListCategoryNamesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM categories ORDER BY name COLLATE NOCASE ASC;";
        using var reader = command.ExecuteReader();

        var result = new List<string>();
        while (reader.Read())
            result.Add(reader.GetString(0));

        return Task.FromResult<IReadOnlyList<string>>(result);
    }

    /// <summary>
    /// Looks the name up case-insensitively and returns the existing id; otherwise it inserts a
    /// category spelled exactly as given and returns the new id. It runs on the caller's
    /// transaction, so a category created here is rolled back if the caller later fails. For
    /// example, "news" finds an existing "News"; if none exists, a new row named "news" is created.
    /// </summary>
    private static Guid EnsureCategory(SqliteConnection connection, SqliteTransaction transaction, string categoryName)
    {
        using var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = transaction;
        selectCommand.CommandText = "SELECT id FROM categories WHERE name = $name COLLATE NOCASE LIMIT 1;";
        selectCommand.Parameters.AddWithValue("$name", categoryName);

        // The type pattern treats a null result, meaning no row, as not found.
        if (selectCommand.ExecuteScalar() is string existingId)
            return Guid.Parse(existingId);

        var id = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        insertCommand.CommandText =
            "INSERT INTO categories(id, name, created_at, updated_at) VALUES($id, $name, $created, $updated);";
        insertCommand.Parameters.AddWithValue("$id", id.ToString("D"));
        insertCommand.Parameters.AddWithValue("$name", categoryName);
        insertCommand.Parameters.AddWithValue("$created", now);
        insertCommand.Parameters.AddWithValue("$updated", now);
        insertCommand.ExecuteNonQuery();

        return id;
    }

    /// <summary>
    /// Queries sqlite_master for a table of that exact name; the command has no transaction,
    /// matching its use from ExportSnapshotAsync, which opens none.
    /// </summary>
    private static bool HasTable(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        return command.ExecuteScalar() is not null;
    }

    private static bool HasColumn(SqliteConnection connection, string tableName, string columnName, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Brings a database up to the folder layout: it creates folders with every column, adds
    /// columns missing from tables that already existed, and creates the indexes. Root folder names
    /// must be unique ignoring case, as must child names under one parent. Two partial unique
    /// indexes are used because SQLite treats NULLs as distinct in unique indexes, so a single
    /// index on (parent_folder_id, name) would not stop duplicate root names.
    /// </summary>
    private static void EnsureFolderSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS folders (
                    id TEXT NOT NULL PRIMARY KEY,
                    parent_folder_id TEXT NULL REFERENCES folders(id) ON DELETE CASCADE,
                    name TEXT NOT NULL COLLATE NOCASE,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    is_visible INTEGER NOT NULL DEFAULT 1,
                    custom_image_file_name TEXT NULL,
                    color_hex TEXT NULL,
                    password_salt TEXT NULL,
                    password_verifier TEXT NULL,
                    password_iterations INTEGER NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a folders table
        // created without color_hex needs the column added here.
        if (!HasColumn(connection, "folders", "color_hex", transaction))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "ALTER TABLE folders ADD COLUMN color_hex TEXT NULL;";
            command.ExecuteNonQuery();
        }

        // Older text_boxes tables lack this column; ExportSnapshotAsync checks for it separately,
        // since this migration runs only during ReplaceSnapshotAsync.
        if (!HasColumn(connection, "text_boxes", "folder_id", transaction))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "ALTER TABLE text_boxes ADD COLUMN folder_id TEXT NULL REFERENCES folders(id) ON DELETE SET NULL;";
            command.ExecuteNonQuery();
        }

        using var indexCommand = connection.CreateCommand();
        indexCommand.Transaction = transaction;
        indexCommand.CommandText =
            """
            CREATE INDEX IF NOT EXISTS ix_text_boxes_folder ON text_boxes(folder_id);
            CREATE INDEX IF NOT EXISTS ix_folders_parent ON folders(parent_folder_id);
            CREATE UNIQUE INDEX IF NOT EXISTS ux_folders_root_name
                ON folders(name COLLATE NOCASE) WHERE parent_folder_id IS NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS ux_folders_child_name
                ON folders(parent_folder_id, name COLLATE NOCASE) WHERE parent_folder_id IS NOT NULL;
            """;
        indexCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Accepts only a bare file name: "sub/x.png" reduces to "x.png" under GetFileName, fails the
    /// equality check and yields null. A missing file also yields null, and an existing one is read
    /// fully into memory and Base64-encoded.
    /// </summary>
    private string? ReadFolderImageBase64(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName)
            return null;

        var path = Path.Combine(_folderAssetsDirectory, fileName);
        return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
    }

    /// <summary>
    /// Deletes the whole assets directory recursively, so images absent from the snapshot are
    /// removed, and with no image folders the directory is not recreated. Entries whose name has
    /// directory parts are skipped. Invalid Base64 throws FormatException after the database has
    /// already been committed.
    /// </summary>
    private void RestoreFolderImages(IReadOnlyList<LibraryFolderSnapshot> folders)
    {
        if (Directory.Exists(_folderAssetsDirectory))
            Directory.Delete(_folderAssetsDirectory, true);

        var imageFolders = folders
            .Where(x => x.CustomImageFileName is not null && x.CustomImageBase64 is not null)
            .ToArray();
        if (imageFolders.Length == 0)
            return;

        Directory.CreateDirectory(_folderAssetsDirectory);
        foreach (var folder in imageFolders)
        {
            var fileName = folder.CustomImageFileName!;
            if (Path.GetFileName(fileName) != fileName)
                continue;

            var bytes = Convert.FromBase64String(folder.CustomImageBase64!);
            File.WriteAllBytes(Path.Combine(_folderAssetsDirectory, fileName), bytes);
        }
    }

    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not doubled again: "a_b"
    /// becomes "a\_b", which pairs with ESCAPE '\' in SearchAsync.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
}
