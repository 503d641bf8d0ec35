/*
 * Fills in missing ids on the sub-programs of a program tree, reusing ids from an earlier version
 * of the tree where a match is unambiguous. The public EnsureIds collects every id already in the
 * new tree and counts how often each id occurs anywhere in the previous tree. It then walks both
 * trees level by level in parallel. A sub-program is paired with a previous sibling by id or, when
 * it has no id, by a name unique on both sides. The pairing carries down, so nested sub-programs
 * are compared only within a matched parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source
{
    internal static class ProgramSourceSubProgramIdentity
    {
        /// <summary>
        /// Ids compare case-insensitively, and blank or non-string ids are skipped when collecting;
        /// a null previousProgram gives empty counts, so every missing id becomes a new GUID.
        /// </summary>
        public static void EnsureIds(JObject program, JObject previousProgram = null)
        {
            var knownIds = new HashSet<string>(EnumerateSubPrograms(program).Select(ReadId).Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            var previousIdCounts = EnumerateSubPrograms(previousProgram).Select(ReadId).Where(id => !string.IsNullOrWhiteSpace(id)).GroupBy(id => id, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            EnsureIds(program, previousProgram, knownIds, previousIdCounts);
        }

        /// <summary>
        /// usedIds is shared by the whole recursion and grows with each assignment, so an id
        /// assigned here never repeats one already in the tree or assigned earlier.
        /// </summary>
        private static void EnsureIds(JObject program, JObject previousProgram, HashSet<string> usedIds, IReadOnlyDictionary<string, int> previousIdCounts)
        {
            var siblings = program["subPrograms"] as JArray ?? program["SubPrograms"] as JArray;
            if (siblings == null)
            {
                return;
            }
            // With no matched previous parent this list is empty, and nothing below can be reused.
            var previousSiblings = (previousProgram?["subPrograms"] as JArray ?? previousProgram?["SubPrograms"] as JArray)?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>();
            // A missing or non-string name counts under the empty string.
            var nameCounts = siblings.OfType<JObject>()
                .GroupBy(ReadName, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            foreach (var sub in siblings.OfType<JObject>())
            {
                var idToken = sub["id"] ?? sub["Id"];
                var id = ReadId(sub);
                var name = ReadName(sub);
                JObject previousSub = null;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // An existing id is kept; the match only picks the previous subtree for its
                    // children, and two previous siblings sharing the id give no match.
                    previousSub = Unique(previousSiblings.Where(candidate => string.Equals(ReadId(candidate), id, StringComparison.OrdinalIgnoreCase)));
                }
                else if (idToken == null || idToken.Type == JTokenType.Null)
                {
                    // Only a missing or JSON null id is filled in; an id of another type, or blank
                    // text, is left untouched. A missing or shared name matches no earlier sibling,
                    // so such a sub-program gets a fresh id.
                    if (!string.IsNullOrWhiteSpace(name) && nameCounts[name] == 1)
                    {
                        previousSub = Unique(previousSiblings.Where(candidate => string.Equals(ReadName(candidate), name, StringComparison.Ordinal)));
                    }
                    var previousId = previousSub == null ? string.Empty : ReadId(previousSub);
                    // Example: previous siblings A(id p) and B(id q); new A has no id. A matches
                    // by name, p occurs once in the whole previous tree and is unused, so A gets
                    // p. Had p also appeared nested elsewhere, A would get a GUID.
                    if (!string.IsNullOrWhiteSpace(previousId) && previousIdCounts.TryGetValue(previousId, out var previousIdCount) && previousIdCount == 1 && usedIds.Add(previousId))
                    {
                        id = previousId;
                    }
                    else
                    {
                        do
                        {
                            id = Guid.NewGuid().ToString("D");
                        } while (!usedIds.Add(id));
                        // Dropping the match keeps children without ids from being paired with the
                        // earlier subtree.
                        previousSub = null;
                    }
                    // Written under the lower-case key whichever casing was read.
                    sub["id"] = id;
                }
                EnsureIds(sub, previousSub, usedIds, previousIdCounts);
            }
        }

        /// <summary>
        /// Depth-first, each parent before its nested sub-programs; null yields nothing.
        /// </summary>
        private static IEnumerable<JObject> EnumerateSubPrograms(JObject program)
        {
            var subPrograms = program?["subPrograms"] as JArray ?? program?["SubPrograms"] as JArray;
            if (subPrograms == null)
            {
                yield break;
            }
            foreach (var sub in subPrograms.OfType<JObject>())
            {
                yield return sub;
                foreach (var nested in EnumerateSubPrograms(sub))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Returns the sole candidate, or null when there are none or several.
        /// </summary>
        private static JObject Unique(IEnumerable<JObject> candidates)
        {
            var array = candidates.Take(2).ToArray();
            return array.Length == 1 ? array[0] : null;
        }

        private static string ReadName(JObject sub) => ReadString(sub["name"] ?? sub["Name"]);
        private static string ReadId(JObject sub) => ReadString(sub["id"] ?? sub["Id"]);
        /// <summary>
        /// Numbers, JSON null and other non-string tokens read as the empty string.
        /// </summary>
        private static string ReadString(JToken token) => token?.Type == JTokenType.String ? token.Value<string>() ?? "" : "";
    }
}
