/*
 * Validates input in front of the category repository. Names are trimmed and must be non-empty
 * before a create or rename, and rename and delete reject the empty Guid before any repository
 * call.
 */
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Core.Services;

public sealed class CategoryService
{
    private readonly ICategoryRepository _repository;

    public CategoryService(ICategoryRepository repository) => _repository = repository;

    public Task<IReadOnlyList<Category>> ListAsync(CancellationToken cancellationToken = default) =>
        _repository.ListCategoriesAsync(cancellationToken);

    public Task<Category> CreateAsync(string name, CancellationToken cancellationToken = default) =>
        _repository.CreateCategoryAsync(NormalizeName(name), cancellationToken);

    public Task<Category> RenameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty) throw new ArgumentException("El identificador de la categoría no es válido.", nameof(id));
        return _repository.RenameCategoryAsync(id, NormalizeName(name), cancellationToken);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty) throw new ArgumentException("El identificador de la categoría no es válido.", nameof(id));
        return _repository.DeleteCategoryAsync(id, cancellationToken);
    }

    /// <summary>
    /// A null name throws ArgumentNullException, "  Work " becomes "Work", and a name of only
    /// spaces throws ArgumentException. No length limit is applied here.
    /// </summary>
    private static string NormalizeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException("El nombre de la categoría es obligatorio.", nameof(name));
        return trimmed;
    }
}
