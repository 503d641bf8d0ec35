using System;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>
/// Formats caller-supplied Font Awesome enum tokens into an image-source value
/// by prepending <c>fa:</c> to the enum name.
/// Examples: <c>Solid_Hammer</c> -> <c>fa:Solid_Hammer</c>;
/// <c>fa:Solid_Hammer</c> -> <c>fa:Solid_Hammer</c>;
/// empty input returns <c>string.Empty</c>.
/// </summary>
public static class FontAwesomeIconSpec
{
    /// <summary>
    /// Normalize a bare enum name or a prefixed value into the canonical
    /// <c>fa:EnumName</c> form. Empty input is returned as <c>string.Empty</c>.
    /// When <paramref name="colorHex"/> is supplied and non-empty, it is
    /// appended as <c>fa:EnumName:#RRGGBB</c>. <paramref name="colorHex"/> is
    /// trimmed and prefixed with <c>#</c> when missing; whitespace-only values
    /// are ignored.
    /// </summary>
    public static string Format(string? enumName, string? colorHex = null)
    {
        var trimmed = (enumName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // The prefix check ignores case, so FA:Solid_Hammer also becomes fa:Solid_Hammer.
        if (trimmed.StartsWith("fa:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring(3).Trim();
        }

        // Input of just fa: leaves nothing and yields empty rather than a bare fa:.
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var formatted = "fa:" + trimmed;
        if (string.IsNullOrWhiteSpace(colorHex))
        {
            return formatted;
        }

        var normalizedHex = colorHex!.Trim();
        if (normalizedHex.Length == 0)
        {
            return formatted;
        }

        // The colour is not validated; ff0000 becomes fa:Solid_Hammer:#ff0000.
        if (!normalizedHex.StartsWith("#", StringComparison.Ordinal))
        {
            normalizedHex = "#" + normalizedHex;
        }

        return formatted + ":" + normalizedHex;
    }
}
