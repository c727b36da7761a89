/*
 * Each frame, after the game refreshes its key hints, the code decides whether the hoe is held
 * while the keyboard build hints are showing. If it is not, it restores any vanilla rows it
 * changed and hides its own container. Otherwise it builds, once, a container of two stacks of
 * rows copied from the vanilla build hints panel. It then snapshots the player's tools and
 * modifier keys into one shared State, relabels or hides the vanilla mouse rows from that
 * snapshot, and fades each of its own rows in or out depending on whether its label function
 * returns a caption. Static fields keep the built objects between frames, and they are cleared
 * once the hud that owns them is destroyed, so the next frame builds afresh.
 */
using System.Collections.Generic;
using System.Linq;
using BetterHoe.Core;
using BetterHoe.History;
using BetterHoe.Terrain;
using Jotunn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHoe.UI;

// Keeps the key hints up to date while the hoe is held, including the labels of our own
// shortcuts. The vanilla mouse hints are relabelled or hidden, and our own rows are added as
// two stacks: alt, ctrl and shift on the left of the screen, and undo, redo and the region
// and brush shortcuts above the vanilla keyboard hints on the right.
//
// The rows are built by copying the vanilla build hints panel and driven every frame from
// KeyHints.UpdateHints, the same hook the vanilla panel uses. Each row has a CanvasGroup of its
// own, so a row with nothing to say is faded out without touching the others.
internal static class HoeKeyHints
{
    /// <summary>
    /// Used as an index into _stacks and PanelLabels, so Left must stay 0 and Right 1 to match the
    /// order in which those arrays are built.
    /// </summary>
    private enum Side { Left, Right }

    /// <summary>
    /// One of our own rows. It holds its keys and a function from the current state to a
    /// localisation token, where null means the row fades out, plus the UI objects Create makes for
    /// it.
    /// </summary>
    private sealed class Hint
    {
        /// <summary>
        /// Either literal key names or placeholder tokens. ExpandShortcuts turns the placeholders
        /// into bound keys only in Create, so the key boxes are fixed once the row is built.
        /// </summary>
        public string[] Keys;
        /// <summary>
        /// Called every frame in Update; the token it returns is localised only when it differs
        /// from ShownLabel.
        /// </summary>
        public System.Func<State, string> Label;
        public CanvasGroup Group;                   // fades the row in and out
        public TextMeshProUGUI LabelText;
        public string ShownLabel;                   // last label written, to avoid rewriting the text every frame
        public Side Side = Side.Right;
    }

    // One of the vanilla mouse hint rows: show or hide its item, and change its caption.
    private sealed class VanillaHint
    {
        public GameObject Item;
        public TextMeshProUGUI Label;
        /// <summary>
        /// Read in Create before anything is changed, so RestoreVanilla, and SetVanilla with a null
        /// label, can put the caption back.
        /// </summary>
        public string OriginalText;
        public bool Changed;                        // whether we changed it at all while the hoe is held
    }

    /// <summary>
    /// Filled at the start of each Update and passed to every label function, so all rows in one
    /// frame see the same tools and modifiers.
    /// </summary>
    private sealed class State
    {
        public Player Player;
        public Piece Piece;                        // the hoe's selected piece
        public HoeTool TerrainTool;                // its terrain tool, if any
        public HoeTool AreaTool;                   // the active area tool, if any
        public bool AimsSelection;                 // alt is held, and the player has aimed at a live selection
        public bool Alt, Ctrl, Shift;
    }

    /// <summary>
    /// Looked up by nothing here; it only names the GameObject Create makes under the build hints
    /// panel.
    /// </summary>
    private const string ContainerName = "BetterHoe_KeyHints";
    /// <summary>
    /// Placeholders beginning with "@" are matched in ExpandShortcuts and replaced by their
    /// binding's keys; any other key string is shown as written.
    /// </summary>
    private const string UndoKey = "@undo";
    private const string RedoKey = "@redo";
    private const string ClearRegionKey = "@clearregion";
    private const string BrushKey = "@brush";
    private const string KeepPaintKey = "@keeppaint";
    /// <summary>
    /// Applied to every copied caption and separator in AddText, and also reused as the left
    /// stack's horizontal offset.
    /// </summary>
    private const float LabelFontSize = 16f;
    /// <summary>
    /// The fixed height of each row's key group, set as its size, min and preferred height in
    /// CreateKeyGroup.
    /// </summary>
    private const float KeyHeight = 32f;
    private const float RowSpacing = 12f;
    /// <summary>
    /// A lower bound for the left captions' width in EqualiseWidths; a caption that measures wider
    /// raises it.
    /// </summary>
    private const float LeftLabelMinWidth = 230f;
    /// <summary>
    /// Multiplied by the keyboard's lossy scale in Align, so the gap stays in canvas units whatever
    /// the UI scale.
    /// </summary>
    private const float RightPanelLift = 12f;       // above the keyboard's top edge
    // The left stack's offset from the screen's top-left corner.
    private static readonly Vector2 LeftStackOffset = new(LabelFontSize, 190f);

