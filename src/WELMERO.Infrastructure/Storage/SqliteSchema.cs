/*
 * Holds the SQL script that builds the version 1 SQLite schema: a version table, categories, text
 * boxes that may belong to a category, and key-value settings. Each statement is guarded by IF NOT
 * EXISTS, so rerunning the script on an existing database keeps its tables and data.
 */
namespace WELMERO.Infrastructure.Storage;

/// <summary>
///     Single source of truth for the on-disk schema. Versioned so future builds
///     can apply additive migrations.
/// </summary>
internal static class SqliteSchema
{
    /// <summary>
    /// The version row is inserted only while schema_info is empty, so reruns keep a single row.
    /// Category names are unique ignoring case, so "Work" and "work" conflict. Deleting a category
    /// sets its text boxes' category_id to NULL instead of removing them, which SQLite applies only
    /// when foreign keys are enabled on the connection. The NOCASE title index serves
    /// case-insensitive title lookups.
    /// </summary>
    public const string Version1 = """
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
}
