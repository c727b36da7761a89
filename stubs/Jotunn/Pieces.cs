/*
 * Stand-in for Jotunn's prefab and piece handling: vanilla prefabs by name from the game's
 * ZNetScene and ObjectDB, cloned prefabs for custom pieces, piece tables by name from the items
 * in ObjectDB, and the two events mods hook. The game's world has no loading steps here, so the
 * host says when its databases exist with the stand-in-only
 * PrefabManager.Instance.InvokeVanillaPrefabsAvailable().
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        /// <summary>Inactive parent of the cloned prefabs, so they stay out of the world.</summary>
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired once the game's prefabs can be found by name.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        /// <summary>A copy of the prefab named baseName under the new name.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), _container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>
        /// Stand-in only: the game's world and databases exist. Fires OnVanillaPrefabsAvailable,
        /// then puts the pieces added meanwhile into their tables and fires
        /// PieceManager.OnPiecesRegistered.
        /// </summary>
        public void InvokeVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            PieceManager.Instance.RegisterPieces();
        }
    }

    public sealed class PieceManager
    {
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Fired each time the custom pieces have been put into their tables.</summary>
        public static event Action OnPiecesRegistered;

        /// <summary>The piece goes into its table when the pieces are registered.</summary>
        public void AddPiece(CustomPiece customPiece)
        {
            _pieces.Add(customPiece);
        }

        /// <summary>The build-piece table of an item in ObjectDB, by the table's name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && table.name == name)
                {
                    return table;
                }
            }
            return null;
        }

        internal void RegisterPieces()
        {
            foreach (CustomPiece piece in _pieces)
            {
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table != null && !table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
            }
            OnPiecesRegistered?.Invoke();
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>What a custom piece changes on its clone; unset values keep the base piece's.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        /// <summary>Name of the piece table the piece goes into, e.g. "_HoePieceTable".</summary>
        public string PieceTable { get; set; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A new piece cloned from a vanilla one, with its config applied to the clone.</summary>
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            if (pieceConfig.Name != null)
            {
                Piece.m_name = pieceConfig.Name;
            }
            if (pieceConfig.Description != null)
            {
                Piece.m_description = pieceConfig.Description;
            }
            if (pieceConfig.Icon != null)
            {
                Piece.m_icon = pieceConfig.Icon;
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}