    // Our own rows, in the order they read down each panel; a row with no text right now fades out
    // rather than leaving an empty caption.
    private static readonly List<Hint> Hints = new(8)
    {
        new Hint
        {
            // Left rows go into the left stack in list order and all others into the right; Side
            // defaults to Right, so only left rows set it.
            Side = Side.Left,
            Keys = new[] { "Left Alt" },
            Label = AltLabel,
        },
        new Hint
        {
            Side = Side.Left,
            Keys = new[] { "Left Ctrl" },
            Label = CtrlLabel,
        },
        new Hint
        {
            Side = Side.Left,
            Keys = new[] { "Left Shift" },
            Label = ShiftLabel,
        },
        new Hint
        {
            Keys = new[] { UndoKey },
            Label = _ => UndoHistory.CanUndo ? "$betterhoe_hint_undo" : null,
        },
        new Hint
        {
            Keys = new[] { RedoKey },
            Label = _ => UndoHistory.CanRedo ? "$betterhoe_hint_redo" : null,
        },
        new Hint
        {
            Keys = new[] { ClearRegionKey },
            Label = ClearRegionLabel,
        },
        new Hint
        {
            Keys = new[] { KeepPaintKey },
            Label = state => KeepPaintApplies(state)
                ? AreaTool.KeepPaint ? "$betterhoe_hint_keep_paint_on" : "$betterhoe_hint_keep_paint_off"
                : null,
        },
        new Hint
        {
            Keys = new[] { BrushKey },
            Label = state => AreaTool.CanMark(state.AreaTool) ? "$betterhoe_hint_brush" : null,
        },
    };

    // The captions each panel can show, for measuring its width.
    private static readonly string[][] PanelLabels =
    {
        new[]
        {
            "$betterhoe_hint_mode_marking", "$betterhoe_hint_step",
            "$betterhoe_hint_blend", "$betterhoe_hint_smooth_radius", "$betterhoe_hint_mode_size",
            "$betterhoe_hint_width", "$betterhoe_hint_grid", "$betterhoe_hint_noise",
            "$betterhoe_hint_mode_length_grid", "$betterhoe_hint_length",
            "$betterhoe_hint_grid_height", "$betterhoe_hint_altplace",
        },
        new[]
        {
            "$betterhoe_hint_undo", "$betterhoe_hint_redo",
            "$betterhoe_hint_clear_region", "$betterhoe_hint_restore_region", "$betterhoe_hint_brush",
            "$betterhoe_hint_keep_paint_on", "$betterhoe_hint_keep_paint_off",
        },
    };

    // Vanilla mouse hint rows this hoe takes over.
    private static readonly Dictionary<string, VanillaHint> Vanilla = new();
    /// <summary>
    /// Child names under the vanilla Keyboard panel looked up in Create; a name that is not found
    /// is skipped, and SetVanilla then does nothing for it.
    /// </summary>
    private static readonly string[] VanillaNames =
        { "Place", "Remove", "BuildMenu", "AltPlace", "Snap", "Copy", "rotate" };

    /// <summary>
    /// The only State instance; its fields are overwritten in place each frame rather than
    /// replaced.
    /// </summary>
    private static readonly State Current = new();

    /// <summary>
    /// Null until Create succeeds. AfterUpdateHints compares it by reference to tell a container
    /// that was never built from one Unity has destroyed.
    /// </summary>
    private static GameObject _container;
    private static RectTransform[] _stacks;         // left, right; repositioned every frame
    private static RectTransform _screen;           // the root canvas the left stack is placed on

    private static RectTransform _keyboard;         // the vanilla panel, for its corners and padding
    private static bool _createFailed;              // the vanilla panel was not as we expect; give up, but only once
    private static bool _layoutDirty;               // the stacks need a layout rebuild before the next Align

    /// <summary>
    /// False without an area tool. With one, it is true for a ramp, and for other shapes only while
    /// the chunk brush is off.
    /// </summary>
    private static bool WidthApplies(State state) =>
        state.AreaTool != null && (state.AreaTool.Shape == ShapeMode.Ramp || !AreaTool.ChunkBrush);

