/*
 * Maps an aimed world point to a rectangle of grid cells on a 64-cell chunk grid. Around picks the
 * nearest chunk and narrows it to a quarter or a half, and Token gives the text key for each brush
 * size.
 */
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// Finds, from where the player aims, the quarter, half or whole 64x64 chunk to mark.
    /// </summary>
    internal static class ChunkParts
    {
        private const int Zone = 64; // Grid cells per chunk on each side.
        private const int Half = 32; // One quarter section side => 32x32 cells.

        /// <summary>
        /// The area of the given brush size around the aimed point. A half chunk follows the
        /// direction the camera looks in.
        /// </summary>
        public static Area Around(Vector3 aim, BrushSize size, Vector3 cameraForward)
        {
            // Chunks are centred on multiples of 64. For example, aim.x = 100 gives cx = 2 and a
            // chunk spanning x 96 to 160; the offset picks the upper 32 cells only from 128 on, so
            // 100 keeps the lower half.
            int cx = Mathf.RoundToInt(aim.x / Zone);
            int cz = Mathf.RoundToInt(aim.z / Zone);
            int minX = cx * Zone - Half;
            int minZ = cz * Zone - Half;
            int offsetX = aim.x >= cx * Zone ? Half : 0;
            int offsetZ = aim.z >= cz * Zone ? Half : 0;
            switch (size)
            {
                case BrushSize.QuarterChunk:
                    return new Area(minX + offsetX, minZ + offsetZ, Half, Half);

                case BrushSize.HalfChunk:
                    // When the camera faces more along z, the half is 32 wide and runs 64 cells
                    // along z; otherwise it runs along x.
                    if (Mathf.Abs(cameraForward.z) >= Mathf.Abs(cameraForward.x))
                    {
                        return new Area(minX + offsetX, minZ, Half, Zone);
                    }
                    return new Area(minX, minZ + offsetZ, Zone, Half);

                default:
                    return new Area(minX, minZ, Zone, Zone);
            }
        }

        public static string Token(BrushSize size)
        {
            switch (size)
            {
                case BrushSize.QuarterChunk:
                    return "$betterhoe_brush_quarter";
                case BrushSize.HalfChunk:
                    return "$betterhoe_brush_half";
                case BrushSize.Chunk:
                    return "$betterhoe_brush_chunk";
                // Sizes without their own key fall back to the generic area key.
                default:
                    return "$betterhoe_brush_area";
            }
        }
    }
}
