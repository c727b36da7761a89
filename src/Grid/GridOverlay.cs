using System.Collections.Generic;
using BepInEx.Configuration;
using BetterHoe.Terrain;
using Jotunn;
using UnityEngine;

namespace BetterHoe.Grid
{
    /// <summary>
    /// Draws a grid of lines around the player's aim point on world multiples of LineStep, with chunk border
    /// and chunk centre lines. It also draws a preview of what the hoe will change: the area or the marked
    /// region with the result it gets and its ease, or a ramp with its blend band; and, on request, a
    /// square grid over the face the player aims at.
    /// </summary>
    internal sealed class GridOverlay
    {
        /// <summary>Colour of the brush outline when none of the brush lies within reach.</summary>
        private static readonly Color OutOfRangeColor = new Color(1.00f, 0.38f, 0.30f, 0.90f);

        /// <summary>
        /// Each cell's four edges as the (dx, dz, fromCornerX, fromCornerZ, toCornerX, toCornerZ) of the
        /// neighbouring cell across that edge, and the two corners spanning it. Used to trace the outline
        /// of the marked region.
        /// </summary>
        private static readonly (int dx, int dz, int fromCornerX, int fromCornerZ, int toCornerX, int toCornerZ)[] Edges =
        {
            (0, -1, 0, 0, 1, 0), // south: from the SW corner to the SE corner
            (0, 1, 0, 1, 1, 1), // north: from the NW corner to the NE corner
            (-1, 0, 0, 0, 0, 1), // west : from the SW corner to the NW corner
            (1, 0, 1, 0, 1, 1), // east : from the SE corner to the NE corner
        };

        /// <summary>
        /// Three layers so the grid, the tool preview and the wall grid rebuild on their own schedules.
        /// </summary>
        private readonly Layer _grid = new Layer("BetterHoe_Grid");
        private readonly Layer _area = new Layer("BetterHoe_Area");
        private readonly Layer _wall = new Layer("BetterHoe_Wall");

        private Vector2Int _gridCenter;
        private bool _hasGrid;
        /// <summary>
        /// Far enough in the past that the age check alone would also let the first Show build.
        /// </summary>
        private int _gridFrame = -100;

        private object _areaKey;
        private bool _hasArea;
        private int _areaFrame = -100;

        private object _wallKey;
        private bool _hasWall;

        /// <summary>
        /// The step without the hammer add-on, also drawn for a step of 0 or below (the add-on's
        /// snapping off), on which the line loops would never end.
        /// </summary>
        internal const float DefaultLineStep = 0.5f;

        private float _lineStep = DefaultLineStep;

        /// <summary>
        /// Metres between the ground grid's lines, which lie on world multiples of it. A new step
        /// rebuilds the grid on the next Show.
        /// </summary>
        public float LineStep
        {
            get => _lineStep;
            set
            {
                if (value != _lineStep)
                {
                    _lineStep = value;
                    _hasGrid = false;
                }
            }
        }

        /// <summary>
        /// Shared by every instance and null until BindConfig has run, so BindConfig must come
        /// before any Show.
        /// </summary>
        private static ConfigEntry<int> _radius;
        private static ConfigEntry<float> _fadeStart;
        private static ConfigEntry<float> _lift;
        private static ConfigEntry<float> _lineWidth;
        private static ConfigEntry<float> _minorLineScale;
        private static ConfigEntry<Color> _lineColor;
        private static ConfigEntry<float> _chunkLineWidth;
        private static ConfigEntry<Color> _chunkLineColor;
        private static ConfigEntry<float> _chunkCentreLineWidth;
        private static ConfigEntry<Color> _chunkCentreLineColor;
        private static ConfigEntry<float> _areaLineWidth;
        private static ConfigEntry<Color> _areaColor;
        private static ConfigEntry<Color> _previewColor;
        private static ConfigEntry<float> _fillAlpha;
        private static ConfigEntry<Color> _blendColor;
        private static ConfigEntry<Color> _regionColor;

        /// <summary>Every second line is drawn at full width.</summary>
        private const int MajorInterval = 2;

        /// <summary>How far, in metres, the grid's centre has to move before the grid is rebuilt.</summary>
        private const float RebuildDistance = 2f;

        /// <summary>Frames a built grid or area is kept before it is rebuilt anyway.</summary>
        private const int RefreshFrames = 10;

        /// <summary>Frames a built marked region is kept before it is rebuilt anyway.</summary>
        private const int RegionRefreshFrames = 30;

        private static int Radius => _radius.Value;

        /// <summary>
        /// Kept 0.01 below Radius so the fade divisor Radius - FadeStart is never zero or negative,
        /// even when Fade Start is set at or above Radius.
        /// </summary>
        private static float FadeStart => Mathf.Min(_fadeStart.Value, Radius - 0.01f);

        private static float Lift => _lift.Value;