    /// <summary>
    /// The property pattern also yields false for a null tool, so this needs a non-ramp area tool
    /// and the chunk brush off.
    /// </summary>
    private static bool LengthApplies(State state) =>
        state.AreaTool is { Shape: not ShapeMode.Ramp } && !AreaTool.ChunkBrush;

    /// <summary>
    /// False when there is no area tool.
    /// </summary>
    private static bool KeepPaintApplies(State state) => state.AreaTool is { CanKeepPaint: true };

    /// <summary>
    /// Only for a terrain tool with no area tool active, and only if the piece allows alt
    /// placement; it reads state.Piece, which Update always sets to a non-null piece before any
    /// label is asked for.
    /// </summary>
    private static bool AltPlaceApplies(State state) =>
        state.AreaTool == null && state.TerrainTool != null && state.Piece.m_allowAltGroundPlacement;

    // What the scroll wheel does while alt is held.
    private static string AltScrollLabel(State state) => state.AreaTool?.Shape switch
    {
        ShapeMode.Raise or ShapeMode.Lower => "$betterhoe_hint_step",
        ShapeMode.Ramp => "$betterhoe_hint_blend",
        ShapeMode.Smooth => "$betterhoe_hint_smooth_radius",
        _ => null,
    };

    /// <summary>
    /// Marking takes priority. Only when marking is not possible does the alt row describe what the
    /// scroll wheel does, which is null for shapes without an alt scroll action.
    /// </summary>
    private static string AltLabel(State state) =>
        AreaTool.CanMark(state.AreaTool) ? "$betterhoe_hint_mode_marking" : AltScrollLabel(state);

    /// <summary>
    /// True for a ramp even where EdgeBlend.Applies is false.
    /// </summary>
    private static bool BlendApplies(State state) =>
        EdgeBlend.Applies(state.AreaTool) || state.AreaTool?.Shape == ShapeMode.Ramp;

    /// <summary>
    /// With alt held, ctrl only offers blend. Without alt, for example: width applies and grid
    /// toggle applies gives mode_size; width only gives width; grid only gives grid; neither gives
    /// null, so the row fades out.
    /// </summary>
    private static string CtrlLabel(State state) =>
        state.Alt ? BlendApplies(state) ? "$betterhoe_hint_blend" : null
        : WidthApplies(state) ? AreaTool.GridToggleApplies(state.Player) ? "$betterhoe_hint_mode_size" : "$betterhoe_hint_width"
        : AreaTool.GridToggleApplies(state.Player) ? "$betterhoe_hint_grid" : null;

    /// <summary>
    /// Computed once up front, because both the length branch and the grid height branch test it.
    /// </summary>
    private static string ShiftLabel(State state)
    {
        bool locksHeight = AreaTool.LocksHeight(state.Player);

        // With alt, shift only means noise for the Smooth tool, matched by reference. Without alt
        // the order is length, then grid height, then alt placement, so length wins whenever it
        // applies.
        return state.Alt
            ? ReferenceEquals(state.AreaTool, HoeTool.Smooth) ? "$betterhoe_hint_noise" : null
            : LengthApplies(state) ? locksHeight ? "$betterhoe_hint_mode_length_grid" : "$betterhoe_hint_length"
            : locksHeight ? "$betterhoe_hint_grid_height"
            : AltPlaceApplies(state) ? "$betterhoe_hint_altplace"
            : null;
    }

    /// <summary>
    /// With no area tool, or an area tool held without modifiers, the result is zoom whenever
    /// CameraZooms is true. Otherwise: no tool gives rotate, a tool without modifiers gives null,
    /// which hides the vanilla scroll row.
    /// </summary>
    private static string ScrollLabel(State state)
    {
        bool tool = state.AreaTool != null;
        // Any modifier counts, so for example ctrl with shift takes the ctrl branch below and
        // never reaches the shift one.
        bool modified = state.Alt || state.Ctrl || state.Shift;

        // Trace with an area tool and alt plus ctrl: the zoom test is skipped, tool and modified
        // are both true, and the result is blend if BlendApplies, else null.
        return !(tool && modified) && CameraZooms(state.Player) ? "$betterhoe_hint_zoom"
            : !tool ? "$hud_rotate"
            : !modified ? null
            : state.Alt ? state.Ctrl ? BlendApplies(state) ? "$betterhoe_hint_blend" : null
                : state.Shift ? ReferenceEquals(state.AreaTool, HoeTool.Smooth) ? "$betterhoe_hint_noise" : null
                : AltScrollLabel(state)
            : state.Ctrl ? WidthApplies(state) ? "$betterhoe_hint_width" : null
            : state.Shift && LengthApplies(state) ? "$betterhoe_hint_length" : null;
    }

