/*
 * Declares listing, creating, renaming and deleting categories; create and rename return the
 * resulting Category, and delete returns nothing.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ICategoryRepository
{
    Task<IReadOnlyList<Category>> ListCategoriesAsync(CancellationToken cancellationToken = default);
    Task<Category> CreateCategoryAsync(string name, CancellationToken cancellationToken = default);
    Task<Category> RenameCategoryAsync(Guid id, string name, CancellationToken cancellationToken = default);
    Task DeleteCategoryAsync(Guid id, CancellationToken cancellationToken = default);
}
