using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Project;

/// <summary>Reads a variable type from its native code or its source name.</summary>
public static class VarTypeCodec
{
    private static readonly Dictionary<string, int> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["text"] = 0,
        ["number"] = 1,
        ["boolean"] = 2,
        ["image"] = 3,
        ["list"] = 4,
        ["datetime"] = 6,
        ["enum"] = 9,
        ["dict"] = 10,
        ["integer"] = 12,
        ["table"] = 13,
        ["object"] = 98,
        ["any"] = 99,
    };

    /// <summary>
    /// An integer token is its own code, unnamed codes included; a string is a type name or a
    /// string of digits. Anything else returns false.
    /// </summary>
    public static bool TryParse(JToken? token, out int type)
    {
        type = 0;
        if (token is { Type: JTokenType.Integer })
        {
            return int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out type);
        }

        if (token is not { Type: JTokenType.String })
        {
            return false;
        }

        var text = (token.Value<string>() ?? string.Empty).Trim();
        return Codes.TryGetValue(text, out type)
            || int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out type);
    }
}
