/*
 * Job 14, the terrain's RPCs: the hoe's edits and undos take effect on the terrain's owner only.
 * Then their rules: TerrainEdits packing an area across a zone border onto each zone, and
 * TerrainRpc refusing other versions and holding a vertex within MaxLevelDelta. The ground they
 * change lies at 32, -78, at 20, -78 and at 0, -88.
 */
using System.Collections.Generic;
using BetterHoe.History;
using BetterHoe.Terrain;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class TerrainRpcTests
{
    public TerrainRpcTests() => TestGame.Begin();

    /// <summary>
    /// Finds the heightmap under the ground at x, z and creates its terrain compiler if it has
    /// none, so the tests can read its level deltas.
    /// </summary>
    private static TerrainComp Compiler(float x, float z) => Heightmap.FindHeightmap(TestGame.Ground(x, z)).GetAndCreateTerrainCompiler();

    /// <summary>The compiler's array index of the vertex at x, z.</summary>
    private static int Index(TerrainComp compiler, int x, int z)
    {
        compiler.m_hmap.WorldToVertex(new Vector3(x, 0f, z), out int column, out int row);
        // The compiler's arrays run row by row, with m_pitch vertices to a row.
        return row * compiler.m_pitch + column;
    }

    [Fact]
    public void OnlyTheTerrainsOwnerAppliesEditsAndRestores()
    {
        ZNetView view = Compiler(20, -78).m_nview;
        float height = TestGame.Height(20, -78);
        try
        {
            // With the terrain not owned here, the use leaves the height unchanged.
            view.Owned = false;
            TestGame.Use("raise_v2", 20, -78);
            Assert.Equal(height, TestGame.Height(20, -78));
            view.Owned = true;
            // The aim from Use is still on that ground, so a plain click repeats the raise, and
            // this time it is applied.
            TestGame.Press(KeyCode.Mouse0);
            Assert.Equal(height + 0.5f, TestGame.Height(20, -78), 3);
            view.Owned = false;
            // The undo, sent while not the owner, leaves the raise in place.
            TestGame.Press(UndoHistory.UndoKey.Key, KeyCode.LeftControl);
            Assert.Equal(height + 0.5f, TestGame.Height(20, -78), 3);
        }
        finally
        {
            view.Owned = true;
        }
    }

    [Fact]
    public void EditsAcrossAZoneBorderGoToEachZoneAndBorderVerticesToBoth()
    {
        TerrainComp west = Compiler(31, -78);
        TerrainComp east = Compiler(33, -78);
        // x 32 is the border between the two zones, so both compilers hold a vertex there; their
        // deltas are read before the edit.
        float westBorder = west.m_levelDelta[Index(west, 32, -78)];
        float eastBorder = east.m_levelDelta[Index(east, 32, -78)];
        float[] heights = new float[5];
        var edits = new TerrainEdits();
        for (int x = 30; x <= 34; x++)
        {
            heights[x - 30] = TestGame.Height(x, -78);
            edits.AddHeight(x, -78, 1f);
        }
        edits.Paint(30f, -79f, 34f, -77f, Heightmap.m_paintMaskPaved);
        var snapshots = new List<TerrainSnapshot>();
        // The send returns one snapshot for each zone it changed: the west and the east.
        Assert.True(edits.Send(new Vector3(32f, 0f, -78f), 3f, snapshots));
        Assert.Equal(2, snapshots.Count);
        for (int x = 30; x <= 34; x++)
        {
            Assert.Equal(heights[x - 30] + 1f, TestGame.Height(x, -78), 3);
        }
        // The border vertex rises by 1 in both zones, so the two heightmaps still meet.
        Assert.Equal(westBorder + 1f, west.m_levelDelta[Index(west, 32, -78)], 3);
        Assert.Equal(eastBorder + 1f, east.m_levelDelta[Index(east, 32, -78)], 3);
        Assert.Equal(1f, TestGame.Paint(31, -78).b);
        Assert.Equal(1f, TestGame.Paint(33, -78).b);
    }

    [Fact]
    public void OtherVersionsAreRefusedAndALevelStopsAtMaxLevelDelta()
    {
        TerrainComp compiler = Compiler(0, -88);
        // One vertex, raised 20 m by an edit, or put back to its natural height by a restore.
        ZPackage Package(int version, bool restore)
        {
            var package = new ZPackage();
            package.Write(version);
            package.Write(new Vector3(0f, 0f, -88f));
            package.Write(1f);
            package.Write(1);
            package.Write(Index(compiler, 0, -88));
            // A restore writes false and two zeros where an edit writes the Add mode, the 20 m
            // rise and 1.
            if (restore)
            {
                package.Write(false);
                package.Write(0f);
                package.Write(0f);
            }
            else
            {
                package.Write((byte)HeightMode.Add);
                package.Write(20f);
                package.Write(1f);
            }
            package.Write(0);
            return package;
        }
        TerrainHeights.TryGet(0, -88, out float height, out float natural);
        // A package from the version before TerrainRpc.Version is dropped, and the height does not
        // change.
        TerrainRpc.Send(compiler, Package(TerrainRpc.Version - 1, restore: false));
        Assert.Equal(height, TestGame.Height(0, -88));
        TerrainRpc.Send(compiler, Package(TerrainRpc.Version, restore: false));
        // The 20 m rise stops at MaxLevelDelta above the natural height.
        Assert.Equal(natural + TerrainRpc.MaxLevelDelta, TestGame.Height(0, -88), 3);
        TerrainRpc.SendRestore(compiler, Package(TerrainRpc.Version - 1, restore: true));
        Assert.Equal(natural + TerrainRpc.MaxLevelDelta, TestGame.Height(0, -88), 3);
        // With the current version the restore puts the vertex back to its natural height.
        TerrainRpc.SendRestore(compiler, Package(TerrainRpc.Version, restore: true));
        Assert.Equal(natural, TestGame.Height(0, -88), 3);
    }
}
