/*
 * Turns a restricted block-style YAML text into a Newtonsoft JSON token tree, tagging tokens with
 * their source line and column through ProgramSourceLocations. Parse first rejects NUL characters.
 * A separate pass over comment-stripped lines then rejects any anchor, alias or merge key found
 * outside block scalar bodies. The rest is a recursive descent over the line array with one shared
 * index passed by ref: ParseNode picks a sequence or a mapping from the first line, and each
 * parser consumes lines at its own indent until a shallower line hands control back. Flow
 * collections other than {} and [], duplicate keys, bad indents and tab indentation raise
 * ProgramSourceException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using global::Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source
{
    public static class ProgramSourceYamlParser
    {
        public static JToken Parse(string text)
        {
            var normalized = CawCanonicalizer.NormalizeNewlines(text ?? string.Empty);
            if (normalized.IndexOf('\0') >= 0)
            {
                throw new ProgramSourceException("yaml_parse_error", "NUL in YAML.");
            }

            // This pass runs before parsing, so a forbidden form fails the whole document even
            // where the parser would have read it as plain text, e.g. 'a: &x'.
            RejectForbiddenYamlForms(normalized.Split('\n'));

            var lines = normalized.Split('\n');
            int index = 0;
            SkipBlank(lines, ref index);
            // Empty input, or only blank and comment-only lines, gives an empty JObject rather
            // than null.
            if (index >= lines.Length)
            {
                return new JObject();
            }

            // The root takes the first content line's own indent, so it need not start at column
            // 0. A plain scalar line there fails in ParseMapping, so the root must be a mapping or
            // a sequence.
            JToken root = ParseNode(lines, ref index, 0);
            SkipBlank(lines, ref index);
            // Anything left means the root stopped at a line it does not own, e.g. a '- x' line at
            // column 0 after a root mapping, which ParseMapping leaves unconsumed.
            if (index < lines.Length && !string.IsNullOrWhiteSpace(StripComment(lines[index])))
            {
                throw new ProgramSourceException(
                    "yaml_parse_error",
                    $"Unexpected trailing content at line {index + 1}.");
            }

            return root;
        }

        /// <summary>
        /// Tracks block scalar bodies so that text lines like '*bold*' are not taken for aliases. A
        /// body lasts while lines are at least two columns deeper than the header line, and the
        /// first shallower content line is checked normally.
        /// </summary>
        private static void RejectForbiddenYamlForms(string[] lines)
        {
            var inBlockScalar = false;
            var blockScalarContentIndent = 0;

            foreach (var rawLine in lines)
            {
                var line = StripComment(rawLine);
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // While inBlockScalar is still set from earlier lines, a tab at the start of this
                // line is not an error.
                var indent = GetIndent(line, inBlockScalar);
                var trimmed = line.TrimStart();

                if (inBlockScalar)
                {
                    if (indent >= blockScalarContentIndent)
                    {
                        continue;
                    }

                    inBlockScalar = false;
                }

                if (TryOpenBlockScalar(trimmed, indent, out blockScalarContentIndent))
                {
                    inBlockScalar = true;
                    continue;
                }

                // A line starting with '*' is rejected whatever follows. The token checks below
                // only flag a marker directly followed by a letter, digit or underscore, so 'a: 5
                // * 3' and 'a: & b' pass.
                if (HasMergeKeyToken(trimmed) || trimmed.StartsWith('*'))
                {
                    throw new ProgramSourceException("yaml_alias_forbidden", "YAML anchors/aliases/merge keys are forbidden.");
                }

                if (HasAliasToken(trimmed) || HasAnchorToken(trimmed))
                {
                    throw new ProgramSourceException("yaml_alias_forbidden", "YAML anchors/aliases/merge keys are forbidden.");
                }
            }
        }

        /// <summary>
        /// Detects whether this line opens a scalar head (literal <c>|</c> or folded <c>&gt;</c>),
        /// including sequence item form (<c>- |</c>). The content must be indented at least
        /// <c>lineIndent + 2</c>.
        /// </summary>
        private static bool TryOpenBlockScalar(string trimmed, int lineIndent, out int contentIndent)
        {
            // Headers are matched exactly after comment stripping and trimming, so a header with
            // an indentation indicator such as '|2' does not open a block.
            static bool IsBlockScalarHeader(string s) =>
                s == "|" || s == "|-" || s == "|+" || s == ">" || s == ">-" || s == ">+";

            contentIndent = 0;
            if (IsBlockScalarHeader(trimmed))
            {
                contentIndent = lineIndent + 2;
                return true;
            }

            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed == "-")
            {
                var afterDash = trimmed.Length <= 1 ? string.Empty : trimmed.Substring(1).TrimStart();
                if (IsBlockScalarHeader(afterDash))
                {
                    contentIndent = lineIndent + 2;
                    return true;
                }

                // Covers '- key: |', where the body belongs to a key inside a sequence item; the
                // required depth is still two past the dash's column.
                if (TryParseInlineKeyValue(afterDash, out _, out var nestedRest) &&
                    IsBlockScalarHeader(nestedRest.Trim()))
                {
                    contentIndent = lineIndent + 2;
                    return true;
                }

                return false;
            }

            if (TryParseInlineKeyValue(trimmed, out _, out var rest) &&
                IsBlockScalarHeader(rest.Trim()))
            {
                contentIndent = lineIndent + 2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds '&lt;&lt;:' outside quotes when it starts the line or follows whitespace, ',', '-'
        /// or '{'. For example, '- &lt;&lt;: base' matches at index 2 after the space, while
        /// 'a&lt;&lt;: b' does not. The loop stops two characters early so that i + 2 stays in
        /// range.
        /// </summary>
        private static bool HasMergeKeyToken(string trimmed)
        {
            for (int i = 0; i < trimmed.Length - 2; i++)
            {
                if (trimmed[i] == '<' && trimmed[i + 1] == '<' && trimmed[i + 2] == ':')
                {
                    if (IsInsideQuotes(trimmed, i))
                    {
                        continue;
                    }

                    if (i == 0)
                    {
                        return true;
                    }

                    var previous = trimmed[i - 1];
                    if (char.IsWhiteSpace(previous) || previous == ',' || previous == '-' || previous == '{')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool HasAliasToken(string trimmed)
        {
            return ScalarValueStartsWithForbidden(trimmed, '*');
        }

        private static bool HasAnchorToken(string trimmed)
        {
            return ScalarValueStartsWithForbidden(trimmed, '&');
        }

        /// <summary>
        /// Only the value part is examined: the text after 'key:', after '- ', after '- key:', or
        /// else the whole line. A value is forbidden when it starts with the marker followed by a
        /// letter, digit or underscore. A quoted value starts with a quote and is not flagged, so
        /// "a: '*b'" passes and 'a: *b' fails.
        /// </summary>
        private static bool ScalarValueStartsWithForbidden(string trimmed, char marker)
        {
            static bool IsForbiddenScalar(string value, char m)
            {
                if (value.Length < 2 || value[0] != m)
                {
                    return false;
                }

                return char.IsLetterOrDigit(value[1]) || value[1] == '_';
            }

            if (TryParseInlineKeyValue(trimmed, out _, out var rest))
            {
                return IsForbiddenScalar(rest.TrimStart(), marker);
            }

            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed == "-")
            {
                var afterDash = trimmed.Length <= 1 ? string.Empty : trimmed.Substring(1).TrimStart();
                if (TryParseInlineKeyValue(afterDash, out _, out var nestedRest))
                {
                    return IsForbiddenScalar(nestedRest.TrimStart(), marker);
                }

                return IsForbiddenScalar(afterDash, marker);
            }

            return IsForbiddenScalar(trimmed, marker);
        }

        /// <summary>
        /// Lightweight quote scanner: does not model nested quote escapes fully.
        /// </summary>
        private static bool IsInsideQuotes(string s, int index)
        {
            var inSingle = false;
            var inDouble = false;
            for (int i = 0; i < index; i++)
            {
                var ch = s[i];
                // A backslash inside double quotes skips the next character, so an escaped quote
                // does not end the string.
                if (ch == '\\' && inDouble && i + 1 < s.Length)
                {
                    i++;
                    continue;
                }

                if (ch == '\'' && !inDouble)
                {
                    inSingle = !inSingle;
                }
                else if (ch == '"' && !inSingle)
                {
                    inDouble = !inDouble;
                }
            }

            return inSingle || inDouble;
        }

        /// <summary>
        /// Returns null and leaves the index in place when input ends or the next content line is
        /// shallower than minIndent; this is how a key with nothing nested under it becomes null.
        /// Otherwise that line's actual indent becomes the block's indent, so children may sit any
        /// number of columns deeper than required.
        /// </summary>
        private static JToken ParseNode(string[] lines, ref int index, int minIndent)
        {
            SkipBlank(lines, ref index);
            if (index >= lines.Length)
            {
                return JValue.CreateNull();
            }

            var line = StripComment(lines[index]);
            var indent = GetIndent(line);
            if (indent < minIndent)
            {
                return JValue.CreateNull();
            }

            var trimmed = line.TrimStart();
            // Anything other than '-' or '- ', including a plain scalar line, goes to
            // ParseMapping, which demands 'key: value'.
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed == "-")
            {
                return ParseSequence(lines, ref index, indent);
            }

            return ParseMapping(lines, ref index, indent);
        }

        /// <summary>
        /// Reads items whose dash sits exactly at seqIndent and stops, without consuming, at a
        /// shallower line. A deeper line between items is an error. Each item is a nested node, a
        /// block scalar, a plain scalar, or a mapping whose first key shares the dash line.
        /// </summary>
        private static JArray ParseSequence(string[] lines, ref int index, int seqIndent)
        {
            var arr = new JArray();

            while (index < lines.Length)
            {
                SkipBlank(lines, ref index);
                if (index >= lines.Length)
                {
                    break;
                }

                var line = StripComment(lines[index]);
                if (string.IsNullOrWhiteSpace(line))
                {
                    index++;
                    continue;
                }

                var indent = GetIndent(line);
                if (indent < seqIndent)
                {
                    break;
                }

                if (indent > seqIndent)
                {
                    throw new ProgramSourceException(
                        "yaml_parse_error",
                        $"Bad sequence indent at line {index + 1}.");
                }

                var trimmed = line.TrimStart();
                // A line at the same column without a dash ends the sequence and is left for the
                // caller.
                if (!trimmed.StartsWith('-'))
                {
                    break;
                }

                // Line numbers are 1-based, so index + 1 is captured before the index moves past
                // the dash line.
                var itemStartLine = index + 1;
                var itemRawLine = lines[index];
                var afterDash = trimmed.Length == 1 ? string.Empty : trimmed.Substring(1).TrimStart();
                index++;

                if (string.IsNullOrEmpty(afterDash))
                {
                    // A bare dash takes the next deeper block as its item: '-' followed by '  a:
                    // 1' gives an object. If the next content line is not deeper than the dash,
                    // the item is null.
                    var nested = ParseNode(lines, ref index, seqIndent + 1);
                    ProgramSourceLocations.AnnotateIfAbsent(nested, itemStartLine, itemRawLine, 1, 0);
                    arr.Add(nested);
                    continue;
                }

                if (afterDash == ">" || afterDash == ">-" || afterDash == ">+" || afterDash == "|" || afterDash == "|-" || afterDash == "|+")
                {
                    // A block scalar item takes its body from the lines below, indented like a
                    // key written right after "- ".
                    arr.Add(ParseBlockScalar(lines, ref index, seqIndent + 2, afterDash));
                    continue;
                }

                if (!TryParseInlineKeyValue(afterDash, out var key, out var rest))
                {
                    var scalarItem = ParseScalar(afterDash);
                    // For '  - foo' the indent is 2 and the marker width is 2, which gives column
                    // 5, the position of 'f'.
                    var markerWidth = trimmed.StartsWith("- ", StringComparison.Ordinal) ? 2 : 1;
                    ProgramSourceLocations.Annotate(scalarItem, itemStartLine, itemRawLine, indent + markerWidth + 1, 0);
                    arr.Add(scalarItem);
                    continue;
                }

                var obj = new JObject();
                ProgramSourceLocations.Annotate(obj, itemStartLine, itemRawLine, 1, 0);
                // Children of the first key in "- key:" must be indented deeper than a key written
                // right after "- "; a line at that key's column is a sibling key.
                obj[key] = ParseValueOrNested(lines, ref index, rest, seqIndent + 3, itemRawLine, itemStartLine);

                // Later keys of the item are deeper non-dash lines at any column. With seqIndent
                // 0, in '- a:' followed by '  b: 1', the b line at indent 2 is short of a's child
                // depth of 3, so a becomes null and b is read here as a sibling key.
                while (index < lines.Length)
                {
                    SkipBlank(lines, ref index);
                    if (index >= lines.Length)
                    {
                        break;
                    }

                    var nextLine = StripComment(lines[index]);
                    if (string.IsNullOrWhiteSpace(nextLine))
                    {
                        index++;
                        continue;
                    }

                    var nextIndent = GetIndent(nextLine);
                    if (nextIndent <= seqIndent)
                    {
                        break;
                    }

                    var nextTrimmed = nextLine.TrimStart();
                    // A deeper dash line ends this item. The outer loop then rejects it as a bad
                    // sequence indent, so a list nested under '- a:' must start at column 3 or
                    // beyond.
                    if (nextTrimmed.StartsWith('-'))
                    {
                        break;
                    }

                    if (!TryParseInlineKeyValue(nextTrimmed, out var nk, out var nv))
                    {
                        throw new ProgramSourceException(
                            "yaml_parse_error",
                            $"Expected mapping key at line {index + 1}.");
                    }

                    // After the increment, index equals the 1-based number of the key line, which
                    // the error text and the location arguments below use, and lines[index - 1] is
                    // that line's raw text.
                    index++;
                    if (obj.ContainsKey(nk))
                    {
                        throw new ProgramSourceException(
                            "yaml_parse_error",
                            $"Duplicate mapping key '{nk}' at line {index}.");
                    }

                    // Children of a later key must be at least two columns deeper than that key.
                    obj[nk] = ParseValueOrNested(lines, ref index, nv, nextIndent + 2, lines[index - 1], index);
                }

                arr.Add(obj);
            }

            return arr;
        }

        /// <summary>
        /// Reads keys at exactly mapIndent until a shallower line, a dash line or the end of input.
        /// A deeper line that no value consumed is an error. Under 'a:' at column 0 the child depth
        /// is 2, so '  b: 1' nests under a, while ' b: 1' at column 1 leaves a null and then fails
        /// here as a bad mapping indent.
        /// </summary>
        private static JObject ParseMapping(string[] lines, ref int index, int mapIndent)
        {
            var obj = new JObject();
            var mappingMarked = false;

            while (index < lines.Length)
            {
                SkipBlank(lines, ref index);
                if (index >= lines.Length)
                {
                    break;
                }

                var line = StripComment(lines[index]);
                if (string.IsNullOrWhiteSpace(line))
                {
                    index++;
                    continue;
                }

                var indent = GetIndent(line);
                if (indent < mapIndent)
                {
                    break;
                }

                if (indent > mapIndent)
                {
                    throw new ProgramSourceException(
                        "yaml_parse_error",
                        $"Bad mapping indent at line {index + 1}.");
                }

                var trimmed = line.TrimStart();
                // A dash at the key column ends the mapping and is left for the caller.
                if (trimmed.StartsWith('-'))
                {
                    break;
                }

                if (!TryParseInlineKeyValue(trimmed, out var key, out var rest))
                {
                    throw new ProgramSourceException(
                        "yaml_parse_error",
                        $"Expected key: value at line {index + 1}.");
                }

                // The object is located at its first key's line, so a mapping with no keys gets no
                // location.
                if (!mappingMarked)
                {
                    ProgramSourceLocations.Annotate(obj, index + 1, lines[index], 1, 0);
                    mappingMarked = true;
                }

                index++;
                // A repeated key is an error rather than an overwrite; the line number in the
                // message is the key's own 1-based line.
                if (obj.ContainsKey(key))
                {
                    throw new ProgramSourceException(
                        "yaml_parse_error",
                        $"Duplicate mapping key '{key}' at line {index}.");
                }

                obj[key] = ParseValueOrNested(lines, ref index, rest, mapIndent + 2, lines[index - 1], index);
            }

            return obj;
        }

        /// <summary>
        /// Decides what follows 'key:' from rest, which is the text after the colon with comments
        /// already stripped. Empty rest means a nested block or null. A block header reads the
        /// indented body, '{}' and '[]' give empty collections, other flow text is an error, and
        /// anything else is a scalar located at the value's column on the key line.
        /// </summary>
        private static JToken ParseValueOrNested(
            string[] lines,
            ref int index,
            string rest,
            int childIndent,
            string keyRawLine,
            int keyLineNumber)
        {
            if (string.IsNullOrWhiteSpace(rest))
            {
                SkipBlank(lines, ref index);
                if (index >= lines.Length)
                {
                    return JValue.CreateNull();
                }

                var peek = StripComment(lines[index]);
                // A lower-indented line after "key:" gives null instead of taking that line as a
                // child. A sequence at the same indent as its key is also seen as lower, since
                // childIndent is deeper than the key.
                if (GetIndent(peek) < childIndent && !string.IsNullOrWhiteSpace(peek))
                {
                    return JValue.CreateNull();
                }

                return ParseNode(lines, ref index, childIndent);
            }

            // The header must be the whole value, so 'key: | text' is read as the plain string '|
            // text'.
            var head = rest.Trim();
            if (head == ">" || head == ">-" || head == ">+" || head == "|" || head == "|-" || head == "|+")
            {
                return ParseBlockScalar(lines, ref index, childIndent, head);
            }

            // These empty collections are returned without a location.
            if (head == "{}" || head == "[]")
            {
                return head == "{}" ? (JToken)new JObject() : new JArray();
            }

            if (head.StartsWith('{') || head.StartsWith('['))
            {
                throw new ProgramSourceException(
                    "yaml_parse_error",
                    "Non-empty flow collections are not supported; use block style.");
            }

            var scalar = ParseScalar(head);
            ProgramSourceLocations.Annotate(scalar, keyLineNumber, keyRawLine, FindValueColumn(keyRawLine, rest), 0);
            return scalar;
        }

        /// <summary>
        /// Collects body lines from the raw text, so '#' inside a body is kept. The first non-blank
        /// line fixes the content indent and must be at least minContentIndent deep; otherwise the
        /// body is empty. That indent is cut from every line and any extra indent is kept. A later
        /// non-blank line that is shallower ends the block, and blank lines become empty entries.
        /// </summary>
        private static JToken ParseBlockScalar(string[] lines, ref int index, int minContentIndent, string header)
        {
            var contentIndent = -1;
            var contentStartLine = 0;
            var contentScalarColumn = 0;
            var block = new List<string>();
            while (index < lines.Length)
            {
                var raw = lines[index];
                // Once only zero-length lines remain, one fewer than their count is kept, because
                // the last split element is the text after the final newline. For lines 'a: |', '
                // x', '', '' at index 2, trailingCount = 4 - 2 - 1 = 1, so the block is 'x', ''.
                if (string.IsNullOrEmpty(raw))
                {
                    if (OnlyTrailingEmptyLinesRemain(lines, index))
                    {
                        var trailingCount = lines.Length - index - 1;
                        for (int emptyIndex = 0; emptyIndex < trailingCount; emptyIndex++)
                        {
                            block.Add(string.Empty);
                        }

                        index = lines.Length;
                        break;
                    }

                    block.Add(string.Empty);
                    index++;
                    continue;
                }

                var indent = GetIndent(raw, true);
                if (contentIndent < 0)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        block.Add(string.Empty);
                        index++;
                        continue;
                    }

                    // A first content line that is not deep enough means there is no body, and the
                    // index stays on that line for the caller.
                    if (indent < minContentIndent)
                    {
                        break;
                    }

                    contentIndent = indent;
                    contentStartLine = index + 1;
                    contentScalarColumn = contentIndent + 1;
                }
                else if (indent < contentIndent && raw.Trim().Length > 0)
                {
                    break;
                }

                // A whitespace-only line shorter than the content indent becomes an empty entry; a
                // longer one keeps its spaces past that indent.
                if (GetIndent(raw, true) < contentIndent && string.IsNullOrWhiteSpace(raw))
                {
                    block.Add(string.Empty);
                    index++;
                    continue;
                }

                var chunk = raw.Length <= contentIndent ? string.Empty : raw.Substring(contentIndent);
                block.Add(chunk);
                index++;
            }

            string text;
            if (header.StartsWith('>'))
            {
                text = FoldBlockScalarLines(block);
            }
            else
            {
                text = JoinLiteralBlockLines(block);
            }

            // Chomping: '-' drops all trailing newlines, '+' keeps them and the default leaves
            // exactly one. The literal block 'x', '' is 'x\n\n', which becomes 'x', 'x\n\n' or
            // 'x\n' respectively. An empty body under the default becomes a single newline.
            if (header.Contains('-', StringComparison.Ordinal))
            {
                text = text.TrimEnd('\n');
            }
            else if (!header.Contains('+', StringComparison.Ordinal))
            {
                text = text.TrimEnd('\n') + "\n";
            }

            var scalarToken = (JToken)text;
            // contentStartLine stays 0 when no content line was found, and such a scalar gets no
            // location.
            if (contentStartLine > 0)
            {
                ProgramSourceLocations.Annotate(
                    scalarToken,
                    contentStartLine,
                    lines[contentStartLine - 1],
                    contentScalarColumn,
                    contentScalarColumn);
            }

            return scalarToken;
        }

        private static string JoinLiteralBlockLines(List<string> contentLines)
        {
            var sb = new StringBuilder();
            foreach (var content in contentLines)
            {
                sb.Append(content).Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Folds body lines. A run of plain lines joins with single spaces, lines starting with a
        /// space or tab stay on their own lines, and empty entries turn into newlines. For 'a',
        /// 'b', '', 'c': the run gives 'a b', the one blank before more text adds one newline, and
        /// 'c' ends the input and adds one more, giving 'a b\nc\n'.
        /// </summary>
        private static string FoldBlockScalarLines(IReadOnlyList<string> lines)
        {
            var sb = new StringBuilder();
            var i = 0;
            while (i < lines.Count)
            {
                var line = lines[i];
                // An empty entry that does not directly follow a paragraph, such as a leading
                // blank or one after a more-indented line, gives one newline each.
                if (line.Length == 0)
                {
                    sb.Append('\n');
                    i++;
                    continue;
                }

                // The common indent is already removed, so a leading space or tab here means the
                // line was deeper than the body; such a line is kept verbatim.
                if (IsMoreIndentedBlockLine(line))
                {
                    sb.Append(line).Append('\n');
                    i++;
                    continue;
                }

                sb.Append(line);
                i++;
                while (i < lines.Count && lines[i].Length > 0 && !IsMoreIndentedBlockLine(lines[i]))
                {
                    sb.Append(' ').Append(lines[i]);
                    i++;
                }

                if (i < lines.Count && lines[i].Length == 0)
                {
                    int blankCount = 0;
                    while (i < lines.Count && lines[i].Length == 0)
                    {
                        blankCount++;
                        i++;
                    }

                    // A blank run that reaches the end gets one extra newline for the break that
                    // ends the paragraph itself, so 'a', '' gives 'a\n\n' before chomping.
                    if (i >= lines.Count)
                    {
                        sb.Append('\n');
                    }

                    for (int blank = 0; blank < blankCount; blank++)
                    {
                        sb.Append('\n');
                    }
                }
                else if (i >= lines.Count || IsMoreIndentedBlockLine(lines[i]))
                {
                    sb.Append('\n');
                }
            }

            return sb.ToString();
        }

        private static bool IsMoreIndentedBlockLine(string line)
        {
            return line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
        }

        /// <summary>
        /// Returns the 1-based column on the key line where the value text starts, stepping past an
        /// opening quote. For '  name: "x"' the indent is 2 and the colon sits at 4 in the trimmed
        /// text, so scanning starts at 7. It skips the space to the quote at 8, steps to 9 and
        /// returns 10. '- key: v' lines work too, because the dash stays in the trimmed text before
        /// the colon.
        /// </summary>
        private static int FindValueColumn(string rawLine, string rest)
        {
            var line = StripComment(rawLine);
            var indent = GetIndent(line);
            if (string.IsNullOrWhiteSpace(rest))
            {
                return indent + 1;
            }

            var trimmed = indent < line.Length ? line.Substring(indent) : string.Empty;
            if (!TryParseInlineKeyValue(trimmed, out _, out _, out var separatorIndex) || separatorIndex < 0)
            {
                return indent + 1;
            }

            var valueIndex = indent + separatorIndex + 1;
            while (valueIndex < line.Length && IsInlineWhitespace(line[valueIndex]))
            {
                valueIndex++;
            }

            if (valueIndex < line.Length && rest.Length > 0 && line[valueIndex] == rest[0] &&
                (rest[0] == '"' || rest[0] == '\''))
            {
                valueIndex++;
            }

            return valueIndex + 1;
        }

        private static bool TryParseInlineKeyValue(string trimmed, out string key, out string rest)
        {
            return TryParseInlineKeyValue(trimmed, out key, out rest, out _);
        }

        /// <summary>
        /// A quoted key may contain colons and, when double-quoted, escapes; it must be followed by
        /// optional spaces or tabs and then a colon, and an unclosed quote fails. An unquoted key
        /// ends at the first colon, which needs no following space, so 'a:b' gives key 'a' and rest
        /// 'b'. A colon at position 0, or no colon at all, fails.
        /// </summary>
        private static bool TryParseInlineKeyValue(string trimmed, out string key, out string rest, out int separatorIndex)
        {
            key = string.Empty;
            rest = string.Empty;
            separatorIndex = -1;
            if (trimmed.Length == 0)
            {
                return false;
            }

            if (trimmed[0] == '"' || trimmed[0] == '\'')
            {
                var quote = trimmed[0];
                int i = 1;
                var sb = new StringBuilder();
                while (i < trimmed.Length)
                {
                    // After this read, i points just past the backslash. DecodeEscape leaves i on
                    // the escape's last character, and the i++ below steps over it.
                    var ch = trimmed[i++];
                    if (ch == '\\' && quote == '"' && i < trimmed.Length)
                    {
                        sb.Append(DecodeEscape(trimmed, ref i));
                        i++;
                        continue;
                    }

                    if (ch == quote)
                    {
                        break;
                    }

                    sb.Append(ch);
                }

                key = sb.ToString();
                while (i < trimmed.Length && IsInlineWhitespace(trimmed[i]))
                {
                    i++;
                }

                if (i >= trimmed.Length || trimmed[i] != ':')
                {
                    return false;
                }

                separatorIndex = i;
                rest = trimmed.Substring(i + 1).TrimStart();
                return true;
            }

            var colon = trimmed.IndexOf(':');
            if (colon <= 0)
            {
                return false;
            }

            key = trimmed.Substring(0, colon).TrimEnd();
            var valueSlice = trimmed.Substring(colon + 1);
            if (valueSlice.StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }

            separatorIndex = colon;
            rest = valueSlice.TrimStart();
            return key.Length > 0;
        }

        private static bool IsInlineWhitespace(char value)
        {
            return value == ' ' || value == '\t';
        }

        /// <summary>
        /// Types a trimmed, comment-free value. Quoted text is a string; next come the listed null
        /// and boolean spellings, then numbers. Anything left stays the raw string, so 'yes' and
        /// 'on' are strings.
        /// </summary>
        private static JToken ParseScalar(string raw)
        {
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                return UnescapeDoubleQuoted(raw.Substring(1, raw.Length - 2));
            }

            if (raw.Length >= 2 && raw[0] == '\'' && raw[raw.Length - 1] == '\'')
            {
                // Single-quoted text has no backslash escapes; a doubled quote stands for one
                // quote, so 'it''s' gives it's.
                return raw.Substring(1, raw.Length - 2).Replace("''", "'", StringComparison.Ordinal);
            }

            if (raw == "null" || raw == "~" || raw == "Null" || raw == "NULL")
            {
                return JValue.CreateNull();
            }

            if (raw == "true" || raw == "True" || raw == "TRUE")
            {
                return true;
            }

            if (raw == "false" || raw == "False" || raw == "FALSE")
            {
                return false;
            }

            if (LosslessProgramJson.TryParseNumber(raw, out var number))
            {
                return number;
            }

            // Text that LosslessProgramJson.TryParseNumber rejects is tried as a long, then as a
            // BigInteger for integers beyond long range, then as a double.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li))
            {
                return li;
            }

            if (BigInteger.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bi))
            {
                return new JValue(bi);
            }

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
            {
                // Non-finite results such as 'NaN' stay strings, since JSON has no such numbers.
                if (double.IsNaN(dd) || double.IsInfinity(dd))
                {
                    return raw;
                }

                return dd;
            }

            return raw;
        }

        private static string UnescapeDoubleQuoted(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                // A backslash as the last character has nothing after it and is kept as is.
                if (ch == '\\' && i + 1 < s.Length)
                {
                    i++;
                    sb.Append(DecodeEscape(s, ref i));
                    continue;
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        private static char DecodeEscape(string s, ref int index)
        {
            var ch = s[index];
            switch (ch)
            {
                case '0':
                    return '\0';
                case 'n':
                    return '\n';
                case 'r':
                    return '\r';
                case 't':
                    return '\t';
                case '\\':
                    return '\\';
                case '"':
                    return '"';
                case '/':
                    return '/';
                case 'u':
                    // index + 4 is the position of the fourth hex digit, so it must lie inside the
                    // string.
                    if (index + 4 >= s.Length)
                    {
                        throw new ProgramSourceException("yaml_parse_error", "Incomplete \\u escape in double-quoted string.");
                    }

                    var hex = s.Substring(index + 1, 4);
                    if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code) ||
                        code < 0 ||
                        code > 0xFFFF)
                    {
                        throw new ProgramSourceException(
                            "yaml_parse_error",
                            "Invalid \\u escape '\\u" + hex + "'.");
                    }

                    index += 4;
                    return (char)code;
                default:
                    return ch;
            }
        }

        /// <summary>
        /// Advances past empty, whitespace-only and comment-only lines, leaving index on the next
        /// content line or at the end.
        /// </summary>
        private static void SkipBlank(string[] lines, ref int index)
        {
            while (index < lines.Length)
            {
                var line = StripComment(lines[index]);
                if (string.IsNullOrWhiteSpace(line))
                {
                    index++;
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// '#' starts a comment only outside quotes and at the line start or after whitespace, so
        /// 'a: b#c' keeps '#c' while 'a: b # c' becomes 'a: b'. The kept part is trimmed at its
        /// end, and a line without a comment is returned unchanged.
        /// </summary>
        private static string StripComment(string line)
        {
            var inSingle = false;
            var inDouble = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '\\' && inDouble && i + 1 < line.Length)
                {
                    i++;
                    continue;
                }

                if (c == '\'' && !inDouble)
                {
                    inSingle = !inSingle;
                    continue;
                }

                if (c == '"' && !inSingle)
                {
                    inDouble = !inDouble;
                    continue;
                }

                if (c == '#' && !inSingle && !inDouble)
                {
                    if (i == 0 || char.IsWhiteSpace(line[i - 1]))
                    {
                        return line.Substring(0, i).TrimEnd();
                    }
                }
            }

            return line;
        }

        /// <summary>
        /// Whitespace-only lines count as content here; only zero-length lines qualify.
        /// </summary>
        private static bool OnlyTrailingEmptyLinesRemain(string[] lines, int index)
        {
            for (int i = index; i < lines.Length; i++)
            {
                if (lines[i].Length != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts leading spaces only; a line made only of spaces gives its full length.
        /// </summary>
        private static int GetIndent(string line, bool inBlockScalar = false)
        {
            int i = 0;
            while (i < line.Length && line[i] == ' ')
            {
                i++;
            }

            // Only a tab straight after the leading spaces is rejected, and not in block scalar
            // content, where it is text. Tabs later in the line, for example inside values, are
            // allowed.
            if (!inBlockScalar && i < line.Length && line[i] == '\t')
            {
                throw new ProgramSourceException("yaml_parse_error", "Tabs are not allowed for indentation.");
            }

            return i;
        }
    }
}
