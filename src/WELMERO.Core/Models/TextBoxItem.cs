/*
 * Immutable text box record that also carries its category name; ContentLength is recomputed from
 * Content on each read.
 */
using System;

namespace WELMERO.Core.Models;

public sealed record TextBoxItem(
    Guid Id,
    string Title,
    Guid? CategoryId,
    string CategoryName,
    string Content,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public int ContentLength => Content.Length;
}
