/*
 * Jobs 7, 8, 9 and 16, the area tools as the player uses them: shaping, painting, the controls and
 * the readout under the crosshair; then the rules of the edge blend and the smoothing they rest on.
 * The ground they change lies along z -78, from x -85 to 5, and at 42, -66.
 */
using BetterHoe.Terrain;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so facts that share the game never run at
/// once.
/// </summary>
[Collection("Game")]
public sealed class AreaTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so TestGame.Begin runs before each test.
    /// </summary>
    public AreaTests() => TestGame.Begin();

    /// <summary>The paint's colour at x, z; edits leave the mask's alpha as it was.</summary>
    private static void AssertPaint(Color expected, float x, float z)
    {
        Color paint = TestGame.Paint(x, z);
        // The tuples compare the three colour channels at once and exactly, with alpha left out.
        Assert.Equal((expected.r, expected.g, expected.b), (paint.r, paint.g, paint.b));
    }

    [Fact]
    public void ShapingToolsChangeTheAreaAndEaseItsEdge()
    {
        // Heights are read before any edit: -87, -80 is a corner of the area aimed at -85, -78,
        // while -88 lies 1 m past its edge and -90 lies 3 m past it, beyond the blend.
        float corner = TestGame.Height(-87, -80);
        float beside = TestGame.Height(-88, -78);
        float beyond = TestGame.Height(-90, -78);
        float aimed = TestGame.Ground(-85, -78).y;
        TestGame.Use("mud_road_v2", -85, -78);
        Assert.Equal(aimed, TestGame.Height(-87, -80), 3);
        Assert.Equal(aimed, TestGame.Height(-83, -76), 3);
        // One metre out of a 2 m blend moves halfway.
        Assert.Equal((beside + aimed) / 2f, TestGame.Height(-88, -78), 3);
        // No precision argument here, so ground past the blend must keep its height exactly.
        Assert.Equal(beyond, TestGame.Height(-90, -78));
        TestGame.Use("raise_v2", -85, -78);
        // Raise lifts the levelled centre by 0.5 m, and Lower then brings it back to the levelled
        // height.
        Assert.Equal(aimed + 0.5f, TestGame.Height(-85, -78), 3);
        TestGame.Use("BetterHoe_Lower", -85, -78);
        Assert.Equal(aimed, TestGame.Height(-85, -78), 3);
        // Reset Height returns the corner to the height read before the first edit.
        TestGame.Use("BetterHoe_ResetHeight", -85, -78);
        Assert.Equal(corner, TestGame.Height(-87, -80), 3);

        // A small bump, then Smooth over it brings it toward the ground around.
        float ground = TestGame.Height(-70, -78);
        // Width and Length of 1 keep the bump narrow; the Smooth area set to 4 then also covers
        // ground around it.
        TestGame.Setting<int>("Area", "Width").Value = 1;
        TestGame.Setting<int>("Area", "Length").Value = 1;
        TestGame.Use("raise_v2", -70, -78);
        Assert.Equal(ground + 0.5f, TestGame.Height(-70, -78), 3);
        TestGame.Setting<int>("Area", "Width").Value = 4;
        TestGame.Setting<int>("Area", "Length").Value = 4;
        TestGame.Use("BetterHoe_Smooth", -70, -78);
        // Of the 0.5 m bump, between 0.05 and 0.4 m may remain: Smooth must lower it but need not
        // flatten it fully.
        Assert.InRange(TestGame.Height(-70, -78), ground + 0.05f, ground + 0.4f);
    }

    [Fact]
    public void ShapingIsRefusedInNoBuildAndPrivateAreas()
    {
        // The two radius-2 zones sit 15 m apart, and the finally block destroys both even when an
        // assert fails.
        Location location = World.AddNoBuildLocation(TestGame.Ground(-55, -78), 2f);
        PrivateArea ward = World.AddPrivateArea(TestGame.Ground(-40, -78), 2f);
        try
        {
            float before = TestGame.Height(-55, -78);
            TestGame.Use("raise_v2", -55, -78);
            // A refused edit must leave the height exactly as it was, and the player must have
            // been shown the localized refusal.
            Assert.Equal(before, TestGame.Height(-55, -78));
            Assert.Contains(TestGame.Player.Messages, message => message.Text == Localization.instance.Localize("$msg_nobuildzone"));
            before = TestGame.Height(-40, -78);
            TestGame.Use("raise_v2", -40, -78);
            Assert.Equal(before, TestGame.Height(-40, -78));
            Assert.Contains(TestGame.Player.Messages, message => message.Text == Localization.instance.Localize("$msg_privatezone"));
        }
        finally
        {
            Object.Destroy(location.gameObject);
            Object.Destroy(ward.gameObject);
        }
    }

    [Fact]
    public void PaintToolsPaintTheAreaAndKeepGroundPaintLeavesIt()
    {
        // The later checks fall at different points around -25, -78, so each tool shows it paints
        // beyond the aimed point and over the paint before it.
        TestGame.Use("path_v2", -25, -78);
        AssertPaint(Heightmap.m_paintMaskDirt, -25, -78);
        TestGame.Use("paved_road_v2", -25, -78);
        AssertPaint(Heightmap.m_paintMaskPaved, -24, -77);
        TestGame.Use("BetterHoe_Cultivate", -25, -78);
        AssertPaint(Heightmap.m_paintMaskCultivated, -26, -79);
        // Keep Ground Paint, by its key: Level changes the height and leaves the paint.
        float aimed = TestGame.Ground(-25, -78).y;
        // AimWith aims without using the tool; the key press comes before the click that uses
        // Level.
        TestGame.AimWith("mud_road_v2", -25, -78);
        TestGame.Press(KeyCode.Z);
        TestGame.Press(KeyCode.Mouse0);
        // The area's corner at -27, -80 is levelled while the centre keeps the cultivated paint
        // from before.
        Assert.Equal(aimed, TestGame.Height(-27, -80), 3);
        AssertPaint(Heightmap.m_paintMaskCultivated, -25, -78);
        TestGame.Use("BetterHoe_ResetPaint", -25, -78);
        AssertPaint(Heightmap.m_paintMaskNothing, -25, -78);
    }

    [Fact]
    public void ScrollWithModifiersSetsTheAreaWhileTheGameSeesNoScroll()
    {
        // The piece rotation before any scroll, to show that scrolls with modifiers never reach
        // the game.
        int rotation = TestGame.Player.m_placeRotation;
        var radius = TestGame.Setting<int>("Area", "Smoothing Radius");
        var noise = TestGame.Setting<float>("Area", "Smoothing Noise");
        // Holds the modifiers, scrolls one notch up, lets frames run, then releases them.
        void Scroll(params KeyCode[] modifiers)
        {
            foreach (KeyCode modifier in modifiers)
            {
                Input.Hold(modifier);
            }
            Input.Scroll(1f);
            TestGame.Frames();
            foreach (KeyCode modifier in modifiers)
            {
                Input.Release(modifier);
            }
        }
        try
        {
            TestGame.AimWith("BetterHoe_Smooth", -10, -78);
            // Five scrolls with Smooth in hand and one with Raise and Right Alt; together they are
            // expected to leave the six values asserted below.
            Scroll(KeyCode.LeftControl);
            Scroll(KeyCode.LeftShift);
            Scroll(KeyCode.LeftControl, KeyCode.LeftAlt);
            Scroll(KeyCode.LeftAlt);
            Scroll(KeyCode.LeftShift, KeyCode.LeftAlt);
            TestGame.AimWith("raise_v2", -10, -78);
            Scroll(KeyCode.RightAlt);
            Assert.Equal(5, TestGame.Setting<int>("Area", "Width").Value);
            Assert.Equal(5, TestGame.Setting<int>("Area", "Length").Value);
            Assert.Equal(3f, TestGame.Setting<float>("Area", "Edge Blend").Value);
            Assert.Equal(3, radius.Value);
            Assert.Equal(0.1f, noise.Value);
            Assert.Equal(1f, TestGame.Setting<float>("Area", "Height Step").Value);
            Assert.Equal(rotation, TestGame.Player.m_placeRotation);
            // Without a modifier the game's own scroll turns the piece.
            Scroll();
            // A plain scroll adds exactly one to the rotation.
            Assert.Equal(rotation + 1, TestGame.Player.m_placeRotation);
        }
        finally
        {
            // Radius and noise go back to 2 and 0 whether or not the asserts pass.
            radius.Value = 2;
            noise.Value = 0f;
        }
    }

    [Fact]
    public void MiddleClickLocksLevelsHeightAndCtrlRightClickTogglesTheGridForVanillaTools()
    {
        // The ground height at -10, -78, read before locking; Level used later at x 5 must take
        // this height rather than the ground's there.
        float locked = TestGame.Ground(-10, -78).y;
        TestGame.AimWith("mud_road_v2", -10, -78);
        TestGame.Press(KeyCode.Mouse2);
        Assert.True(AreaTool.HeightLocked);
        TestGame.Use("mud_road_v2", 5, -78);
        Assert.Equal(locked, TestGame.Height(5, -78), 3);

        // Ctrl with right click turns the vanilla-tools setting off, which also leaves AreaTool
        // inactive; the second press turns it back on.
        TestGame.Press(KeyCode.Mouse1, KeyCode.LeftControl);
        Assert.False(TestGame.Setting<bool>("Area", "Use With Vanilla Tools").Value);
        Assert.False(AreaTool.Active);
        TestGame.Press(KeyCode.Mouse1, KeyCode.LeftControl);
        Assert.True(AreaTool.Active);
    }

    [Fact]
    public void ReadoutShowsTheToolAndWarnsOfTheLimit()
    {
        // With a 2 m step, Lower's readout shows it as -2 m.
        TestGame.Setting<float>("Area", "Height Step").Value = 2f;
        TestGame.AimWith("BetterHoe_Lower", 42, -66);
        Text readout = World.Find("BetterHoe_Readout").GetComponent<Text>();
        Assert.Equal("Lower ground: 4 x 4 m\nStep -2 m\nEdge blend 2 m", readout.text);
        // Lowered 2 m more, the lowest ground lies over 8 m under the highest: Level, locked to its
        // height there, would pass the limit.
        TestGame.Press(KeyCode.Mouse0);
        TestGame.AimWith("mud_road_v2", 42, -66);
        TestGame.Press(KeyCode.Mouse2);
        TestGame.AimWith("mud_road_v2", 14, -88);
        // The warning ends with a closing rich-text colour tag, so the check matches the text's
        // end as written.
        Assert.EndsWith("Some ground would pass the 8 m limit</color>", readout.text);
    }

    [Fact]
    public void EdgeBlendEasesOutFromTheNearestEdge()
    {
        // The three points lie on a line: full weight inside the core, half at 1 m of a 2 m blend,
        // none at its end; a zero blend gives no weight even inside.
        Assert.Equal(1f, EdgeBlend.Weight(-1f, 2f));
        Assert.Equal(0.5f, EdgeBlend.Weight(1f, 2f));
        Assert.Equal(0f, EdgeBlend.Weight(2f, 2f));
        Assert.Equal(0f, EdgeBlend.Weight(-1f, 0f));
        // A 3 by 3 core of cells around 0, 0, with (1, 1) listed twice, so the band must cope with
        // duplicates.
        var core = new[] { (-1, -1), (-1, 0), (-1, 1), (0, -1), (0, 0), (0, 1), (1, -1), (1, 0), (1, 1), (1, 1) };
        var band = EdgeBlend.Band(core, 2f);
        // (2, 0) is 1 m from the core cell (1, 0), so it gets half weight; (2, 2) is the square
        // root of 2 from (1, 1), its nearest core cell.
        Assert.Equal(0.5f, band[(2, 0)]);
        Assert.Equal(EdgeBlend.Weight(Mathf.Sqrt(2f), 2f), band[(2, 2)]);
        // Core cells are not in the band, and (3, 0), 2 m out, has zero weight and is left out.
        Assert.False(band.ContainsKey((0, 0)) || band.ContainsKey((3, 0)));
        // With no blend the band is empty.
        Assert.Empty(EdgeBlend.Band(core, 0f));
    }

    [Fact]
    public void SmoothingAveragesOnlyKnownHeights()
    {
        // The world ends at x 96: beyond it there is no ground, which must not pull the edge down.
        Smoothing.Prepare(new Area(92, -50, 6, 4), 2, 0f);
        // At x 96, the world's last column, the smoothed height stays within 0.25 m of the ground
        // there.
        Assert.InRange(Smoothing.Height(96, -48, -1f), TestGame.Height(96, -48) - 0.25f, TestGame.Height(96, -48) + 0.25f);
        // Past the end, at x 97, the call gives back its third argument, -1.
        Assert.Equal(-1f, Smoothing.Height(97, -48, -1f));
        Smoothing.Invalidate();
    }
}
