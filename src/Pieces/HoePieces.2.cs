using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BetterHoe.Pieces
{
    /// <summary>
    /// Adds the hoe's extra terrain pieces, frees some vanilla ones, and orders them in the hoe's
    /// piece table.
    /// </summary>
    internal static class HoePieces
    {
        public const string LowerName = "BetterHoe_Lower";
        public const string RampName = "BetterHoe_Ramp";
        public const string ResetHeightName = "BetterHoe_ResetHeight";
        public const string ResetPaintName = "BetterHoe_ResetPaint";
        public const string CultivateName = "BetterHoe_Cultivate";

        private const string HoeTable = "_HoePieceTable";
        private const string LevelPrefab = "mud_road_v2";
        private const string RaisePrefab = "raise_v2";
        private const string PathPrefab = "path_v2";
        private const string PavedPrefab = "paved_road_v2";
        private const string ReplantPrefab = "replant_v2";
        private const string CultivatePrefab = "cultivate_v2";

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            PieceManager.OnPiecesRegistered += OrderPieces;
        }

        private static void AddPieces()
        {
            // Unsubscribing first means the pieces are added only the first time the event fires.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            foreach (var name in new[] { LevelPrefab, RaisePrefab, PathPrefab, PavedPrefab })
            {
                var source = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Piece>();
                if (source == null)
                    continue;
                // Vanilla level, raise, path and paved pieces no longer need a crafting station;
                // level and raise also cost nothing.
                source.m_craftingStation = null;
                if (name == LevelPrefab || name == RaisePrefab)
                    source.m_resources = Array.Empty<Piece.Requirement>();
            }

            var raise = PrefabManager.Instance.GetPrefab(RaisePrefab)?.GetComponent<Piece>()?.m_icon;
            // All three derived icons come from the raise icon; without it, these pieces get no
            // icon of their own.
            AddPiece(RampName, LevelPrefab, "$betterhoe_piece_ramp", "$betterhoe_piece_ramp_description", raise != null ? IconMaker.Ramp(raise) : null);
            AddPiece(LowerName, RaisePrefab, "$betterhoe_piece_lower", "$betterhoe_piece_lower_description", raise != null ? IconMaker.FlipVertically(raise) : null);
            AddPiece(ResetHeightName, LevelPrefab, "$betterhoe_piece_reset_height", "$betterhoe_piece_reset_height_description", raise != null ? IconMaker.ResetArrow(raise) : null);
            AddPiece(CultivateName, CultivatePrefab, "$betterhoe_piece_cultivate", "$betterhoe_piece_cultivate_description", null);
            AddPiece(ResetPaintName, ReplantPrefab, "$betterhoe_piece_reset_paint", "$betterhoe_piece_reset_paint_description", null);
        }

        private static void AddPiece(string name, string baseName, string displayName, string description, Sprite icon)
        {
            var piece = new CustomPiece(name, baseName, new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = HoeTable,
                Icon = icon
            });
            // Free, needs no station, and works on any ground, not only cultivated ground.
            piece.Piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.Piece.m_craftingStation = null;
            piece.Piece.m_groundPiece = true;
            piece.Piece.m_cultivatedGroundOnly = false;
            PieceManager.Instance.AddPiece(piece);
        }

        // Puts each new piece directly after the piece it belongs to.
        private static void OrderPieces()
        {
            var table = PieceManager.Instance.GetPieceTable(HoeTable);
            if (table == null)
                return;
            MoveAfter(table.m_pieces, RampName, LevelPrefab);
            MoveAfter(table.m_pieces, LowerName, RaisePrefab);
            // Runs after Lower has been moved, because Lower is the anchor here; ResetPaint
            // likewise needs Cultivate moved first.
            MoveAfter(table.m_pieces, ResetHeightName, LowerName);
            MoveAfter(table.m_pieces, CultivateName, PavedPrefab);
            MoveAfter(table.m_pieces, ResetPaintName, CultivateName);
        }

        private static void MoveAfter(List<GameObject> pieces, string name, string anchorName)
        {
            // A missing piece leaves the list untouched.
            var from = pieces.FindIndex(p => p != null && p.name == name);
            if (from < 0)
                return;
            var piece = pieces[from];
            pieces.RemoveAt(from);
            // The anchor is looked up after the removal, so its index already allows for the gap.
            var anchor = pieces.FindIndex(p => p != null && p.name == anchorName);
            // A missing anchor puts the piece at the end.
            pieces.Insert(anchor < 0 ? pieces.Count : anchor + 1, piece);
        }
    }
}
