/*
 * Job 2, feature safety. Each test loads a second copy of the mod beside the one the loader
 * started, with its own static state and its own Harmony, and applies its patches through
 * SafePatcher.PatchAll, so features can be turned off there without turning them off for the
 * other tests. A missing game member is played by a prefix that throws where the game would.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterHoe;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class FeatureSafetyTests
{
    public FeatureSafetyTests() => TestGame.Begin();

    [Fact]
    public void DisabledFeaturesTurnsNamedFeaturesOffAndWarnsOfUnknownNames()
    {
        using var copy = new SecondCopy();
        copy.PatchAll("[Debug]\nDisabledFeatures = key HINTS, , Nope\n");
        Assert.True(copy.ModEnabled);
        Assert.False(copy.IsOn("Key hints"));
        Assert.True(copy.IsOn("Hoe menu title"));
        Assert.Contains("there is no feature called \"Nope\"", copy.Log);
        Assert.Contains("Feature \"Key hints\" is off: turned off in the config.", copy.Log);
    }

    [Fact]
    public void FeatureMeetingAMissingMemberGoesOffAloneAndIsUnpatched()
    {
        using var copy = new SecondCopy();
        copy.PatchAll("");
        copy.ThrowFrom("BetterHoe.UI.HoeKeyHints", "AfterUpdateHints", new MissingMethodException("KeyHints", "m_gone"));
        // Swallowed by the guard, so the game's own call goes on.
        KeyHints.instance.UpdateHints();
        Assert.False(copy.IsOn("Key hints"));
        Assert.True(copy.IsOn("Hoe menu title") && copy.ModEnabled);
        Assert.Contains("Feature \"Key hints\" is off: MissingMethodException", copy.Log);
        // The unpatch waits for the next frame.
        Assert.True(copy.Patches(typeof(KeyHints).GetMethod("UpdateHints")));
        TestGame.Frames();
        Assert.False(copy.Patches(typeof(KeyHints).GetMethod("UpdateHints")));
        Assert.True(copy.Patches(typeof(BuildUi).GetMethod("UpdateTagButtons")));
    }

    [Fact]
    public void CoreCodeMeetingAMissingMemberTurnsTheWholeModOff()
    {
        using var copy = new SecondCopy();
        copy.PatchAll("");
        copy.ThrowFrom("BetterHoe.Terrain.AreaTool", "TryPlace", new MissingFieldException("Piece", "m_gone"));
        TestGame.Player.TryPlacePiece(null);
        Assert.False(copy.ModEnabled);
        Assert.False(copy.IsOn("Hoe menu title"));
        Assert.Contains("The mod is off: MissingFieldException", copy.Log);
        TestGame.Frames();
        Assert.False(copy.Patches(typeof(Player).GetMethod("TryPlacePiece")));
        // The mod the loader started is untouched.
        Assert.True(BetterHoe.Core.SafePatcher.ModEnabled);
    }
}

/// <summary>
/// A second copy of the mod, with static state of its own, beside the one the loader started.
/// </summary>
internal sealed class SecondCopy : IDisposable
{
    private readonly Assembly _mod;
    private readonly Harmony _harmony = new Harmony("tests.secondcopy");
    private readonly Harmony _faults = new Harmony("tests.faults");
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = System.Console.Out;

    public SecondCopy()
    {
        // Harmony tells patch methods apart by their module's id and token, so each copy gets a
        // module id of its own; otherwise unpatching one copy would unpatch the others too.
        Assembly first = typeof(BetterHoePlugin).Assembly;
        byte[] image = File.ReadAllBytes(first.Location);
        byte[] id = first.ManifestModule.ModuleVersionId.ToByteArray();
        byte[] newId = Guid.NewGuid().ToByteArray();
        for (int at = 0; at <= image.Length - id.Length; at++)
        {
            if (image.AsSpan(at, id.Length).SequenceEqual(id))
            {
                newId.CopyTo(image, at);
            }
        }
        _mod = new AssemblyLoadContext(null).LoadFromStream(new MemoryStream(image));
        System.Console.SetOut(_log);
    }

    /// <summary>Applies the copy's patches with a config file of that text.</summary>
    public void PatchAll(string config)
    {
        string path = Path.Combine(TestGame.ConfigDirectory, Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, config);
        Patcher("PatchAll", _harmony, new ConfigFile(path, true), new ManualLogSource("Second"));
    }

    public string Log => _log.ToString();

    public bool ModEnabled => (bool)Patcher("get_ModEnabled");

    public bool IsOn(string feature) => (bool)Patcher("IsOn", feature);

    public bool Patches(MethodBase original)
    {
        var info = Harmony.GetPatchInfo(original);
        return info != null && info.Owners.Contains(_harmony.Id);
    }

    public void ThrowFrom(string type, string method, Exception exception)
    {
        _thrown = exception;
        _faults.Patch(AccessTools.Method(_mod.GetType(type), method),
            prefix: new HarmonyMethod(typeof(SecondCopy), nameof(Throw)));
    }

    private static Exception _thrown;

    private static void Throw() => throw _thrown;

    /// <summary>Calls a static method of one of the copy's classes.</summary>
    public object Call(string type, string method, params object[] arguments)
        => AccessTools.Method(_mod.GetType(type), method).Invoke(null, arguments);

    private object Patcher(string method, params object[] arguments) => Call("BetterHoe.Core.SafePatcher", method, arguments);

    public void Dispose()
    {
        System.Console.SetOut(_console);
        _faults.UnpatchAll(_faults.Id);
        _harmony.UnpatchAll(_harmony.Id);
    }
}
