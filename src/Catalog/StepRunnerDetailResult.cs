/*
 * Holds a success flag, optional error text and an optional schema.
 */
namespace QuickerRpc.AgentModel.Catalog;

public sealed class StepRunnerDetailResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public StepRunnerAgentSchema? Schema { get; set; }
}
