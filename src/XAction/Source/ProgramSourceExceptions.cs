/*
 * Defines the error type the source codec throws, the source line position a parsed token can
 * carry, and helpers that attach those positions as Json.NET annotations and format them into
 * error-message suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// Code is a short machine-readable tag such as "mixed_bind" or "caw_invalid", kept apart from the
/// human-readable message.
/// </summary>
public sealed class ProgramSourceException : Exception
{
    public ProgramSourceException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>1-based source line location for compile/decode messages.</summary>
public sealed class ProgramSourceLocation
{
    public ProgramSourceLocation(int lineNumber, string lineText, int column = 1, int contentColumn = 0)
    {
        LineNumber = lineNumber;
        // Column is clamped to at least 1; ContentColumn is stored unchecked.
        Column = column < 1 ? 1 : column;
        ContentColumn = contentColumn;
        LineText = lineText;
    }

    public int LineNumber { get; }

    public int Column { get; }

    public int ContentColumn { get; }

    public string LineText { get; }
}

internal static class ProgramSourceLocations
{
    /// <summary>
    /// Non-positive line numbers leave the token unannotated; otherwise any earlier location is
    /// replaced, so a token keeps one location.
    /// </summary>
    public static void Annotate(JToken token, int lineNumber, string rawLine, int column = 1, int contentColumn = 0)
    {
        if (lineNumber <= 0)
        {
            return;
        }

        token.RemoveAnnotations<ProgramSourceLocation>();
        token.AddAnnotation(new ProgramSourceLocation(lineNumber, CompactLine(rawLine)!, column, contentColumn));
    }

    /// <summary>
    /// Keeps the first location recorded for a token, unlike Annotate, which overwrites it.
    /// </summary>
    public static void AnnotateIfAbsent(JToken token, int lineNumber, string rawLine, int column = 1, int contentColumn = 0)
    {
        if (token.Annotation<ProgramSourceLocation>() is not null)
        {
            return;
        }

        Annotate(token, lineNumber, rawLine, column, contentColumn);
    }

    public static ProgramSourceLocation? TryGet(JToken token)
    {
        return token.Annotation<ProgramSourceLocation>();
    }

    public static string FormatStepContext(JToken? step, string path = "")
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(path))
        {
            parts.Add($"path {path}");
        }

        var loc = step is null ? null : TryGet(step);
        if (loc is not null)
        {
            parts.Add($"line {loc.LineNumber}");
            if (!string.IsNullOrWhiteSpace(loc.LineText))
            {
                parts.Add($"source `{loc.LineText}`");
            }
        }

        if (step is JObject stepObj)
        {
            var keys = stepObj.Properties().Select(p => p.Name).ToArray();
            parts.Add(keys.Length == 0 ? "keys (none)" : $"keys [{string.Join(", ", keys)}]");
        }

        if (parts.Count == 0)
        {
            return string.Empty;
        }

        return $" ({string.Join("; ", parts)})";
    }

    private static string? CompactLine(string? rawLine)
    {
        if (string.IsNullOrEmpty(rawLine))
        {
            return rawLine;
        }

        var trimmed = rawLine!.TrimEnd('\r');
        // Lines longer than 160 characters keep 159 and gain an ellipsis, so the stored text is at
        // most 160 characters.
        return trimmed.Length <= 160 ? trimmed : trimmed.Substring(0, 159) + "…";
    }
}
