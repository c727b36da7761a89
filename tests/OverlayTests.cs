/*
 * Job 15, the grid overlay, read from its three layers' meshes: the ground grid with its chunk
 * lines, the previews of the area, the marked region and the ramp with their ease, and the wall
 * grid while Shift is held. Nothing here changes the ground; it aims around x 40 to 52, z 44 to 52,
 * and the wall stands in the east zone at x 88, z 20.
 */
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class OverlayTests
{
    public OverlayTests() => TestGame.Begin();

    private static GameObject Layer(string name) => World.Find(name);

    private static Mesh LayerMesh(string name) => Layer(name).GetComponent<MeshFilter>().sharedMesh;

    [Fact]
    public void GridWithChunkLinesAndThePreviewsOfAreaRegionAndRampFollowTheAim()
    {
        TestGame.AimWith("raise_v2", 48f, 48f);
        Assert.True(Layer("BetterHoe_Grid").activeSelf && Layer("BetterHoe_Area").activeSelf);
        int plain = LayerMesh("BetterHoe_Grid").vertexCount;
        // The border between two zones at x 32 lies within reach of x 40: one line of 21 points more.
        TestGame.AimWith("raise_v2", 40f, 48f);
        Assert.Equal(plain + 21 * 2, LayerMesh("BetterHoe_Grid").vertexCount);
        // The 4 x 4 m area from x 38 to 42, with the ground easing into it a metre and more beyond.
        Bounds area = LayerMesh("BetterHoe_Area").bounds;
        Assert.InRange(area.min.x, 35.5f, 37.5f);
        Assert.InRange(area.max.x, 42.5f, 44.5f);

        TestGame.Press(KeyCode.Mouse2, KeyCode.LeftAlt);
        TestGame.AimWith("raise_v2", 48f, 48f);
        Bounds region = LayerMesh("BetterHoe_Area").bounds;
        Assert.InRange(region.min.x, 35.5f, 37.5f);
        Assert.InRange(region.max.x, 49.9f, 50.5f);

        TestGame.Use("BetterHoe_Ramp", 44f, 48f);
        TestGame.AimWith("BetterHoe_Ramp", 52f, 48f);
        Mesh ramp = LayerMesh("BetterHoe_Area");
        Assert.InRange(ramp.bounds.min.x, 43.5f, 44.5f);
        Assert.InRange(ramp.bounds.max.x, 51.5f, 52.5f);
        // Width 4, from z 46 to 50, and the band where the ground eases in 2 m on either side.
        Assert.Contains(ramp.vertices, vertex => vertex.z > 50.3f && vertex.z < 51.7f);
        Assert.Contains(ramp.vertices, vertex => vertex.z > 44.3f && vertex.z < 45.7f);
    }

    [Fact]
    public void AreaPreviewHasTheEaseBandOnlyWithAnEdgeBlend()
    {
        TestGame.Setting<float>("Area", "Edge Blend").Value = 0f;
        TestGame.AimWith("raise_v2", 48f, 44f);
        Bounds area = LayerMesh("BetterHoe_Area").bounds;
        Assert.InRange(area.min.x, 45.8f, 46f);
        Assert.InRange(area.max.x, 50f, 50.2f);
    }

    [Fact]
    public void WallGridShowsOnAFaceOnlyWhileShiftIsHeld()
    {
        GameObject wall = World.Build("woodwall", TestGame.Ground(88f, 20f));
        TestGame.AimWith("raise_v2", 88f, 16f);
        TestGame.Player.transform.position = TestGame.Ground(88f, 16f);
        TestGame.Player.AimAt(new Vector3(88f, wall.transform.position.y + 1f, 19.75f));
        TestGame.Frames(2);
        Assert.False(Layer("BetterHoe_Wall")?.activeSelf ?? false);

        Input.Hold(KeyCode.LeftShift);
        TestGame.Frames(2);
        Assert.True(Layer("BetterHoe_Wall").activeSelf);
        // Flat on the face, across the grid's reach along it and up it.
        Bounds face = LayerMesh("BetterHoe_Wall").bounds;
        Assert.True(face.size.z < 0.2f && face.size.x > 15f && face.size.y > 15f);
        // The ground is no face: aiming at it hides the wall grid.
        TestGame.Player.AimAt(TestGame.Ground(88f, 17f));
        TestGame.Frames(2);
        Assert.False(Layer("BetterHoe_Wall").activeSelf);

        TestGame.Player.AimAt(new Vector3(88f, wall.transform.position.y + 1f, 19.75f));
        TestGame.Frames(2);
        Assert.True(Layer("BetterHoe_Wall").activeSelf);
        Input.Release(KeyCode.LeftShift);
        TestGame.Frames(2);
        Assert.False(Layer("BetterHoe_Wall").activeSelf);
    }
}
