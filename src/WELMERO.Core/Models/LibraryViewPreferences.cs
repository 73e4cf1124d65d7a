/*
 * Record pairing a folder sort mode with a text box sort mode; Default sorts both by name,
 * ascending.
 */
namespace WELMERO.Core.Models;

public sealed record LibraryViewPreferences(FolderSortMode FolderSort, TextBoxSortMode TextBoxSort)
{
    public static LibraryViewPreferences Default { get; } = new(
        FolderSortMode.NameAscending,
        TextBoxSortMode.NameAscending);
}
