/*
 * Searches a list of icon entries and returns enum names. With no query the whole catalog is taken
 * in case-insensitive name order; otherwise the catalog is published to FontAwesomeIconSearchIndex
 * and its ranked hits, capped at MaxLimit, are used. The limit from ClampLimit then bounds the
 * result, either by plain truncation or through FontAwesomeIconDedup. ComputeScore is a separate
 * tiered comparison over Normalize output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuickerRpc.AgentModel.Search;

namespace QuickerRpc.AgentModel.Catalog;

public static class FontAwesomeIconSearch
{
    /// <summary>Default cap for compact search results.</summary>
    public const int DefaultLimit = 40;

    /// <summary>Defensive upper bound for both explicit and expanded limits.</summary>
    public const int MaxLimit = 200;

    /// <summary>Normalize a query for lexical comparison with indexed enum variants.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Strip separators (space, dash, colon, underscore).
        // Keeps any other characters; lowercases invariantly.
        var span = value.AsSpan().Trim();
        // Separators are dropped and the rest lowercased: " Solid_Hammer " gives solidhammer and
        // fa:solid-hammer gives fasolidhammer; tabs inside the text are kept.
        var buffer = new char[span.Length];
        var at = 0;
        foreach (var ch in span)
        {
            if (ch is ' ' or '-' or ':' or '_')
            {
                continue;
            }

            buffer[at++] = char.ToLowerInvariant(ch);
        }

        return at == 0 ? string.Empty : new string(buffer, 0, at);
    }

    /// <summary>Resolve the effective result limit from nullable caller input.</summary>
    public static int ClampLimit(int? maxResults)
    {
        // Null, zero or negative gives 40; values above 200 are capped, so 500 gives 200.
        if (maxResults is null or <= 0)
        {
            return DefaultLimit;
        }

        return Math.Min(maxResults.Value, MaxLimit);
    }

    /// <summary>
    /// Search the icon catalog. With an empty query the catalog is returned ordered by name;
    /// otherwise matches are ranked through <see cref="FontAwesomeIconSearchIndex"/>.
    /// </summary>
    public static SearchFontAwesomeIconsResult Search(
        IReadOnlyList<FontAwesomeIconEntry> catalog,
        string? query,
        int? maxResults,
        bool expand = false)
    {
        var limit = ClampLimit(maxResults);
        var trimmedQuery = (query ?? string.Empty).Trim();

        List<(FontAwesomeIconEntry Entry, int Score)> candidates;

        if (trimmedQuery.Length == 0)
        {
            // Every entry gets score 0, so order is by name alone.
            candidates = catalog.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => (Entry: e, Score: 0))
                .ToList();
        }
        else
        {
            FontAwesomeIconSearchIndex.EnsurePublished(catalog);
            // The index is asked for all hits and at most 200 are kept; each hit's Payload is cast
            // back to FontAwesomeIconEntry, so the index must hold entries.
            candidates = FontAwesomeIconSearchIndex.Search(trimmedQuery, int.MaxValue)
                .Take(MaxLimit)
                .Select(hit => (Entry: (FontAwesomeIconEntry)hit.Payload, Score: hit.Score))
                .ToList();
        }

        List<string> returnedNames;
        if (expand)
        {
            // Expanded results keep rank order and take the first limit names with no collapsing.
            returnedNames = candidates.Take(limit).Select(x => x.Entry.Name).ToList();
        }
        else
        {
            returnedNames = FontAwesomeIconDedup.CollapseToEnumNames(candidates, limit);
        }

        // Success is always true here and ErrorMessage is never set; Keyword is null for an empty
        // query.
        return new SearchFontAwesomeIconsResult
        {
            Success = true,
            Keyword = trimmedQuery.Length == 0 ? null : trimmedQuery,
            MatchCount = returnedNames.Count,
            Names = returnedNames,
            DefaultStyle = "Light",
        };
    }

    /// <summary>Test-visible scoring helper.</summary>
    public static int ComputeScore(FontAwesomeIconEntry entry, string normalizedQuery)
    {
        // Compares against Normalize output with ordinal checks, so the query must be normalized
        // too; an empty query gives 0.
        if (normalizedQuery.Length == 0)
        {
            return 0;
        }

        var nameNorm = Normalize(entry.Name);
        var labelNorm = Normalize(entry.Label);
        var iconNorm = Normalize(entry.Icon);
        var styleNorm = Normalize(entry.Style);
        // Tiers are checked in order and the first hit wins: for Name Solid_Hammer and Icon
        // hammer, query hammer gives 200 and query solidham gives 120 by name prefix.
        if (nameNorm == normalizedQuery || iconNorm == normalizedQuery)
        {
            return 200;
        }

        if (labelNorm == normalizedQuery)
        {
            return 150;
        }

        if (nameNorm.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            return 120;
        }

        if (labelNorm.StartsWith(normalizedQuery, StringComparison.Ordinal))
        {
            return 100;
        }

        var nameSpan = nameNorm.AsSpan();
        var labelSpan = labelNorm.AsSpan();
        if (nameSpan.Contains(normalizedQuery.AsSpan(), StringComparison.Ordinal))
        {
            return 80;
        }

        if (labelSpan.Contains(normalizedQuery.AsSpan(), StringComparison.Ordinal))
        {
            return 60;
        }

        // Reached only when neither name nor label contains the query: a query starting with the
        // style is retried without it, e.g. Style Light, Name Solid_Hammer, query lighthammer
        // finds hammer in solidhammer and scores 70, below the 80 name tier but above 60.
        if (styleNorm.Length > 0
            && normalizedQuery.StartsWith(styleNorm, StringComparison.Ordinal)
            && nameSpan.Contains(normalizedQuery.AsSpan(styleNorm.Length), StringComparison.Ordinal))
        {
            return 70;
        }

        return 0;
    }
}
