/*
 * Stand-in for the rest of the game that the mod asks: no-build locations and private areas (the
 * host and the tests place them through World), the prefab-name and stable-hash helpers.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    private static readonly List<Location> Locations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => Locations.Add(this);

    private void OnDestroy() => Locations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return Locations.Exists(location => location.m_noBuild && Flat(location.transform.position, point) < location.m_exteriorRadius);
    }

    internal static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

/// <summary>A ward. Every ward in the stand-in world is another player's, so none lets the local player in.</summary>
public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> Areas = new List<PrivateArea>();

    public float m_radius = 32f;

    private void Awake() => Areas.Add(this);

    private void OnDestroy() => Areas.Remove(this);

    /// <summary>
    /// False inside a ward's radius (widened by the given radius). With flash the game lights the
    /// ward up; the stand-in has nothing to draw.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        return !Areas.Exists(area => Location.Flat(area.transform.position, point) < area.m_radius + radius);
    }
}

public static partial class Utils
{
    /// <summary>The name of the prefab an object was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in str)
            {
                hash = (hash ^ character) * 16777619;
            }
            return (int)hash;
        }
    }
}
