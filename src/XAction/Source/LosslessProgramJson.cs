/*
 * Parses JSON text with System.Text.Json's JsonDocument, skipping comments, allowing trailing
 * commas and capping depth, then rebuilds it as a Newtonsoft token tree through Read, which
 * recurses element by element and rejects repeated property names. Numbers go through
 * TryParseNumber: integers become long or BigInteger values, and decimals become doubles only when
 * writing them back gives exactly the same text; otherwise the text is kept as a JRaw.
 * RequireNumberText lets only such validated number text out again. System.Text.Json parse errors
 * are rethrown as JsonReaderException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// Strict JSON → JToken reader that keeps JSON booleans as boolean tokens. Newtonsoft's default
/// <c>JValue.ChangeType(_, Boolean)</c> maps the integer <c>1</c> to boolean <c>true</c>, which is wrong for
/// lossless <c>.caw</c> translation.
/// </summary>
public static class LosslessProgramJson
{
    /// <summary>
    /// This is the JSON number grammar: an optional minus, no leading zeros, and an optional
    /// fraction and exponent. \A and \z anchor the whole string, so "01" or "1 " fail.
    /// </summary>
    private static readonly Regex NumberPattern = new(
        @"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z",
        RegexOptions.CultureInvariant);

    public static JObject ParseObject(string json, int maxDepth = 256)
    {
        try
        {
            using var document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions
                {
                    MaxDepth = maxDepth,
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            // A root that is an array or a scalar is not a JObject and fails here. This
            // JsonReaderException is not a System.Text.Json exception, so the catch below lets it
            // pass.
            return Read(document.RootElement) as JObject
                ?? throw new JsonReaderException("Native program JSON must be an object.");
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new JsonReaderException($"Invalid native program JSON: {ex.Message}", ex);
        }
    }

    /// <summary>Reads a validated JSON number into a lossless token.</summary>
    public static bool TryParseNumber(string text, out JToken token)
    {
        token = null!;
        if (!NumberPattern.IsMatch(text))
        {
            return false;
        }

        // Any fraction or exponent sends the text to the floating path. "-0" goes there too, so
        // the long parse cannot flatten it to a plain 0.
        var integer = text.IndexOfAny(['.', 'e', 'E']) < 0;
        if (integer && text != "-0")
        {
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                token = new JValue(value);
            }
            else
            {
                // This is reached only for integers outside long's range, such as
                // "9223372036854775808". The pattern has already checked the digits.
                var big = BigInteger.Parse(text, CultureInfo.InvariantCulture);
                token = new JValue(big);
            }
            return true;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
            !double.IsNaN(number) &&
            !double.IsInfinity(number))
        {
            // "1.5" writes back as "1.5" and is kept as a double. "1.50" writes back as "1.5" and
            // "1e3" as "1000.0", so both fall through to JRaw.
            var roundTripProof = new JValue(number);
            if (string.Equals(roundTripProof.ToString(Formatting.None), text, StringComparison.Ordinal))
            {
                token = roundTripProof;
                return true;
            }
        }

        // Numbers whose .NET round trip differs from the source text are preserved verbatim.
        token = new JRaw(text);
        return true;
    }

    /// <summary>
    /// Throws unless the token is a JRaw whose text matches the number grammar, so no other raw
    /// text passes as a scalar.
    /// </summary>
    public static string RequireNumberText(JToken token) =>
        token is JRaw { Value: string raw } && NumberPattern.IsMatch(raw)
            ? raw
            : throw new JsonReaderException("Only validated JSON numbers may be emitted as raw source scalars.");

    private static JToken Read(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var result = new JObject();
                // Names are compared ordinally, so "Key" and "key" are both kept, and only an
                // exact repeat throws.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                    {
                        throw new JsonReaderException($"Duplicate native JSON property: {property.Name}");
                    }
                    result.Add(property.Name, Read(property.Value));
                }
                return result;
            }
            case JsonValueKind.Array:
            {
                var result = new JArray();
                foreach (var item in value.EnumerateArray())
                {
                    result.Add(Read(item));
                }
                return result;
            }
            case JsonValueKind.String:
                return new JValue(value.GetString());
            case JsonValueKind.Number:
                // GetRawText supplies the digits as written, so no double conversion happens
                // before TryParseNumber.
                return TryParseNumber(value.GetRawText(), out var number)
                    ? number
                    : throw new JsonReaderException("Invalid native JSON number.");
            case JsonValueKind.True:
                return new JValue(true);
            case JsonValueKind.False:
                return new JValue(false);
            default:
                return JValue.CreateNull();
        }
    }
}
