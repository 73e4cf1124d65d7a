/*
 * Declares text box storage: setup, create, update, delete, search and listing category names.
 * Items refer to their category by name, not by id.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ITextBoxRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<TextBoxItem> CreateAsync(string title, string categoryName, string content, CancellationToken cancellationToken = default);
    Task<TextBoxItem> UpdateAsync(Guid id, string title, string categoryName, string content, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Search narrows results by both a free query string and a category name.
    /// </summary>
    Task<IReadOnlyList<TextBoxItem>> SearchAsync(string query, string categoryName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListCategoryNamesAsync(CancellationToken cancellationToken = default);
}
