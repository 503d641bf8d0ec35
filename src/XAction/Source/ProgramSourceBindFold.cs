/*
 * Converts each step's inputs map between two shapes. In the flat shape a bind is a suffixed key
 * such as "name.var" or "name.file"; in the folded shape it is a one-key object such as {var: ...}
 * under the plain name. FoldInputsInPlace and UnfoldInputsInPlace walk the same tree: a program's
 * steps, the ifSteps and elseSteps inside each step, and every subProgram, replacing each inputs
 * object with a newly built one. Folding rejects a name bound more than one way and wraps literal
 * data that merely looks like a value form in lit, so unfolding restores it unchanged. Unfolding
 * also accepts expr and interp forms, turning them into "$=" and "$$" strings, and rejects value
 * forms buried inside a parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>Fold/unfold probe binds versus reserved <c>var|file|lit|expr|interp</c> value maps.</summary>
public static class ProgramSourceBindFold
{
    /// <summary>
    /// Keys that mark an object as a value form; IsValueForm needs every key of an object to come
    /// from this set, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ValueFormKeys = new(StringComparer.Ordinal)
    {
        "var",
        "file",
        "lit",
        "expr",
        "interp",
    };

    /// <summary>
    /// Per-base-name record built while folding; the flags record which spellings ("name",
    /// "name.var", "name.file") appeared, so more than one can be detected.
    /// </summary>
    private sealed class BindPresence
    {
        public bool HasLiteral;
        public bool HasVar;
        public bool HasFile;
        public JToken? LiteralValue;
        public JToken? VarValue;
        public JToken? FileValue;
    }

    /// <summary>
    /// Mutates root: recursion reaches subPrograms nested at any depth, and a subPrograms entry
    /// that is not an object is skipped.
    /// </summary>
    public static void FoldInputsInPlace(JObject root)
    {
        FoldSteps(root["steps"] as JArray);
        if (root["subPrograms"] is JArray subs)
        {
            foreach (var sub in subs.OfType<JObject>())
            {
                FoldInputsInPlace(sub);
            }
        }
    }

    /// <summary>
    /// Inverse of FoldInputsInPlace over the same tree; runs after decoding desugars the source.
    /// </summary>
    public static void UnfoldInputsInPlace(JObject root)
    {
        UnfoldSteps(root["steps"] as JArray);
        if (root["subPrograms"] is JArray subs)
        {
            foreach (var sub in subs.OfType<JObject>())
            {
                UnfoldInputsInPlace(sub);
            }
        }
    }

    /// <summary>
    /// Missing or non-array step lists are ignored, as are entries that are not objects, so
    /// malformed trees pass through untouched here.
    /// </summary>
    private static void FoldSteps(JArray? steps)
    {
        if (steps is null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            if (step["inputs"] is JObject inp)
            {
                step["inputs"] = FoldMap(inp);
            }

            FoldSteps(step["ifSteps"] as JArray);
            FoldSteps(step["elseSteps"] as JArray);
        }
    }

    private static void UnfoldSteps(JArray? steps)
    {
        if (steps is null)
        {
            return;
        }

        foreach (var step in steps.OfType<JObject>())
        {
            if (step["inputs"] is JObject inp)
            {
                // Subprogram steps may carry an "in" bag of their own inputs, which UnfoldMap
                // unfolds one level down.
                step["inputs"] = UnfoldMap(inp, ProgramSourceSubProgramIoFold.IsSubProgramStep(step));
            }

            UnfoldSteps(step["ifSteps"] as JArray);
            UnfoldSteps(step["elseSteps"] as JArray);
        }
    }

    private static JObject FoldMap(JObject inputs)
    {
        // Pre-wash: values that contain value-form objects are wrapped in lit:.
        var work = new JObject();
        // Values are deep-cloned, so the returned map shares no tokens with the input.
        foreach (var prop in inputs.Properties())
        {
            if (!prop.Name.EndsWith(".var", StringComparison.Ordinal)
                && !prop.Name.EndsWith(".file", StringComparison.Ordinal)
                && ContainsValueForm(prop.Value))
            {
                work[prop.Name] = new JObject { ["lit"] = prop.Value.DeepClone() };
            }
            else
            {
                work[prop.Name] = prop.Value.DeepClone();
            }
        }

        // Example: {"text.var": "v1", "count": 3} gives a "text" bucket with HasVar and a "count"
        // bucket with HasLiteral.
        var buckets = new Dictionary<string, BindPresence>(StringComparer.Ordinal);
        foreach (var prop in work.Properties())
        {
            var name = prop.Name;
            if (name.EndsWith(".var", StringComparison.Ordinal))
            {
                // Strip the 4-character ".var" suffix; "a.b.var" becomes base "a.b".
                var baseName = name.Substring(0, name.Length - 4);
                Get(buckets, baseName).HasVar = true;
                Get(buckets, baseName).VarValue = prop.Value;
                continue;
            }

            if (name.EndsWith(".file", StringComparison.Ordinal))
            {
                var baseName = name.Substring(0, name.Length - 5);
                Get(buckets, baseName).HasFile = true;
                Get(buckets, baseName).FileValue = prop.Value;
                continue;
            }

            Get(buckets, name).HasLiteral = true;
            Get(buckets, name).LiteralValue = prop.Value;
        }

        var output = new JObject();
        // Output names are sorted ordinally, so the folded map's order doesn't depend on the
        // input's order; the example above folds to {count: 3, text: {var: "v1"}}.
        foreach (var baseName in buckets.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var bucket = buckets[baseName];
            // "x" together with "x.var" (or "x.file") is ambiguous in folded form, since both
            // would occupy the key "x", so it is rejected.
            var count = (bucket.HasLiteral ? 1 : 0) + (bucket.HasVar ? 1 : 0) + (bucket.HasFile ? 1 : 0);
            if (count > 1)
            {
                throw new ProgramSourceException("mixed_bind", $"Mixed binds for input '{baseName}'.");
            }

            if (bucket.HasVar && !bucket.HasLiteral && !bucket.HasFile)
            {
                output[baseName] = new JObject { ["var"] = bucket.VarValue!.DeepClone() };
            }
            else if (bucket.HasFile && !bucket.HasLiteral && !bucket.HasVar)
            {
                output[baseName] = new JObject { ["file"] = bucket.FileValue!.DeepClone() };
            }
            else if (bucket.HasLiteral)
            {
                // A literal that contained a value form was already wrapped in lit during the
                // pre-wash, so it unfolds back to the same data.
                output[baseName] = bucket.LiteralValue!.DeepClone();
            }
        }

        return output;
    }

    /// <summary>
    /// allowLegacyInputBag is true only for subprogram steps; for others an "in" key is treated
    /// like any other input.
    /// </summary>
    private static JObject UnfoldMap(JObject inputs, bool allowLegacyInputBag = false)
    {
        var result = new JObject();
        foreach (var prop in inputs.Properties())
        {
            if (allowLegacyInputBag && prop.Name == "in" && prop.Value is JObject inObj && !IsValueForm(inObj))
            {
                // The inner bag is unfolded without the legacy flag, so an "in" nested inside "in"
                // is not treated specially. A bag that is itself a value form, such as the lit
                // wrapper FoldMap puts around bind-like data, is expanded below instead.
                result[prop.Name] = UnfoldMap(inObj);
                continue;
            }

            // A top-level value form expands into one or two flat entries; for example {expr:
            // "a+1"} under "n" becomes "n": "$=a+1".
            if (prop.Value is JObject map && IsValueForm(map))
            {
                ExpandValueForm(result, prop.Name, map);
                continue;
            }

            // Anything else is copied as is, but only after checking that no value form hides at
            // any depth inside it.
            RejectNestedBinds(prop.Value, prop.Name);
            result[prop.Name] = prop.Value.DeepClone();
        }

        return result;
    }

    /// <summary>
    /// path accumulates the location for the error message, e.g. "opts.items[2].x".
    /// </summary>
    private static void RejectNestedBinds(JToken token, string path)
    {
        if (token is JObject innerObj && IsValueForm(innerObj))
        {
            // The first property names the form in the message; a two-key form reports only its
            // first key.
            var form = innerObj.Properties().First().Name;
            throw new ProgramSourceException(
                "nested_bind",
                $"Input '{path}' nests a {form} bind inside an object or array. "
                + "A bind applies only to the whole parameter. "
                + "Build the object with $= "
                + "(for example $=new { before = {beforeCode} }), "
                + "or bind the whole parameter with var:. "
                + "Use lit: around the whole parameter for literal data.");
        }

        if (token is JObject obj)
        {
            foreach (var prop in obj.Properties())
            {
                RejectNestedBinds(prop.Value, $"{path}.{prop.Name}");
            }
        }
        else if (token is JArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                RejectNestedBinds(arr[i], $"{path}[{i}]");
            }
        }
    }

    /// <summary>
    /// Used only by the fold pre-wash; true when the token is a value form or holds one anywhere in
    /// its objects or arrays.
    /// </summary>
    private static bool ContainsValueForm(JToken token)
    {
        return token switch
        {
            JObject o => IsValueForm(o) || o.Properties().Any(p => ContainsValueForm(p.Value)),
            JArray a => a.Any(ContainsValueForm),
            _ => false,
        };
    }

    /// <summary>
    /// Objects with zero keys or more than two are never value forms; two-key combinations are
    /// recognised here so ExpandValueForm can reject them rather than copy them as data.
    /// </summary>
    private static bool IsValueForm(JObject map)
    {
        if (map.Count is 0 or > 2)
        {
            return false;
        }

        return map.Properties().All(p => ValueFormKeys.Contains(p.Name));
    }

    /// <summary>
    /// Checks keys in the order var, file, lit, expr, interp; whichever is found first decides the
    /// form, and it must then be the only key.
    /// </summary>
    private static void ExpandValueForm(JObject result, string baseName, JObject map)
    {
        if (map["var"] is not null)
        {
            if (map.Count != 1)
            {
                throw new ProgramSourceException("mixed_bind", $"Invalid var form for '{baseName}'.");
            }

            // var and file go back to suffixed keys, the flat spelling FoldMap consumes.
            result[$"{baseName}.var"] = map["var"]!.DeepClone();
            return;
        }

        if (map["file"] is not null)
        {
            if (map.Count != 1)
            {
                throw new ProgramSourceException("mixed_bind", $"Invalid file form for '{baseName}'.");
            }

            result[$"{baseName}.file"] = map["file"]!.DeepClone();
            return;
        }

        if (map["lit"] is not null)
        {
            if (map.Count != 1)
            {
                throw new ProgramSourceException("mixed_bind", $"Invalid lit form for '{baseName}'.");
            }

            // An unwrapped string beginning "$=" or "$$" reads as an expression or interpolation,
            // so lit may not carry one; such text must use file:, expr or interp.
            if (map["lit"]!.Type == JTokenType.String)
            {
                var text = map.Value<string>("lit") ?? string.Empty;
                if (text.StartsWith("$=", StringComparison.Ordinal)
                    || text.StartsWith("$$", StringComparison.Ordinal))
                {
                    throw new ProgramSourceException(
                        "lit_dollar_prefix",
                        $"lit for '{baseName}' must not start with $= or $$; "
                        + "use file: or expr/interp.");
                }
            }

            // lit is unwrapped, so {lit: {var: "x"}} yields the literal object {var: "x"} under
            // the base name.
            result[baseName] = map["lit"]!.DeepClone();
            return;
        }

        if (map["expr"] is not null)
        {
            if (map.Count != 1 || map["expr"]!.Type != JTokenType.String)
            {
                throw new ProgramSourceException("caw_invalid", $"Invalid expr form for '{baseName}'.");
            }

            // expr and interp need a string; the text is stored after its prefix, so {interp: "Hi
            // {n}"} becomes "$$Hi {n}".
            result[baseName] = "$=" + map.Value<string>("expr");
            return;
        }

        if (map["interp"] is not null)
        {
            if (map.Count != 1 || map["interp"]!.Type != JTokenType.String)
            {
                throw new ProgramSourceException("caw_invalid", $"Invalid interp form for '{baseName}'.");
            }

            result[baseName] = "$$" + map.Value<string>("interp");
            return;
        }

        throw new ProgramSourceException("unknown_sugar", $"Unknown value form for '{baseName}'.");
    }

    /// <summary>
    /// Get-or-create, so a bucket exists from the first spelling of a name onward.
    /// </summary>
    private static BindPresence Get(Dictionary<string, BindPresence> map, string key)
    {
        if (!map.TryGetValue(key, out var p))
        {
            p = new BindPresence();
            map[key] = p;
        }

        return p;
    }
}
