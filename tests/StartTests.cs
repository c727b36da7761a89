/*
 * Job 1, the start: the plugin as the loader starts it.
 */
using System.IO;
using BetterHoe.Core;
using Xunit;

[Collection("Game")]
public sealed class StartTests
{
    public StartTests() => TestGame.Begin();

    [Fact]
    public void PluginBindsItsConfigAppliesItsPatchesAndRegistersItsPiecesButtonAndTexts()
    {
        // The old config names only "No Such Feature" as disabled, so every named patch stays on
        // and the start log has no "is off" line.
        Assert.True(SafePatcher.ModEnabled);
        Assert.True(SafePatcher.IsOn("Key hints") && SafePatcher.IsOn("Hoe menu title") && SafePatcher.IsOn("Combos skip debug keys"));
        Assert.DoesNotContain("is off", TestGame.StartLog);
        string saved = File.ReadAllText(TestGame.Plugin.Config.ConfigFilePath);
        Assert.Contains("Equip Hoe = N", saved);
        Assert.Contains("History Size = 50", saved);
        Assert.Contains("Radius = 10", saved);
        // The ramp piece joins the hoe's build pieces, and its text key resolves through
        // Localization.
        Assert.Contains(ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces,
            prefab => prefab.name == "BetterHoe_Ramp");
        Assert.Equal("Ramp", Localization.instance.Localize("$betterhoe_tool_ramp"));
    }
}