        /// <summary>
        /// Creates the config entries, so they appear in the config editor, under "Grid Appearance".
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            _radius = config.Bind("Grid Appearance", "Radius", 10,
                new ConfigDescription("Half-extent in metres of the grid drawn around the aim point.",
                    new AcceptableValueRange<int>(2, 32)));
            _fadeStart = config.Bind("Grid Appearance", "Fade Start", 5f,
                new ConfigDescription("Distance in metres from the aim point where grid lines start to fade out (kept below Radius).",
                    new AcceptableValueRange<float>(0f, 32f)));
            _lift = config.Bind("Grid Appearance", "Lift", 0.08f,
                new ConfigDescription("Height in metres above the ground, keeps lines clear of grass and z-fighting.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _lineWidth = config.Bind("Grid Appearance", "Line Width", 0.06f,
                new ConfigDescription("Width in metres of every second grid line.",
                    new AcceptableValueRange<float>(0.01f, 1f)));
            _minorLineScale = config.Bind("Grid Appearance", "Minor Line Width Scale", 0.5f,
                new ConfigDescription("Width of the grid lines between the full-width ones, as a fraction of Line Width.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            _lineColor = config.Bind("Grid Appearance", "Line Color", new Color(1f, 1f, 1f, 0.3f),
                "Colour (including alpha) of the grid lines.");
            _chunkLineWidth = config.Bind("Grid Appearance", "Chunk Line Width", 0.2f,
                new ConfigDescription("Width in metres of the lines on world chunk (zone) borders.",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            _chunkLineColor = config.Bind("Grid Appearance", "Chunk Line Color", new Color(1f, 0.1f, 0.1f, 0.75f),
                "Colour (including alpha) of the world chunk border lines.");
            _chunkCentreLineWidth = config.Bind("Grid Appearance", "Chunk Centre Line Width", 0.12f,
                new ConfigDescription("Width in metres of the lines through the centre of each world chunk (zone).",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            _chunkCentreLineColor = config.Bind("Grid Appearance", "Chunk Centre Line Color", new Color(0.1f, 1f, 0.4f, 0.75f),
                "Colour (including alpha) of the lines through the centre of each world chunk.");
            _areaLineWidth = config.Bind("Grid Appearance", "Area Line Width", 0.12f,
                new ConfigDescription("Width in metres of the outline around the area the hoe changes.",
                    new AcceptableValueRange<float>(0.01f, 1f)));
            _areaColor = config.Bind("Grid Appearance", "Area Color", new Color(1f, 0.78f, 0.25f, 0.9f),
                "Colour (including alpha) of the outline around the area on the ground.");
            _previewColor = config.Bind("Grid Appearance", "Preview Color", new Color(0.35f, 0.85f, 1f, 0.9f),
                "Colour (including alpha) of the outline showing the height the area will have.");
            _fillAlpha = config.Bind("Grid Appearance", "Preview Fill Alpha", 0.18f,
                new ConfigDescription("Opacity of the tinted surface showing the result inside the area.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _blendColor = config.Bind("Grid Appearance", "Ramp Blend Color", new Color(0.8f, 0.45f, 1f, 0.9f),
                "Colour (including alpha) of a ramp's edge blend: the band beside the ramp where the ground eases into it.");
            _regionColor = config.Bind("Grid Appearance", "Marked Region Color", new Color(0.25f, 0.9f, 0.75f, 0.9f),
                "Colour (including alpha) of the outline around ground marked with Alt+Middle-Click.");
        }

        /// <summary>
        /// Shows the grid and the area the hoe changes, with the result the tool gives it and the ease
        /// around it. Band maps each eased vertex to its weight, and is empty when no ease applies.
        /// </summary>
        public void Show(Vector3 aim, Area area, HoeTool tool, float value, IReadOnlyDictionary<(int cx, int cz), float> band)
        {
            ShowGrid(aim);
            // The aim height is the fallback for terrain that cannot be read. It is not in the
            // key, so it alone does not trigger a rebuild. The band compares by reference, and
            // the tool hands a new one whenever the ease changes.
            ShowArea((area, tool, value, band), () => BuildArea(area, tool, value, band, aim.y));
        }

        /// <summary>
        /// Shows the grid and a marker at the ramp's first point, before its other end has been marked.
        /// </summary>
        public void ShowRampStart(Vector3 aim, Vector3 point)
        {
            ShowGrid(aim);
            ShowArea(point, () => BuildRampStart(point));
        }

        /// <summary>
        /// Shows the grid and a ramp: a surface tint over the ramp, its outline on the ramp and on the
        /// ground, posts where it leaves the ground, and the band beside it where the ground blends in.
        /// </summary>
        public void ShowRamp(Vector3 aim, RampShape ramp)
        {
            ShowGrid(aim);
            ShowArea(ramp, () => BuildRamp(ramp, aim.y));
        }

        /// <summary>
        /// Rebuilds the grid when its centre moved far enough or it is older than RefreshFrames, then
        /// shows it. Shared by every Show method.
        /// </summary>
        private void ShowGrid(Vector3 aim)
        {
            Vector2Int center = new Vector2Int(Mathf.RoundToInt(aim.x), Mathf.RoundToInt(aim.z));
            // Distance is Euclidean, so moving two cells along one axis does not rebuild the grid,
            // but a diagonal step of two does. The periodic refresh still picks up terrain edits
            // under an unmoved aim.
            if (!_hasGrid || Vector2Int.Distance(center, _gridCenter) > RebuildDistance || Time.frameCount - _gridFrame >= RefreshFrames)
            {
                // If no shader exists nothing is built and _hasGrid stays false, so the build is
                // tried again on the next frame.
                if (_grid.Ensure())
                {
                    BuildGrid(center, aim.y);
                    _gridCenter = center;
                    _gridFrame = Time.frameCount;
                    _hasGrid = true;
                }
            }
            _grid.SetActive(_hasGrid);
        }

        /// <summary>
        /// Shows the grid, the marked region with the result the tool gives it, and the brush. Allowed is
        /// the part of the brush within reach, or null when none of it is. Band is the region's ease, as in Show.
        /// </summary>
        public void ShowRegion(Vector3 aim, Area brush, Area? allowed, HoeTool tool, float value, IReadOnlyDictionary<(int cx, int cz), float> band)
        {
            ShowGrid(aim);
            // MarkedRegion.Version is part of the key, so marking or unmarking ground rebuilds at
            // once despite the slower region refresh.
            ShowArea((MarkedRegion.Version, brush, allowed, tool, value, band), () => BuildRegion(brush, allowed, tool, value, band, aim.y), RegionRefreshFrames);
        }

        /// <summary>
        /// Rebuilds the area layer when its key changed or it is older than refreshFrames, then shows it.
        /// </summary>
        private void ShowArea(object key, System.Action build, int refreshFrames = RefreshFrames)
        {
            // Value tuples compare element by element, so any change of area, tool or value
            // rebuilds at once. Otherwise the layer is only refreshed every refreshFrames so
            // terrain changes show up.
            if (!_hasArea || !key.Equals(_areaKey) || Time.frameCount - _areaFrame >= refreshFrames)
            {
                if (_area.Ensure())
                {
                    build();
                    _areaKey = key;
                    _areaFrame = Time.frameCount;
                    _hasArea = true;
                }
            }
            _area.SetActive(_hasArea);
        }

        /// <summary>
        /// Shows a square grid of lines step apart over the face through the aim with that normal, on
        /// world multiples of step, and, when level has a value, a line at that height.
        /// </summary>
        public void ShowWall(Vector3 aim, Vector3 normal, float step, float? level)
        {
            // Nothing on the face changes with the terrain, so only a new key rebuilds it.
            object key = (aim, normal, step, level);
            if (!_hasWall || !key.Equals(_wallKey))
            {
                if (_wall.Ensure())
                {
                    BuildWall(aim, normal, step, level);
                    _wallKey = key;
                    _hasWall = true;
                }
            }
            _wall.SetActive(_hasWall);
        }

        /// <summary>Hides the wall grid alone; its mesh is kept for the next ShowWall.</summary>
        public void HideWall()
        {
            _wall.SetActive(false);
        }

        /// <summary>Hides every layer; their meshes are kept for the next Show.</summary>
        public void Hide()
        {
            _grid.SetActive(false);
            _area.SetActive(false);
            _wall.SetActive(false);
        }

        /// <summary>Frees the meshes and their GameObjects.</summary>
        public void Destroy()
        {
            _grid.Destroy();
            _area.Destroy();
            _wall.Destroy();
            // Reset so the next Show rebuilds into the freshly created layers.
            _hasGrid = false;
            _hasArea = false;
            _hasWall = false;
        }

        /// <summary>
        /// Every grid line at once: a line every LineStep, wider on every second one, plus the chunk border
        /// and chunk centre lines. Each line follows the ground and fades out with distance from the centre.
        /// </summary>
        private void BuildGrid(Vector2Int center, float fallbackHeight)
        {
            MeshBuilder terrainMesh = new MeshBuilder();
            MeshBuilder chunkMesh = new MeshBuilder();

            int radius = Radius;
            float minorWidth = _lineWidth.Value * _minorLineScale.Value;
            float step = LineStep > 0f ? LineStep : DefaultLineStep;

            void AddLines(bool alongZ, int centre)
            {
                // The lines are the multiples of the step within the radius of the centre.
                for (int index = Mathf.CeilToInt((centre - radius) / step); index <= Mathf.FloorToInt((centre + radius) / step); index++)
                {
                    // Even multiples are full width and odd ones use the minor width, for example
                    // 0.06 × 0.5 = 0.03 m with the defaults.
                    float width = Mod(index, MajorInterval) == 0 ? _lineWidth.Value : minorWidth;
                    AddGridLine(terrainMesh, alongZ, index * step, center, radius, width, _lineColor.Value, Lift, fallbackHeight, true);
                }
            }

            AddLines(true, center.x);
            AddLines(false, center.y);

            // Chunk lines go into their own builder, so they end up in submesh 1 apart from the
            // metre lines.
            for (int offset = -radius; offset <= radius; offset++)
            {
                int lineX = center.x + offset;
                int lineZ = center.y + offset;

                // Both passes reuse the metre loop, so chunk lines appear only where a zone border
                // or centre falls inside the grid.
                AddChunkLine(chunkMesh, true, lineX, center, radius, 64, fallbackHeight);
                AddChunkLine(chunkMesh, false, lineZ, center, radius, 64, fallbackHeight);
            }

            _grid.Apply(terrainMesh, chunkMesh);
        }

        /// <summary>
        /// Adds a chunk border line where the line lies halfway between two zone centres, or a chunk
        /// centre line where it lies on a zone centre; any other line gets nothing here.
        /// </summary>
        private static void AddChunkLine(MeshBuilder mesh, bool alongZ, int line, Vector2Int center, int radius, int zone, float fallbackHeight)
        {
            int offset = Mod(line, zone);
            // With zone 64 a border lies at 32 + 64k and a centre line at 64k, for example x =
            // -32, 32 and 96 are borders and x = 0 and 64 are centres.
            if (offset == zone / 2)
            {
                // Raised 0.01 above the normal lift because every chunk line lies on a whole metre
                // where an ordinary grid line runs too.
                AddGridLine(mesh, alongZ, line, center, radius, _chunkLineWidth.Value, _chunkLineColor.Value, Lift + 0.01f, fallbackHeight, fade: true);
            }
            else if (offset == 0)
            {
                AddGridLine(mesh, alongZ, line, center, radius, _chunkCentreLineWidth.Value, _chunkCentreLineColor.Value, Lift + 0.01f, fallbackHeight, fade: true);
            }
        }

        private static void AddGridLine(MeshBuilder mesh, bool alongZ, float line, Vector2Int center, int radius, float width, Color color, float lift, float fallbackHeight, bool fade)
        {
            List<Vector3> points = new List<Vector3>();
            List<Color> colors = new List<Color>();
            int start = alongZ ? center.y : center.x;
            // This is the line's perpendicular distance from the centre. Combined with i below it
            // gives each point's straight-line distance for the fade.
            float offsetOfLine = line - (alongZ ? center.x : center.y);

            for (int i = -radius; i <= radius; i++)
            {
                float x = alongZ ? line : start + i;
                float z = alongZ ? start + i : line;

                // Heights are sampled only at whole metres along the line, so lines follow the
                // ground at 1 m resolution. The ground is read between vertices too, since a line
                // may lie off the whole metres.
                points.Add(new Vector3(x, TerrainHeights.GroundAt(x, z, fallbackHeight) + lift, z));

                float alpha = color.a;
                if (fade)
                {
                    alpha *= Fade(Mathf.Sqrt(offsetOfLine * offsetOfLine + i * i));
                }

                colors.Add(new Color(color.r, color.g, color.b, alpha));
            }

            mesh.AddRibbon(points, colors, width);
        }

        private static float Fade(float distanceFromCenter)
        {
            // Alpha falls linearly from full at FadeStart to zero at Radius. With Radius 10 and
            // FadeStart 5, a point 7.5 m from the centre keeps half its alpha, and corners beyond
            // 10 m get none.
            return Mathf.Clamp01(1f - ((distanceFromCenter - FadeStart) / (Radius - FadeStart)));
        }

        /// <summary>
        /// A square grid over the face through the aim: lines step apart along the face and up it, on world
        /// multiples of step, fading out as the ground grid does, with the level line in the second submesh.
        /// </summary>
        private void BuildWall(Vector3 aim, Vector3 normal, float step, float? level)
        {
            MeshBuilder gridMesh = new MeshBuilder();
            MeshBuilder levelMesh = new MeshBuilder();

            int radius = Radius;
            float minorWidth = _lineWidth.Value * _minorLineScale.Value;
            normal = normal.normalized;
            // The face's two axes: level along it, and up it across that. On an upright face the
            // second is straight up, so its multiples are world heights, as Level ground snaps them.
            Vector3 along = Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 up = Vector3.Cross(normal, along).normalized;
            // Lifted off the face as the ground grid is off the ground.
            Vector3 lift = normal * Lift;
            step = step > 0f ? step : DefaultLineStep;

            void AddLines(Vector3 across, Vector3 direction)
            {
                // The aim's coordinate across the lines is measured from the world origin, so the
                // lines fall on world multiples of the step.
                float aimAcross = Vector3.Dot(aim, across);
                for (int index = Mathf.CeilToInt((aimAcross - radius) / step); index <= Mathf.FloorToInt((aimAcross + radius) / step); index++)
                {
                    float offset = (index * step) - aimAcross;
                    float width = Mod(index, MajorInterval) == 0 ? _lineWidth.Value : minorWidth;
                    AddWallLine(gridMesh, aim + (across * offset) + lift, offset, direction, normal, width, _lineColor.Value);
                }
            }

            AddLines(along, up);
            AddLines(up, along);

            if (level.HasValue)
            {
                // Straight up or down the face from the aim to the level height.
                float offset = (level.Value - aim.y) / up.y;
                AddWallLine(levelMesh, aim + (up * offset) + lift, offset, along, normal, _areaLineWidth.Value, _previewColor.Value);
            }

            _wall.Apply(gridMesh, levelMesh);
        }

        /// <summary>
        /// A straight line over a face through middle, out to the grid's radius either way. Offset is the
        /// line's distance from the aim, for the fade. It is widened within the face rather than flat like
        /// a ribbon, so lines up the face keep their width.
        /// </summary>
        private static void AddWallLine(MeshBuilder mesh, Vector3 middle, float offset, Vector3 direction, Vector3 normal, float width, Color color)
        {
            Vector3 side = Vector3.Cross(normal, direction) * (width / 2f);
            Color Faded(int i) => new Color(color.r, color.g, color.b, color.a * Fade(Mathf.Sqrt((offset * offset) + (i * i))));

            // One quad a metre, each end faded by its own distance from the aim.
            for (int i = -Radius; i < Radius; i++)
            {
                Vector3 start = middle + (direction * i);
                Vector3 end = middle + (direction * (i + 1));
                mesh.AddQuad(start - side, start + side, end + side, end - side, Faded(i), Faded(i), Faded(i + 1), Faded(i + 1));
            }
        }

        private void BuildArea(Area area, HoeTool tool, float value, IReadOnlyDictionary<(int cx, int cz), float> band, float fallbackHeight)
        {
            MeshBuilder surface = new MeshBuilder();
            MeshBuilder lines = new MeshBuilder();

            // The area sits 0.02 above the grid lift so it draws over the grid. Its outlines add
            // another 0.01 on top of the fill.
            float lift = Lift + 0.02f;

            // ground[i, j] and natural[i, j] are the current and the untouched terrain at
            // (MinX + i, MinZ + j). A corner with no terrain under it falls back to where the hoe was aimed.
            int cornersX = area.SizeX + 1;
            // There is one more corner than cells on each axis, for example 3 × 2 cells have 4 × 3
            // corner heights.
            int cornersZ = area.SizeZ + 1;

            float[,] ground = new float[cornersX, cornersZ];
            float[,] natural = new float[cornersX, cornersZ];
            for (int i = 0; i < cornersX; i++)
            {
                for (int j = 0; j < cornersZ; j++)
                {
                    if (TerrainHeights.TryGet(area.MinX + i, area.MinZ + j, out float current, out float built))
                    {
                        ground[i, j] = current;
                        natural[i, j] = built;
                    }
                    else
                    {
                        ground[i, j] = natural[i, j] = fallbackHeight;
                    }
                }
            }

            static float ResultHeight(float[,] ground, float[,] natural, int i, int j, HoeTool tool, float value)
            {
                switch (tool.Shape)
                {
                    case ShapeMode.Flatten:
                        return value;

                    case ShapeMode.Raise:
                    case ShapeMode.Lower:
                        // Raise and Lower share one formula: value is added as given.
                        return ground[i, j] + value;

                    case ShapeMode.Reset:
                        return natural[i, j];

                    default:
                        return ground[i, j];
                }
            }

            Color previewColor = _previewColor.Value;
            // A flatten fill takes the paint's tint, since its height is simply value. The other
            // shapes use the preview colour.
            Color fillColor = tool.Shape == ShapeMode.Flatten ? PaintTint(tool) : previewColor;
            fillColor.a = _fillAlpha.Value;

            for (int i = 0; i < area.SizeX; i++)
            {
                for (int j = 0; j < area.SizeZ; j++)
                {
                    int x = area.MinX + i;
                    int z = area.MinZ + j;

                    surface.AddQuad(
                        new Vector3(x, ResultHeight(ground, natural, i, j, tool, value) + lift, z),
                        new Vector3(x, ResultHeight(ground, natural, i, j + 1, tool, value) + lift, z + 1),
                        new Vector3(x + 1, ResultHeight(ground, natural, i + 1, j + 1, tool, value) + lift, z + 1),
                        new Vector3(x + 1, ResultHeight(ground, natural, i + 1, j, tool, value) + lift, z),
                        fillColor);
                }
            }

            AddEaseBand(surface, band, (x, z) => x >= area.MinX && x <= area.MaxX && z >= area.MinZ && z <= area.MaxZ, tool, value, lift, fallbackHeight);

            float width = _areaLineWidth.Value;
            float GroundLift(int i, int j) => ground[i, j] + lift + 0.01f;
            float ResultLift(int i, int j) => ResultHeight(ground, natural, i, j, tool, value) + lift + 0.01f;
            AddOutline(lines, area, GroundLift, width, _areaColor.Value);
            // Flatten gets no second outline or posts; its fill already shows the flat result.
            if (tool.Shape != ShapeMode.Flatten)
            {
                AddOutline(lines, area, ResultLift, width, previewColor);

                /* A post at each corner from the ground to the result, where the two differ. */
                (int cornerX, int cornerZ)[] corners = { (0, 0), (area.SizeX, 0), (0, area.SizeZ), (area.SizeX, area.SizeZ) };
                foreach ((int cornerX, int cornerZ) in corners)
                {
                    Vector3 groundPoint = new Vector3(area.MinX + cornerX, ground[cornerX, cornerZ], area.MinZ + cornerZ);
                    Vector3 resultPoint = new Vector3(groundPoint.x, ResultHeight(ground, natural, cornerX, cornerZ, tool, value), groundPoint.z);
                    // Posts shorter than 0.05 m are skipped, where the result barely differs from
                    // the ground.
                    if (Mathf.Abs(resultPoint.y - groundPoint.y) > 0.05f)
                    {
                        lines.AddPost(groundPoint, resultPoint, width, previewColor);
                    }
                }
            }

            _area.Apply(surface, lines);
        }

        /// <summary>
        /// The marked region: each marked cell tinted on the ground and, unless the tool flattens, again at
        /// the height the hoe gives it, with outlines around the region at both heights. Under it the
        /// brush: its cells tinted when part of it is within reach, and its outline, in the out-of-range
        /// colour when none of it is.
        /// </summary>
        private void BuildRegion(Area fullBrush, Area? allowed, HoeTool tool, float value, IReadOnlyDictionary<(int cx, int cz), float> band, float fallbackHeight)
        {
            MeshBuilder surface = new MeshBuilder();
            MeshBuilder lines = new MeshBuilder();

            float lift = Lift + 0.02f;

            // The current and untouched terrain at every corner of the marked region, read once up front,
            // since each corner is shared by up to four cells.
            Dictionary<(int x, int z), (float ground, float natural)> heights = new Dictionary<(int x, int z), (float ground, float natural)>();
            foreach ((int cornerX, int cornerZ) in MarkedRegion.Vertices())
            {
                // Every region corner is read once here. A corner off the terrain takes the aim
                // height for both current and untouched ground.
                heights[(cornerX, cornerZ)] = TerrainHeights.TryGet(cornerX, cornerZ, out float current, out float built)
                    ? (current, built)
                    : (fallbackHeight, fallbackHeight);
            }

            float GroundAt(int x, int z)
            {
                // A corner missing from the table falls back to the aim height rather than
                // failing.
                return heights.TryGetValue((x, z), out (float ground, float natural) reading) ? reading.ground : fallbackHeight;
            }

            float ResultHeight(int x, int z)
            {
                (float ground, float natural) = heights.TryGetValue((x, z), out var reading) ? reading : (fallbackHeight, fallbackHeight);
                switch (tool.Shape)
                {
                    case ShapeMode.Flatten:
                        return value;

                    case ShapeMode.Raise:
                    case ShapeMode.Lower:
                        return ground + value;

                    case ShapeMode.Reset:
                        return natural;

                    default:
                        return ground;
                }
            }

            Color edgeColor = _previewColor.Value;
            Color fillColor = tool.Shape == ShapeMode.Flatten ? PaintTint(tool) : edgeColor;
            fillColor.a = _fillAlpha.Value;

            Color regionColor = _regionColor.Value;
            Color regionFillColor = regionColor;
            regionFillColor.a = _fillAlpha.Value;

            float width = _areaLineWidth.Value;
            bool drawsResult = tool.Shape != ShapeMode.Flatten;

            /*
             * Every marked cell gets its surface, and every edge of it that borders an unmarked cell
             * gets a segment of the outline, so the outline follows the region however it is shaped.
             */
            Area marked = MarkedRegion.Bounds;
            // The loop runs up to but not including MaxX and MaxZ. Each cell spans x..x+1 and
            // z..z+1, so the bounds' maxima are the far corners.
            for (int x = marked.MinX; x < marked.MaxX; x++)
            {
                for (int z = marked.MinZ; z < marked.MaxZ; z++)
                {
                    if (!MarkedRegion.Contains(x, z))
                    {
                        continue;
                    }

                    surface.AddQuad(
                        new Vector3(x, GroundAt(x, z) + lift, z),
                        new Vector3(x, GroundAt(x, z + 1) + lift, z + 1),
                        new Vector3(x + 1, GroundAt(x + 1, z + 1) + lift, z + 1),
                        new Vector3(x + 1, GroundAt(x + 1, z) + lift, z),
                        regionFillColor);

                    if (drawsResult)
                    {
                        surface.AddQuad(
                            new Vector3(x, ResultHeight(x, z) + lift, z),
                            new Vector3(x, ResultHeight(x, z + 1) + lift, z + 1),
                            new Vector3(x + 1, ResultHeight(x + 1, z + 1) + lift, z + 1),
                            new Vector3(x + 1, ResultHeight(x + 1, z) + lift, z),
                            fillColor);
                    }

                    foreach ((int dx, int dz, int fromCornerX, int fromCornerZ, int toCornerX, int toCornerZ) in Edges)
                    {
                        // An edge shared by two marked cells is inner and is skipped, so only the
                        // region's border is outlined, holes included.
                        if (MarkedRegion.Contains(x + dx, z + dz))
                        {
                            continue;
                        }

                        (int x, int z) from = (x + fromCornerX, z + fromCornerZ);
                        (int x, int z) to = (x + toCornerX, z + toCornerZ);

                        AddSegment(lines, from, to, GroundAt(from.x, from.z) + lift + 0.01f, GroundAt(to.x, to.z) + lift + 0.01f, width, regionColor);
                        if (drawsResult)
                        {
                            AddSegment(lines, from, to, ResultHeight(from.x, from.z) + lift + 0.01f, ResultHeight(to.x, to.z) + lift + 0.01f, width, edgeColor);
                        }
                    }
                }
            }

            // The heights table holds exactly the region's vertices, the core the band eases from.
            AddEaseBand(surface, band, (x, z) => heights.ContainsKey((x, z)), tool, value, lift, fallbackHeight);

            // When nothing is in reach the whole brush is shown in the out-of-range colour,
            // outline only.
            Area brush = allowed ?? fullBrush;
            Color brushColor = allowed.HasValue ? _areaColor.Value : OutOfRangeColor;

            float[,] brushGround = new float[brush.SizeX + 1, brush.SizeZ + 1];
            for (int i = 0; i <= brush.SizeX; i++)
            {
                for (int j = 0; j <= brush.SizeZ; j++)
                {
                    // Lifted 0.015, between the region fill and its outlines.
                    brushGround[i, j] = TerrainHeights.Get(brush.MinX + i, brush.MinZ + j, fallbackHeight) + lift + 0.015f;
                }
            }

            Color brushFillColor = brushColor;
            brushFillColor.a = allowed.HasValue ? _fillAlpha.Value : 0f;

            // Testing allowed in the loop condition skips the brush fill entirely when nothing is
            // in reach.
            for (int i = 0; allowed.HasValue && i < brush.SizeX; i++)
            {
                for (int j = 0; j < brush.SizeZ; j++)
                {
                    int x = brush.MinX + i;
                    int z = brush.MinZ + j;

                    surface.AddQuad(
                        new Vector3(x, brushGround[i, j], z),
                        new Vector3(x, brushGround[i, j + 1], z + 1),
                        new Vector3(x + 1, brushGround[i + 1, j + 1], z + 1),
                        new Vector3(x + 1, brushGround[i + 1, j], z),
                        brushFillColor);
                }
            }

            AddOutline(lines, brush, (i, j) => brushGround[i, j], width, brushColor);

            _area.Apply(surface, lines);
        }

        private static void AddSegment(MeshBuilder mesh, (int x, int z) a, (int x, int z) b, float heightA, float heightB, float width, Color color)
        {
            Vector3 start = new Vector3(a.x, heightA, a.z);
            Vector3 end = new Vector3(b.x, heightB, b.z);

            /* Pushed out over both ends, so adjacent segments overlap rather than leaving a notch at the corner. */
            Vector3 extend = new Vector3(b.x - a.x, 0, b.z - a.z) * (width / 2f);

            mesh.AddRibbon(new List<Vector3> { start - extend, end + extend }, new List<Color> { color, color }, width);
        }

        /// <summary>
        /// The point marked so far: a cross on the ground around it, and a post from the lower of the
        /// ground and the point to a metre above the higher.
        /// </summary>
        private void BuildRampStart(Vector3 point)
        {
            MeshBuilder surface = new MeshBuilder();
            MeshBuilder lines = new MeshBuilder();

            float lift = Lift + 0.03f;
            float width = _areaLineWidth.Value;
            Color color = _areaColor.Value;

            void Cross(Vector3 across)
            {
                // The marked point's own height is the fallback where no terrain lies under the
                // cross.
                AddGroundLine(lines, point - across, point + across, lift, width, color, point.y);
            }

            Cross(new Vector3(0.75f, 0, 0));
            Cross(new Vector3(0, 0, 0.75f));

            float ground = TerrainHeights.GroundAt(point.x, point.z, point.y);
            // The post runs from the lower of ground and point to a metre above the higher, so it
            // stays visible whether the point floats or is buried.
            Vector3 bottom = new Vector3(point.x, Mathf.Min(ground, point.y), point.z);
            Vector3 top = new Vector3(point.x, Mathf.Max(ground, point.y) + 1f, point.z);
            lines.AddPost(bottom, top, width, _previewColor.Value);

            _area.Apply(surface, lines);
        }

        private void BuildRamp(RampShape ramp, float fallbackHeight)
        {
            MeshBuilder surface = new MeshBuilder();
            MeshBuilder lines = new MeshBuilder();

            float lift = Lift + 0.03f;
            float width = _areaLineWidth.Value;
            Color color = _previewColor.Value;
            Color fillColor = color;
            fillColor.a = _fillAlpha.Value;

            Vector3[] corners = ramp.Corners(0f);
            // A ramp of length 0.01 or less gets no fill, only its outline and posts.
            if (ramp.Length > 0.01f)
            {
                Vector3 above = Vector3.up * lift;
                surface.AddQuad(corners[0] + above, corners[1] + above, corners[2] + above, corners[3] + above, fillColor);
            }

            for (int i = 0; i < 4; i++)
            {
                Vector3 edgeStart = corners[i];
                Vector3 edgeEnd = corners[(i + 1) % 4];
                // The ramp's edge is drawn straight between its corner heights. The ground line
                // beside it shows where the terrain lies now.
                lines.AddRibbon(new List<Vector3> { edgeStart + Vector3.up * lift, edgeEnd + Vector3.up * lift }, new List<Color> { color, color }, width);
                AddGroundLine(lines, edgeStart, edgeEnd, lift, width, _areaColor.Value, fallbackHeight);

                /* A post from the ground to each corner that does not sit on it. */
                float ground = TerrainHeights.GroundAt(edgeStart.x, edgeStart.z, edgeStart.y);
                // Posts only where a corner is more than 0.05 m off the ground.
                if (Mathf.Abs(ground - edgeStart.y) > 0.05f)
                {
                    lines.AddPost(new Vector3(edgeStart.x, ground, edgeStart.z), edgeStart, width, color);
                }
            }

            /*
             * The band on either side of the ramp where the ground blends into it, at the height the
             * blend gives each point and fading out as the ramp's weight there drops.
             */
            if (ramp.Blend > 0f)
            {
                Color blendColor = _blendColor.Value;
                // The band starts twice as opaque as the area fill, capped at 1, for example 0.18
                // becomes 0.36.
                float fade = Mathf.Clamp01(_fillAlpha.Value * 2f);
                AddBlendBand(surface, ramp, 1f, lift, blendColor, fade, fallbackHeight);
                AddBlendBand(surface, ramp, -1f, lift, blendColor, fade, fallbackHeight);

                /* The band's outer edge, so where the tint stops isn't the only hint of where it ended. */
                Vector3[] outer = ramp.Corners(ramp.Blend);
                AddGroundLine(lines, outer[3], outer[0], lift, width * 0.7f, blendColor, fallbackHeight);
                AddGroundLine(lines, outer[1], outer[2], lift, width * 0.7f, blendColor, fallbackHeight);
            }

            _area.Apply(surface, lines);
        }

        /// <summary>
        /// One side of the ramp's blend band as a grid of quads coloured per vertex by how much the
        /// ramp's own shape still shows there, so it fades into the terrain over its outer rows.
        /// </summary>
        private static void AddBlendBand(MeshBuilder mesh, RampShape ramp, float side, float lift, Color color, float alpha, float fallbackHeight)
        {
            const int rows = 4;

            // One step per metre of ramp length, at least one. For example a 4.2 m ramp gets 5
            // steps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(ramp.Length));
            float half = ramp.Width / 2f;
            Vector3[,] points = new Vector3[steps + 1, rows + 1];
            Color[,] colors = new Color[steps + 1, rows + 1];
            for (int i = 0; i <= steps; i++)
            {
                float along = (float)i / steps;
                Vector3 onRamp = Vector3.Lerp(ramp.Start, ramp.End, along);
                for (int j = 0; j <= rows; j++)
                {
                    // Row 0 lies on the ramp's edge at half its width and row 4 at the band's
                    // outer edge, a quarter of the blend apart.
                    float across = half + (ramp.Blend * j / rows);
                    Vector3 point = onRamp + ramp.Across * (side * across);
                    float weight = ramp.WeightAt(point.x, point.z, out float rampHeight);
                    float ground = TerrainHeights.GroundAt(point.x, point.z, fallbackHeight);
                    // The point sits where the ground would be eased towards the ramp by its
                    // weight there. At weight 1 this is the ramp height and at weight 0 the
                    // current ground.
                    point.y = Mathf.Lerp(ground, rampHeight, weight) + lift;
                    points[i, j] = point;
                    // Alpha follows the same weight, so the tint vanishes where the ramp no longer
                    // affects the ground.
                    colors[i, j] = new Color(color.r, color.g, color.b, alpha * weight);
                }
            }

            for (int i = 0; i < steps; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    mesh.AddQuad(points[i, j], points[i + 1, j], points[i + 1, j + 1], points[i, j + 1],
                        colors[i, j], colors[i + 1, j], colors[i + 1, j + 1], colors[i, j + 1]);
                }
            }
        }

        /// <summary>
        /// The ease around an area or the marked region: every cell with a corner in the band, each corner at
        /// the height the ease gives it and tinted in the blend colour by its weight, as beside a ramp.
        /// Corners in the core take the full weight and those past the band none, so the tint fades from
        /// the core's edge out to where the ease stops.
        /// </summary>
        private static void AddEaseBand(MeshBuilder mesh, IReadOnlyDictionary<(int cx, int cz), float> band, System.Func<int, int, bool> inCore, HoeTool tool, float value, float lift, float fallbackHeight)
        {
            Color color = _blendColor.Value;
            // As opaque at its strongest as the ramp's band.
            float alpha = Mathf.Clamp01(_fillAlpha.Value * 2f);

            Vector3 Corner(int x, int z, out Color tint)
            {
                float weight = band.TryGetValue((x, z), out float eased) ? eased : inCore(x, z) ? 1f : 0f;
                if (!TerrainHeights.TryGet(x, z, out float ground, out float natural))
                {
                    ground = natural = fallbackHeight;
                }
                tint = new Color(color.r, color.g, color.b, alpha * weight);
                return new Vector3(x, EdgeBlend.Target(tool.Shape, value, x, z, ground, natural, weight) + lift, z);
            }

            // Each band point is a corner of the four cells around it. The set draws a cell shared by
            // several band points once.
            HashSet<(int x, int z)> cells = new HashSet<(int x, int z)>();
            foreach ((int x, int z) in band.Keys)
            {
                cells.UnionWith(new[] { (x - 1, z - 1), (x - 1, z), (x, z - 1), (x, z) });
            }

            foreach ((int x, int z) in cells)
            {
                Vector3 a = Corner(x, z, out Color colorA);
                Vector3 b = Corner(x, z + 1, out Color colorB);
                Vector3 c = Corner(x + 1, z + 1, out Color colorC);
                Vector3 d = Corner(x + 1, z, out Color colorD);
                mesh.AddQuad(a, b, c, d, colorA, colorB, colorC, colorD);
            }
        }

        /// <summary>A line across the ground between two points, following the ground's height every half metre.</summary>
        private static void AddGroundLine(MeshBuilder mesh, Vector3 a, Vector3 b, float lift, float width, Color color, float fallbackHeight)
        {
            Vector3 delta = b - a;
            delta.y = 0;
            // One point every half metre, at least two. For example a 2.3 m line gets ceil(4.6) =
            // 5 steps and 6 points.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 0.5f));
            List<Vector3> points = new List<Vector3>();
            List<Color> colors = new List<Color>();
            for (int i = 0; i <= steps; i++)
            {
                Vector3 point = Vector3.Lerp(a, b, (float)i / steps);
                point.y = TerrainHeights.GroundAt(point.x, point.z, fallbackHeight) + lift;
                points.Add(point);
                colors.Add(color);
            }
            mesh.AddRibbon(points, colors, width);
        }

        /// <summary>
        /// Four ribbons over the grid points, one along each edge, so each line follows the heights along
        /// its own edge.
        /// </summary>
        private static void AddOutline(MeshBuilder mesh, Area area, System.Func<int, int, float> height, float width, Color color)
        {
            float across = width / 2f;
            AddEdge(mesh, area, height, width, color, false, 0, across);
            AddEdge(mesh, area, height, width, color, false, area.SizeZ, across);
            AddEdge(mesh, area, height, width, color, true, 0, across);
            AddEdge(mesh, area, height, width, color, true, area.SizeX, across);
        }

        private static void AddEdge(MeshBuilder mesh, Area area, System.Func<int, int, float> height, float width, Color color, bool alongZ, int fixedIndex, float extend)
        {
            // This counts corners, not cells: an edge of 3 cells has 4 points.
            int steps = (alongZ ? area.SizeZ : area.SizeX) + 1;
            List<Vector3> points = new List<Vector3>();
            List<Color> colors = new List<Color>();
            for (int i = 0; i < steps; i++)
            {
                int gridX = alongZ ? fixedIndex : i;
                int gridZ = alongZ ? i : fixedIndex;
                Vector3 point = new Vector3(area.MinX + gridX, height(gridX, gridZ), area.MinZ + gridZ);

                /* Pushed out over both ends, so the four bands overlap at the corners rather than leaving a notch. */
                if (i == 0)
                {
                    // The first point is pushed back along the edge (-z or -x) and the last
                    // forward (+z or +x), each by half the width.
                    point += (alongZ ? Vector3.back : Vector3.left) * extend;
                }
                else if (i == steps - 1)
                {
                    point += (alongZ ? Vector3.forward : Vector3.right) * extend;
                }

                points.Add(point);
                colors.Add(color);
            }
            mesh.AddRibbon(points, colors, width);
        }

        /// <summary>The tint of a flattened area by the paint it gets: grey for paved, green for reset, brown otherwise.</summary>
        private static Color PaintTint(HoeTool tool)
        {
            switch (tool.Paint)
            {
                case TerrainModifier.PaintType.Paved:
                    return new Color(0.75f, 0.75f, 0.78f);

                case TerrainModifier.PaintType.Reset:
                    return new Color(0.4f, 0.85f, 0.3f);

                default:
                    return new Color(0.7f, 0.5f, 0.25f);
            }
        }

        private static int Mod(int value, int modulus)
        {
            int result = value % modulus;
            // C#'s % keeps the sign of the dividend, so negative world coordinates are shifted
            // into 0..modulus-1. For example -32 % 64 is -32, but Mod gives 32, so the zone border
            // at x = -32 is still found.
            return result < 0 ? result + modulus : result;
        }

        /// <summary>
        /// Accumulates vertices, per-vertex colours and triangle indices before any mesh data is
        /// filled in, so several quads and ribbons coloured differently can share one mesh.
        /// </summary>
        private sealed class MeshBuilder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
            public readonly List<int> Indices = new List<int>();

            /// <summary>A constant-width line along a world-space path, widened sideways in the horizontal plane.</summary>
            public void AddRibbon(List<Vector3> points, List<Color> colors, float width)
            {
                // Fewer than two points give no line at all.
                if (points.Count < 2)
                {
                    return;
                }

                float half = width / 2;
                int first = Vertices.Count;

                for (int i = 0; i < points.Count; i++)
                {
                    // The direction runs from the previous to the next point, and each end uses
                    // its single neighbour. Two coincident neighbours give a zero side vector and
                    // collapse that cross-section.
                    Vector3 before = points[Mathf.Max(i - 1, 0)];
                    Vector3 after = points[Mathf.Min(i + 1, points.Count - 1)];
                    Vector3 direction = after - before;
                    direction.y = 0;

                    // The side is perpendicular in the horizontal plane, so the width is measured
                    // flat, not along a slope.
                    Vector3 side = Vector3.Cross(Vector3.up, direction.normalized) * half;
                    Vertices.Add(points[i] - side);
                    Vertices.Add(points[i] + side);
                    Colors.Add(colors[i]);
                    Colors.Add(colors[i]);

                    if (i > 0)
                    {
                        int a = first + ((i - 1) * 2);
                        // The vertices are the previous left and right and the current right and
                        // left, so consecutive cross-sections join into one strip.
                        AddTriangles(a, a + 1, a + 3, a + 2);
                    }
                }
            }

            public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
            {
                AddQuad(a, b, c, d, color, color, color, color);
            }

            /* Each corner's own colour, so a surface can tint out towards its edge. */
            public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color colorA, Color colorB, Color colorC, Color colorD)
            {
                int first = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
                Colors.Add(colorA); Colors.Add(colorB); Colors.Add(colorC); Colors.Add(colorD);
                AddTriangles(first, first + 1, first + 2, first + 3);
            }

            /*
             * Two crossed upright quads between two points, one facing along x and one along z, so the
             * post shows from any side.
             */
            public void AddPost(Vector3 bottom, Vector3 top, float width, Color color)
            {
                float half = width / 2;
                foreach (Vector3 across in new[] { Vector3.right * half, Vector3.forward * half })
                {
                    AddQuad(bottom - across, top - across, top + across, bottom + across, color);
                }
            }

            /* Two triangles covering the quad a-b-c-d. */
            private void AddTriangles(int a, int b, int c, int d)
            {
                // Both triangles share the diagonal a-c.
                Indices.AddRange(new[] { a, b, c, a, c, d });
            }
        }

        /// <summary>
        /// A shadowless renderer with one mesh in two submeshes: the first builder's geometry in
        /// submesh 0 and the second's in submesh 1, both drawn with the same material made from a
        /// built-in vertex-colour shader.
        /// </summary>
        private sealed class Layer
        {
            private readonly string _name;
            private GameObject _object;
            private Mesh _mesh;
            private Material _material;
            private bool _warned;

            public Layer(string name)
            {
                _name = name;
            }

            /// <summary>Creates the GameObject, mesh and material on first use. False if no shader could be found.</summary>
            public bool Ensure()
            {
                if (_object != null)
                {
                    return true;
                }

                // Tried in turn until one exists. All three take their colour from the vertices,
                // which the builders rely on.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    if (!_warned)
                    {
                        Jotunn.Logger.LogWarning("No usable shader found for the terrain grid overlay.");
                    }

                    _warned = true;
                    return false;
                }

                // With 32-bit indices one mesh can hold more than 65,535 vertices. At Radius 32
                // and a 0.5 m step the grid alone has 258 lines of 65 points with two vertices
                // each, which is 33,540 vertices before the chunk lines.
                _mesh = new Mesh { name = _name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                /* The mesh is rebuilt often while the hoe moves. */
                _mesh.MarkDynamic();

                _object = new GameObject(_name);
                // Kept across scene loads; only Destroy frees it.
                Object.DontDestroyOnLoad(_object);

                _object.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer renderer = _object.AddComponent<MeshRenderer>();
                /* The same material for both submeshes. */
                _material = new Material(shader);
                // One slot for each of the two submeshes Apply fills.
                renderer.sharedMaterials = new[] { _material, _material };
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                // Starts hidden; SetActive shows it only once something is built.
                _object.SetActive(false);
                return true;
            }

            /*
             * Both builders' vertices in one buffer, the first builder's triangles as submesh 0 and the
             * second's, shifted past the first's vertices, as submesh 1.
             */
            public void Apply(MeshBuilder first, MeshBuilder second)
            {
                int offset = first.Vertices.Count;

                List<Vector3> vertices = new List<Vector3>(first.Vertices.Count + second.Vertices.Count);
                vertices.AddRange(first.Vertices);
                vertices.AddRange(second.Vertices);

                List<Color> colors = new List<Color>(first.Colors.Count + second.Colors.Count);
                colors.AddRange(first.Colors);
                colors.AddRange(second.Colors);

                // Indices of the second builder are shifted by the first builder's vertex count,
                // because both share one vertex buffer with the first builder's vertices in front.
                // The first builder's indices already point at the right place and are passed as
                // they are.
                List<int> indices = new List<int>(second.Indices.Count);
                foreach (int index in second.Indices)
                {
                    indices.Add(index + offset);
                }

                // The old triangles are cleared before the new, possibly shorter, vertex list is
                // set. Otherwise Unity would reject old indices that point past the new vertex
                // count.
                _mesh.Clear();
                _mesh.subMeshCount = 2;
                _mesh.SetVertices(vertices);
                _mesh.SetColors(colors);
                _mesh.SetIndices(first.Indices, MeshTopology.Triangles, 0);
                _mesh.SetIndices(indices, MeshTopology.Triangles, 1);
                // Bounds are recomputed so the renderer is not culled with the previous extent.
                _mesh.RecalculateBounds();
            }

            public void SetActive(bool active)
            {
                // Only changes the state when it differs from the current one.
                if (_object != null && _object.activeSelf != active)
                {
                    _object.SetActive(active);
                }
            }

            public void Destroy()
            {
                if (_object != null)
                {
                    Object.Destroy(_object);
                }

                if (_mesh != null)
                {
                    Object.Destroy(_mesh);
                }

                // Destroying the object leaves its shared material alive.
                if (_material != null)
                {
                    Object.Destroy(_material);
                }

                // Cleared so the next Ensure creates fresh objects.
                _object = null;
                _mesh = null;
                _material = null;
            }
        }
    }
}
