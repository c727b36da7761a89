/*
 * Job 11, the marked region: Alt+Middle-Click marks, Alt+Right-Click unmarks, the size limit, the
 * clear and restore key, the brush sizes, and one use changing the whole region. Then the rules
 * it rests on: MarkedRegion's cropping, rows and restore, and ChunkParts.Around. The tests mark
 * and change ground in the north-west zone, around x -80 to -58, z 78 to 82.
 */
using BepInEx.Configuration;
using BetterHoe.Terrain;
using UnityEngine;
using Xunit;

/// <summary>
/// Joins the "Game" collection, whose definition turns off parallel runs, because every test here
/// plays in the one shared world and the mod's static state.
/// </summary>
[Collection("Game")]
public sealed class RegionTests
{
    /// <summary>
    /// Begin sets a 4 x 4 m area and a 0.5 m height step and drops any marked region, which the
    /// counts of 16 cells and the 0.5 m rises below rely on.
    /// </summary>
    public RegionTests() => TestGame.Begin();

    /// <summary>Marks (middle) or unmarks (right) the 4 x 4 m area around x, z with Alt held.</summary>
    private static void AltClick(KeyCode button, float x, float z)
    {
        TestGame.Player.AimAt(TestGame.Ground(x, z));
        // Waits two frames so the tools see the new aim before the click.
        TestGame.Frames(2);
        // Alt is held only for the click's frame and then let go, so the next call starts with no
        // modifier.
        TestGame.Press(button, KeyCode.LeftAlt);
    }

    [Fact]
    public void AltClicksMarkAndUnmarkAndOneUseRaisesTheWholeRegion()
    {
        TestGame.AimWith("raise_v2", -80f, 80f);
        AltClick(KeyCode.Mouse2, -80f, 80f);
        AltClick(KeyCode.Mouse2, -70f, 80f);
        AltClick(KeyCode.Mouse2, -60f, 80f);
        AltClick(KeyCode.Mouse1, -60f, 80f);
        // Each mark adds 16 cells, so three marks give 48, and the right click at -60 takes its 16
        // away again, leaving 32.
        Assert.Equal(32, MarkedRegion.CellCount);
        // The right click only unmarked: Alt keeps the build menu shut.
        Assert.False(Hud.IsPieceSelectionVisible());
        // The ground at -75 lies in the gap between the areas around -80 and -70, and -60 was
        // unmarked, so both heights must stay put.
        float first = TestGame.Height(-80f, 80f), second = TestGame.Height(-70f, 80f);
        float unmarked = TestGame.Height(-60f, 80f), between = TestGame.Height(-75f, 80f);

        // One click aimed at the first area raises every marked cell, including those around -70
        // that the aim never touched.
        TestGame.Use("raise_v2", -80f, 80f);

        Assert.Equal(first + 0.5f, TestGame.Height(-80f, 80f), 2);
        Assert.Equal(second + 0.5f, TestGame.Height(-70f, 80f), 2);
        Assert.Equal(unmarked, TestGame.Height(-60f, 80f), 3);
        Assert.Equal(between, TestGame.Height(-75f, 80f), 3);
    }

    [Fact]
    public void MarkingPastTheSizeLimitIsCroppedOrRefusedWithAWarning()
    {
        ConfigEntry<int> limit = TestGame.Setting<int>("Server", "Max Region Size");
        limit.Value = 8;
        try
        {
            TestGame.AimWith("raise_v2", -80f, 80f);
            AltClick(KeyCode.Mouse2, -80f, 80f);
            Assert.Empty(TestGame.Player.Messages);
            // The mark around -60 would stretch the region from -82 to -58, which is 24 m, so it
            // is refused whole: the count stays at 16.
            AltClick(KeyCode.Mouse2, -60f, 80f);
            Assert.Equal(16, MarkedRegion.CellCount);
            Assert.Equal("Marked ground too big: at most 8 m across", TestGame.LastMessage);
            // Half of this one lies within 8 m of the far side of the region.
            AltClick(KeyCode.Mouse2, -74f, 80f);
            // Of the mark from -76 to -72, only -76 to -74 lies within 8 m of the edge at -82, so
            // 2 x 4 = 8 cells join the 16.
            Assert.Equal(24, MarkedRegion.CellCount);
            Assert.Equal(new Area(-82, 78, 8, 4), MarkedRegion.Bounds);
        }
        finally
        {
            // Begin does not reset this setting, so it goes back to 64 even when an assert fails.
            limit.Value = 64;
        }
    }

