/*
 * Builds a JSON self-description of the codec: the identity of the assembly that holds
 * ProgramSourceCodec, the formats Decode accepts and Encode produces, and a content hash over the
 * whole description.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace QuickerRpc.AgentModel.XAction.Source;

public static class ProgramSourceCodecDescriptor
{
    public static JsonObject Describe()
    {
        var codecType = typeof(ProgramSourceCodec);
        var assembly = codecType.Assembly;
        // Each identity field is read through Observe, so a failing or blank read becomes null
        // instead of an exception.
        var assemblyName = Observe(() => assembly.GetName().Name);
        var assemblyVersion = Observe(() => assembly.GetName().Version?.ToString());
        var informationalVersion = Observe(() =>
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        var moduleVersionId = Observe(() =>
        {
            var value = codecType.Module.ModuleVersionId;
            // An empty module id carries no identity and is reported as null.
            return value == Guid.Empty ? null : value.ToString("D");
        });
        var formats = new JsonArray();
        foreach (var format in ProgramSourceSchemas.SupportedFormats)
        {
            formats.Add(format);
        }

        var descriptor = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["source"] = new JsonObject
            {
                ["provider"] = "qkrpc.program-source-codec",
                ["kind"] = "local-codec",
                ["assemblyName"] = assemblyName,
                ["assemblyVersion"] = assemblyVersion,
                ["informationalVersion"] = informationalVersion,
                ["moduleVersionId"] = moduleVersionId,
                ["identityStatus"] = assemblyName is not null && assemblyVersion is not null
                    && informationalVersion is not null && moduleVersionId is not null
                    ? "known" : "unknown",
            },
            ["formats"] = new JsonObject
            {
                ["inputs"] = formats,
                ["output"] = ProgramSourceSchemas.SourceV1,
                ["omittedInput"] = "legacy-compatible",
            },
            ["nativeSource"] = new JsonObject
            {
                ["status"] = "unknown",
                ["read"] = null,
                ["write"] = null,
            },
        };
        // The hash covers the descriptor serialized before descriptorRevision is added, so any
        // field change, including a new assembly version, changes the revision; it is written as
        // "sha256:" plus 64 lowercase hex digits.
        using var sha256 = SHA256.Create();
        var revisionBytes = Encoding.UTF8.GetBytes(descriptor.ToJsonString());
        descriptor["descriptorRevision"] =
            "sha256:" + BitConverter.ToString(sha256.ComputeHash(revisionBytes))
                .Replace("-", string.Empty).ToLowerInvariant();
        return descriptor;
    }

    /// <summary>
    /// Normalises whitespace-only strings to null as well as swallowing exceptions.
    /// </summary>
    private static string? Observe(Func<string?> read)
    {
        try
        {
            var value = read();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
