/*
 * Tests the Caw canonical JSON and the V1 codec between native program JSON and that form. It
 * covers canonicalizing, dropping envelope defaults, folding sub-program I/O keys, and native
 * round trips merged into a baseline. It also covers keeping sub-program IDs, refusing ambiguous
 * or unknown input, variable type codes, lossless JSON parsing, and the codec descriptor.
 * Expectations are compared as compact JSON text, so property order is part of each assertion.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Source;
using Xunit;

namespace QuickerRpc.AgentModel.Tests;

public class CawTests
{
    [Fact]
    public void Canonicalize_shortens_drops_defaults_fills_control_and_folds_io()
    {
        // The input uses long key names, the default envelope values, a null note, and sub-program
        // inputs and outputs with "var:" prefixes.
        var data = JObject.Parse(@"{""payloadType"":""xAction"",""summaryExpression"":""$$"",""limitSingleInstance"":true,
            ""steps"":[{""stepRunnerKey"":""SYS:writeClipboard"",""inputParams"":{""text"":""hi""},""note"":null}],
            ""subPrograms"":[{""payloadType"":""xAction"",""summaryExpression"":""$$"",""name"":""s"",
              ""steps"":[{""key"":""sys:subprogram"",""inputs"":{""subProgram"":""s"",""var:n"":""1""},""outputs"":{""var:r"":""r""}}]}],
            ""variables"":[{""key"":""r""}]}");

        var text = CawCanonicalizer.CanonicalizeToText(data);

        // The expected form drops the root defaults and the null note, and adds varType "text" to
        // the variable. It shortens the step keys, fills the clipboard control "type" as "text",
        // lifts subProgram out of inputs, and removes the "var:" prefixes.
        Assert.Equal(
            @"{""variables"":[{""key"":""r"",""varType"":""text""}],""steps"":[{""key"":""sys:writeClipboard"",""inputs"":{""text"":""hi"",""type"":""text""}}],"
            + @"""subPrograms"":[{""steps"":[{""key"":""sys:subprogram"",""subProgram"":""s"",""inputs"":{""n"":""1""},""outputs"":{""r"":""r""}}],""name"":""s"",""payloadType"":""xAction""}]}",
            JObject.Parse(text).ToString(Formatting.None));
        // Canonicalizing must not change the caller's object; the root payloadType is still
        // present afterwards.
        Assert.Equal("xAction", data["payloadType"]);
    }

    [Fact]
    public void Envelope_defaults_are_dropped_on_the_root_only()
    {
        // The root keys differ in case and the values carry spaces or use 1 for true, yet all
        // three are still treated as defaults and dropped.
        var data = JObject.Parse(@"{""PayloadType"":"" XAction "",""LimitSingleInstance"":1,""summaryExpression"":"" "",
            ""subPrograms"":[{""payloadType"":""xAction"",""limitSingleInstance"":true,""SummaryExpression"":""$$""}]}");

        ProgramEnvelopeDefaults.OmitFrom(data);

        // The sub-program keeps its payloadType and limitSingleInstance, which shows that these
        // defaults are only dropped at the root.
        Assert.Equal(@"{""subPrograms"":[{""payloadType"":""xAction"",""limitSingleInstance"":true}]}", data.ToString(Formatting.None));
    }

    [Fact]
    public void SubProgram_io_keys_fold_to_bare_names()
    {
        var root = JObject.Parse(@"{""steps"":[{""key"":""sys:subprogram"",""inputs"":{""var:count.var"":""n"",""summary"":""s""},""outputs"":{""var:total"":""t"",""isSuccess"":""ok""}}]}");

        ProgramSourceSubProgramIoFold.MigrateToBareKeysInPlace(root);

        var step = root["steps"]![0]!;
        // Each folded key loses its "var:" prefix but keeps a ".var" binding suffix, and it moves
        // after the keys that had no prefix, so "summary" precedes "count.var".
        Assert.Equal(new[] { "summary", "count.var" }, ((JObject)step["inputs"]!).Properties().Select(p => p.Name));
        Assert.Equal(new[] { "isSuccess", "total" }, ((JObject)step["outputs"]!).Properties().Select(p => p.Name));
    }

    [Fact]
    public void Native_to_canonical_and_back_merges_into_baseline()
    {
        // The native program carries host-only fields, an input object with an extra member, a
        // VarKey binding and a sub-program Id, none of which the canonical form holds.
        var native = JObject.Parse(@"{""Steps"":[
            {""StepRunnerKey"":""sys:log"",""InputParams"":{""message"":{""Value"":""hello"",""Extra"":1}},""HostOnly"":true},
            {""StepRunnerKey"":""sys:notify"",""InputParams"":{""msg"":{""VarKey"":""name""}}}],
            ""Variables"":[{""Key"":""name"",""Type"":0,""HostOnly"":""keep""}],
            ""SubPrograms"":[{""Id"":""sub-1"",""Name"":""helper"",""Steps"":[]}]}");

        var caw = V1ProgramSourceCodec.FromNative(native);
        Assert.Equal("quicker.action.v1", caw["$schema"]);
        // A VarKey binding becomes a ".var" input, each step gets a generated stepId starting
        // "qkrpc:", and type code 0 becomes "text".
        Assert.Equal("name", caw["steps"]![1]!["inputs"]!["msg.var"]);
        Assert.StartsWith("qkrpc:", caw["steps"]![0]!.Value<string>("stepId"));
        Assert.Equal("text", caw["variables"]![0]!["varType"]);

        // Converting back with the original as baseline gives an identical native object, so the
        // generated stepId is not written and host-only data is kept.
        Assert.True(JToken.DeepEquals(native, V1ProgramSourceCodec.ToNative(caw, native)));

        var edited = (JObject)caw.DeepClone();
        edited["steps"]![0]!["inputs"]!["message"] = 5;
        edited["variables"]![0]!["varType"] = "number";
        var merged = V1ProgramSourceCodec.ToNative(edited, native);

        var step = merged["Steps"]![0]!;
        // The edited number 5 is written as the string Value "5" while the baseline's Extra member
        // stays.
        Assert.Equal(@"{""Value"":""5"",""Extra"":1}", step["InputParams"]!["message"]!.ToString(Formatting.None));
        Assert.True(step.Value<bool>("HostOnly"));
        Assert.Null(step["StepId"]);
        // Changing varType to "number" writes code 1 but keeps the variable's HostOnly field, and
        // the untouched second step and the sub-program Id come back unchanged.
        Assert.Equal(1, merged["Variables"]![0]!.Value<int>("Type"));
        Assert.Equal("keep", merged["Variables"]![0]!["HostOnly"]);
        Assert.True(JToken.DeepEquals(native["Steps"]![1], merged["Steps"]![1]));
        Assert.Equal("sub-1", merged["SubPrograms"]![0]!["Id"]);

        // When only a canonical baseline is given, keys and names still come through from the
        // edited source.
        var fromSource = V1ProgramSourceCodec.ToNative(edited, baselineCaw: caw);
        Assert.Equal("name", fromSource["Variables"]![0]!["Key"]);
        Assert.Equal("helper", fromSource["SubPrograms"]![0]!["Name"]);
    }

    [Fact]
    public void NormalizeForSave_keeps_sub_program_ids_from_baseline()
    {
        var baseline = JObject.Parse(@"{""subPrograms"":[{""id"":""sub-1"",""name"":""helper""},{""id"":""sub-2"",""name"":""other""}]}");
        // The sources here are a name found in the baseline, a new name, a missing name and a
        // repeated name.
        var caw = JObject.Parse(@"{""subPrograms"":[{""name"":""helper""},{""name"":""fresh""},{},{""name"":""twin""},{""name"":""twin""}]}");

        var saved = V1ProgramSourceCodec.NormalizeForSave(caw, baseline);

        // Only "helper" finds its baseline ID; every other entry gets a fresh 36-character ID, and
        // the input object stays without ids.
        Assert.Equal("sub-1", saved["subPrograms"]![0]!["id"]);
        Assert.All(saved["subPrograms"]!.Skip(1), sub => Assert.Matches("^[0-9a-f-]{36}$", sub.Value<string>("id")));
        Assert.Null(caw["subPrograms"]![0]!["id"]);
    }

    /// <summary>
    /// A null message means FromNative must succeed, so an unknown type string is accepted on the
    /// way in. Repeated step IDs, variable keys that differ only in property-name case, and both
    /// aliases on one step are each refused.
    /// </summary>
    [Theory]
    [InlineData(@"{""Steps"":[{""StepRunnerKey"":""sys:log"",""StepId"":""a""},{""StepRunnerKey"":""sys:log"",""StepId"":""a""}]}", "Duplicate step ID")]
    [InlineData(@"{""Variables"":[{""Key"":""a"",""Type"":""blob""}]}", null)]
    [InlineData(@"{""Variables"":[{""Key"":""a""},{""key"":""a""}]}", "Duplicate variable key")]
    [InlineData(@"{""Steps"":[{""StepRunnerKey"":""sys:log"",""stepRunnerKey"":""sys:log""}]}", "Ambiguous native aliases")]
    public void FromNative_refuses_ambiguous_programs(string json, string? message)
    {
        var error = Record.Exception(() => V1ProgramSourceCodec.FromNative(JObject.Parse(json)));

        if (message is null)
        {
            Assert.Null(error);
        }
        else
        {
            Assert.Contains(message, Assert.IsType<ProgramSourceException>(error).Message);
        }
    }

    [Fact]
    public void ToNative_refuses_unknown_type_and_unresolved_file()
    {
        var unknownType = JObject.Parse(@"{""variables"":[{""key"":""a"",""varType"":""blob""}]}");
        var fileBound = JObject.Parse(@"{""steps"":[{""key"":""sys:log"",""inputs"":{""message.file"":""a.txt""}}]}");

        // Unlike FromNative, ToNative refuses an unknown type name, and it refuses a ".file"
        // binding with the code source_file_unresolved.
        Assert.Contains("Unknown variable type", Assert.Throws<ProgramSourceException>(() => V1ProgramSourceCodec.ToNative(unknownType)).Message);
        Assert.Equal("source_file_unresolved", Assert.Throws<ProgramSourceException>(() => V1ProgramSourceCodec.ToNative(fileBound)).Code);
    }

    /// <summary>
    /// Type names match ignoring case, an integer is its own code, and a digit string is read as a
    /// number, so the three cases give 12, 7 and 13.
    /// </summary>
    [Theory]
    [InlineData("\"Integer\"", 12)]
    [InlineData("7", 7)]
    [InlineData("\"13\"", 13)]
    public void ToNative_encodes_variable_types(string type, int code)
    {
        var caw = JObject.Parse(@"{""variables"":[{""key"":""a"",""varType"":" + type + "}]}");

        Assert.Equal(code, V1ProgramSourceCodec.ToNative(caw)["Variables"]![0]!.Value<int>("Type"));
    }

    [Fact]
    public void Lossless_json_refuses_duplicates_and_keeps_numbers()
    {
        // Number text is kept exactly, including the trailing zero in 1.10 and digits beyond the
        // range of long.
        var parsed = LosslessProgramJson.ParseObject(@"{""a"":1.10,""b"":1,""c"":true,""big"":123456789012345678901234567890}");

        Assert.Equal("1.10", parsed["a"]!.ToString(Formatting.None));
        Assert.Equal(JTokenType.Integer, parsed["b"]!.Type);
        Assert.Equal(JTokenType.Boolean, parsed["c"]!.Type);
        Assert.Equal("123456789012345678901234567890", parsed["big"]!.ToString(Formatting.None));
        // Duplicate keys, a non-object root and truncated text each throw JsonReaderException.
        Assert.Throws<JsonReaderException>(() => LosslessProgramJson.ParseObject(@"{""a"":1,""a"":2}"));
        Assert.Throws<JsonReaderException>(() => LosslessProgramJson.ParseObject("[1]"));
        Assert.Contains("Invalid native program JSON", Assert.Throws<JsonReaderException>(() => LosslessProgramJson.ParseObject("{")).Message);
        // TryParseNumber rejects a leading zero such as "01" but accepts "-0" and keeps its sign.
        Assert.False(LosslessProgramJson.TryParseNumber("01", out _));
        Assert.True(LosslessProgramJson.TryParseNumber("-0", out var negativeZero));
        Assert.Equal("-0", negativeZero.ToString(Formatting.None));
    }

    [Fact]
    public void Descriptor_describes_build_and_formats()
    {
        var descriptor = ProgramSourceCodecDescriptor.Describe();

        Assert.Equal("QuickerRpc.AgentModel", (string?)descriptor["source"]!["assemblyName"]);
        Assert.Equal("known", (string?)descriptor["source"]!["identityStatus"]);
        // The descriptor lists both the source format and the action format as accepted inputs,
        // and it marks the build identity as known.
        Assert.Equal("[\"quicker.program.source.v1\",\"quicker.action.v1\"]", descriptor["formats"]!["inputs"]!.ToJsonString());
        Assert.Matches("^sha256:[0-9a-f]{64}$", (string?)descriptor["descriptorRevision"]);
    }
}
