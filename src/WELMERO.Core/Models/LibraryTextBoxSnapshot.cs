/*
 * Immutable record for one text box; FolderId is optional and defaults to null when omitted.
 */
using System;

namespace WELMERO.Core.Models;

public sealed record LibraryTextBoxSnapshot(
    Guid Id,
    string Title,
    Guid? CategoryId,
    string Content,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    Guid? FolderId = null);