    /// <summary>
    /// True in repair mode, when the piece cannot be rotated, or when the placement status equals
    /// the cast value.
    /// </summary>
    private static bool CameraZooms(Player player) =>
        player.InRepairMode()
        || !player.CanRotatePiece()
        || player.GetPlacementStatus() == (Player.PlacementStatus)12;

    /// <summary>
    /// Shift without alt on a Flatten area tool turns the place caption into level grid; every
    /// other case falls back to PlaceLabel.
    /// </summary>
    private static string AttackLabel(State state) =>
        !state.Alt && state.Shift && state.AreaTool?.Shape == ShapeMode.Flatten ? "$betterhoe_hint_level_grid" :
        PlaceLabel(state);

    /// <summary>
    /// With alt, unmarking is offered only while a region exists, preferring the aimed selection.
    /// With ctrl, the row shows grid or is hidden. Otherwise a started ramp can be cancelled, and
    /// failing that the menu caption is shown.
    /// </summary>
    private static string BuildMenuLabel(State state) =>
        state.Alt ? state.AimsSelection && !MarkedRegion.IsEmpty ? "$betterhoe_hint_unmark_selection"
            : AreaTool.CanMark(state.AreaTool) && !MarkedRegion.IsEmpty ? "$betterhoe_hint_unmark"
            : null
        : state.Ctrl ? AreaTool.GridToggleApplies(state.Player) ? "$betterhoe_hint_grid" : null
        : AreaTool.RampStarted ? "$betterhoe_hint_ramp_cancel"
        : "$betterhoe_hint_menu";

    /// <summary>
    /// Alt offers marking. Shift without ctrl offers lock grid when LocksHeight is true. Shift with
    /// ctrl hides the row. With no modifier, LockLabel decides, and its null hides the Remove row.
    /// </summary>
    private static string RemoveLabel(State state) =>
        state.Alt ? state.AimsSelection ? "$betterhoe_hint_mark_selection"
            : AreaTool.CanMark(state.AreaTool) ? "$betterhoe_hint_mark" : null
        : state.Shift ? !state.Ctrl && AreaTool.LocksHeight(state.Player) ? "$betterhoe_hint_lock_grid" : null
        : LockLabel(state);

    /// <summary>
    /// Only Flatten and Ramp tools lock height; any other shape, or no area tool, gives null.
    /// </summary>
    private static string LockLabel(State state) =>
        state.AreaTool?.Shape is ShapeMode.Flatten or ShapeMode.Ramp
            ? AreaTool.HeightLocked ? "$betterhoe_hint_unlock" : "$betterhoe_hint_lock"
            : null;

    /// <summary>
    /// Null when marking is not possible. With an empty region it offers restore only if
    /// MarkedRegion.CanRestore; with a non-empty region it offers clear.
    /// </summary>
    private static string ClearRegionLabel(State state) =>
        !AreaTool.CanMark(state.AreaTool) ? null
        : MarkedRegion.IsEmpty ? MarkedRegion.CanRestore ? "$betterhoe_hint_restore_region" : null
        : "$betterhoe_hint_clear_region";

    /// <summary>
    /// A piece without a terrain tool keeps the vanilla place caption. A ramp is placed in two
    /// steps, so its caption follows RampStarted. Other shapes use the tool's own ActionToken.
    /// </summary>
    private static string PlaceLabel(State state) =>
        state.TerrainTool == null ? "$hud_place"
        : state.TerrainTool.Shape == ShapeMode.Ramp
            ? AreaTool.RampStarted ? "$betterhoe_hint_ramp_end" : "$betterhoe_hint_ramp_start"
            : state.TerrainTool.ActionToken;

