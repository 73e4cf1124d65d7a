/*
 * Lists text box ordering choices by name, creation time and size.
 */
namespace WELMERO.Core.Models;

public enum TextBoxSortMode
{
    NameAscending,
    NameDescending,
    CreatedNewest,
    CreatedOldest,
    SizeDescending,
    SizeAscending
}
