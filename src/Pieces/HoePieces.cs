/*
 * Adds six hoe pieces through Jotunn and arranges them in the vanilla hoe menu. Register
 * subscribes two events. AddPieces runs once the vanilla prefabs exist: it makes some vanilla
 * ground pieces free of station and cost, then clones vanilla hoe prefabs into the new pieces.
 * OrderPieces runs after pieces are registered and moves each new piece next to a related vanilla
 * or added one. The name constants are shared with the rest of the program to recognise these
 * pieces.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BetterHoe.Pieces
{
    internal static class HoePieces
    {
        public const string LowerName = "BetterHoe_Lower";
        public const string RampName = "BetterHoe_Ramp";
        public const string ResetHeightName = "BetterHoe_ResetHeight";
        public const string ResetPaintName = "BetterHoe_ResetPaint";
        public const string CultivateName = "BetterHoe_Cultivate";
        public const string SmoothName = "BetterHoe_Smooth";

        /// <summary>Vanilla table that holds the hoe pieces.</summary>
        private const string HoeTable = "_HoePieceTable";

        // Vanilla hoe pieces.
        private const string LevelPrefab = "mud_road_v2";
        private const string RaisePrefab = "raise_v2";
        private const string PathPrefab = "path_v2";
        private const string PavedPrefab = "paved_road_v2";
        private const string ReplantPrefab = "replant_v2";
        private const string CultivatePrefab = "cultivate_v2";

        /// <summary>
        /// Adds the extra hoe pieces once the vanilla prefabs are available, and orders them in
        /// the hoe's piece table once pieces are registered.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            PieceManager.OnPiecesRegistered += OrderPieces;
        }

        private static void AddPieces()
        {
            // Unsubscribes itself, so the pieces are added only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            // The vanilla ground pieces need no crafting station.
            foreach (string baseName in new[] { LevelPrefab, RaisePrefab, PathPrefab, PavedPrefab })
            {
                // A vanilla prefab that cannot be found is skipped, leaving the other changes in
                // effect.
                Piece basePiece = PrefabManager.Instance.GetPrefab(baseName)?.GetComponent<Piece>();
                if (basePiece == null)
                {
                    continue;
                }
                basePiece.m_craftingStation = null;
                if (baseName == LevelPrefab || baseName == RaisePrefab)
                {
                    // Levelling and raising cost nothing.
                    basePiece.m_resources = Array.Empty<Piece.Requirement>();
                }
            }

            // Icons for the height pieces are derived from the raise piece's icon.
            Sprite raiseIcon = PrefabManager.Instance.GetPrefab(RaisePrefab)?.GetComponent<Piece>()?.m_icon;
            // Each new piece clones the vanilla prefab named second. Without the raise icon, every
            // custom icon is null.
            AddPiece(RampName, LevelPrefab,
                     "$betterhoe_piece_ramp", "$betterhoe_piece_ramp_description",
                     raiseIcon != null ? IconMaker.Ramp(raiseIcon) : null);
            AddPiece(SmoothName, LevelPrefab,
                     "$betterhoe_piece_smooth", "$betterhoe_piece_smooth_description",
                     raiseIcon != null ? IconMaker.Smooth(raiseIcon) : null);
            AddPiece(LowerName, RaisePrefab,
                     "$betterhoe_piece_lower", "$betterhoe_piece_lower_description",
                     raiseIcon != null ? IconMaker.FlipVertically(raiseIcon) : null);
            AddPiece(ResetHeightName, LevelPrefab,
                     "$betterhoe_piece_reset_height", "$betterhoe_piece_reset_height_description",
                     raiseIcon != null ? IconMaker.ResetArrow(raiseIcon) : null);
            // No custom icon for these two.
            AddPiece(CultivateName, CultivatePrefab,
                     "$betterhoe_piece_cultivate", "$betterhoe_piece_cultivate_description",
                     null);
            AddPiece(ResetPaintName, ReplantPrefab,
                     "$betterhoe_piece_reset_paint", "$betterhoe_piece_reset_paint_description",
                     null);
        }

        private static void AddPiece(string name, string baseName, string displayName,
                                     string description, Sprite icon)
        {
            // CustomPiece builds the new prefab from baseName and places it in the hoe's table
            // under the given localization keys.
            var piece = new CustomPiece(name, baseName, new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = HoeTable,
                Icon = icon
            });
            // Every added piece is free and needs no crafting station, whatever its base piece
            // required.
            piece.Piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.Piece.m_craftingStation = null;
            piece.Piece.m_groundPiece = true;
            // Every piece here can be placed on ground that is not cultivated.
            piece.Piece.m_cultivatedGroundOnly = false;
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Moves each added piece right after the piece it belongs with in the hoe's table.
        /// </summary>
        private static void OrderPieces()
        {
            // Nothing is reordered when the hoe table cannot be found.
            PieceTable table = PieceManager.Instance.GetPieceTable(HoeTable);
            if (table == null)
            {
                return;
            }
            // Order matters, because later anchors are pieces moved earlier. The result is level,
            // ramp, smooth; raise, lower, reset height; and paved, cultivate, reset paint.
            MoveAfter(table.m_pieces, RampName, LevelPrefab);
            MoveAfter(table.m_pieces, SmoothName, RampName);
            MoveAfter(table.m_pieces, LowerName, RaisePrefab);
            MoveAfter(table.m_pieces, ResetHeightName, LowerName);
            MoveAfter(table.m_pieces, CultivateName, PavedPrefab);
            MoveAfter(table.m_pieces, ResetPaintName, CultivateName);
        }

        private static void MoveAfter(List<GameObject> pieces, string name, string anchorName)
        {
            // Only the first piece with this name is moved. If it is absent, the list is
            // unchanged.
            int index = pieces.FindIndex(p => p != null && p.name == name);
            if (index < 0)
            {
                return;
            }
            GameObject piece = pieces[index];
            // The piece is removed before the anchor is looked up, so the insert position counts
            // the shortened list. For [A, P, B], moving P after B gives [A, B] with the anchor at
            // 1, and then [A, B, P].
            pieces.RemoveAt(index);

            // If the anchor is missing entirely, falling back to the end keeps the piece visible
            // rather than vanishing from the menu.
            int anchor = pieces.FindIndex(p => p != null && p.name == anchorName);
            // Running the ordering again leaves the list unchanged, since the piece is put back
            // right after the same anchor.
            pieces.Insert(anchor < 0 ? pieces.Count : anchor + 1, piece);
        }
    }
}
