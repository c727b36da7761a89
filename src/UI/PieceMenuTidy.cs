/*
 * Tidies the build menu after its tag buttons are refreshed. The input help is hidden whenever the
 * advanced menu is hidden. For the hoe table in that state, a coloured, localized title is laid
 * over the tab area. The title is built lazily the first time it is needed, cached in a static
 * field, and then switched on or off on each later call.
 */
using TMPro;
using UnityEngine;

namespace BetterHoe.UI;

internal static class PieceMenuTidy
{
    private const string HoeTableName = "_HoePieceTable";

    private const string TitleName = "BetterHoe_MenuTitle";

    private static readonly Color TitleColor = new Color(1f, 0.72f, 0.36f);

    private static TextMeshProUGUI _title;

    internal static void AfterUpdateTagButtons(BuildUi buildUi)
    {
        RectTransform tabs = buildUi.m_tabContainer;
        PieceTable table = buildUi.m_currentBuildTool;
        if (tabs == null || tabs.parent == null || table == null)
        {
            return;
        }

        Transform root = tabs.parent;
        // Pieces mode means the table shows its advanced menu. Only the hoe table outside that
        // mode counts as hidden, so other tables that hide the menu get neither the tab border nor
        // the title.
        bool piecesMode = !table.m_hideAdvancedMenu;
        bool hidden = !piecesMode && table.name == HoeTableName;

        SetActive(root.Find("InputHelp"), piecesMode);
        SetActive(root.Find("TabBorder"), piecesMode || hidden);

        // If CreateTitle finds no label to copy from and returns null, the next call in hidden
        // mode tries again.
        if (hidden && _title == null)
        {
            _title = CreateTitle(tabs);
        }

        // The cached title stays alive and is switched off again when pieces mode or another table
        // is shown.
        if (_title != null && _title.gameObject.activeSelf != hidden)
        {
            _title.gameObject.SetActive(hidden);
        }
    }

    /// <summary>
    /// Null items are ignored, and the active state is written only when it differs.
    /// </summary>
    private static void SetActive(Transform item, bool active)
    {
        if (item != null && item.gameObject.activeSelf != active)
        {
            item.gameObject.SetActive(active);
        }
    }

    // Copies the font of the existing tab labels, slightly larger and without autosizing.
    private static TextMeshProUGUI CreateTitle(RectTransform tabs)
    {
        TextMeshProUGUI source = tabs.GetComponentInChildren<TextMeshProUGUI>(true);
        if (source == null)
        {
            return null;
        }

        // The holder copies the tab container's anchors, pivot, position and size, so the title
        // occupies the same spot under the same parent.
        RectTransform holder = new GameObject(TitleName, typeof(RectTransform)).GetComponent<RectTransform>();
        holder.SetParent(tabs.parent, false);
        holder.anchorMin = tabs.anchorMin;
        holder.anchorMax = tabs.anchorMax;
        holder.pivot = tabs.pivot;
        holder.anchoredPosition = tabs.anchoredPosition;
        holder.sizeDelta = tabs.sizeDelta;
        holder.gameObject.SetActive(false);

        TextMeshProUGUI title = holder.gameObject.AddComponent<TextMeshProUGUI>();
        title.font = source.font;
        title.fontSharedMaterial = source.fontSharedMaterial;
        holder.gameObject.SetActive(true);
        title.fontSize = source.fontSize * 1.25f;
        title.enableAutoSizing = false;
        title.color = TitleColor;
        title.alignment = TextAlignmentOptions.Center;
        title.textWrappingMode = TextWrappingModes.NoWrap;
        title.raycastTarget = false;
        // The text comes from a localization key, so it follows the game's language.
        title.text = Localization.instance.Localize("$betterhoe_menu_title");
        return title;
    }
}
