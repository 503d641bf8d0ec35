using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Proto;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// Canonicalizes native program JSON into the single editable <c>.caw</c> source form: step keys are shortened,
/// fixed keys are ordered, presentation fields that hold their default value are dropped, and empty containers fold away.
/// Booleans keep their native representation on purpose — the source form is lossless and never collapses
/// <c>true</c> and <c>1</c>. There is no compact variant: <c>.caw</c> is the one canonical text form.
/// </summary>
public static class CawCanonicalizer
{
    /// <summary>
    /// Works on a deep clone, so the caller's object is never mutated. The step order matters: keys
    /// are shortened before runner keys are normalized and inputs are read through the short
    /// aliases, and nulls are dropped before empty containers fold, so a map emptied by null
    /// removal also folds away.
    /// </summary>
    public static JObject Canonicalize(JObject data)
    {
        // Every later pass edits in place, so without this clone the caller's tree would be
        // rewritten.
        var clone = (JObject)data.DeepClone();
        // The host is still the semantic author of the default envelope. A payload whose host DTO recorded
        // these values as defaults must not gain explicit `xAction` / `$$` after swapping backends.
        ProgramEnvelopeDefaults.OmitFrom(clone);
        ToShortRecursive(clone);
        NormalizeSysRunnerKeysRecursive(clone);
        ProgramSourceSubProgramIoFold.MigrateToBareKeysInPlace(clone);
        ProgramSourceControlImplication.MaterializeStepsRecursive(clone);
        CleanupPresentation(clone);
        EnsureExplicitTextVarTypes(clone["variables"] as JArray);
        EnsureExplicitTextVarTypesInSubPrograms(clone["subPrograms"] as JArray);
        // Collected after cleanup and type fixes but before null removal, because the set holds
        // token references and those tokens must still be the live ones OmitNulls walks.
        var inputLiterals = CollectInputLiteralRoots(clone);
        OmitNulls(clone, inputLiterals);
        // Runs after OmitNulls so that a map left empty by null removal, for example inputs whose
        // only value was null, is folded too.
        OmitEmptyContainers(clone, true);
        // ReorderTree builds fresh objects, so the result shares no tokens with the working clone.
        return (JObject)ReorderTree(clone, KeyOrderKind.Root);
    }

    public static string CanonicalizeToText(JObject data) =>
        NormalizeNewlines(JsonConvert.SerializeObject(Canonicalize(data), JsonSettings));

