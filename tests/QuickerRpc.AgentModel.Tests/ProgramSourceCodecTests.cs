/*
 * Tests the YAML program source codec. It covers encoding canonical JSON to sugared YAML and
 * decoding it back, checking the primary output against a runner catalog, round-trip guards, YAML
 * scalar forms, and the error codes and line numbers reported for bad input. SugaredSource and
 * Program() describe the same program in the two forms, so the encode and decode tests check each
 * other.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Catalog;
using QuickerRpc.AgentModel.XAction.Source;
using Xunit;

namespace QuickerRpc.AgentModel.Tests;

public class ProgramSourceCodecTests
{
    /// <summary>
    /// In the sugared form, "log: hello" stands for sys:log with its message, and "&gt;&gt;" binds
    /// the primary output. "else if" nests a further if inside the else branch, "each" puts its
    /// body in ifSteps, and the sub-program step folds its inputs. $schema is written last.
    /// </summary>
    private const string SugaredSource = @"variables:
  - key: res
    varType: text
  - key: items
    varType: list
steps:
  - log: hello
  - jsscript:
      data:
        var: items
      script: return 1
      >>: res
  - if:
      condition: ""$=res > 1""
      then:
        - notify: ""$$big {res}""
      else if:
        condition: ""$=res > 0""
        then:
          - log: small
        else:
          - comment: none
  - each:
      input:
        var: items
      then:
        - log: next
  - subProgram: helper
    inputs:
      count: ""5""
$schema: quicker.program.source.v1
";

    /// <summary>
    /// The variable res has no varType here, while SugaredSource shows it as text, so encoding
    /// fills the default type.
    /// </summary>
    private static JObject Program() => JObject.Parse(@"{""steps"":[
        {""key"":""sys:log"",""inputs"":{""message"":""hello""}},
        {""key"":""sys:jsscript"",""inputs"":{""script"":""return 1"",""data.var"":""items""},""outputs"":{""return"":""res""}},
        {""key"":""sys:if"",""inputs"":{""condition"":""$=res > 1""},""ifSteps"":[{""key"":""sys:notify"",""inputs"":{""msg"":""$$big {res}""}}],
         ""elseSteps"":[{""key"":""sys:if"",""inputs"":{""condition"":""$=res > 0""},""ifSteps"":[{""key"":""sys:log"",""inputs"":{""message"":""small""}}],
           ""elseSteps"":[{""key"":""sys:comment"",""inputs"":{""note"":""none""}}]}]},
        {""key"":""sys:each"",""inputs"":{""input.var"":""items""},""ifSteps"":[{""key"":""sys:log"",""inputs"":{""message"":""next""}}]},
        {""key"":""sys:subprogram"",""inputs"":{""subProgram"":""helper"",""var:count"":""5""}}
        ],""variables"":[{""key"":""res""},{""key"":""items"",""varType"":""list""}]}");

    /// <summary>
    /// The catalog lists only sys:jsscript, with the given output keys, so each test controls which
    /// outputs exist.
    /// </summary>
    private static StepRunnerCatalog Catalog(params string[] outputs) => new(new[]
    {
        new StepRunnerAgentSchema
        {
            Key = "sys:jsscript",
            OutputParamDefs = new List<StepRunnerParamDef>(System.Array.ConvertAll(outputs, key => new StepRunnerParamDef { Key = key })),
        },
    });

    [Fact]
    public void Encode_writes_sugared_source()
    {
        Assert.Equal(SugaredSource, ProgramSourceCodec.Encode(Program()));
    }

    [Fact]
    public void Decode_gives_back_canonical_json()
    {
        var expected = CawCanonicalizer.Canonicalize(Program());
        // The expected object is canonicalized again after $schema is added, so both sides of the
        // comparison go through the same form.
        expected["$schema"] = ProgramSourceSchemas.ActionV1;

        var decoded = ProgramSourceCodec.Decode(SugaredSource);

        Assert.True(JToken.DeepEquals(CawCanonicalizer.Canonicalize(expected), decoded), decoded.ToString());
        // The ">>" shorthand lands on the output "return".
        Assert.Equal("res", decoded["steps"]![1]!["outputs"]!["return"]);
    }

    [Fact]
    public void Decode_with_catalog_checks_primary_output()
    {
        var yaml = "steps:\n  - jsscript:\n      script: x\n      >>: res\n";

        var accepted = ProgramSourceCodec.Decode(yaml, Catalog("return", "isSuccess"));
        var refused = Assert.Throws<ProgramSourceException>(() => ProgramSourceCodec.Decode(yaml, Catalog("isSuccess", "value")));

        Assert.Equal("res", accepted["steps"]![0]!["outputs"]!["return"]);
        Assert.Equal("no_primary_output", refused.Code);
        Assert.Contains("outputs: { value: res }", refused.Message);
        Assert.Contains("line 2", refused.Message);
    }

    [Fact]
    public void Roundtrip_guards()
    {
        var program = Program();
        program["$schema"] = ProgramSourceSchemas.ActionV1;
        // A program already in canonical form passes the round-trip guard, while the sugar key
        // "log" inside JSON does not round-trip and is refused.
        ProgramSourceCodec.RequireLosslessRoundtrip(program);
        var sugarInJson = JObject.Parse(@"{""$schema"":""quicker.action.v1"",""steps"":[{""log"":""x""}]}");
        var refused = Assert.Throws<ProgramSourceException>(() => ProgramSourceCodec.RequireLosslessRoundtrip(sugarInJson));

        Assert.Equal("source_roundtrip_mismatch", refused.Code);
        // CanonicalizeSource turns the long step form into sugar and writes $schema first.
        Assert.Equal(
            "$schema: quicker.program.source.v1\nsteps:\n  - log: hi\n",
            ProgramSourceCodec.CanonicalizeSource("steps:\n  - key: sys:log\n    inputs:\n      message: hi\n"));
        Assert.Equal(CawCanonicalizer.CanonicalizeToText(program), ProgramSourceCodec.RoundtripCawText(program));
    }

    [Fact]
    public void Decode_reads_block_scalars_quoted_keys_and_empty_first_keys()
    {
        // The first key "desc:" of a list item has an empty value, yet the item's key is still
        // read. The quoted key with escapes decodes to a quote and a newline, and the tab inside
        // the block scalar is kept.
        var decoded = ProgramSourceCodec.Decode("variables:\n  - desc:\n    key: a\nsteps:\n  - jsscript:\n      \"say \\\"hi\\\"\\n\": x\n"
            + "      script: |\n        if x:\n        \tpass\n      data:\n        - |\n          one\n          two\n");

        Assert.Equal("a", decoded["variables"]![0]!["key"]);
        var inputs = (JObject)decoded["steps"]![0]!["inputs"]!;
        Assert.Equal("x", inputs["say \"hi\"\n"]);
        Assert.Equal("if x:\n\tpass\n", inputs["script"]);
        Assert.Equal("one\ntwo\n", inputs["data"]![0]);
    }

    [Fact]
    public void Encode_keeps_multiline_text_through_decode()
    {
        // The data value "\n" needs the keep-chomping block "|+" to survive, and the script's
        // leading spaces must survive the decode.
        var program = JObject.Parse(@"{""steps"":[{""key"":""sys:jsscript"",""inputs"":{""script"":""  a\nb"",""data"":""\n""}}]}");

        var yaml = ProgramSourceCodec.Encode(program);

        Assert.Contains("data: |+\n", yaml);
        Assert.Equal("  a\nb", ProgramSourceCodec.Decode(yaml)["steps"]![0]!["inputs"]!["script"]);
    }

    /// <summary>
    /// Each case pairs bad YAML with its expected code, and with a line number where one is given.
    /// The cases include tab indentation, anchors, an unknown schema, unknown sugar, nested or
    /// mixed bindings, and a literal starting "$=". Others are "&gt;&gt;" beside outputs, a scalar
    /// where a map is expected, clipboard branches in conflict, an if without a condition,
    /// duplicate body keys, and a list at the root.
    /// </summary>
    [Theory]
    [InlineData("steps:\n\t- log: hi\n", "yaml_parse_error", null)]
    [InlineData("steps:\n  - log: &a hi\n", "yaml_alias_forbidden", null)]
    [InlineData("$schema: other\n", "schema_unsupported", null)]
    [InlineData("steps:\n  - log: hi\n  - note: x\n", "unknown_sugar", "line 3")]
    [InlineData("steps:\n  - jsscript:\n      data:\n        a:\n          var: x\n", "nested_bind", null)]
    [InlineData("steps:\n  - log:\n      message:\n        var: x\n        lit: y\n", "mixed_bind", null)]
    [InlineData("steps:\n  - log:\n      message:\n        lit: $=x\n", "lit_dollar_prefix", null)]
    [InlineData("steps:\n  - jsscript:\n      script: x\n      >>: a\n      outputs:\n        b: c\n", "mixed_bind", "line 2")]
    [InlineData("steps:\n  - jsscript: hi\n", "unknown_sugar", "line 2")]
    [InlineData("steps:\n  - writeClipboard:\n      imageVar: a\n      customFormat: b\n", "branch_conflict", "line 2")]
    [InlineData("steps:\n  - if:\n      condition: a\n      else if:\n        condition: b\n      else: []\n", "unknown_sugar", null)]
    [InlineData("steps:\n  - if:\n      then: []\n", "caw_invalid", null)]
    [InlineData("steps:\n  - each:\n      input: x\n      then: []\n      loopSteps: []\n", "unknown_sugar", "line 2")]
    [InlineData("steps:\n  - key: sys:each\n    then:\n      - log: a\n    ifSteps:\n      - log: b\n", "unknown_sugar", "line 2")]
    [InlineData("- log: hi\n", "caw_invalid", null)]
    public void Decode_errors_carry_code_and_line(string yaml, string code, string? line)
    {
        var error = Assert.Throws<ProgramSourceException>(() => ProgramSourceCodec.Decode(yaml));

        Assert.Equal(code, error.Code);
        if (line is not null)
        {
            Assert.Contains(line, error.Message);
        }
    }

    [Fact]
    public void Encode_refuses_a_parameter_bound_two_ways()
    {
        // A parameter given both as a literal and as ".var" cannot be written as sugar, so Encode
        // refuses it with mixed_bind.
        var program = JObject.Parse(@"{""steps"":[{""key"":""sys:log"",""inputs"":{""message"":""y"",""message.var"":""x""}}]}");

        Assert.Equal("mixed_bind", Assert.Throws<ProgramSourceException>(() => ProgramSourceCodec.Encode(program)).Code);
    }
}
