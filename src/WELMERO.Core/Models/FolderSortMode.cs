/*
 * Lists folder ordering choices by name, creation time and text box count.
 */
namespace WELMERO.Core.Models;

public enum FolderSortMode
{
    NameAscending,
    NameDescending,
    CreatedNewest,
    CreatedOldest,
    CountDescending,
    CountAscending
}