    private static void Update(KeyHints keyHints, Player player)
    {
        // Only for our own hoe, and only when the vanilla keyboard hints are actually on show,
        // which is not the case whilst any gamepad is in use, nor while the build hints are off.
        var piece = AreaTool.SelectedPiece(player);
        // Unity's overloaded bool makes the m_buildHints test false for a destroyed panel as well
        // as a null one.
        if (piece == null || !keyHints.m_buildHints || !keyHints.m_buildHints.activeInHierarchy || ZInput.IsGamepadActive()) {
            // Restoring runs on every such frame, but does nothing once each changed row has been
            // put back.
            RestoreVanilla();
            SetContainerActive(false);
            return;
        }

        // The panel could not be copied; leave the vanilla hints alone.
        if (_container == null && (_createFailed || !Create(keyHints))) {
            return;
        }

        // The snapshot is taken before the menu check, because UpdateVanillaForMenu reads Current
        // through PlaceLabel.
        Current.Player = player;
        Current.Piece = piece;
        Current.TerrainTool = AreaTool.SelectedTerrainTool(player);
        Current.AreaTool = AreaTool.ActiveTool(player);
        Current.Alt = Keys.Alt;
        Current.Ctrl = Keys.Ctrl;
        Current.Shift = Keys.Shift;
        // AimedSelection is queried only while alt is held and marking is possible.
        Current.AimsSelection = Current.Alt && AreaTool.CanMark(Current.AreaTool)
            && AreaTool.AimedSelection() != null;

        // Along with the piece selection wheel: the player is then choosing an action, and the two
        // hint sets would only get in the way of one another.
        if (Hud.IsPieceSelectionVisible()) {
            UpdateVanillaForMenu();
            SetContainerActive(false);
            return;
        }

        // Relabels the vanilla rows from the same snapshot the stacks use below.
        UpdateMouseRow();

        foreach (var hint in Hints) {
            string label = hint.Label(Current);
            // A row faded to alpha 0 stays active and keeps its place in the layout, so the rows
            // around it do not shift.
            hint.Group.alpha = label != null ? 1f : 0f;

            // A null label leaves the old text under the faded row and keeps ShownLabel, so the
            // text need not be rewritten when the same label comes back.
            if (label != null && label != hint.ShownLabel) {
                hint.ShownLabel = label;
                hint.LabelText.text = Localization.instance.Localize(label);
            }
        }

        // Showing a hidden container sets _layoutDirty, which the next step acts on in the same
        // frame.
        SetContainerActive(true);

        // A stack that has just been shown is laid out now rather than next frame.
        if (_layoutDirty) {
            foreach (var stack in _stacks) {
                // Forces the vertical layout and content size fitter to resolve now, so Align
                // places correctly sized stacks.
                LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
            }

            _layoutDirty = false;
        }

        // Runs every frame, because the keyboard panel can move or change size as its vanilla rows
        // are shown and hidden.
        Align();
    }

    // The vanilla mouse hints while the hoe is held: place, remove, build menu and scroll
    // relabelled for the current tool and modifiers, the others hidden.
    private static void UpdateMouseRow()
    {
        // Each label is computed once, so a row's visibility and its caption come from the same
        // value.
        string remove = RemoveLabel(Current);
        string menu = BuildMenuLabel(Current);
        string scroll = ScrollLabel(Current);

        // Place is always shown; AttackLabel never returns null.
        SetVanilla("Place", true, AttackLabel(Current));
        SetVanilla("Remove", remove != null, remove);
        SetVanilla("BuildMenu", menu != null, menu);
        SetVanilla("rotate", scroll != null, scroll);

        // These rows are always hidden while the hoe is held.
        SetVanilla("AltPlace", false, null);
        SetVanilla("Snap", false, null);
        SetVanilla("Copy", false, null);
    }

    // While the piece selection wheel is open.
    private static void UpdateVanillaForMenu()
    {
        // Place keeps its unmodified caption, and the menu row its plain caption, whatever
        // modifiers are held.
        SetVanilla("Place", true, PlaceLabel(Current));
        SetVanilla("Remove", false, null);
        SetVanilla("BuildMenu", true, "$betterhoe_hint_menu");
        SetVanilla("AltPlace", false, null);
        SetVanilla("Snap", false, null);
        SetVanilla("Copy", false, null);
        SetVanilla("rotate", false, null);
    }

    // Shows or hides the vanilla mouse hint row, and changes its caption when given one; a caller
    // that passes no label while showing it gets the original caption back.
    private static void SetVanilla(string name, bool active, string label)
    {
        // An unknown name, or a row Unity has destroyed, is ignored.
        if (!Vanilla.TryGetValue(name, out var hint) || hint.Item == null) {
            return;
        }

        // Changed is set only on a real change, so RestoreVanilla touches only rows that were
        // altered.
        if (hint.Item.activeSelf != active) {
            hint.Item.SetActive(active);
            hint.Changed = true;
        }

        // Left alone while hidden.
        if (hint.Label == null || !active) {
            return;
        }

        // With a null label on a shown row, the caption recorded in Create is put back.
        string text = label != null ? Localization.instance.Localize(label) : hint.OriginalText;

        if (hint.Label.text != text) {
            hint.Label.text = text;
            hint.Changed = true;
        }
    }

