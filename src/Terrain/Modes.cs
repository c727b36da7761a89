/*
 * The small enums the terrain code shares. ShapeMode is what a tool does to the heights, and the
 * paint tools have None. BrushSize is the size of the brush over a marked region; the Brush Size
 * key cycles through it in this order. HeightMode is how an edit's value meets the ground, written
 * into the terrain packages as a byte.
 */
namespace BetterHoe.Terrain
{
    internal enum ShapeMode { None, Flatten, Raise, Lower, Ramp, Reset, Smooth }

    internal enum BrushSize { Area, QuarterChunk, HalfChunk, Chunk }

    internal enum HeightMode : byte { Set, Add, Reset }
}
