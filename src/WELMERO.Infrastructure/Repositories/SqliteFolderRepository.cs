/*
 * Stores folders in a SQLite database and records which folder each text box is filed in. Folders
 * form at most two levels: a folder is either a root or a direct child of a root. InitializeAsync
 * creates or migrates the folders table, adds the folder link to the existing text_boxes table and
 * builds the indexes, so it must run before the other methods. Every public method opens its own
 * connection from the factory, runs synchronously, checks cancellation only at its start and
 * returns an already completed task. Shared private helpers do the common work: ReadFolder loads
 * one folder with its box count, EnsureNameAvailable rejects case-insensitive name clashes within
 * one level, and FormatDate and ParseDate store timestamps as round-trip text.
 */
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;
using WELMERO.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace WELMERO.Infrastructure.Repositories;

/// <summary>
/// The factory is the only captured state. Each method opens and disposes its own connection, so no
/// connection or transaction outlives a single call.
/// </summary>
public sealed class SqliteFolderRepository(SqliteConnectionFactory connectionFactory) : ITextFolderRepository
{
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        // All schema steps share one transaction. If any ALTER or index statement throws, the
        // transaction is disposed without Commit and none of the changes remain.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // CREATE TABLE IF NOT EXISTS leaves an existing folders table as it is, even when that
        // table lacks newer columns. The HasColumn checks below add those columns to older
        // databases.
        command.CommandText = """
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

        // Each column check runs inside the same transaction, so it sees the table as already
        // altered by the earlier steps.
        if (!HasColumn(connection, transaction, "folders", "parent_folder_id"))
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            alter.CommandText = """
ALTER TABLE folders
ADD COLUMN parent_folder_id TEXT NULL REFERENCES folders(id) ON DELETE CASCADE;
""";
            alter.ExecuteNonQuery();
        }

        if (!HasColumn(connection, transaction, "folders", "color_hex"))
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            alter.CommandText = "ALTER TABLE folders ADD COLUMN color_hex TEXT NULL;";
            alter.ExecuteNonQuery();
        }

        // text_boxes is not created here and must already exist, because both this ALTER and the
        // folder index below target it. If the table is missing, HasColumn returns false, the
        // ALTER throws and the whole initialization rolls back.
        if (!HasColumn(connection, transaction, "text_boxes", "folder_id"))
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            alter.CommandText = """
ALTER TABLE text_boxes
ADD COLUMN folder_id TEXT NULL REFERENCES folders(id) ON DELETE SET NULL;
""";
            alter.ExecuteNonQuery();
        }

        // The indexes are built last because they reference parent_folder_id and folder_id, which
        // the steps above may have just added. Folder names are unique per level without regard to
        // case. Roots get their own partial index on the name alone, because in a composite unique
        // index rows with a NULL parent never count as duplicates. Example: two roots named "Work"
        // and "work" conflict, but a child "Work" under each of two different roots does not.
        using (var indexes = connection.CreateCommand())
        {
            indexes.Transaction = transaction;
            indexes.CommandText = """
CREATE INDEX IF NOT EXISTS ix_text_boxes_folder ON text_boxes(folder_id);
CREATE INDEX IF NOT EXISTS ix_folders_parent ON folders(parent_folder_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_folders_root_name
    ON folders(name COLLATE NOCASE)
    WHERE parent_folder_id IS NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_folders_child_name
    ON folders(parent_folder_id, name COLLATE NOCASE)
    WHERE parent_folder_id IS NOT NULL;
""";
            indexes.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists the folders at one level: a null parentFolderId returns the roots, otherwise the
    /// direct children of that folder, sorted by name without regard to case. Hidden folders appear
    /// only when includeHidden is true. Protected folders are listed too, flagged through
    /// has_password without exposing the salt or verifier.
    /// </summary>
    public Task<IReadOnlyList<TextFolder>> ListFoldersAsync(Guid? parentFolderId, bool includeHidden, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        // For a root, text_box_count adds the boxes in its subfolders to its own; for a subfolder
        // it counts only its own boxes. Example: root A holds 2 boxes and its child B holds 3, so
        // A reports 5 and B reports 3. With a NULL $parent_id the comparison f.parent_folder_id =
        // $parent_id is never true, so the first branch is what selects roots. ReadFolder repeats
        // this count, so the two must be kept in step.
        command.CommandText = """
SELECT f.id,
       f.name,
       f.parent_folder_id,
       f.created_at,
       f.updated_at,
       f.is_visible,
       f.custom_image_file_name,
       f.color_hex,
       CASE WHEN f.password_verifier IS NULL THEN 0 ELSE 1 END AS has_password,
       (
           SELECT COUNT(*)
           FROM text_boxes b
           WHERE b.folder_id = f.id
              OR (
                   f.parent_folder_id IS NULL
                   AND b.folder_id IN (
                       SELECT child.id
                       FROM folders child
                       WHERE child.parent_folder_id = f.id
                   )
              )
       ) AS text_box_count
FROM folders f
WHERE (($parent_id IS NULL AND f.parent_folder_id IS NULL) OR f.parent_folder_id = $parent_id)
  AND ($include_hidden = 1 OR f.is_visible = 1)
ORDER BY f.name COLLATE NOCASE ASC;
""";
        // Ids are compared as text, so every Guid is bound in the hyphenated "D" form, the same
        // form this class writes.
        command.Parameters.AddWithValue("$parent_id", parentFolderId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$include_hidden", includeHidden ? 1 : 0);

        var folders = new List<TextFolder>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            folders.Add(ReadFolderFromReader(reader));
        return Task.FromResult<IReadOnlyList<TextFolder>>(folders);
    }

    public Task<TextFolder?> GetFolderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        // Returns null rather than throwing when no folder has this id.
        return Task.FromResult(ReadFolder(connection, id));
    }

    public Task<int> CountUnfiledAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        // Unfiled boxes are those with a NULL folder_id, which includes boxes that
        // DeleteFolderAsync moved out of a deleted folder.
        command.CommandText = "SELECT COUNT(*) FROM text_boxes WHERE folder_id IS NULL;";
        var value = command.ExecuteScalar();
        // COUNT(*) comes back as a 64-bit integer, so it is converted to int with the invariant
        // culture.
        return Task.FromResult(Convert.ToInt32(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Creates a visible folder at the root or under an existing root, with no image, color or
    /// password.
    /// </summary>
    public Task<TextFolder> CreateFolderAsync(string name, Guid? parentFolderId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        // The parent must exist and must itself be a root, since a child of a child would make a
        // third level.
        if (parentFolderId is { } parentId)
        {
            var parent = ReadFolder(connection, parentId) ?? throw new InvalidOperationException("La carpeta principal ya no existe.");
            if (parent.ParentFolderId is not null)
                throw new InvalidOperationException("LOT TextBox admite como máximo dos niveles de carpetas.");
        }

        // The name check runs before the insert so that a clash reports a readable error. The
        // unique indexes from InitializeAsync would also reject the insert, with a
        // SqliteException.
        EnsureNameAvailable(connection, name, parentFolderId, null);
        var id = Guid.NewGuid();
        // One timestamp is used for both created_at and updated_at, so a new folder starts with
        // the two equal.
        var now = DateTimeOffset.UtcNow;
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO folders(id, parent_folder_id, name, created_at, updated_at, is_visible)
VALUES($id, $parent_id, $name, $created, $updated, 1);
""";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$parent_id", parentFolderId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$created", FormatDate(now));
        command.Parameters.AddWithValue("$updated", FormatDate(now));
        command.ExecuteNonQuery();
        // The folder is built locally rather than read back. A new folder has no boxes, so its
        // count is 0. The arguments follow the TextFolder order, with color last.
        return Task.FromResult(new TextFolder(id, name, parentFolderId, now, now, true, null, false, 0, null));
    }

    public Task<TextFolder> RenameFolderAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        // The folder is read first to fail on an unknown id and to learn its parent, because names
        // only need to be unique among siblings.
        var folder = ReadFolder(connection, id) ?? throw new InvalidOperationException("La carpeta ya no existe.");
        // Passing the folder's own id as excludeId lets a case-only rename succeed: renaming
        // "notes" to "Notes" would otherwise clash with itself.
        EnsureNameAvailable(connection, name, folder.ParentFolderId, id);
        var updated = DateTimeOffset.UtcNow;
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE folders
SET name = $name,
    updated_at = $updated
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$updated", FormatDate(updated));
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        // ExecuteNonQuery returns the number of affected rows; anything other than 1 means the row
        // disappeared after it was read.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("No se pudo actualizar la carpeta.");
        // The result is the earlier snapshot with the name and timestamp replaced; its box count
        // and other fields are not read again.
        return Task.FromResult(folder with { Name = name, UpdatedAt = updated });
    }

    /// <summary>
    /// Moves a folder to the root (null) or under another folder, keeping the two-level rule.
    /// </summary>
    public Task<TextFolder> MoveFolderAsync(Guid id, Guid? parentFolderId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        var folder = ReadFolder(connection, id) ?? throw new InvalidOperationException("La carpeta ya no existe.");
        if (parentFolderId == id)
            throw new InvalidOperationException("Una carpeta no puede moverse dentro de sí misma.");
        // The destination must be an existing root.
        if (parentFolderId is Guid parentId)
        {
            var parent = ReadFolder(connection, parentId) ?? throw new InvalidOperationException("La carpeta de destino ya no existe.");
            if (parent.ParentFolderId is not null)
                throw new InvalidOperationException("LOT TextBox admite como máximo dos niveles de carpetas.");
            // A root that still has subfolders cannot move under another root, because its
            // children would become a third level. A root without children may move.
            if (folder.ParentFolderId is null)
            {
                using var checkChildren = connection.CreateCommand();
                checkChildren.CommandText = "SELECT COUNT(*) FROM folders WHERE parent_folder_id = $id;";
                checkChildren.Parameters.AddWithValue("$id", id.ToString("D"));
                if (Convert.ToInt32(checkChildren.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                    throw new InvalidOperationException("No se puede mover una carpeta principal con subcarpetas dentro de otra carpeta.");
            }
        }
        // Moving a folder to its current parent returns the stored folder unchanged, without
        // touching updated_at or checking the name.
        if (folder.ParentFolderId == parentFolderId)
            return Task.FromResult(folder);

        // The folder keeps its name, so that name must not clash with a sibling at the
        // destination. Example: moving "Ideas" under a root that already has "ideas" throws.
        EnsureNameAvailable(connection, folder.Name, parentFolderId, id);
        var updated = DateTimeOffset.UtcNow;
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE folders
SET parent_folder_id = $parent_id,
    updated_at = $updated
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$parent_id", parentFolderId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$updated", FormatDate(updated));
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("No se pudo mover la carpeta.");
        return Task.FromResult(folder with { ParentFolderId = parentFolderId, UpdatedAt = updated });
    }

    /// <summary>
    /// Moves the boxes of this folder and of its direct subfolders to unfiled, then removes the
    /// folder row; all three steps share one transaction.
    /// </summary>
    public Task DeleteFolderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var transaction = connection.BeginTransaction();
        using (var unfileDirect = connection.CreateCommand())
        {
            unfileDirect.Transaction = transaction;
            unfileDirect.CommandText = "UPDATE text_boxes SET folder_id = NULL WHERE folder_id = $id;";
            unfileDirect.Parameters.AddWithValue("$id", id.ToString("D"));
            unfileDirect.ExecuteNonQuery();
        }

        // With only two levels, direct children are the only descendants, so this one subquery
        // reaches every box beneath the folder. It runs before the delete so that the child folder
        // rows still exist for the subquery to find.
        using (var unfileChildren = connection.CreateCommand())
        {
            unfileChildren.Transaction = transaction;
            unfileChildren.CommandText = """
UPDATE text_boxes
SET folder_id = NULL
WHERE folder_id IN (
    SELECT id FROM folders WHERE parent_folder_id = $id
);
""";
            unfileChildren.Parameters.AddWithValue("$id", id.ToString("D"));
            unfileChildren.ExecuteNonQuery();
        }

        // This statement deletes only this folder's row; its child folder rows fall under the ON
        // DELETE CASCADE declared on parent_folder_id. If no row matched, the exception leaves the
        // transaction uncommitted, and disposing it rolls back both unfiling updates.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM folders WHERE id = $id;";
            delete.Parameters.AddWithValue("$id", id.ToString("D"));
            if (delete.ExecuteNonQuery() != 1) throw new InvalidOperationException("La carpeta que intenta eliminar ya no existe.");
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each of the three setters passes a fixed column name to UpdateFolderFieldAsync. A null color
    /// or image is stored as NULL, which clears it.
    /// </summary>
    public Task SetFolderVisibilityAsync(Guid id, bool isVisible, CancellationToken cancellationToken = default)
        => UpdateFolderFieldAsync(id, "is_visible", isVisible ? 1 : 0, cancellationToken);

    public Task SetFolderColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default)
        => UpdateFolderFieldAsync(id, "color_hex", colorHex ?? (object)DBNull.Value, cancellationToken);

    public Task SetFolderImageAsync(Guid id, string? customImageFileName, CancellationToken cancellationToken = default)
        => UpdateFolderFieldAsync(id, "custom_image_file_name", customImageFileName ?? (object)DBNull.Value, cancellationToken);

    /// <summary>
    /// A null password clears the salt, verifier and iteration count together, so the folder no
    /// longer reports has_password. A non-null value replaces all three at once and refreshes
    /// updated_at.
    /// </summary>
    public Task SetFolderPasswordAsync(Guid id, FolderPasswordData? password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE folders
SET password_salt = $salt,
    password_verifier = $verifier,
    password_iterations = $iterations,
    updated_at = $updated
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$salt", password?.SaltBase64 ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$verifier", password?.VerifierBase64 ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$iterations", password?.Iterations ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$updated", FormatDate(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("La carpeta ya no existe.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws when the folder does not exist. Returns null when any of the three password columns
    /// is NULL, so a partly filled row counts as having no password.
    /// </summary>
    public Task<FolderPasswordData?> GetFolderPasswordAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT password_salt, password_verifier, password_iterations
FROM folders
WHERE id = $id
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("La carpeta ya no existe.");
        if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2))
            return Task.FromResult<FolderPasswordData?>(null);
        return Task.FromResult<FolderPasswordData?>(new FolderPasswordData(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt32(2)));
    }

    /// <summary>
    /// Files a box in a folder, or unfiles it when folderId is null, and refreshes the box's
    /// updated_at. Only the folder's existence is checked; both roots and subfolders are accepted.
    /// </summary>
    public Task SetTextBoxFolderAsync(Guid textBoxId, Guid? folderId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        if (folderId is { } id && ReadFolder(connection, id) is null)
            throw new InvalidOperationException("La carpeta de destino ya no existe.");
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE text_boxes
SET folder_id = $folder,
    updated_at = $updated
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$folder", folderId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$updated", FormatDate(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", textBoxId.ToString("D"));
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("La caja ya no existe.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws when no box has this id; a null result means the box exists but is unfiled.
    /// </summary>
    public Task<Guid?> GetTextBoxFolderIdAsync(Guid textBoxId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT folder_id FROM text_boxes WHERE id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", textBoxId.ToString("D"));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("La caja ya no existe.");
        return Task.FromResult(reader.IsDBNull(0) ? null : (Guid?)Guid.Parse(reader.GetString(0)));
    }

    /// <summary>
    /// Searches the boxes filed directly in one folder, or the unfiled boxes when folderId is null.
    /// A root's search leaves out its subfolders' boxes, and folder visibility and passwords are
    /// not checked here.
    /// </summary>
    public Task<IReadOnlyList<TextBoxItem>> SearchTextBoxesAsync(Guid? folderId, string query, string categoryName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        // An empty query or category turns that filter off. The LEFT JOIN keeps boxes without a
        // category; their c.name is NULL, so they match only when no category is requested.
        command.CommandText = """
SELECT b.id,
       b.title,
       b.category_id,
       c.name,
       b.content,
       b.created_at,
       b.updated_at
FROM text_boxes b
LEFT JOIN categories c ON c.id = b.category_id
WHERE (($folder_id IS NULL AND b.folder_id IS NULL) OR b.folder_id = $folder_id)
  AND (
        $query = ''
        OR b.title COLLATE NOCASE LIKE $pattern ESCAPE '\'
        OR b.content COLLATE NOCASE LIKE $pattern ESCAPE '\'
      )
  AND ($category = '' OR c.name = $category COLLATE NOCASE)
ORDER BY b.title COLLATE NOCASE ASC;
""";
        command.Parameters.AddWithValue("$folder_id", folderId?.ToString("D") ?? (object)DBNull.Value);
        var normalizedQuery = query ?? string.Empty;
        command.Parameters.AddWithValue("$query", normalizedQuery);
        // The search text is escaped so that %, _ and \ typed by the user match literally, then
        // wrapped in % for a substring match. Example: "50%_off" becomes the pattern
        // "%50\%\_off%".
        command.Parameters.AddWithValue("$pattern", "%" + EscapeLike(normalizedQuery) + "%");
        command.Parameters.AddWithValue("$category", categoryName ?? string.Empty);

        var boxes = new List<TextBoxItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Category id and name can both be NULL. The name is also NULL when the id points at
            // no category row.
            boxes.Add(new TextBoxItem(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                ParseDate(reader.GetString(5)),
                ParseDate(reader.GetString(6))));
        }
        return Task.FromResult<IReadOnlyList<TextBoxItem>>(boxes);
    }

    /// <summary>
    /// Searches boxes across every folder the caller may see. Unfiled boxes always pass. A filed
    /// box passes only when its folder is visible and either has no password or is listed in
    /// unlockedFolderIds, and, for a subfolder, when its parent meets the same two conditions.
    /// Example: a box in an unlocked subfolder whose protected parent is not in the set is left
    /// out.
    /// </summary>
    public Task<IReadOnlyList<TextBoxItem>> SearchAccessibleTextBoxesAsync(string query, string categoryName, IReadOnlyCollection<Guid> unlockedFolderIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(unlockedFolderIds);
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        // Duplicates are removed so that each id gets one placeholder. Only placeholder names go
        // into the SQL text; the ids themselves are bound as parameters below. Two ids give "f.id
        // = $unlocked_0 OR f.id = $unlocked_1". An empty set gives 0 = 1, which is never true, so
        // only folders without a password qualify.
        var unlockedValues = unlockedFolderIds.Distinct().ToArray();
        var unlockedPredicate = unlockedValues.Length == 0
            ? "0 = 1"
            : string.Join(" OR ", unlockedValues.Select((_, index) => $"f.id = $unlocked_{index}"));
        // The parent check needs its own placeholder names, which the loop below binds to the same
        // values.
        var parentPredicate = unlockedValues.Length == 0
            ? "0 = 1"
            : string.Join(" OR ", unlockedValues.Select((_, index) => $"parent.id = $unlocked_parent_{index}"));
        command.CommandText = $"""
SELECT b.id,
       b.title,
       b.category_id,
       c.name,
       b.content,
       b.created_at,
       b.updated_at
FROM text_boxes b
LEFT JOIN categories c ON c.id = b.category_id
WHERE (
        b.folder_id IS NULL
        OR EXISTS (
            SELECT 1
            FROM folders f
            LEFT JOIN folders parent ON parent.id = f.parent_folder_id
            WHERE f.id = b.folder_id
              AND f.is_visible = 1
              AND (f.password_verifier IS NULL OR ({unlockedPredicate}))
              AND (
                    parent.id IS NULL
                    OR (
                        parent.is_visible = 1
                        AND (parent.password_verifier IS NULL OR ({parentPredicate}))
                    )
                  )
        )
      )
  AND (
        $query = ''
        OR b.title COLLATE NOCASE LIKE $pattern ESCAPE '\'
        OR b.content COLLATE NOCASE LIKE $pattern ESCAPE '\'
      )
  AND ($category = '' OR c.name = $category COLLATE NOCASE)
ORDER BY b.title COLLATE NOCASE ASC;
""";
        // For each index i, the loop binds both $unlocked_i and $unlocked_parent_i, matching the
        // two predicates built above.
        for (var index = 0; index < unlockedValues.Length; index++)
        {
            var value = unlockedValues[index].ToString("D");
            command.Parameters.AddWithValue($"$unlocked_{index}", value);
            command.Parameters.AddWithValue($"$unlocked_parent_{index}", value);
        }
        var normalizedQuery = query ?? string.Empty;
        command.Parameters.AddWithValue("$query", normalizedQuery);
        command.Parameters.AddWithValue("$pattern", "%" + EscapeLike(normalizedQuery) + "%");
        command.Parameters.AddWithValue("$category", categoryName ?? string.Empty);

        var boxes = new List<TextBoxItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            boxes.Add(new TextBoxItem(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                ParseDate(reader.GetString(5)),
                ParseDate(reader.GetString(6))));
        }
        return Task.FromResult<IReadOnlyList<TextBoxItem>>(boxes);
    }

    /// <summary>
    /// Sets one folder column and refreshes updated_at, and throws when no row has the id. column
    /// is placed into the SQL text rather than bound, so it has to be a real column of folders; the
    /// callers in this class pass literals.
    /// </summary>
    private Task UpdateFolderFieldAsync(Guid id, string column, object value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = connectionFactory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
UPDATE folders
SET {column} = $value,
    updated_at = $updated
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$value", value);
        command.Parameters.AddWithValue("$updated", FormatDate(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("La carpeta ya no existe.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the caller's connection and returns null when the id matches nothing. Its columns
    /// mirror ListFoldersAsync, so both can share ReadFolderFromReader.
    /// </summary>
    private static TextFolder? ReadFolder(SqliteConnection connection, Guid id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT f.id,
       f.name,
       f.parent_folder_id,
       f.created_at,
       f.updated_at,
       f.is_visible,
       f.custom_image_file_name,
       f.color_hex,
       CASE WHEN f.password_verifier IS NULL THEN 0 ELSE 1 END,
       (
           SELECT COUNT(*)
           FROM text_boxes b
           WHERE b.folder_id = f.id
              OR (
                   f.parent_folder_id IS NULL
                   AND b.folder_id IN (
                       SELECT child.id
                       FROM folders child
                       WHERE child.parent_folder_id = f.id
                   )
              )
       )
FROM folders f
WHERE f.id = $id
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadFolderFromReader(reader) : null;
    }

    /// <summary>
    /// Reads by position: 0 id, 1 name, 2 parent, 3 and 4 timestamps, 5 visibility, 6 image, 7
    /// color, 8 password flag, 9 box count. The TextFolder constructor takes color last, so index 7
    /// is passed after 8 and 9.
    /// </summary>
    private static TextFolder ReadFolderFromReader(SqliteDataReader reader)
    {
        var id = Guid.Parse(reader.GetString(0));
        var name = reader.GetString(1);
        Guid? parentFolderId = reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2));
        return new TextFolder(
            id,
            name,
            parentFolderId,
            ParseDate(reader.GetString(3)),
            ParseDate(reader.GetString(4)),
            reader.GetInt32(5) != 0,
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetInt32(8) != 0,
            reader.GetInt32(9),
            reader.IsDBNull(7) ? null : reader.GetString(7));
    }

    /// <summary>
    /// Throws when another folder at the same level already has this name, compared without regard
    /// to case as in the unique indexes. excludeId lets a folder ignore its own row on rename or
    /// move; null checks every folder at the level. ExecuteScalar returns null when no row matches.
    /// </summary>
    private static void EnsureNameAvailable(SqliteConnection connection, string name, Guid? parentFolderId, Guid? excludeId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1
FROM folders
WHERE name = $name COLLATE NOCASE
  AND (
        ($parent_id IS NULL AND parent_folder_id IS NULL)
        OR parent_folder_id = $parent_id
      )
  AND ($exclude_id IS NULL OR id <> $exclude_id)
LIMIT 1;
""";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$parent_id", parentFolderId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$exclude_id", excludeId?.ToString("D") ?? (object)DBNull.Value);
        if (command.ExecuteScalar() is not null)
            throw new InvalidOperationException("Ya existe una carpeta con ese nombre en este nivel.");
    }

    private static bool HasColumn(SqliteConnection connection, SqliteTransaction transaction, string tableName, string columnName)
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
    /// The "O" format writes ISO 8601 text with seven fractional digits and the offset, which
    /// ParseDate reads back without loss.
    /// </summary>
    private static string FormatDate(DateTimeOffset value)
        => value.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseDate(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Backslashes are doubled first, because doing it later would also double the backslashes
    /// added for % and _. Example: "a_b\c" becomes "a\_b\\c", matching the ESCAPE '\' clause in
    /// both searches.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);
}