    /// <summary>
    /// CRLF is replaced first so that it becomes a single newline; replacing lone CR first would
    /// turn CRLF into two newlines.
    /// </summary>
    public static string NormalizeNewlines(string text) =>
        SourceCompatibility.Replace(text, "\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static void ToShortRecursive(JObject root)
    {
        if (root["steps"] is JArray rootSteps)
        {
            AgentStepWireAliases.ToShortSteps(rootSteps);
        }

        if (root["subPrograms"] is not JArray subs)
        {
            return;
        }

        foreach (var sub in subs.OfType<JObject>())
        {
            if (sub["steps"] is JArray steps)
            {
                AgentStepWireAliases.ToShortSteps(steps);
            }
            // The recursion visits the sub-program's own steps again through its root check, so
            // ToShortSteps runs twice on each sub-program's steps and has to be idempotent.
            ToShortRecursive(sub);
        }
    }

    private static void NormalizeSysRunnerKeysRecursive(JObject root)
    {
        NormalizeSysRunnerKeysInSteps(root["steps"] as JArray);
        if (root["subPrograms"] is not JArray subs)
        {
            return;
        }

        foreach (var sub in subs.OfType<JObject>())
        {
            NormalizeSysRunnerKeysRecursive(sub);
        }
    }

    private static void NormalizeSysRunnerKeysInSteps(JArray? steps)
    {
        if (steps == null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            if (SysRunnerKey.TryNormalizePrefix(AgentStepWireAliases.ReadRunnerKey(step), out var normalizedKey))
            {
                // The rewritten key is always written under "key", whatever alias ReadRunnerKey
                // read it from.
                step["key"] = normalizedKey;
            }

            NormalizeSysRunnerKeysInSteps(step["ifSteps"] as JArray);
            NormalizeSysRunnerKeysInSteps(step["elseSteps"] as JArray);
        }
    }

    /// <summary>
    /// Presentation exists only to make the visual view dense. It is omitted only when its native value is the
    /// reducer default, so a non-default value remains a semantic source edit that round-trips through the host.
    /// </summary>
    private static void CleanupPresentation(JObject root)
    {
        CleanupSteps(root["steps"] as JArray);
        CleanupVariables(root["variables"] as JArray);
        if (root["subPrograms"] is not JArray subs)
        {
            return;
        }

        foreach (var sub in subs.OfType<JObject>())
        {
            CleanupSteps(sub["steps"] as JArray);
            CleanupVariables(sub["variables"] as JArray);
            // This recursive call cleans the sub's steps and variables again, so each cleanup here
            // has to be idempotent.
            CleanupPresentation(sub);
        }
    }

    private static void CleanupSteps(JArray? steps)
    {
        if (steps == null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            // OmitBoolIfFalse also drops an integer 0, so a stored 0 and false both fold away.
            OmitBoolIfFalse(step, "disabled");
            OmitBoolIfFalse(step, "collapsed");
            if (IsZeroNumber(step["delayMs"]))
            {
                step.Remove("delayMs");
            }
            OmitStringIfEmpty(step, "note");
            CleanupSteps(step["ifSteps"] as JArray);
            CleanupSteps(step["elseSteps"] as JArray);
        }
    }

    private static void CleanupVariables(JArray? variables)
    {
        if (variables == null)
        {
            return;
        }

        foreach (var variable in variables.OfType<JObject>())
        {
            // Both casings of the id are dropped, so variable ids never survive into the source
            // form.
            variable.Remove("id");
            variable.Remove("Id");
            OmitBoolIfFalse(variable, "isLocked");
            OmitBoolIfFalse(variable, "saveState");
            OmitBoolIfFalse(variable, "isInput");
            OmitBoolIfFalse(variable, "isOutput");
            OmitStringIfEmpty(variable, "desc");
            OmitStringIfEmpty(variable, "paramName");
            OmitStringIfEmpty(variable, "group");
            OmitStringIfEmpty(variable, "customType");
        }
    }

    /// <summary>Writes an explicit <c>text</c> var type where the variable has no type, a text type or the numeric type <c>0</c>.</summary>
    private static void EnsureExplicitTextVarTypes(JArray? variables)
    {
        if (variables == null)
        {
            return;
        }

        foreach (var variable in variables.OfType<JObject>())
        {
            // A numeric varType, such as a native code without a name, is a type of its own and is
            // kept; any other non-string varType counts as absent.
            var varType = variable["varType"] is { Type: JTokenType.String } ? variable.Value<string>("varType") : null;
            var type = variable["type"];
            if (string.IsNullOrWhiteSpace(varType) && type == null && variable["varType"] is not { Type: JTokenType.Integer })
            {
                variable["varType"] = "text";
            }
            else if (string.Equals(varType, "text", StringComparison.OrdinalIgnoreCase))
            {
                variable.Remove("type");
                variable["varType"] = "text";
            }
            else if (string.IsNullOrWhiteSpace(varType)
                && type is { Type: JTokenType.Integer }
                && type.Value<int>() == 0)
            {
                variable.Remove("type");
                variable["varType"] = "text";
            }
        }
    }

    private static void EnsureExplicitTextVarTypesInSubPrograms(JArray? subPrograms)
    {
        if (subPrograms == null)
        {
            return;
        }

        foreach (var sub in subPrograms.OfType<JObject>())
        {
            EnsureExplicitTextVarTypes(sub["variables"] as JArray);
            EnsureExplicitTextVarTypesInSubPrograms(sub["subPrograms"] as JArray);
        }
    }

    /// <summary>Inline-literal inputs keep a whole empty container, because the visual editor distinguishes that from an absent input. Only structural empty maps and empty branch arrays fold away.</summary>
    private static void OmitEmptyContainers(JToken token, bool structural)
    {
        if (token is JObject obj)
        {
            foreach (var property in obj.Properties().ToList())
            {
                // Below an inline-literal map, everything stays as written at any depth, because
                // structural is passed down as false.
                var childIsStructural = structural && !(property.Name is "inputs" or "outputs" or "inputParamInfo" or "outputParamInfo" or "tableDef");
                OmitEmptyContainers(property.Value, childIsStructural);
                if (structural)
                {
                    // Omit an empty map when its absence is semantically the same as an empty map:
                    // variable parameter metadata, empty step slots, or a table variable without columns.
                    // Inline-literal containers call this method with structural=false and are untouched.
                    if (property.Value is JObject emptyObject && emptyObject.Count == 0 && IsOmittableEmptyMap(property.Name))
                    {
                        property.Remove();
                    }
                    // Empty branch arrays are the common `ifSteps: []` / `elseSteps: []` form of an
                    // absent if/else body.
                    else if (property.Value is JArray emptyArray && emptyArray.Count == 0 && IsOmittableEmptyArray(property.Name))
                    {
                        property.Remove();
                    }
                }
            }
        }
        else if (token is JArray array)
        {
            // Arrays pass their parent's flag on unchanged, so literal arrays inside inputs stay
            // untouched.
            foreach (var item in array)
            {
                OmitEmptyContainers(item, structural);
            }
        }
    }

    private static bool IsOmittableEmptyMap(string name) =>
        name is "inputs" or "outputs" or "inputParamInfo" or "outputParamInfo" or "tableDef";

    private static bool IsOmittableEmptyArray(string name) => name is "ifSteps" or "elseSteps";

    /// <summary>
    /// Tokens written into an input slot are parameter values, not structure to mangle: their absent fields and key order belong to them.
    /// Collects the object and array values of every step's input slots, including branch steps and sub-programs.
    /// </summary>
    internal static HashSet<JToken> CollectInputLiteralRoots(JObject root)
    {
        // Compares tokens by reference: two equal-looking literals are separate entries, and only
        // these exact instances are exempt.
        var literalRoots = new HashSet<JToken>(SourceReferenceEqualityComparer.Instance);
        CollectStepLiteralRoots(root, literalRoots);
        return literalRoots;
    }

    private static void CollectStepLiteralRoots(JObject program, HashSet<JToken> literalRoots)
    {
        CollectStepsLiteralRoots(program["steps"] as JArray, literalRoots);
        if (program["subPrograms"] is JArray subs)
        {
            foreach (var sub in subs.OfType<JObject>())
            {
                CollectStepLiteralRoots(sub, literalRoots);
            }
        }
    }

    private static void CollectStepsLiteralRoots(JArray? steps, HashSet<JToken> literalRoots)
    {
        if (steps == null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            var inputs = AgentStepWireAliases.ReadInputMap(step);
            if (inputs is not null)
            {
                foreach (var input in inputs.Properties())
                {
                    // Scalar input values need no entry, since OmitNulls only looks inside
                    // containers; a null input value is still removed as a property of the inputs
                    // map itself.
                    if (input.Value is JObject or JArray)
                    {
                        literalRoots.Add(input.Value);
                    }
                }
            }
            CollectStepsLiteralRoots(step["ifSteps"] as JArray, literalRoots);
            CollectStepsLiteralRoots(step["elseSteps"] as JArray, literalRoots);
        }
    }

    /// <summary>Outside inline inputs a missing property and an explicit <c>null</c> mean the same thing, so nulls are removed. Literal tokens are exempt because a null property is explicitly set there.</summary>
    private static void OmitNulls(JToken token, HashSet<JToken> inputLiterals)
    {
        // Stops descent at a literal root, so nulls at any depth inside it are kept.
        if (inputLiterals.Contains(token))
        {
            return;
        }

        if (token is JObject obj)
        {
            // The properties are copied to a list because the loop removes properties while it
            // iterates.
            foreach (var property in obj.Properties().ToList())
            {
                if (property.Value.Type is JTokenType.Null or JTokenType.Undefined)
                {
                    property.Remove();
                    continue;
                }
                OmitNulls(property.Value, inputLiterals);
            }
        }
        else if (token is JArray array)
        {
            foreach (var item in array)
            {
                OmitNulls(item, inputLiterals);
            }
        }
    }

    private enum KeyOrderKind
    {
        Root,
        Variable,
        Step,
        MapAlpha,
    }

    /// <summary>
    /// Keys in the order list come first in that order; any other keys follow in ordinal order. For
    /// example {b, steps, a, variables} becomes variables, steps, a, b.
    /// </summary>
    private static readonly string[] RootKeyOrder = ["$schema", "variables", "steps", "subPrograms"];

    /// <summary>Field order a host-generated variable uses, so a canonicalized program reads like one created through the visual editor.</summary>
    private static readonly string[] VariableKeyOrder =
    [
        "key", "varType", "type", "default", "default.file", "desc",
        "isLocked", "saveState", "group", "customType", "isInput", "isOutput", "paramName",
        "inputParamInfo", "outputParamInfo", "tableDef",
    ];

    private static readonly string[] StepKeyOrder =
    [
        "key", "subProgram", "subProgram.var", "inputs", "outputs", "ifSteps", "elseSteps",
        "note", "disabled", "collapsed", "delayMs", "stepId",
    ];

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        NullValueHandling = NullValueHandling.Ignore,
    };

