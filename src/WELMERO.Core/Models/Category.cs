/*
 * Immutable category record holding an identifier, a name, and creation and update timestamps.
 */
namespace WELMERO.Core.Models;

public sealed record Category(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
