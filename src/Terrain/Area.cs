/*
 * Holds an immutable integer rectangle on the X/Z plane as a minimum corner plus a size, and
 * derives the far edges, the centre and a bounding radius from them. Around builds an area centred
 * on an aim point, and value equality lets two areas be compared or used as keys.
 */
using System;
using UnityEngine;

namespace BetterHoe.Terrain;

internal readonly struct Area : IEquatable<Area>
{
    public readonly int MinX;
    public readonly int MinZ;
    public readonly int SizeX;
    public readonly int SizeZ;

    public Area(int minX, int minZ, int sizeX, int sizeZ)
    {
        MinX = minX;
        MinZ = minZ;
        SizeX = sizeX;
        SizeZ = sizeZ;
    }

    public int MaxX => MinX + SizeX;
    public int MaxZ => MinZ + SizeZ;

    public float CenterX => MinX + SizeX / 2f;
    public float CenterZ => MinZ + SizeZ / 2f;

    // Distance from the centre to a corner, so everything the area could reach lies inside it.
    public float Radius => Mathf.Sqrt(SizeX * SizeX + SizeZ * SizeZ) / 2f;

    /// <summary>
    /// The half-size is subtracted and then rounded, so an aim.x of 10.3 with a sizeX of 4 gives
    /// MinX = RoundToInt(8.3) = 8.
    /// </summary>
    public static Area Around(Vector3 aim, int sizeX, int sizeZ)
        => new Area(Mathf.RoundToInt(aim.x - sizeX / 2f), Mathf.RoundToInt(aim.z - sizeZ / 2f), sizeX, sizeZ);

    public bool Equals(Area other)
        => MinX == other.MinX && MinZ == other.MinZ && SizeX == other.SizeX && SizeZ == other.SizeZ;

    public override bool Equals(object obj) => obj is Area a && Equals(a);

    public override int GetHashCode() => ((MinX * 397 ^ MinZ) * 397 ^ SizeX) * 397 ^ SizeZ;
}