    private static JToken ReorderTree(JToken token, KeyOrderKind kind)
    {
        if (token is JObject obj)
        {
            // A fresh object is built because JObject has no in-place reordering; value tokens are
            // deep-cloned into it.
            var ordered = new JObject();
            foreach (var name in OrderedKeys(obj, kind))
            {
                var value = obj[name]!;
                if (value is JArray arr)
                {
                    // The container kind is chosen by the array's key, so arrays under any other
                    // key, including those inside inputs, have their objects' keys sorted
                    // alphabetically.
                    var childKind = name switch
                    {
                        "variables" => KeyOrderKind.Variable,
                        "steps" or "ifSteps" or "elseSteps" => KeyOrderKind.Step,
                        "subPrograms" => KeyOrderKind.Root,
                        _ => KeyOrderKind.MapAlpha,
                    };
                    var reorderedArray = new JArray();
                    foreach (var item in arr)
                    {
                        reorderedArray.Add(ReorderTree(item, childKind));
                    }
                    ordered[name] = reorderedArray;
                }
                else
                {
                    // Every non-array child of a step gets alphabetical key order.
                    var childKind = kind switch
                    {
                        KeyOrderKind.Root => name switch
                        {
                            "variables" => KeyOrderKind.Variable,
                            "steps" => KeyOrderKind.Step,
                            "subPrograms" => KeyOrderKind.Root,
                            _ => KeyOrderKind.MapAlpha,
                        },
                        _ => KeyOrderKind.MapAlpha,
                    };
                    ordered[name] = ReorderTree(value, childKind);
                }
            }
            return ordered;
        }

        return token.DeepClone();
    }

