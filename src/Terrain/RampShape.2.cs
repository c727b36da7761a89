using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterHoe.Terrain;

/// <summary>
/// A straight ramp between two points: a strip of <see cref="Width"/> whose
/// height runs linearly from one end to the other, with a band of
/// <see cref="Blend"/> metres on either side where its effect fades out.
/// Heights are world heights.
/// </summary>
internal readonly struct RampShape : IEquatable<RampShape>
{
    public readonly Vector3 Start;
    public readonly Vector3 End;
    public readonly float Width;
    public readonly float Blend;

    public RampShape(Vector3 start, Vector3 end, float width, float blend)
    {
        Start = start;
        End = end;
        Width = width;
        Blend = blend;
    }

    /// <summary>Horizontal length, in metres.</summary>
    public float Length => new Vector2(End.x - Start.x, End.z - Start.z).magnitude;

    /// <summary>Height difference between the two ends; negative descends towards End.</summary>
    public float Rise => End.y - Start.y;

    /// <summary>Slope in degrees; negative descends away from Start.</summary>
    public float SlopeDegrees => Length > 0f ? Mathf.Atan2(Rise, Length) * Mathf.Rad2Deg : 0f;

    /// <summary>A ramp needs a run, or there is nothing to lay across.</summary>
    public bool IsValid => Length >= 1f;

    public Vector3 Center => (Start + End) / 2f;

    /// <summary>Distance from the centre to the farthest point the shape touches.</summary>
    public float Radius => Length / 2f + Width / 2f + Blend + 1f;

    /// <summary>Unit vector along the run.</summary>
    public Vector3 Along
    {
        get
        {
            var dir = End - Start;
            dir.y = 0f;
            return dir.normalized;
        }
    }

    /// <summary>Unit vector across the run.</summary>
    public Vector3 Across => new(-Along.z, 0f, Along.x);

    /// <summary>
    /// The height at <paramref name="t"/> of the run (0 at Start, 1 at End).
    /// </summary>
    public float HeightAt(float t) => Mathf.Lerp(Start.y, End.y, t);

    /// <summary>
    /// Position along the run (0..1 over its length) and distance across it
    /// of a point's horizontal position.
    /// </summary>
    public void Project(float x, float z, out float t, out float distance)
    {
        var d = new Vector3(x - Start.x, 0f, z - Start.z);
        var length = Length;
        t = length > 0f ? Vector3.Dot(d, Along) / length : 0f;
        distance = Mathf.Abs(Vector3.Dot(d, Across));
    }

    /// <summary>
    /// How strongly the ramp applies at a point, and the ramp's height there:
    /// 1 within the strip, easing to 0 across the blend band, and 0 past
    /// either end.
    /// </summary>
    public float WeightAt(float x, float z, out float height)
    {
        Project(x, z, out var t, out var distance);
        height = HeightAt(Mathf.Clamp01(t));
        if (Mathf.Abs(t - 0.5f) > 0.501f)
            return 0f;
        var half = Width / 2f;
        if (distance <= half + 0.001f)
            return 1f;
        if (Blend <= 0f || distance >= half + Blend)
            return 0f;
        var blend = 1f - (distance - half) / Blend;
        return blend * blend * (3f - 2f * blend);
    }

    /// <summary>
    /// The grid vertices the ramp affects, with their height and a weight from
    /// <see cref="WeightAt"/> above zero.
    /// </summary>
    public void Vertices(List<(int X, int Z, float Height, float Weight)> result)
    {
        result.Clear();
        var reach = Width / 2f + Blend + 1f;
        var minX = Mathf.FloorToInt(Mathf.Min(Start.x, End.x) - reach);
        var maxX = Mathf.CeilToInt(Mathf.Max(Start.x, End.x) + reach);
        var minZ = Mathf.FloorToInt(Mathf.Min(Start.z, End.z) - reach);
        var maxZ = Mathf.CeilToInt(Mathf.Max(Start.z, End.z) + reach);
        for (var x = minX; x <= maxX; x++)
            for (var z = minZ; z <= maxZ; z++)
            {
                var weight = WeightAt(x, z, out var height);
                if (weight > 0.001f)
                    result.Add((x, z, height, weight));
            }
    }

    /// <summary>
    /// The strip's corners, widened by <paramref name="extra"/> on each side,
    /// in order around it, suitable for handing to <see cref="TerrainEdits.Paint(Vector3[], Color)"/>.
    /// </summary>
    public Vector3[] Corners(float extra)
    {
        var across = Across * (Width / 2f + extra);
        return new[] { Start + across, Start - across, End - across, End + across };
    }

    public bool Equals(RampShape other) =>
        Start == other.Start && End == other.End && Width == other.Width && Blend == other.Blend;

    public override bool Equals(object obj) => obj is RampShape other && Equals(other);

    public override int GetHashCode() =>
        Start.GetHashCode() * 397 ^ End.GetHashCode() ^ Width.GetHashCode() ^ Blend.GetHashCode();
}
