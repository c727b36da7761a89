using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BetterHoe.Core;
using BetterHoe.Grid;
using BetterHoe.History;
using BetterHoe.UI;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// Applies the hoe's terrain tools to a rectangle of vertices around the aim point, or to a region of
    /// marked ground, and shows it as a grid with a readout. BetterHoe's own tools always use it; the
    /// vanilla tools (Level ground, Raise ground, Pathen and Paved road) use it while the grid is enabled,
    /// which can be toggled in game with Ctrl+Right-Click.
    /// </summary>
    internal static class AreaTool
    {
        public static void BindConfig(ConfigFile config)
        {
            _gridEnabled = config.Bind("Area", "Use With Vanilla Tools", true,
                "Use the area grid with the hoe's vanilla tools (Level ground, Raise ground, Pathen and Paved road). "
                + "Toggle it in game with Ctrl+Right-Click. BetterHoe's own tools always use it.");

            _width = config.Bind("Area", "Width", 4,
                new ConfigDescription("Width in metres of the area from west to east. "
                    + "Change it in game with Ctrl+Scroll.",
                    new AcceptableValueRange<int>(1, 64)));
            _length = config.Bind("Area", "Length", 4,
                new ConfigDescription("Length in metres of the area from south to north. "
                    + "Change it in game with Shift+Scroll.",
                    new AcceptableValueRange<int>(1, 64)));
            _step = config.Bind("Area", "Height Step", 0.5f,
                new ConfigDescription("Metres that Raise ground and Lower ground move the area per use "
                    + "(0.1, 0.25, 0.5, 1 or 2). Change it in game with Alt+Scroll.",
                    new AcceptableValueRange<float>(Steps[0], Steps[Steps.Length - 1])));
            _maxSize = config.Bind("Server", "Max Area Size", 16,
                new ConfigDescription("Largest width or length in metres of the area. (Synced with server)",
                    new AcceptableValueRange<int>(1, 64),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _maxRegionSize = config.Bind("Server", "Max Region Size", 64,
                new ConfigDescription("Largest width or length in metres of ground marked with "
                    + "Alt+Middle-Click, which a tool then changes in one use. "
                    + "(Synced with server)",
                    new AcceptableValueRange<int>(1, 128),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _clearRegionKey = config.Bind("Keybinds", "Clear Marked Region", KeyCode.Backspace,
                "Unmarks all the ground marked with Alt+Middle-Click.");

            _blend = config.Bind("Ramp", "Edge Blend", 2f,
                new ConfigDescription("Metres on each side of a ramp where the ground eases into the slope "
                    + "(0, 1, 2, 3, 4 or 6). Change it in game with Alt+Scroll while the Ramp tool is selected.",
                    new AcceptableValueRange<float>(Blends[0], Blends[Blends.Length - 1])));
            // Scrolling finds the current value with Array.IndexOf, so a value inside the range
            // but not in Blends (for example 2.5) would give -1 and jump to an end of the list.
            // Resetting to a listed value keeps each scroll to one step.
            if (Array.IndexOf(Blends, _blend.Value) < 0)
            {
                _blend.Value = 2f;
            }

            // Same rule for Steps: a configured 0.3 is within 0.1..2 but not listed, so it is set
            // back to 0.5.
            if (Array.IndexOf(Steps, _step.Value) < 0)
            {
                _step.Value = 0.5f;
            }
        }

        public static void Destroy()
        {
            Overlay.Destroy();
            Readout.Destroy();
        }

        private const string HoeTableName = "_HoePieceTable";

        private static ConfigEntry<bool> _gridEnabled;
        private static ConfigEntry<int> _width;
        private static ConfigEntry<int> _length;
        private static ConfigEntry<float> _step;
        private static ConfigEntry<int> _maxSize;
        private static ConfigEntry<float> _blend;
        private static ConfigEntry<int> _maxRegionSize;
        private static ConfigEntry<KeyCode> _clearRegionKey;
        private static bool _regionLimitWarned;
        private static readonly float[] Steps = { 0.1f, 0.25f, 0.5f, 1f, 2f };
        private static readonly float[] Blends = { 0f, 1f, 2f, 3f, 4f, 6f };
        private static readonly GridOverlay Overlay = new GridOverlay();
        private static readonly Readout Readout = new Readout();

        private static int MaxSize
        {
            get { return _maxSize.Value; }
        }

        private static int Width
        {
            // The server maximum can drop below the stored width. The value is clamped when read,
            // and the stored value is kept. Example: stored 20 with a maximum of 16 gives 16.
            get { return Mathf.Clamp(_width.Value, 1, MaxSize); }
        }

        private static int Length
        {
            get { return Mathf.Clamp(_length.Value, 1, MaxSize); }
        }

        private static float Step
        {
            get { return _step.Value; }
        }

        private static float Blend
        {
            get { return _blend.Value; }
        }

        private static int MaxRegionSize
        {
            get { return _maxRegionSize.Value; }
        }

        /// <summary>Clears the marked region.</summary>
        internal static KeyCode ClearRegionKey
        {
            get { return _clearRegionKey.Value; }
        }

        /// <summary>True while the local player has a terrain tool selected with the area on.</summary>
        internal static bool Active { get; private set; }

        private static Vector3 _aimPoint;
        /// <summary>
        /// Starting far in the past keeps HasAim false until the first SetAim.
        /// </summary>
        private static int _aimFrame = -10;
        private static bool _aimOnTerrain;
        private static float? _lockedHeight;

        /// <summary>The start point of a ramp being drawn.</summary>
        private static Vector3? _rampStart;
        private static readonly List<(int X, int Z, float Start, float Progress)> RampVertices =
            new List<(int X, int Z, float Start, float Progress)>();

        /// <summary>
        /// The last area, tool and value the limit count was made for, and that count. Cached so the
        /// terrain is not queried for every vertex on every frame.
        /// </summary>
        private static (Area, HoeTool, float) _limitKey;
        private static int _limitCount;
        /// <summary>
        /// Starting far in the past makes the first call count rather than trust the empty cache.
        /// </summary>
        private static int _limitFrame = -100;

        /// <summary>Frames one cached answer is kept for.</summary>
        private const int LimitRefreshFrames = 15;

        /// <summary>The hoe's piece table when it is in place mode, and the piece selected in it.</summary>
        private static Piece SelectedHoePiece(Player player)
        {
            if (player == null || !player.InPlaceMode() || player.m_buildPieces == null)
            {
                return null;
            }

            // The table must belong to the item in the right hand and also be the player's current
            // build table.
            PieceTable table = player.GetRightItem()?.m_shared?.m_buildPieces;
            if (table == null || table != player.m_buildPieces)
            {
                return null;
            }

            // An exact name match or any table name containing "hoe", in any case, is accepted.
            if (table.name != HoeTableName && table.name.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            return table.GetSelectedPiece();
        }

        /// <summary>The terrain tool a hoe piece stands for, and whether it is one of BetterHoe's own.</summary>
        private static HoeTool ToolFor(Piece piece, out bool own)
        {
            own = false;
            if (piece == null)
            {
                return null;
            }

            switch (Utils.GetPrefabName(piece.gameObject))
            {
                case "mud_road_v2":
                    return HoeTool.Flatten;
                case "raise_v2":
                    return HoeTool.Raise;
                case "path_v2":
                    return HoeTool.PaintDirt;
                case "paved_road_v2":
                    return HoeTool.PaintPaved;
                case "BetterHoe_Lower":
                    own = true;
                    return HoeTool.Lower;
                case "BetterHoe_Ramp":
                    own = true;
                    return HoeTool.Ramp;
                case "BetterHoe_ResetHeight":
                    own = true;
                    return HoeTool.ResetHeight;
                case "BetterHoe_Cultivate":
                    own = true;
                    return HoeTool.PaintCultivate;
                case "BetterHoe_ResetPaint":
                    own = true;
                    return HoeTool.PaintReset;
                default:
                    return null;
            }
        }

        /// <summary>The local player's selected terrain tool while the area applies to it.</summary>
        internal static HoeTool ActiveTool(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }

            bool own;
            HoeTool tool = ToolFor(SelectedHoePiece(player), out own);
            // A vanilla tool counts only while the grid is enabled. BetterHoe's own tools always
            // count.
            if (tool == null || (!own && !_gridEnabled.Value))
            {
                return null;
            }

            return tool;
        }

        /// <summary>True while the local player has any of the hoe's terrain tools selected.</summary>
        internal static bool HoeTerrainToolSelected(Player player)
        {
            bool own;
            // This ignores the grid toggle, unlike ActiveTool.
            return player != null && player == Player.m_localPlayer && ToolFor(SelectedHoePiece(player), out own) != null;
        }

        internal static Piece SelectedPiece(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }

            return SelectedHoePiece(player);
        }

        internal static HoeTool SelectedTerrainTool(Player player)
        {
            bool own;
            return ToolFor(SelectedPiece(player), out own);
        }

        /// <summary>True while a vanilla terrain tool is selected, for which the grid can be toggled.</summary>
        internal static bool GridToggleApplies(Player player)
        {
            bool own;
            return ToolFor(SelectedPiece(player), out own) != null && !own;
        }

        internal static bool HeightLocked
        {
            get { return _lockedHeight.HasValue; }
        }

        internal static bool RampStarted
        {
            get { return _rampStart.HasValue; }
        }

        /// <summary>
        /// True while a ramp is being drawn, or after a right-click was used here until the button is
        /// released, so the click does not also open the game's own menus.
        /// </summary>
        internal static bool BlocksMenu
        {
            get
            {
                // The block is cleared lazily, the first time it is read after the right button is
                // let go.
                if (_menuBlocked && !Input.GetMouseButton(1))
                {
                    _menuBlocked = false;
                }

                return _rampStart.HasValue || _menuBlocked;
            }
            private set { _menuBlocked = value; }
        }

        private static bool _menuBlocked;

        /// <summary>Records what the local player is looking at. Called while the area runs.</summary>
        internal static void SetAim(Vector3 point, bool onTerrain)
        {
            _aimFrame = Time.frameCount;
            _aimPoint = point;
            _aimOnTerrain = onTerrain;
        }

        private static bool HasAim
        {
            // The aim counts for two frames after the last SetAim. After that, Update hides the
            // grid and TryPlace refuses to place.
            get { return Time.frameCount - _aimFrame <= 2; }
        }

        /// <summary>Called once a frame while the hoe is in its build mode.</summary>
        public static void Update(Player player)
        {
            // Cleared every frame, so it is true only when every check below passes.
            Active = false;

            if (player == null)
            {
                // Without a player, every piece of state is dropped: the locked height, the ramp
                // start, the undo history and the marked region.
                _lockedHeight = null;
                _rampStart = null;
                UndoHistory.Reset();
                MarkedRegion.Reset();
                Hide();
                return;
            }

            Piece piece = SelectedHoePiece(player);
            // A menu or a non-hoe piece only hides the display. The locked height, the ramp start
            // and the region all stay.
            if (piece == null || InputBlocked())
            {
                Hide();
                return;
            }

            // Undo keys are read before the tool is checked, so they work with any hoe piece,
            // including vanilla tools with the grid off.
            UndoHistory.UpdateKeys(player, CheckAccess);

            bool own;
            HoeTool tool = ToolFor(piece, out own);

            // Switching away from Ramp throws away a half-drawn ramp.
            if (tool != HoeTool.Ramp)
            {
                _rampStart = null;
            }

            // Alt is excluded because Alt+Right-Click unmarks ground. The toggle runs before the
            // grid check below, so it can also turn the grid back on.
            if (tool != null && !own && Keys.Ctrl && !Keys.Alt && Input.GetMouseButtonDown(1))
            {
                _gridEnabled.Value = !_gridEnabled.Value;
                player.Message(MessageHud.MessageType.TopLeft,
                    _gridEnabled.Value ? "$betterhoe_grid_on" : "$betterhoe_grid_off");
            }

            // A vanilla tool with the toggle off behaves exactly as in the game.
            if (tool == null || (!own && !_gridEnabled.Value))
            {
                Hide();
                return;
            }

            Active = true;
            HandleInput(player, tool);
            HandleMarking(player, tool);

            if (!HasAim)
            {
                Hide();
                return;
            }

            if (tool == HoeTool.Ramp)
            {
                ShowRamp();
                return;
            }

            Area area = CurrentArea();
            float value = ToolValue(tool);
            if (!MarkedRegion.IsEmpty)
            {
                // A region drawn on the terrain instead of a rectangle, and the readout describes it.
                int drawn = MarkedRegion.AllowedPart(area, MaxRegionSize);
                Overlay.ShowRegion(_aimPoint, area, drawn, tool, value);
                Readout.Show(RegionReadoutText(tool, value));
            }
            else
            {
                Overlay.Show(_aimPoint, area, tool, value);
                Readout.Show(ReadoutText(tool, area, value));
            }
        }

        /// <summary>True for the tools a region of marked ground can be used with.</summary>
        internal static bool CanMark(HoeTool tool)
        {
            return tool != null && tool != HoeTool.Ramp;
        }

        /// <summary>
        /// Alt+Middle-Click marks the ground under the aim, Alt+Right-Click unmarks it, and the clear key
        /// empties the whole region.
        /// </summary>
        private static void HandleMarking(Player player, HoeTool tool)
        {
            // The too-big warning is shown once per hold of the middle button.
            if (!Input.GetMouseButton(2))
            {
                _regionLimitWarned = false;
            }

            // The clear key clears a region that has cells. If the region is already empty and can
            // be restored, the same key restores it.
            if (Input.GetKeyDown(ClearRegionKey) && CanMark(tool))
            {
                if (!MarkedRegion.IsEmpty)
                {
                    MarkedRegion.Clear();
                    player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_region_cleared");
                }
                else if (MarkedRegion.CanRestore)
                {
                    int cells = MarkedRegion.Restore();
                    player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhoe_region_restored",
                        cells.ToString(NumberFormatInfo.InvariantInfo)));
                }
            }

            if (!CanMark(tool) || !Keys.Alt || !HasAim)
            {
                return;
            }

            // Marking repeats every frame while the button is held. A false from Mark is reported
            // as the region reaching MaxRegionSize.
            if (Input.GetMouseButton(2) && !MarkedRegion.Mark(CurrentArea(), MaxRegionSize) && !_regionLimitWarned)
            {
                _regionLimitWarned = true;
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$betterhoe_region_too_big",
                    MaxRegionSize.ToString(NumberFormatInfo.InvariantInfo)));
            }

            // The right-click is claimed so it does not also open the game's menus.
            if (Input.GetMouseButton(1))
            {
                BlocksMenu = true;
                MarkedRegion.Unmark(CurrentArea());
            }
        }

        private static bool TryPlaceRegion(Player player, Piece piece, HoeTool tool, out bool placed)
        {
            placed = false;

            List<(int X, int Z)> vertices = MarkedRegion.Vertices();
            if (!CheckAccess(player, vertices))
            {
                // Returning true with placed false means the click was handled, so the game places
                // nothing either.
                return true;
            }

            float value = ToolValue(tool);
            TerrainEdits edits = new TerrainEdits();
            foreach ((int X, int Z) vertex in vertices)
            {
                switch (tool.Shape)
                {
                    case ShapeMode.Flatten:
                        edits.SetHeight(vertex.X, vertex.Z, value, 1f);
                        break;
                    case ShapeMode.Reset:
                        edits.ResetHeight(vertex.X, vertex.Z);
                        break;
                    case ShapeMode.None:
                        break;
                    default:
                        edits.AddHeight(vertex.X, vertex.Z, value);
                        break;
                }
            }

            if (tool.Paint != null)
            {
                // Painting goes row by row, so unmarked ground inside the bounds is left
                // unpainted.
                foreach (Area row in MarkedRegion.Rows())
                {
                    edits.Paint((float)row.MinX, row.MinZ, (float)row.MaxX, (float)row.MaxZ, tool.PaintColor);
                }
            }

            Area bounds = MarkedRegion.Bounds;
            // The center takes the aim height, since the region has no height of its own.
            Vector3 center = new Vector3(bounds.CenterX, _aimPoint.y, bounds.CenterZ);
            List<TerrainSnapshot> snapshots = new List<TerrainSnapshot>();
            // Snapshots are filled during Send and give the undo history the ground as it was
            // before the change. The extra metre beyond the bounds matches the radius recorded for
            // undo.
            if (!edits.Send(center, bounds.Radius + 1f, snapshots))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }

            UndoHistory.Record(tool.NameToken, center, bounds.Radius + 1f, vertices, snapshots);
            PlayEffects(player, piece, center);
            placed = true;
            return true;
        }

        private static string RegionReadoutText(HoeTool tool, float value)
        {
            Area bounds = MarkedRegion.Bounds;
            string text = Localization.instance.Localize("$betterhoe_readout_region",
                Localization.instance.Localize(tool.NameToken),
                MarkedRegion.CellCount.ToString(NumberFormatInfo.InvariantInfo),
                bounds.SizeX.ToString(NumberFormatInfo.InvariantInfo),
                bounds.SizeZ.ToString(NumberFormatInfo.InvariantInfo));

            text += ToolValueText(tool, value);
            // Only shapes that change height can reach the limit. Reset and paint-only tools skip
            // the count.
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower)
                && RegionCountAtLimit(tool, value) > 0)
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_readout_limit") + "</color>";
            }

            return text;
        }

        private static (int, HoeTool, float) _regionLimitKey;
        private static int _regionLimitCount;
        private static int _regionLimitFrame = -100;

        private static int RegionCountAtLimit(HoeTool tool, float value)
        {
            var key = (MarkedRegion.Version, tool, value);
            // The region version in the key means any marking change forces a recount. Otherwise
            // the answer is kept for 30 frames.
            if (key.Equals(_regionLimitKey) && Time.frameCount - _regionLimitFrame < 30)
            {
                return _regionLimitCount;
            }

            int count = 0;
            foreach ((int X, int Z) vertex in MarkedRegion.Vertices())
            {
                float current, floor;
                if (!TerrainHeights.TryGet(vertex.X, vertex.Z, out current, out floor))
                {
                    continue;
                }

                // Flatten aims at an absolute height. Raise and Lower add their signed step to the
                // current height.
                float target = tool.Shape == ShapeMode.Flatten ? value : current + value;
                // The game's height limit is 8 m from the floor height. The extra 0.01 keeps a
                // vertex sitting at exactly 8 m from being flagged through float rounding.
                // Example: floor 10, current 17.5, step +1 gives 18.5, which is 8.5 away, so it
                // counts.
                if (Mathf.Abs(target - floor) > 8.01f)
                {
                    count++;
                }
            }

            _regionLimitKey = key;
            _regionLimitCount = count;
            _regionLimitFrame = Time.frameCount;
            return count;
        }

        /// <summary>The point the cursor rests on, rounded to a vertex, at the locked or terrain height.</summary>
        private static Vector3 RampPoint()
        {
            int x = Mathf.RoundToInt(_aimPoint.x);
            int z = Mathf.RoundToInt(_aimPoint.z);
            // The locked height wins. Otherwise the height comes from the terrain at the rounded
            // vertex, and when the aim is not on terrain it is the aim's own height.
            float height = _lockedHeight ?? (_aimOnTerrain ? TerrainHeights.Get(x, z, _aimPoint.y) : _aimPoint.y);
            return new Vector3(x, height, z);
        }

        private static RampShape CurrentRamp()
        {
            return new RampShape(_rampStart.Value, RampPoint(), Width, Blend);
        }

        private static void ShowRamp()
        {
            if (!_rampStart.HasValue)
            {
                Vector3 point = RampPoint();
                Overlay.ShowRampStart(_aimPoint, point);
                Readout.Show(Localization.instance.Localize("$betterhoe_readout_ramp_start",
                        Width.ToString(NumberFormatInfo.InvariantInfo), Metres(Blend))
                    + "\n" + PointHeightText("$betterhoe_readout_ramp_start_height", point.y));
                return;
            }

            RampShape ramp = CurrentRamp();
            Overlay.ShowRamp(_aimPoint, ramp);

            string text = Localization.instance.Localize("$betterhoe_readout_ramp",
                Width.ToString(NumberFormatInfo.InvariantInfo),
                Metres(ramp.Length),
                Metres(Blend));
            text += "\n" + PointHeightText("$betterhoe_readout_ramp_end_height", ramp.End.y);
            text += "\n" + Localization.instance.Localize("$betterhoe_readout_ramp_slope",
                (ramp.Rise >= 0f ? "+" : "") + Metres(ramp.Rise),
                ramp.SlopeDegrees.ToString("0.#", NumberFormatInfo.InvariantInfo));

            // A ramp that is too short is reported instead of the limit, and the limit is then
            // never counted.
            if (!ramp.IsValid)
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_ramp_too_short") + "</color>";
            }
            else if (RampAtLimit(ramp))
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_readout_limit") + "</color>";
            }

            Readout.Show(text);
        }

        private static string PointHeightText(string token, float height)
        {
            string text = Localization.instance.Localize(token, Metres(height));
            return _lockedHeight.HasValue
                ? text + " " + Localization.instance.Localize("$betterhoe_readout_locked")
                : text;
        }

        private static RampShape _rampLimitKey;
        private static int _rampLimitFrame = -100;
        private static bool _rampLimit;

        /// <summary>Whether any of the ramp's vertices are at the terrain edit limit now. Cached, like the area.</summary>
        private static bool RampAtLimit(RampShape ramp)
        {
            // The ramp shape is the cache key, so moving the end point or changing the width or
            // blend forces a recount.
            if (ramp.Equals(_rampLimitKey) && Time.frameCount - _rampLimitFrame < LimitRefreshFrames)
            {
                return _rampLimit;
            }

            _rampLimitKey = ramp;
            _rampLimitFrame = Time.frameCount;
            _rampLimit = RampExceedsLimit(ramp);
            return _rampLimit;
        }

        /// <summary>Whether any of the ramp's vertices would end up beyond the terrain edit limit.</summary>
        private static bool RampExceedsLimit(RampShape ramp)
        {
            // RampVertices is one shared list that Vertices refills. Its contents are valid only
            // until the next call.
            ramp.Vertices(RampVertices);
            foreach ((int X, int Z, float Start, float Progress) vertex in RampVertices)
            {
                float current, floor;
                if (!TerrainHeights.TryGet(vertex.X, vertex.Z, out current, out floor))
                {
                    continue;
                }

                // A ramp vertex ends at the blend of its current height and its ramp height,
                // weighted by Progress. Example: current 4, Start 6, Progress 0.5 gives 5.
                if (Mathf.Abs(Mathf.Lerp(current, vertex.Start, vertex.Progress) - floor) > 8.01f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The first use sets the start of the ramp, a second builds the ramp to the aim point.</summary>
        private static bool TryPlaceRamp(Player player, Piece piece, out bool placed)
        {
            placed = false;

            Vector3 end = RampPoint();

            if (!_rampStart.HasValue)
            {
                float current, floor;
                // The start needs terrain data under it. The casts are exact because RampPoint
                // already rounds x and z.
                if (!TerrainHeights.TryGet((int)end.x, (int)end.z, out current, out floor))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                    return true;
                }

                // The start keeps its height from this moment, including a locked height.
                _rampStart = end;
                player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_ramp_started");
                return true;
            }

            RampShape ramp = CurrentRamp();
            if (!ramp.IsValid)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhoe_ramp_too_short");
                return true;
            }

            // The vertices that are changed, for the access check and the undo history.
            ramp.Vertices(RampVertices);
            List<(int X, int Z)> vertices = new List<(int X, int Z)>();
            foreach ((int X, int Z, float Start, float Progress) vertex in RampVertices)
            {
                vertices.Add((vertex.X, vertex.Z));
            }

            if (!CheckAccess(player, vertices))
            {
                return true;
            }

            TerrainEdits edits = new TerrainEdits();
            foreach ((int X, int Z, float Start, float Progress) vertex in RampVertices)
            {
                edits.SetHeight(vertex.X, vertex.Z, vertex.Start, vertex.Progress);
            }

            // The ramp is painted as well as shaped.
            edits.Paint(ramp.Corners(0f), HoeTool.Ramp.PaintColor);

            List<TerrainSnapshot> snapshots = new List<TerrainSnapshot>();
            if (!edits.Send(ramp.Center, ramp.Radius, snapshots))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }

            UndoHistory.Record(HoeTool.Ramp.NameToken, ramp.Center, ramp.Radius, vertices, snapshots);
            PlayEffects(player, piece, ramp.Center);

            // The start is cleared only after a successful send, so a refused ramp can be tried
            // again from the same start.
            _rampStart = null;
            placed = true;
            return true;
        }

        private static void Hide()
        {
            Overlay.Hide();
            Readout.Hide();
        }

        /// <summary>True while a menu, text field or the large map is open.</summary>
        private static bool InputBlocked()
        {
            if (Menu.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible())
            {
                return true;
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }

            if (global::Console.IsVisible() || TextInput.IsVisible())
            {
                return true;
            }

            return Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;
        }

        private static void HandleInput(Player player, HoeTool tool)
        {
            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f)
            {
                int direction = scroll > 0f ? 1 : -1;
                if (Keys.Ctrl)
                {
                    // This writes the clamped value back, so scrolling while the maximum is lower
                    // drops the higher stored width. Example: stored 20, maximum 16, scroll up
                    // gives 16.
                    _width.Value = Mathf.Clamp(Width + direction, 1, MaxSize);
                }
                else if (Keys.Shift)
                {
                    _length.Value = Mathf.Clamp(Length + direction, 1, MaxSize);
                }
                else if (Keys.Alt && (tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower))
                {
                    // This relies on BindConfig keeping the value in Steps. The index stops at
                    // either end and does not wrap.
                    int index = Mathf.Clamp(Array.IndexOf(Steps, _step.Value) + direction, 0, Steps.Length - 1);
                    _step.Value = Steps[index];
                }
                else if (Keys.Alt && tool.Shape == ShapeMode.Ramp)
                {
                    int index = Mathf.Clamp(Array.IndexOf(Blends, _blend.Value) + direction, 0, Blends.Length - 1);
                    _blend.Value = Blends[index];
                }
            }

            // Right-click backs a ramp out: a half-drawn one should not need a restart to be thrown away.
            if (_rampStart.HasValue && Input.GetMouseButtonDown(1) && !Keys.AnyModifier)
            {
                _rampStart = null;
                BlocksMenu = true;
                player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_ramp_cancelled");
            }

            // The flattened ground can be held at its current height, and released to follow the hoe again.
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Ramp)
                && Input.GetMouseButtonDown(2) && !Keys.AnyModifier && HasAim)
            {
                if (_lockedHeight.HasValue)
                {
                    _lockedHeight = null;
                    player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_height_unlocked");
                }
                else
                {
                    // The lock takes the height of the aim point.
                    _lockedHeight = _aimPoint.y;
                    player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhoe_height_locked", Metres(_aimPoint.y)));
                }
            }
        }

        private static Area CurrentArea()
        {
            return Area.Around(_aimPoint, Width, Length);
        }

        private static float ToolValue(HoeTool tool)
        {
            switch (tool.Shape)
            {
                case ShapeMode.Flatten:
                    // Flatten returns a target height. Raise and Lower return a signed change.
                    // Every other shape returns 0.
                    return _lockedHeight ?? _aimPoint.y;
                case ShapeMode.Raise:
                    return Step;
                case ShapeMode.Lower:
                    return -Step;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Called when the hoe is about to place a terrain piece.
        /// Returns true when the piece was handled here and should not be placed.
        /// </summary>
        internal static bool TryPlace(Player player, Piece piece, out bool placed)
        {
            placed = false;

            HoeTool tool = ActiveTool(player);
            // Only the piece the hoe has selected is handled. A vanilla tool with the grid off
            // returns false here, so the game places it as usual.
            if (tool == null || SelectedHoePiece(player) != piece)
            {
                return false;
            }

            // True is returned so the game does not place the piece at its own spot while no aim
            // is known.
            if (!HasAim)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }

            if (tool == HoeTool.Ramp)
            {
                return TryPlaceRamp(player, piece, out placed);
            }

            if (!MarkedRegion.IsEmpty)
            {
                return TryPlaceRegion(player, piece, tool, out placed);
            }

            Area area = CurrentArea();
            // Bounds are inclusive, so each row has MaxX - MinX + 1 vertices. Example: MinX 0 and
            // MaxX 4 give 5.
            List<(int X, int Z)> vertices = AreaVertices(area);
            if (!CheckAccess(player, vertices))
            {
                return true;
            }

            float value = ToolValue(tool);
            TerrainEdits edits = BuildEdits(tool, area, value);

            Vector3 center = new Vector3(area.CenterX, _aimPoint.y, area.CenterZ);
            List<TerrainSnapshot> snapshots = new List<TerrainSnapshot>();
            // The extra metre beyond the area matches the radius recorded for undo.
            if (!edits.Send(center, area.Radius + 1f, snapshots))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }

            UndoHistory.Record(tool.NameToken, center, area.Radius + 1f, vertices, snapshots);
            PlayEffects(player, piece, center);
            placed = true;
            return true;
        }

        private static TerrainEdits BuildEdits(HoeTool tool, Area area, float value)
        {
            TerrainEdits edits = new TerrainEdits();

            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int z = area.MinZ; z <= area.MaxZ; z++)
                {
                    switch (tool.Shape)
                    {
                        case ShapeMode.Flatten:
                            // A weight of 1 sets the vertex fully to the target height.
                            edits.SetHeight(x, z, value, 1f);
                            continue;
                        case ShapeMode.Reset:
                            edits.ResetHeight(x, z);
                            continue;
                        case ShapeMode.None:
                            continue;
                        default:
                            edits.AddHeight(x, z, value);
                            continue;
                    }
                }
            }

            if (tool.Paint != null)
            {
                edits.Paint(area.MinX, area.MinZ, area.MaxX, area.MaxZ, tool.PaintColor);
            }

            return edits;
        }

        private static List<(int X, int Z)> AreaVertices(Area area)
        {
            List<(int X, int Z)> vertices = new List<(int X, int Z)>();
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int z = area.MinZ; z <= area.MaxZ; z++)
                {
                    vertices.Add((x, z));
                }
            }

            return vertices;
        }

        /// <summary>Stops the placing when any vertex lies in a no build zone or a ward the player has no access to.</summary>
        private static bool CheckAccess(Player player, List<(int X, int Z)> vertices)
        {
            // Vertices without terrain data are skipped. If no vertex has data, the placement is
            // refused as invalid.
            bool any = false;
            foreach ((int X, int Z) vertex in vertices)
            {
                float height, unused;
                if (!TerrainHeights.TryGet(vertex.X, vertex.Z, out height, out unused))
                {
                    continue;
                }

                any = true;
                Vector3 point = new Vector3(vertex.X, height, vertex.Z);
                if (Location.IsInsideNoBuildLocation(point))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                    return false;
                }

                // The first call only tests access. The second repeats it with the flash turned
                // on, so the ward flashes only when access is denied.
                if (!PrivateArea.CheckAccess(point, 0f, false, false))
                {
                    PrivateArea.CheckAccess(point, 0f, true, false); // The game's own flash.
                    player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
            }

            if (!any)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            }

            return any;
        }

        private static void PlayEffects(Player player, Piece piece, Vector3 center)
        {
            player.FaceLookDirection();
            ItemDrop.ItemData item = player.GetRightItem();
            if (item != null)
            {
                player.m_zanim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
            }

            piece.m_placeEffect.Create(center, Quaternion.identity);
            // The placed effect plays only when the piece carries a TerrainOp.
            piece.GetComponent<TerrainOp>()?.m_onPlacedEffect.Create(center, Quaternion.identity);
        }

        private static string ReadoutText(HoeTool tool, Area area, float value)
        {
            string text = Localization.instance.Localize("$betterhoe_readout_area",
                Localization.instance.Localize(tool.NameToken),
                area.SizeX.ToString(NumberFormatInfo.InvariantInfo),
                area.SizeZ.ToString(NumberFormatInfo.InvariantInfo));

            text += ToolValueText(tool, value);
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower)
                && CountAtLimit(tool, area, value) > 0)
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_readout_limit") + "</color>";
            }

            return text;
        }

        private static string ToolValueText(HoeTool tool, float value)
        {
            switch (tool.Shape)
            {
                case ShapeMode.Flatten:
                    return "\n" + Localization.instance.Localize(
                        _lockedHeight.HasValue ? "$betterhoe_readout_height_locked" : "$betterhoe_readout_height",
                        Metres(value));
                case ShapeMode.Raise:
                case ShapeMode.Lower:
                    return "\n" + Localization.instance.Localize("$betterhoe_readout_step", (value >= 0f ? "+" : "") + Metres(value));
                default:
                    return "";
            }
        }

        /// <summary>How many vertices the tool's next use would have the game's height limit pull back, for the readout.</summary>
        private static int CountAtLimit(HoeTool tool, Area area, float value)
        {
            var key = (area, tool, value);
            if (key.Equals(_limitKey) && Time.frameCount - _limitFrame < LimitRefreshFrames)
            {
                return _limitCount;
            }

            int count = 0;
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int z = area.MinZ; z <= area.MaxZ; z++)
                {
                    float current;
                    float floor;
                    if (!TerrainHeights.TryGet(x, z, out current, out floor))
                    {
                        continue;
                    }

                    float target = tool.Shape == ShapeMode.Flatten ? value : current + value;
                    if (Mathf.Abs(target - floor) > 8.01f)
                    {
                        count++;
                    }
                }
            }

            _limitKey = key;
            _limitCount = count;
            _limitFrame = Time.frameCount;
            return count;
        }

        /// <summary>Metres without noise: 16, 2, 0.5 and 0.1.</summary>
        internal static string Metres(float value)
        {
            // Up to two decimals, with trailing zeros dropped. Example: 1.5 gives "1.5" and 2
            // gives "2".
            return value.ToString("0.##", NumberFormatInfo.InvariantInfo);
        }
    }
}
