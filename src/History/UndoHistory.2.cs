using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterHoe.History
{
    internal static class UndoHistory
    {
        /// <summary>
        /// Restore holds the snapshots to apply on the next step; each step swaps in the state it
        /// replaced.
        /// </summary>
        private sealed class Entry
        {
            public string NameToken;
            public Vector3 Center;
            public float Radius;
            public List<(int X, int Z)> Vertices;
            public List<TerrainSnapshot> Restore;
        }

        // A linked list so the oldest entry can be dropped once the size limit is reached.
        private static readonly LinkedList<Entry> Undos = new LinkedList<Entry>();
        /// <summary>
        /// A new record clears this stack.
        /// </summary>
        private static readonly Stack<Entry> Redos = new Stack<Entry>();

        private static ConfigEntry<KeyboardShortcut> _undoKey;
        private static ConfigEntry<KeyboardShortcut> _redoKey;
        private static ConfigEntry<int> _size;

        internal static KeyboardShortcut UndoKey => _undoKey.Value;
        internal static KeyboardShortcut RedoKey => _redoKey.Value;
        internal static bool CanUndo => Undos.Count > 0;
        internal static bool CanRedo => Redos.Count > 0;

        public static void BindConfig(ConfigFile config)
        {
            _undoKey = config.Bind("Keybinds", "Undo", new KeyboardShortcut(KeyCode.Z, new[] { KeyCode.LeftControl }), "Undoes the last terrain change made with the hoe.");
            _redoKey = config.Bind("Keybinds", "Redo", new KeyboardShortcut(KeyCode.Y, new[] { KeyCode.LeftControl }), "Redoes the last terrain change you undid.");
            // Limited to between 1 and 500.
            _size = config.Bind("Undo", "History Size", 50, new ConfigDescription("How many terrain changes can be undone.", new AcceptableValueRange<int>(1, 500)));
        }

        public static void Reset()
        {
            Undos.Clear();
            Redos.Clear();
        }

        public static void Record(string nameToken, Vector3 center, float radius, List<(int X, int Z)> vertices, List<TerrainSnapshot> before)
        {
            // A change with no snapshots adds no step.
            if (before.Count == 0)
                return;
            Undos.AddLast(new Entry { NameToken = nameToken, Center = center, Radius = radius, Vertices = vertices, Restore = before.ToList() });
            // A new change makes the redo steps meaningless.
            Redos.Clear();
            // Drops the oldest steps; a lowered setting takes effect at the next record.
            while (Undos.Count > _size.Value)
                Undos.RemoveFirst();
        }

        public static void UpdateKeys(Player player, Func<Player, List<(int X, int Z)>, bool> checkAccess)
        {
            // If both keys go down in the same frame, undo wins.
            if (IsDown(UndoKey))
                Step(player, undo: true, checkAccess);
            else if (IsDown(RedoKey))
                Step(player, undo: false, checkAccess);
        }

        private static void Step(Player player, bool undo, Func<Player, List<(int X, int Z)>, bool> checkAccess)
        {
            if (undo ? Undos.Count == 0 : Redos.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, undo ? "$betterhoe_undo_nothing" : "$betterhoe_redo_nothing");
                return;
            }

            // The entry is only peeked at here, so a failed check leaves both stacks unchanged.
            var entry = undo ? Undos.Last.Value : Redos.Peek();
            // Everything gets checked before anything is applied: a restore is split by compiler, so a partial
            // restore would otherwise be possible.
            var targets = new List<TerrainComp>();
            foreach (var snapshot in entry.Restore)
            {
                var target = snapshot.FindCompiler();
                if (target == null)
                {
                    player.Message(MessageHud.MessageType.Center, "$betterhoe_undo_too_far");
                    return;
                }
                targets.Add(target);
            }
            // Whoever does the restore must have access to the land.
            if (!checkAccess(player, entry.Vertices))
                return;

            // All current states are captured before any restore, so the entry can be stepped back
            // the other way.
            var counter = new List<TerrainSnapshot>();
            for (var i = 0; i < entry.Restore.Count; i++)
                counter.Add(entry.Restore[i].CaptureCurrent(targets[i]));
            for (var i = 0; i < entry.Restore.Count; i++)
                entry.Restore[i].Restore(targets[i], entry.Center, entry.Radius);

            // The entry now holds the state that was just replaced.
            entry.Restore = counter;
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
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(undo ? "$betterhoe_undone" : "$betterhoe_redone", Localization.instance.Localize(entry.NameToken)));
        }

        private static bool IsDown(KeyboardShortcut shortcut)
        {
            // A main key of None disables the shortcut. Listed modifiers must be held; other held
            // keys are not checked.
            if (shortcut.MainKey == KeyCode.None || !BepInEx.UnityInput.Current.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!BepInEx.UnityInput.Current.GetKey(modifier))
                    return false;
            return true;
        }
    }
}
