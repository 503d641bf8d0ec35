/*
 * Tests the clipboard step's control field "type": how its value is implied from bound parameters,
 * when it may be omitted or filled in, and how conflicts are refused. It also tests converting
 * step aliases between short and legacy names, and reading a compressed program as native JSON.
 * Clipboard gives the writeClipboard branch table used by the control tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Proto.V1;
using QuickerRpc.AgentModel.XAction.Proto;
using QuickerRpc.AgentModel.XAction.Source;
using Xunit;

namespace QuickerRpc.AgentModel.Tests;

public class ControlAndProtoTests
{
    /// <summary>
    /// The runner key is given with spaces around it, so TryGet must trim before looking it up. The
    /// ! makes every test here depend on the table existing.
    /// </summary>
    private static ControlBranchTable Clipboard => ProgramSourceControlImplication.TryGet(" sys:writeClipboard ")!;

    /// <summary>
    /// One bound branch parameter implies its own value, two parameters from different branches
    /// conflict, and an unrelated parameter implies nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "html" }, ImplyKind.Value, "html")]
    [InlineData(new[] { "text" }, ImplyKind.Value, "text")]
    [InlineData(new[] { "imageVar", "customFormat" }, ImplyKind.Conflict, null)]
    [InlineData(new[] { "unrelated" }, ImplyKind.None, null)]
    public void Imply_decides_control_value_from_bound_params(string[] bound, ImplyKind kind, string? value)
    {
        var result = ProgramSourceControlImplication.Imply(Clipboard, bound);

        Assert.Equal(kind, result.Kind);
        Assert.Equal(value, result.Value);
    }

    [Fact]
    public void Control_field_is_omitted_or_filled_from_bound_params()
    {
        // With type "html" and html bound, type can be omitted, but an explicit "text" that
        // disagrees with the bound html cannot.
        var implied = JObject.Parse(@"{""type"":""html"",""html.var"":""h""}");
        var explicitOther = JObject.Parse(@"{""type"":""text"",""html.var"":""h""}");
        var missing = JObject.Parse(@"{""imageVar"":""img""}");

        ProgramSourceControlImplication.MaterializeInputsInPlace(Clipboard, missing, expanded: true);

        Assert.True(ProgramSourceControlImplication.CanOmit(Clipboard, implied));
        Assert.False(ProgramSourceControlImplication.CanOmit(Clipboard, explicitOther));
        // In expanded form, a missing control is filled as an object with "value", here "image"
        // implied by imageVar.
        Assert.Equal(@"{""imageVar"":""img"",""type"":{""value"":""image""}}", missing.ToString(Formatting.None));
        // BoundParamKeys strips the ".var" suffix and leaves out the control key itself.
        Assert.Equal(new[] { "html" }, ProgramSourceControlImplication.BoundParamKeys(implied, "type"));
        // With nothing bound, the implied value falls back to "auto".
        Assert.Equal("auto", ProgramSourceControlImplication.ImpliedOrDefault(Clipboard, Array.Empty<string>()));
    }

    [Fact]
    public void Conflicting_branches_are_refused_unless_control_is_set()
    {
        var conflict = JObject.Parse(@"{""steps"":[{""key"":""sys:writeClipboard"",""inputs"":{""imageVar.var"":""a"",""customFormat"":""b""}}]}");
        var settled = JObject.Parse(@"{""steps"":[{""key"":""sys:writeClipboard"",""inputs"":{""type"":""custom"",""imageVar.var"":""a"",""customFormat"":""b""}}]}");

        // Without an explicit type, imageVar and customFormat conflict, and the error names the
        // step path. Setting type to "custom" settles the conflict and nothing is thrown.
        var error = Assert.Throws<ProgramSourceException>(() => ProgramSourceControlImplication.RequireConsistentBranchesRecursive(conflict));
        ProgramSourceControlImplication.RequireConsistentBranchesRecursive(settled);

        Assert.Equal("branch_conflict", error.Code);
        Assert.Contains("path steps[0]", error.Message);
    }

    [Fact]
    public void Step_aliases_convert_between_short_and_compatible_names()
    {
        // The step holds a long runner key beside a blank short key, a capitalized InputParams,
        // and a nested step with long names.
        var step = JObject.Parse(@"{""stepRunnerKey"":""sys:if"",""key"":"" "",""InputParams"":{""a"":1},""ifSteps"":[{""StepRunnerKey"":""sys:log"",""outputParams"":{}}]}");

        AgentStepWireAliases.ToShort(step);
        // ToShort replaces the blank key, renames inputs and outputs, and recurses into ifSteps;
        // the renamed keys end up after the rest.
        Assert.Equal(@"{""key"":""sys:if"",""ifSteps"":[{""key"":""sys:log"",""outputs"":{}}],""inputs"":{""a"":1}}", step.ToString(Formatting.None));
        Assert.Equal("inputs", AgentStepWireAliases.InputMapWireSegment(step));

        AgentStepWireAliases.ToLegacy(step);
        Assert.Equal("sys:if", AgentStepWireAliases.ReadRunnerKey(step));
        Assert.NotNull(AgentStepWireAliases.ReadInputMap(step));
        // ToLegacy writes the long names back and drops the short key.
        Assert.Equal(new[] { "ifSteps", "stepRunnerKey", "inputParams" }, step.Properties().Select(p => p.Name));
        Assert.Equal("outputParams", AgentStepWireAliases.OutputMapWireSegment((JObject)step["ifSteps"]![0]!));
        // ReadRunnerKey falls back to the short key when the long one is null.
        Assert.Equal("sys:log", AgentStepWireAliases.ReadRunnerKey(JObject.Parse(@"{""stepRunnerKey"":null,""key"":""sys:log""}")));
    }

    [Fact]
    public void Compressed_program_reads_as_native_program()
    {
        var step = new AgentCompressedStep { StepRunnerKey = "sys:if", StepId = "s1", DelayMs = 5 };
        step.InputParams.Add("condition", new AgentCompressedInputParam { VarKey = "flag" });
        step.IfSteps.Add(new AgentCompressedStep { StepRunnerKey = "sys:log", InputParams = { ["message"] = new AgentCompressedInputParam { Value = "hi" } } });
        // The output key uses the U+001F separator, which reads back as "var:out".
        step.OutputParams.Add("var\u001Fout", "r");
        var program = new AgentCompressedProgram { Steps = { step }, Variables = { new AgentCompressedVariable { Key = "flag", Type = 2, IsInput = true } } };

        var caw = V1ProgramSourceCodec.FromNative(AgentCompressedProgramJson.ToJObject(program));

        // Type code 2 becomes "boolean", VarKey becomes a ".var" input, and DelayMs and nested
        // IfSteps carry through.
        Assert.Equal(@"{""key"":""flag"",""varType"":""boolean"",""isInput"":true}", caw["variables"]![0]!.ToString(Formatting.None));
        var ifStep = caw["steps"]![0]!;
        Assert.Equal("flag", ifStep["inputs"]!["condition.var"]);
        Assert.Equal("r", ifStep["outputs"]!["var:out"]);
        Assert.Equal(5, ifStep.Value<int>("delayMs"));
        Assert.Equal("hi", ifStep["ifSteps"]![0]!["inputs"]!["message"]);
        // ToJObject writes camelCase names and keeps the numeric type.
        Assert.Equal(@"{""key"":""flag"",""type"":2,""isInput"":true}", AgentCompressedProgramJson.ToJObject(program.Variables[0]).ToString(Formatting.None));
        Assert.Equal("sys:log", AgentCompressedProgramJson.ToJObject(step.IfSteps[0])["stepRunnerKey"]);
    }
}
