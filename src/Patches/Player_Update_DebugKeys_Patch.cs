/*
 * Turns debug mode off for one Player.Update of the local player while any key combination is
 * down, and turns it back on afterwards.
 */
using BetterHoe.Core;
using HarmonyLib;

namespace BetterHoe.Patches;

/// <summary>
/// Turns debug mode off during the local player's update while one of the mod's key combinations is
/// held, so the game's debug keys do not also react to it.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
[Feature(Feature)]
internal static class Player_Update_DebugKeys_Patch
{
    public const string Feature = "Combos skip debug keys";

    /// <summary>
    /// Switches debug mode off for this update when it is on and the local player holds a combination.
    /// </summary>
    static void Prefix(Player __instance, out bool __state)
    {
        // The state is true only when this patch itself turned debug mode off, so the finalizer
        // never turns on a mode that was already off.
        __state = Player.m_debugMode && __instance == Player.m_localPlayer && KeyBinding.AnyComboDown();
        if (__state) Player.m_debugMode = false;
    }

    /// <summary>
    /// Switches debug mode back on if the prefix turned it off.
    /// </summary>
    static void Finalizer(bool __state)
    {
        // A Harmony finalizer runs even when the original method throws, so debug mode is restored
        // either way.
        if (__state) Player.m_debugMode = true;
    }
}
