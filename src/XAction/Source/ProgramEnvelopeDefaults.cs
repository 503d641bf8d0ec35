/*
 * Removes envelope fields whose values only restate defaults, editing the object in place. It
 * handles the program root first, then each nested sub-program found under either casing of the
 * array name. Payload type and the single-instance flag are checked only on the root, while the
 * summary expression is checked at every level. Each field is tried in both PascalCase and
 * camelCase, and any value that is not a default stays.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// Removes optional payload/summary spellings that just restate xAction UI defaults.
/// </summary>
public static class ProgramEnvelopeDefaults
{
    public const string DefaultPayloadType = "xAction";
    public const string DefaultSummaryExpression = "$$";

    public static void OmitFrom(JObject data)
    {
        OmitOnObject(data, isProgramRoot: true);
        OmitInSubPrograms(data["subPrograms"] as JArray);
        // When both casings of the array are present, each one is walked.
        OmitInSubPrograms(data["SubPrograms"] as JArray);
    }

    private static void OmitInSubPrograms(JArray? subPrograms)
    {
        if (subPrograms == null)
        {
            return;
        }

        foreach (var item in subPrograms)
        {
            if (item is not JObject sub)
            {
                continue;
            }

            OmitOnObject(sub, isProgramRoot: false);
            OmitInSubPrograms(sub["subPrograms"] as JArray);
            OmitInSubPrograms(sub["SubPrograms"] as JArray);
        }
    }

    private static void OmitOnObject(JObject obj, bool isProgramRoot)
    {
        if (isProgramRoot)
        {
            OmitPayloadTypeIfDefault(obj, "PayloadType");
            OmitPayloadTypeIfDefault(obj, "payloadType");
            OmitBoolIfTrue(obj, "LimitSingleInstance");
            OmitBoolIfTrue(obj, "limitSingleInstance");
        }

        OmitSummaryExpressionIfDefault(obj, "SummaryExpression");
        OmitSummaryExpressionIfDefault(obj, "summaryExpression");
    }

    private static void OmitPayloadTypeIfDefault(JObject obj, string name)
    {
        if (obj[name] is not { Type: JTokenType.String } token)
        {
            return;
        }

        // The value is trimmed and compared ignoring case, so " XACTION " is removed as well.
        var value = token.Value<string>()?.Trim();
        if (string.Equals(value, DefaultPayloadType, StringComparison.OrdinalIgnoreCase))
        {
            obj.Remove(name);
        }
    }

    private static void OmitBoolIfTrue(JObject obj, string name)
    {
        var token = obj[name];
        if (token == null)
        {
            return;
        }

        // Three forms count as true: a boolean true, the integer 1, or a string that bool.TryParse
        // reads as true, such as "True". False and 0 are kept.
        if (token.Type == JTokenType.Boolean && token.Value<bool>())
        {
            obj.Remove(name);
            return;
        }

        if (token.Type == JTokenType.Integer && token.Value<long>() == 1)
        {
            obj.Remove(name);
            return;
        }

        if (token.Type == JTokenType.String
            && bool.TryParse(token.Value<string>(), out var parsed)
            && parsed)
        {
            obj.Remove(name);
        }
    }

    private static void OmitSummaryExpressionIfDefault(JObject obj, string name)
    {
        var token = obj[name];
        if (token == null)
        {
            return;
        }

        // A null summary is treated the same as an absent one and is removed.
        if (token.Type is JTokenType.Null or JTokenType.Undefined)
        {
            obj.Remove(name);
            return;
        }

        // Non-string values, such as a number, are kept unchanged.
        if (token.Type != JTokenType.String)
        {
            return;
        }

        var value = token.Value<string>();
        // Whitespace-only text counts as default. The "$$" match is exact and ordinal, so " $$ "
        // is kept.
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, DefaultSummaryExpression, StringComparison.Ordinal))
        {
            obj.Remove(name);
        }
    }
}
