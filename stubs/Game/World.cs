/*
 * Stand-in only: sets up the game's world for the host example and the tests, as loading a world
 * does in the game. Create makes the vanilla prefabs (the Hoe with its piece table of the vanilla
 * hoe pieces and their icons, a stone, a workbench and a wood wall), ZNetScene and ObjectDB, square
 * 64 m zones of ground around the origin, the local player there with a camera, and the hud with the
 * build menu and the key hints laid out as the game has them. Build, AddNoBuildLocation and
 * AddPrivateArea put pieces, no-build locations and other players' wards into the world, and Find
 * finds an object by name.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    private const int IconSize = 64;

    private static readonly Color Dirt = new Color(0.45f, 0.33f, 0.2f, 1f);
    private static readonly Color Mark = new Color(0.9f, 0.85f, 0.7f, 1f);

    /// <summary>The prefabs ZNetScene holds (and, those with an ItemDrop, ObjectDB), made by Create.</summary>
    internal static readonly List<GameObject> Prefabs = new List<GameObject>();

    // The vanilla mouse hints of the build hints panel: row name, key and caption.
    private static readonly string[][] HintRows =
    {
        new[] { "Place", "Left Mouse", "$hud_place" },
        new[] { "Remove", "Middle Mouse", "$hud_remove" },
        new[] { "BuildMenu", "Right Mouse", "$hud_buildmenu" },
        new[] { "AltPlace", "Left Shift", "$hud_altplace" },
        new[] { "Snap", "Left Ctrl", "$hud_snap" },
        new[] { "Copy", "Middle Mouse", "$hud_copy" },
        new[] { "rotate", "Scroll", "$hud_rotate" },
    };

    /// <summary>Makes the world, with the ground's height given for each world x and z.</summary>
    public static void Create(int zonesAcross, Func<float, float, float> groundHeight)
    {
        CreatePrefabs();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();

        // Zone centres sit on multiples of 64, the origin's zone among them.
        int first = -(zonesAcross - 1) / 2;
        for (int x = first; x < first + zonesAcross; x++)
        {
            for (int z = first; z < first + zonesAcross; z++)
            {
                var zone = new GameObject("Heightmap") { layer = LayerMask.NameToLayer("terrain") };
                zone.transform.position = new Vector3(x * 64f, 0f, z * 64f);
                zone.AddComponent<Heightmap>().Generate(groundHeight);
                zone.AddComponent<HeightmapCollider>();
            }
        }

        var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        ZoneSystem.instance.GetGroundHeight(Vector3.zero, out float ground);
        body.transform.position = new Vector3(0f, ground, 0f);
        Player player = body.AddComponent<Player>();
        player.m_eye = Child(body, "EyePos", false).transform;
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_visEquipment = body.AddComponent<VisEquipment>();
        player.m_visEquipment.m_rightHand = Child(body, "RightHand", false).transform;
        player.m_zanim = body.AddComponent<ZSyncAnimation>();
        player.m_placeRayMask = LayerMask.GetMask("piece", "terrain");
        player.m_removeRayMask = LayerMask.GetMask("piece", "terrain");
        Player.m_localPlayer = player;
        GameCamera camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        camera.transform.position = player.m_eye.position;

        CreateHud();
    }

    /// <summary>Builds a copy of the prefab at a point, turned by yaw degrees.</summary>
    public static GameObject Build(string prefabName, Vector3 position, float yaw = 0f)
    {
        return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), position, Quaternion.Euler(0f, yaw, 0f));
    }

    public static Location AddNoBuildLocation(Vector3 center, float radius)
    {
        var holder = new GameObject("Location");
        holder.transform.position = center;
        Location location = holder.AddComponent<Location>();
        location.m_exteriorRadius = radius;
        return location;
    }

    public static PrivateArea AddPrivateArea(Vector3 center, float radius)
    {
        var holder = new GameObject("guard_stone");
        holder.transform.position = center;
        PrivateArea area = holder.AddComponent<PrivateArea>();
        area.m_radius = radius;
        return area;
    }

    /// <summary>The first GameObject in the world with that name, active or not, or null.</summary>
    public static GameObject Find(string name)
    {
        foreach (GameObject root in GameObject.Roots())
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child.gameObject;
                }
            }
        }
        return null;
    }

    private static void CreatePrefabs()
    {
        // Under an inactive parent, as prefabs are out of the world: nothing on them runs or is hit.
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        GameObject Prefab(string name, bool listed = true)
        {
            GameObject prefab = Child(root, name, false);
            if (listed)
            {
                Prefabs.Add(prefab);
            }
            return prefab;
        }
        Piece Ground(string name, string token, Func<int, int, bool> mark, Action<TerrainOp.Settings> settings)
        {
            GameObject prefab = Prefab(name);
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_icon = Icon(name, mark);
            piece.m_groundPiece = true;
            settings(prefab.AddComponent<TerrainOp>().m_settings);
            return piece;
        }

        ItemDrop stone = Prefab("Stone").AddComponent<ItemDrop>();
        stone.m_itemData.m_shared.m_name = "$item_stone";
        stone.m_itemData.m_dropPrefab = stone.gameObject;
        CraftingStation workbench = Prefab("piece_workbench").AddComponent<CraftingStation>();

        Piece level = Ground("mud_road_v2", "$piece_mud_road", (x, y) => x >= 12 && x < 52 && y >= 36 && y < 44, settings =>
        {
            settings.m_level = true;
            settings.m_levelRadius = 2f;
            settings.m_paint = true;
            settings.m_paintRadius = 2f;
        });
        level.m_allowAltGroundPlacement = true;
        // An arrow pointing up.
        Piece raise = Ground("raise_v2", "$piece_raise", (x, y) => (y >= 32 && y < 50 && Math.Abs(x - 32) <= 4) || (y >= 48 && y < 62 && Math.Abs(x - 32) <= 62 - y), settings =>
        {
            settings.m_raise = true;
            settings.m_raiseRadius = 2f;
            settings.m_raiseDelta = 0.5f;
            settings.m_paint = true;
            settings.m_paintRadius = 2f;
        });
        raise.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 2 } };
        Piece path = Ground("path_v2", "$piece_path", (x, y) => x >= 8 && x < 56 && y >= 34 && y < 40 && x / 8 % 2 == 0, settings =>
        {
            settings.m_paint = true;
            settings.m_paintRadius = 2f;
        });
        Piece paved = Ground("paved_road_v2", "$piece_paved_road", (x, y) => x >= 12 && x < 52 && y >= 32 && y < 56 && x % 10 < 8 && y % 10 < 8, settings =>
        {
            settings.m_paint = true;
            settings.m_paintType = TerrainModifier.PaintType.Paved;
            settings.m_paintRadius = 2f;
        });
        paved.m_craftingStation = workbench;
        Ground("cultivate_v2", "$piece_cultivate", (x, y) => x >= 12 && x < 52 && y >= 32 && y < 52 && x % 8 < 3, settings =>
        {
            settings.m_paint = true;
            settings.m_paintType = TerrainModifier.PaintType.Cultivate;
            settings.m_paintRadius = 2f;
        });
        Ground("replant_v2", "$piece_replant", (x, y) => (x - 32) * (x - 32) + (y - 44) * (y - 44) < 100, settings =>
        {
            settings.m_paint = true;
            settings.m_paintType = TerrainModifier.PaintType.Reset;
            settings.m_paintRadius = 2f;
        }).m_cultivatedGroundOnly = true;

        PieceTable table = Prefab("_HoePieceTable", false).AddComponent<PieceTable>();
        table.m_hideAdvancedMenu = true;
        table.m_pieces.AddRange(new[] { level.gameObject, raise.gameObject, path.gameObject, paved.gameObject });
        ItemDrop hoe = Prefab("Hoe").AddComponent<ItemDrop>();
        hoe.m_itemData.m_shared.m_name = "$item_hoe";
        hoe.m_itemData.m_shared.m_buildPieces = table;
        hoe.m_itemData.m_shared.m_attack.m_attackAnimation = "swing_hoe";
        hoe.m_itemData.m_dropPrefab = hoe.gameObject;

        GameObject wall = Prefab("woodwall");
        wall.layer = LayerMask.NameToLayer("piece");
        wall.AddComponent<Piece>().m_name = "$piece_woodwall";
        BoxCollider box = wall.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(2f, 2f, 0.5f);
    }

    // A menu icon: a mound of dirt in the lower rows and the piece's mark above it.
    private static Sprite Icon(string name, Func<int, int, bool> mark)
    {
        var texture = new Texture2D(IconSize, IconSize) { name = name + "_icon" };
        var pixels = new Color[IconSize * IconSize];
        for (int y = 0; y < IconSize; y++)
        {
            for (int x = 0; x < IconSize; x++)
            {
                bool dirt = x >= 6 && x < 58 && y >= 4 && y < 4 + 18f * Mathf.Sin(Mathf.PI * (x - 6) / 52f);
                pixels[y * IconSize + x] = dirt ? Dirt : mark(x, y) ? Mark : Color.clear;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static void CreateHud()
    {
        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();

        GameObject hudObject = Child(gui, "hud", true);
        Hud hud = hudObject.AddComponent<Hud>();
        GameObject window = Child(hudObject, "BuildMenu", true);
        Child(window, "InputHelp", true);
        Child(window, "TabBorder", true);
        GameObject tabs = Child(window, "Tabs", true);
        Label(Child(tabs, "Misc", true), "Misc");
        window.SetActive(false);
        hud.m_pieceSelectionWindow = window;
        hudObject.AddComponent<BuildUi>().m_tabContainer = (RectTransform)tabs.transform;

        GameObject hintsObject = Child(gui, "KeyHints", true);
        GameObject buildHints = Child(hintsObject, "BuildHints", true);
        GameObject keyboard = Child(buildHints, "Keyboard", true);
        keyboard.AddComponent<HorizontalLayoutGroup>().spacing = 16f;
        foreach (string[] hint in HintRows)
        {
            GameObject row = Child(keyboard, hint[0], true);
            row.AddComponent<HorizontalLayoutGroup>().spacing = 4f;
            GameObject background = Child(row, "key_bkg", true);
            background.AddComponent<Image>();
            Label(Child(background, "Key", true), hint[1]);
            Label(Child(row, "Text (1)", true), "+").gameObject.SetActive(false);
            Label(Child(row, "Text", true), Localization.instance.Localize(hint[2]));
        }
        buildHints.SetActive(false);
        hintsObject.AddComponent<KeyHints>().m_buildHints = buildHints;
    }

    private static GameObject Child(GameObject parent, string name, bool ui)
    {
        GameObject child = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static TextMeshProUGUI Label(GameObject holder, string text)
    {
        TextMeshProUGUI label = holder.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
}
