/*
 * Reads the markdown guide and its JSON schema out of this assembly's embedded resources and
 * returns both in one JSON object, together with provenance that is computed from the two.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace QuickerRpc.AgentModel.Guides;

/// <summary>Hands callers the action-authoring guide bundled with this assembly.</summary>
public static class ActionAuthoringGuideService
{
    /// <summary>
    /// Each prefix must match exactly one manifest resource name because ReadResource uses Single;
    /// no match, or two matches, throws InvalidOperationException.
    /// </summary>
    private const string MarkdownPrefix = "QuickerRpc.AgentModel.Docs.ActionAuthoring.";
    private const string SchemaPrefix = "QuickerRpc.AgentModel.Schemas.";

    /// <summary>The guide page as <c>markdown</c>, its JSON <c>schema</c> and their <c>provenance</c>.</summary>
    public static JsonObject GetBundledGuide()
    {
        var markdown = ReadResource(MarkdownPrefix);
        // The schema text is parsed so that it sits in the result as a JSON node and not as a
        // string.
        var schema = JsonNode.Parse(ReadResource(SchemaPrefix));
        return new JsonObject
        {
            ["markdown"] = markdown,
            ["schema"] = schema,
            ["provenance"] = ActionAuthoringGuideProvenance.Describe(markdown, schema),
        };
    }

    private static string ReadResource(string prefix)
    {
        var assembly = typeof(ActionAuthoringGuideService).Assembly;
        var name = assembly.GetManifestResourceNames().Single(n => n.StartsWith(prefix, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
