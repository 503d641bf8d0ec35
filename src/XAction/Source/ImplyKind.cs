namespace QuickerRpc.AgentModel.XAction.Source;

/// <summary>How <see cref="ProgramSourceControlImplication.Imply"/> decided a control value.</summary>
public enum ImplyKind
{
    None,
    Value,
    Conflict,
}
