/*
 * Tests icon search ranking and glyph collapsing, score tiers, query and limit normalization,
 * keyword page search, and image-source formatting. It also tests the reflection capture of a
 * native input policy from locally declared types, and the bundled guide with its provenance. The
 * icon tests run against a fixed five-entry table, so the expected lists follow directly from
 * those entries.
 */
using System;
using System.Collections.Generic;
using QuickerRpc.AgentModel.Catalog;
using QuickerRpc.AgentModel.Guides;
using Xunit;

namespace QuickerRpc.AgentModel.Tests;

public class CatalogAndGuideTests
{
    /// <summary>
    /// Style is the part of the name before the first underscore, so "Solid_Hammer" gets "Solid".
    /// Every name passed here must contain an underscore, or IndexOf returns -1 and Substring
    /// throws.
    /// </summary>
    private static FontAwesomeIconEntry Icon(string name, string icon, string label = "") =>
        new() { Name = name, Icon = icon, Label = label, Style = name.Substring(0, name.IndexOf('_')) };

    /// <summary>
    /// Solid_Hammer and Light_Hammer share the glyph "hammer", so a collapsed result keeps only one
    /// of them. Solid_Gavel has an empty Icon, which CollapseToEnumNames never merges with another
    /// entry.
    /// </summary>
    private static readonly FontAwesomeIconEntry[] Icons =
    {
        Icon("Solid_Hammer", "hammer", "Hammer"),
        Icon("Light_Hammer", "hammer", "Hammer"),
        Icon("Solid_HammerWar", "hammer-war", "War Hammer"),
        Icon("Light_House", "house", "House"),
        Icon("Solid_Gavel", "", "Gavel hammer"),
    };

    [Fact]
    public void Icon_search_ranks_and_collapses_glyphs()
    {
        var compact = FontAwesomeIconSearch.Search(Icons, " hammer ", null);
        var expanded = FontAwesomeIconSearch.Search(Icons, "hammer", 2, expand: true);
        var everything = FontAwesomeIconSearch.Search(Icons, "", null);

        // The collapsed query keeps Light_Hammer as the single hammer glyph and reports the
        // trimmed keyword "hammer". The unexpanded call passes a null limit, and the result still
        // holds all three matches.
        Assert.Equal(new[] { "Light_Hammer", "Solid_HammerWar", "Solid_Gavel" }, compact.Names);
        Assert.Equal("hammer", compact.Keyword);
        // With expand set, both hammer-glyph entries come back, and the limit of 2 cuts the list
        // before Solid_HammerWar.
        Assert.Equal(new[] { "Light_Hammer", "Solid_Hammer" }, expanded.Names);
        // An empty query returns every glyph once, in name order, and reports no keyword.
        Assert.Equal(new[] { "Light_Hammer", "Light_House", "Solid_Gavel", "Solid_HammerWar" }, everything.Names);
        Assert.Null(everything.Keyword);
    }

    /// <summary>
    /// The expected scores form descending tiers. The full name "solidhammer" scores 200,
    /// "warhammer" against Solid_HammerWar's "War Hammer" scores 150, and the name prefix
    /// "solidham" scores 120. The shorter partial matches "war" and "ham" score 100 and 80, and
    /// "nail" scores 0 because it matches nothing.
    /// </summary>
    [Theory]
    [InlineData("solidhammer", 200)]
    [InlineData("warhammer", 150)]
    [InlineData("solidham", 120)]
    [InlineData("war", 100)]
    [InlineData("ham", 80)]
    [InlineData("nail", 0)]
    public void Icon_score_tiers(string query, int score)
    {
        // Picks the gavel for "nail", Solid_Hammer for the two "solid" queries, and
        // Solid_HammerWar for "warhammer", "war" and "ham".
        var entry = query == "nail" ? Icons[4] : query is "solidhammer" or "solidham" ? Icons[0] : Icons[2];

        Assert.Equal(score, FontAwesomeIconSearch.ComputeScore(entry, query));
    }

    [Fact]
    public void Icon_query_and_limit_are_normalized()
    {
        // Normalization lowercases the query and drops spaces, hyphens, underscores and colons, so
        // a query made only of separators becomes empty.
        Assert.Equal("solidhammer", FontAwesomeIconSearch.Normalize(" Solid-Hammer: "));
        Assert.Equal(string.Empty, FontAwesomeIconSearch.Normalize(" _- "));
        // A limit of 0 falls back to 40, anything over 200 is capped at 200, and a value in range
        // such as 7 passes through unchanged.
        Assert.Equal(40, FontAwesomeIconSearch.ClampLimit(0));
        Assert.Equal(200, FontAwesomeIconSearch.ClampLimit(500));
        Assert.Equal(7, FontAwesomeIconSearch.ClampLimit(7));
    }

