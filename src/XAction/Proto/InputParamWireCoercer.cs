using QuickerRpc.AgentModel.XAction.Source;

namespace QuickerRpc.AgentModel.XAction.Proto;

/// <summary>Reads the parts of an input parameter's wire key, such as <c>text.var</c>.</summary>
public static class InputParamWireCoercer
{
    /// <summary>
    /// Splits off the one binding suffix a wire key may carry: "text.var" gives ("text", "var"),
    /// "text" gives ("text", "").
    /// </summary>
    public static (string BaseName, string Suffix) ParseWireParamKey(string wireKey)
    {
        var baseName = ProgramSourceSubProgramIoFold.StripBindingSuffix(wireKey);
        return (baseName, baseName.Length == wireKey.Length ? string.Empty : wireKey.Substring(baseName.Length + 1));
    }
}
