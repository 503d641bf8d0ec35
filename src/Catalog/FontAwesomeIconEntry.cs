namespace QuickerRpc.AgentModel.Catalog;

/// <summary>One Font Awesome icon enum entry.</summary>
public sealed class FontAwesomeIconEntry
{
    /// <summary>CLR enum member name, e.g. <c>Solid_Hammer</c>.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Glyph code point stored as an int; nothing here checks its range.
    /// </summary>
    public int Unicode { get; set; }

    /// <summary>
    /// ComputeScore normalizes this; an empty style turns off the style-prefix rule there.
    /// </summary>
    public string Style { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    /// <summary>FA icon id without prefix, e.g. <c>hammer</c>.</summary>
    public string Icon { get; set; } = string.Empty;
}