    [Fact]
    public void Icon_page_search_uses_bundled_keywords()
    {
        var catalog = new[] { "Solid_House", "Brands_Github", "Solid_Hammer", "Light_Hammer", "Solid_ArrowUp" };

        // The page search works on bare enum names, and the Chinese query matches only through the
        // bundled keyword resource, which the first assertion requires to be present.
        var chinese = FontAwesomeIconPageSearch.Search(catalog, "锤子", null);
        // The style filter "brand" selects the Brands style, and take 1 returns only
        // Brands_Github.
        var paged = FontAwesomeIconPageSearch.Search(catalog, "", "brand", skip: 0, take: 1);
        // With no query and no style, skip 1 and take 2 leave names beyond the page, so HasMore is
        // true.
        var all = FontAwesomeIconPageSearch.Search(catalog, null, null, skip: 1, take: 2);

        Assert.True(FontAwesomeIconPageSearch.IsKeywordResourceAvailable);
        Assert.Equal(new[] { "Solid_Hammer", "Light_Hammer" }, chinese.Names);
        Assert.Equal(new[] { "Brands_Github" }, paged.Names);
        Assert.Equal("Brands", paged.Style);
        Assert.Equal(new[] { "Solid_Hammer", "Light_Hammer" }, all.Names);
        Assert.True(all.HasMore);
        Assert.Equal(70, FontAwesomeIconPageSearch.Score("Solid_ArrowUp", "arrowup zzz"));
        Assert.Equal(80, FontAwesomeIconPageSearch.Score("Solid_ArrowUp", "向上"));
    }

    /// <summary>
    /// Format trims the name, strips a case-insensitive "fa:" prefix, trims the colour and prefixes
    /// it with "#". A name that is empty after the prefix gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Solid_Hammer", null, "fa:Solid_Hammer")]
    [InlineData(" FA:Solid_Hammer ", " ff0000 ", "fa:Solid_Hammer:#ff0000")]
    [InlineData("fa:", "#fff", "")]
    public void Icon_spec_formats_image_source(string name, string? color, string expected)
    {
        Assert.Equal(expected, FontAwesomeIconSpec.Format(name, color));
    }

    public enum VarType { Text, Number }
    public enum Mode { Plain, Both, Var, Result }
    public interface IMultiOperationStep { }
    public sealed class MultiRunner : IMultiOperationStep { }
    public sealed class SelectionItem { public string? Value { get; set; } }

    /// <summary>
    /// The defaults give a number-typed input with default 1.5, one option "a", a valid-for list
    /// and a visible expression, so a single Capture call covers each policy field.
    /// </summary>
    public sealed class InputDefinition
    {
        public VarType Type { get; set; } = VarType.Number;
        public Mode VariableMode { get; set; } = Mode.Both;
        public bool AllowInput { get; set; } = true;
        public bool IsControlField { get; set; }
        public object DefaultValue { get; set; } = 1.5;
        public List<SelectionItem> SelectionItems { get; set; } = new() { new SelectionItem { Value = "a" } };
        public string[] ValidForList { get; set; } = { "text" };
        public List<string>? InvalidForList { get; set; }
        public string? VisibleExpression { get; set; } = "x > 1";
        public object? VisibleWhen { get; set; }
    }

    [Fact]
    public void Native_input_policy_is_captured_by_reflection()
    {
        var policy = StepRunnerNativeInputPolicy.Capture(new InputDefinition());
        // Setting VisibleWhen and adding an option with a null Value makes both VisibilityKnown
        // and PolicyKnown false.
        var hidden = StepRunnerNativeInputPolicy.Capture(new InputDefinition { VisibleWhen = "rule", SelectionItems = { new SelectionItem() } });

        Assert.True(policy.PolicyKnown);
        Assert.True(policy.VisibilityKnown);
        // VarType is the enum's integer value, so Number gives 1, and the double default 1.5 is
        // reported as the text "1.5".
        Assert.Equal(1, policy.VarType);
        Assert.Equal("1.5", policy.DefaultControlValue);
        Assert.Equal(new[] { "a" }, policy.Options);
        Assert.Equal(new[] { "text" }, policy.ValidFor);
        Assert.True(policy.HasValidFor);
        Assert.False(policy.HasInvalidFor);
        Assert.Equal("x > 1", policy.VisibleExpression);
        Assert.False(hidden.VisibilityKnown);
        Assert.False(hidden.PolicyKnown);
        // A plain object yields no known policy.
        Assert.False(StepRunnerNativeInputPolicy.Capture(new object()).PolicyKnown);
        // A runner implementing IMultiOperationStep, a runner without that interface, and null
        // each give a different unknown-visibility reason; the runner without it gives none.
        Assert.Equal("NATIVE_OPERATION_MEMBERSHIP_REQUIRES_CONTEXT", StepRunnerNativeInputPolicy.CaptureRunnerVisibilityUnknownReason(new MultiRunner()));
        Assert.Null(StepRunnerNativeInputPolicy.CaptureRunnerVisibilityUnknownReason(new InputDefinition()));
        Assert.Equal("NATIVE_RUNNER_VISIBILITY_UNKNOWN", StepRunnerNativeInputPolicy.CaptureRunnerVisibilityUnknownReason(null!));
    }

    [Fact]
    public void Guide_is_handed_out_with_provenance()
    {
        // Provenance marks the guide as the bundled fallback from this assembly, with revisions
        // written as "sha256:" followed by the hex digest.
        var guide = ActionAuthoringGuideService.GetBundledGuide();

        Assert.Contains("subProgram", (string?)guide["markdown"]);
        Assert.NotNull(guide["schema"]!["properties"]!["steps"]);
        var provenance = guide["provenance"]!;
        Assert.Equal("bundled-fallback", (string?)provenance["source"]!["kind"]);
        Assert.Equal("QuickerRpc.AgentModel", (string?)provenance["source"]!["assemblyName"]);
        Assert.Matches("^sha256:[0-9a-f]{64}$", (string?)provenance["indexRevision"]);
        Assert.StartsWith("sha256:", (string?)provenance["contentRevision"], StringComparison.Ordinal);
    }
}
