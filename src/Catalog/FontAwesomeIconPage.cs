using System;
using System.Collections.Generic;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>One page of an in-memory Font Awesome icon catalog result.</summary>
public sealed class FontAwesomeIconPage
{
    public IReadOnlyList<string> Names { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Counts every filtered match before paging; Names holds at most Take of them.
    /// </summary>
    public int TotalCount { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }
    public bool HasMore { get; set; }
    public string Query { get; set; } = string.Empty;
    /// <summary>
    /// Null when no style filter applied; otherwise the trimmed prefix, with Brand mapped to
    /// Brands.
    /// </summary>
    public string? Style { get; set; }
}