    private static IEnumerable<string> OrderedKeys(JObject obj, KeyOrderKind kind)
    {
        var preferred = kind switch
        {
            KeyOrderKind.Root => RootKeyOrder,
            KeyOrderKind.Variable => VariableKeyOrder,
            KeyOrderKind.Step => StepKeyOrder,
            _ => [],
        };
        // Ordinal order keeps the output the same whatever the culture. The set also drops
        // duplicate names, though a JObject cannot hold any.
        var remaining = new SortedSet<string>(
            obj.Properties().Select(p => p.Name),
            StringComparer.Ordinal);
        foreach (var name in preferred)
        {
            if (remaining.Remove(name))
            {
                yield return name;
            }
        }
        foreach (var name in remaining)
        {
            yield return name;
        }
    }

    private static void OmitBoolIfFalse(JObject obj, string name)
    {
        var token = obj[name];
        if (token == null)
        {
            return;
        }

        if (token.Type == JTokenType.Boolean && !token.Value<bool>())
        {
            obj.Remove(name);
            return;
        }

        // Value<int> on an integer beyond the int range throws instead of returning false.
        if (token.Type == JTokenType.Integer && token.Value<int>() == 0)
        {
            obj.Remove(name);
        }
    }

    private static void OmitStringIfEmpty(JObject obj, string name)
    {
        var token = obj[name];
        if (token is { Type: JTokenType.String } && string.IsNullOrEmpty(obj.Value<string>(name)))
        {
            obj.Remove(name);
        }
    }

    private static bool IsZeroNumber(JToken? token)
    {
        if (token == null)
        {
            return false;
        }

        return token.Type switch
        {
            JTokenType.Integer => token.Value<long>() == 0,
            JTokenType.Float => Math.Abs(token.Value<double>()) < double.Epsilon,
            _ => false,
        };
    }
}
