/*
 * Stand-in for the game's terrain. The world is cut into 64 m zones, each a Heightmap with its
 * ground on a (64+1)x(64+1) vertex grid and a TerrainComp (made on the first change) that holds the
 * level and smooth deltas, the modified flags and the paint mask of those vertices. Poking the
 * heightmap rebuilds its heights and paint from the compiler, so what GetHeight, GetWorldHeight,
 * ZoneSystem.GetGroundHeight and GetPaint read back follows every change. A HeightmapCollider lets
 * Physics.Raycast hit the ground. TerrainOp is what placing a vanilla hoe piece does to the ground.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);

    private static readonly List<Heightmap> Heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    // The generated ground of each vertex, relative to the map's y; the compiler's deltas go on top.
    internal float[] BaseHeights;
    private float[] m_heights;
    private Color[] m_paint;

    private void Awake() => Heightmaps.Add(this);

    private void OnDestroy() => Heightmaps.Remove(this);

    /// <summary>Generates the ground from a height for each world x and z, then builds the map.</summary>
    internal void Generate(Func<float, float, float> groundHeight)
    {
        int stride = m_width + 1;
        BaseHeights = new float[stride * stride];
        for (int z = 0; z < stride; z++)
        {
            for (int x = 0; x < stride; x++)
            {
                Vector3 vertex = VertexToWorld(x, z);
                BaseHeights[z * stride + x] = groundHeight(vertex.x, vertex.z) - transform.position.y;
            }
        }
        Poke(0, false);
    }

    /// <summary>The map whose square holds the point, or null off the world.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        return Heightmaps.Find(map => map.DistanceTo(point) <= 0f);
    }

    /// <summary>Adds every map whose square comes within the radius of the point.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        heightmaps.AddRange(Heightmaps.FindAll(map => map.DistanceTo(point) <= radius));
    }

    // Horizontal distance from the point to the map's square, 0 inside it.
    private float DistanceTo(Vector3 point)
    {
        float half = m_width * m_scale / 2f;
        float dx = Mathf.Max(Mathf.Abs(point.x - transform.position.x) - half, 0f);
        float dz = Mathf.Max(Mathf.Abs(point.z - transform.position.z) - half, 0f);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The vertex nearest the world point; it may lie off the grid.</summary>
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    internal Vector3 VertexToWorld(int x, int y)
    {
        return transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale);
    }

    /// <summary>The built height of a vertex, relative to the map's y.</summary>
    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    /// <summary>The height of the ground surface at a world point, on the triangles between the vertices.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height) => Sample(worldPos, out height, out _);

    /// <summary>Stand-in only: the paint of the texel under a world point.</summary>
    public Color GetPaint(Vector3 worldPos)
    {
        // The mask has width+1 texels a side over the map's square, as the mod's paint packing
        // assumes.
        float size = m_width * m_scale;
        float texel = size / (m_width + 1);
        Vector3 local = worldPos - transform.position;
        int x = Mathf.Clamp(Mathf.FloorToInt((local.x + size / 2f) / texel), 0, m_width);
        int z = Mathf.Clamp(Mathf.FloorToInt((local.z + size / 2f) / texel), 0, m_width);
        return m_paint[z * (m_width + 1) + x];
    }

    // Height and surface normal at a world point. Each grid cell is two triangles split along the
    // diagonal from its low corner to its high corner.
    internal bool Sample(Vector3 worldPos, out float height, out Vector3 normal)
    {
        height = 0f;
        normal = Vector3.up;
        if (DistanceTo(worldPos) > 0f)
        {
            return false;
        }
        float fx = (worldPos.x - transform.position.x) / m_scale + m_width / 2f;
        float fz = (worldPos.z - transform.position.z) / m_scale + m_width / 2f;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1);
        int z = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float tx = fx - x;
        float tz = fz - z;
        float h00 = GetHeight(x, z);
        float h10 = GetHeight(x + 1, z);
        float h01 = GetHeight(x, z + 1);
        float h11 = GetHeight(x + 1, z + 1);
        float slopeX = tx >= tz ? h10 - h00 : h11 - h01;
        float slopeZ = tx >= tz ? h11 - h10 : h01 - h00;
        height = h00 + slopeX * tx + slopeZ * tz + transform.position.y;
        normal = new Vector3(-slopeX / m_scale, 1f, -slopeZ / m_scale).normalized;
        return true;
    }

    /// <summary>The zone's compiler, made on first use.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null)
        {
            return compiler;
        }
        var holder = new GameObject("_TerrainCompiler");
        holder.transform.position = transform.position;
        holder.AddComponent<ZNetView>();
        return holder.AddComponent<TerrainComp>();
    }

    /// <summary>
    /// Rebuilds the heights (unless only paint changed) and the paint from the compiler. The game
    /// waits the given frames; the stand-in rebuilds at once.
    /// </summary>
    public void Poke(int delay, bool paintOnly)
    {
        int count = (m_width + 1) * (m_width + 1);
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (m_heights == null)
        {
            m_heights = new float[count];
            m_paint = new Color[count];
            paintOnly = false;
        }
        for (int i = 0; i < count; i++)
        {
            bool height = compiler != null && compiler.m_modifiedHeight[i];
            bool paint = compiler != null && compiler.m_modifiedPaint[i];
            if (!paintOnly)
            {
                m_heights[i] = BaseHeights[i] + (height ? compiler.m_levelDelta[i] + compiler.m_smoothDelta[i] : 0f);
            }
            m_paint[i] = paint ? compiler.m_paintMask[i] : m_paintMaskNothing;
        }
    }

    internal static Color PaintColor(TerrainModifier.PaintType type)
    {
        switch (type)
        {
            case TerrainModifier.PaintType.Cultivate:
                return m_paintMaskCultivated;
            case TerrainModifier.PaintType.Paved:
                return m_paintMaskPaved;
            case TerrainModifier.PaintType.Reset:
                return m_paintMaskNothing;
            default:
                return m_paintMaskDirt;
        }
    }
}

/// <summary>The ground's collider: marches a ray over the heightmap and bisects the crossing.</summary>
public class HeightmapCollider : Collider
{
    private const float Step = 0.1f;

    public override Bounds bounds
    {
        get
        {
            Heightmap map = GetComponent<Heightmap>();
            float size = map.m_width * map.m_scale;
            return new Bounds(transform.position, new Vector3(size, 2000f, size));
        }
    }

    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        Heightmap map = GetComponent<Heightmap>();
        float previous = -1f;
        for (float distance = 0f; distance <= maxDistance; distance += Step)
        {
            Vector3 point = ray.GetPoint(distance);
            if (!map.Sample(OntoEdge(map, point), out float height, out _))
            {
                previous = -1f;
                continue;
            }
            if (point.y > height)
            {
                previous = distance;
                continue;
            }
            // A ray that starts under the ground, or enters from another zone, has no crossing here.
            if (previous < 0f)
            {
                continue;
            }
            float above = previous;
            float below = distance;
            for (int i = 0; i < 16; i++)
            {
                float middle = (above + below) / 2f;
                Vector3 probe = ray.GetPoint(middle);
                map.Sample(OntoEdge(map, probe), out float ground, out _);
                if (probe.y > ground)
                {
                    above = middle;
                }
                else
                {
                    below = middle;
                }
            }
            Vector3 hit = OntoEdge(map, ray.GetPoint(below));
            map.Sample(hit, out float surface, out Vector3 normal);
            hitInfo = new RaycastHit
            {
                point = new Vector3(hit.x, surface, hit.z),
                normal = normal,
                distance = below,
                collider = this,
            };
            return true;
        }
        return false;
    }

    // A point less than a step past the map's edge, held onto the edge, so a ray that meets the
    // ground right at a zone border is caught by the map it leaves instead of lost between the two.
    private static Vector3 OntoEdge(Heightmap map, Vector3 point)
    {
        float half = map.m_width * map.m_scale / 2f;
        Vector3 centre = map.transform.position;
        float Hold(float value, float middle) => Mathf.Abs(value - middle) - half <= Step ? Mathf.Clamp(value, middle - half, middle + half) : value;
        return new Vector3(Hold(point.x, centre.x), point.y, Hold(point.z, centre.z));
    }
}

public partial class TerrainComp : MonoBehaviour
{
    // How far the game lets one vertex move from its generated height.
    private const float MaxLevelDelta = 8f;

    private static readonly List<TerrainComp> Compilers = new List<TerrainComp>();

    public bool m_initialized;
    public ZNetView m_nview;
    public Heightmap m_hmap;
    /// <summary>Vertices in one row of the arrays: the map's width plus one.</summary>
    public int m_pitch;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null)
        {
            return;
        }
        m_pitch = m_hmap.m_width + 1;
        int count = m_pitch * m_pitch;
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        Compilers.Add(this);
        m_initialized = true;
    }

    private void OnDestroy() => Compilers.Remove(this);

    /// <summary>The compiler of the zone whose square holds the point.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Heightmap map = Heightmap.FindHeightmap(point);
        return map == null ? null : Compilers.Find(compiler => compiler.m_hmap == map);
    }

    /// <summary>
    /// The game writes the arrays into the zone's network object here, for other players and the
    /// save file; the stand-in world has neither, so the arrays themselves are the saved state.
    /// </summary>
    public void Save(bool delayed)
    {
    }

    /// <summary>What placing a vanilla hoe piece does: level, raise and paint around the point.</summary>
    internal void DoOperation(Vector3 point, TerrainOp.Settings settings)
    {
        float originY = transform.position.y;
        float texel = m_hmap.m_width * m_hmap.m_scale / m_pitch;
        Vector3 corner = transform.position - new Vector3(m_hmap.m_width * m_hmap.m_scale / 2f, 0f, m_hmap.m_width * m_hmap.m_scale / 2f);
        for (int z = 0; z < m_pitch; z++)
        {
            for (int x = 0; x < m_pitch; x++)
            {
                int index = z * m_pitch + x;
                Vector3 vertex = m_hmap.VertexToWorld(x, z);
                float distance = new Vector2(vertex.x - point.x, vertex.z - point.z).magnitude;
                if (settings.m_level && distance <= settings.m_levelRadius)
                {
                    // The whole offset moves into the level delta, so the vertex ends at the point's height.
                    m_levelDelta[index] = Mathf.Clamp(point.y - originY - m_hmap.BaseHeights[index], -MaxLevelDelta, MaxLevelDelta);
                    m_smoothDelta[index] = 0f;
                    m_modifiedHeight[index] = true;
                }
                if (settings.m_raise && distance <= settings.m_raiseRadius)
                {
                    m_levelDelta[index] = Mathf.Clamp(m_levelDelta[index] + settings.m_raiseDelta, -MaxLevelDelta, MaxLevelDelta);
                    m_modifiedHeight[index] = true;
                }
                Vector2 texelCentre = new Vector2(corner.x + (x + 0.5f) * texel, corner.z + (z + 0.5f) * texel);
                if (settings.m_paint && (texelCentre - new Vector2(point.x, point.z)).magnitude <= settings.m_paintRadius)
                {
                    m_paintMask[index] = Heightmap.PaintColor(settings.m_paintType);
                    m_modifiedPaint[index] = true;
                }
            }
        }
        m_operations++;
        m_lastOpPoint = point;
        m_lastOpRadius = Mathf.Max(settings.m_levelRadius, Mathf.Max(settings.m_raiseRadius, settings.m_paintRadius));
        Save(false);
        m_hmap.Poke(0, false);
    }
}

/// <summary>The ground change a vanilla hoe piece carries.</summary>
public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public bool m_paint;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    /// <summary>Applies the change at a point to every zone it reaches.</summary>
    internal void Apply(Vector3 point)
    {
        float radius = Mathf.Max(m_settings.m_levelRadius, Mathf.Max(m_settings.m_raiseRadius, m_settings.m_paintRadius));
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(point, radius + 1f, maps);
        foreach (Heightmap map in maps)
        {
            map.GetAndCreateTerrainCompiler().DoOperation(point, m_settings);
        }
    }
}

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    /// <summary>The ground's surface height under a point, false off the world.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        Heightmap map = Heightmap.FindHeightmap(p);
        return map != null && map.GetWorldHeight(p, out height);
    }
}

/// <summary>The grass. The stand-in world grows none, so there is never an instance.</summary>
public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public void ResetGrass(Vector3 center, float radius)
    {
    }
}
