using UnityEngine;

namespace BetterHoe.Terrain;

/// <summary>
/// What a hoe does when swung: an optional height shape and an optional mask
/// to paint, so tools compose instead of being copied once per combination.
/// </summary>
internal sealed class HoeTool
{
    public ShapeMode Shape { get; }

    /// <summary>The mask a swing paints, or null to paint nothing.</summary>
    public TerrainModifier.PaintType? Paint { get; }

    public string NameToken { get; }
    public string ActionToken { get; }

    public static readonly HoeTool Flatten = new(ShapeMode.Flatten, TerrainModifier.PaintType.Dirt, "$betterhoe_tool_flatten", "$betterhoe_hint_flatten");
    public static readonly HoeTool Raise = new(ShapeMode.Raise, TerrainModifier.PaintType.Dirt, "$betterhoe_tool_raise", "$betterhoe_hint_raise");
    public static readonly HoeTool Lower = new(ShapeMode.Lower, TerrainModifier.PaintType.Dirt, "$betterhoe_tool_lower", "$betterhoe_hint_lower");
    public static readonly HoeTool Ramp = new(ShapeMode.Ramp, TerrainModifier.PaintType.Dirt, "$betterhoe_tool_ramp", "$betterhoe_hint_ramp_end");
    public static readonly HoeTool ResetHeight = new(ShapeMode.Reset, null, "$betterhoe_tool_reset_height", "$betterhoe_hint_reset_height");
    public static readonly HoeTool PaintDirt = new(ShapeMode.None, TerrainModifier.PaintType.Dirt, "$betterhoe_tool_path", "$betterhoe_hint_path");
    public static readonly HoeTool PaintPaved = new(ShapeMode.None, TerrainModifier.PaintType.Paved, "$betterhoe_tool_paved", "$betterhoe_hint_paved");
    public static readonly HoeTool PaintCultivate = new(ShapeMode.None, TerrainModifier.PaintType.Cultivate, "$betterhoe_tool_cultivate", "$betterhoe_hint_cultivate");
    public static readonly HoeTool PaintReset = new(ShapeMode.None, TerrainModifier.PaintType.Reset, "$betterhoe_tool_reset_paint", "$betterhoe_hint_reset_paint");

    private HoeTool(ShapeMode shape, TerrainModifier.PaintType? paint, string nameToken, string actionToken)
    {
        Shape = shape;
        Paint = paint;
        NameToken = nameToken;
        ActionToken = actionToken;
    }

    /// <summary>A representative colour of the mask this tool paints.</summary>
    public Color PaintColor => Paint switch
    {
        TerrainModifier.PaintType.Paved => Heightmap.m_paintMaskPaved,
        TerrainModifier.PaintType.Reset => Heightmap.m_paintMaskNothing,
        TerrainModifier.PaintType.Cultivate => Heightmap.m_paintMaskCultivated,
        _ => Heightmap.m_paintMaskDirt,
    };
}
