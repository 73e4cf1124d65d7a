/*
 * Immutable value carrying one import entry's title, category name and content.
 */
namespace WELMERO.Core.Models;

public sealed record BulkImportItem(string Title, string Category, string Content);
