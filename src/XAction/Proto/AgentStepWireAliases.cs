/*
 * Rewrites step JSON objects in place between two spellings of the runner key, input map and
 * output map, recursing into ifSteps/elseSteps branch arrays in either casing. The rename work
 * goes through PreferTarget, which keeps an existing non-blank target value and drops the alias.
 * The Read* and *WireSegment methods read either spelling without changing the object, and unlike
 * ToShort they check the legacy names first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Proto
{
    /// <summary>
    /// 执行信封步骤字段名：
    /// 短名 <c>key</c>/<c>inputs</c>/<c>outputs</c> 与兼容名 <c>stepRunnerKey</c>/<c>inputParams</c>/<c>outputParams</c> 互为别名。
    /// </summary>
    public static class AgentStepWireAliases
    {
        /// <summary>将步骤树（含 ifSteps/elseSteps）归一为短名：key/inputs/outputs。</summary>
        public static void ToShortSteps(JArray steps)
        {
            // A null here comes from the callers' `as JArray` casts on a missing or non-array
            // property; array elements that are not objects are skipped.
            if (steps == null) return;
            foreach (var child in steps)
            {
                if (child is JObject jo) ToShort(jo);
            }
        }

        public static void ToShort(JObject step)
        {
            // Order matters: the camelCase alias is tried first, so with key absent, stepRunnerKey
            // wins over StepRunnerKey. Example: {key:"", stepRunnerKey:"a"} becomes {key:"a"},
            // because a blank string counts as absent.
            PreferTarget(step, "key", "stepRunnerKey");
            PreferTarget(step, "key", "StepRunnerKey");
            PreferTarget(step, "inputs", "inputParams");
            PreferTarget(step, "inputs", "InputParams");
            PreferTarget(step, "outputs", "outputParams");
            PreferTarget(step, "outputs", "OutputParams");

            // Branch arrays are visited in both casings, but the branch property names themselves
            // are not renamed.
            ToShortSteps(step["ifSteps"] as JArray);
            ToShortSteps(step["IfSteps"] as JArray);
            ToShortSteps(step["elseSteps"] as JArray);
            ToShortSteps(step["ElseSteps"] as JArray);
        }

        public static string ReadRunnerKey(JObject step)
        {
            // Legacy names are checked before short names, and a JSON null counts as missing. The
            // result is an empty string when none is present.
            return Text(step["stepRunnerKey"])
                ?? Text(step["StepRunnerKey"])
                ?? Text(step["key"])
                ?? Text(step["Key"])
                ?? string.Empty;
        }

        /// <summary>
        /// A string token yields its raw value, and any other token yields its JSON text, so a
        /// numeric key 5 reads as "5".
        /// </summary>
        private static string? Text(JToken? token) => token == null || token.Type == JTokenType.Null ? null : token.ToString();

        public static JObject ReadInputMap(JObject step)
        {
            // Returns null when none of the four properties holds an object; a property with an
            // array or a null value is passed over rather than failing.
            return step["inputParams"] as JObject ?? step["InputParams"] as JObject
                ?? step["inputs"] as JObject ?? step["Inputs"] as JObject;
        }

        public static string InputMapWireSegment(JObject step)
        {
            // The returned segment is always lowercase and names the map ReadInputMap reads. It
            // falls back to the legacy name even when the step has no input map.
            if (!(step["inputParams"] is JObject || step["InputParams"] is JObject) && (step["inputs"] is JObject || step["Inputs"] is JObject)) return "inputs";
            return "inputParams";
        }

        public static JObject ReadOutputMap(JObject step)
        {
            return step["outputParams"] as JObject ?? step["OutputParams"] as JObject
                ?? step["outputs"] as JObject ?? step["Outputs"] as JObject;
        }

        /// <summary>
        /// Example: {outputs:{}} gives "outputs", while {} and {outputParams:{}, outputs:{}} both
        /// give "outputParams".
        /// </summary>
        public static string OutputMapWireSegment(JObject step)
        {
            if (!(step["outputParams"] is JObject || step["OutputParams"] is JObject) && (step["outputs"] is JObject || step["Outputs"] is JObject)) return "outputs";
            return "outputParams";
        }

        /// <summary>将步骤树（含 ifSteps/elseSteps）归一为兼容名：<c>stepRunnerKey</c>/<c>inputParams</c>/<c>outputParams</c>。</summary>
        public static void ToLegacySteps(JArray steps)
        {
            if (steps == null) return;
            foreach (var child in steps)
            {
                if (child is JObject jo) ToLegacy(jo);
            }
        }

        public static void ToLegacy(JObject step)
        {
            // This is the reverse of ToShort, so a blank legacy value is filled from the short
            // name. For example, {stepRunnerKey:" ", key:"b"} becomes {stepRunnerKey:"b"}.
            PreferTarget(step, "stepRunnerKey", "key");
            PreferTarget(step, "stepRunnerKey", "Key");
            PreferTarget(step, "inputParams", "inputs");
            PreferTarget(step, "inputParams", "Inputs");
            PreferTarget(step, "outputParams", "outputs");
            PreferTarget(step, "outputParams", "Outputs");

            ToLegacySteps(step["ifSteps"] as JArray);
            ToLegacySteps(step["IfSteps"] as JArray);
            ToLegacySteps(step["elseSteps"] as JArray);
            ToLegacySteps(step["ElseSteps"] as JArray);
        }

        /// <summary>
        /// The alias is removed whether or not its value was copied. When both are set, the
        /// target's value is kept and the alias value is lost: ToShort turns {key:"x",
        /// stepRunnerKey:"y"} into {key:"x"}.
        /// </summary>
        private static void PreferTarget(JObject step, string preferred, string alias)
        {
            var aliasProp = step.Property(alias);
            if (aliasProp == null) return;
            if (IsAbsent(step[preferred]) && !IsAbsent(aliasProp.Value))
                step[preferred] = aliasProp.Value;
            step.Remove(alias);
        }

        /// <summary>
        /// Absent means missing, null, undefined or a whitespace-only string; an empty object,
        /// false or 0 counts as present.
        /// </summary>
        private static bool IsAbsent(JToken token)
        {
            if (token == null) return true;
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return true;
            return token.Type == JTokenType.String && string.IsNullOrWhiteSpace(token.Value<string>());
        }
    }
}
