/*
 * Converts the input and output maps of sub-program call steps between two key styles: the loaded
 * form, where business variables use bare keys, and the assembled form, where every key except the
 * fixed ones (summary, skipDebugOutput and stopIfFail for inputs, isSuccess for outputs) carries
 * the var: prefix. Loading walks steps and their branches, gives steps with a top-level target the
 * runner key, lifts the module target, flattens in/out bags into top-level keys and strips
 * prefixes. Assembly flattens the bags and adds prefixes. Both rebuild each map in ordinal key
 * order and throw mixed_bind when two keys collapse into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Proto;

namespace QuickerRpc.AgentModel.XAction.Source
{
    /// <summary>
    /// SubProgramIO.md §1 `var:` 动态通药箱键剥/升格；§2.2 固定键。
    /// </summary>
    public static class ProgramSourceSubProgramIoFold
    {
        public const string VarKeyPrefix = "var:";
        public const string SubProgramRunnerKey = "sys:subprogram";

        private static readonly HashSet<string> FixedInputBases = new HashSet<string>(StringComparer.Ordinal)
        {
            "summary",
            "skipDebugOutput",
            "stopIfFail",
        };

        private static readonly HashSet<string> FixedOutputBases = new HashSet<string>(StringComparer.Ordinal)
        {
            "isSuccess",
        };

        /// <summary>装载：`var:` 动态键剥为业务变量键；`var` 升格 `name.var`；`file` 升格 `name.file`；固定键不变。</summary>
        public static void MigrateToBareKeysInPlace(JObject root)
        {
            // Only the lower-case steps and subPrograms keys are followed here; branches are
            // reached inside MigrateSteps.
            MigrateSteps(root["steps"] as JArray);
            if (root["subPrograms"] is JArray subs)
            {
                foreach (var sub in subs.OfType<JObject>())
                {
                    MigrateToBareKeysInPlace(sub);
                }
            }
        }

        /// <summary>装配：仅业务变量键补 `var:` 前缀（§6.6）。</summary>
        public static void ExpandBareKeysToVarPrefixInPlace(JObject step)
        {
            // Each of the four casings that holds an object is processed on its own, inputs with
            // the in bag and outputs with the out bag.
            ExpandMapOnStep(step, true, "inputs", "inputParams", "Inputs", "InputParams");
            ExpandMapOnStep(step, false, "outputs", "outputParams", "Outputs", "OutputParams");
        }

        /// <summary>枚举动态输入项：`in`/`inputs` 桶 + 顶层 `var:` 键 + 旧双键升格键。</summary>
        public static IEnumerable<(string[] wireLocation, string variableKey, JToken value)> EnumerateDynamicInputs(JObject inputs)
        {
            // Bag entries come first with a two-part location; their names lose a .var or .file
            // suffix but are not tested against the fixed keys or the var: prefix.
            if (inputs["in"] is JObject bag)
            {
                foreach (var prop in bag.Properties())
                {
                    var key = StripBindingSuffix(prop.Name);
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    yield return (new[] { "in", prop.Name }, key, prop.Value);
                }
            }
            // Top-level keys follow, the bag key excluded: var:count.var yields count, city.file
            // yields city, and summary is skipped as fixed.
            foreach (var prop in inputs.Properties())
            {
                if (string.Equals(prop.Name, "in", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!TryGetDynamicVariableKey(prop.Name, true, out var variableKey))
                {
                    continue;
                }
                yield return (new[] { prop.Name }, variableKey, prop.Value);
            }
        }

        /// <summary>枚举动态输出项：`out`/`outputs` 桶 + 顶层 `var:` 键 + 旧双键升格键。</summary>
        public static IEnumerable<(string[] wireLocation, string variableKey, JToken value)> EnumerateDynamicOutputs(JObject outputs)
        {
            // Same order and rules as for inputs, with out as the bag and isSuccess the only fixed
            // key.
            if (outputs["out"] is JObject bag)
            {
                foreach (var prop in bag.Properties())
                {
                    var key = StripBindingSuffix(prop.Name);
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    yield return (new[] { "out", prop.Name }, key, prop.Value);
                }
            }
            foreach (var prop in outputs.Properties())
            {
                if (string.Equals(prop.Name, "out", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!TryGetDynamicVariableKey(prop.Name, false, out var variableKey))
                {
                    continue;
                }
                yield return (new[] { prop.Name }, variableKey, prop.Value);
            }
        }

        public static bool IsSubProgramStep(JObject step)
        {
            // The runner key read from the step is trimmed and compared case-insensitively.
            return string.Equals(AgentStepWireAliases.ReadRunnerKey(step).Trim(), SubProgramRunnerKey, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFixedInputBase(string name)
        {
            // The suffix is stripped first, so summary.var and stopIfFail.file count as fixed.
            var baseName = StripBindingSuffix(name);
            return FixedInputBases.Contains(baseName);
        }

        public static bool IsFixedOutputBase(string name)
        {
            var baseName = StripBindingSuffix(name);
            return FixedOutputBases.Contains(baseName);
        }

        public static string StripBindingSuffix(string name)
        {
            // At most one suffix is removed, .var tested first: a.file.var becomes a.file.
            if (name.EndsWith(".var", StringComparison.Ordinal))
            {
                return name.Substring(0, name.Length - ".var".Length);
            }
            if (name.EndsWith(".file", StringComparison.Ordinal))
            {
                return name.Substring(0, name.Length - ".file".Length);
            }
            return name;
        }

        /// <summary>
        /// A var: prefix wins over the fixed check, so var:summary gives summary and true. Without
        /// a prefix a fixed name fails and any other name is its own key; an empty result, as from
        /// var: alone, returns false.
        /// </summary>
        private static bool TryGetDynamicVariableKey(string wireKey, bool inputs, out string variableKey)
        {
            variableKey = string.Empty;
            var stripped = StripBindingSuffix(wireKey);
            if (stripped.StartsWith(VarKeyPrefix, StringComparison.Ordinal))
            {
                variableKey = stripped.Substring(VarKeyPrefix.Length);
                return variableKey.Length > 0;
            }
            if (inputs ? IsFixedInputBase(stripped) : IsFixedOutputBase(stripped))
            {
                return false;
            }
            variableKey = stripped;
            return variableKey.Length > 0;
        }

        private static void MigrateSteps(JArray steps)
        {
            if (steps == null)
            {
                return;
            }
            foreach (var step in steps.OfType<JObject>())
            {
                // A step with a top-level target but no runner key is given the runner key here,
                // so IsSubProgramStep recognizes it afterwards.
                if (IsSubProgramStep(step) || ProgramSourceSubProgramStepSugar.HasElevatedTarget(step))
                {
                    if (!IsSubProgramStep(step) && ProgramSourceSubProgramStepSugar.HasElevatedTarget(step))
                    {
                        step["key"] = SubProgramRunnerKey;
                    }
                    // The target is lifted before the bags are flattened, so the lift sees only
                    // keys directly in the input map.
                    ProgramSourceSubProgramStepSugar.LiftModuleTargetToStepInPlace(step);
                    var inputs = AgentStepWireAliases.ReadInputMap(step);
                    if (inputs != null)
                    {
                        FlattenBag(inputs, "in");
                        StripVarPrefix(inputs, true);
                    }
                    var outputs = AgentStepWireAliases.ReadOutputMap(step);
                    if (outputs != null)
                    {
                        FlattenBag(outputs, "out");
                        StripVarPrefix(outputs, false);
                    }
                }
                // Branches are followed in both casings whether or not the step itself was
                // converted.
                MigrateSteps(step["ifSteps"] as JArray);
                MigrateSteps(step["elseSteps"] as JArray);
                MigrateSteps(step["IfSteps"] as JArray);
                MigrateSteps(step["ElseSteps"] as JArray);
            }
        }

        /// <summary>装载：展平 `in`/`out` 薄壳为顶层业务键与固定键。</summary>
        private static void FlattenBag(JObject map, string bagKey)
        {
            // A missing bag, or one that is not an object, leaves the map unchanged.
            if (!(map[bagKey] is JObject bag))
            {
                return;
            }

            foreach (var prop in bag.Properties())
            {
                // A value that is an object with exactly one var property becomes a .var key
                // holding the inner value: in { city: { var: c } } gives city.var: c. A file shell
                // works the same way with .file.
                if (prop.Value is JObject objectShell && objectShell["var"] != null && objectShell.Count == 1)
                {
                    var promotedKey = prop.Name.EndsWith(".var", StringComparison.Ordinal) ? prop.Name : prop.Name + ".var";
                    if (!map.ContainsKey(promotedKey))
                    {
                        map[promotedKey] = objectShell["var"].DeepClone();
                    }
                    continue;
                }
                if (prop.Value is JObject fileShell && fileShell["file"] != null && fileShell.Count == 1)
                {
                    var promotedKey = prop.Name.EndsWith(".file", StringComparison.Ordinal) ? prop.Name : prop.Name + ".file";
                    if (!map.ContainsKey(promotedKey))
                    {
                        map[promotedKey] = fileShell["file"].DeepClone();
                    }
                    continue;
                }

                // A key already at the top level wins, and the bag's copy is dropped.
                if (!map.ContainsKey(prop.Name))
                {
                    map[prop.Name] = prop.Value.DeepClone();
                }
            }

            // The bag goes even when some of its entries were dropped.
            map.Remove(bagKey);
        }

        /// <summary>装载：`var:` 动态键 → 业务变量键；固定键保持原名（§2.3）。</summary>
        private static void StripVarPrefix(JObject map, bool inputs)
        {
            var stripped = new JObject();
            // Bare keys go first, then ordinal order, which makes the outcome independent of
            // property order: a bare key is seen before its "var:" form, so the prefixed one is
            // kept prefixed rather than merged.
            foreach (var prop in map.Properties().OrderBy(p => p.Name.StartsWith(VarKeyPrefix, StringComparison.Ordinal)).ThenBy(p => p.Name, StringComparer.Ordinal))
            {
                var wireKey = prop.Name;
                if (!wireKey.StartsWith(VarKeyPrefix, StringComparison.Ordinal))
                {
                    if (stripped.ContainsKey(wireKey))
                    {
                        throw new ProgramSourceException("mixed_bind", $"Duplicate subprogram I/O key '{wireKey}'.");
                    }
                    stripped[wireKey] = prop.Value.DeepClone();
                    continue;
                }

                var bareKey = wireKey.Substring(VarKeyPrefix.Length);
                // A prefixed key stays prefixed when its bare form is empty, fixed or already
                // present: { x: 1, var:x: 2 } keeps both keys, var:summary is unchanged, and
                // var:city becomes city.
                if (bareKey.Length == 0 || (inputs ? IsFixedInputBase(bareKey) : IsFixedOutputBase(bareKey)) || stripped.ContainsKey(bareKey) || stripped.ContainsKey(wireKey))
                {
                    if (stripped.ContainsKey(wireKey))
                    {
                        throw new ProgramSourceException("mixed_bind", $"Duplicate subprogram I/O key '{wireKey}'.");
                    }
                    stripped[wireKey] = prop.Value.DeepClone();
                    continue;
                }
                stripped[bareKey] = prop.Value.DeepClone();
            }

            // The map is refilled in sorted order, so its property order changes as well.
            map.RemoveAll();
            foreach (var prop in stripped.Properties())
            {
                map[prop.Name] = prop.Value;
            }
        }

        /// <summary>装配：`in`/`inputs` 桶（含旧 `var`/`file` 升格）→ 顶层业务键，再业务键 → `var:` ×（§6.6）。</summary>
        private static void ExpandMapOnStep(JObject step, bool inputs, params string[] mapNames)
        {
            foreach (var name in mapNames)
            {
                if (!(step[name] is JObject map))
                {
                    continue;
                }
                // Flattening first means bag entries get prefixed like top-level keys.
                FlattenBag(map, inputs ? "in" : "out");
                ExpandVarPrefix(map, inputs);
            }
        }

        private static void ExpandVarPrefix(JObject map, bool inputs)
        {
            var expanded = new JObject();
            // Prefixed and fixed keys keep their names and every other key gets var:, suffix
            // included: city.var becomes var:city.var, while summary.var stays as fixed.
            foreach (var prop in map.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                var key = prop.Name;
                string wireKey;
                if (key.StartsWith(VarKeyPrefix, StringComparison.Ordinal))
                {
                    wireKey = key;
                }
                else if (inputs ? IsFixedInputBase(key) : IsFixedOutputBase(key))
                {
                    wireKey = key;
                }
                else
                {
                    wireKey = VarKeyPrefix + key;
                }

                // A bare key and its prefixed form map to one wire key, so { x, var:x } throws
                // mixed_bind rather than losing a value.
                if (expanded.ContainsKey(wireKey))
                {
                    throw new ProgramSourceException("mixed_bind", $"Duplicate subprogram I/O key '{wireKey}' (from '{key}').");
                }
                expanded[wireKey] = prop.Value.DeepClone();
            }

            map.RemoveAll();
            foreach (var prop in expanded.Properties())
            {
                map[prop.Name] = prop.Value;
            }
        }
    }
}
