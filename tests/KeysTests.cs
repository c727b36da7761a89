/*
 * Jobs 3 and 20, the shortcuts: a plain key gives way to a modifier shortcut on the same key, old
 * shortcut and blend values move to their new entries, and a combo doesn't reach the game's debug
 * keys. Then the rules KeyBinding rests on: which binding accepts a key, and how old values move.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BetterHoe.Core;
using BetterHoe.History;
using BetterHoe.Terrain;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class KeysTests
{
    public KeysTests() => TestGame.Begin();

    [Fact]
    public void PlainKeyGivesWayToACtrlComboAndOldValuesMoveToTheirNewEntries()
    {
        string saved = File.ReadAllText(TestGame.Plugin.Config.ConfigFilePath);
        Assert.Contains("Redo = U", saved);
        Assert.Contains("Redo Modifier = Ctrl", saved);
        Assert.DoesNotContain("[Ramp]", saved);
        var keepPaint = TestGame.Setting<bool>("Area", "Keep Ground Paint");
        TestGame.AimWith("mud_road_v2", -70f, 70f);

        TestGame.Press(KeyCode.Z, KeyCode.LeftControl);
        Assert.False(keepPaint.Value);
        TestGame.Press(KeyCode.Z);
        Assert.True(keepPaint.Value);
    }

    [Fact]
    public void ComboSkipsTheGamesDebugKeysWhileThePlainKeyStillReachesThem()
    {
        Player player = TestGame.Player;
        bool fly = player.m_debugFly;
        Player.m_debugMode = true;

        TestGame.Press(KeyCode.Z, KeyCode.LeftControl);
        Assert.Equal(fly, player.m_debugFly);
        Assert.True(Player.m_debugMode);
        TestGame.Press(KeyCode.Z);
        Assert.NotEqual(fly, player.m_debugFly);
        player.m_debugFly = fly;
    }

    [Fact]
    public void ModifierShortcutWantsItsModifierAndOnlyTakesItsOwnKeyFromPlainOnes()
    {
        Assert.False(UndoHistory.UndoKey.Accepts());
        Input.Hold(KeyCode.RightControl);
        Assert.True(UndoHistory.UndoKey.Accepts());
        Assert.True(AreaTool.ClearRegionKey.Accepts());
        Input.Release(KeyCode.RightControl);
        // Another modifier than the combo's leaves the plain key on the combo's key alone.
        Input.Hold(KeyCode.LeftShift);
        Assert.True(AreaTool.KeepPaintKey.Accepts());
        Input.Release(KeyCode.LeftShift);

        KeyBinding unbound = KeyBinding.Bind(Config(""), "Keybinds", "Unbound", KeyCode.None, KeyModifier.None, "");
        Input.Hold(KeyCode.None);
        Assert.False(unbound.IsDown() || unbound.IsHeld());
        Input.Release(KeyCode.None);
    }

    [Fact]
    public void OldKeyPlusModifierValuesMoveToKeyAndModifierEntries()
    {
        ConfigFile config = Config("[Keybinds]\nOld = F9 + LeftShift\nCurrent = F10\nKept = F11 + LeftAlt\nKept Modifier = Ctrl\n"
            + "Several = F12 + LeftShift + LeftAlt + Tab\nLower = y\n");

        KeyBinding old = KeyBinding.Bind(config, "Keybinds", "Old", KeyCode.A, KeyModifier.None, "");
        Assert.Equal((KeyCode.F9, KeyModifier.Shift), (old.Key, old.Modifier));
        KeyBinding current = KeyBinding.Bind(config, "Keybinds", "Current", KeyCode.A, KeyModifier.Ctrl, "");
        Assert.Equal((KeyCode.F10, KeyModifier.Ctrl), (current.Key, current.Modifier));
        KeyBinding kept = KeyBinding.Bind(config, "Keybinds", "Kept", KeyCode.A, KeyModifier.None, "");
        Assert.Equal((KeyCode.F11, KeyModifier.Ctrl), (kept.Key, kept.Modifier));
        KeyBinding several = KeyBinding.Bind(config, "Keybinds", "Several", KeyCode.A, KeyModifier.None, "");
        Assert.Equal((KeyCode.F12, KeyModifier.Alt), (several.Key, several.Modifier));
        Assert.Equal(KeyCode.Y, KeyBinding.Bind(config, "Keybinds", "Lower", KeyCode.A, KeyModifier.None, "").Key);
        Assert.Contains("Old Modifier = Shift", File.ReadAllText(config.ConfigFilePath));
    }

    [Fact]
    public void OldRampBlendMovesToTheAreasUnlessTheAreaHasItsOwn()
    {
        ConfigFile moved = Config("[Ramp]\nEdge Blend = 3\n");
        ConfigFile own = Config("[Ramp]\nEdge Blend = 3\n\n[Area]\nEdge Blend = 4\n");
        try
        {
            AreaTool.BindConfig(moved);
            AreaTool.BindConfig(own);
        }
        finally
        {
            // Binding again hands the tools back the plugin's own entries.
            AreaTool.BindConfig(TestGame.Plugin.Config);
        }
        Assert.Equal(3f, moved.Bind("Area", "Edge Blend", 0f, "").Value);
        Assert.Equal(4f, own.Bind("Area", "Edge Blend", 0f, "").Value);
        Assert.DoesNotContain("[Ramp]", File.ReadAllText(own.ConfigFilePath));
    }

    // A config file of its own in a fresh folder, holding the given text.
    private static ConfigFile Config(string text)
    {
        string path = Path.Combine(TestGame.ConfigDirectory, Guid.NewGuid().ToString("N"), "keys.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return new ConfigFile(path, true);
    }
}