    // Puts back anything that has been changed once the hoe is no longer in use.
    private static void RestoreVanilla()
    {
        // Every changed row is made active again and given its recorded caption, then marked
        // unchanged, so later frames without the hoe do nothing here.
        foreach (var hint in Vanilla.Values) {
            if (!hint.Changed || hint.Item == null) {
                continue;
            }

            hint.Item.SetActive(true);

            if (hint.Label != null) {
                hint.Label.text = hint.OriginalText;
            }

            hint.Changed = false;
        }
    }

    private static void SetContainerActive(bool active)
    {
        // Acts only on a real change, so the layout is flagged dirty just once per showing.
        if (_container != null && _container.activeSelf != active) {
            _container.SetActive(active);

            // A container that has just been shown needs its layout rebuilt.
            _layoutDirty |= active;
        }
    }

    // Puts the right stack above the vanilla keyboard hints, its right edge at theirs inside their
    // padding, and the left stack at a fixed offset from the screen's top-left corner.
    private static void Align()
    {
        // Unity fills these in the order bottom-left, top-left, top-right, bottom-right.
        var corners = new Vector3[4];

        _keyboard.GetWorldCorners(corners);

        // The padding is in canvas units, so it is scaled to world units; for example, a padding
        // of 10 at a lossy scale of 0.5 gives a 5 unit inset. Without a layout group, the inset is
        // zero.
        float rightInset = _keyboard.GetComponent<HorizontalLayoutGroup>() is { } group
            ? group.padding.right * _keyboard.lossyScale.x : 0f;

        // The right stack is pivoted at its bottom-right, so placing it at the keyboard's
        // top-right corner, lifted by the scaled gap, puts it just above the keyboard hints.
        _stacks[(int)Side.Right].position = new Vector3(corners[2].x - rightInset, corners[2].y + RightPanelLift * _keyboard.lossyScale.y, corners[2].z);

        _screen.GetWorldCorners(corners);

        var scale = _screen.lossyScale;

        // The left stack is pivoted at its top-left. At scale 1 it sits 16 units right of and 190
        // units below the screen's top-left corner.
        _stacks[(int)Side.Left].position = new Vector3(
            corners[1].x + LeftStackOffset.x * scale.x, corners[1].y - LeftStackOffset.y * scale.y, corners[1].z);
    }

    // Copies rows of the vanilla build hints panel and fills them with our own keys and captions.
    private static bool Create(KeyHints keyHints)
    {
        // Any missing step in this path yields null through the chain and falls into the check
        // below.
        var keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
        var copy = keyboard?.Find("Copy");
        var text = copy?.Find("Text");
        var separator = copy?.Find("Text (1)");
        var background = copy?.Find("key_bkg");

        var copyRow = copy?.GetComponent<HorizontalLayoutGroup>();

        // On failure nothing is built and Vanilla is left as it was.
        if (text == null || separator == null || background == null || copyRow == null) {
            _createFailed = true;
            Jotunn.Logger.LogWarning("Vanilla build key hints layout not as expected, not changing the hoe's key hints.");
            return false;
        }

        // The vanilla mouse hints; anything missing is simply not part of the list.
        Vanilla.Clear();

        // Filled before the copies are made, so only rows from the vanilla panel itself are
        // recorded.
        foreach (string name in VanillaNames) {
            var item = keyboard.Find(name);

            if (item == null) {
                continue;
            }

            var label = item.Find("Text")?.GetComponent<TextMeshProUGUI>();

            Vanilla[name] = new VanillaHint
            {
                Item = item.gameObject,
                Label = label,
                OriginalText = label != null ? label.text : null,
            };
        }

        // Parented to the build hints panel, so it is shown, hidden and destroyed with it;
        // AfterUpdateHints relies on that destruction.
        var container = new GameObject(ContainerName, typeof(RectTransform)).GetComponent<RectTransform>();
        container.SetParent(keyHints.m_buildHints.transform, false);

        // Built in Left then Right order, to match the Side values used as indices.
        var stacks = new[] { CreateStack(container, Side.Left), CreateStack(container, Side.Right) };

        // Every caption starts out as the longest one, so the rows are measured at their widest.
        string longestLabel = LongestLabel();

        foreach (var hint in Hints) {
            // Copies the vanilla Copy row to inherit its layout group and styling; its children
            // are removed next.
            var row = Object.Instantiate(copy.gameObject, stacks[(int)hint.Side], false);
            row.name = "BetterHoe_Hint";
            row.SetActive(true);

            // Everything copied from the build hints row is dropped; only its own layout is kept.
            for (int i = row.transform.childCount - 1; i >= 0; i--) {
                Object.DestroyImmediate(row.transform.GetChild(i).gameObject);
            }

            // The caption is added first and the key group second; KeyGroup depends on one of the
            // two being the label.
            hint.LabelText = AddText(text, row.transform, longestLabel);
            hint.LabelText.alignment = TextAlignmentOptions.Right;
            // Cleared so the first Update after building writes the text.
            hint.ShownLabel = null;

            var keyGroup = CreateKeyGroup(row.transform, copyRow, hint.Side);

            string[] keys = ExpandShortcuts(hint.Keys);

            for (int index = 0; index < keys.Length; index++) {
                // Separators go between keys only; two keys give a key, "+", then a key.
                if (index > 0) {
                    AddText(separator, keyGroup, "+");
                }

                var key = Object.Instantiate(background.gameObject, keyGroup, false);
                key.SetActive(true);
                key.GetComponentInChildren<TextMeshProUGUI>().text = Localization.instance.Localize(keys[index]);
            }

            // The CanvasGroup is what Update fades; Hint.Group's transform is also how KeyGroup
            // reaches the row.
            hint.Group = row.GetComponent<CanvasGroup>() ?? row.AddComponent<CanvasGroup>();
        }

        // Lays the stacks out before they are measured.
        foreach (var stack in stacks) {
            // The rows must have real sizes before EqualiseWidths measures the key boxes.
            LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
        }

        // Measured while every caption still holds the longest label, so no row is sized too
        // small.
        EqualiseWidths();

        // Blank until a label is due.
        foreach (var hint in Hints) {
            // ShownLabel is still null here, so Update will write each caption once it first has
            // one.
            hint.LabelText.text = "";
        }

        _container = container.gameObject;
        _stacks = stacks;
        // The root canvas spans the screen, which gives Align the corner for the left stack.
        _screen = (RectTransform)keyHints.GetComponentInParent<Canvas>().rootCanvas.transform;
        _keyboard = (RectTransform)keyboard;
        // Ensures the first frame the stacks are shown rebuilds their layout before Align.
        _layoutDirty = true;

        return true;
    }

