/*
 * Converts program JSON between a compact editor form, where a step is a single property such as {
 * "log": "hi" }, and the canonical form with key, inputs and outputs. DesugarInPlace walks the
 * steps array, the ifSteps and elseSteps lists of each step, and every object in subPrograms,
 * replacing each bare call with its expanded canonical object. ResugarInPlace walks the same
 * structure the other way and collapses steps that hold nothing but key, inputs and outputs. Both
 * edit the passed JObject in place by swapping array elements. The static tables of reserved words
 * and primary input and output names drive both directions, and an optional catalog lets decode
 * reject a >> that would bind an output the runner does not have.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Catalog;

namespace QuickerRpc.AgentModel.XAction.Source
{
    /// <summary>
    /// Editor-only sugar: bare step calls <c>- name: …</c> for <c>sys:name</c> runners
    /// and primary-input scalars for <c>sys:comment|sys:log|sys:notify</c> on canonical wire.
    /// </summary>
    public static class ProgramSourceStepCallSugar
    {
        /// <summary>
        /// Prepended to a bare call name by TryResolveRunnerKey and stripped again by
        /// TryDeriveShortName, so only sys: runners have a short form.
        /// </summary>
        private const string SysPrefix = "sys:";

        /// <summary>Canonical runner key for the each loop.</summary>
        internal const string EachRunnerKey = SysPrefix + "each";

        /// <summary>
        /// Names that are step fields or control words and so are never read or written as a bare
        /// runner name. The ordinal comparer makes the match case-sensitive, so "Note" is not
        /// reserved and would resolve to runner "sys:Note".
        /// </summary>
        private static readonly HashSet<string> ReservedStepKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "key", "inputs", "outputs", "ifSteps", "elseSteps", "note", "disabled", "collapsed",
            "delayMs", "stepId", "if", "then", "else", "else if", "loopSteps", "subProgram",
        };

        /// <summary>Runner key -> catalog <c>BindOutput</c> output name (decode: <c>&gt;&gt;</c>; scripts may use <c>outputs</c>).</summary>
        private static readonly Dictionary<string, string> PrimaryOutputKey = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sys:GenTempFilePath"] = "filePath",
            ["sys:ai"] = "result",
            ["sys:aiChat"] = "result",
            ["sys:aiClassify"] = "categoryKey",
            ["sys:aiExtract"] = "resultObject",
            ["sys:aiText"] = "result",
            ["sys:aiVision"] = "result",
            ["sys:automationScript"] = "result",
            ["sys:basic-ocr"] = "content",
            ["sys:dictOperations"] = "value",
            ["sys:download"] = "savedPath",
            ["sys:everythingsearch"] = "pathList",
            ["sys:getFolderPath"] = "path",
            ["sys:imgProcess"] = "result",
            ["sys:jsscript"] = "return",
            ["sys:longScreenshot"] = "img",
            ["sys:numCompare"] = "value",
            ["sys:readQrCode"] = "code",
            ["sys:screenCapture"] = "img",
            ["sys:selectFolder"] = "path",
            ["sys:strCompare"] = "value",
            ["sys:tempImgBed"] = "url",
            ["sys:tempcloudstore"] = "url",
            ["sys:translation"] = "resultText",
            ["sys:whiteboard"] = "result",
            ["sys:reactui"] = "result",
        };

        /// <summary>Planning-only step keys whose primary input is an unnamed scalar.</summary>
        private static readonly Dictionary<string, string> PrimaryInputKey = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sys:comment"] = "note",
            ["sys:log"] = "message",
            ["sys:notify"] = "msg",
        };

        /// <summary>
        /// Read-only views over the same two tables for other code in this assembly, so lookups
        /// there agree with expansion and collapse here.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> PrimaryInputKeys => PrimaryInputKey;
        internal static IReadOnlyDictionary<string, string> PrimaryOutputKeys => PrimaryOutputKey;

        /// <summary>
        /// Without a catalog, &gt;&gt; maps to the PrimaryOutputKey entry or to "output" with no
        /// check that the runner has that output.
        /// </summary>
        public static void DesugarInPlace(JObject root)
        {
            DesugarInPlace(root, catalog: null);
        }

        /// <summary>
        /// A missing or non-array steps or subPrograms value is skipped silently. Each sub-program
        /// is itself a full program object and is handled recursively with the same catalog.
        /// </summary>
        public static void DesugarInPlace(JObject root, StepRunnerCatalog catalog)
        {
            if (root["steps"] is JArray steps)
            {
                DesugarSteps(steps, catalog);
            }

            if (root["subPrograms"] is JArray subPrograms)
            {
                foreach (var sub in subPrograms.OfType<JObject>())
                {
                    DesugarInPlace(sub, catalog);
                }
            }
        }

        /// <summary>
        /// Resugar takes no catalog, so the primary output name used to form &gt;&gt; comes only
        /// from PrimaryOutputKey or the "output" fallback.
        /// </summary>
        public static void ResugarInPlace(JObject root)
        {
            if (root["steps"] is JArray steps)
            {
                ResugarSteps(steps);
            }

            if (root["subPrograms"] is JArray subPrograms)
            {
                foreach (var sub in subPrograms.OfType<JObject>())
                {
                    ResugarInPlace(sub);
                }
            }
        }

        /// <summary>
        /// An index loop is used so a bare call can be replaced in the array. Entries that are not
        /// objects are left unchanged.
        /// </summary>
        private static void DesugarSteps(JArray steps, StepRunnerCatalog catalog)
        {
            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i] is not JObject step)
                {
                    continue;
                }

                if (TryDesugarCall(step, catalog, out var expanded))
                {
                    steps[i] = expanded;
                    // Continuing with the expanded object means its child lists are visited,
                    // including the ifSteps built from an each step's then or loopSteps, so nested
                    // bare calls inside those are also expanded.
                    step = expanded;
                }

                if (step["ifSteps"] is JArray ifSteps)
                {
                    DesugarSteps(ifSteps, catalog);
                }

                if (step["elseSteps"] is JArray elseSteps)
                {
                    DesugarSteps(elseSteps, catalog);
                }
            }
        }

        /// <summary>
        /// Child lists are handled before the parent is considered. A step that holds ifSteps or
        /// elseSteps is never collapsed by TryResugarCall, so only its nested lists change.
        /// </summary>
        private static void ResugarSteps(JArray steps)
        {
            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i] is not JObject step)
                {
                    continue;
                }

                if (step["ifSteps"] is JArray ifSteps)
                {
                    ResugarSteps(ifSteps);
                }

                if (step["elseSteps"] is JArray elseSteps)
                {
                    ResugarSteps(elseSteps);
                }

                if (TryResugarCall(step, out var sugared))
                {
                    steps[i] = sugared;
                }
            }
        }

        /// <summary>
        /// A step counts as a bare call only when it has no key or if property, has exactly one
        /// property, and that property's name is not reserved. For example, { "log": "hi" } becomes
        /// key "sys:log" with inputs { "message": "hi" }. In every other case the step is returned
        /// unchanged with false.
        /// </summary>
        private static bool TryDesugarCall(JObject step, StepRunnerCatalog catalog, out JObject wire)
        {
            wire = step;
            if (step["key"] != null || step["if"] != null)
            {
                return false;
            }

            if (step.Count != 1)
            {
                return false;
            }

            var prop = step.Properties().First();
            if (ReservedStepKeys.Contains(prop.Name))
            {
                return false;
            }

            if (!TryResolveRunnerKey(prop.Name, out var runnerKey))
            {
                return false;
            }

            wire = ExpandCall(runnerKey, prop.Value, sourceStep: step, catalog);
            return true;
        }

        /// <summary>Expand a step call value to canonical <c>key</c>/<c>inputs</c>/<c>outputs</c> wire (no sugar bare form).</summary>
        internal static JObject ExpandStepCall(string runnerKey, JToken value, JObject sourceStep, StepRunnerCatalog catalog)
        {
            return ExpandCall(runnerKey, value, sourceStep, catalog);
        }

        /// <summary>
        /// A null value gives just the key. A scalar is allowed only for runners listed in
        /// PrimaryInputKey. In a mapping, &gt;&gt; binds the primary output, outputs gives an
        /// explicit output map, then or loopSteps supplies the each body, and every other property
        /// becomes an input.
        /// </summary>
        private static JObject ExpandCall(string runnerKey, JToken value, JObject sourceStep, StepRunnerCatalog catalog)
        {
            var result = new JObject { ["key"] = runnerKey };
            // Carrying the source location over means later errors about the canonical step can
            // still cite the editor line.
            CopyLocation(sourceStep, result);

            if (value == null || value.Type == JTokenType.Null)
            {
                return result;
            }

            if (IsPlainScalar(value))
            {
                if (!PrimaryInputKey.TryGetValue(runnerKey, out var inputKey))
                {
                    throw new ProgramSourceException("unknown_sugar",
                        $"Step call '{runnerKey}' value must be a mapping or null.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
                }

                result["inputs"] = new JObject { [inputKey] = value.DeepClone() };
                return result;
            }

            if (value is not JObject body)
            {
                throw new ProgramSourceException("unknown_sugar",
                    $"Step call '{runnerKey}' value must be a mapping, null, or primary-input scalar.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
            }

            JObject bindOutputs = null;
            JObject inputs = null;
            // This is checked up front because AttachEachBodyList only sees a clash once the first
            // list has stored a non-empty ifSteps. Without it, then: [] together with loopSteps:
            // [...] would pass.
            if (string.Equals(runnerKey, EachRunnerKey, StringComparison.Ordinal) && body["then"] != null && body["loopSteps"] != null)
            {
                throw new ProgramSourceException("unknown_sugar",
                    "each cannot set both then and loopSteps." + ProgramSourceLocations.FormatStepContext(sourceStep));
            }
            foreach (var prop in body.Properties())
            {
                if (prop.Name == ">>")
                {
                    // The mix with outputs is caught in both orders: a non-empty outputs seen
                    // first makes Count above zero here, and an outputs seen after >> finds
                    // bindOutputs already set.
                    if (bindOutputs == null)
                    {
                        bindOutputs = new JObject();
                    }
                    if (bindOutputs.Count > 0)
                    {
                        throw new ProgramSourceException("mixed_bind",
                            $"Step '{runnerKey}' cannot mix >> with outputs.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
                    }
                    // For example, screenCapture: { ">>": "shot" } resolves to the output "img"
                    // and yields outputs { "img": "shot" }. The call throws when the catalog lists
                    // outputs that do not include the declared name.
                    var arrowOut = ResolveDecodePrimaryOutputKey(runnerKey, prop.Value, sourceStep, catalog);
                    bindOutputs[arrowOut] = prop.Value.DeepClone();
                }
                else if (prop.Name == "outputs")
                {
                    if (prop.Value is not JObject outMap)
                    {
                        throw new ProgramSourceException("caw_invalid",
                            $"Step '{runnerKey}' outputs must be a mapping.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
                    }
                    if (bindOutputs != null)
                    {
                        throw new ProgramSourceException("mixed_bind",
                            $"Step '{runnerKey}' cannot mix >> with outputs.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
                    }
                    bindOutputs = (JObject)outMap.DeepClone();
                }
                else if (prop.Name is "then" or "loopSteps")
                {
                    AttachEachBodyList(result, runnerKey, prop.Name, prop.Value, sourceStep);
                }
                else
                {
                    // Any name that is not a sugar word, including unknown ones, is passed through
                    // as an input with its value copied as is.
                    inputs ??= new JObject();
                    inputs[prop.Name] = prop.Value.DeepClone();
                }
            }

            // Empty maps are left off, so a body holding only then or loopSteps yields key plus
            // ifSteps.
            if (inputs != null && inputs.Count > 0)
            {
                result["inputs"] = inputs;
            }

            if (bindOutputs != null && bindOutputs.Count > 0)
            {
                result["outputs"] = bindOutputs;
            }

            return result;
        }

        private static void CopyLocation(JObject from, JObject to)
        {
            // Nothing is annotated when the source step carries no location.
            if (ProgramSourceLocations.TryGet(from) is { } loc)
            {
                ProgramSourceLocations.Annotate(to, loc.LineNumber, loc.LineText);
            }
        }

        /// <summary>
        /// For example, { key: "sys:notify", inputs: { msg: "done" } } becomes { "notify": "done"
        /// }. On any failure sugared stays the original step and the caller keeps it.
        /// </summary>
        private static bool TryResugarCall(JObject step, out JObject sugared)
        {
            sugared = step;
            var key = step.Value<string>("key");
            // sys:if and the sub-program runner are excluded, and the latter is compared
            // case-insensitively.
            if (string.IsNullOrEmpty(key) || string.Equals(key, "sys:if", StringComparison.Ordinal)
                || string.Equals(key, ProgramSourceSubProgramIoFold.SubProgramRunnerKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only resugar when the step has no modifier keys unsupported by the sugar body.
            foreach (var reserved in new[] { "note", "disabled", "collapsed", "delayMs", "stepId", "ifSteps", "elseSteps" })
            {
                if (step[reserved] != null)
                {
                    return false;
                }
            }

            foreach (var prop in step.Properties())
            {
                switch (prop.Name)
                {
                    case "key":
                    case "inputs":
                    case "outputs":
                        break;
                    default:
                        return false;
                }
            }

            var body = new JObject();
            if (step["inputs"] is JObject inputs)
            {
                // The control input is dropped from the body only when
                // ProgramSourceControlImplication finds branches for this key and CanOmit accepts
                // the inputs. Its name is then matched case-insensitively.
                var controlKey = ProgramSourceControlImplication.TryGet(key) is { } controlBranches
                    && ProgramSourceControlImplication.CanOmit(controlBranches, inputs)
                        ? controlBranches.ControlKey : null;
                foreach (var prop in inputs.Properties())
                {
                    // Inputs with these names would be read back by ExpandCall as output bindings
                    // or each bodies instead of inputs, so such steps keep the canonical form.
                    if (prop.Name == ">>" || prop.Name == "outputs" || prop.Name == "then" || prop.Name == "loopSteps")
                    {
                        return false;
                    }
                    if (controlKey != null && string.Equals(prop.Name, controlKey, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    body[prop.Name] = prop.Value.DeepClone();
                }
            }

            // An empty outputs map is dropped. One entry matching the primary name becomes >>, for
            // example sys:download with { savedPath: "p" } gives ">>": "p". Any other single entry
            // or several entries stay as an outputs mapping.
            if (step["outputs"] is JObject outputs)
            {
                if (outputs.Count == 1)
                {
                    var only = outputs.Properties().First();
                    var primaryName = GetPrimaryOutputKey(key);
                    if (string.Equals(only.Name, primaryName, StringComparison.Ordinal))
                    {
                        body[">>"] = only.Value.DeepClone();
                    }
                    else
                    {
                        body["outputs"] = outputs.DeepClone();
                    }
                }
                else if (outputs.Count > 1)
                {
                    body["outputs"] = outputs.DeepClone();
                }
            }

            // The short name is derived only after the body is built. It fails for keys without
            // the sys: prefix, keys with a further colon after it, or a name that is reserved,
            // such as sys:note.
            if (!TryDeriveShortName(key, out var shortName))
            {
                return false;
            }

            sugared = new JObject { [shortName] = CollapseCallBody(key, body) };
            return true;
        }

        /// <summary>Convenience view when a canonical <c>sys:each</c> step may be written as <c>each:</c> with its <c>ifSteps</c> as <c>then</c>.</summary>
        internal static bool TryResugarEachWithThen(JObject step, out JObject sugared)
        {
            // Unlike TryResugarCall, this accepts ifSteps and emits them as then. It requires a
            // non-empty list, does no control-input omission, and always yields a mapping rather
            // than a scalar. Decoding that mapping puts the list back into ifSteps through
            // AttachEachBodyList.
            sugared = step;
            if (!string.Equals(step.Value<string>("key"), EachRunnerKey, StringComparison.Ordinal))
            {
                return false;
            }

            if (step["ifSteps"] is not JArray thenSteps || thenSteps.Count == 0)
            {
                return false;
            }

            // Only resugar when the step has no modifier keys unsupported by the sugar body.
            foreach (var reserved in new[] { "note", "disabled", "collapsed", "delayMs", "stepId", "elseSteps" })
            {
                if (step[reserved] != null)
                {
                    return false;
                }
            }

            foreach (var prop in step.Properties())
            {
                switch (prop.Name)
                {
                    case "key":
                    case "inputs":
                    case "outputs":
                    case "ifSteps":
                        break;
                    default:
                        return false;
                }
            }

            var body = new JObject();
            if (step["inputs"] is JObject inputs)
            {
                foreach (var prop in inputs.Properties())
                {
                    if (prop.Name == ">>" || prop.Name == "outputs" || prop.Name == "then" || prop.Name == "loopSteps")
                    {
                        return false;
                    }
                    body[prop.Name] = prop.Value.DeepClone();
                }
            }

            if (step["outputs"] is JObject outputs)
            {
                if (outputs.Count == 1)
                {
                    var only = outputs.Properties().First();
                    var primaryName = GetPrimaryOutputKey(EachRunnerKey);
                    if (string.Equals(only.Name, primaryName, StringComparison.Ordinal))
                    {
                        body[">>"] = only.Value.DeepClone();
                    }
                    else
                    {
                        body["outputs"] = outputs.DeepClone();
                    }
                }
                else if (outputs.Count > 1)
                {
                    body["outputs"] = outputs.DeepClone();
                }
            }

            // The list is copied as is, and nested steps inside it are not resugared here.
            body["then"] = thenSteps.DeepClone();
            sugared = new JObject { ["each"] = body };
            return true;
        }

        private static void AttachEachBodyList(JObject result, string runnerKey, string propName, JToken value, JObject sourceStep)
        {
            // then and loopSteps are only meaningful for sys:each. Any other runner that uses them
            // raises unknown_sugar rather than having them passed as inputs.
            if (!string.Equals(runnerKey, EachRunnerKey, StringComparison.Ordinal))
            {
                throw new ProgramSourceException("unknown_sugar",
                    $"{propName} is only valid on each.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
            }

            if (value is not JArray list)
            {
                throw new ProgramSourceException("unknown_sugar",
                    $"{propName} must be a step list.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
            }

            // This catches a second non-empty list. Because an empty first list stores nothing,
            // the case where both are present is caught earlier in ExpandCall.
            if (result["ifSteps"] != null)
            {
                throw new ProgramSourceException("unknown_sugar",
                    $"each cannot set both then and loopSteps.{ProgramSourceLocations.FormatStepContext(sourceStep)}");
            }

            // An empty list stores no ifSteps, so each: { then: [] } decodes to a step with no
            // body list.
            if (list.Count > 0)
            {
                result["ifSteps"] = list.DeepClone();
            }
        }

        private static JToken CollapseCallBody(string runnerKey, JObject body)
        {
            // An empty body is written as null, which ExpandCall turns back into a bare key.
            if (body.Count == 0)
            {
                return JValue.CreateNull();
            }

            // A body whose only entry is the runner's primary input collapses to that scalar, for
            // example sys:log with { message: "hi" } gives "hi". A value of "a\nb" keeps the
            // mapping.
            if (body.Count == 1 && PrimaryInputKey.TryGetValue(runnerKey, out var primaryKey))
            {
                var prop = body.Property(primaryKey);
                if (prop != null && CanEmitAsCallScalar(prop.Value))
                {
                    return prop.Value.DeepClone();
                }
            }

            return body;
        }

        private static bool IsPlainScalar(JToken token)
        {
            // Null is handled before this check. Arrays, dates and other token types fall through
            // to the mapping check in ExpandCall and raise unknown_sugar unless they are objects.
            return token.Type is JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean;
        }

        private static bool CanEmitAsCallScalar(JToken token)
        {
            // Strings that contain a CR or LF are excluded and stay inside the mapping body, so
            // only single-line text is written as a bare scalar.
            if (token.Type is JTokenType.Integer or JTokenType.Float or JTokenType.Boolean)
            {
                return true;
            }

            if (token.Type == JTokenType.String)
            {
                var s = token.Value<string>();
                return s != null && !s.Contains('\n') && !s.Contains('\r');
            }

            return false;
        }

        private static bool TryResolveRunnerKey(string name, out string runnerKey)
        {
            runnerKey = string.Empty;
            // The name is not looked up in any catalog, so any non-blank, non-reserved name such
            // as "log" becomes "sys:log".
            if (string.IsNullOrWhiteSpace(name) || ReservedStepKeys.Contains(name))
            {
                return false;
            }

            runnerKey = SysPrefix + name;
            return true;
        }

        private static bool TryDeriveShortName(string runnerKey, out string shortName)
        {
            shortName = string.Empty;
            if (!runnerKey.StartsWith(SysPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            var name = runnerKey.Substring(SysPrefix.Length);
            // A bare "sys:" gives an empty name and is rejected. A name with a further colon has
            // no short form.
            if (name.Length == 0 || name.Contains(':', StringComparison.Ordinal))
            {
                return false;
            }

            shortName = name;
            return !ReservedStepKeys.Contains(shortName);
        }

        private static string GetPrimaryOutputKey(string runnerKey)
        {
            // Runners missing from the table default to "output", which both >> decoding and
            // resugar comparison use.
            return PrimaryOutputKey.TryGetValue(runnerKey, out var k) ? k : "output";
        }

        /// <summary>
        /// Primary CaW output key for editor decode: catalog <c>BindOutput</c> name preferred; else one synthetic
        /// catalog output; else <c>output</c>. If catalog lists real outputs but <c>BindOutput</c> is not among them,
        /// decode throws so callers do not bind a nonexistent variable on the live path (saved scripts may still use <c>outputs</c>).
        /// </summary>
        private static string ResolveDecodePrimaryOutputKey(string runnerKey, JToken boundValue, JObject sourceStep, StepRunnerCatalog catalog)
        {
            // The table value or "output" is the default. It is returned directly when there is no
            // catalog or the catalog has no definition for this runner.
            var declared = GetPrimaryOutputKey(runnerKey);
            var def = catalog?.TryFind(runnerKey);
            if (def == null)
            {
                return declared;
            }

            // Output keys are trimmed, blanks are dropped, and duplicates that differ only in case
            // are merged before the comparison.
            var names = def.OutputParamDefs
                .Select(static o => (o.Key ?? string.Empty).Trim())
                .Where(static k => k.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A runner with no listed outputs, or whose outputs include the declared name in any
            // case, accepts the >> binding.
            if (names.Count == 0 || names.Contains(declared, StringComparer.OrdinalIgnoreCase))
            {
                return declared;
            }

            // The variable name is used only to build the suggestion in the error. A non-string,
            // blank or multi-line value is replaced by a placeholder.
            var varName = boundValue.Type == JTokenType.String
                ? boundValue.Value<string>()?.Trim()
                : null;
            if (string.IsNullOrEmpty(varName) || varName.Contains('\n', StringComparison.Ordinal))
            {
                varName = "yourVar";
            }

            // The suggestion uses the first output that is not isSuccess, or the first output when
            // all are isSuccess. For example, with outputs isSuccess and text and a declared name
            // of "output", the error proposes outputs: { text: shot }.
            var suggestOut = names.FirstOrDefault(static k => !string.Equals(k, "isSuccess", StringComparison.OrdinalIgnoreCase)) ?? names[0];
            throw new ProgramSourceException(
                "no_primary_output",
                $"Step '{runnerKey}' has no primary output (its catalog card shows no # >>), so >> would bind the nonexistent output '{declared}' and never set the variable. " +
                $"Outputs: {string.Join(", ", names)}. Map the one you need with outputs instead, e.g. outputs: {{ {suggestOut}: {varName} }}." +
                ProgramSourceLocations.FormatStepContext(sourceStep));
        }
    }
}
