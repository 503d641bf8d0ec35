/*
 * Converts between the canonical JSON action model and its YAML source text, and checks that the
 * conversion loses nothing. Encode canonicalizes a copy, folds input binds, applies the sugar
 * passes and emits YAML tagged with the source schema. Decode parses YAML, desugars, validates the
 * shape of variables, steps and subPrograms at every nesting level, unfolds binds, checks branch
 * consistency and returns canonical JSON tagged with the action schema. The other public methods
 * chain the two directions, and failures surface as a ProgramSourceException with a code.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Catalog;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>Encode semantic CAW JSON to <c>quicker.program.source.v1</c> and decode back.</summary>
public static class ProgramSourceCodec
{
    public static string Encode(JObject caw)
    {
        // Every following pass mutates in place, so it works on a deep clone and the caller's
        // object is left as it was.
        var source = (JObject)CawCanonicalizer.Canonicalize(caw).DeepClone();
        // Binds are folded before any resugaring, while steps still have their plain keys and
        // inputs maps.
        ProgramSourceBindFold.FoldInputsInPlace(source);
        ProgramSourceSubProgramStepSugar.ResugarInPlace(source);
        ProgramSourceStepCallSugar.ResugarInPlace(source);
        ProgramSourceIfSugar.ResugarInPlace(source);
        ProgramSourceEachSugar.ResugarInPlace(source);
        // Set last, after all passes have run.
        source["$schema"] = ProgramSourceSchemas.SourceV1;
        return ProgramSourceYamlEmitter.Emit(source);
    }

    public static JObject Decode(string sourceYaml)
    {
        return Decode(sourceYaml, catalog: null);
    }

    /// <summary>
    /// catalog is optional and is handed to the Each and step-call desugar passes.
    /// </summary>
    public static JObject Decode(string sourceYaml, StepRunnerCatalog? catalog)
    {
        if (ProgramSourceYamlParser.Parse(sourceYaml) is not JObject source)
        {
            throw new ProgramSourceException("caw_invalid", "Program source root must be a mapping.");
        }

        // A missing or blank $schema is accepted; a present one must match a supported format
        // exactly, so a source may declare either the source or the action schema.
        var schema = source.Value<string>("$schema")?.Trim();
        if (!string.IsNullOrEmpty(schema)
            && !ProgramSourceSchemas.SupportedFormats.Any(format =>
                string.Equals(schema, format, StringComparison.Ordinal)))
        {
            throw new ProgramSourceException("schema_unsupported", $"Unsupported schema '{schema}'.");
        }

        // Sugar is removed first because the shape checks below expect plain steps, each with a
        // "key".
        ProgramSourceEachSugar.DesugarInPlace(source, catalog);
        ProgramSourceIfSugar.DesugarInPlace(source);
        ProgramSourceSubProgramStepSugar.DesugarInPlace(source);
        ProgramSourceStepCallSugar.DesugarInPlace(source, catalog);
        RequireArrayProperty(source, "variables");
        RequireArrayProperty(source, "steps");
        RequireArrayProperty(source, "subPrograms");
        RequireVariableItems(source["variables"] as JArray, "variables");
        RequireStepKeys(source["steps"] as JArray, "steps");
        RequireSubProgramItems(source["subPrograms"] as JArray, "subPrograms");
        // Bind unfolding runs only once the tree is known to hold mappings and step lists where
        // expected.
        ProgramSourceBindFold.UnfoldInputsInPlace(source);
        ProgramSourceControlImplication.RequireConsistentBranchesRecursive(source, "steps");
        // The result carries the action schema whatever the input declared.
        source["$schema"] = ProgramSourceSchemas.ActionV1;
        return CawCanonicalizer.Canonicalize(source);
    }

    /// <summary>
    /// An absent or JSON-null property passes; only a present non-list value is an error.
    /// </summary>
    private static void RequireArrayProperty(JObject container, string propertyName)
    {
        var value = container[propertyName];
        if (value is null || value.Type == JTokenType.Null)
        {
            return;
        }

        if (value is not JArray)
        {
            throw new ProgramSourceException("caw_invalid", $"{propertyName} must be a list.");
        }
    }

    private static void RequireVariableItems(JArray? variables, string path)
    {
        if (variables is null)
        {
            return;
        }

        for (var i = 0; i < variables.Count; i++)
        {
            var item = variables[i];
            if (item is not JObject)
            {
                throw new ProgramSourceException(
                    "caw_invalid",
                    $"Each variable must be a mapping"
                    + $"{ProgramSourceLocations.FormatStepContext(item, $"{path}[{i}]")}.");
            }
        }
    }

    private static void RequireSubProgramItems(JArray? subPrograms, string path)
    {
        if (subPrograms is null)
        {
            return;
        }

        for (var i = 0; i < subPrograms.Count; i++)
        {
            var item = subPrograms[i];
            var itemPath = $"{path}[{i}]";
            if (item is not JObject sub)
            {
                throw new ProgramSourceException(
                    "caw_invalid",
                    $"Each subProgram must be a mapping{ProgramSourceLocations.FormatStepContext(item, itemPath)}.");
            }

            RequireArrayProperty(sub, "variables");
            RequireArrayProperty(sub, "steps");
            RequireArrayProperty(sub, "subPrograms");
            RequireVariableItems(sub["variables"] as JArray, $"{itemPath}.variables");
            RequireStepKeys(sub["steps"] as JArray, $"{itemPath}.steps");
            RequireSubProgramItems(sub["subPrograms"] as JArray, $"{itemPath}.subPrograms");
        }
    }

    /// <summary>
    /// Recurses through ifSteps and elseSteps via RequireOptionalStepList, so error paths read like
    /// "steps[1].ifSteps[0]".
    /// </summary>
    private static void RequireStepKeys(JArray? steps, string path)
    {
        if (steps is null)
        {
            return;
        }

        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var stepPath = $"{path}[{i}]";
            if (step is not JObject stepObj)
            {
                throw new ProgramSourceException(
                    "caw_invalid",
                    $"Each step must be a mapping{ProgramSourceLocations.FormatStepContext(step, stepPath)}.");
            }

            // A step with no non-blank key here was not turned into a plain step by any desugar
            // pass, hence the unknown_sugar code.
            if (string.IsNullOrWhiteSpace(stepObj.Value<string>("key")))
            {
                throw new ProgramSourceException(
                    "unknown_sugar",
                    "Step is missing key after desugar (unrecognized call sugar?)."
                    + ProgramSourceLocations.FormatStepContext(stepObj, stepPath));
            }

            RequireOptionalObject(stepObj, "inputs", stepPath);
            RequireOptionalObject(stepObj, "outputs", stepPath);
            RequireOptionalStepList(stepObj, "ifSteps", stepPath);
            RequireOptionalStepList(stepObj, "elseSteps", stepPath);
        }
    }

    private static void RequireOptionalObject(JObject step, string propertyName, string stepPath)
    {
        var value = step[propertyName];
        if (value is null || value.Type == JTokenType.Null)
        {
            return;
        }

        if (value is not JObject)
        {
            throw new ProgramSourceException(
                "caw_invalid",
                $"{propertyName} must be a mapping{ProgramSourceLocations.FormatStepContext(step, stepPath)}.");
        }
    }

    private static void RequireOptionalStepList(JObject step, string propertyName, string stepPath)
    {
        var value = step[propertyName];
        if (value is null || value.Type == JTokenType.Null)
        {
            return;
        }

        if (value is not JArray arr)
        {
            throw new ProgramSourceException(
                "caw_invalid",
                $"{propertyName} must be a step list{ProgramSourceLocations.FormatStepContext(step, stepPath)}.");
        }

        RequireStepKeys(arr, $"{stepPath}.{propertyName}");
    }

    /// <summary>
    /// Encodes the canonical form and decodes it back with the given catalog; any structural
    /// difference throws source_roundtrip_mismatch.
    /// </summary>
    public static void RequireLosslessRoundtrip(JObject caw, StepRunnerCatalog? catalog = null)
    {
        var expected = CawCanonicalizer.Canonicalize(caw);
        var source = Encode(expected);
        var actual = Decode(source, catalog);
        if (!JToken.DeepEquals(expected, actual))
        {
            throw new ProgramSourceException(
                "source_roundtrip_mismatch",
                "源码与 JSON 往返结果不一致，已阻止保存；当前源码已保留。");
        }
    }

    /// <summary>
    /// Normalises source text by decoding it without a catalog and re-encoding the result.
    /// </summary>
    public static string CanonicalizeSource(string sourceYaml)
    {
        var decoded = Decode(sourceYaml);
        return Encode(decoded);
    }

    /// <summary>
    /// Returns the canonical JSON text of what the model becomes after one encode/decode trip.
    /// </summary>
    public static string RoundtripCawText(JObject caw)
    {
        var source = Encode(caw);
        var decoded = Decode(source);
        return CawCanonicalizer.CanonicalizeToText(decoded);
    }
}