    [Fact]
    public void ClearKeyUnmarksTheRegionAndThenBringsItBack()
    {
        TestGame.AimWith("raise_v2", -80f, 80f);
        AltClick(KeyCode.Mouse2, -80f, 80f);
        TestGame.Press(KeyCode.Backspace);
        Assert.True(MarkedRegion.IsEmpty);
        Assert.Equal("Marked ground cleared", TestGame.LastMessage);
        // The same key on an empty region brings back the cells it remembered.
        TestGame.Press(KeyCode.Backspace);
        Assert.Equal(16, MarkedRegion.CellCount);
        Assert.Equal("16 cells marked again", TestGame.LastMessage);
    }

    [Fact]
    public void BrushKeyCyclesThroughTheChunkPartsThatAMarkCovers()
    {
        TestGame.AimWith("raise_v2", -80f, 80f);
        // Each larger part contains the one before, so the count after each mark is just that
        // part's size.
        foreach ((string name, int cells) in new[] { ("Quarter chunk", 32 * 32), ("Half chunk", 32 * 64), ("Whole chunk", 64 * 64) })
        {
            TestGame.Press(KeyCode.Y);
            Assert.Equal("Brush: " + name, TestGame.LastMessage);
            AltClick(KeyCode.Mouse2, -80f, 80f);
            Assert.Equal(cells, MarkedRegion.CellCount);
        }
        Assert.Equal(new Area(-96, 32, 64, 64), MarkedRegion.Bounds);
        // After the whole chunk the key wraps round to the plain area brush.
        TestGame.Press(KeyCode.Y);
        Assert.Equal("Brush: Width x Length", TestGame.LastMessage);
    }

    [Fact]
    public void AllowedPartReachingPastBothSidesKeepsTheGrowthOnTheLowSide()
    {
        MarkedRegion.Mark(new Area(0, 0, 64, 64), 128);
        // The asked-for area runs from -50 to 150, past both sides; with a limit of 100 the kept
        // part ends at the region's right edge, 64, and reaches back to -36.
        Assert.Equal(new Area(-36, 0, 100, 64), MarkedRegion.AllowedPart(new Area(-50, 0, 200, 64), 100));
    }

    [Fact]
    public void RowsAreTheRunsOfEachRowUpToTheRightEdge()
    {
        MarkedRegion.MarkCells(new[] { (2, 0), (3, 0), (5, 0), (2, 1) }, 64, out bool fits);
        Assert.True(fits);
        // Row 0 holds a run from 2 to 3 and a lone cell at 5, and row 1 a lone cell at 2; runs
        // come out row by row, left to right, each one cell high.
        Assert.Equal(new[] { new Area(2, 0, 2, 1), new Area(5, 0, 1, 1), new Area(2, 1, 1, 1) }, MarkedRegion.Rows());
    }

    [Fact]
    public void RestoreKeepsItsCellsThroughASecondClearAndComesOnlyIntoAnEmptyRegion()
    {
        MarkedRegion.Mark(new Area(0, 0, 4, 4), 64);
        MarkedRegion.Clear();
        // Clearing what is already empty keeps the remembered cells.
        MarkedRegion.Clear();
        Assert.True(MarkedRegion.CanRestore);
        // The new mark leaves the region not empty, so Restore adds nothing and returns 0.
        MarkedRegion.Mark(new Area(8, 0, 4, 4), 64);
        Assert.Equal(0, MarkedRegion.Restore());
        // Reset drops both the region and the remembered cells.
        MarkedRegion.Reset();
        Assert.True(MarkedRegion.IsEmpty);
        Assert.False(MarkedRegion.CanRestore);
    }

    [Fact]
    public void ChunkPartsAroundTheAimFollowTheZonesAndTheCamera()
    {
        Vector3 aim = new Vector3(100f, 0f, 10f);
        // The chunk result shows the aim lies in ground from 96 to 160 in x and -32 to 32 in z; a
        // quarter is the 32 m square of it that holds the aim.
        Assert.Equal(new Area(96, 0, 32, 32), ChunkParts.Around(aim, BrushSize.QuarterChunk, Vector3.forward));
        // A half chunk runs the full 64 m along the camera's direction: over z when facing
        // forward, over x when facing right.
        Assert.Equal(new Area(96, -32, 32, 64), ChunkParts.Around(aim, BrushSize.HalfChunk, Vector3.forward));
        Assert.Equal(new Area(96, 0, 64, 32), ChunkParts.Around(aim, BrushSize.HalfChunk, Vector3.right));
        Assert.Equal(new Area(96, -32, 64, 64), ChunkParts.Around(aim, BrushSize.Chunk, Vector3.forward));
        // Negative coordinates round down too, so -10, -10 falls in the quarter from -32 to 0.
        Assert.Equal(new Area(-32, -32, 32, 32), ChunkParts.Around(new Vector3(-10f, 0f, -10f), BrushSize.QuarterChunk, Vector3.forward));
    }
}
