/*
 * Keeps the hoe's terrain changes for undo and redo. Undo entries sit in a list from oldest to
 * newest, capped by the configured size, and redo entries sit on a stack. Record adds an entry and
 * clears the redo stack. UpdateKeys is polled with the player and an access check. A step first
 * finds every compiler and checks access, then captures the current values, restores the snapshots
 * and moves the entry to the other side with the captured values. BindConfig must run first,
 * because the keys and size are unset until it does.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterHoe.Core;
using UnityEngine;

namespace BetterHoe.History;

/// <summary>Undo and redo for the terrain changes the hoe has made.</summary>
internal static class UndoHistory
{
    /// <summary>
    /// NameToken is a localisation token for the change's name. Vertices goes to the access check.
    /// Restore holds one snapshot per compiler touched.
    /// </summary>
    private sealed class Entry
    {
        public string NameToken;
        public Vector3 Center;
        public float Radius;
        public List<(int compilerInstance, int index)> Vertices;
        public List<TerrainSnapshot> Restore;
    }

    /// <summary>
    /// A linked list lets the newest entry be taken from the end and the oldest dropped from the
    /// front.
    /// </summary>
    private static readonly LinkedList<Entry> Undos = new();
    private static readonly Stack<Entry> Redos = new();
    private static ConfigEntry<int> _size;

    internal static KeyBinding UndoKey { get; private set; }
    internal static KeyBinding RedoKey { get; private set; }

    internal static bool CanUndo => Undos.Count > 0;
    internal static bool CanRedo => Redos.Count > 0;

    public static void BindConfig(ConfigFile config)
    {
        UndoKey = KeyBinding.Bind(config, "Keybinds", "Undo", KeyCode.Z, KeyModifier.Ctrl,
            "Undoes the last terrain change made with the hoe.");
        RedoKey = KeyBinding.Bind(config, "Keybinds", "Redo", KeyCode.Y, KeyModifier.Ctrl,
            "Redoes the last terrain change you undid.");
        _size = config.Bind("Undo", "History Size", 50, new ConfigDescription(
            "How many terrain changes can be undone.", new AcceptableValueRange<int>(1, 500)));
    }

    public static void Reset()
    {
        Undos.Clear();
        Redos.Clear();
    }

    /// <summary>Remembers a change so it can be undone. Does nothing if there is nothing to restore.</summary>
    public static void Record(string nameToken, Vector3 center, float radius,
        List<(int compilerInstance, int index)> vertices, List<TerrainSnapshot> before)
    {
        // With nothing to restore, nothing is recorded and the redo stack is left as it was.
        if (before.Count == 0) return;

        // The snapshot list is copied, while the vertex list is stored by reference.
        Undos.AddLast(new Entry
        {
            NameToken = nameToken,
            Center = center,
            Radius = radius,
            Vertices = vertices,
            Restore = before.ToList()
        });
        // A change made once something has been undone starts a new history.
        Redos.Clear();
        // With a size of 50, recording a 51st change drops the oldest one. A lower size set later
        // takes effect at the next Record.
        while (Undos.Count > _size.Value)
            Undos.RemoveFirst();
    }

    public static void UpdateKeys(Player player, System.Func<Player, List<(int, int)>, bool> checkAccess)
    {
        // Undo is checked first, so it wins when both bindings are down.
        if (UndoKey.IsDown())
            Step(player, undo: true, checkAccess);
        else if (RedoKey.IsDown())
            Step(player, undo: false, checkAccess);
    }

    private static void Step(Player player, bool undo, System.Func<Player, List<(int, int)>, bool> checkAccess)
    {
        if (undo ? Undos.Count == 0 : Redos.Count == 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, undo ? "$betterhoe_undo_nothing" : "$betterhoe_redo_nothing");
            return;
        }

        var entry = undo ? Undos.Last.Value : Redos.Peek();
        // Make sure everything can be done before anything is, so a change is not half undone.
        var compilers = new List<TerrainComp>();
        foreach (var snapshot in entry.Restore)
        {
            var compiler = snapshot.FindCompiler();
            if (compiler == null)
            {
                player.Message(MessageHud.MessageType.Center, "$betterhoe_undo_too_far");
                return;
            }

            compilers.Add(compiler);
        }

        // A failed access check returns without a message here and leaves both stacks unchanged.
        if (!checkAccess(player, entry.Vertices)) return;

        // All current values are captured before any snapshot is restored, so each captured
        // snapshot holds the state from before this step.
        var current = new List<TerrainSnapshot>();
        for (var i = 0; i < entry.Restore.Count; i++)
            current.Add(entry.Restore[i].CaptureCurrent(compilers[i]));
        for (var i = 0; i < entry.Restore.Count; i++)
            entry.Restore[i].Restore(compilers[i], entry.Center, entry.Radius);

        // The values just replaced are what a later redo or undo of this entry puts back.
        entry.Restore = current;
        if (undo)
        {
            Undos.RemoveLast();
            Redos.Push(entry);
        }
        else
        {
            Redos.Pop();
            Undos.AddLast(entry);
        }

        player.Message(MessageHud.MessageType.TopLeft,
            Localization.instance.Localize(undo ? "$betterhoe_undone" : "$betterhoe_redone",
                Localization.instance.Localize(entry.NameToken)));
    }
}
