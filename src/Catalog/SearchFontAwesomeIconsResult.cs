using System.Collections.Generic;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>Result of keyword search over the Font Awesome icon enum catalog.</summary>
public sealed class SearchFontAwesomeIconsResult
{
    /// <summary>
    /// Search sets Success to true on every path it returns, leaving ErrorMessage null.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>Trimmed query text when the caller supplied one.</summary>
    public string? Keyword { get; set; }

    /// <summary>Number of enum names returned.</summary>
    public int MatchCount { get; set; }

    /// <summary>CLR enum names (e.g. <c>Solid_Hammer</c>).</summary>
    public List<string> Names { get; set; } = [];

    /// <summary>
    /// Search always sets this to Light; it is not derived from the returned names.
    /// </summary>
    public string? DefaultStyle { get; set; }
}
