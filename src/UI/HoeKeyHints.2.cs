using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BetterHoe.History;
using BetterHoe.Terrain;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHoe.UI
{
    /// <summary>Hoe-specific build hints rebuilt from the vanilla build key-hints UI.</summary>
    internal static class HoeKeyHints
    {
        private const string ContainerName = "BetterHoe_KeyHints";
        private const string ScrollIcon = "@scroll";
        private const string UndoKey = "@undo";
        private const string RedoKey = "@redo";
        private const string ClearRegionKey = "@clearregion";
        private const float LabelFontSize = 16f;
        private const float IconHeight = 32f;
        private const float IconScale = 1.8f;
        private const float RowSpacing = 16f;

        /// <summary>Every hint in the stack, in display order. A row is visible while its label is.</summary>
        private sealed class Hint
        {
            public string[] Keys;
            public Func<State, string> Label;

            public CanvasGroup Group;                 // null while the hint isn't built
            public TextMeshProUGUI LabelText;
            public string ShownLabel;
        }

        private static readonly List<Hint> Hints;
        private static readonly string[] AllLabels;
        private static readonly Dictionary<string, VanillaHint> Vanilla;
        private static readonly string[] VanillaNames;
        private static readonly State Current;

        private static GameObject _container;
        private static RectTransform _stack;
        private static RectTransform _keyboard;
        private static bool _createFailed;
        private static bool _layoutDirty;

        static HoeKeyHints()
        {
            var hints = new List<Hint>(14);
            // Rows appear top to bottom in this order, so place sits lowest, next to the key
            // strip.
            hints.Add(new Hint { Keys = new[] { UndoKey }, Label = s => UndoHistory.CanUndo ? "$betterhoe_hint_undo" : null });
            hints.Add(new Hint { Keys = new[] { RedoKey }, Label = s => UndoHistory.CanRedo ? "$betterhoe_hint_redo" : null });
            hints.Add(new Hint { Keys = new[] { ClearRegionKey }, Label = ClearRegionLabel });
            hints.Add(new Hint { Keys = new[] { "Left Alt", "$KEY_BuildMenu" }, Label = s => AreaTool.CanMark(s.AreaTool) && !MarkedRegion.IsEmpty ? "$betterhoe_hint_unmark" : null });
            hints.Add(new Hint { Keys = new[] { "Left Alt", "$KEY_Remove" }, Label = s => AreaTool.CanMark(s.AreaTool) ? "$betterhoe_hint_mark" : null });
            hints.Add(new Hint { Keys = new[] { "Left Ctrl", ScrollIcon }, Label = s => s.AreaTool == null ? null : "$betterhoe_hint_width" });
            hints.Add(new Hint { Keys = new[] { "Left Shift", ScrollIcon }, Label = s => s.AreaTool == null || s.AreaTool.Shape == ShapeMode.Ramp ? null : "$betterhoe_hint_length" });
            // With no area tool the shape is null and the default arm hides the hint.
            hints.Add(new Hint { Keys = new[] { "Left Alt", ScrollIcon }, Label = s => s.AreaTool?.Shape switch
            {
                ShapeMode.Raise or ShapeMode.Lower => "$betterhoe_hint_step",
                ShapeMode.Ramp => "$betterhoe_hint_blend",
                _ => null,
            } });
            hints.Add(new Hint { Keys = new[] { "Left Ctrl", "$KEY_BuildMenu" }, Label = s => AreaTool.GridToggleApplies(s.Player) ? "$betterhoe_hint_grid" : null });
            // Alt placement is offered only for a terrain tool that has no area tool.
            hints.Add(new Hint { Keys = new[] { "$KEY_AltPlace" }, Label = s => s.AreaTool == null && s.TerrainTool != null && s.Piece.m_allowAltGroundPlacement ? "$betterhoe_hint_altplace" : null });
            hints.Add(new Hint { Keys = new[] { ScrollIcon }, Label = s => s.TerrainTool == null ? "$hud_rotate" : null });
            hints.Add(new Hint { Keys = new[] { "$KEY_Remove" }, Label = LockLabel });
            hints.Add(new Hint { Keys = new[] { "$KEY_BuildMenu" }, Label = s => AreaTool.RampStarted ? "$betterhoe_hint_ramp_cancel" : "$betterhoe_hint_menu" });
            hints.Add(new Hint { Keys = new[] { "$KEY_Attack" }, Label = PlaceLabel });
            Hints = hints;

            // Every label any Hint.Label can return, including the terrain tools' action tokens,
            // belongs here. The label column's width is fixed from this list once, in Create.
            AllLabels = new[]
            {
                "$betterhoe_hint_undo", "$betterhoe_hint_redo", "$betterhoe_hint_width", "$betterhoe_hint_length", "$betterhoe_hint_step", "$betterhoe_hint_blend",
                "$betterhoe_hint_grid", "$betterhoe_hint_altplace", "$hud_rotate", "$betterhoe_hint_lock", "$betterhoe_hint_unlock", "$betterhoe_hint_ramp_cancel",
                "$betterhoe_hint_menu", "$hud_place", "$betterhoe_hint_ramp_start", "$betterhoe_hint_ramp_end", "$betterhoe_hint_flatten", "$betterhoe_hint_raise",
                "$betterhoe_hint_lower", "$betterhoe_hint_reset_height", "$betterhoe_hint_path", "$betterhoe_hint_paved", "$betterhoe_hint_cultivate", "$betterhoe_hint_reset_paint",
                "$betterhoe_hint_mark", "$betterhoe_hint_unmark", "$betterhoe_hint_clear_region", "$betterhoe_hint_restore_region",
            };
            Vanilla = new Dictionary<string, VanillaHint>();
            VanillaNames = new[] { "Place", "Remove", "BuildMenu", "AltPlace", "Snap", "Copy", "rotate" };
            Current = new State();
        }

        private sealed class State
        {
            public Player Player;
            public Piece Piece;
            public HoeTool TerrainTool;
            public HoeTool AreaTool;
        }

        // The vanilla hints in the shared key-hints UI. They're hidden or given our labels while the hoe
        // is selected, and restored once it isn't.
        private sealed class VanillaHint
        {
            public GameObject Item;
            public TextMeshProUGUI Label;
            public string OriginalText;
            public bool Changed;
        }

        private static string LockLabel(State state)
        {
            // Height locking is offered only for the flatten and ramp shapes.
            bool offersLock = state.AreaTool?.Shape == ShapeMode.Flatten || state.AreaTool?.Shape == ShapeMode.Ramp;
            return offersLock ? (AreaTool.HeightLocked ? "$betterhoe_hint_unlock" : "$betterhoe_hint_lock") : null;
        }

        private static string ClearRegionLabel(State state)
        {
            if (!AreaTool.CanMark(state.AreaTool))
            {
                return null;
            }
            if (!MarkedRegion.IsEmpty)
            {
                return "$betterhoe_hint_clear_region";
            }
            // Restoring is offered only when no region is marked.
            return MarkedRegion.CanRestore ? "$betterhoe_hint_restore_region" : null;
        }

        private static string PlaceLabel(State state)
        {
            string tiling = AreaTool.RampStarted ? "$betterhoe_hint_ramp_end" : "$betterhoe_hint_ramp_start";
            // Without a terrain tool the plain place label shows. The ramp alternates between
            // starting and ending a ramp.
            return state.TerrainTool?.Shape switch
            {
                null => "$hud_place",
                ShapeMode.Ramp => tiling,
                _ => state.TerrainTool.ActionToken,
            };
        }

        private static void Update(KeyHints keyHints, Player player)
        {
            var selected = AreaTool.SelectedPiece(player);
            var hoeSelected = selected != null;
            // Without the hoe, with the build hints hidden, or on a gamepad, the vanilla hints are
            // put back and ours are hidden.
            if (!hoeSelected || keyHints.m_buildHints == null || !keyHints.m_buildHints.activeInHierarchy || ZInput.IsGamepadActive())
            {
                RestoreVanilla();
                SetContainerActive(false);
                return;
            }
            if (_container == null)
            {
                // After one failed build there are no retries and no repeated warnings until Reset
                // clears the flag.
                if (_createFailed || !Create(keyHints))
                {
                    return;
                }
            }

            // One State instance is reused every update and read by the Label functions.
            Current.Player = player;
            Current.Piece = selected;
            Current.TerrainTool = AreaTool.SelectedTerrainTool(player);
            Current.AreaTool = AreaTool.ActiveTool(player);

            // While the piece menu is open, the vanilla hints are relabelled in place and our
            // stack is hidden.
            if (Hud.IsPieceSelectionVisible())
            {
                UpdateVanillaForMenu();
                SetContainerActive(false);
                return;
            }

            // Outside the menu, every vanilla build hint is hidden and our stack takes their
            // place.
            foreach (var name in VanillaNames)
            {
                SetVanilla(name, false, null);
            }

            foreach (var hint in Hints)
            {
                var label = hint.Label(Current);
                // Hidden rows stay in the layout with alpha 0, so the stack's size and the other
                // rows' positions don't change when a hint appears or disappears.
                hint.Group.alpha = label != null ? 1f : 0f;
                // A row that is hidden keeps its old text. Localisation runs only when the label
                // actually changes.
                if (label != null && label != hint.ShownLabel)
                {
                    hint.ShownLabel = label;
                    hint.LabelText.text = Localization.instance.Localize(label);
                }
            }

            SetContainerActive(true);
            // The stack has just been built or reactivated, so its layout is brought up to date
            // before it is positioned.
            if (_layoutDirty)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_stack);
                _layoutDirty = false;
            }
            Align();
        }

        private static void UpdateVanillaForMenu()
        {
            SetVanilla("Place", true, PlaceLabel(Current));
            SetVanilla("Remove", false, null);
            SetVanilla("BuildMenu", true, "$betterhoe_hint_menu");
            SetVanilla("AltPlace", false, null);
            SetVanilla("Snap", false, null);
            SetVanilla("Copy", false, null);
            SetVanilla("rotate", false, null);
        }

        private static void SetVanilla(string name, bool active, string label)
        {
            if (!Vanilla.TryGetValue(name, out var vanilla) || vanilla.Item == null)
            {
                // Names missing from the vanilla UI were never recorded and are ignored.
                return;
            }
            if (vanilla.Item.activeSelf != active)
            {
                vanilla.Item.SetActive(active);
                // Any change marks the item for RestoreVanilla. The flag stays set until that
                // restore, even if the item is later set back.
                vanilla.Changed = true;
            }
            if (vanilla.Label != null && active)
            {
                // A null label puts back the text the item had when Create ran.
                string text = label != null ? Localization.instance.Localize(label) : vanilla.OriginalText;
                if (vanilla.Label.text != text)
                {
                    vanilla.Label.text = text;
                    vanilla.Changed = true;
                }
            }
        }

        private static void RestoreVanilla()
        {
            foreach (var vanilla in Vanilla.Values)
            {
                // Only items this class changed are touched, and each is shown again with its
                // original text.
                if (vanilla.Changed && vanilla.Item != null)
                {
                    vanilla.Item.SetActive(true);
                    if (vanilla.Label != null)
                    {
                        vanilla.Label.text = vanilla.OriginalText;
                    }
                    vanilla.Changed = false;
                }
            }
        }

        private static void SetContainerActive(bool active)
        {
            if (_container != null && _container.activeSelf != active)
            {
                _container.SetActive(active);
                // Deactivating never clears a pending rebuild. Only activation sets one.
                _layoutDirty |= active;
            }
        }

        private static void Align()
        {
            // Sit above the key strip's bottom-right corner, inside its padding.
            var corners = new Vector3[4];
            _keyboard.GetWorldCorners(corners);
            var layout = _keyboard.GetComponent<HorizontalLayoutGroup>();
            float paddingRight = layout != null ? layout.padding.right * _keyboard.lossyScale.x : 0f;
            float paddingBottom = layout != null ? layout.padding.bottom * _keyboard.lossyScale.y : 0f;
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so
            // corners[3] is the bottom-right corner. With the stack's pivot at (1, 0), this places
            // its bottom-right corner there. Padding is scaled to world units: for example, a
            // padding of 10 at scale 0.5 becomes 5.
            _stack.position = new Vector3(corners[3].x - paddingRight, corners[3].y + paddingBottom, corners[3].z);
        }

        private static bool Create(KeyHints keyHints)
        {
            var keyboard = keyHints.m_buildHints.transform.Find("Keyboard");
            var copyItem = keyboard != null ? keyboard.Find("Copy") : null;
            var placeItem = keyboard != null ? keyboard.Find("rotate") : null;
            var labelSource = copyItem != null ? copyItem.Find("Text") : null;
            var plusSource = copyItem != null ? copyItem.Find("Text (1)") : null;
            var keySource = copyItem != null ? copyItem.Find("key_bkg") : null;
            var scrollSource = placeItem != null ? placeItem.Find("mousew_icon") : null;
            var layoutSource = copyItem != null ? copyItem.GetComponent<HorizontalLayoutGroup>() : null;
            // Every template is needed to build a row. If any is missing, the vanilla hints are
            // left untouched.
            if (labelSource == null || plusSource == null || keySource == null || scrollSource == null || layoutSource == null)
            {
                _createFailed = true;
                Jotunn.Logger.LogWarning("Vanilla build key hints layout not as expected, not changing the hoe's key hints.");
                return false;
            }

            // Drops references into any earlier key-hints UI before recording the current one.
            Vanilla.Clear();
            foreach (var name in VanillaNames)
            {
                var vanillaItem = keyboard.Find(name);
                if (vanillaItem == null)
                {
                    // A missing vanilla item is skipped. SetVanilla and RestoreVanilla then leave
                    // it alone.
                    continue;
                }
                var vanillaLabel = vanillaItem.Find("Text")?.GetComponent<TextMeshProUGUI>();
                Vanilla[name] = new VanillaHint { Item = vanillaItem.gameObject, Label = vanillaLabel, OriginalText = vanillaLabel != null ? vanillaLabel.text : null };
            }

            var container = new GameObject(ContainerName, typeof(RectTransform));
            container.transform.SetParent(keyHints.m_buildHints.transform, false);
            var stack = CreateStack(container.GetComponent<RectTransform>());
            var longestLabel = LongestLabel();
            foreach (var hint in Hints)
            {
                // A copy of the vanilla Copy hint item, stripped of its content.
                var row = UnityEngine.Object.Instantiate(copyItem.gameObject, stack, false);
                row.name = "BetterHoe_Hint";
                row.SetActive(true);
                // Children are removed back to front with DestroyImmediate, so the row is empty
                // before the label and key group are added. EqualiseWidths relies on child 0 being
                // the label and child 1 the key group.
                for (int child = row.transform.childCount - 1; child >= 0; child--)
                {
                    UnityEngine.Object.DestroyImmediate(row.transform.GetChild(child).gameObject);
                }

                // Rows start with the longest label so the measured label widths can hold any
                // label.
                hint.LabelText = AddText(labelSource, row.transform, longestLabel);
                hint.LabelText.alignment = TextAlignmentOptions.Right;
                hint.ShownLabel = null;

                var keyGroup = CreateKeyGroup(row.transform, layoutSource);
                var keys = ExpandShortcuts(hint.Keys);
                for (int s = 0; s < keys.Length; s++)
                {
                    // A "+" separates consecutive keys of one shortcut.
                    if (s > 0)
                    {
                        AddText(plusSource, keyGroup, "+");
                    }
                    if (keys[s] == ScrollIcon)
                    {
                        AddScrollIcon(scrollSource, keyGroup);
                    }
                    else
                    {
                        var keyRow = UnityEngine.Object.Instantiate(keySource.gameObject, keyGroup, false);
                        keyRow.SetActive(true);
                        // Key names such as $KEY_BuildMenu localise to the bound key. Plain names
                        // pass through as written.
                        keyRow.GetComponentInChildren<TextMeshProUGUI>().text = Localization.instance.Localize(keys[s]);
                    }
                }

                hint.Group = row.GetComponent<CanvasGroup>() ?? row.AddComponent<CanvasGroup>();
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(stack);
            EqualiseWidths();
            // The placeholder text was only for measuring. The first Update sets the real text
            // because ShownLabel is null.
            foreach (var hint in Hints)
            {
                hint.LabelText.text = "";
            }

            _container = container;
            _stack = stack;
            _keyboard = (RectTransform)keyboard;
            _layoutDirty = true;
            return true;
        }

        private static string LongestLabel()
        {
            string longest = "";
            foreach (var key in AllLabels)
            {
                string text = Localization.instance.Localize(key);
                if (text.Length > longest.Length)
                {
                    longest = text;
                }
            }
            return longest;
        }

        private static RectTransform CreateStack(RectTransform parent)
        {
            var stack = new GameObject("BetterHoe_KeyHints_Stack", typeof(RectTransform)).GetComponent<RectTransform>();
            stack.SetParent(parent, false);
            // The bottom-right pivot makes the stack grow upward and leftward from the corner
            // Align places it at.
            stack.pivot = new Vector2(1f, 0f);
            var layout = stack.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.LowerRight;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fitter = stack.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return stack;
        }

        /// <summary>Holds every key of a shortcut in one row at the hint height, spaced like the vanilla item.</summary>
        private static Transform CreateKeyGroup(Transform row, HorizontalLayoutGroup template)
        {
            var group = new GameObject("Keys", typeof(RectTransform));
            group.transform.SetParent(row, false);
            var layout = group.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = template.spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = template.childControlWidth;
            layout.childControlHeight = template.childControlHeight;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ((RectTransform)group.transform).sizeDelta = new Vector2(0f, IconHeight);
            var element = group.AddComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = IconHeight;
            return group.transform;
        }

        /// <summary>The vanilla mouse-scroll icon, sized to keep its proportions at the hint height.</summary>
        private static void AddScrollIcon(Transform template, Transform parent)
        {
            var icon = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            icon.SetActive(true);
            var image = icon.GetComponent<Image>();
            image.preserveAspect = true;
            // Falls back to 0.6 width per height when there is no sprite.
            float ratio = image.sprite != null ? image.sprite.rect.width / image.sprite.rect.height : 0.6f;
            var element = icon.GetComponent<LayoutElement>() ?? icon.AddComponent<LayoutElement>();
            // Layout ignores localScale, so the scaled width is reserved to keep neighbours clear.
            // For example, a 60×100 sprite gives 32 × 0.6 × 1.8 ≈ 34.6. The height stays at
            // IconHeight so the row doesn't grow.
            element.minWidth = element.preferredWidth = IconHeight * ratio * IconScale;
            element.minHeight = element.preferredHeight = IconHeight;
            element.flexibleWidth = element.flexibleHeight = 0f;
            icon.transform.localScale = new Vector3(IconScale, IconScale, 1f);
        }

        /// <summary>Spells the undo, redo and clear-region placeholders out as one entry per keyboard key.</summary>
        private static string[] ExpandShortcuts(string[] keys)
        {
            var expanded = new List<string>();
            foreach (var key in keys)
            {
                if (key == ClearRegionKey)
                {
                    expanded.Add(KeyName(AreaTool.ClearRegionKey));
                }
                else if (key != UndoKey && key != RedoKey)
                {
                    expanded.Add(key);
                }
                else
                {
                    // Modifiers come before the main key, one entry each. For example, Ctrl+Z
                    // becomes "Left Ctrl" and "Z", with "+" added between them.
                    KeyboardShortcut shortcut = key == UndoKey ? UndoHistory.UndoKey : UndoHistory.RedoKey;
                    foreach (var modifier in shortcut.Modifiers)
                    {
                        expanded.Add(KeyName(modifier));
                    }
                    expanded.Add(KeyName(shortcut.MainKey));
                }
            }
            return expanded.ToArray();
        }

        /// <summary>
        /// Modifier keys use the same names as the literal keys in the hint table. Other keys use
        /// their KeyCode name.
        /// </summary>
        private static string KeyName(KeyCode key) => key switch
        {
            KeyCode.LeftControl => "Left Ctrl",
            KeyCode.RightControl => "Right Ctrl",
            KeyCode.LeftShift => "Left Shift",
            KeyCode.RightShift => "Right Shift",
            KeyCode.LeftAlt => "Left Alt",
            KeyCode.RightAlt => "Right Alt",
            _ => key.ToString(),
        };

        private static void EqualiseWidths()
        {
            // Column 0 is each row's label and column 1 its key group, in the child order set up
            // in Create.
            for (int column = 0; column < 2; column++)
            {
                float width = 0f;
                foreach (var hint in Hints)
                {
                    width = Mathf.Max(width, LayoutUtility.GetPreferredWidth((RectTransform)hint.Group.transform.GetChild(column)));
                }
                // The placeholder label is the longest by character count, which need not be the
                // widest once rendered, so every localised label is measured too.
                if (column == 0 && Hints.Count > 0)
                {
                    var text = Hints[0].LabelText;
                    foreach (var key in AllLabels)
                    {
                        width = Mathf.Max(width, text.GetPreferredValues(Localization.instance.Localize(key)).x);
                    }
                }
                foreach (var hint in Hints)
                {
                    var item = ((Transform)hint.Group.transform.GetChild(column)).gameObject;
                    var element = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
                    element.minWidth = width;
                    element.preferredWidth = width;
                }
            }
        }

        private static TextMeshProUGUI AddText(Transform template, Transform parent, string text)
        {
            var label = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            label.SetActive(true);
            var element = label.GetComponent<LayoutElement>();
            if (element != null)
            {
                // The template's own LayoutElement would impose vanilla sizes. Widths are set
                // later by EqualiseWidths.
                UnityEngine.Object.DestroyImmediate(element);
            }
            var textMesh = label.GetComponent<TextMeshProUGUI>();
            // A fixed size without auto-sizing keeps the measured preferred widths valid for every
            // label.
            textMesh.enableAutoSizing = false;
            textMesh.fontSize = LabelFontSize;
            textMesh.textWrappingMode = TextWrappingModes.NoWrap;
            textMesh.text = text;
            return textMesh;
        }

        internal static void AfterUpdateHints(KeyHints keyHints)
        {
            // Unity's == reports a destroyed object as null, while the object cast checks the
            // plain reference. Both together mean a container was built but the key-hints UI under
            // it has since been destroyed. All cached references are dropped and the failure flag
            // is cleared so Create runs again against the new UI.
            if ((object)_container != null && _container == null)
            {
                Reset();
            }
            Update(keyHints, Player.m_localPlayer);
        }

        private static void Reset()
        {
            _container = null;
            _stack = null;
            _keyboard = null;
            _createFailed = false;
            // Clearing these makes the next Update rebuild everything, and RestoreVanilla won't
            // touch items from a destroyed UI.
            Vanilla.Clear();
            foreach (var hint in Hints)
            {
                hint.Group = null;
                hint.LabelText = null;
                hint.ShownLabel = null;
            }
        }
    }
}
