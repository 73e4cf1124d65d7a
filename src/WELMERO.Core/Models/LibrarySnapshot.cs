/*
 * Immutable record bundling categories, text boxes and folders; Folders defaults to null when a
 * caller omits it.
 */
using System.Collections.Generic;

namespace WELMERO.Core.Models;

public sealed record LibrarySnapshot(
    IReadOnlyList<LibraryCategorySnapshot> Categories,
    IReadOnlyList<LibraryTextBoxSnapshot> TextBoxes,
    IReadOnlyList<LibraryFolderSnapshot>? Folders = null);
