/*
 * Stand-in for the optional hammer add-on (norvedor.betterhammer): its plugin and the selection
 * API that the hoe mod finds by reflection in the plugin's assembly. The host or a test selects
 * pieces and sets the grid snap in place of the player's hammer.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace BetterHammer
{
    [BepInPlugin("norvedor.betterhammer", "Better Hammer", "1.0.0")]
    public sealed class BetterHammerPlugin : BaseUnityPlugin
    {
    }
}

namespace BetterHammer.Api
{
    public static class BetterHammerApi
    {
        private static readonly List<Piece> Selected = new List<Piece>();

        /// <summary>Stand-in only: the hammer's grid snap in metres.</summary>
        public static float GridSnap { get; set; } = 0.5f;

        /// <summary>Stand-in only: the frame on which the selection was last shown, or -1.</summary>
        public static int ShownOnFrame { get; private set; } = -1;

        /// <summary>A copy, so the caller can't change the selection.</summary>
        public static List<Piece> Selection() => new List<Piece>(Selected);

        public static bool IsSelected(Piece piece) => Selected.Contains(piece);

        /// <summary>Keeps the selection highlighted this frame.</summary>
        public static void ShowSelection()
        {
            ShownOnFrame = Time.frameCount;
        }

        public static float GridSnapDistance() => GridSnap;

        /// <summary>Stand-in only: selects a piece, as a hammer click would.</summary>
        public static void Select(Piece piece)
        {
            if (!Selected.Contains(piece))
            {
                Selected.Add(piece);
            }
        }

        /// <summary>Stand-in only: clears the selection.</summary>
        public static void ClearSelection()
        {
            Selected.Clear();
        }
    }
}
