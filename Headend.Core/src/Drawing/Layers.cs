namespace Headend.Core.Drawing;

/// <summary>
/// Canonical ELROTOR drawing layer names (per documentation/Drawing_Standards.md §7 and
/// setup/ACAD_SETUP_COMMANDS_v6.1.lsp). Backends assign these layer names to placed entities.
/// </summary>
public static class Layers
{
    /// <summary>
    /// Backends assign these exact strings to placed entities, so renaming one changes every layer
    /// name it produces.
    /// </summary>
    public const string Border = "E-ELROTOR-BORD";
    public const string TitleText = "E-ELROTOR-TTLB";
    public const string Device = "E-ELROTOR-DEVC";
    public const string Equipment = "E-ELROTOR-EQPM";
    public const string Wire = "E-ELROTOR-WIRE";
    public const string Text = "E-ELROTOR-TEXT";
    public const string Table = "E-ELROTOR-TABL";
    /// <summary>
    /// This is the only layer without the E-ELROTOR prefix.
    /// </summary>
    public const string Background = "X-BKGD";
    /// <summary>
    /// Each name here needs an entry in Colors, or a lookup by that name finds no colour.
    /// </summary>
    public const string Markup = "E-ELROTOR-MARK";

    /// <summary>ACI color per ELROTOR layer, from documentation/Drawing_Standards.md §10 “Layer color reference.”</summary>
    public static readonly IReadOnlyDictionary<string, int> Colors =
        new Dictionary<string, int>
        {
            [Border]      = 7,
            [TitleText]   = 7,
            [Device]      = 4,
            [Equipment]   = 5,
            [Wire]        = 1,
            [Text]        = 7,
            [Table]       = 8,
            [Background]  = 8,
            [Markup]      = 1,
        };
}
