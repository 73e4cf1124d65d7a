/*
 * Ranks titles and categories against typed text and returns the best matches. Both public methods
 * drop blank entries and remove duplicates that differ only in case, keeping the first spelling.
 * They score each candidate with a tiered function where lower is better, drop int.MaxValue as no
 * match, then sort and cap the result at maxResults. Comparisons ignore case and trim both sides,
 * but the returned strings keep their original form.
 */
namespace WELMERO.Core.Services;

public static class TextSuggestionService
{
    public static IReadOnlyList<string> SuggestTitles(IEnumerable<string> titles, string? input, int maxResults = 6)
    {
        var query = Normalize(input);
        // An empty or whitespace query yields no title suggestions, unlike SuggestCategories.
        if (query.Length == 0 || maxResults <= 0)
        {
            return Array.Empty<string>();
        }

        return titles
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(title => new { Title = title, Score = ScoreTitle(title, query) })
            .Where(candidate => candidate.Score < int.MaxValue)
            .OrderBy(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Title.Length)
            .ThenBy(candidate => candidate.Title, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .Select(candidate => candidate.Title)
            .ToArray();
    }

    public static IReadOnlyList<string> SuggestCategories(
        IEnumerable<string> categories,
        string? input,
        int maxResults = 8)
    {
        if (maxResults <= 0)
        {
            return Array.Empty<string>();
        }

        var query = Normalize(input);
        return categories
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(category => new { Category = category, Score = ScoreCategory(category, query) })
            .Where(candidate => candidate.Score < int.MaxValue)
            .OrderBy(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Category, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .Select(candidate => candidate.Category)
            .ToArray();
    }

    private static int ScoreTitle(string title, string query)
    {
        var normalized = Normalize(title);
        if (string.Equals(normalized, query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (normalized.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        // Tier 2 catches a query that extends a title: the title "Invoice" with the query "Invoice
        // draft" scores 2.
        if (query.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (normalized.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        var queryTokens = Tokenize(query);
        var titleTokens = Tokenize(normalized);
        // The token fallback needs at least two query tokens and 60% of them found in the title.
        // The query "weekly sales report" and the title "Report of sales" match 2 of 3 tokens,
        // 0.67, so the title scores 4. With two tokens both must match, since 1 of 2 is 0.5.
        if (queryTokens.Length >= 2)
        {
            var matching = queryTokens.Count(queryToken =>
                titleTokens.Any(titleToken => string.Equals(titleToken, queryToken, StringComparison.OrdinalIgnoreCase)));
            if ((double)matching / queryTokens.Length >= 0.6)
            {
                return 4;
            }
        }
        return int.MaxValue;
    }

    private static int ScoreCategory(string category, string query)
    {
        // An empty query scores every category 3, so SuggestCategories then lists them
        // alphabetically up to maxResults.
        if (query.Length == 0)
        {
            return 3;
        }

        var normalized = Normalize(category);
        if (string.Equals(normalized, query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (normalized.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (normalized.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        return int.MaxValue;
    }

    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim();

    /// <summary>
    /// Splits on spaces, hyphens, underscores, dots and both kinds of slash, and drops empty
    /// pieces.
    /// </summary>
    private static string[] Tokenize(string value)
        => value.Split([' ', '-', '_', '.', '/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
