/*
 * Jobs 17 and 18, what the hud shows for the hoe: its own key hint rows beside the vanilla build
 * hints, which it relabels or hides and puts back once the hoe is away, and the hoe menu's title in
 * place of the tabs.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class HintsTests
{
    public HintsTests() => TestGame.Begin();

    [Fact]
    public void HoeShowsItsRowsAndRelabelsOrHidesVanillaOnesUntilItIsPutAway()
    {
        TestGame.AimWith("mud_road_v2", -70f, -70f);
        Assert.Equal("Level", Caption("Place"));
        Assert.False(Row("Copy").activeSelf);
        GameObject ours = World.Find("BetterHoe_KeyHints");
        Assert.True(ours.activeInHierarchy);
        Assert.Contains(ours.GetComponentsInChildren<CanvasGroup>().Where(row => row.alpha > 0f),
            row => row.GetComponentsInChildren<TextMeshProUGUI>().Any(text => text.text == "Width / grid"));

        TestGame.Press(KeyCode.N);
        Assert.Equal("Place", Caption("Place"));
        Assert.True(Row("Copy").activeSelf);
        Assert.False(ours.activeSelf);
    }

    [Fact]
    public void HoeMenuShowsItsTitleInPlaceOfTheTabsAndOtherTablesDont()
    {
        GameObject title = World.Find("BetterHoe_MenuTitle");
        Assert.True(title.activeSelf);
        Assert.Equal("Hoe", title.GetComponent<TextMeshProUGUI>().text);
        Assert.False(World.Find("InputHelp").activeSelf);

        Player player = TestGame.Player;
        PieceTable hoe = player.m_buildPieces;
        player.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        TestGame.Frames();
        Object.Destroy(player.m_buildPieces.gameObject);
        player.m_buildPieces = hoe;
        Assert.False(title.activeSelf);
        Assert.True(World.Find("InputHelp").activeSelf);
    }

    private static GameObject Row(string name) => KeyHints.instance.m_buildHints.transform.Find("Keyboard/" + name).gameObject;

    private static string Caption(string row) => Row(row).transform.Find("Text").GetComponent<TextMeshProUGUI>().text;
}
