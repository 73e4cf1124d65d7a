/*
 * Stores window and library-view preferences as JSON text in one SQLite table, app_settings, with
 * one row per key. The public load and save methods only pick a key and a default, then pass them
 * to the generic LoadAsync or SaveAsync. Each call opens its own connection, makes sure the schema
 * exists, and runs one command synchronously before returning an already completed task. The token
 * is checked once, before the connection opens. Reads fall back to the supplied default whenever
 * no usable value is stored.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;
using WELMERO.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace WELMERO.Infrastructure.Repositories;

public sealed class SqliteSettingsRepository : ISettingsRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Each preferences type lives in its own app_settings row under one of these keys, so the two
    /// keys must stay distinct or one type's JSON would overwrite the other's.
    /// </summary>
    private const string WindowKey = "window.preferences.v1";
    private const string LibraryViewKey = "library.view.v1";

    /// <summary>
    /// Named floating-point literals let the NaN of "no saved placement" be written and read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public SqliteSettingsRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public Task<WindowPreferences> LoadWindowPreferencesAsync(CancellationToken cancellationToken = default) =>
        LoadAsync(WindowKey, WindowPreferences.Default, cancellationToken);

    public Task SaveWindowPreferencesAsync(WindowPreferences preferences, CancellationToken cancellationToken = default) =>
        SaveAsync(WindowKey, preferences, cancellationToken);

    public Task<LibraryViewPreferences> LoadLibraryViewPreferencesAsync(CancellationToken cancellationToken = default) =>
        LoadAsync(LibraryViewKey, LibraryViewPreferences.Default, cancellationToken);

    public Task SaveLibraryViewPreferencesAsync(LibraryViewPreferences preferences, CancellationToken cancellationToken = default) =>
        SaveAsync(LibraryViewKey, preferences, cancellationToken);

    private Task<T> LoadAsync<T>(string key, T fallback, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        EnsureSchema(connection);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM app_settings WHERE key = $key LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);

        // ExecuteScalar gives null when no row matches, and the as-cast turns any non-text value
        // into null, so both cases, like blank text, return the fallback.
        var json = command.ExecuteScalar() as string;
        if (string.IsNullOrWhiteSpace(json))
            return Task.FromResult(fallback);

        try
        {
            var value = JsonSerializer.Deserialize<T>(json, JsonOptions);
            // A stored JSON literal null deserializes to null and also yields the fallback.
            return Task.FromResult(value ?? fallback);
        }
        catch (JsonException)
        {
            // Malformed or type-mismatched JSON counts as absent rather than failing the load, so
            // a damaged row gives the defaults until the next save replaces it.
            return Task.FromResult(fallback);
        }
    }

    private Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = _connectionFactory.Open();
        EnsureSchema(connection);

        using var command = connection.CreateCommand();
        // An upsert keeps one row per key: the first save inserts it, and later saves replace only
        // its value and timestamp.
        command.CommandText = """
            INSERT INTO app_settings(key, value, updated_at)
            VALUES($key, $value, $updated)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(value, JsonOptions));
        // The round-trip "O" format with the invariant culture writes the UTC time as ISO 8601
        // text that does not depend on the machine's culture.
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs before every load and save. Each statement is guarded by IF NOT EXISTS or NOT EXISTS,
    /// so repeating it changes nothing, and schema_info gets version 1 only while it is empty. It
    /// also creates the categories and text_boxes tables, so the first settings call on a new
    /// database creates the whole set.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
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
        command.ExecuteNonQuery();
    }
}
