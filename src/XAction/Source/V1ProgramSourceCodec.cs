/*
 * Converts action programs between a native JSON form and a source form. The native form uses
 * Pascal-cased fields, numeric variable types and VarKey/Value parameter objects; the source form
 * uses renamed camel-case fields, named types and flat input bindings. FromNative renames fields
 * through the three field tables, gives steps without an ID a hashed export ID, then
 * canonicalizes. ToNative goes the other way: with a baseline it starts from a clone of the
 * baseline native tree and rewrites only the fields, steps, variables and parameters whose source
 * form differs from the baseline source. Baseline steps are found by step ID, variables by key and
 * subprograms by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Project;
using QuickerRpc.AgentModel.XAction.Proto;

namespace QuickerRpc.AgentModel.XAction.Source
{
    /// <summary>
    /// Holds no mutable state; the only static data are the three read-only field tables, so each
    /// call works on its own copies of the trees.
    /// </summary>
    public static class V1ProgramSourceCodec
    {
        /// <summary>
        /// Marks step IDs made up by ExportId; ToSteps uses it to keep these made-up IDs out of
        /// native output.
        /// </summary>
        private const string ExportIdPrefix = "qkrpc:";
        /// <summary>
        /// Each entry is "NativeName:sourceName". Keys not listed pass through under their own name
        /// in both directions.
        /// </summary>
        private static readonly Dictionary<string, string> ProgramFields = Fields(
            "Steps:steps", "Variables:variables", "SubPrograms:subPrograms",
            "PayloadType:payloadType", "LimitSingleInstance:limitSingleInstance", "SummaryExpression:summaryExpression",
            "Id:id", "Name:name", "Icon:icon", "Description:description", "CreateTimeUtc:createTimeUtc",
            "LastEditTimeUtc:lastEditTimeUtc", "IsLocalEdited:isLocalEdited", "TemplateId:templateId",
            "TemplateRevision:templateRevision", "UseServerVersion:useServerVersion", "IsProtected:isProtected",
            "SharedId:sharedId", "ShareTimeUtc:shareTimeUtc"
        );
        /// <summary>
        /// The source "key" is the step runner key, not the step ID, which is "stepId".
        /// </summary>
        private static readonly Dictionary<string, string> StepFields = Fields(
            "StepRunnerKey:key", "InputParams:inputs", "OutputParams:outputs", "IfSteps:ifSteps",
            "ElseSteps:elseSteps", "Note:note", "Disabled:disabled", "Collapsed:collapsed", "DelayMs:delayMs", "StepId:stepId"
        );
        /// <summary>
        /// Only the field name maps here; the type value itself is translated separately between
        /// numeric code and name.
        /// </summary>
        private static readonly Dictionary<string, string> VariableFields = Fields(
            "Id:id", "Key:key", "Type:varType", "DefaultValue:default", "Desc:desc", "IsLocked:isLocked",
            "SaveState:saveState", "Group:group", "CustomType:customType", "IsInput:isInput", "IsOutput:isOutput",
            "ParamName:paramName", "InputParamInfo:inputParamInfo", "OutputParamInfo:outputParamInfo", "TableDef:tableDef"
        );

        /// <summary>
        /// Produces the canonical source form of a native program; ToNative calls this on a
        /// baseline native program when no baseline source is given.
        /// </summary>
        public static JObject FromNative(JObject native)
        {
            if (native == null) throw new ArgumentNullException(nameof(native));
            // Round-trips the input through compact JSON text and LosslessProgramJson before
            // conversion, so later edits never touch the caller's object.
            var program = FromProgram(LosslessProgramJson.ParseObject(native.ToString(Newtonsoft.Json.Formatting.None), 256), "root");
            program = CawCanonicalizer.Canonicalize(program);
            // Checked across all branches and subprograms because the baseline step index in
            // ToNative is one flat dictionary keyed by step ID; blank IDs are allowed.
            RequireUnique(AllSteps(program), "stepId", "stepId", "step ID", true);
            return program;
        }

        public static JObject ToNative(JObject caw, JObject baselineNative = null, JObject baselineCaw = null)
        {
            if (caw == null) throw new ArgumentNullException("caw");
            // A given baseline source wins; otherwise one is derived from the baseline native
            // program, and with neither there is no baseline at all.
            var oldCaw = baselineCaw != null ? CawCanonicalizer.Canonicalize(baselineCaw)
                       : baselineNative == null ? null
                       : FromNative(baselineNative);
            var current = NormalizeForSave(caw, oldCaw);
            // An unchanged program returns the baseline native tree verbatim, so formatting and
            // unknown fields survive a no-op save.
            if (baselineNative != null && JToken.DeepEquals(current, oldCaw)) return (JObject)baselineNative.DeepClone();
            // Pascal-cases the baseline so later lookups of "Variables", "StepId", "InputParams"
            // or "VarKey" also find fields written in camel case.
            var old = baselineNative == null ? null : NormalizeNativeProgram(baselineNative);
            var index = new Dictionary<string, Tuple<JObject, JObject>>(StringComparer.Ordinal);
            // The index needs both trees; with only a baseline source, every step is converted
            // from scratch.
            if (old != null && oldCaw != null) CollectBaselineSteps(old, oldCaw, index);
            return ToProgram(current, old, oldCaw, index);
        }

        /// <summary>
        /// Runs the same canonicalization and ID checks as ToNative, so callers can store the exact
        /// source that ToNative would compare against.
        /// </summary>
        public static JObject NormalizeForSave(JObject caw, JObject baselineCaw = null)
        {
            if (caw == null) throw new ArgumentNullException("caw");
            var result = CawCanonicalizer.Canonicalize(caw);
            // Subprogram IDs must exist before ToProgram, which matches subprograms to their
            // baseline by id.
            ProgramSourceSubProgramIdentity.EnsureIds(result, baselineCaw);
            RequireUnique(AllSteps(result), "stepId", "stepId", "step ID", true);
            return result;
        }

        /// <summary>
        /// The path argument only feeds export IDs; nested subprograms get paths such as
        /// "root/sub/1".
        /// </summary>
        private static JObject FromProgram(JObject native, string path)
        {
            var result = Rename(native, ProgramFields);
            // Only the outermost program carries the schema marker.
            if (path == "root") result["$schema"] = ProgramSourceSchemas.ActionV1;
            result["variables"] = FromVariables(result["variables"] as JArray);
            result["steps"] = FromSteps(result["steps"] as JArray, path);
            var subs = result["subPrograms"] as JArray;
            // Non-object subprogram entries are copied as they are instead of failing.
            if (subs != null) result["subPrograms"] = new JArray(subs.Select((item, i) => item is JObject v ? FromProgram(v, path + "/sub/" + i) : item.DeepClone()));
            return result;
        }

        private static JArray FromVariables(JArray variables)
        {
            var result = new JArray();
            if (variables == null) return result;
            // Runs before the object check below and requires a non-blank key, read from native
            // "Key" first and "key" second.
            RequireUnique(variables.OfType<JObject>(), "Key", "key", "variable key");
            foreach (var item in variables)
            {
                var value = item as JObject;
                if (value == null) throw Invalid("Each native variable must be an object.");
                var copy = Rename(value, VariableFields);
                int type;
                // For example, code 1 becomes "number"; a value VarTypeCodec cannot parse stays as
                // it was.
                if (VarTypeCodec.TryParse(copy["varType"], out type)) copy["varType"] = TypeName(type);
                result.Add(copy);
            }
            return result;
        }

        private static JArray FromSteps(JArray steps, string path)
        {
            var result = new JArray();
            if (steps == null) return result;
            // Blank step IDs are allowed here because they are filled in below.
            RequireUnique(steps.OfType<JObject>(), "StepId", "stepId", "step ID", true);
            for (int i = 0; i < steps.Count; i++)
            {
                var value = steps[i] as JObject;
                if (value == null) throw Invalid("Each native step must be an object.");
                var copy = Rename(value, StepFields);
                // The hash input includes the position; for the second step in the then-branch of
                // the root's first step, the path is "root/0/then/step/1".
                if (string.IsNullOrWhiteSpace(copy.Value<string>("stepId"))) copy["stepId"] = ExportId(path + "/step/" + i, value);
                var inputs = copy["inputs"] as JObject;
                // Keys are decoded before FromInputs so source bindings use plain names, not
                // native escaped spellings.
                if (inputs != null) copy["inputs"] = FromInputs(DecodeNativeMapKeys(inputs));
                var outputs = copy["outputs"] as JObject;
                if (outputs != null) copy["outputs"] = DecodeNativeMapKeys(outputs);
                var thenSteps = copy["ifSteps"] as JArray; if (thenSteps != null) copy["ifSteps"] = FromSteps(thenSteps, path + "/" + i + "/then");
                var elseSteps = copy["elseSteps"] as JArray; if (elseSteps != null) copy["elseSteps"] = FromSteps(elseSteps, path + "/" + i + "/else");
                result.Add(copy);
            }
            return result;
        }

        /// <summary>
        /// Flattens each parameter to one binding. {"text":{"VarKey":"v"}} becomes
        /// {"text.var":"v"}, and {"n":{"Value":"5"}} becomes {"n":"5"}. A parameter with neither a
        /// var key nor a value gives null, and non-object parameters are copied as they are.
        /// </summary>
        private static JObject FromInputs(JObject inputs)
        {
            var result = new JObject();
            foreach (var property in inputs.Properties())
            {
                var value = property.Value as JObject;
                if (value != null)
                {
                    var key = value["VarKey"] ?? value["varKey"];
                    if (!string.IsNullOrEmpty(key != null ? key.Value<string>() : null)) result[property.Name + ".var"] = key.DeepClone();
                    else result[property.Name] = (value["Value"] ?? value["value"] ?? JValue.CreateNull()).DeepClone();
                }
                else result[property.Name] = property.Value.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// Carries the shared step index through the recursive CollectSteps calls by ref.
        /// </summary>
        private struct BaselineCollector { public Dictionary<string, Tuple<JObject, JObject>> index; }

        /// <summary>
        /// Handles the top-level program and each subprogram. oldNative and oldCaw are the matching
        /// baseline in native and source form, or null. All levels share one step index.
        /// </summary>
        private static JObject ToProgram(JObject current, JObject oldNative, JObject oldCaw, Dictionary<string, Tuple<JObject, JObject>> baselineSteps)
        {
            if (oldNative != null && JToken.DeepEquals(current, oldCaw)) return (JObject)oldNative.DeepClone();
            // Steps, variables and subprograms are skipped here and handled below; if unchanged,
            // they keep the baseline native values copied by MergeFields.
            var result = MergeFields(current, oldNative, oldCaw, ProgramFields, "steps", "variables", "subPrograms");
            if (oldNative == null || !JToken.DeepEquals(current["steps"], oldCaw?["steps"]))
                result["Steps"] = ToSteps(current["steps"] as JArray, baselineSteps);
            if (oldNative == null || !JToken.DeepEquals(current["variables"], oldCaw?["variables"]))
                result["Variables"] = ToVariables(current["variables"] as JArray, oldNative?["Variables"] as JArray, oldCaw?["variables"] as JArray);
            // Unchanged subprograms keep the baseline SubPrograms already in the result.
            if (oldNative != null && JToken.DeepEquals(current["subPrograms"], oldCaw?["subPrograms"])) return result;
            var subs = current["subPrograms"] as JArray;
            if (subs != null)
            {
                // Blank IDs are allowed; such subprograms find no baseline because Find returns
                // null for a blank id.
                RequireUnique(subs.OfType<JObject>(), "id", "id", "subprogram ID", true);
                var nativeSubs = oldNative?["SubPrograms"] as JArray;
                var cawSubs = oldCaw?["subPrograms"] as JArray;
                // Non-object entries are dropped here. Each subprogram is paired with its baseline
                // by id, not by position, so reordering keeps native details.
                result["SubPrograms"] = new JArray(subs.OfType<JObject>().Select(sub =>
                {
                    var id = sub.Value<string>("id");
                    return ToProgram(sub, Find(nativeSubs, "Id", id), Find(cawSubs, "id", id), baselineSteps);
                }));
            }
            else result.Remove("SubPrograms");
            return result;
        }

        /// <summary>
        /// Each step is paired with its baseline by step ID from the flat index, so a step moved
        /// into another branch or subprogram still finds its baseline native form.
        /// </summary>
        private static JArray ToSteps(JArray steps, Dictionary<string, Tuple<JObject, JObject>> baselineSteps)
        {
            var result = new JArray();
            if (steps == null) return result;
            RequireUnique(steps.OfType<JObject>(), "stepId", "stepId", "step ID", true);
            foreach (var item in steps)
            {
                var value = item as JObject;
                if (value == null) throw Invalid("Each step must be an object.");
                var stepId = value.Value<string>("stepId");
                Tuple<JObject, JObject> baseline;
                var matched = stepId != null && baselineSteps.TryGetValue(stepId, out baseline) ? baseline : null;
                var oldNative = matched?.Item1;
                var oldCaw = matched?.Item2;
                // A step whose source is unchanged reuses its baseline native step whole, nested
                // branches included.
                if (oldNative != null && JToken.DeepEquals(value, oldCaw)) { result.Add(oldNative.DeepClone()); continue; }
                var current = (JObject)value.DeepClone();
                // Expansion is applied to clones of both sides so the inputs and outputs
                // comparisons below see the same shape; value and oldCaw stay unexpanded for the
                // branch comparisons.
                ExpandSubProgram(current);
                var expandedOld = oldCaw == null ? null : (JObject)oldCaw.DeepClone();
                if (expandedOld != null) ExpandSubProgram(expandedOld);
                // These keys are excluded because they are written by the dedicated calls below,
                // and the subProgram sugar keys must not reach native output.
                var nativeStep = MergeFields(current, oldNative, expandedOld, StepFields, "inputs", "outputs", "ifSteps", "elseSteps", "subProgram", "subProgram.var");
                if (oldNative == null || !JToken.DeepEquals(current["inputs"], expandedOld?["inputs"]))
                    nativeStep["InputParams"] = ToInputs(current["inputs"] as JObject, oldNative?["InputParams"] as JObject, expandedOld?["inputs"] as JObject);
                SetOutputs(nativeStep, current["outputs"], oldNative?["OutputParams"] as JObject, expandedOld?["outputs"]);
                // Branches use the unexpanded source because ToSteps expands each nested step
                // itself.
                SetSteps(nativeStep, "IfSteps", value["ifSteps"] as JArray, oldCaw?["ifSteps"] as JArray, baselineSteps);
                SetSteps(nativeStep, "ElseSteps", value["elseSteps"] as JArray, oldCaw?["elseSteps"] as JArray, baselineSteps);
                // A made-up export ID goes back to the baseline's native StepId if it had one;
                // otherwise the StepId field is dropped.
                if (stepId != null && stepId.StartsWith(ExportIdPrefix, StringComparison.Ordinal))
                {
                    var originalId = oldNative?["StepId"];
                    if (originalId != null) nativeStep["StepId"] = originalId.DeepClone(); else nativeStep.Remove("StepId");
                }
                result.Add(nativeStep);
            }
            return result;
        }

        /// <summary>
        /// Rewrites only the changed bindings, starting from a clone of the baseline native
        /// parameters, so untouched parameters keep their native form.
        /// </summary>
        private static JObject ToInputs(JObject inputs, JObject nativeInputs, JObject oldInputs)
        {
            if (JToken.DeepEquals(inputs, oldInputs)) return nativeInputs == null ? new JObject() : (JObject)nativeInputs.DeepClone();
            var result = nativeInputs == null ? new JObject() : (JObject)nativeInputs.DeepClone();
            var current = inputs ?? new JObject();
            var old = oldInputs ?? new JObject();
            // Groups "x", "x.var" and "x.file" under the logical key "x", taking keys from both
            // sides so deleted bindings are seen.
            foreach (var logicalKey in current.Properties().Select(p => InputBase(p.Name)).Concat(old.Properties().Select(p => InputBase(p.Name))).Distinct(StringComparer.Ordinal))
            {
                var currentBinding = Binding(current, logicalKey);
                var oldBinding = Binding(old, logicalKey);
                if (JToken.DeepEquals(currentBinding, oldBinding)) continue;
                // Reuses the baseline's escaped native spelling of the key; a new key is written
                // as is.
                var nativeKey = NativeMapKey(nativeInputs, logicalKey);
                // A binding removed from the source removes the native parameter.
                if (currentBinding.Count == 0)
                {
                    result.Remove(nativeKey);
                    continue;
                }
                // File bindings have no native form and must be resolved to a value or variable
                // first.
                if (current[logicalKey + ".file"] != null) throw new ProgramSourceException("source_file_unresolved", "Resolve file binding before compiling: " + logicalKey);
                var parameter = result[nativeKey] as JObject;
                parameter = parameter == null ? new JObject() : (JObject)parameter.DeepClone();
                // Lowercase duplicates from the baseline are dropped so only VarKey and Value
                // remain.
                parameter.Remove("varKey");
                parameter.Remove("value");
                var variable = current[logicalKey + ".var"];
                if (variable != null)
                {
                    parameter["VarKey"] = variable.DeepClone();
                    // Switching from a literal to a variable clears the old literal; keeping a
                    // variable leaves Value untouched.
                    if (old[logicalKey + ".var"] == null) parameter["Value"] = string.Empty;
                }
                else
                {
                    // Switching from a variable to a literal clears VarKey; a missing literal
                    // becomes an empty string.
                    if (old[logicalKey + ".var"] != null) parameter["VarKey"] = string.Empty;
                    parameter["Value"] = current[logicalKey]?.DeepClone() ?? new JValue(string.Empty);
                }
                // Native values are text, so other JSON values are stored as compact JSON: 5
                // becomes "5", true becomes "true", and [1,2] becomes "[1,2]".
                var valueType = parameter["Value"]?.Type;
                if (valueType.HasValue && valueType != JTokenType.String && valueType != JTokenType.Null)
                    parameter["Value"] = parameter["Value"].ToString(Newtonsoft.Json.Formatting.None);
                result[nativeKey] = parameter;
            }
            return result;
        }

        /// <summary>
        /// Pairs each variable with its baseline by key and reuses the baseline native entry when
        /// the source is unchanged.
        /// </summary>
        private static JArray ToVariables(JArray variables, JArray nativeVariables, JArray cawVariables)
        {
            var result = new JArray();
            if (variables == null) return result;
            // Unlike steps, blank variable keys are rejected.
            RequireUnique(variables.OfType<JObject>(), "key", "key", "variable key");
            foreach (var item in variables)
            {
                var value = item as JObject;
                if (value == null) throw Invalid("Each variable must be an object.");
                var key = value.Value<string>("key");
                var oldNative = Find(nativeVariables, "Key", key);
                var oldCaw = Find(cawVariables, "key", key);
                if (oldNative != null && JToken.DeepEquals(value, oldCaw)) { result.Add(oldNative.DeepClone()); continue; }
                var merged = MergeFields(value, oldNative, oldCaw, VariableFields);
                // MergeFields has copied the type name text into "Type" and any "type" field
                // verbatim, so a changed or new variable needs its numeric code written back.
                if (!JToken.DeepEquals(value["varType"], oldCaw?["varType"]) || oldNative == null)
                {
                    int type;
                    // Accepts "varType" first and "type" second; a name or code VarTypeCodec
                    // cannot parse aborts the conversion.
                    if (!VarTypeCodec.TryParse(value["varType"] ?? value["type"], out type)) throw Invalid("Unknown variable type for " + key);
                    merged["Type"] = type;
                    merged.Remove("type");
                }
                result.Add(merged);
            }
            return result;
        }

        /// <summary>
        /// Maps source fields back to native names on top of a clone of the baseline native object.
        /// Keys in special are left for the caller to write, and the schema marker is never copied.
        /// </summary>
        private static JObject MergeFields(JObject current, JObject oldNative, JObject oldCaw, Dictionary<string, string> names, params string[] special)
        {
            var result = oldNative == null ? new JObject() : (JObject)oldNative.DeepClone();
            var specialSet = new HashSet<string>(special, StringComparer.Ordinal) { "$schema" };
            foreach (var key in current.Properties().Select(p => p.Name).Concat(oldCaw?.Properties().Select(p => p.Name) ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal))
            {
                // With a baseline native object, only keys whose source value differs from the
                // baseline source are written; a key removed from the source is removed from native
                // output.
                if (specialSet.Contains(key) || (oldNative != null && JToken.DeepEquals(current[key], oldCaw?[key]))) continue;
                // Reverse lookup by source name: "default" becomes "DefaultValue", while an
                // unlisted key such as "foo" is written as "foo".
                var nativeKey = names.FirstOrDefault(pair => pair.Value == key).Key ?? key;
                if (current[key] != null) result[nativeKey] = current[key].DeepClone(); else result.Remove(nativeKey);
            }
            // Removes a "$schema" carried over from the baseline native clone.
            result.Remove("$schema");
            return result;
        }

        /// <summary>
        /// Rewrites a then or else branch only when its source differs from the baseline source.
        /// </summary>
        private static void SetSteps(JObject target, string key, JArray current, JArray old, Dictionary<string, Tuple<JObject, JObject>> baselineSteps)
        {
            // When unchanged, the branch the target already holds, from the baseline native clone,
            // stays.
            if (JToken.DeepEquals(current, old)) return;
            if (current == null) target.Remove(key); else target[key] = ToSteps(current, baselineSteps);
        }

        /// <summary>
        /// Only subprogram steps change: bare keys become var bindings and the module target goes
        /// into the inputs, in place.
        /// </summary>
        private static void ExpandSubProgram(JObject step)
        {
            if (!ProgramSourceSubProgramIoFold.IsSubProgramStep(step)) return;
            ProgramSourceSubProgramIoFold.ExpandBareKeysToVarPrefixInPlace(step);
            ProgramSourceSubProgramStepSugar.InjectModuleTargetIntoInputParams(step);
        }

        /// <summary>
        /// When unchanged, leaves the baseline outputs; object keys go back to the baseline's
        /// escaped native spelling, and other values are copied.
        /// </summary>
        private static void SetOutputs(JObject target, JToken current, JObject native, JToken old)
        {
            if (JToken.DeepEquals(current, old)) return;
            if (current == null) { target.Remove("OutputParams"); return; }
            var obj = current as JObject;
            if (obj != null) target["OutputParams"] = new JObject(obj.Properties().Select(property => new JProperty(NativeMapKey(native, property.Name), property.Value.DeepClone())));
            else target["OutputParams"] = current.DeepClone();
        }

        /// <summary>
        /// Turns escaped proto map keys into plain names; two native keys that decode to the same
        /// name are rejected.
        /// </summary>
        private static JObject DecodeNativeMapKeys(JObject map)
        {
            var result = new JObject();
            foreach (var property in map.Properties())
            {
                var name = ProtoMapKeyEscaping.Decode(property.Name);
                if (result.ContainsKey(name)) throw Invalid("Ambiguous native parameter aliases for " + name);
                result[name] = property.Value.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// Finds the baseline property whose decoded name equals key and returns its raw name; with
        /// no match the key is used as given, and more than one match throws.
        /// </summary>
        private static string NativeMapKey(JObject map, string key)
        {
            var matches = map == null ? null : map.Properties().Where(property => ProtoMapKeyEscaping.Decode(property.Name) == key).ToArray();
            if (matches?.Length > 1) throw Invalid("Ambiguous native parameter aliases for " + key);
            return matches?.FirstOrDefault()?.Name ?? key;
        }

        /// <summary>
        /// Collects every form of one logical input. For key "text" and inputs
        /// {"text.var":"v","other":1}, it returns {"text.var":"v"}.
        /// </summary>
        private static JObject Binding(JObject inputs, string key)
        {
            var result = new JObject();
            foreach (var suffix in new[] { "", ".var", ".file" }) { var value = inputs[key + suffix]; if (value != null) result[key + suffix] = value.DeepClone(); }
            return result;
        }

        /// <summary>
        /// Strips one binding suffix: "path.var" and "path.file" both give "path"; other keys
        /// return unchanged.
        /// </summary>
        private static string InputBase(string key) { return key.EndsWith(".var", StringComparison.Ordinal) ? key.Substring(0, key.Length - 4) : key.EndsWith(".file", StringComparison.Ordinal) ? key.Substring(0, key.Length - 5) : key; }
        /// <summary>
        /// Renames native keys to source names; unlisted keys keep their name.
        /// </summary>
        private static JObject Rename(JObject value, Dictionary<string, string> names)
        {
            var result = new JObject();
            foreach (var property in value.Properties())
            {
                var native = NativeField(property.Name, names);
                var key = native.Key == null ? property.Name : native.Value;
                // Two spellings of one field, such as "StepRunnerKey" and "stepRunnerKey", collide
                // here and abort the conversion.
                if (result.ContainsKey(key)) throw Invalid("Ambiguous native aliases for " + key);
                result[key] = property.Value.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// Accepts the native name, the source name or the native name with a lowercased first
        /// letter. For "StepRunnerKey:key" that is "StepRunnerKey", "key" or "stepRunnerKey"; no
        /// match returns a pair whose Key is null.
        /// </summary>
        private static KeyValuePair<string, string> NativeField(string name, Dictionary<string, string> names)
        {
            return names.FirstOrDefault(pair => name == pair.Key || name == pair.Value || name == char.ToLowerInvariant(pair.Key[0]) + pair.Key.Substring(1));
        }

        /// <summary>
        /// Like Rename but toward native Pascal names, using the same three accepted spellings.
        /// </summary>
        private static JObject ToPascal(JObject value, Dictionary<string, string> names)
        {
            var result = new JObject();
            foreach (var property in value.Properties())
            {
                var native = NativeField(property.Name, names);
                var key = native.Key ?? property.Name;
                if (result.ContainsKey(key)) throw Invalid("Ambiguous native aliases for " + key);
                result[key] = property.Value.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// Puts baseline native steps into one spelling: Pascal keys at every nesting level, and
        /// parameter "varKey"/"value" moved to "VarKey"/"Value". When both spellings exist, the
        /// Pascal one wins.
        /// </summary>
        internal static JArray NormalizeNativeSteps(JArray items)
        {
            return new JArray(items.Select(item =>
            {
                var value = item as JObject; if (value == null) return item.DeepClone();
                var result = ToPascal(value, StepFields);
                var then = result["IfSteps"] as JArray; if (then != null) result["IfSteps"] = NormalizeNativeSteps(then);
                var elseSteps = result["ElseSteps"] as JArray; if (elseSteps != null) result["ElseSteps"] = NormalizeNativeSteps(elseSteps);
                var inputs = result["InputParams"] as JObject;
                if (inputs != null)
                {
                    foreach (var property in inputs.Properties())
                    {
                        var parameter = property.Value as JObject; if (parameter == null) continue;
                        // These edits change only the copies made by ToPascal, never the caller's
                        // baseline.
                        var varKey = parameter["varKey"]; if (varKey != null && parameter["VarKey"] == null) parameter["VarKey"] = varKey.DeepClone();
                        var nativeValue = parameter["value"]; if (nativeValue != null && parameter["Value"] == null) parameter["Value"] = nativeValue.DeepClone();
                        parameter.Remove("varKey"); parameter.Remove("value");
                    }
                }
                return result;
            }));
        }

        /// <summary>
        /// Normalizes a whole native program, including variables and nested subprograms, so
        /// ToProgram can read the baseline by Pascal names.
        /// </summary>
        private static JObject NormalizeNativeProgram(JObject value)
        {
            var result = ToPascal(value, ProgramFields);
            var steps = result["Steps"] as JArray;
            if (steps != null) result["Steps"] = NormalizeNativeSteps(steps);
            var variables = result["Variables"] as JArray;
            if (variables != null) result["Variables"] = new JArray(variables.Select(variable => variable is JObject v ? ToPascal(v, VariableFields) : variable.DeepClone()));
            var subs = result["SubPrograms"] as JArray;
            if (subs != null) result["SubPrograms"] = new JArray(subs.Select(sub => sub is JObject v ? NormalizeNativeProgram(v) : sub.DeepClone()));
            return result;
        }

        /// <summary>
        /// Splits each "Native:source" pair on ':'; a repeated native name throws from
        /// ToDictionary.
        /// </summary>
        private static Dictionary<string, string> Fields(params string[] fields) { return fields.Select(f => f.Split(':')).ToDictionary(parts => parts[0], parts => parts[1], StringComparer.Ordinal); }
        /// <summary>
        /// Returns null for a blank value or missing array; SingleOrDefault throws if two entries
        /// share the value.
        /// </summary>
        private static JObject Find(JArray items, string key, string value)
        {
            return string.IsNullOrWhiteSpace(value) || items == null ? null : items.OfType<JObject>().SingleOrDefault(item => string.Equals(item.Value<string>(key), value, StringComparison.Ordinal));
        }

        /// <summary>
        /// Yields the program's steps, then each subprogram's steps in array order.
        /// </summary>
        private static IEnumerable<JObject> AllSteps(JObject program)
        {
            foreach (var step in FlattenSteps(program["steps"] as JArray)) yield return step;
            var subs = program["subPrograms"] as JArray;
            if (subs != null) foreach (var sub in subs.OfType<JObject>()) foreach (var step in AllSteps(sub)) yield return step;
        }

        /// <summary>
        /// Pre-order walk: each step, then its then-branch, then its else-branch, at any depth.
        /// </summary>
        internal static IEnumerable<JObject> FlattenSteps(JArray steps)
        {
            if (steps == null) yield break;
            foreach (var step in steps.OfType<JObject>())
            {
                yield return step;
                foreach (var child in FlattenSteps(step["ifSteps"] as JArray)) yield return child;
                foreach (var child in FlattenSteps(step["elseSteps"] as JArray)) yield return child;
            }
        }

        /// <summary>
        /// Builds the step-ID index from a baseline native program and its source form. Steps are
        /// paired by array position and subprograms by index, stopping at the shorter array. A step
        /// ID seen twice throws, and steps without an ID are skipped, though their branches are
        /// still walked.
        /// </summary>
        private static void CollectBaselineSteps(JObject native, JObject caw, Dictionary<string, Tuple<JObject, JObject>> index) { var collector = new BaselineCollector { index = index }; CollectSteps(native["Steps"] as JArray, caw["steps"] as JArray, ref collector); var nativeSubs = native["SubPrograms"] as JArray; var cawSubs = caw["subPrograms"] as JArray; if (cawSubs != null && nativeSubs != null) for (int i = 0; i < cawSubs.Count && i < nativeSubs.Count; i++) { var cawSub = cawSubs[i] as JObject; var nativeSub = nativeSubs[i] as JObject; if (cawSub != null && nativeSub != null) CollectBaselineSteps(nativeSub, cawSub, collector.index); } }
        private static void CollectSteps(JArray originals, JArray exported, ref BaselineCollector collector)
        {
            if (originals == null || exported == null) return;
            for (int i = 0; i < exported.Count && i < originals.Count; i++)
            {
                var original = originals[i] as JObject; if (original == null) continue;
                var item = exported[i] as JObject; if (item == null) continue;
                var stepId = item.Value<string>("stepId");
                if (!string.IsNullOrWhiteSpace(stepId))
                {
                    if (collector.index.ContainsKey(stepId)) throw Invalid("Duplicate baseline step ID: " + stepId);
                    collector.index.Add(stepId, Tuple.Create(original, item));
                }
                CollectSteps(original["IfSteps"] as JArray, item["ifSteps"] as JArray, ref collector);
                CollectSteps(original["ElseSteps"] as JArray, item["elseSteps"] as JArray, ref collector);
            }
        }

        /// <summary>
        /// Reads nativeKey first and sourceKey second; blank values throw unless allowEmpty, and a
        /// value seen twice always throws.
        /// </summary>
        private static void RequireUnique(IEnumerable<JObject> items, string nativeKey, string sourceKey, string label, bool allowEmpty = false)
        {
            var values = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                var value = item.Value<string>(nativeKey) ?? item.Value<string>(sourceKey);
                if (string.IsNullOrWhiteSpace(value)) { if (!allowEmpty) throw Invalid("Missing " + label + "."); continue; }
                if (!values.Add(value)) throw Invalid("Duplicate " + label + ": " + value);
            }
        }

        /// <summary>
        /// Made-up step ID: SHA-256 of the path and the step's compact JSON, then the first 24 hex
        /// digits in lowercase after the prefix. Both the position and the content shape the ID, so
        /// the same step at the same place exports the same ID each time.
        /// </summary>
        private static string ExportId(string path, JObject step)
        {
            using (var sha = SHA256.Create()) return ExportIdPrefix + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path + "\n" + step.ToString(Newtonsoft.Json.Formatting.None)))).Replace("-", string.Empty).Substring(0, 24).ToLowerInvariant();
        }

        /// <summary>
        /// Maps native type codes to source names; codes not listed, such as 5, stay numeric.
        /// </summary>
        private static JToken TypeName(int type)
        {
            switch (type)
            {
                case 0: return new JValue("text");
                case 1: return new JValue("number");
                case 2: return new JValue("boolean");
                case 3: return new JValue("image");
                case 4: return new JValue("list");
                case 6: return new JValue("datetime");
                case 9: return new JValue("enum");
                case 10: return new JValue("dict");
                case 12: return new JValue("integer");
                case 13: return new JValue("table");
                case 98: return new JValue("object");
                case 99: return new JValue("any");
                default: return new JValue((long)type);
            }
        }
        /// <summary>
        /// Every format error shares the "caw_invalid" code; unresolved file bindings use their own
        /// code.
        /// </summary>
        private static ProgramSourceException Invalid(string message) { return new ProgramSourceException("caw_invalid", message); }
    }
}
