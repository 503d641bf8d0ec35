using System;
using System.Collections.Generic;

namespace QuickerRpc.AgentModel.Catalog;

/// <summary>The step runners the host knows, handed in by the caller to check decoded steps against.</summary>
public sealed class StepRunnerCatalog
{
    private readonly Dictionary<string, StepRunnerAgentSchema> _entries = new(StringComparer.Ordinal);

    /// <summary>A later entry with the same key replaces an earlier one.</summary>
    public StepRunnerCatalog(IEnumerable<StepRunnerAgentSchema> entries)
    {
        foreach (var entry in entries)
        {
            _entries[entry.Key] = entry;
        }
    }

    /// <summary>The runner's entry, or null when the catalogue does not list the key.</summary>
    public StepRunnerAgentSchema? TryFind(string runnerKey)
    {
        return _entries.TryGetValue(runnerKey, out var entry) ? entry : null;
    }
}

/// <summary>One step runner's schema.</summary>
public sealed class StepRunnerAgentSchema
{
    public string Key { get; set; } = string.Empty;

    public List<StepRunnerParamDef> OutputParamDefs { get; set; } = [];
}

/// <summary>One parameter of a step runner.</summary>
public sealed class StepRunnerParamDef
{
    public string Key { get; set; } = string.Empty;
}
