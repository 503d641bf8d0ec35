/*
 * Turns a Json.NET token tree into block-style YAML text, one node per line, with two spaces per
 * indent level. Emit starts the walk at level zero. WriteNode sends objects to WriteObject, arrays
 * to WriteArray and scalars to FormatScalar. Each mapping value goes through WriteValueAfterColon,
 * which chooses between an inline scalar, an empty `{}` or `[]`, a nested block, or a `|` block
 * scalar. Scalar text passes through FormatString, NeedsQuotes and FormatDoubleQuoted, so a string
 * that a YAML reader could take as another type or as syntax is double-quoted. The only state is
 * the StringBuilder passed down the recursion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace QuickerRpc.AgentModel.XAction.Source
{
    /// <summary>
    /// Stateless apart from the read-only word set; Emit is the only public entry point.
    /// </summary>
    public static class ProgramSourceYamlEmitter
    {
        /// <summary>
        /// Words a YAML reader may load as a boolean or null instead of a string; NeedsQuotes
        /// quotes any string in this set. The comparer ignores case, so any casing matches, e.g.
        /// "oN" or "nULL", not only the spellings listed.
        /// </summary>
        private static readonly HashSet<string> AmbiguousScalars = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "y", "Y", "yes", "Yes", "YES",
            "n", "N", "no", "No", "NO",
            "true", "True", "TRUE",
            "false", "False", "FALSE",
            "on", "On", "OFF",
            "off", "Off",
            "null", "Null", "NULL",
            "~"
        };

        /// <summary>
        /// Returns the YAML for root, ending in a newline, and passes the text through
        /// CawCanonicalizer.NormalizeNewlines before returning it.
        /// </summary>
        public static string Emit(JToken root)
        {
            var sb = new StringBuilder();
            WriteNode(sb, root, 0, false);
            var yaml = sb.ToString();
            if (!yaml.EndsWith("\n", StringComparison.Ordinal))
                yaml += "\n";
            return CawCanonicalizer.NormalizeNewlines(yaml);
        }

        /// <summary>
        /// Routes a token by its type. Here indent is a level and isSequenceItem means the node
        /// begins after a `- ` marker at that level. A scalar that is not a sequence item is
        /// written with no indent. That happens only at the root, because mapping values reach
        /// scalars through WriteValueAfterColon.
        /// </summary>
        private static void WriteNode(StringBuilder sb, JToken token, int indent, bool isSequenceItem)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    WriteObject(sb, (JObject)token, indent, isSequenceItem);
                    break;
                case JTokenType.Array:
                    WriteArray(sb, (JArray)token, indent, isSequenceItem);
                    break;
                default:
                    if (isSequenceItem)
                        sb.Append(Indent(indent)).Append("- ").Append(FormatScalar(token)).Append('\n');
                    else
                        sb.Append(FormatScalar(token)).Append('\n');
                    break;
            }
        }

        /// <summary>
        /// Writes a mapping with one key per line. As a sequence item, the first key shares the
        /// dash line and the others sit one level deeper so they line up under it. At level 1,
        /// {a:1,b:2} gives "  - a: 1" then "    b: 2". Each value's nested level is one past its
        /// key.
        /// </summary>
        private static void WriteObject(StringBuilder sb, JObject obj, int indent, bool isSequenceItem)
        {
            var props = obj.Properties().ToList();
            // This branch is reached only at the root or as a sequence item, because
            // WriteValueAfterColon writes an empty mapping value inline itself.
            if (props.Count == 0)
            {
                if (isSequenceItem)
                    sb.Append(Indent(indent)).Append("- {}\n");
                else
                    sb.Append(Indent(indent)).Append("{}\n");
                return;
            }

            var first = true;
            foreach (var prop in props)
            {
                var key = prop.Name;
                var value = prop.Value;

                if (first && isSequenceItem)
                {
                    sb.Append(Indent(indent)).Append("- ").Append(FormatKey(key)).Append(':');
                    WriteValueAfterColon(sb, value, indent + 2, indent + 2);
                    first = false;
                }
                else
                {
                    var keyIndent = isSequenceItem ? indent + 1 : indent;
                    sb.Append(Indent(keyIndent)).Append(FormatKey(key)).Append(':');
                    WriteValueAfterColon(sb, value, keyIndent + 1, keyIndent + 1);
                }
            }
        }

        /// <summary>
        /// Finishes a `key:` line. Empty containers stay on the key line as " {}" or " []". Other
        /// containers start on the next line at nestedIndent. Strings containing LF become a block
        /// scalar whose lines sit at continuationIndent. Everything else is written as a space plus
        /// FormatScalar.
        /// </summary>
        private static void WriteValueAfterColon(StringBuilder sb, JToken value, int nestedIndent, int continuationIndent)
        {
            switch (value.Type)
            {
                case JTokenType.Object:
                case JTokenType.Array:
                    if (value is JObject emptyObj && emptyObj.Count == 0)
                    {
                        sb.Append(" {}\n");
                        return;
                    }
                    if (value is JArray emptyArr && emptyArr.Count == 0)
                    {
                        sb.Append(" []\n");
                        return;
                    }
                    // The break ends the key line. The nested node is written as a non-sequence
                    // item, so a nested sequence puts its dashes at nestedIndent, one level past
                    // the key.
                    sb.Append('\n');
                    WriteNode(sb, value, nestedIndent, false);
                    return;
                case JTokenType.String:
                    var text = ((JValue)value).Value<string>() ?? string.Empty;
                    if (SourceCompatibility.Contains(text, '\n'))
                    {
                        // Strings with a leading $= or $$ marker, with C0 controls other than LF,
                        // or whose first non-empty line starts with a space (a block scalar takes
                        // its indent from that line), are written double-quoted instead.
                        if (text.StartsWith("$=", StringComparison.Ordinal) ||
                            text.StartsWith("$$", StringComparison.Ordinal) ||
                            SourceCompatibility.StartsWith(text.TrimStart('\n'), ' ') ||
                            text.Any(c => c < 0x20 && c != '\n'))
                        {
                            sb.Append(' ').Append(FormatDoubleQuoted(text)).Append('\n');
                            return;
                        }

                        // Emit `|` block for multi-line strings. The chomping indicator must
                        // preserve exactly the trailing blank lines of the string: a single
                        // trailing newline keeps just the line break, several keep all of
                        // them, and none strips it.
                        int trailing = 0;
                        for (int i = text.Length - 1; i >= 0 && text[i] == '\n'; i--)
                            trailing++;
                        string header;
                        string content;
                        // Worked cases: "a\nb" has no trailing LF and gets `|-`; "a\nb\n" has one
                        // and gets `|` with content "a\nb"; "a\n\n" has two and gets `|+` with
                        // content "a". A lone "\n" fails the length test and also gets `|+`, with
                        // empty content.
                        if (trailing == 0)
                        {
                            header = "|-";
                            content = text;
                        }
                        else if (trailing == 1 && text.Length > 1)
                        {
                            header = "|";
                            content = text.Substring(0, text.Length - 1);
                        }
                        else
                        {
                            header = "|+";
                            content = text.TrimEnd('\n');
                        }

                        sb.Append(' ').Append(header).Append('\n');
                        // Here content is empty, so the string is made only of newlines and the
                        // header is "|+", since a clipped block with no content reads as "".
                        if (content.Length == 0)
                        {
                            // A string of newlines only is written as one empty line per newline.
                            for (int i = 0; i < trailing; i++)
                                sb.Append(Indent(continuationIndent)).Append('\n');
                        }
                        else
                        {
                            // Every line, inner empty ones included, gets the same indent prefix,
                            // which the reader strips again.
                            var lines = content.Split('\n');
                            foreach (var line in lines)
                                sb.Append(Indent(continuationIndent)).Append(line).Append('\n');
                            // `|+` keeps every trailing break: the block's own break after the
                            // last line plus one empty line per extra newline.
                            if (header == "|+")
                                for (int i = 1; i < trailing; i++)
                                    sb.Append(Indent(continuationIndent)).Append('\n');
                        }
                        return;
                    }
                    // Single-line strings fall through to FormatScalar below, where NeedsQuotes
                    // may still quote them.
                    break;
            }

            // Scalars and LF-free strings share the key line after one space, e.g. `n: "42"` for
            // the string "42".
            sb.Append(' ').Append(FormatScalar(value)).Append('\n');
        }

        /// <summary>
        /// Writes a sequence. Each item goes through WriteNode as a sequence item at the same
        /// level, so its `- ` marker sits at the level given.
        /// </summary>
        private static void WriteArray(StringBuilder sb, JArray array, int indent, bool isSequenceItem)
        {
            // A non-empty array inside an array does not share the dash line. It gets a bare `-`
            // line and its items one level deeper, so [[1,2]] at level 0 gives "-", "  - 1", "  -
            // 2".
            if (isSequenceItem)
            {
                if (array.Count == 0)
                {
                    sb.Append(Indent(indent)).Append("- []\n");
                    return;
                }
                sb.Append(Indent(indent)).Append("-\n");
                WriteArray(sb, array, indent + 1, false);
                return;
            }

            // An empty root array is written as `[]`; empty arrays under a key are handled inline
            // by WriteValueAfterColon.
            if (array.Count == 0)
            {
                sb.Append(Indent(indent)).Append("[]\n");
                return;
            }

            foreach (var item in array)
                WriteNode(sb, item, indent, true);
        }

        /// <summary>
        /// Keys use the same quoting test as string values, so a key such as "1" or "a " is
        /// double-quoted, and an empty key becomes "".
        /// </summary>
        private static string FormatKey(string key)
        {
            // The output-binding key ">>" is written bare, as the source form spells it, though
            // NeedsQuotes would otherwise quote it for its leading '>'.
            if (key == ">>")
                return key;
            if (key.Length == 0 || NeedsQuotes(key) || SourceCompatibility.Contains(key, ':'))
                return FormatDoubleQuoted(key);
            return key;
        }

        /// <summary>
        /// Maps a scalar token to its YAML text. Any token type not listed, such as a GUID, URI or
        /// time span token, is written as its ToString text in double quotes.
        /// </summary>
        private static string FormatScalar(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return "null";
                case JTokenType.Boolean:
                    return token.Value<bool>() ? "true" : "false";
                case JTokenType.Integer:
                    return FormatInteger(token);
                case JTokenType.Float:
                    return FormatFloat(token);
                case JTokenType.Raw:
                    // Raw tokens are written only as number text.
                    return LosslessProgramJson.RequireNumberText(token);
                case JTokenType.String:
                    return FormatString(token.Value<string>() ?? string.Empty);
                case JTokenType.Date:
                    return FormatDate(token);
                default:
                    return FormatDoubleQuoted(token.ToString());
            }
        }

        /// <summary>
        /// Writes dates as UTC ISO-8601 text ending in Z. The FFFFFFF part drops trailing zero
        /// digits of the fraction. The text starts with a digit, so FormatString always
        /// double-quotes it and the reader keeps it a string.
        /// </summary>
        private static string FormatDate(JToken token)
        {
            if (token is JValue value && value.Value is DateTimeOffset offset)
                return FormatString(offset.UtcDateTime.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture));

            var dateTime = token.Value<DateTime>();
            // A DateTime of unspecified kind is taken as already UTC and left unshifted; a local
            // one is converted to UTC.
            var utc = dateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
                : dateTime.ToUniversalTime();
            return FormatString(utc.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A value held as BigInteger is printed in full. Any other value uses the JValue's
        /// invariant-culture text, or "0" if that is null.
        /// </summary>
        private static string FormatInteger(JToken token)
        {
            if (token is JValue value && value.Value is BigInteger big)
                return big.ToString(CultureInfo.InvariantCulture);
            return ((JValue)token).ToString(CultureInfo.InvariantCulture) ?? "0";
        }

        /// <summary>
        /// The output always shows a fraction or an exponent, so the value reads back as a float
        /// rather than an integer.
        /// </summary>
        private static string FormatFloat(JToken token)
        {
            var number = token.Value<double>();
            // NaN and the infinities are written as invariant text in double quotes, not as bare
            // tokens.
            if (double.IsNaN(number) || double.IsInfinity(number))
                return FormatDoubleQuoted(number.ToString(CultureInfo.InvariantCulture));

            // Uses Json.NET's compact number text, kept as is when it already has a '.' or an
            // exponent.
            var text = token.ToString(Formatting.None);
            if (SourceCompatibility.Contains(text, '.') ||
                SourceCompatibility.Contains(text, 'e', StringComparison.OrdinalIgnoreCase))
                return text;
            // Negative zero is pinned to "-0.0" so its sign survives. Other whole numbers get ".0"
            // appended, so text "5" becomes "5.0".
            if (number == 0d && BitConverter.DoubleToInt64Bits(number) < 0)
                return "-0.0";
            return text + ".0";
        }

        /// <summary>
        /// An empty string is always quoted, since a bare empty value would read as null; other
        /// strings stay bare unless NeedsQuotes objects.
        /// </summary>
        private static string FormatString(string s)
        {
            if (s.Length == 0)
                return "\"\"";
            if (NeedsQuotes(s))
                return FormatDoubleQuoted(s);
            return s;
        }

        /// <summary>
        /// Decides whether a string must be double-quoted to read back as that same string. The
        /// checks run in order and the first hit returns true.
        /// </summary>
        private static bool NeedsQuotes(string s)
        {
            if (s.Length == 0)
                return true;

            if (AmbiguousScalars.Contains(s))
                return true;

            // A plain scalar would lose leading or trailing whitespace, so such strings are
            // quoted.
            if (s.Length > 0 && (char.IsWhiteSpace(s[0]) || char.IsWhiteSpace(s[s.Length - 1])))
                return true;

            // Any C0 control character forces quoting so that FormatDoubleQuoted can escape it.
            if (s.Any(c => c < 0x20))
                return true;

            // Any ':' or '#' anywhere is enough, even though only some positions would start a
            // mapping or a comment.
            if (SourceCompatibility.Contains(s, ':') ||
                SourceCompatibility.Contains(s, '#') ||
                SourceCompatibility.Contains(s, '\n') ||
                SourceCompatibility.Contains(s, '\r'))
                return true;

            // A leading indicator character would be read as YAML syntax, such as a sequence, flow
            // collection, anchor, alias, tag, block scalar, quote or directive.
            if (SourceCompatibility.StartsWith(s, '-') ||
                SourceCompatibility.StartsWith(s, '?') ||
                SourceCompatibility.StartsWith(s, '[') ||
                SourceCompatibility.StartsWith(s, '{') ||
                SourceCompatibility.StartsWith(s, '&') ||
                SourceCompatibility.StartsWith(s, '*') ||
                SourceCompatibility.StartsWith(s, '!') ||
                SourceCompatibility.StartsWith(s, '|') ||
                SourceCompatibility.StartsWith(s, '>') ||
                SourceCompatibility.StartsWith(s, '\'') ||
                SourceCompatibility.StartsWith(s, '"') ||
                SourceCompatibility.StartsWith(s, '%') ||
                SourceCompatibility.StartsWith(s, '@') ||
                SourceCompatibility.StartsWith(s, '`'))
                return true;

            // Anything that starts like a number is quoted, e.g. "42", "+1", ".5" and also "3rd";
            // a leading '-' is already caught above.
            if (char.IsDigit(s[0]) || s[0] == '+' || s[0] == '.')
                return true;

            // Strings beginning with the $= or $$ markers are never left bare.
            if (s.StartsWith("$=", StringComparison.Ordinal) || s.StartsWith("$$", StringComparison.Ordinal))
                return true;

            return false;
        }

        private static string FormatDoubleQuoted(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\0': sb.Append("\\0"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Each level is two spaces, so level 3 gives six spaces.
        /// </summary>
        private static string Indent(int level) => new string(' ', level * 2);
    }
}
