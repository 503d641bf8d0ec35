/*
 * Builds a JSON provenance record for guide content: a fixed schemaVersion, the assembly's name
 * and version, a hash over the bundled documentation and schema resources, and a hash of the given
 * markdown and schema. The resource hash is computed once per process and shared by every call.
 * Read failures become null fields rather than exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace QuickerRpc.AgentModel.Guides;

/// <summary>Computed provenance for the bundled guide fallback.  Missing data leaves null fields.</summary>
internal static class ActionAuthoringGuideProvenance
{
    private static readonly Assembly Bundle = typeof(ActionAuthoringGuideService).Assembly;
    /// <summary>
    /// Computed on first access and cached, including a null result, so a failed read is not
    /// retried.
    /// </summary>
    private static readonly Lazy<string?> IndexRevision = new(ReadIndexRevision);
    internal static JsonObject Describe(string markdown, JsonNode? schema)
    {
        // The schema is deep-cloned because a JsonNode that already has a parent cannot be
        // attached to another; kind becomes "unknown" when the resource hash could not be
        // computed.
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["source"] = new JsonObject
            {
                ["provider"] = "qkrpc.guide",
                ["kind"] = IndexRevision.Value is null ? "unknown" : "bundled-fallback",
                ["assemblyName"] = Observe(() => Bundle.GetName().Name),
                ["bundleVersion"] = Observe(() => Bundle.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ?? Observe(() => Bundle.GetName().Version?.ToString())
            },
            ["indexRevision"] = IndexRevision.Value,
            ["contentRevision"] = Revision(new JsonObject
            {
                ["markdown"] = markdown,
                ["schema"] = schema?.DeepClone()
            })
        };
    }

    private static string? ReadIndexRevision()
    {
        try
        {
            // Ordinal sorting makes the hash independent of the order in which resources are
            // listed.
            string[] names = Bundle.GetManifestResourceNames()
                .Where(name => name.StartsWith("QuickerRpc.AgentModel.Docs.ActionAuthoring.", StringComparison.Ordinal) ||
                               name.StartsWith("QuickerRpc.AgentModel.Schemas.", StringComparison.Ordinal))
                .OrderBy(name => name, StringComparer.Ordinal).ToArray();
            if (names.Length == 0) return null;
            JsonArray entries = new();
            using SHA256 sha = SHA256.Create();
            foreach (string name in names)
            {
                using Stream? stream = Bundle.GetManifestResourceStream(name);
                // A single unreadable resource voids the whole revision instead of hashing a
                // partial set.
                if (stream is null) return null;
                entries.Add(new JsonObject { ["resource"] = name, ["revision"] = HexRevision(sha.ComputeHash(stream)) });
            }
            return Revision(entries);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Revision(JsonNode value)
    {
        using SHA256 sha = SHA256.Create();
        // Hashes the compact JSON text, so identical markdown and schema give the same revision.
        return HexRevision(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToJsonString())));
    }

    /// <summary>
    /// For example, bytes 0xAB, 0x01 become "AB-01", then "sha256:ab01".
    /// </summary>
    private static string HexRevision(byte[] hash) => "sha256:" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

    private static string? Observe(Func<string?> read)
    {
        try
        {
            string? value = read();
            // Blank values count as missing, letting bundleVersion fall back to the assembly
            // version.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
