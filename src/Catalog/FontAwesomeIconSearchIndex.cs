using System;
using System.Collections.Generic;
using System.Linq;
using QuickerRpc.AgentModel.Search;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>The process-wide index that <see cref="FontAwesomeIconSearch.Search"/> ranks icons with.</summary>
public static class FontAwesomeIconSearchIndex
{
    private static volatile IReadOnlyList<FontAwesomeIconEntry>? _published;

    /// <summary>Publishes the catalogue, again whenever another catalogue instance is handed in.</summary>
    public static void EnsurePublished(IReadOnlyList<FontAwesomeIconEntry> catalog)
    {
        _published = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>Entries scoring above 0, highest first, ties by name ignoring case, at most limit.</summary>
    public static IReadOnlyList<SearchHit> Search(string query, int limit)
    {
        var entries = _published ?? throw new InvalidOperationException("No icon catalogue has been published.");
        var normalized = FontAwesomeIconSearch.Normalize(query);
        return entries
            .Select(entry => (Entry: entry, Score: FontAwesomeIconSearch.ComputeScore(entry, normalized)))
            .Where(row => row.Score > 0)
            .OrderByDescending(row => row.Score)
            .ThenBy(row => row.Entry.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, limit))
            .Select(row => new SearchHit(row.Entry, row.Score))
            .ToList();
    }
}
