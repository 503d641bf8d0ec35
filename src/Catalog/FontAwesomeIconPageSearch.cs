/*
 * Pages and ranks icon enum names by free-text query and optional style prefix. Search filters by
 * prefix, scores each name with Score when a query is given, sorts, then cuts one page. Score
 * matches query tokens against the text after the first underscore, its Pascal-case words and
 * keywords from an embedded JSON resource, which is loaded lazily once and shared by all threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace QuickerRpc.AgentModel.Catalog;

public static class FontAwesomeIconPageSearch
{
    private const string ResourceName = "QuickerRpc.AgentModel.Catalog.fa-icon-chinese-keywords.json";
    /// <summary>
    /// Splits Pascal case, e.g. ArrowUpRightFromSquare becomes Arrow Up Right From Square and
    /// HTMLTag becomes HTML Tag.
    /// </summary>
    private static readonly Regex PascalSplit = new Regex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lazy in this thread-safe mode caches a load exception, so after one failure every Score call
    /// with tokens rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Keywords = new(LoadKeywords, isThreadSafe: true);

    public static bool IsKeywordResourceAvailable =>
        typeof(FontAwesomeIconPageSearch).Assembly.GetManifestResourceInfo(ResourceName) is not null;

    public static FontAwesomeIconPage Search(
        IReadOnlyList<string> catalog,
        string? query,
        string? style,
        int skip = 0,
        int take = 96)
    {
        if (catalog is null) throw new ArgumentNullException(nameof(catalog));
        var keyword = (query ?? string.Empty).Trim();
        var prefix = (style ?? string.Empty).Trim();
        if (prefix.Equals("Brand", StringComparison.OrdinalIgnoreCase)) prefix = "Brands";

        // Negative skip becomes 0; take of zero or less becomes 96, and take above 300 becomes
        // 300.
        var safeSkip = Math.Max(0, skip);
        var safeTake = take <= 0 ? 96 : Math.Min(take, 300);
        var entries = catalog
            .Select((name, index) => (name, index))
            .Where(row => prefix.Length == 0 || row.name.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase));

        string[] filtered;
        if (keyword.Length == 0)
        {
            // Without a query or style filter, brand icons go after all others, keeping catalog
            // order within each group; a style filter keeps plain catalog order.
            filtered = prefix.Length == 0
                ? entries.OrderBy(row => IsBrand(row.name) ? 1 : 0).ThenBy(row => row.index).Select(row => row.name).ToArray()
                : entries.Select(row => row.name).ToArray();
        }
        else
        {
            var scored = entries
                .Select(row => (row.name, row.index, score: Score(row.name, keyword)))
                .Where(row => row.score > 0);
            // Higher score first; ties go to non-brand names (only when unfiltered), then to
            // catalog position. Zero-score names were dropped above.
            filtered = prefix.Length == 0
                ? scored.OrderByDescending(row => row.score).ThenBy(row => IsBrand(row.name) ? 1 : 0).ThenBy(row => row.index).Select(row => row.name).ToArray()
                : scored.OrderByDescending(row => row.score).ThenBy(row => row.index).Select(row => row.name).ToArray();
        }

        // HasMore is computed in long so a skip near int.MaxValue cannot overflow; 100 matches,
        // skip 90, take 96 gives 10 names and HasMore false.
        var page = filtered.Skip(safeSkip).Take(safeTake).ToArray();
        return new FontAwesomeIconPage
        {
            Names = page,
            TotalCount = filtered.Length,
            Skip = safeSkip,
            Take = safeTake,
            HasMore = (long)safeSkip + page.Length < filtered.Length,
            Query = keyword,
            Style = prefix.Length == 0 ? null : prefix,
        };
    }

    /// <summary>
    /// Sums each token's best score, weighted by the share of matched tokens. For Solid_Hammer and
    /// query hammer, the body Hammer equals the token: 100, ratio 1, result 100; adding a token
    /// that matches nothing gives round(100 × 0.7) = 70. Any positive total yields at least 1.
    /// </summary>
    public static int Score(string iconEnumName, string query)
    {
        var tokens = Tokens(query);
        if (tokens.Length == 0 || string.IsNullOrEmpty(iconEnumName)) return 0;
        var underscore = iconEnumName.IndexOf('_');
        var body = underscore >= 0 ? iconEnumName.Substring(underscore + 1) : iconEnumName;
        var bodyTokens = Tokens(PascalSplit.Replace(body.TrimStart('_'), " "));
        // Keyword keys are the untrimmed body, compared ordinal and case-sensitive; a body with no
        // entry adds no tokens.
        var keywordTokens = Tokens(Keywords.Value.TryGetValue(body, out var keywords) ? keywords : string.Empty);
        var total = 0;
        var matched = 0;
        foreach (var token in tokens)
        {
            // Whole body: exact 100, prefix 70, substring 50; any hit in the full name, style part
            // included, is worth at least 40.
            var tokenScore = EqualsToken(body, token) ? 100 : StartsWith(body, token) ? 70 : Contains(body, token) ? 50 : 0;
            if (Contains(iconEnumName, token)) tokenScore = Math.Max(tokenScore, 40);
            foreach (var candidate in bodyTokens) tokenScore = Math.Max(tokenScore, EqualsToken(candidate, token) ? 65 : Contains(candidate, token) || Contains(token, candidate) ? 45 : 0);
            // Keywords: exact 80, token inside keyword 60, keyword inside token 20 plus 10 per
            // keyword character capped at 55, so a one-character keyword gives 30.
            foreach (var candidate in keywordTokens) tokenScore = Math.Max(tokenScore, EqualsToken(candidate, token) ? 80 : Contains(candidate, token) ? 60 : Contains(token, candidate) ? Math.Min(55, 20 + 10 * candidate.Length) : 0);
            if (tokenScore > 0)
            {
                matched++;
                total += tokenScore;
            }
        }
        var ratio = tokens.Length == 0 ? 0d : (double)matched / tokens.Length;
        return matched == 0 || total <= 0 ? 0 : Math.Max(1, (int)Math.Round(total * (0.4 + 0.6 * ratio)));
    }

    private static string[] Tokens(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => token.Length > 0)
                .ToArray();
    private static bool EqualsToken(string value, string token) => value.Length > 0 && value.Equals(token, StringComparison.OrdinalIgnoreCase);
    private static bool StartsWith(string value, string token) => value.Length > 0 && value.StartsWith(token, StringComparison.OrdinalIgnoreCase);
    private static bool Contains(string value, string token) => value.Length > 0 && token.Length > 0 && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool IsBrand(string value) => value.StartsWith("Brands_", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Brand_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing stream, or JSON that is null or an empty object, throws InvalidDataException.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadKeywords()
    {
        using var resource = typeof(FontAwesomeIconPageSearch).Assembly.GetManifestResourceStream(ResourceName)
                             ?? throw new InvalidDataException("Font Awesome paging keyword resource is unavailable.");
        using var reader = new StreamReader(resource);
        var document = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        return document is { Count: > 0 }
            ? new Dictionary<string, string>(document, StringComparer.Ordinal)
            : throw new InvalidDataException("Font Awesome paging keyword resource is empty or invalid.");
    }
}
