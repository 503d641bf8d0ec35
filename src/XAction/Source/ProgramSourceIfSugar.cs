/*
 * Converts program JSON documents in both directions between a compact if / then / else if / else
 * authoring form and explicit steps keyed "sys:if" that carry inputs.condition, ifSteps and
 * elseSteps, mutating the JObject passed in. Both public entry points handle the root's steps and
 * recurse into every object under subPrograms, and each step walker also descends into ifSteps and
 * elseSteps. Desugaring checks the sugar as it goes and throws ProgramSourceException with a short
 * code when the sugar is malformed. Resugaring works bottom-up and leaves unchanged any step it
 * cannot represent as sugar.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>
/// <c>if</c> / <c>then</c> / <c>else if</c> / <c>else</c> sugar for program source documents.
/// </summary>
public static class ProgramSourceIfSugar
{
    /// <summary>
    /// Written as the key of every expanded step, and the only key that resugaring will collapse.
    /// </summary>
    private const string IfRunnerKey = "sys:if";

    /// <summary>Expands sugar in place.</summary>
    public static void DesugarInPlace(JObject root)
    {
        if (root["steps"] is JArray stepsArray)
            DesugarSteps(stepsArray);
        if (root["subPrograms"] is JArray subs)
            foreach (var sub in subs.OfType<JObject>())
                DesugarInPlace(sub);
    }

    /// <summary>Collapses <c>sys:if</c> steps to sugar in place.</summary>
    public static void ResugarInPlace(JObject root)
    {
        if (root["steps"] is JArray stepsArray)
            ResugarSteps(stepsArray);
        if (root["subPrograms"] is JArray subs)
            foreach (var sub in subs.OfType<JObject>())
                ResugarInPlace(sub);
    }

    private static void DesugarSteps(JArray steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i] is not JObject step)
                continue;

            // A step counts as sugar only when "if" is its sole property; a step that mixes "if"
            // with other properties is handled as an ordinary step.
            if (IsIfSugarStep(step))
            {
                steps[i] = DesugarIfNode(step);
                // Re-read so the recursion below walks the new sys:if node's branches rather than
                // the discarded sugar object.
                step = (JObject)steps[i]!;
            }
            else
            {
                RejectStraySugarKeys(step);
            }

            // Ordinary steps are descended into as well, so sugar nested inside a hand-written
            // sys:if step is also expanded.
            if (step["ifSteps"] is JArray whenTrue)
                DesugarSteps(whenTrue);
            if (step["elseSteps"] is JArray elseSteps)
                DesugarSteps(elseSteps);
        }
    }

    private static bool IsIfSugarStep(JObject step)
    {
        return step["if"] != null && step["key"] == null
               && step.Properties().All(p => p.Name == "if");
    }

    private static JObject DesugarIfNode(JObject step)
    {
        if (step["key"] != null)
            throw new ProgramSourceException("unknown_sugar", "if-sugar step must not also set key.");

        foreach (var prop in step.Properties().Select(p => p.Name).ToList())
        {
            if (prop != "if")
                throw new ProgramSourceException("unknown_sugar", $"Unexpected property '{prop}' on if-sugar step.");
        }

        // A scalar value is shorthand for a condition with an empty then list; for example {"if":
        // "$=ok"} yields a sys:if whose ifSteps is [].
        if (step["if"] is JValue primaryCondition
            && primaryCondition.Type is JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean)
            return DesugarIfBody(new JObject
            {
                ["condition"] = primaryCondition.DeepClone(),
                ["then"] = new JArray(),
            });

        if (step["if"] is not JObject ifBody)
            throw new ProgramSourceException(
                "unknown_sugar",
                "if-sugar requires a mapping value or a primary condition scalar.");

        return DesugarIfBody(ifBody);
    }

    private static JObject DesugarIfBody(JObject ifBody)
    {
        // A missing or JSON-null condition is rejected, and so is a blank string, but non-string
        // scalars such as false are accepted.
        if (ifBody["condition"] == null || ifBody["condition"]!.Type == JTokenType.Null)
            throw new ProgramSourceException("caw_invalid", "if-sugar requires condition.");

        if (ifBody["condition"]!.Type == JTokenType.String
            && string.IsNullOrWhiteSpace(ifBody.Value<string>("condition")))
            throw new ProgramSourceException("caw_invalid", "if-sugar condition must not be empty.");

        JArray whenTrue;
        if (ifBody["then"] == null)
            whenTrue = new JArray();
        else if (ifBody["then"] is JArray thenSteps)
            whenTrue = thenSteps;
        else
            throw new ProgramSourceException("unknown_sugar", "then must be a step list.");

        // The then array is expanded in place and then reused as ifSteps, so any sugar inside it
        // is already expanded when it is attached.
        DesugarSteps(whenTrue);

        JArray? elseSteps = null;
        // An else-if mapping becomes a one-step else list holding its own expanded sys:if, so a
        // chain of three branches nests three sys:if steps deep.
        if (ifBody["else if"] is JObject chainIf)
        {
            if (ifBody["else"] != null)
                throw new ProgramSourceException("unknown_sugar", "if-sugar cannot set both else if and else.");
            elseSteps = new JArray { DesugarIfBody(chainIf) };
        }
        else if (ifBody["else if"] != null)
        {
            throw new ProgramSourceException("unknown_sugar", "else if must be a mapping.");
        }
        else if (ifBody["else"] is JArray whenFalse)
        {
            DesugarSteps(whenFalse);
            elseSteps = whenFalse;
        }
        else if (ifBody["else"] != null)
        {
            throw new ProgramSourceException("unknown_sugar", "else must be a step list.");
        }

        // Unknown fields are checked only after both branches are expanded, so an error inside a
        // nested branch is reported before a stray field at this level.
        foreach (var prop in ifBody.Properties())
        {
            switch (prop.Name)
            {
                case "condition":
                case "then":
                case "else":
                case "else if":
                    break;
                default:
                    throw new ProgramSourceException("unknown_sugar", $"Unexpected if-sugar field '{prop.Name}'.");
            }
        }

        var ifInputs = new JObject { ["condition"] = ExpandCondition(ifBody["condition"]!) };

        var sysIf = new JObject
        {
            ["key"] = IfRunnerKey,
            ["inputs"] = ifInputs,
            ["ifSteps"] = whenTrue,
        };
        // An empty else list is dropped rather than written out as an empty elseSteps.
        if (elseSteps is { Count: > 0 })
            sysIf["elseSteps"] = elseSteps;

        return sysIf;
    }

    /// <summary>
    /// Only a single-property object is treated as a wrapper: {"expr":"a &gt; 1"} becomes "$=a &gt;
    /// 1" and {"interp":"x"} becomes "$$x". Strings, other scalars and objects with several
    /// properties are cloned unchanged.
    /// </summary>
    private static JToken ExpandCondition(JToken condition)
    {
        if (condition is JObject wrapper && wrapper.Count == 1)
        {
            _ = wrapper["var"];
            if (wrapper["expr"]?.Type == JTokenType.String)
                return "$=" + wrapper.Value<string>("expr")!;
            if (wrapper["interp"]?.Type == JTokenType.String)
                return "$$" + wrapper.Value<string>("interp")!;
            if (wrapper["lit"] != null)
            {
                // A non-string literal is checked through its text form, so 5 is checked as "5",
                // but the original token is what gets returned.
                var lit = wrapper["lit"]!.Type == JTokenType.String
                    ? wrapper.Value<string>("lit") ?? string.Empty
                    : wrapper["lit"]!.ToString();
                if (lit.StartsWith("$=", StringComparison.Ordinal) || lit.StartsWith("$$", StringComparison.Ordinal))
                    throw new ProgramSourceException("lit_dollar_prefix",
                        "condition lit must not start with $= or $$.");
                return wrapper["lit"]!.DeepClone();
            }

            if (wrapper["file"] != null || wrapper["var"] != null)
                throw new ProgramSourceException(
                    "unknown_sugar",
                    "condition does not support var/file forms; use string or expr/interp/lit.");
        }

        return condition.DeepClone();
    }

    /// <summary>
    /// Outside sugar, then and else if have no meaning, so a plain step carrying either one is
    /// rejected; an "else" field is not checked here.
    /// </summary>
    private static void RejectStraySugarKeys(JObject step)
    {
        if (step["else if"] != null || step["then"] != null)
            throw new ProgramSourceException("unknown_sugar", "then/else if are only valid under if-sugar.");
    }

    private static void ResugarSteps(JArray steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i] is not JObject step)
                continue;

            // Children are resugared before their parent, so BuildIfBody sees an else branch's
            // sys:if already collapsed to {"if": ...}.
            if (step["ifSteps"] is JArray ifSteps)
                ResugarSteps(ifSteps);
            if (step["elseSteps"] is JArray elseSteps)
                ResugarSteps(elseSteps);

            if (!TryResugar(step, out var sugared))
                continue;

            steps[i] = sugared;
        }
    }

    private static bool TryResugar(JObject step, out JObject sugared)
    {
        sugared = step;
        if (!CanResugarSysIf(step))
            return false;

        var body = BuildIfBody(step);
        // The scalar form is used only for a non-blank string condition with empty branches; a
        // numeric or boolean condition keeps the mapping form {"if": {"condition": ..., "then":
        // []}}.
        if (body["then"] is JArray { Count: 0 } && body["else"] == null && body["else if"] == null
            && body["condition"] is JValue { Type: JTokenType.String } primaryCondition
            && !string.IsNullOrWhiteSpace(primaryCondition.Value<string>()))
        {
            sugared = new JObject
            {
                ["if"] = primaryCondition.DeepClone(),
            };
            return true;
        }

        sugared = new JObject
        {
            ["if"] = body,
        };
        return true;
    }

    private static bool CanResugarSysIf(JObject step)
    {
        // The comparison is ordinal, and a step with no key yields null here and is not collapsed.
        if (!string.Equals(step.Value<string>("key"), IfRunnerKey, StringComparison.Ordinal))
            return false;

        foreach (var prop in step.Properties())
        {
            switch (prop.Name)
            {
                case "key":
                case "inputs":
                case "ifSteps":
                case "elseSteps":
                    break;
                default:
                    return false;
            }
        }

        if (step["inputs"] is not JObject ifInputs)
            return false;

        // Taken together, these checks require inputs to hold exactly one property named condition
        // whose value is not an object; a lone "condition.x" property passes the loop but fails
        // the final null check.
        if (ifInputs.Count != 1 || ifInputs["condition"] == null)
        {
            if (ifInputs.Count != 1)
                return false;
        }

        foreach (var prop in ifInputs.Properties())
        {
            if (prop.Name != "condition" && !prop.Name.StartsWith("condition.", StringComparison.Ordinal))
                return false;
        }

        // An object-valued condition is left as an explicit sys:if step.
        if (ifInputs["condition"] is JObject)
            return false;

        return ifInputs["condition"] != null;
    }

    private static JObject BuildIfBody(JObject step)
    {
        var ifInputs = (JObject)step["inputs"]!;
        // Condition and branches are deep-cloned, so the new body shares no tokens with the step
        // it replaces.
        var body = new JObject
        {
            ["condition"] = ifInputs["condition"]!.DeepClone(),
            ["then"] = step["ifSteps"] is JArray thenSteps ? thenSteps.DeepClone() : new JArray(),
        };

        // An empty elseSteps list produces neither an else nor an else if field.
        if (step["elseSteps"] is JArray elseSteps && elseSteps.Count > 0)
        {
            // A lone else child that is a collapsible sys:if, or that is already mapping-form
            // sugar, becomes else if. A scalar-form child such as {"if":"$=b"} is not a mapping,
            // so it stays as else: [{"if":"$=b"}].
            if (elseSteps.Count == 1 && elseSteps[0] is JObject elseChild && CanResugarSysIf(elseChild))
            {
                if (elseChild["if"] is JObject primaryChain)
                    body["else if"] = primaryChain.DeepClone();
                else
                    body["else if"] = BuildIfBody(elseChild);
            }
            else if (elseSteps.Count == 1 && elseSteps[0] is JObject primaryElseChild
                     && primaryElseChild["if"] is JObject nestedIf)
            {
                body["else if"] = nestedIf.DeepClone();
            }
            else
            {
                body["else"] = elseSteps.DeepClone();
            }
        }

        return body;
    }
}
