/*
 * Applies input rules in front of the text box repository and moves box content to and from the
 * clipboard. Create and update share NormalizeEditableFields, so both store a trimmed title, the
 * content string unchanged, and a category that is either trimmed or null. Update and delete also
 * reject an empty GUID before the repository is reached. The other calls pass straight through,
 * and search trims only the query.
 */
using WELMERO.Core.Abstractions;
using WELMERO.Core.Models;

namespace WELMERO.Core.Services;

public sealed class TextBoxService
{
    private readonly ITextBoxRepository repository;
    private readonly IClipboardService clipboard;

    public TextBoxService(ITextBoxRepository repository, IClipboardService clipboard)
    {
        this.repository = repository;
        this.clipboard = clipboard;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
        => repository.InitializeAsync(cancellationToken);

    public async Task<TextBoxItem> CreateAsync(
        string title,
        string? categoryName,
        string content,
        CancellationToken cancellationToken = default)
    {
        var (normalizedTitle, normalizedCategory) = NormalizeEditableFields(title, categoryName, content);
        return await repository.CreateAsync(normalizedTitle, normalizedCategory, content, cancellationToken);
    }

    public async Task<TextBoxItem> UpdateAsync(
        Guid id,
        string title,
        string? categoryName,
        string content,
        CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("El identificador de la caja no es válido.", nameof(id));
        }

        var (normalizedTitle, normalizedCategory) = NormalizeEditableFields(title, categoryName, content);
        return await repository.UpdateAsync(id, normalizedTitle, normalizedCategory, content, cancellationToken);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("El identificador de la caja no es válido.", nameof(id));
        }

        return repository.DeleteAsync(id, cancellationToken);
    }

    public string ReadClipboardText()
    {
        var text = clipboard.GetText();
        // Null and empty clipboard text both throw, so callers get at least one character;
        // whitespace-only text is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidOperationException("El portapapeles no contiene texto.");
        }

        return text;
    }

    /// <summary>
    /// The category filter is passed unchanged, unlike the trimmed query; a null query stays null.
    /// </summary>
    public Task<IReadOnlyList<TextBoxItem>> SearchAsync(
        string? query,
        string? categoryName,
        CancellationToken cancellationToken = default)
        => repository.SearchAsync(query?.Trim(), categoryName, cancellationToken);

    public Task<IReadOnlyList<string>> ListCategoryNamesAsync(CancellationToken cancellationToken = default)
        => repository.ListCategoryNamesAsync(cancellationToken);

    /// <summary>
    /// The title must be non-empty after trimming, so "  " fails. Content is never trimmed and only
    /// the empty string fails, so " " is kept. A null or blank category becomes null, and " Work "
    /// becomes "Work".
    /// </summary>
    private static (string Title, string? Category) NormalizeEditableFields(
        string title,
        string? categoryName,
        string content)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(content);
        var normalizedTitle = title.Trim();
        if (normalizedTitle.Length == 0)
        {
            throw new ArgumentException("El título es obligatorio.", nameof(title));
        }
        if (content.Length == 0)
        {
            throw new ArgumentException("El contenido no puede estar vacío.", nameof(content));
        }
        var normalizedCategory = string.IsNullOrWhiteSpace(categoryName) ? null : categoryName.Trim();
        return (normalizedTitle, normalizedCategory);
    }

    public void Copy(TextBoxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only the item's content goes to the clipboard, not its title.
        clipboard.SetText(item.Content);
    }
}
