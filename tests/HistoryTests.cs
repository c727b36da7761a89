/*
 * Job 13, undo and redo of the hoe's terrain changes, then the rules of the history: its size cap
 * and its all-or-nothing step. The ground they change lies along z -88, at x -85, -65 and 32.
 */
using System.Linq;
using BetterHoe.History;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class HistoryTests
{
    public HistoryTests() => TestGame.Begin();

    private static void Undo() => TestGame.Press(UndoHistory.UndoKey.Key, KeyCode.LeftControl);

    private static void Redo() => TestGame.Press(UndoHistory.RedoKey.Key, KeyCode.LeftControl);

    [Fact]
    public void UndoPutsHeightsAndPaintBackAndRedoChangesThemAgain()
    {
        float height = TestGame.Height(-85, -88);
        Color paint = TestGame.Paint(-85, -88);
        TestGame.Use("raise_v2", -85, -88);
        float raised = TestGame.Height(-85, -88);
        Color painted = TestGame.Paint(-85, -88);
        Assert.Equal(height + 0.5f, raised, 3);
        Undo();
        Assert.Equal(height, TestGame.Height(-85, -88));
        Assert.Equal(paint, TestGame.Paint(-85, -88));
        Redo();
        Assert.Equal(raised, TestGame.Height(-85, -88));
        Assert.Equal(painted, TestGame.Paint(-85, -88));
    }

    [Fact]
    public void HistoryKeepsOnlyTheConfiguredNumberOfChanges()
    {
        var size = TestGame.Setting<int>("Undo", "History Size");
        size.Value = 2;
        try
        {
            float height = TestGame.Height(-65, -88);
            for (int use = 0; use < 3; use++)
            {
                TestGame.Use("BetterHoe_Lower", -65, -88);
            }
            Undo();
            Undo();
            Undo();
            Assert.Equal(height - 0.5f, TestGame.Height(-65, -88), 3);
            Assert.Equal(Localization.instance.Localize("$betterhoe_undo_nothing"), TestGame.Player.Messages.Last().Text);
        }
        finally
        {
            size.Value = 50;
        }
    }

    [Fact]
    public void AStepRefusedOnOneZoneRestoresNoZone()
    {
        // The area straddles the border at x 32, so its change holds a snapshot of each zone; the
        // ward covers one eased vertex of the eastern zone only.
        float west = TestGame.Height(31, -88);
        float east = TestGame.Height(33, -88);
        TestGame.Use("raise_v2", 32, -88);
        PrivateArea ward = World.AddPrivateArea(TestGame.Ground(35, -88), 0.5f);
        try
        {
            Undo();
            Assert.Equal(west + 0.5f, TestGame.Height(31, -88), 3);
            Assert.Equal(east + 0.5f, TestGame.Height(33, -88), 3);
            Assert.Equal(Localization.instance.Localize("$msg_privatezone"), TestGame.Player.Messages.Last().Text);
        }
        finally
        {
            Object.Destroy(ward.gameObject);
        }
        Undo();
        Assert.Equal(west, TestGame.Height(31, -88), 3);
        Assert.Equal(east, TestGame.Height(33, -88), 3);
    }
}
