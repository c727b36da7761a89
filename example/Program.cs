/*
 * The host example: plays the game's part for the mod. It builds the stand-in world (three by three
 * zones of uneven ground, the player at the origin), loads the mod through the stand-in Chainloader
 * (and the hammer add-on with --hammer, which then selects each piece built), then reads one
 * command a line and prints what the player would see. Run `help` for the commands. The game's own
 * Console class hides System.Console here.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BetterHammer;
using BetterHoe;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

TextWriter output = System.Console.Out;
string configDirectory = Path.Combine(Path.GetTempPath(), "betterhoe-host");
// The world goes first, so each frame the game's player aims before the mod reads the aim.
World.Create(3, (x, z) => 30f + 2f * Mathf.Sin(x / 9f) + 1.5f * Mathf.Cos(z / 7f));
bool hammer = args.Contains("--hammer");
if (hammer)
{
    Chainloader.LoadPlugin(typeof(BetterHammerPlugin), configDirectory);
}
BaseUnityPlugin plugin = Chainloader.LoadPlugin(typeof(BetterHoePlugin), configDirectory);
GUIManager.Instance.CreateCustomGUI();
PrefabManager.Instance.InvokeVanillaPrefabsAvailable();
Player player = Player.m_localPlayer;
PieceTable hoeTable = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
output.WriteLine("Ready. Equip the hoe with: press N, frames 1");

string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }
    float Number(int index) => float.Parse(words[index], System.Globalization.CultureInfo.InvariantCulture);
    KeyCode Key() => Enum.Parse<KeyCode>(words[1], true);
    try
    {
        switch (words[0])
        {
            case "hold": Input.Hold(Key()); break;
            case "release": Input.Release(Key()); break;
            case "press": Input.Press(Key()); break;
            case "scroll": Input.Scroll(words.Length > 1 ? Number(1) : 1f); break;
            case "aim": player.AimAt(Ground(Number(1), Number(2)) + Vector3.up * (words.Length > 3 ? Number(3) : 0f)); break;
            case "build":
                Piece built = World.Build(words[1], Ground(Number(2), Number(3)), words.Length > 4 ? Number(4) : 0f).GetComponent<Piece>();
                // A name after the yaw names what is built, so that a middle click can copy it from a table holding that name.
                if (words.Length > 5)
                {
                    built.name = words[5];
                }
                // With the add-on, the hammer selects what is built, as if the player had clicked it.
                if (hammer)
                {
                    BetterHammer.Api.BetterHammerApi.Select(built);
                }
                break;
            case "snap": BetterHammer.Api.BetterHammerApi.GridSnap = Number(1); break;
            case "select": output.WriteLine(player.SelectPiece(words[1]) ? "selected " + words[1] : "can't select " + words[1]); break;
            case "frames":
                for (int frame = words.Length > 1 ? (int)Number(1) : 1; frame > 0; frame--)
                {
                    Engine.RunFrame();
                }
                break;
            case "nobuild": World.AddNoBuildLocation(Ground(Number(1), Number(2)), Number(3)); break;
            case "ward": World.AddPrivateArea(Ground(Number(1), Number(2)), Number(3)); break;
            case "debug": Player.m_debugMode = !Player.m_debugMode; output.WriteLine("debug mode " + Player.m_debugMode); break;
            case "terrain": PrintTerrain((int)Number(1), (int)Number(2), (int)Number(3), (int)Number(4)); break;
            case "messages":
                player.Messages.ForEach(message => output.WriteLine($"[{message.Type}] {message.Text}"));
                player.Messages.Clear();
                break;
            case "readout":
                GameObject readout = World.Find("BetterHoe_Readout");
                output.WriteLine(readout != null && readout.activeInHierarchy ? readout.GetComponent<Text>().text : "(no readout)");
                break;
            case "hints": PrintHints(); break;
            case "overlay":
                foreach (string name in new[] { "BetterHoe_Grid", "BetterHoe_Area", "BetterHoe_Wall" })
                {
                    Mesh mesh = World.Find(name)?.GetComponent<MeshFilter>().sharedMesh;
                    output.WriteLine(mesh == null ? name + ": not made"
                        : $"{name}: {(World.Find(name).activeSelf ? "active" : "hidden")}, {mesh.vertexCount} vertices, {mesh.triangles.Length / 3} triangles, {mesh.bounds.min} to {mesh.bounds.max}");
                }
                break;
            case "menu":
                for (int index = 0; index < hoeTable.m_pieces.Count; index++)
                {
                    Piece piece = hoeTable.m_pieces[index].GetComponent<Piece>();
                    output.WriteLine($"{(index == hoeTable.m_selectedPiece ? '>' : ' ')} {piece.name}: {Localization.instance.Localize(piece.m_name)}");
                }
                GameObject title = World.Find("BetterHoe_MenuTitle");
                output.WriteLine($"menu {(Hud.IsPieceSelectionVisible() ? "open" : "closed")}, title: "
                    + (title != null && title.activeInHierarchy ? title.GetComponent<TextMeshProUGUI>().text : "(none)"));
                break;
            case "hand":
                ItemDrop.ItemData item = player.GetRightItem();
                output.WriteLine("right item: " + (item == null ? "none" : item.m_dropPrefab.name + (player.m_inventory.m_inventory.Contains(item) ? "" : " (not in the inventory)"))
                    + ", place mode: " + (player.InPlaceMode() ? player.m_buildPieces.name : "off")
                    + ", right hand shows: " + string.Join(", ", player.m_visEquipment.m_rightHand.Cast<Transform>().Select(child => child.name)));
                break;
            case "icon":
                Sprite icon = hoeTable.m_pieces.Find(prefab => prefab.name == words[1]).GetComponent<Piece>().m_icon;
                for (int y = (int)icon.rect.yMax - 1; y >= icon.rect.yMin; y--)
                {
                    output.WriteLine(string.Concat(Enumerable.Range((int)icon.rect.xMin, (int)icon.rect.width)
                        .Select(x => " .+#"[Mathf.Clamp((int)(icon.texture.GetPixel(x, y).a * 4f), 0, 3)])));
                }
                break;
            case "config": output.Write(File.ReadAllText(plugin.Config.ConfigFilePath)); break;
            case "quit": return;
            default:
                output.WriteLine("commands: hold|release|press KEY, scroll [N], aim X Z [UP], build PREFAB X Z [YAW] [NAME], snap S, select PIECE, "
                    + "frames [N], nobuild X Z R, ward X Z R, debug, terrain X0 Z0 X1 Z1, messages, readout, hints, overlay, menu, hand, "
                    + "icon PIECE, config, quit");
                break;
        }
    }
    catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is IndexOutOfRangeException || exception is NullReferenceException)
    {
        output.WriteLine("can't do that: " + exception.Message);
    }
}

// The ground's height under x and z.
Vector3 Ground(float x, float z)
{
    ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height);
    return new Vector3(x, height, z);
}

// Heights of whole-metre points, north at the top, each followed by its paint: dirt d, cultivated c, paved p.
void PrintTerrain(int x0, int z0, int x1, int z1)
{
    for (int z = z1; z >= z0; z--)
    {
        output.WriteLine(string.Concat(Enumerable.Range(x0, x1 - x0 + 1).Select(x =>
        {
            Vector3 point = Ground(x, z);
            Color paint = Heightmap.FindHeightmap(point).GetPaint(point);
            return $"{point.y,7:F2}{(paint.r > 0.5f ? 'd' : paint.g > 0.5f ? 'c' : paint.b > 0.5f ? 'p' : ' ')}";
        })));
    }
}

// The vanilla build hints (shown or hidden, key, caption), then the mod's rows that are showing.
void PrintHints()
{
    GameObject buildHints = KeyHints.instance.m_buildHints;
    output.WriteLine("build hints " + (buildHints.activeInHierarchy ? "shown" : "hidden"));
    foreach (Transform row in buildHints.transform.Find("Keyboard"))
    {
        output.WriteLine($"  {row.name,-10} {(row.gameObject.activeSelf ? "shown " : "hidden")} [{row.Find("key_bkg/Key").GetComponent<TextMeshProUGUI>().text}] {row.Find("Text").GetComponent<TextMeshProUGUI>().text}");
    }
    GameObject ours = World.Find("BetterHoe_KeyHints");
    if (ours == null || !ours.activeInHierarchy)
    {
        return;
    }
    foreach (CanvasGroup row in ours.GetComponentsInChildren<CanvasGroup>().Where(group => group.alpha > 0f))
    {
        string keys = string.Join(" ", row.transform.Find("Keys").GetComponentsInChildren<TextMeshProUGUI>().Select(text => text.text));
        string label = row.transform.Cast<Transform>().First(child => child.name != "Keys").GetComponent<TextMeshProUGUI>().text;
        output.WriteLine($"  {row.transform.parent.name,-10} [{keys}] {label}");
    }
}