    // The longest localised caption of both panels.
    private static string LongestLabel()
    {
        // Compares lengths in characters rather than rendered width; if every caption is empty,
        // the result stays empty.
        string longest = "";

        foreach (string key in PanelLabels.SelectMany(items => items)) {
            string text = Localization.instance.Localize(key);

            if (text.Length > longest.Length) {
                longest = text;
            }
        }

        return longest;
    }

    // Pivoted at its top-left corner on the left, and at its bottom-right corner on the right;
    // sized to fit its rows.
    private static RectTransform CreateStack(RectTransform parent, Side side)
    {
        var stack = new GameObject($"BetterHoe_KeyHints_{side}", typeof(RectTransform)).GetComponent<RectTransform>();
        stack.SetParent(parent, false);

        // These pivots are the corners Align places the stacks by.
        stack.pivot = side == Side.Left ? new Vector2(0f, 1f) : new Vector2(1f, 0f);

        var layout = stack.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = RowSpacing;
        layout.childAlignment = side == Side.Left ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        // Sizes each stack to its rows, so the pivot corners line up with the actual content.
        var size = stack.gameObject.AddComponent<ContentSizeFitter>();
        size.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        return stack;
    }

    // The key background images of a row.
    private static RectTransform[] KeyBoxes(Hint hint) =>
        KeyGroup(hint).Cast<Transform>()
            .Where(child => child.GetComponent<Image>() != null)
            .Cast<RectTransform>()
            .ToArray();

    /// <summary>
    /// A row has exactly the label and the key group as children; whichever is not the label is the
    /// key group.
    /// </summary>
    private static RectTransform KeyGroup(Hint hint)
    {
        var row = hint.Group.transform;

        return (RectTransform)(row.GetChild(0) == hint.LabelText.transform ? row.GetChild(1) : row.GetChild(0));
    }

    /// <summary>
    /// Setting both min and preferred width pins the element, so the layout neither shrinks it nor
    /// stretches it for its text.
    /// </summary>
    private static void SetWidth(GameObject part, float width)
    {
        var layout = part.GetComponent<LayoutElement>() ?? part.AddComponent<LayoutElement>();
        layout.minWidth = width;
        layout.preferredWidth = width;
    }

