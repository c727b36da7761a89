/*
 * Drives the hoe's area tools every frame in build mode. Update works out the terrain tool from
 * the hoe's selected piece, turns scroll, key and mouse input into config values, lets Alt clicks
 * mark or unmark a region, and draws the grid overlay and text readout for the area, region or
 * ramp under the aim. The aim arrives separately through SetAim, and HasAim drops it once it is
 * more than two frames old. On a placement, TryPlace builds one TerrainEdits batch from the same
 * area or region, its edge band and the tool's value. It checks build and private zones first,
 * sends the batch, then records an undo entry and plays the effects. Static fields carry the aim,
 * the held height, the ramp's first point and frame-based caches of band weights and limit checks
 * between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using BetterHoe.Core;
using BetterHoe.Grid;
using BetterHoe.History;
using BetterHoe.Pieces;
using BetterHoe.UI;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// The hoe's area tools: the grid under the aim, its readout and the changes a placement makes.
    /// </summary>
    internal static class AreaTool
    {
        /// <summary>
        /// Height Step presets in metres. Alt+Scroll moves one index along them, and BindConfig
        /// resets any value not in this list to 0.5.
        /// </summary>
        private static readonly float[] Steps = {0.1f, 0.25f, 0.5f, 1f, 2f};

        /// <summary>Metres over which a change eases into the ground around it, by Ctrl+Alt+Scroll.</summary>
        private static readonly float[] Blends = {0f, 1f, 2f, 3f, 4f, 6f};

        /// <summary>How far around, in metres, Smooth ground averages the ground, by Alt+Scroll.</summary>
        private static readonly int[] SmoothRadii = {1, 2, 3, 4, 6};

        /// <summary>
        /// The height, in metres, of the natural bumps Smooth ground leaves in the ground, by
        /// Shift+Alt+Scroll, so it isn't perfectly smooth.
        /// </summary>
        private static readonly float[] Noises = {0f, 0.1f, 0.2f, 0.3f, 0.5f, 0.75f};

        /// <summary>
        /// One overlay and one readout are shared by every tool. They are built when the class is
        /// first used, and only Destroy tears them down.
        /// </summary>
        private static readonly GridOverlay Overlay = new GridOverlay();
        private static readonly Readout Readout = new Readout();

        /// <summary>The name of the vanilla hoe's piece table.</summary>
        private const string HoeTableName = "_HoePieceTable";

        /// <summary>
        /// Config entries assigned by BindConfig. Every property below reads through them, so
        /// BindConfig must run before Update, TryPlace or any readout.
        /// </summary>
        private static ConfigEntry<bool> _gridEnabled;
        private static ConfigEntry<int> _width;
        private static ConfigEntry<int> _length;
        private static ConfigEntry<float> _step;
        private static ConfigEntry<bool> _keepPaint;
        private static ConfigEntry<int> _maxSize;
        private static ConfigEntry<float> _blend;
        private static ConfigEntry<int> _smoothRadius;
        private static ConfigEntry<float> _noise;
        private static ConfigEntry<BrushSize> _brush;
        private static ConfigEntry<int> _maxRegionSize;

        /// <summary>
        /// Starts at -10 so HasAim is false until the first SetAim call: with frameCount 0, 0 minus
        /// -10 is 10, well past the two-frame window.
        /// </summary>
        private static int _aimFrame = -10;
        private static Vector3 _aimPoint;
        private static bool _aimOnTerrain;
        private static Vector3 _aimNormal = Vector3.up;
        /// <summary>
        /// Null means no lock. Flatten's value and the ramp's points use this height before the
        /// aim's own height.
        /// </summary>
        private static float? _lockedHeight;

        /// <summary>Where the first point of a ramp is held while the second is being aimed.</summary>
        private static Vector3? _rampStart;

        /// <summary>
        /// Cache for AreaAtLimit: the area, tool, value and blend last checked, with _limit as the
        /// answer and _limitFrame as when it was computed. The frame starts at -100 so the first
        /// check always runs.
        /// </summary>
        private static (Area area, HoeTool tool, float value, float blend) _limitKey;
        private static bool _limit;
        private static int _limitFrame = -100;
        /// <summary>
        /// _menuBlocked holds from a right click we used until the right button is released.
        /// _selectionClick holds from an Alt click on a selected piece until both right and middle
        /// are up, so that hold does not also mark ground. _regionLimitWarned limits the too-big
        /// message to one per middle-button hold.
        /// </summary>
        private static bool _menuBlocked;
        private static bool _selectionClick;
        private static bool _regionLimitWarned;

        /// <summary>
        /// Same cache as _limitKey, for the marked region. The region is keyed by
        /// MarkedRegion.Version instead of its cells.
        /// </summary>
        private static (int version, HoeTool tool, float value, float blend) _regionLimitKey;
        private static bool _regionLimit;
        private static int _regionLimitFrame = -100;
        /// <summary>
        /// What _band was last built for: an Area or a region version, and the blend. It is
        /// compared with Equals, so any change to either rebuilds the band.
        /// </summary>
        private static (object shape, float blend) _bandKey;

        /// <summary>The ease into the ground around the change, by the tool and the blend.</summary>
        private static readonly Dictionary<(int cx, int cz), float> NoBand = new Dictionary<(int cx, int cz), float>();
        /// <summary>
        /// Starts as the shared empty NoBand, which Band also returns whenever no ease applies.
        /// Callers only read the dictionary they get back.
        /// </summary>
        private static Dictionary<(int cx, int cz), float> _band = NoBand;

        /// <summary>The ramp the limit was last checked for, see <see cref="RampExceedsLimit"/>.</summary>
        private static RampShape _rampLimitKey;
        /// <summary>
        /// The RampAtLimit answer and the frame it was computed in. The frame starts at -100 so the
        /// first ramp is always checked.
        /// </summary>
        private static bool _rampLimit;
        private static int _rampLimitFrame = -100;

        /// <summary>The ramp's ground, see <see cref="RampExceedsLimit"/>.</summary>
        private static readonly List<(int x, int z, float height, float weight)> RampVertices
            = new List<(int x, int z, float height, float weight)>();

        /// <summary>True while the area shows, that is a terrain tool is the one selected.</summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Server-side ceiling for both Width and Length.
        /// </summary>
        private static int MaxSize => _maxSize.Value;

        /// <summary>
        /// Clamps the stored value to the current maximum without rewriting the config, so a
        /// lowered server limit shrinks the area at once. For example, a stored width of 20 with a
        /// maximum of 16 reads as 16.
        /// </summary>
        private static int Width => Mathf.Clamp(_width.Value, 1, MaxSize);
        private static int Length => Mathf.Clamp(_length.Value, 1, MaxSize);
        private static float Step => _step.Value;
        private static float Blend => _blend.Value;
        private static int SmoothRadius => _smoothRadius.Value;
        private static float Noise => _noise.Value;
        private static int MaxRegionSize => _maxRegionSize.Value;

        /// <summary>Unmarks the region, or brings the last unmark back.</summary>
        internal static KeyBinding ClearRegionKey { get; private set; }

        /// <summary>Turns Keep Ground Paint on or off.</summary>
        internal static KeyBinding KeepPaintKey { get; private set; }

        /// <summary>What the area under the aim covers, to change or mark in one use.</summary>
        internal static KeyBinding BrushKey { get; private set; }

        /// <summary>True while the area under the aim covers a chunk part rather than Width x Length.</summary>
        internal static bool ChunkBrush => _brush.Value != BrushSize.Area;

        /// <summary>
        /// Binds every entry once at plugin start. MoveOldBlend runs before the Edge Blend bind so
        /// that bind can pick up the moved value. Values that are off the preset lists are reset at
        /// the end because the scroll stepping finds its place with Array.IndexOf. An off-list
        /// value gives -1, so one notch up would land on index 0: a step of 0.3 would jump to 0.1
        /// instead of to its neighbour.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            _gridEnabled = config.Bind("Area", "Use With Vanilla Tools", true,
                "Use the area grid with the hoe's vanilla tools (Level ground, Raise ground, Pathen and " +
                "Paved road). Toggle it in game with Ctrl+Right-Click. BetterHoe's own tools always use it.");
            _width = config.Bind("Area", "Width", 4,
                new ConfigDescription("Width in metres of the area from west to east. Change it in game with Ctrl+Scroll.",
                    new AcceptableValueRange<int>(1, 64)));
            _length = config.Bind("Area", "Length", 4,
                new ConfigDescription("Length in metres of the area from south to north. Change it in game with Shift+Scroll.",
                    new AcceptableValueRange<int>(1, 64)));
            _step = config.Bind("Area", "Height Step", 0.5f,
                new ConfigDescription("Metres that Raise ground and Lower ground move the area per use (0.1, 0.25, 0.5, 1 or 2). " +
                    "Change it in game with Alt+Scroll.",
                    new AcceptableValueRange<float>(Steps[0], Steps[Steps.Length - 1])));
            // The two Server entries carry IsAdminOnly for the configuration manager. Width and
            // Length are clamped against Max Area Size when read, and region marking is checked
            // against Max Region Size.
            _maxSize = config.Bind("Server", "Max Area Size", 16,
                new ConfigDescription("Largest width or length in metres of the area. (Synced with server)",
                    new AcceptableValueRange<int>(1, 64),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _maxRegionSize = config.Bind("Server", "Max Region Size", 64,
                new ConfigDescription("Largest width or length in metres of ground marked with Alt+Middle-Click, which a " +
                    "tool then changes in one use. (Synced with server)",
                    new AcceptableValueRange<int>(1, 128),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Backspace by default. The same key clears the region or, when it is already empty,
            // restores the last clear.
            ClearRegionKey = KeyBinding.Bind(config, "Keybinds", "Clear Marked Region", KeyCode.Backspace, KeyModifier.None,
                "Unmarks all the ground marked with Alt+Middle-Click.");
            // Stored as a BrushSize; the Brush Size key cycles it in HandleMarking.
            _brush = config.Bind("Area", "Brush", BrushSize.Area,
                "What the area under the aim covers: Width x Length, or the quarter, half or whole chunk (the 64 m " +
                "zones the grid outlines) under it, to change or mark a chunk in one go. A half runs the way the " +
                "camera faces. Change it in game with the Brush Size key.");
            _keepPaint = config.Bind("Area", "Keep Ground Paint", false,
                "Level, Raise, Lower and Ramp change the height without painting dirt, " +
                "so paths, paving and grass stay. Toggle it in game with the Keep Ground Paint key.");
            KeepPaintKey = KeyBinding.Bind(config, "Keybinds", "Keep Ground Paint", KeyCode.Z, KeyModifier.None,
                "Turns Keep Ground Paint on or off: Level, Raise, Lower and Ramp change the height without painting dirt.");
            BrushKey = KeyBinding.Bind(config, "Keybinds", "Brush Size", KeyCode.Y, KeyModifier.None,
                "Switches the area under the aim between Width x Length and a quarter, half or whole chunk.");
            // Must come before the Edge Blend bind below; see MoveOldBlend.
            MoveOldBlend(config);
            _blend = config.Bind("Area", "Edge Blend", 2f,
                new ConfigDescription("Metres around a change where the ground eases into it, so it meets the ground in a " +
                    "smooth curve instead of a step (0, 1, 2, 3, 4 or 6): beside a ramp, and around the area or marked ground " +
                    "for Level, Raise, Lower and Reset height. Change it in game with Ctrl+Alt+Scroll, or Alt+Scroll with the " +
                    "Ramp tool.",
                    new AcceptableValueRange<float>(Blends[0], Blends[Blends.Length - 1])));
            _smoothRadius = config.Bind("Area", "Smoothing Radius", 2,
                new ConfigDescription("How far around each point Smooth ground averages the ground, in metres (1, 2, 3, 4 or 6). " +
                    "Larger rounds off broader shapes. Change it in game with Alt+Scroll while Smooth ground is selected.",
                    new AcceptableValueRange<int>(SmoothRadii[0], SmoothRadii[SmoothRadii.Length - 1])));
            _noise = config.Bind("Area", "Smoothing Noise", 0f,
                new ConfigDescription("Height in metres of the natural bumps Smooth ground leaves in the ground, so it isn't " +
                    "perfectly smooth (0, 0.1, 0.2, 0.3, 0.5 or 0.75; 0 for none). Change it in game with Shift+Alt+Scroll while " +
                    "Smooth ground is selected.",
                    new AcceptableValueRange<float>(Noises[0], Noises[Noises.Length - 1])));
            // Float presets are compared exactly, so a hand-edited 0.15 is not found and falls
            // back to 0.
            if (Array.IndexOf(Noises, _noise.Value) < 0)
            {
                _noise.Value = 0f;
            }
            if (Array.IndexOf(SmoothRadii, _smoothRadius.Value) < 0)
            {
                _smoothRadius.Value = 2;
            }
            if (Array.IndexOf(Blends, _blend.Value) < 0)
            {
                _blend.Value = 2f;
            }
            if (Array.IndexOf(Steps, _step.Value) < 0)
            {
                _step.Value = 0.5f;
            }
        }

        /// <summary>
        /// Moves the ramp's blend over to its area's so both follow the one Edge Blend key. The value
        /// stays, and the old entry is left out of the config file once this has moved it.
        /// </summary>
        private static void MoveOldBlend(ConfigFile config)
        {
            // Moves an orphaned Ramp Edge Blend value to the Area key. OrphanedEntries is read by
            // reflection, and when the property is not found the ?. leaves orphans null and
            // nothing moves.
            ConfigDefinition from = new ConfigDefinition("Ramp", "Edge Blend");
            ConfigDefinition to = new ConfigDefinition("Area", "Edge Blend");
            object orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config);
            // The value only moves when the old key is still orphaned, that is, read from the file
            // but not bound.
            if (orphans is Dictionary<ConfigDefinition, string> among
                && among.TryGetValue(from, out string value))
            {
                // Removing the old key keeps it from being written back when the file is next
                // saved.
                among.Remove(from);
                // An Area value already in the file wins over the old Ramp one.
                if (!among.ContainsKey(to))
                {
                    among[to] = value;
                }
            }
        }

        /// <summary>
        /// Tears down the shared overlay and readout. Nothing else here recreates them, so this
        /// belongs at plugin unload.
        /// </summary>
        public static void Destroy()
        {
            Overlay.Destroy();
            Readout.Destroy();
        }

        /// <summary>The hoe's own build table while it is the selected one, otherwise nothing.</summary>
        private static Piece SelectedHoePiece(Player player)
        {
            // No hoe piece unless the player is placing and has a build table open.
            if (player == null || !player.InPlaceMode() || player.m_buildPieces == null)
            {
                return null;
            }
            // The open table must be the right-hand item's own table. This is what ties the pieces
            // to the hoe and not to some other tool.
            PieceTable hoe = player.GetRightItem()?.m_shared?.m_buildPieces;
            // Accepts the vanilla table by its exact name, or any table whose name contains "hoe"
            // in any case.
            if (hoe == null || hoe != player.m_buildPieces
                || (hoe.name != HoeTableName && hoe.name.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) < 0))
            {
                return null;
            }
            return hoe.GetSelectedPiece();
        }

        /// <summary>The terrain tool a piece stands for, and whether it is one of BetterHoe's own.</summary>
        private static HoeTool ToolFor(Piece piece, out bool own)
        {
            // own is cleared first so every return path, including null, leaves it false.
            own = false;
            if (piece == null)
            {
                return null;
            }
            // Matches on the prefab name of the piece's game object. The four vanilla pieces come
            // back with own false, so the grid toggle governs them; the BetterHoe_ pieces set own
            // true. Unknown pieces give null.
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
                case HoePieces.LowerName:
                    own = true;
                    return HoeTool.Lower;
                case HoePieces.RampName:
                    own = true;
                    return HoeTool.Ramp;
                case HoePieces.ResetHeightName:
                    own = true;
                    return HoeTool.ResetHeight;
                case HoePieces.SmoothName:
                    own = true;
                    return HoeTool.Smooth;
                case HoePieces.CultivateName:
                    own = true;
                    return HoeTool.PaintCultivate;
                case HoePieces.ResetPaintName:
                    own = true;
                    return HoeTool.PaintReset;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The terrain tool the player has selected in build mode: one of ours, or one of the vanilla
        /// ones while Use the grid with vanilla tools is on. Null otherwise.
        /// </summary>
        internal static HoeTool ActiveTool(Player player)
        {
            // Only the local player has an aim and an overlay, so anyone else gets no tool.
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }
            HoeTool tool = ToolFor(SelectedHoePiece(player), out bool own);
            // For example, Raise ground with Use With Vanilla Tools off gives null, while
            // BetterHoe_Lower gives Lower whatever the setting.
            return tool == null || (!own && !_gridEnabled.Value) ? null : tool;
        }

        /// <summary>
        /// True while a hoe terrain tool is selected, ours or a vanilla one, whether or not the grid
        /// is on for it.
        /// </summary>
        internal static bool HoeTerrainToolSelected(Player player)
        {
            // Unlike ActiveTool, this ignores the grid setting, so vanilla tools count even with
            // the grid off.
            return player != null && player == Player.m_localPlayer
                && ToolFor(SelectedHoePiece(player), out _) != null;
        }

        /// <summary>The hoe piece the player has selected in build mode, BetterHoe's or a vanilla one.</summary>
        internal static Piece SelectedPiece(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }
            return SelectedHoePiece(player);
        }

        /// <summary>The terrain tool the selected hoe piece stands for, BetterHoe's or a vanilla one.</summary>
        internal static HoeTool SelectedTerrainTool(Player player)
        {
            // Ignores the grid setting, so a vanilla tool is returned even while its grid is off.
            return ToolFor(SelectedPiece(player), out _);
        }

        /// <summary>
        /// True while the selected piece is a vanilla one, the only kind the grid toggle applies to:
        /// the hover panel's toggle line only shows for those.
        /// </summary>
        internal static bool GridToggleApplies(Player player)
        {
            // Only vanilla tools answer true; BetterHoe's own always use the grid.
            return ToolFor(SelectedPiece(player), out bool own) != null && !own;
        }

        /// <summary>True while the area's height is held, so changing what the aim is on does not change what a change goes to.</summary>
        internal static bool HeightLocked => _lockedHeight.HasValue;

        /// <summary>True while the selected tool works to one height, which a lock holds still.</summary>
        internal static bool LocksHeight(Player player)
        {
            // Null for no active tool, which compares unequal to both shapes and so gives false.
            ShapeMode? shape = ActiveTool(player)?.Shape;
            return shape == ShapeMode.Flatten || shape == ShapeMode.Ramp;
        }

        /// <summary>True while the first point of a ramp is held, so the vanilla menu and its hover panel stay out of the way of placing the second.</summary>
        internal static bool RampStarted => _rampStart.HasValue;

        /// <summary>The same, or while the right mouse button is held since it blocked the menu.</summary>
        internal static bool BlocksMenu
        {
            get
            {
                // The flag is cleared lazily on read once the right button is up, so a read after
                // release gives false without any per-frame reset.
                if (_menuBlocked && !Input.GetMouseButton(1))
                {
                    _menuBlocked = false;
                }
                // A held ramp start blocks the menu for as long as it is held, whatever the mouse
                // is doing.
                return _rampStart.HasValue || _menuBlocked;
            }
            // Private setter, used through |= in HandleMarking, which reads the getter first and
            // so may clear a stale flag before setting it again.
            private set => _menuBlocked = value;
        }

        /// <summary>Set by the terrain override on every hover, so the area follows the aim even between our hovers.</summary>
        internal static void SetAim(Vector3 point, bool onTerrain, Vector3 normal)
        {
            // The frame stamp is what HasAim measures. Values from an earlier hover stay in the
            // fields but stop counting after two frames.
            _aimFrame = Time.frameCount;
            _aimPoint = point;
            _aimOnTerrain = onTerrain;
            _aimNormal = normal;
        }

        /// <summary>True while the aim was reported within the last two frames.</summary>
        private static bool HasAim => Time.frameCount - _aimFrame <= 2;

        /// <summary>Called every frame while in build mode.</summary>
        public static void Update(Player player)
        {
            // Cleared first on every call and only set again once a tool is known to use the grid,
            // so any early return leaves it false.
            Active = false;
            if (player == null)
            {
                // With no player, every piece of held state goes: the lock, the ramp start, the
                // undo history and the marked region.
                _lockedHeight = null;
                _rampStart = null;
                UndoHistory.Reset();
                MarkedRegion.Reset();
                Hide();
                return;
            }
            Piece piece = SelectedHoePiece(player);
            // A menu, chat or large map hides the area but keeps the lock, the ramp start and the
            // region.
            if (piece == null || InputBlocked())
            {
                Hide();
                return;
            }

            // Undo keys are handled before the tool checks, so undo and redo work with any hoe
            // piece. CheckAccess is passed in so they also respect build and private zones.
            UndoHistory.UpdateKeys(player, CheckAccess);
            HoeTool tool = ToolFor(piece, out bool own);
            // Switching to any other tool drops a half-placed ramp.
            if (tool != HoeTool.Ramp)
            {
                _rampStart = null;
            }

            // Ctrl+Right-Click toggles the grid for vanilla tools. It comes before the hide check
            // below so the grid can be turned back on while hidden.
            if (tool != null && !own && Keys.Ctrl && !Keys.Alt && Input.GetMouseButtonDown(1))
            {
                _gridEnabled.Value = !_gridEnabled.Value;
                player.Message(MessageHud.MessageType.TopLeft,
                    _gridEnabled.Value ? "$betterhoe_grid_on" : "$betterhoe_grid_off");
            }

            if (tool == null || (!own && !_gridEnabled.Value))
            {
                Hide();
                return;
            }
            Active = true;

            // Input and marking run before the aim check, so an adjustment made this frame shows
            // in the check that follows.
            HandleInput(player, tool);
            HandleMarking(player, tool);
            if (!HasAim)
            {
                // After the input and the marking, so an adjustment applies before the next check.
                Hide();
                return;
            }

            // The overlay's line spacing follows the wall grid's step, so both grids line up.
            Overlay.LineStep = GridStep;
            ShowWallGrid(tool);

            // The ramp draws its own preview and never uses the area, the region or the band.
            if (tool == HoeTool.Ramp)
            {
                ShowRamp();
                return;
            }

            Area area = CurrentArea();
            float value = ToolValue(tool);
            // Smoothing is prepared before the overlay draws, so the preview shows the heights a
            // placement would give.
            PrepareSmoothing(tool, area);
            // A marked region replaces the aimed area in the preview; the area still shows which
            // part of it is allowed to be marked.
            if (!MarkedRegion.IsEmpty)
            {
                Overlay.ShowRegion(_aimPoint, area, MarkedRegion.AllowedPart(area, MaxRegionSize), tool, value, RegionBand(tool));
                Readout.Show(RegionReadoutText(tool, value));
                return;
            }
            Overlay.Show(_aimPoint, area, tool, value, AreaBand(tool, area));
            Readout.Show(ReadoutText(tool, area, value));
        }

        /// <summary>True while a tool may work to a marked region, all of them but the ramp, whose two ends are not the region's.</summary>
        internal static bool CanMark(HoeTool tool)
        {
            // Null gives false, so callers may pass ActiveTool's result directly.
            return tool != null && tool != HoeTool.Ramp;
        }

        /// <summary>Toggles the columns marked in your selection, on press and with a hold, and unmarks the area.</summary>
        private static void HandleMarking(Player player, HoeTool tool)
        {
            // The piece selection stays visible while a tool that can mark is held and something
            // is selected.
            if (CanMark(tool) && HammerBridge.Selection().Count > 0)
            {
                HammerBridge.ShowSelection();
            }
            // Releasing the middle button re-arms the too-big warning for the next hold.
            if (!Input.GetMouseButton(2))
            {
                _regionLimitWarned = false;
            }
            // Cycles through the first four BrushSize values and wraps back to 0; from 3, the next
            // press gives 0, the Area brush.
            if (BrushKey.IsDown() && CanMark(tool))
            {
                _brush.Value = (BrushSize)(((int)_brush.Value + 1) % 4);
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$betterhoe_brush_changed", Localization.instance.Localize(ChunkParts.Token(_brush.Value))));
            }
            // One key does two jobs: it clears a non-empty region, or restores the last clear when
            // the region is already empty. With neither possible it does nothing.
            if (ClearRegionKey.IsDown() && CanMark(tool))
            {
                if (!MarkedRegion.IsEmpty)
                {
                    MarkedRegion.Clear();
                    player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_region_cleared");
                }
                else if (MarkedRegion.CanRestore)
                {
                    int count = MarkedRegion.Restore();
                    player.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize("$betterhoe_region_restored", count.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // While an Alt click on a selected piece is still held, nothing else in this method
            // runs, so the same hold cannot also mark or unmark the area. A right hold keeps the
            // menu blocked.
            if (_selectionClick)
            {
                _selectionClick = Input.GetMouseButton(1) || Input.GetMouseButton(2);
                BlocksMenu |= Input.GetMouseButton(1);
                return;
            }
            // Read once so the selection branch and MarkSelection see the same press.
            bool middle = Input.GetMouseButtonDown(2);
            bool right = Input.GetMouseButtonDown(1);
            // Alt+Middle-Click on a selected piece marks its footprint, and Alt+Right-Click
            // unmarks it. A press anywhere else falls through to area marking.
            if (CanMark(tool) && Keys.Alt && (middle || right) && AimedSelection() != null)
            {
                _selectionClick = true;
                BlocksMenu |= right;
                MarkSelection(player, middle);
                return;
            }
            // From here, holding Alt with a mouse button marks or unmarks the aimed area on every
            // frame, so sweeping the aim paints a region.
            if (!CanMark(tool) || !Keys.Alt || !HasAim)
            {
                return;
            }
            // Mark is tried on every frame of the hold even after a refusal, because it comes
            // first in the condition. Only the message is held back by _regionLimitWarned.
            if (Input.GetMouseButton(2) && !MarkedRegion.Mark(CurrentArea(), MaxRegionSize) && !_regionLimitWarned)
            {
                _regionLimitWarned = true;
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$betterhoe_region_too_big", MaxRegionSize.ToString(CultureInfo.InvariantCulture)));
            }
            // Right hold unmarks. It blocks the menu so releasing the button does not open it.
            if (Input.GetMouseButton(1))
            {
                BlocksMenu = true;
                MarkedRegion.Unmark(CurrentArea());
            }
        }

        /// <summary>The selected piece the aim is pointed at, within placing reach.</summary>
        internal static Piece AimedSelection()
        {
            // Returns null without a player or camera, so callers need not check either.
            Player player = Player.m_localPlayer;
            if (player == null || GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            // Casts 50 m from the camera, then also requires the hit to lie within the player's
            // placing reach from the eye. A hit at 40 m with a shorter reach gives null.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_removeRayMask)
                || Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            {
                return null;
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // Only a piece in the hammer selection counts; any other hit gives null.
            return HammerBridge.IsSelected(piece) ? piece : null;
        }

        /// <summary>Marks or unmarks the columns a selection covers.</summary>
        private static void MarkSelection(Player player, bool mark)
        {
            // Turns the selection into the set of vertex columns under it.
            HashSet<(int cx, int cz)> footprint = Footprint.CellsUnder(HammerBridge.Selection());
            if (!mark)
            {
                // Unmarking has no size limit, so only the count is reported.
                int unmarked = MarkedRegion.UnmarkCells(footprint);
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$betterhoe_region_selection_unmarked", unmarked.ToString(CultureInfo.InvariantCulture)));
                return;
            }
            // Marks what fits under MaxRegionSize. The count message always shows; when not all of
            // it fitted, the too-big warning follows in the centre.
            int marked = MarkedRegion.MarkCells(footprint, MaxRegionSize, out bool fits);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$betterhoe_region_selection_marked", marked.ToString(CultureInfo.InvariantCulture)));
            if (!fits)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$betterhoe_region_too_big", MaxRegionSize.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Changes the marked region, with its ease, in one use.</summary>
        private static bool TryPlaceRegion(Player player, Piece piece, HoeTool tool, out bool placed)
        {
            // Always returns true so the caller withholds the vanilla placement. Only placed tells
            // whether the ground changed.
            placed = false;
            List<(int x, int z)> core = MarkedRegion.Vertices();
            var band = RegionBand(tool);
            // Core vertices plus the band's. The same list feeds the access check and the undo
            // record, so undo covers the eased ground too.
            var vertices = new List<(int cx, int cz)>();
            vertices.AddRange(core);
            vertices.AddRange(band.Keys);
            // CheckAccess shows its own message, so a refusal just returns.
            if (!CheckAccess(player, vertices))
            {
                return true;
            }

            // The cache is invalidated before it is prepared, so the averages come from the ground
            // as it stands now.
            float value = ToolValue(tool);
            Smoothing.Invalidate();
            PrepareSmoothing(tool, CurrentArea());
            TerrainEdits edits = new TerrainEdits();
            // Core vertices take the full change; band vertices take their eased weight, from 1
            // next to the region down towards 0 at the blend's reach.
            foreach ((int x, int z) in core)
            {
                EdgeBlend.AddEdit(edits, tool, x, z, value, weight: 1f);
            }
            foreach (KeyValuePair<(int cx, int cz), float> edit in band)
            {
                EdgeBlend.AddEdit(edits, tool, edit.Key.cx, edit.Key.cz, value, edit.Value);
            }
            // Paint is laid row by row along the region, so ground outside the marked cells is not
            // painted.
            if (Paints(tool))
            {
                foreach (Area row in MarkedRegion.Rows())
                {
                    edits.Paint(row.MinX, row.MinZ, row.MaxX, row.MaxZ, tool.PaintColor);
                }
            }

            // The send's centre is the middle of the region's bounds at the aim's height.
            Area bounds = MarkedRegion.Bounds;
            Vector3 center = new Vector3(bounds.CenterX, _aimPoint.y, bounds.CenterZ);
            // Radius covers the bounds, one extra metre, and the blend when a band exists. For
            // example, bounds radius 10 with blend 2 gives 13.
            float radius = bounds.Radius + 1f + BandReach(band);
            var terrain = new List<TerrainSnapshot>();
            // Send fills the terrain snapshots the undo record needs. On failure nothing is
            // recorded and placed stays false.
            if (!edits.Send(center, radius, terrain))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }
            UndoHistory.Record(tool.NameToken, center, radius, vertices, terrain);
            // Invalidated again after the change, so the next preview does not reuse averages from
            // before it.
            Smoothing.Invalidate();
            PlayEffects(player, piece, center);
            placed = true;
            return true;
        }

        /// <summary>
        /// Reads the tool's name, the marked cell count and the bounds' size, then its value, then
        /// a limit warning when one applies.
        /// </summary>
        private static string RegionReadoutText(HoeTool tool, float value)
        {
            Area bounds = MarkedRegion.Bounds;
            string text = Localization.instance.Localize("$betterhoe_readout_region", Localization.instance.Localize(tool.NameToken),
                MarkedRegion.CellCount.ToString(CultureInfo.InvariantCulture),
                bounds.SizeX.ToString(CultureInfo.InvariantCulture), bounds.SizeZ.ToString(CultureInfo.InvariantCulture));
            text += ToolValueText(tool, value);
            // Only the height-changing tools warn; Smooth and paint skip the check.
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower) && RegionAtLimit(tool, value))
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_readout_limit") + "</color>";
            }
            return text;
        }

        /// <summary>True while the marked region, with its ease, would change the ground past the vanilla limit.</summary>
        private static bool RegionAtLimit(HoeTool tool, float value)
        {
            (int version, HoeTool tool, float value, float blend) key
                = (MarkedRegion.Version, tool, value, Blend);
            // The answer is reused for up to 30 frames while the marking version, tool, value and
            // blend hold still.
            if (key.Equals(_regionLimitKey) && Time.frameCount - _regionLimitFrame < 30)
            {
                return _regionLimit;
            }
            _regionLimit = false;
            // Every vertex is visited with no early exit; |= keeps the answer true once any vertex
            // is past the limit.
            foreach ((int x, int z) in MarkedRegion.Vertices())
            {
                _regionLimit |= PastLimit(tool, value, x, z, 1f);
            }
            foreach (KeyValuePair<(int cx, int cz), float> vertex in RegionBand(tool))
            {
                _regionLimit |= PastLimit(tool, value, vertex.Key.cx, vertex.Key.cz, vertex.Value);
            }
            _regionLimitKey = key;
            _regionLimitFrame = Time.frameCount;
            return _regionLimit;
        }

        /// <summary>True while a weighted change settles the ground more than the vanilla limit away from where it stood.</summary>
        private static bool PastLimit(HoeTool tool, float value, int x, int z, float weight)
        {
            // A vertex with no height is not counted as past the limit.
            if (!TerrainHeights.TryGet(x, z, out float height, out float baseHeight))
            {
                return false;
            }
            // The weighted target is measured against the base height. Past 8.01 m either way
            // counts as over.
            float target = EdgeBlend.Target(tool.Shape, value, x, z, height, baseHeight, weight);
            return Mathf.Abs(target - baseHeight) > 8.01f;
        }

        /// <summary>The weights of the area's ease, kept until the area or the blend change.</summary>
        private static Dictionary<(int cx, int cz), float> AreaBand(HoeTool tool, Area area)
        {
            // The area itself is the cache key. The lambda defers listing vertices until the band
            // actually has to be rebuilt.
            return Band(tool, area, () => AreaVertices(area));
        }

        /// <summary>The weights of the marked region's ease, kept until the marking or the blend change.</summary>
        private static Dictionary<(int cx, int cz), float> RegionBand(HoeTool tool)
        {
            // Keyed by the marking version, so any mark or unmark rebuilds it.
            return Band(tool, MarkedRegion.Version, MarkedRegion.Vertices);
        }

        /// <summary>The weights of an ease, wherever the shape does not change height around it, kept until it does.</summary>
        private static Dictionary<(int cx, int cz), float> Band(HoeTool tool, object shape, Func<List<(int x, int z)>> core)
        {
            // Tools the ease does not apply to, or a blend of 0, get the shared empty band, so
            // callers can loop over it unchanged.
            if (!EdgeBlend.Applies(tool) || Blend <= 0f)
            {
                return NoBand;
            }
            (object shape, float blend) key = (shape, Blend);
            // One cache serves both the area and the region, so switching between them rebuilds it
            // once.
            if (!key.Equals(_bandKey))
            {
                _band = EdgeBlend.Band(core(), Blend);
                _bandKey = key;
            }
            return _band;
        }

        /// <summary>How far past the changed ground the ease reaches, or 0 for nothing.</summary>
        private static float BandReach(IReadOnlyDictionary<(int cx, int cz), float> band)
        {
            // Empty bands add no reach, so the send radius is not widened for nothing.
            return band.Count > 0 ? Blend : 0f;
        }

        /// <summary>Spreads the smoothing of a placement over the area and its ease, so they do not repeat it.</summary>
        private static void PrepareSmoothing(HoeTool tool, Area area)
        {
            // Only Smooth needs averages prepared; every other shape returns at once.
            if (tool.Shape != ShapeMode.Smooth)
            {
                return;
            }
            // Averages over the region's bounds when one is marked, otherwise over the area.
            Area average = MarkedRegion.IsEmpty ? area : MarkedRegion.Bounds;
            // Pads every side by the blend rounded up, so the eased ground has averages too. An
            // area at MinX 10 with SizeX 4 and blend 2 becomes MinX 8 with SizeX 8.
            int pad = Mathf.CeilToInt(Blend);
            Smoothing.Prepare(new Area(average.MinX - pad, average.MinZ - pad, average.SizeX + 2 * pad, average.SizeZ + 2 * pad),
                SmoothRadius, Noise);
        }

        /// <summary>Steps the edge blend one notch over its presets and back, ours and the ramp's one value.</summary>
        private static void StepBlend(int direction)
        {
            // Clamps at both ends rather than wrapping: scrolling up from 6 stays at 6, and down
            // from 0 stays at 0.
            int index = Mathf.Clamp(Array.IndexOf(Blends, _blend.Value) + direction, 0, Blends.Length - 1);
            _blend.Value = Blends[index];
        }

        /// <summary>The centre of the aim cell, as floats at integer coordinates around terrain level.</summary>
        private static Vector3 RampPoint()
        {
            // Rounds the aim to the nearest whole vertex. Aiming at x 10.6, z 3.4 gives the cell
            // 11, 3.
            int cellX = Mathf.RoundToInt(_aimPoint.x);
            int cellZ = Mathf.RoundToInt(_aimPoint.z);
            // A lock wins. Otherwise terrain aims read the ground's own height at that vertex,
            // with the aim's height passed as the fallback, and aims on anything else use the
            // hit's height.
            float height = _lockedHeight ?? (_aimOnTerrain ? TerrainHeights.Get(cellX, cellZ, _aimPoint.y) : _aimPoint.y);
            return new Vector3(cellX, height, cellZ);
        }

        /// <summary>The ramp between the held point and the aim; only while a point is held.</summary>
        private static RampShape CurrentRamp()
        {
            // Only call this while _rampStart is set; reading Value on an empty nullable throws.
            return new RampShape(_rampStart.Value, RampPoint(), Width, Blend);
        }

        /// <summary>Shows the start the first point, then the ramp between both, and reads both points with the slope.</summary>
        private static void ShowRamp()
        {
            // Before the first click, only the start point, the width, the blend and its height
            // are shown.
            if (!_rampStart.HasValue)
            {
                Vector3 point = RampPoint();
                Overlay.ShowRampStart(_aimPoint, point);
                Readout.Show(Localization.instance.Localize("$betterhoe_readout_ramp_start",
                    Width.ToString(CultureInfo.InvariantCulture), Metres(Blend)) + "\n" + PointHeightText("$betterhoe_readout_ramp_start_height", point.y));
                return;
            }
            RampShape ramp = CurrentRamp();
            Overlay.ShowRamp(_aimPoint, ramp);
            // Width, length and blend go on the first line; the end height, then the rise and
            // slope, follow below.
            string text = Localization.instance.Localize("$betterhoe_readout_ramp",
                Width.ToString(CultureInfo.InvariantCulture), Metres(ramp.Length), Metres(Blend));
            text += "\n" + PointHeightText("$betterhoe_readout_ramp_end_height", ramp.End.y);
            text += "\n" + Localization.instance.Localize("$betterhoe_readout_ramp_slope",
                (ramp.Rise >= 0f ? "+" : "") + Metres(ramp.Rise),
                ramp.SlopeDegrees.ToString("0.#", CultureInfo.InvariantCulture));
            // An invalid ramp shows the too-short line instead of the limit line, and is never
            // checked against the limit.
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

        /// <summary>A reading that holds what a lock holds, so the height is not lost once the pick moves.</summary>
        private static string PointHeightText(string token, float height)
        {
            // Marks the height as locked when a lock is held, so a reading that does not follow
            // the aim explains why.
            string text = Localization.instance.Localize(token, Metres(height));
            return _lockedHeight.HasValue ? text + " " + Localization.instance.Localize("$betterhoe_readout_locked") : text;
        }

        /// <summary>See <see cref="RampExceedsLimit"/>.</summary>
        private static bool RampAtLimit(RampShape ramp)
        {
            // Reused for up to 15 frames while the ramp equals the one last checked.
            if (ramp.Equals(_rampLimitKey) && Time.frameCount - _rampLimitFrame < LimitRefreshFrames)
            {
                return _rampLimit;
            }
            _rampLimitKey = ramp;
            _rampLimitFrame = Time.frameCount;
            _rampLimit = RampExceedsLimit(ramp);
            return _rampLimit;
        }

        /// <summary>True while the ground the ramp meets differs from the line it holds by more than vanilla allows in one spot.</summary>
        private static bool RampExceedsLimit(RampShape ramp)
        {
            // Fills the shared RampVertices list, overwriting whatever was in it.
            ramp.Vertices(RampVertices);
            foreach ((int x, int z, float height, float weight) in RampVertices)
            {
                if (TerrainHeights.TryGet(x, z, out float start, out float baseHeight)
                    && Mathf.Abs(Mathf.Lerp(start, height, weight) - baseHeight) > 8.01f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The ramp's two clicks, the first holds the point, the second raises the ground between the two heights.</summary>
        private static bool TryPlaceRamp(Player player, Piece piece, out bool placed)
        {
            placed = false;
            // Read on both clicks: the first stores it, the second uses it as the end through
            // CurrentRamp.
            Vector3 point = RampPoint();
            if (!_rampStart.HasValue)
            {
                // RampPoint yields whole coordinates, so the casts are exact. A start with no
                // ground height under it is refused and nothing is held.
                if (!TerrainHeights.TryGet((int)point.x, (int)point.z, out _, out _))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                    return true;
                }
                // The first click only holds the point. The second use of the tool builds the
                // ramp.
                _rampStart = point;
                player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_ramp_started");
                return true;
            }

            RampShape ramp = CurrentRamp();
            // A ramp too short to build is refused, and the start stays held so the end can be
            // moved.
            if (!ramp.IsValid)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhoe_ramp_too_short");
                return true;
            }

            // Refills the shared list, which a limit check may have filled for an earlier ramp.
            ramp.Vertices(RampVertices);
            var vertices = new List<(int cx, int cz)>();
            foreach ((int x, int z, float height, float weight) in RampVertices)
            {
                vertices.Add((x, z));
            }
            if (!CheckAccess(player, vertices))
            {
                return true;
            }

            TerrainEdits edits = new TerrainEdits();
            foreach ((int x, int z, float height, float weight) in RampVertices)
            {
                // Each vertex takes the ramp's height with its own weight, the same weight
                // RampExceedsLimit used.
                edits.SetHeight(x, z, height, weight);
            }
            if (Paints(HoeTool.Ramp))
            {
                // Paints the outline Corners returns when passed 0, unless Keep Ground Paint holds
                // the ramp's paint back.
                edits.Paint(ramp.Corners(0f), HoeTool.Ramp.PaintColor);
            }
            var terrain = new List<TerrainSnapshot>();
            // The ramp's own centre and radius bound the send.
            if (!edits.Send(ramp.Center, ramp.Radius, terrain))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }
            // The start is cleared only after a successful send. Every refusal above returns
            // before this, keeping the first point so the second can be tried again.
            UndoHistory.Record(HoeTool.Ramp.NameToken, ramp.Center, ramp.Radius, vertices, terrain);
            PlayEffects(player, piece, ramp.Center);
            _rampStart = null;
            placed = true;
            return true;
        }

        private static void Hide()
        {
            // Hides both, so the overlay and the readout never show apart.
            Overlay.Hide();
            Readout.Hide();
        }

        /// <summary>True while the player cannot target the ground, Build still reports an aim under a menu or the world map.</summary>
        private static bool InputBlocked()
        {
            // Any open menu, inventory, piece picker, chat, console, text box or the large map
            // counts. With the map small, the world still takes the aim.
            return Menu.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible()
                || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
        }

        /// <summary>Scroll sizes the area, Alt+Scroll adjusts Raise ground and Lower ground.</summary>
        private static void HandleInput(Player player, HoeTool tool)
        {
            // Only the sign of the scroll is used, so a fast wheel still moves one notch per
            // frame.
            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f)
            {
                int direction = scroll > 0f ? 1 : -1;
                // The modifier combinations are tried in this order, so Ctrl+Alt wins over Ctrl
                // and Shift+Alt wins over Shift. A combination whose tool test fails does nothing,
                // instead of falling through to a plainer one.
                if (Keys.Ctrl && Keys.Alt)
                {
                    if (EdgeBlend.Applies(tool) || tool.Shape == ShapeMode.Ramp)
                    {
                        StepBlend(direction);
                    }
                }
                else if (Keys.Shift && Keys.Alt)
                {
                    if (tool.Shape == ShapeMode.Smooth)
                    {
                        int index = Mathf.Clamp(Array.IndexOf(Noises, _noise.Value) + direction, 0, Noises.Length - 1);
                        _noise.Value = Noises[index];
                    }
                }
                else if (Keys.Ctrl)
                {
                    // Steps from the clamped width, so a stored 20 under a maximum of 16 goes to
                    // 15 on one notch down, not to 19.
                    _width.Value = Mathf.Clamp(Width + direction, 1, MaxSize);
                }
                else if (Keys.Shift)
                {
                    _length.Value = Mathf.Clamp(Length + direction, 1, MaxSize);
                }
                else if (Keys.Alt && (tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower))
                {
                    int index = Mathf.Clamp(Array.IndexOf(Steps, _step.Value) + direction, 0, Steps.Length - 1);
                    _step.Value = Steps[index];
                }
                else if (Keys.Alt && tool.Shape == ShapeMode.Ramp)
                {
                    StepBlend(direction);
                }
                else if (Keys.Alt && tool.Shape == ShapeMode.Smooth)
                {
                    int index = Mathf.Clamp(Array.IndexOf(SmoothRadii, _smoothRadius.Value) + direction, 0, SmoothRadii.Length - 1);
                    _smoothRadius.Value = SmoothRadii[index];
                }
            }

            // A bare right click drops a held ramp start. It blocks the menu so the same click
            // does not open it.
            if (_rampStart.HasValue && Input.GetMouseButtonDown(1) && !Keys.AnyModifier)
            {
                _rampStart = null;
                BlocksMenu = true;
                player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_ramp_cancelled");
            }
            // Only tools that can keep paint respond to the key; for the others it does nothing.
            if (KeepPaintKey.IsDown() && tool.CanKeepPaint)
            {
                _keepPaint.Value = !_keepPaint.Value;
                player.Message(MessageHud.MessageType.TopLeft,
                    _keepPaint.Value ? "$betterhoe_keep_paint_on" : "$betterhoe_keep_paint_off");
            }
            // A bare middle click toggles a height lock for Level and Ramp. Shift+Middle-Click
            // always locks, at a snapped height.
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Ramp) && Input.GetMouseButtonDown(2)
                && !Keys.Alt && !Keys.Ctrl && HasAim)
            {
                if (Keys.Shift)
                {
                    // With a 0.5 step, an aim at 12.37 locks at 12.5. This replaces any lock
                    // already held.
                    _lockedHeight = SnapHeight(_aimPoint.y);
                    player.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize("$betterhoe_height_locked", Metres(_lockedHeight.Value)));
                }
                else if (HeightLocked)
                {
                    _lockedHeight = null;
                    player.Message(MessageHud.MessageType.TopLeft, "$betterhoe_height_unlocked");
                }
                else
                {
                    // A plain click locks the raw aimed height.
                    _lockedHeight = _aimPoint.y;
                    player.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize("$betterhoe_height_locked", Metres(_aimPoint.y)));
                }
            }
        }

        /// <summary>The ground the chunk part under the aim covers, or Width x Length around the aim when the brush is the whole area.</summary>
        private static Area CurrentArea()
        {
            // The Width x Length brush is centred on the aim.
            if (!ChunkBrush)
            {
                return Area.Around(_aimPoint, Width, Length);
            }
            // The camera's facing decides which way a half runs; with no camera, north is used.
            Vector3 face = GameCamera.instance != null ? GameCamera.instance.transform.forward : Vector3.forward;
            Area part = ChunkParts.Around(_aimPoint, _brush.Value, face);
            // With nothing marked, a chunk part is cut down to what MaxRegionSize allows, and the
            // whole part is used when AllowedPart gives null. With a region marked, the whole part
            // is kept for marking against.
            return MarkedRegion.IsEmpty ? MarkedRegion.AllowedPart(part, MaxRegionSize) ?? part : part;
        }

        /// <summary>Draws the square grid over the face the aim is pointed at while Shift is held, with Level ground's height on it.</summary>
        private static void ShowWallGrid(HoeTool tool)
        {
            // The wall grid only shows with Shift held on a steep face, where the normal's up part
            // is at most 0.5. Floors and ceilings hide it.
            if (!Keys.Shift || Mathf.Abs(_aimNormal.y) > 0.5f)
            {
                Overlay.HideWall();
                return;
            }
            // Only Level ground shows its height on the wall grid.
            float? level = tool.Shape == ShapeMode.Flatten ? ToolValue(tool) : null;
            Overlay.ShowWall(_aimPoint, _aimNormal, GridStep, level);
        }

        /// <summary>The square size of the grid over a face, the same step as Level ground's snap when BetterHammer is installed.</summary>
        private static float GridStep => HammerBridge.GridSnapDistance() ?? GridOverlay.DefaultLineStep;

        /// <summary>Rounds a height to the grid's step, like Level ground's snap, or leaves it as it is without that step.</summary>
        private static float SnapHeight(float height)
        {
            // A step of 0 or below leaves the height unrounded. With a 0.25 step, 3.1 divides to
            // 12.4, rounds to 12 and gives 3.0.
            float grid = GridStep;
            return grid > 0f ? Mathf.Round(height / grid) * grid : height;
        }

        /// <summary>The value the shape works with: the smoothing radius, the aimed height, or the Alt step up or down.</summary>
        private static float ToolValue(HoeTool tool)
        {
            // One value per shape. Other shapes get 0.
            switch (tool.Shape)
            {
                case ShapeMode.Smooth:
                    return SmoothRadius;
                case ShapeMode.Flatten:
                    // Shift without Alt rounds the height, held or aimed, to the grid's step.
                    return Keys.Shift && !Keys.Alt ? SnapHeight(_lockedHeight ?? _aimPoint.y) : _lockedHeight ?? _aimPoint.y;
                case ShapeMode.Raise:
                    // Raise uses the step as it stands, and Lower uses its negative, so a 0.5 step
                    // gives +0.5 or -0.5.
                    return Step;
                case ShapeMode.Lower:
                    return -Step;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Applies the area when a placement was aimed. True while one of our tools is selected, so the
        /// caller withholds the vanilla placement; placed tells whether the ground changed.
        /// </summary>
        internal static bool TryPlace(Player player, Piece piece, out bool placed)
        {
            // False lets the vanilla placement go ahead: no active tool, for example a vanilla
            // tool with its grid off, or a piece other than the hoe's selected one.
            placed = false;
            HoeTool tool = ActiveTool(player);
            if (tool == null || SelectedHoePiece(player) != piece)
            {
                return false;
            }
            // Without a recent aim the placement is refused, but true still withholds the vanilla
            // one.
            if (!HasAim)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }

            // The ramp and a marked region each take their own path and return its result.
            if (tool == HoeTool.Ramp)
            {
                return TryPlaceRamp(player, piece, out placed);
            }

            if (!MarkedRegion.IsEmpty)
            {
                return TryPlaceRegion(player, piece, tool, out placed);
            }

            // The same area and band the preview drew are rebuilt here, so the placement matches
            // what was shown.
            Area area = CurrentArea();
            var band = AreaBand(tool, area);
            var vertices = new List<(int cx, int cz)>();
            vertices.AddRange(AreaVertices(area));
            vertices.AddRange(band.Keys);
            if (!CheckAccess(player, vertices))
            {
                return true;
            }

            float value = ToolValue(tool);
            // The cache is invalidated before it is prepared, so the averages read the current
            // ground; it is invalidated again after the send.
            Smoothing.Invalidate();
            PrepareSmoothing(tool, area);
            TerrainEdits edits = BuildEdits(tool, area, value, band);
            Vector3 center = new Vector3(area.CenterX, _aimPoint.y, area.CenterZ);
            // Bounds the send by the area's radius plus one metre plus the blend when a band
            // exists.
            float radius = area.Radius + 1f + BandReach(band);

            var terrain = new List<TerrainSnapshot>();
            // Send fills the snapshots for the undo record. A failed send records nothing and
            // leaves placed false.
            if (!edits.Send(center, radius, terrain))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                return true;
            }
            UndoHistory.Record(tool.NameToken, center, radius, vertices, terrain);
            Smoothing.Invalidate();
            PlayEffects(player, piece, center);
            placed = true;
            return true;
        }

        /// <summary>True while the tool paints the ground, which Keep Ground Paint stops for the tools it applies to.</summary>
        private static bool Paints(HoeTool tool)
        {
            // Keep Ground Paint only holds back tools that allow it. Raise with it on does not
            // paint, while a tool that cannot keep paint always paints its colour.
            return tool.Paint.HasValue && (!tool.CanKeepPaint || !KeepPaint);
        }

        /// <summary>
        /// Current Keep Ground Paint setting.
        /// </summary>
        internal static bool KeepPaint => _keepPaint.Value;

        private static TerrainEdits BuildEdits(HoeTool tool, Area area, float value,
            IReadOnlyDictionary<(int cx, int cz), float> band)
        {
            // Heights go in first, then the band, then paint over the area.
            TerrainEdits edits = new TerrainEdits();
            // Paint-only tools skip the height edits inside the area.
            if (tool.Shape != ShapeMode.None)
            {
                for (int x = area.MinX; x <= area.MaxX; x++)
                {
                    for (int z = area.MinZ; z <= area.MaxZ; z++)
                    {
                        EdgeBlend.AddEdit(edits, tool, x, z, value, weight: 1f);
                    }
                }
            }
            // The band loop runs for every shape and relies on Band returning an empty dictionary
            // where no ease applies.
            foreach (KeyValuePair<(int cx, int cz), float> edit in band)
            {
                EdgeBlend.AddEdit(edits, tool, edit.Key.cx, edit.Key.cz, value, edit.Value);
            }
            if (Paints(tool))
            {
                // Paint covers only the area itself, not the band.
                edits.Paint(area.MinX, area.MinZ, area.MaxX, area.MaxZ, tool.PaintColor);
            }
            return edits;
        }

        /// <summary>
        /// Lists every vertex within the inclusive bounds. MinX 0 to MaxX 4 gives 5 columns.
        /// </summary>
        private static List<(int cx, int cz)> AreaVertices(Area area)
        {
            var vertices = new List<(int cx, int cz)>();
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int z = area.MinZ; z <= area.MaxZ; z++)
                {
                    vertices.Add((x, z));
                }
            }
            return vertices;
        }

        /// <summary>Checks building and private zones against the area corners that stand on land or sea.</summary>
        private static bool CheckAccess(Player player, List<(int cx, int cz)> vertices)
        {
            // Vertices with no ground height are skipped. If every one is skipped, the placement
            // is refused as invalid.
            bool any = false;
            foreach ((int x, int z) in vertices)
            {
                if (!TerrainHeights.TryGet(x, z, out float height, out _))
                {
                    continue;
                }
                any = true;
                Vector3 probe = new Vector3(x, height, z);
                // The first vertex in a no-build location stops the whole check.
                if (Location.IsInsideNoBuildLocation(probe))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                    return false;
                }
                // The first call only tests quietly; a refusal calls again with flash on so the
                // blocking area shows before the message.
                if (!PrivateArea.CheckAccess(probe, 0f, flash: false))
                {
                    PrivateArea.CheckAccess(probe, 0f, flash: true);
                    player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
            }
            if (!any)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            }
            // True only when at least one vertex had a height and none were refused.
            return any;
        }

        /// <summary>Plays the swing and the build effect, without the vanilla message or item consumption.</summary>
        private static void PlayEffects(Player player, Piece piece, Vector3 center)
        {
            // Turns the player to the aim before the swing, then triggers the right-hand item's
            // attack animation if an item is held.
            player.FaceLookDirection();
            ItemDrop.ItemData item = player.GetRightItem();
            if (item != null)
            {
                player.m_zanim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
            }
            // Both effects play at the change's centre; the TerrainOp one only when the piece has
            // that component.
            piece.m_placeEffect.Create(center, Quaternion.identity);
            piece.GetComponent<TerrainOp>()?.m_onPlacedEffect.Create(center, Quaternion.identity);
        }

        private static string ReadoutText(HoeTool tool, Area area, float value)
        {
            // Reads the tool's name and the area's size, then the chunk part when that brush is
            // on, the tool's value and any limit warning.
            string text = Localization.instance.Localize("$betterhoe_readout_area", Localization.instance.Localize(tool.NameToken),
                area.SizeX.ToString(CultureInfo.InvariantCulture), area.SizeZ.ToString(CultureInfo.InvariantCulture));
            if (ChunkBrush)
            {
                // The token is wrapped in parentheses and localised as a whole string, so the
                // translated part name shows in brackets.
                string chunk = "(" + ChunkParts.Token(_brush.Value) + ")";
                text += "  " + Localization.instance.Localize(chunk);
            }
            text += ToolValueText(tool, value);
            // As with the region, only the height-changing tools check the limit.
            if ((tool.Shape == ShapeMode.Flatten || tool.Shape == ShapeMode.Raise || tool.Shape == ShapeMode.Lower) && AreaAtLimit(tool, area, value))
            {
                text += "\n<color=#ff8060>" + Localization.instance.Localize("$betterhoe_readout_limit") + "</color>";
            }
            return text;
        }

        /// <summary>What the shape's value reads as, how a click there acts: a locked height, the Alt step up or down, or a smoothing radius.</summary>
        private static string ToolValueText(HoeTool tool, float value)
        {
            string text;
            switch (tool.Shape)
            {
                case ShapeMode.Flatten:
                    // Level reads its height, with a locked wording while a lock is held.
                    text = "\n" + Localization.instance.Localize(_lockedHeight.HasValue ? "$betterhoe_readout_height_locked" : "$betterhoe_readout_height", Metres(value));
                    break;
                case ShapeMode.Raise:
                case ShapeMode.Lower:
                    // Raise and Lower show a signed step: +0.5 or -0.5.
                    text = "\n" + Localization.instance.Localize("$betterhoe_readout_step", (value >= 0f ? "+" : "") + Metres(value));
                    break;
                case ShapeMode.Smooth:
                    // The noise line only shows when the noise is above 0.
                    text = "\n" + Localization.instance.Localize("$betterhoe_readout_smooth", Metres(value))
                        + (Noise > 0f ? "\n" + Localization.instance.Localize("$betterhoe_readout_noise", Metres(Noise)) : "");
                    break;
                default:
                    text = "";
                    break;
            }
            // The blend line is added for every tool the ease applies to, whatever its shape's
            // line is.
            return EdgeBlend.Applies(tool) && Blend > 0f
                ? text + "\n" + Localization.instance.Localize("$betterhoe_readout_blend", Metres(Blend))
                : text;
        }

        /// <summary>True while the area, with its ease, would change the ground past the vanilla limit.</summary>
        private static bool AreaAtLimit(HoeTool tool, Area area, float value)
        {
            // The area, tool, value and blend together key the cache, so moving the aim to a
            // different area forces a fresh check.
            var key = (area, tool, value, Blend);
            // Reused for up to 15 frames while the key holds still.
            if (key.Equals(_limitKey) && Time.frameCount - _limitFrame < LimitRefreshFrames)
            {
                return _limit;
            }

            _limit = false;
            // Every area vertex is checked at full weight with no early exit, then the band at its
            // weights.
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                for (int z = area.MinZ; z <= area.MaxZ; z++)
                {
                    _limit |= PastLimit(tool, value, x, z, 1f);
                }
            }
            foreach (KeyValuePair<(int cx, int cz), float> vertex in AreaBand(tool, area))
            {
                _limit |= PastLimit(tool, value, vertex.Key.cx, vertex.Key.cz, vertex.Value);
            }
            _limitKey = key;
            _limitFrame = Time.frameCount;
            return _limit;
        }

        /// <summary>Frames a limit check is reused while what it was made for holds still.</summary>
        private const int LimitRefreshFrames = 15;

        /// <summary>
        /// Formats with up to two decimals and a point whatever the locale: 0.25 gives "0.25" and 2
        /// gives "2".
        /// </summary>
        internal static string Metres(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
