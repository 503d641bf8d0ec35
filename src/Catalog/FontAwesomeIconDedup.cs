using System;
using System.Collections.Generic;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>Collapses ranked icon entries to one enum name per glyph.</summary>
public static class FontAwesomeIconDedup
{
    /// <summary>
    /// Entries sharing an Icon id (Solid_Hammer and Light_Hammer are both "hammer") keep the first
    /// in ranked order; an entry with an empty Icon stands alone. Order is kept, at most limit.
    /// </summary>
    public static List<string> CollapseToEnumNames(List<(FontAwesomeIconEntry Entry, int Score)> ranked, int limit)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (entry, _) in ranked)
        {
            if (names.Count >= limit)
            {
                break;
            }

            if (string.IsNullOrEmpty(entry.Icon) || seen.Add(entry.Icon))
            {
                names.Add(entry.Name);
            }
        }

        return names;
    }
}
