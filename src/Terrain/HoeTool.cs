/*
 * Describes the fixed set of hoe tools as static instances; the private constructor allows no
 * others. Each tool pairs a ShapeMode with an optional paint type and two text tokens. Shaping
 * tools have a shape, and painting tools have ShapeMode.None. PaintColor maps the paint type to
 * the heightmap paint mask.
 */
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// One tool of the hoe. A tool is either a shaping mode or a paint type.
    /// </summary>
    internal sealed class HoeTool
    {
        /// <summary>
        /// Flatten, Raise, Lower and Ramp also carry Dirt paint; Smooth and ResetHeight carry none
        /// and only change heights.
        /// </summary>
        public static readonly HoeTool Flatten = new HoeTool(
            ShapeMode.Flatten, TerrainModifier.PaintType.Dirt,
            "$betterhoe_tool_flatten", "$betterhoe_hint_flatten");

        public static readonly HoeTool Smooth = new HoeTool(
            ShapeMode.Smooth, null,
            "$betterhoe_tool_smooth", "$betterhoe_hint_smooth");

        public static readonly HoeTool Raise = new HoeTool(
            ShapeMode.Raise, TerrainModifier.PaintType.Dirt,
            "$betterhoe_tool_raise", "$betterhoe_hint_raise");

        public static readonly HoeTool Lower = new HoeTool(
            ShapeMode.Lower, TerrainModifier.PaintType.Dirt,
            "$betterhoe_tool_lower", "$betterhoe_hint_lower");

        public static readonly HoeTool Ramp = new HoeTool(
            ShapeMode.Ramp, TerrainModifier.PaintType.Dirt,
            "$betterhoe_tool_ramp", "$betterhoe_hint_ramp_end");

        public static readonly HoeTool ResetHeight = new HoeTool(
            ShapeMode.Reset, null,
            "$betterhoe_tool_reset_height", "$betterhoe_hint_reset_height");

        /// <summary>
        /// The four paint tools have ShapeMode.None. PaintReset paints the Reset type, which
        /// PaintColor maps to the empty paint mask.
        /// </summary>
        public static readonly HoeTool PaintDirt = new HoeTool(
            ShapeMode.None, TerrainModifier.PaintType.Dirt,
            "$betterhoe_tool_path", "$betterhoe_hint_path");

        public static readonly HoeTool PaintPaved = new HoeTool(
            ShapeMode.None, TerrainModifier.PaintType.Paved,
            "$betterhoe_tool_paved", "$betterhoe_hint_paved");

        public static readonly HoeTool PaintCultivate = new HoeTool(
            ShapeMode.None, TerrainModifier.PaintType.Cultivate,
            "$betterhoe_tool_cultivate", "$betterhoe_hint_cultivate");

        public static readonly HoeTool PaintReset = new HoeTool(
            ShapeMode.None, TerrainModifier.PaintType.Reset,
            "$betterhoe_tool_reset_paint", "$betterhoe_hint_reset_paint");

        public ShapeMode Shape { get; }

        /// <summary>
        /// True for the Flatten, Raise, Lower and Ramp tools.
        /// </summary>
        public bool CanKeepPaint
        {
            get
            {
                return Shape == ShapeMode.Flatten || Shape == ShapeMode.Raise
                    || Shape == ShapeMode.Lower || Shape == ShapeMode.Ramp;
            }
        }

        /// <summary>Null when the tool does not paint at all (shape-only tools).</summary>
        public TerrainModifier.PaintType? Paint { get; }

        /// <summary>
        /// Token for the tool's name.
        /// </summary>
        public string NameToken { get; }

        /// <summary>
        /// Token describing the tool's action.
        /// </summary>
        public string ActionToken { get; }

        private HoeTool(ShapeMode shape, TerrainModifier.PaintType? paint, string nameToken, string actionToken)
        {
            Shape = shape;
            Paint = paint;
            NameToken = nameToken;
            ActionToken = actionToken;
        }

        public Color PaintColor
        {
            get
            {
                // A null Paint, as on Smooth and ResetHeight, falls through to the default and
                // reports the dirt mask, the same as Dirt.
                switch (Paint)
                {
                    case TerrainModifier.PaintType.Paved:
                        return Heightmap.m_paintMaskPaved;
                    case TerrainModifier.PaintType.Reset:
                        return Heightmap.m_paintMaskNothing;
                    case TerrainModifier.PaintType.Cultivate:
                        return Heightmap.m_paintMaskCultivated;
                    default:
                        return Heightmap.m_paintMaskDirt;
                }
            }
        }
    }
}
