/*
 * Works out the value of a step's control field (for `sys:writeClipboard`, the field `type`) from
 * which of its other parameters are bound, using fixed branch tables that are keyed by runner key.
 * `Table` builds each table's branch and owner maps. `Imply` turns a set of bound parameter names
 * into a value, a conflict or no answer, and `ImpliedOrDefault` falls back to the table's default
 * when there is no answer. `CanOmit` reports whether a literal control value is redundant, the
 * materialize methods write a missing control value into step inputs, and
 * `RequireConsistentBranchesRecursive` throws on conflicts. The tree walks cover `steps`,
 * `ifSteps`, `elseSteps` and `subPrograms`, and every key comparison uses suffix-stripped names
 * through `BaseKey` and `IsBound`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Proto;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// Result of `Imply`: `Kind` says whether a value was chosen, the parameters conflict or nothing
/// decides it, and `Params` holds the gated parameter names that took part in the decision.
/// </summary>
public readonly struct ImplyResult
{
    public ImplyResult(ImplyKind kind, string? value, IReadOnlyList<string> parameters)
    {
        Kind = kind;
        Value = value;
        Params = parameters;
    }

    public ImplyKind Kind { get; }

    public string? Value { get; }

    public IReadOnlyList<string> Params { get; }

    public static ImplyResult None() => new(ImplyKind.None, null, Array.Empty<string>());
}

/// <summary>
/// 控制字段联动表：蒸馏期固化，执行期纯查表（只算值，不改 pin/连线）。
/// 被联动的字段不是「控制字段」本身，只是可能随控制字段变化的参数。
/// </summary>
public static class ProgramSourceControlImplication
{
    /// <summary>
    /// Keys are matched case-insensitively. For `sys:writeClipboard`, binding `text` fits the html,
    /// text, rtf, csv and custom branches, and the owner entry `text` → `text` breaks that tie.
    /// </summary>
    private static readonly Dictionary<string, ControlBranchTable> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys:writeClipboard"] = Table(
            "sys:writeClipboard", "type", "auto",
            new[]
            {
                ("auto", new[] { "input" }),
                ("html", new[] { "html", "text" }),
                ("text", new[] { "text" }),
                ("image", new[] { "imageVar", "fastMode" }),
                ("rtf", new[] { "text" }),
                ("csv", new[] { "text" }),
                ("custom", new[] { "customFormat", "text" }),
                ("clear", Array.Empty<string>()),
                ("clearHistory", Array.Empty<string>()),
            },
            new[]
            {
                ("text", "text"),
            }),
    };

    public static IReadOnlyCollection<ControlBranchTable> All => Tables.Values;

    public static ControlBranchTable? TryGet(string? runnerKey)
    {
        // A key that is null, blank or unknown yields null; a known key is matched after trimming
        // and without regard to case.
        return string.IsNullOrWhiteSpace(runnerKey) || !Tables.TryGetValue(runnerKey.Trim(), out var table) ? null : table;
    }

    /// <summary>已绑定的 params 裁决控制值。</summary>
    public static ImplyResult Imply(ControlBranchTable table, IEnumerable<string> boundParams)
    {
        // Worked cases against the writeClipboard table: {html, text} fits only html, so the
        // result is Value "html"; {input, text} fits no branch, so Conflict; {} or {foo} is None.
        if (table == null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        // Only parameters that some branch gates count; other bound inputs cannot sway the control
        // value.
        var gated = boundParams
            .Where(p => table.GatedParams.Contains(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (gated.Count == 0)
        {
            return ImplyResult.None();
        }

        // A branch fits only if it lists every gated parameter that is bound.
        var fitting = table.Branches
            .Where(b => gated.All(p => b.Value.Contains(p)))
            .Select(b => b.Key)
            .ToList();
        if (fitting.Count == 0)
        {
            return new ImplyResult(ImplyKind.Conflict, null, gated);
        }

        if (fitting.Count == 1)
        {
            return new ImplyResult(ImplyKind.Value, fitting[0], gated);
        }

        // Several branches fit, so the result is settled by the owner branches of the bound
        // parameters, counting only owners that are among the fitting branches. No owner leaves it
        // undecided, and two different owners make a conflict.
        var owners = gated
            .Select(p => table.OwnerBranch.TryGetValue(p, out var owner) ? owner : null)
            .Where(owner => owner != null && fitting.Contains(owner, StringComparer.OrdinalIgnoreCase))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return owners.Count switch
        {
            0 => ImplyResult.None(),
            1 => new ImplyResult(ImplyKind.Value, owners[0], gated),
            _ => new ImplyResult(ImplyKind.Conflict, null, gated),
        };
    }

    /// <summary>
    /// Null means conflict; a None result falls back to the table default, so a writeClipboard step
    /// with nothing gated bound yields "auto".
    /// </summary>
    public static string? ImpliedOrDefault(ControlBranchTable table, IEnumerable<string> boundParams)
    {
        var result = Imply(table, boundParams);
        return result.Kind switch
        {
            ImplyKind.Value => result.Value,
            ImplyKind.None => table.DefaultValue,
            _ => null,
        };
    }

    /// <summary>inputs 里控制字段为显式字面量、且与 Imply 结果一致 → 可省略。</summary>
    public static bool CanOmit(ControlBranchTable table, JObject inputs)
    {
        // A control field that is bound through a variable, a file or a suffixed key gives no
        // literal, so it is never omitted.
        var literal = ReadControlLiteral(inputs, table.ControlKey);
        if (literal == null)
        {
            return false;
        }

        var boundParams = BoundParamKeys(inputs, table.ControlKey);
        var implied = ImpliedOrDefault(table, boundParams);
        // The comparison is ordinal, so `{type: "text", text: "hi"}` can be omitted but `{type:
        // "Text", ...}` or `{type: "html", text: "hi"}` cannot.
        return implied != null && string.Equals(implied, literal, StringComparison.Ordinal);
    }

    /// <summary>补齐固定族隐式控制字段。</summary>
    public static void MaterializeInputsInPlace(ControlBranchTable table, JObject inputs, bool expanded)
    {
        if (table == null)
        {
            throw new ArgumentNullException(nameof(table));
        }

        if (inputs == null)
        {
            throw new ArgumentNullException(nameof(inputs));
        }

        // An explicit bound control value is never overwritten.
        if (HasControl(inputs, table.ControlKey))
        {
            return;
        }

        var implied = ImpliedOrDefault(table, BoundParamKeys(inputs, table.ControlKey));
        // On conflict nothing is written, so the missing field is left for
        // `RequireConsistentBranchesRecursive` to report.
        if (implied == null)
        {
            return;
        }

        // Expanded form wraps the value as `{ "value": ... }`; otherwise it is stored as a bare
        // string.
        inputs[table.ControlKey] = expanded
            ? new JObject { ["value"] = implied }
            : JValue.CreateString(implied);
    }

    /// <summary>单个 step JObject：按 runnerKey 查表后补齐隐式控制字段。</summary>
    public static void MaterializeStepInPlace(JObject step)
    {
        if (step == null)
        {
            throw new ArgumentNullException(nameof(step));
        }

        var table = TryGet(AgentStepWireAliases.ReadRunnerKey(step));
        if (table == null)
        {
            return;
        }

        // Inputs are created when absent, so a table step without any inputs still receives the
        // default control value.
        var inputs = step["inputs"] as JObject;
        if (inputs == null)
        {
            inputs = new JObject();
            step["inputs"] = inputs;
        }

        MaterializeInputsInPlace(table, inputs, false);
    }

    /// <summary>程序树（含 subPrograms）补齐固定族控制字段。</summary>
    public static void MaterializeStepsRecursive(JObject root)
    {
        // Every step list reachable through `subPrograms` and the if/else bodies is visited, depth
        // first.
        MaterializeSteps(root["steps"] as JArray);
        if (root["subPrograms"] is JArray subPrograms)
        {
            foreach (var sub in subPrograms.OfType<JObject>())
            {
                MaterializeStepsRecursive(sub);
            }
        }
    }

    private static void MaterializeSteps(JArray? steps)
    {
        if (steps == null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            MaterializeStepInPlace(step);
            MaterializeSteps(step["ifSteps"] as JArray);
            MaterializeSteps(step["elseSteps"] as JArray);
        }
    }

    /// <summary>分支冲突的 compile 护栏（含 subPrograms）。</summary>
    public static void RequireConsistentBranchesRecursive(JObject root, string path = "steps")
    {
        // The path is carried into the error message so that the failing step can be found, for
        // example `steps[2].ifSteps[0]`.
        RequireConsistentSteps(root["steps"] as JArray, path);
        if (root["subPrograms"] is not JArray subPrograms)
        {
            return;
        }

        // A nested sub-program's path keeps its parent's prefix, e.g. subPrograms[0].subPrograms[1].steps.
        var prefix = path.EndsWith("steps", StringComparison.Ordinal) ? path.Substring(0, path.Length - "steps".Length) : string.Empty;
        for (var i = 0; i < subPrograms.Count; i++)
        {
            if (subPrograms[i] is JObject sub)
            {
                RequireConsistentBranchesRecursive(sub, $"{prefix}subPrograms[{i}].steps");
            }
        }
    }

    private static void RequireConsistentSteps(JArray? steps, string path)
    {
        if (steps == null)
        {
            return;
        }

        for (var stepIndex = 0; stepIndex < steps.Count; stepIndex++)
        {
            if (steps[stepIndex] is not JObject step)
            {
                continue;
            }

            var stepPath = $"{path}[{stepIndex}]";
            var table = TryGet(AgentStepWireAliases.ReadRunnerKey(step));
            // Only steps whose control field is missing are checked; setting the control
            // explicitly is how a user settles a conflict.
            if (table != null
                && step["inputs"] is JObject stepInputs
                && !HasControl(stepInputs, table.ControlKey))
            {
                var result = Imply(table, BoundParamKeys(stepInputs, table.ControlKey));
                if (result.Kind == ImplyKind.Conflict)
                {
                    // The message lists the gated parameters that clashed and names the control
                    // key to set.
                    throw new ProgramSourceException(
                        "branch_conflict",
                        $"Step '{table.RunnerKey}': {string.Join(", ", result.Params)} belong to different {table.ControlKey} branches; set {table.ControlKey} explicitly."
                        + ProgramSourceLocations.FormatStepContext(step, stepPath));
                }
            }

            if (step["ifSteps"] is JArray ifSteps && ifSteps.Count > 0)
            {
                RequireConsistentSteps(ifSteps, stepPath + ".ifSteps");
            }

            if (step["elseSteps"] is JArray elseSteps && elseSteps.Count > 0)
            {
                RequireConsistentSteps(elseSteps, stepPath + ".elseSteps");
            }
        }
    }

    /// <summary>
    /// Matches on the suffix-stripped key, so a suffixed wire key counts as the control field, but
    /// only when its value is bound.
    /// </summary>
    public static bool HasControl(JObject inputs, string controlKey)
    {
        return inputs.Properties().Any(prop =>
            string.Equals(BaseKey(prop.Name), controlKey, StringComparison.OrdinalIgnoreCase)
            && IsBound(prop.Value));
    }

    /// <summary>输入文件字面量里的控制字段值（裸标量，或包装形式）。</summary>
    public static string? ReadControlLiteral(JObject inputs, string controlKey)
    {
        // When several plain properties match the control key, the last one read wins.
        string? literal = null;
        foreach (var prop in inputs.Properties())
        {
            if (!string.Equals(BaseKey(prop.Name), controlKey, StringComparison.OrdinalIgnoreCase)
                || !IsBound(prop.Value))
            {
                continue;
            }

            // A bound control written under a suffixed wire key is not a plain literal, so no
            // literal is returned.
            if (!string.Equals(prop.Name, controlKey, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A bare string is trimmed. An object counts only if it carries no variable or file
            // reference, and its value is taken from `lit`, `value` or `Value`. Numbers, arrays
            // and other shapes give no literal.
            switch (prop.Value)
            {
                case JValue { Type: JTokenType.String } v:
                    literal = (v.Value<string>() ?? string.Empty).Trim();
                    continue;
                case JObject obj:
                    if (obj["var"] != null || obj["file"] != null
                        || ReadNonEmpty(obj, "varKey", "VarKey") != null
                        || ReadNonEmpty(obj, "file", "File") != null)
                    {
                        return null;
                    }

                    literal = ReadNonEmpty(obj, "lit", "value", "Value");
                    continue;
                default:
                    return null;
            }
        }

        // A blank or empty literal is treated as absent.
        return string.IsNullOrEmpty(literal) ? null : literal;
    }

    /// <summary>控制字段之外已绑定的参数键。</summary>
    public static List<string> BoundParamKeys(JObject inputs, string? excludeKey)
    {
        var keys = new List<string>();
        foreach (var prop in inputs.Properties())
        {
            var baseKey = BaseKey(prop.Name);
            // Duplicate base keys are compared case-insensitively, and the first spelling seen is
            // kept; empty base keys and the excluded control key are skipped.
            if (baseKey.Length == 0
                || string.Equals(baseKey, excludeKey, StringComparison.OrdinalIgnoreCase)
                || !IsBound(prop.Value)
                || keys.Contains(baseKey, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            keys.Add(baseKey);
        }

        return keys;
    }

    /// <summary>wire 键可带后缀，裁决/护栏一律按裸名口径。</summary>
    private static string BaseKey(string wireKey) => InputParamWireCoercer.ParseWireParamKey(wireKey).Item1.Trim();

    /// <summary>
    /// A value is bound unless it is null or undefined, so an empty string still counts as bound.
    /// An array needs at least one element.
    /// </summary>
    private static bool IsBound(JToken? token)
    {
        if (token is null)
        {
            return false;
        }

        switch (token)
        {
            case JValue value:
                return value.Type is not (JTokenType.Null or JTokenType.Undefined);
            case JArray arr:
                return arr.Count > 0;
            case JObject obj:
                string[] modeKeys = { "var", "file", "lit", "expr", "interp", "value", "Value", "varKey", "VarKey", "File" };
                // An object that uses any binding-mode key is bound only if one of those keys is
                // itself bound, so `{"var": null}` is unbound while `{"lit": ""}` is bound. Other
                // objects are bound when they have any property.
                if (modeKeys.Any(k => obj[k] != null))
                {
                    return modeKeys.Any(k => IsBound(obj[k]));
                }

                return obj.Count > 0;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the first listed property that holds a non-blank string (trimmed) or a number or
    /// boolean (as text); blank strings are passed over.
    /// </summary>
    private static string? ReadNonEmpty(JObject obj, params string[] names)
    {
        foreach (var name in names)
        {
            var token = obj[name];
            if (token is JValue { Type: JTokenType.String } stringValue
                && !string.IsNullOrWhiteSpace(stringValue.Value<string>()))
            {
                return (stringValue.Value<string>() ?? string.Empty).Trim();
            }

            if (token is JValue { Type: JTokenType.Integer or JTokenType.Float or JTokenType.Boolean } scalarValue)
            {
                return scalarValue.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Builds case-insensitive branch and owner maps from the literal table entries.
    /// </summary>
    private static ControlBranchTable Table(
        string runnerKey,
        string controlKey,
        string? defaultValue,
        (string Branch, string[] Params)[] branches,
        (string Param, string Owner)[] owners)
    {
        var branchMap = new Dictionary<string, ISet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (branch, parameters) in branches)
        {
            branchMap[branch] = parameters.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var all = branchMap.Values.SelectMany(p => p).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var common = all.Where(p => branchMap.Values.All(set => set.Contains(p))).ToList();
        // A parameter that every branch accepts cannot tell branches apart, so it is removed from
        // all of them; if it stayed, it would widen the fitting set. In the writeClipboard table
        // the empty `clear` branch means nothing is shared.
        if (common.Count > 0 && branchMap.Count > 1)
        {
            foreach (var key in branchMap.Keys.ToList())
            {
                branchMap[key] = branchMap[key]
                    .Where(p => !common.Contains(p, StringComparer.OrdinalIgnoreCase))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
        }

        // When a parameter is listed twice, the later owner entry wins.
        var ownerMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (param, owner) in owners)
        {
            ownerMap[param] = owner;
        }

        return new ControlBranchTable(runnerKey, controlKey, defaultValue, branchMap, ownerMap);
    }
}