    // A caption or separator copied from the build hints panel, without its layout element and
    // at a fixed font size.
    private static TextMeshProUGUI AddText(Transform template, Transform parent, string text)
    {
        var copy = Object.Instantiate(template.gameObject, parent, false);
        copy.SetActive(true);

        // Removing the copied layout element lets the text's own width drive the layout, unless
        // SetWidth adds one later.
        var layout = copy.GetComponent<LayoutElement>();

        if (layout != null) {
            Object.DestroyImmediate(layout);
        }

        var label = copy.GetComponent<TextMeshProUGUI>();
        label.enableAutoSizing = false;
        label.fontSize = LabelFontSize;
        // Kept on one line, so a caption is as wide as its text.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.text = text;

        return label;
    }

    // A group for one row's keys, aligned towards the side of its stack.
    private static Transform CreateKeyGroup(Transform row, HorizontalLayoutGroup template, Side side)
    {
        var group = new GameObject("Keys", typeof(RectTransform));
        group.transform.SetParent(row, false);

        var layout = group.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = template.spacing;
        layout.childAlignment = side == Side.Left ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
        layout.childControlWidth = template.childControlWidth;
        layout.childControlHeight = template.childControlHeight;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        // A fixed height rather than one measured from the contents.
        ((RectTransform)group.transform).sizeDelta = new Vector2(0f, KeyHeight);

        var size = group.AddComponent<LayoutElement>();
        size.minHeight = size.preferredHeight = KeyHeight;

        return group.transform;
    }

    // Replaces the shortcut placeholders with the keys of their current bindings; any other
    // key is shown as it is.
    private static string[] ExpandShortcuts(string[] keys)
    {
        // A binding may yield several key names; each becomes its own box, joined by separators in
        // Create.
        var expanded = new List<string>();

        foreach (string key in keys) {
            KeyBinding binding = key switch
            {
                UndoKey => UndoHistory.UndoKey,
                RedoKey => UndoHistory.RedoKey,
                ClearRegionKey => AreaTool.ClearRegionKey,
                BrushKey => AreaTool.BrushKey,
                KeepPaintKey => AreaTool.KeepPaintKey,
                _ => null,
            };

            if (binding == null) {
                expanded.Add(key);
            } else {
                expanded.AddRange(binding.HintKeys());
            }
        }

        return expanded.ToArray();
    }

    // Gives the left stack's captions one width and its keys one width, so they line up under
    // one another.
    private static void EqualiseWidths()
    {
        // Starts at the minimum, so short captions still line up at a common width.
        float width = LeftLabelMinWidth;
        float keys = 0f;

        // One caption serves as the whole panel's measure.
        var labelText = Hints.Count > 0 ? Hints[0].LabelText : null;

        if (labelText != null) {
            foreach (string label in PanelLabels[(int)Side.Left]) {
                // GetPreferredValues measures the localised caption at that label's font size,
                // without changing its text.
                width = Mathf.Max(width, labelText.GetPreferredValues(Localization.instance.Localize(label)).x);
            }
        }

        foreach (var hint in Hints) {
            if (hint.Side == Side.Left) {
                foreach (var box in KeyBoxes(hint)) {
                    // Finds the widest key box across all left rows.
                    keys = Mathf.Max(keys, LayoutUtility.GetPreferredWidth(box));
                }
            }
        }

        foreach (var hint in Hints) {
            if (hint.Side != Side.Left) {
                continue;
            }

            SetWidth(hint.LabelText.gameObject, width);

            foreach (var box in KeyBoxes(hint)) {
                var layout = box.GetComponent<LayoutElement>() ?? box.gameObject.AddComponent<LayoutElement>();
                // Only the minimum width is raised, so narrower boxes grow to the widest one and
                // keys line up in a column.
                layout.minWidth = keys;
            }
        }
    }

    /// <summary>
    /// The entry point each frame; it passes the local player on to Update.
    /// </summary>
    internal static void AfterUpdateHints(KeyHints keyHints)
    {
        // The hints go with the player's hud when logging out, which in turn drops the copy made of them.
        if (!ReferenceEquals(_container, null) && _container == null) {
            Reset();
        }

        Update(keyHints, Player.m_localPlayer);
    }

    /// <summary>
    /// Drops every reference to the destroyed objects and clears each row's UI, so the next frame
    /// rebuilds everything against the new panel.
    /// </summary>
    private static void Reset()
    {
        _container = null;
        _stacks = null;
        _screen = null;
        _keyboard = null;
        _createFailed = false;
        // The recorded vanilla rows belonged to the old panel, so they are forgotten rather than
        // restored.
        Vanilla.Clear();

        foreach (var hint in Hints) {
            hint.Group = null;
            hint.LabelText = null;
            hint.ShownLabel = null;
        }
    }
}
