/*
 * Job 12, the hammer add-on's selection, which the tests load: Alt clicks on a selected piece mark
 * or unmark the ground under it, and the ground grid's step follows the hammer's snap, with a snap of
 * 0 drawn as the 0.5 m grid. Without the add-on the bridge answers as if nothing were selected. The
 * walls stand in the west zone at x -88, z -20 and -40; Level changes the ground at x -70, z 10.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BetterHammer.Api;
using BetterHoe.Core;
using BetterHoe.Terrain;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class HammerSelectionTests
{
    public HammerSelectionTests() => TestGame.Begin();

    private static int GridVertices => World.Find("BetterHoe_Grid").GetComponent<MeshFilter>().sharedMesh.vertexCount;

    [Fact]
    public void AltClicksOnASelectedPieceMarkAndUnmarkItsFootprint()
    {
        Piece wall = World.Build("woodwall", TestGame.Ground(-88f, -20f)).GetComponent<Piece>();
        BetterHammerApi.Select(wall);
        try
        {
            TestGame.AimWith("raise_v2", -88f, -24f);
            TestGame.Player.transform.position = TestGame.Ground(-88f, -24f);
            TestGame.Player.AimAt(new Vector3(-88f, wall.transform.position.y + 1f, -20.25f));
            TestGame.Frames(2);
            Assert.Equal(Time.frameCount, BetterHammerApi.ShownOnFrame);

            TestGame.Press(KeyCode.Mouse2, KeyCode.LeftAlt);
            Assert.Equal("4 cells marked under the selection", TestGame.LastMessage);
            Assert.True(MarkedRegion.Contains(-89, -21) && MarkedRegion.Contains(-88, -20));
            TestGame.Press(KeyCode.Mouse1, KeyCode.LeftAlt);
            Assert.Equal("4 cells unmarked under the selection", TestGame.LastMessage);
            Assert.True(MarkedRegion.IsEmpty);
            Assert.False(Hud.IsPieceSelectionVisible());
        }
        finally
        {
            BetterHammerApi.ClearSelection();
        }
    }

    [Fact]
    public void GroundGridStepFollowsTheHammersSnap()
    {
        TestGame.AimWith("raise_v2", -88f, -30f);
        int halfMetre = GridVertices;
        BetterHammerApi.GridSnap = 0.25f;
        try
        {
            TestGame.Frames(2);
            // Forty more lines each way, each of 21 points with two vertices.
            Assert.Equal(halfMetre + 2 * 40 * 21 * 2, GridVertices);
        }
        finally
        {
            BetterHammerApi.GridSnap = 0.5f;
        }
    }

    [Fact]
    public void AnAddOnSnapOfZeroDrawsTheHalfMetreGridAndLeavesLevelUnrounded()
    {
        TestGame.AimWith("mud_road_v2", -70f, 10f);
        int halfMetre = GridVertices;
        float aimed = TestGame.Height(-70f, 10f);
        BetterHammerApi.GridSnap = 0f;
        try
        {
            TestGame.Frames(2);
            Assert.True(World.Find("BetterHoe_Grid").activeSelf);
            Assert.Equal(halfMetre, GridVertices);
            Input.Hold(KeyCode.LeftShift);
            TestGame.Use("mud_road_v2", -70f, 10f);
            Assert.Equal(aimed, TestGame.Height(-70f, 10f), 3);
        }
        finally
        {
            BetterHammerApi.GridSnap = 0.5f;
        }
    }

    [Fact]
    public void WithoutTheAddOnTheBridgeAnswersAsIfNothingWereSelected()
    {
        // The bridge looks for the add-on once a run, so a second copy of the mod looks while the
        // loader lists none.
        Chainloader.PluginInfos.Remove(HammerBridge.BetterHammerGuid, out PluginInfo hammer);
        try
        {
            using var copy = new SecondCopy();
            const string bridge = "BetterHoe.Core.HammerBridge";
            Piece piece = World.Build("woodwall", TestGame.Ground(-88f, -40f)).GetComponent<Piece>();
            BetterHammerApi.Select(piece);
            Assert.Empty((List<Piece>)copy.Call(bridge, "Selection"));
            Assert.False((bool)copy.Call(bridge, "IsSelected", piece));
            Assert.Null(copy.Call(bridge, "GridSnapDistance"));
            copy.Call(bridge, "ShowSelection");
            // Without the add-on nothing asks it to show the selection.
            Assert.NotEqual(Time.frameCount, BetterHammerApi.ShownOnFrame);
        }
        finally
        {
            BetterHammerApi.ClearSelection();
            Chainloader.PluginInfos[HammerBridge.BetterHammerGuid] = hammer;
        }
    }
}
