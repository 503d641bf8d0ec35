/*
 * Holds the schema identifiers of the source and action formats, and a per-runner table that maps
 * each value of a control parameter to the parameters of that branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickerRpc.AgentModel.XAction.Source;

public static class ProgramSourceSchemas
{
    public const string SourceV1 = "quicker.program.source.v1";
    public const string ActionV1 = "quicker.action.v1";
    /// <summary>
    /// Decode accepts a $schema equal to either entry.
    /// </summary>
    public static IReadOnlyList<string> SupportedFormats { get; } = Array.AsReadOnly(new[] { SourceV1, ActionV1 });
}

/// <summary>Branch table: control <c>.value</c> → exclusive branch params for one step runner.</summary>
public sealed class ControlBranchTable
{
    public ControlBranchTable(
        string runnerKey,
        string controlKey,
        string defaultValue,
        IReadOnlyDictionary<string, ISet<string>> branches,
        IReadOnlyDictionary<string, string> ownerBranch)
    {
        RunnerKey = runnerKey;
        ControlKey = controlKey;
        DefaultValue = defaultValue;
        Branches = branches;
        OwnerBranch = ownerBranch;
        // Union of the parameters named in any branch, deduplicated and matched ignoring case.
        GatedParams = SourceCompatibility.ToHashSet(
            branches.Values.SelectMany(p => p).Distinct(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }

    public string RunnerKey { get; }

    public string ControlKey { get; }

    public string DefaultValue { get; }

    public IReadOnlyDictionary<string, ISet<string>> Branches { get; }

    public IReadOnlyDictionary<string, string> OwnerBranch { get; }

    public ISet<string> GatedParams { get; }

    /// <summary>
    /// Builds a new list of the branch values on each access.
    /// </summary>
    public IReadOnlyList<string> Values => Branches.Keys.ToList();
}
