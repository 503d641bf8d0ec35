/*
 * Converts sub-program call steps between a sugared form, written as { subProgram, inputs, outputs
 * }, and the wire form, which adds key sys:subprogram and holds the target as subProgram or
 * subProgram.var. Desugaring walks every step list before loading or checking. Resugaring walks
 * them before saving and rewrites only steps that carry nothing the sugar cannot express. The
 * target can also move between the step's top level and its input map: it is lifted out on load
 * and copied back in for assembly. A var binding is subProgram.var on the wire and subProgram: {
 * var: … } in sugar.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Proto;

namespace QuickerRpc.AgentModel.XAction.Source
{
    /// <summary>
    /// SubProgramIO.md §4 步骤糖与对象模型目标绑定。
    /// </summary>
    public static class ProgramSourceSubProgramStepSugar
    {
        public const string TargetProperty = "subProgram";
        public const string TargetVarProperty = "subProgram.var";
        public const string RunnerKey = ProgramSourceSubProgramIoFold.SubProgramRunnerKey;

        /// <summary>装载/校验前：`{ subProgram, … }` → `key` + 顶层模块目标（含 `subProgram.var`）。</summary>
        public static void DesugarInPlace(JObject root)
        {
            // Only the lower-case steps, subPrograms and branch keys are walked.
            DesugarSteps(root["steps"] as JArray);
            if (root["subPrograms"] is JArray subs)
            {
                foreach (var sub in subs.OfType<JObject>())
                {
                    DesugarInPlace(sub);
                }
            }
        }

        /// <summary>存文件写出前：`key: sys:subprogram` → `subProgram` 糖（§4.2）。</summary>
        public static void ResugarInPlace(JObject root)
        {
            ResugarSteps(root["steps"] as JArray);
            if (root["subPrograms"] is JArray subs)
            {
                foreach (var sub in subs.OfType<JObject>())
                {
                    ResugarInPlace(sub);
                }
            }
        }

        /// <summary>装载后：把 `in`/`inputs` 桶里的模块目标补回步骤顶层；业务实参保持在输入袋内（§4.1）。</summary>
        public static void LiftModuleTargetToStepInPlace(JObject step)
        {
            // Together the guards let through only runner steps that lack a top-level target; a
            // step whose target is already at the top is left alone.
            if (!ProgramSourceSubProgramIoFold.IsSubProgramStep(step) && !HasElevatedTarget(step))
            {
                return;
            }
            if (HasElevatedTarget(step))
            {
                return;
            }

            var inputs = AgentStepWireAliases.ReadInputMap(step);
            if (inputs == null)
            {
                return;
            }

            // Prefer subProgram.var per SubProgramIO.md §4.1 when both legacy forms exist.
            if (inputs[TargetVarProperty] != null)
            {
                // The input entry is removed after copying, so the target ends up in one place;
                // when subProgram.var is lifted, a subProgram input entry stays.
                step[TargetVarProperty] = inputs[TargetVarProperty].DeepClone();
                inputs.Remove(TargetVarProperty);
                return;
            }

            if (inputs[TargetProperty] != null)
            {
                step[TargetProperty] = inputs[TargetProperty].DeepClone();
                inputs.Remove(TargetProperty);
            }
        }

        /// <summary>装配/校验前：把顶层模块目标注回输入袋（§4.1）。</summary>
        public static void InjectModuleTargetIntoInputParams(JObject step)
        {
            if (!ProgramSourceSubProgramIoFold.IsSubProgramStep(step) && !HasElevatedTarget(step))
            {
                return;
            }

            // The first of these keys that holds an object receives the target.
            var inputs = (step["inputParams"] as JObject)
                ?? (step["InputParams"] as JObject)
                ?? (step["inputs"] as JObject)
                ?? (step["Inputs"] as JObject);
            if (inputs == null)
            {
                inputs = new JObject();
                // An inputParams key that exists but is not an object is replaced under the
                // lower-case name; otherwise a new inputs map is added.
                if (step["inputParams"] != null || step["InputParams"] != null)
                {
                    step["inputParams"] = inputs;
                }
                else
                {
                    step["inputs"] = inputs;
                }
            }

            // Unlike the lift, the target stays on the step, and an existing input entry is never
            // overwritten; when subProgram.var is present, subProgram is not injected.
            if (step[TargetVarProperty] != null)
            {
                if (!inputs.ContainsKey(TargetVarProperty))
                {
                    inputs[TargetVarProperty] = step[TargetVarProperty].DeepClone();
                }
                return;
            }

            if (step[TargetProperty] != null && !inputs.ContainsKey(TargetProperty))
            {
                inputs[TargetProperty] = step[TargetProperty].DeepClone();
            }
        }

        public static bool HasElevatedTarget(JObject step)
        {
            return step[TargetProperty] != null || step[TargetVarProperty] != null;
        }

        /// <summary>
        /// The returned token is the step's own. subProgram.var is read first; a subProgram value
        /// shaped { var: x } also counts as a var binding and yields x, while any other value is a
        /// plain target.
        /// </summary>
        public static bool TryReadElevatedTarget(JObject step, out JToken target, out bool isVarBind)
        {
            target = null;
            isVarBind = false;
            if (step[TargetVarProperty] != null)
            {
                target = step[TargetVarProperty];
                isVarBind = true;
                return true;
            }
            if (step[TargetProperty] == null)
            {
                return false;
            }
            target = step[TargetProperty];
            if (target is JObject objectShell && objectShell["var"] != null && objectShell.Count == 1)
            {
                target = objectShell["var"];
                isVarBind = true;
            }
            return true;
        }

        private static void DesugarSteps(JArray steps)
        {
            if (steps == null)
            {
                return;
            }
            for (var i = 0; i < steps.Count; i++)
            {
                if (!(steps[i] is JObject step))
                {
                    continue;
                }
                // The array slot gets a new object, so the branch walk continues on the
                // replacement.
                if (TryDesugarElevated(step, out var wire))
                {
                    steps[i] = wire;
                    step = wire;
                }
                DesugarSteps(step["ifSteps"] as JArray);
                DesugarSteps(step["elseSteps"] as JArray);
            }
        }

        private static void ResugarSteps(JArray steps)
        {
            if (steps == null)
            {
                return;
            }
            for (var i = 0; i < steps.Count; i++)
            {
                if (!(steps[i] is JObject step))
                {
                    continue;
                }
                // Children go before their parent; since a step with branches is never resugared,
                // this only reaches branches of other steps.
                ResugarSteps(step["ifSteps"] as JArray);
                ResugarSteps(step["elseSteps"] as JArray);
                if (TryResugarElevated(step, out var sugared))
                {
                    steps[i] = sugared;
                }
            }
        }

        private static bool TryDesugarElevated(JObject step, out JObject wire)
        {
            wire = step;
            // A step that already has a key, or has an if, is left as is.
            if (step["key"] != null || step["if"] != null)
            {
                return false;
            }
            if (!HasElevatedTarget(step))
            {
                return false;
            }

            // key is set first so it leads the new object. { subProgram: { var: v }, inputs }
            // becomes { key, subProgram.var: v, inputs }; a plain target is copied as subProgram.
            wire = new JObject { ["key"] = RunnerKey };
            if (step[TargetVarProperty] != null)
            {
                wire[TargetVarProperty] = step[TargetVarProperty].DeepClone();
            }
            else if (step[TargetProperty] is JObject varShell && varShell["var"] != null && varShell.Count == 1)
            {
                wire[TargetVarProperty] = varShell["var"].DeepClone();
            }
            else if (step[TargetProperty] != null)
            {
                wire[TargetProperty] = step[TargetProperty].DeepClone();
            }

            // The remaining properties follow in their original order.
            foreach (var prop in step.Properties())
            {
                var name = prop.Name;
                if (name == TargetProperty || name == TargetVarProperty)
                {
                    continue;
                }
                wire[prop.Name] = prop.Value.DeepClone();
            }
            return true;
        }

        private static bool TryResugarElevated(JObject step, out JObject sugared)
        {
            sugared = step;
            if (!string.Equals(step.Value<string>("key"), RunnerKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Metadata, branches, or any property besides key, inputs, outputs and the two target
            // keys (inputParams included) keep the step in wire form.
            foreach (var forbidden in new[] { "note", "disabled", "collapsed", "delayMs", "stepId", "ifSteps", "elseSteps" })
            {
                if (step[forbidden] != null)
                {
                    return false;
                }
            }

            foreach (var prop in step.Properties())
            {
                var name = prop.Name;
                if (name != "key" && name != "inputs" && name != "outputs" && name != TargetProperty && name != TargetVarProperty)
                {
                    return false;
                }
            }

            if (!HasElevatedTarget(step))
            {
                return false;
            }

            sugared = new JObject();
            // If both target keys are present, subProgram.var wins and becomes { var: … }, the
            // inverse of desugaring.
            if (step[TargetVarProperty] != null)
            {
                sugared[TargetProperty] = new JObject { ["var"] = step[TargetVarProperty].DeepClone() };
            }
            else
            {
                sugared[TargetProperty] = step[TargetProperty].DeepClone();
            }
            // Empty input or output maps are left out of the sugar.
            if (step["inputs"] is JObject ib && ib.Count > 0)
            {
                sugared["inputs"] = ib.DeepClone();
            }
            if (step["outputs"] is JObject ob && ob.Count > 0)
            {
                sugared["outputs"] = ob.DeepClone();
            }
            return true;
        }
    }
}
