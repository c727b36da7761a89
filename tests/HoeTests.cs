/*
 * Jobs 4, 5, 6 and 19, the hoe itself: the Equip Hoe key's hoe that the inventory never holds, the
 * six added pieces in the hoe menu, their icons drawn from the Raise icon, and the game's copy held
 * back while a tool that locks the height is selected.
 */
using System.Linq;
using BetterHoe.Equip;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class HoeTests
{
    // The stand-in Raise icon's colours: dirt in its lower rows, the arrow above.
    private static readonly Color Dirt = new Color(0.45f, 0.33f, 0.2f, 1f);
    private static readonly Color Mark = new Color(0.9f, 0.85f, 0.7f, 1f);

    public HoeTests() => TestGame.Begin();

    [Fact]
    public void EquipHoeKeyPutsAHoeThatTheInventoryLacksInTheHandAndAway()
    {
        Player player = TestGame.Player;
        TestGame.Press(KeyCode.N);
        Assert.Null(player.GetRightItem());
        Assert.False(player.InPlaceMode());

        TestGame.Press(KeyCode.N);
        Assert.Same(PhantomHoe.Item, player.GetRightItem());
        Assert.Equal("_HoePieceTable", player.m_buildPieces.name);
        Assert.DoesNotContain(player.m_inventory.m_inventory, item => item.m_shared.m_name == "$item_hoe");
        Assert.Contains(player.m_visEquipment.m_rightHand.Cast<Transform>(), child => child.name == "Hoe");
    }

    [Fact]
    public void SixFreePiecesStandBesideTheirVanillaKinInTheHoeMenu()
    {
        var pieces = TestGame.Player.m_buildPieces.m_pieces;
        Assert.Equal(new[]
        {
            "mud_road_v2", "BetterHoe_Ramp", "BetterHoe_Smooth", "raise_v2", "BetterHoe_Lower", "BetterHoe_ResetHeight",
            "path_v2", "paved_road_v2", "BetterHoe_Cultivate", "BetterHoe_ResetPaint",
        }, pieces.Select(prefab => prefab.name));
        foreach (GameObject prefab in pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            Assert.True(piece.m_resources.Length == 0 && piece.m_craftingStation == null, prefab.name + " isn't free");
            Assert.True(TestGame.Player.SelectPiece(prefab.name), "can't select " + prefab.name);
        }
    }

    [Fact]
    public void HeightIconsAreDrawnFromTheRaiseIcon()
    {
        Texture2D raise = Icon("raise_v2");
        Texture2D lower = Icon("BetterHoe_Lower");
        Texture2D reset = Icon("BetterHoe_ResetHeight");
        int size = raise.height;
        int dirtTop = Mathf.RoundToInt(size * 0.45f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Assert.Equal(raise.GetPixel(x, size - 1 - y), lower.GetPixel(x, y));
                Color pixel = reset.GetPixel(x, y);
                Assert.True(y < dirtTop ? pixel == raise.GetPixel(x, y) : pixel.a == 0f || Same(pixel, Mark), $"reset height at {x}, {y}");
            }
        }
        // The reset arrow's arc, left of its centre, is in the arrow's colour; inside the slope and
        // the bump, where the vanilla icons are empty, in the dirt's colour; the ramp's arrow and
        // the wave in the arrow's.
        Assert.True(Same(Pixel(reset, 0.35f, 0.73f), Mark));
        Texture2D ramp = Icon("BetterHoe_Ramp");
        Texture2D smooth = Icon("BetterHoe_Smooth");
        Assert.True(Same(Pixel(ramp, 0.83f, 0.44f), Dirt) && Same(Pixel(smooth, 0.5f, 0.47f), Dirt));
        foreach (Texture2D icon in new[] { ramp, smooth })
        {
            Assert.Contains(Enumerable.Range(0, size * size).Select(index => icon.GetPixel(index % size, index / size)),
                pixel => pixel.a == 1f && Same(pixel, Mark));
        }
    }

    [Fact]
    public void CopyIsHeldBackWhileLevelIsSelected()
    {
        GameObject wall = World.Build("woodwall", TestGame.Ground(70f, -70f));
        // A built piece that the hoe's table holds, so the game's copy has something to select.
        wall.name = "raise_v2(Clone)";
        try
        {
            AimAtWallWith("mud_road_v2", wall);
            Assert.Equal("mud_road_v2", TestGame.Player.m_buildPieces.GetSelectedPiece().name);
            AimAtWallWith("path_v2", wall);
            Assert.Equal("raise_v2", TestGame.Player.m_buildPieces.GetSelectedPiece().name);
        }
        finally
        {
            Object.Destroy(wall);
        }
    }

    // Selects the piece, aims at the wall's middle and clicks the middle button, which copies.
    private static void AimAtWallWith(string piece, GameObject wall)
    {
        Assert.True(TestGame.Player.SelectPiece(piece));
        TestGame.Player.AimAt(wall.transform.position + Vector3.up);
        TestGame.Frames(2);
        TestGame.Press(KeyCode.Mouse2);
    }

    private static Texture2D Icon(string piece)
        => TestGame.Player.m_buildPieces.m_pieces.Find(prefab => prefab.name == piece).GetComponent<Piece>().m_icon.texture;

    // The pixel at those fractions of the icon's width and height.
    private static Color Pixel(Texture2D icon, float x, float y) => icon.GetPixel((int)(x * icon.width), (int)(y * icon.height));

    private static bool Same(Color one, Color other)
        => Mathf.Abs(one.r - other.r) < 0.01f && Mathf.Abs(one.g - other.g) < 0.01f && Mathf.Abs(one.b - other.b) < 0.01f;
}
