/*
 * Stand-in for the game's interface: Localization (the game's English words, and AddWord for the
 * ones a mod brings), ZInput's buttons read from Unity's Input, the key hints with their build-hints
 * panel, the hud's piece selection and the build menu's tabs, and the menus, chat, console, text
 * input and map, none of which is ever open here.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization
{
    private static readonly Regex Token = new Regex(@"\$(\w+)");

    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "hud_place", "Place" },
        { "hud_remove", "Remove" },
        { "hud_buildmenu", "Build menu" },
        { "hud_altplace", "Alternative placement" },
        { "hud_snap", "Snap" },
        { "hud_copy", "Copy" },
        { "hud_rotate", "Rotate" },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_nobuildzone", "Building is not allowed here" },
        { "msg_privatezone", "This area is private" },
        { "msg_missingrequirement", "Missing requirements" },
        { "msg_missingstation", "Needs a crafting station nearby" },
        { "item_hoe", "Hoe" },
        { "item_stone", "Stone" },
        { "piece_mud_road", "Level ground" },
        { "piece_raise", "Raise ground" },
        { "piece_path", "Pathen" },
        { "piece_paved_road", "Paved road" },
        { "piece_cultivate", "Cultivate" },
        { "piece_replant", "Replant" },
        { "piece_woodwall", "Wood wall" },
    };

    /// <summary>Stand-in only: the word for a token (given without its "$").</summary>
    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Puts each $token's word in the text, then the given words for $1, $2 and so on.</summary>
    public string Localize(string text, params string[] words)
    {
        string translated = Token.Replace(text,
            match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
        return Token.Replace(translated, match => int.TryParse(match.Groups[1].Value, out int number)
            && number >= 1 && number <= words.Length ? words[number - 1] : match.Value);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static partial class ZInput
{
    private static readonly Dictionary<string, System.Func<KeyCode>> Buttons = new Dictionary<string, System.Func<KeyCode>>();

    /// <summary>Stand-in only: a button answered from the key the function gives at the time.</summary>
    public static void AddButton(string name, System.Func<KeyCode> key) => Buttons[name] = key;

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out System.Func<KeyCode> key) && Input.GetKeyDown(key());

    /// <summary>The stand-in has no gamepad.</summary>
    public static bool IsGamepadActive() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>The key hints; the build hints show while the local player holds a build tool.</summary>
public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;

    private void Awake() => instance = this;

    private void Update() => UpdateHints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool build = player != null && player.InPlaceMode() && !ZInput.IsGamepadActive();
        if (m_buildHints.activeSelf != build)
        {
            m_buildHints.SetActive(build);
        }
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_pieceSelectionWindow;

    private void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    public void TogglePieceSelection() => m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
}

/// <summary>The build menu: its category tabs show for tables that have the advanced menu.</summary>
public partial class BuildUi : MonoBehaviour
{
    public RectTransform m_tabContainer;
    public PieceTable m_currentBuildTool;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode())
        {
            m_currentBuildTool = player.m_buildPieces;
            UpdateTagButtons();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTagButtons()
    {
        bool tabs = m_currentBuildTool != null && !m_currentBuildTool.m_hideAdvancedMenu;
        if (m_tabContainer.gameObject.activeSelf != tabs)
        {
            m_tabContainer.gameObject.SetActive(tabs);
        }
    }
}

public static partial class Menu
{
    public static bool IsVisible() => false;
}

public static partial class InventoryGui
{
    public static bool IsVisible() => false;
}

public static partial class Console
{
    public static bool IsVisible() => false;
}

public static partial class TextInput
{
    public static bool IsVisible() => false;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Large }

    public static Minimap instance;

    public MapMode m_mode;
}
