/*
 * Job 10, the ramp: a first click holds the start, a second builds the ramp, a too short one is
 * refused and a right click cancels, with the build menu held back meanwhile. Then the rule the
 * ramp's ground rests on, RampShape.WeightAt. The ramp is built in the south-east zone, along
 * z -83 from x 70 to 78.
 */
using BetterHoe.Terrain;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class RampTests
{
    public RampTests() => TestGame.Begin();

    private static void ClickAt(KeyCode button, float x, float z)
    {
        TestGame.AimWith("BetterHoe_Ramp", x, z);
        TestGame.Press(button);
    }

    [Fact]
    public void TwoClicksBuildTheRampAfterATooShortOneIsRefusedAndARightClickCancels()
    {
        float start = TestGame.Height(70f, -83f), end = TestGame.Height(78f, -83f), middle = TestGame.Height(74f, -83f);
        ClickAt(KeyCode.Mouse0, 70f, -83f);
        Assert.Equal("Ramp start set: now use it at the end", TestGame.LastMessage);
        ClickAt(KeyCode.Mouse0, 70.3f, -83f);
        Assert.Equal("Ramp too short", TestGame.LastMessage);
        ClickAt(KeyCode.Mouse1, 74f, -83f);
        Assert.Equal("Ramp cancelled", TestGame.LastMessage);
        // The right click went to the ramp alone, not to the build menu.
        Assert.False(Hud.IsPieceSelectionVisible());
        Assert.Equal(middle, TestGame.Height(74f, -83f), 3);

        ClickAt(KeyCode.Mouse0, 70f, -83f);
        Assert.Equal("Ramp start set: now use it at the end", TestGame.LastMessage);
        ClickAt(KeyCode.Mouse0, 78f, -83f);

        Assert.Equal((start + end) / 2f, TestGame.Height(74f, -83f), 2);
        Assert.Equal(start + (end - start) * 0.75f, TestGame.Height(76f, -82f), 2);
        Assert.False(AreaTool.RampStarted);
    }

    [Fact]
    public void WeightAtIsFullAcrossTheWidthEasesOverTheBlendAndStopsAtTheEnds()
    {
        var ramp = new RampShape(new Vector3(0f, 0f, 0f), new Vector3(10f, 5f, 0f), 4f, 2f);
        Assert.Equal(1f, ramp.WeightAt(5f, 2f, out float height));
        Assert.Equal(2.5f, height);
        Assert.Equal(0.5f, ramp.WeightAt(5f, -3f, out _), 3);
        Assert.Equal(0f, ramp.WeightAt(5f, 4f, out _));
        // Past an end there is no weight, and the height is the nearer end's.
        Assert.Equal(0f, ramp.WeightAt(12f, 0f, out height));
        Assert.Equal(5f, height);
    }
}
