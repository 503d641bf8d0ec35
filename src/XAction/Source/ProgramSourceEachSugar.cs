/*
 * Converts `each` loop steps between their sugar form and their stored step form. `DesugarInPlace`
 * walks `steps`, `subPrograms` and every nested step list. A bare `{ "each": { then | loopSteps }
 * }` step is expanded by `ProgramSourceStepCallSugar.ExpandStepCall` as a `sys:each` call, while a
 * keyed `sys:each` step has its `then` or `loopSteps` body moved into `ifSteps`. `ResugarInPlace`
 * does the reverse through `TryResugarEachWithThen`, rewriting nested lists before their parent
 * step.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Catalog;

namespace QuickerRpc.AgentModel.XAction.Source;

public static class ProgramSourceEachSugar
{
    internal const string EachRunnerKey = "sys:each";

    public static void DesugarInPlace(JObject root)
    {
        DesugarInPlace(root, null);
    }

    /// <summary>
    /// The catalog is passed through unchanged to `ExpandStepCall`; the parameterless overload
    /// passes null.
    /// </summary>
    public static void DesugarInPlace(JObject root, StepRunnerCatalog? catalog)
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
    /// Renders each sugar back to a call-style step.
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

    private static void DesugarSteps(JArray steps, StepRunnerCatalog? catalog)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i] is JObject step)
            {
                if (IsEachSugarWithBody(step))
                {
                    // The expanded step replaces the sugar in the array, and `step` is re-read
                    // from the array so that the nested walk below visits the object actually
                    // stored there.
                    var expanded = ProgramSourceStepCallSugar.ExpandStepCall(EachRunnerKey, step["each"], step, catalog);
                    steps[i] = expanded;
                    step = (JObject)steps[i];
                }
                else
                {
                    LiftSiblingEachBody(step);
                }

                // Nested lists are desugared after the step itself, so bodies that come out of an
                // expansion are covered too.
                VisitNestedStepLists(step, nested => DesugarSteps(nested, catalog));
            }
        }
    }

    /// <summary>
    /// 访问 step 下可能包含的子 step 列表（legacy / if 糖 / each 糖）。
    /// </summary>
    private static void VisitNestedStepLists(JObject step, Action<JArray> visit)
    {
        // Covers the stored if/else lists and the bodies of both if and each sugar, so either pass
        // reaches steps at any depth whether or not the surrounding step is still in sugar form.
        if (step["ifSteps"] is JArray ifSteps)
        {
            visit(ifSteps);
        }

        if (step["elseSteps"] is JArray elseSteps)
        {
            visit(elseSteps);
        }

        if (step["if"] is JObject ifSugar)
        {
            VisitIfSugarBody(ifSugar, visit);
        }

        if (step["each"] is JObject eachSugar)
        {
            if (eachSugar["then"] is JArray thenSteps)
            {
                visit(thenSteps);
            }

            if (eachSugar["loopSteps"] is JArray loopSteps)
            {
                visit(loopSteps);
            }
        }
    }

    private static void VisitIfSugarBody(JObject ifBody, Action<JArray> visit)
    {
        if (ifBody["then"] is JArray thenSteps)
        {
            visit(thenSteps);
        }

        if (ifBody["else"] is JArray elseSteps)
        {
            visit(elseSteps);
        }

        // The `else if` object is walked as another if body, so chains of any length are visited.
        if (ifBody["else if"] is JObject chained)
        {
            VisitIfSugarBody(chained, visit);
        }
    }

    private static bool IsEachSugarWithBody(JObject step)
    {
        // Only a step whose single property is an `each` object counts; a step that has `key` or
        // any other property takes the keyed path instead.
        if (step["key"] != null || step.Count != 1 || step["each"] is not JObject eachSugar)
        {
            return false;
        }

        return eachSugar["then"] != null || eachSugar["loopSteps"] != null;
    }

    private static void LiftSiblingEachBody(JObject step)
    {
        // The prefix of the runner key is normalized first, so prefix variants of `sys:each` are
        // also lifted.
        var runnerKey = step.Value<string>("key");
        if (runnerKey != null && SysRunnerKey.TryNormalizePrefix(runnerKey, out var normalized))
        {
            runnerKey = normalized;
        }

        if (!string.Equals(runnerKey, EachRunnerKey, StringComparison.Ordinal))
        {
            return;
        }

        JArray? body = null;
        string? bodyPropertyName = null;
        // Null bodies are ignored. A body that is not an array, or setting both `then` and
        // `loopSteps`, is rejected.
        foreach (var name in new[] { "then", "loopSteps" })
        {
            var token = step[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            if (token is not JArray array)
            {
                throw new ProgramSourceException(
                    "unknown_sugar",
                    $"{name} must be a step list." + ProgramSourceLocations.FormatStepContext(step, string.Empty));
            }

            if (bodyPropertyName != null)
            {
                throw new ProgramSourceException(
                    "unknown_sugar",
                    "each cannot set both then and loopSteps." + ProgramSourceLocations.FormatStepContext(step, string.Empty));
            }

            body = array;
            bodyPropertyName = name;
        }

        if (bodyPropertyName == null || body == null)
        {
            return;
        }

        // The body property is removed even when it is empty, so an empty body simply disappears.
        step.Remove(bodyPropertyName);
        var target = step["ifSteps"];
        if (target is JArray ifSteps)
        {
            // A non-empty `ifSteps` and a non-empty body cannot be merged. An existing empty
            // `ifSteps` is replaced by the body, and a non-empty one is kept when the body is
            // empty.
            if (ifSteps.Count > 0 && body.Count > 0)
            {
                throw new ProgramSourceException(
                    "unknown_sugar",
                    "each cannot mix ifSteps with then/loopSteps." + ProgramSourceLocations.FormatStepContext(step, string.Empty));
            }

            if (ifSteps.Count == 0 && body.Count > 0)
            {
                step["ifSteps"] = body;
            }

            return;
        }

        if (target != null && target.Type != JTokenType.Null)
        {
            throw new ProgramSourceException(
                "caw_invalid",
                "ifSteps must be a step list." + ProgramSourceLocations.FormatStepContext(step, string.Empty));
        }

        // Example: `{key: "sys:each", then: [a]}` becomes `{key: "sys:each", ifSteps: [a]}`.
        if (body.Count > 0)
        {
            step["ifSteps"] = body;
        }
    }

    private static void ResugarSteps(JArray steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i] is not JObject step)
            {
                continue;
            }

            // Nested lists are rewritten first, while they still sit under the step in its stored
            // shape, and only then is the step itself swapped for its call form.
            VisitNestedStepLists(step, ResugarSteps);
            if (ProgramSourceStepCallSugar.TryResugarEachWithThen(step, out var call))
            {
                steps[i] = call;
            }
        }
    }
}
