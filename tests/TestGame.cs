/*
 * The one stand-in game all tests play in. The mod's patches and static state are process-wide, so
 * the world, the hammer add-on and the mod load once per run, the way the host example loads them,
 * from a config file in the old format (to be moved on load). Begin puts the player back into a
 * known state before each test: no key held, the hoe in hand, the tools' settings at their
 * defaults, and nothing marked, held or recorded.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BetterHammer;
using BetterHoe;
using BetterHoe.Equip;
using BetterHoe.Terrain;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[CollectionDefinition("Game", DisableParallelization = true)]
public sealed class GameCollection
{
}

internal static class TestGame
{
    public static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "betterhoe-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>What the loader and the mod printed while the mod started.</summary>
    public static readonly string StartLog;

    public static readonly BaseUnityPlugin Plugin;

    static TestGame()
    {
        Directory.CreateDirectory(ConfigDirectory);
        // Saved by an older version: the shortcut with its modifier in one value, and the ramp's
        // own blend.
        File.WriteAllText(Path.Combine(ConfigDirectory, BetterHoePlugin.Guid + ".cfg"),
            "[Keybinds]\nRedo = U + RightControl\n\n[Ramp]\nEdge Blend = 3\n\n[Debug]\nDisabledFeatures = No Such Feature\n");
        World.Create(3, (x, z) => 30f + 2f * Mathf.Sin(x / 9f) + 1.5f * Mathf.Cos(z / 7f));
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try
        {
            Chainloader.LoadPlugin(typeof(BetterHammerPlugin), ConfigDirectory);
            Plugin = Chainloader.LoadPlugin(typeof(BetterHoePlugin), ConfigDirectory);
            GUIManager.Instance.CreateCustomGUI();
            PrefabManager.Instance.InvokeVanillaPrefabsAvailable();
        }
        finally
        {
            System.Console.SetOut(console);
        }
        StartLog = log.ToString();
    }

    public static Player Player => Player.m_localPlayer;

    /// <summary>The setting under that section and key, as the mod bound it.</summary>
    public static ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), "");

    public static void Begin()
    {
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            Input.Release(key);
        }
        Setting<int>("Area", "Width").Value = 4;
        Setting<int>("Area", "Length").Value = 4;
        Setting<float>("Area", "Height Step").Value = 0.5f;
        Setting<float>("Area", "Edge Blend").Value = 2f;
        Setting<BrushSize>("Area", "Brush").Value = BrushSize.Area;
        Setting<bool>("Area", "Keep Ground Paint").Value = false;
        Setting<bool>("Area", "Use With Vanilla Tools").Value = true;
        Player.m_debugMode = false;
        // With no player the tools drop the height lock, the ramp start, the undo history and the
        // marked region.
        AreaTool.Update(null);
        Frames(2);
        if (!ReferenceEquals(Player.GetRightItem(), PhantomHoe.Item))
        {
            Press(KeyCode.N);
        }
        Player.Messages.Clear();
    }

    public static void Frames(int count = 1)
    {
        for (int frame = 0; frame < count; frame++)
        {
            Engine.RunFrame();
        }
    }

    /// <summary>Presses a key for one frame while the given modifiers are held, then lets them go.</summary>
    public static void Press(KeyCode key, params KeyCode[] modifiers)
    {
        foreach (KeyCode modifier in modifiers)
        {
            Input.Hold(modifier);
        }
        Input.Press(key);
        Frames();
        foreach (KeyCode modifier in modifiers)
        {
            Input.Release(modifier);
        }
        Frames();
    }

    /// <summary>Selects a hoe piece and aims at the ground at x, z, for two frames so the aim reaches the tools.</summary>
    public static void AimWith(string piece, float x, float z)
    {
        Assert.True(Player.SelectPiece(piece), "can't select " + piece);
        Player.AimAt(Ground(x, z));
        Frames(2);
    }

    /// <summary>Aims the piece at x, z and clicks it there once.</summary>
    public static void Use(string piece, float x, float z)
    {
        AimWith(piece, x, z);
        Press(KeyCode.Mouse0);
    }

    /// <summary>The text of the last message the player got.</summary>
    public static string LastMessage => Player.Messages[Player.Messages.Count - 1].Text;

    public static Vector3 Ground(float x, float z)
    {
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height);
        return new Vector3(x, height, z);
    }

    public static float Height(float x, float z) => Ground(x, z).y;

    public static Color Paint(float x, float z)
    {
        Vector3 point = Ground(x, z);
        return Heightmap.FindHeightmap(point).GetPaint(point);
    }
}
