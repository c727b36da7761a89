/*
 * Stand-in for the game's items and build pieces: ItemDrop with its item data, the player's
 * Inventory, the piece tables and pieces the hoe builds, and the two prefab registries, ObjectDB
 * (items) and ZNetScene (every prefab), which fill themselves from the world's prefabs as they wake.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public float m_maxDurability = 100f;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }

    public ItemData m_itemData = new ItemData();
}

[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>The build tables of the tools in the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_allowAltGroundPlacement;
    public EffectList m_placeEffect = new EffectList();
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_hideAdvancedMenu;
    /// <summary>Index into m_pieces of the piece the player builds.</summary>
    public int m_selectedPiece;

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] != null
            ? m_pieces[m_selectedPiece].GetComponent<Piece>()
            : null;
    }
}

public partial class CraftingStation : MonoBehaviour
{
}

/// <summary>Sounds and particles; the stand-in plays none.</summary>
[Serializable]
public partial class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot)
    {
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // Unlike the game's ObjectDB, whose item list is set on its prefab, this stub fills the
        // list from the world's prefabs when it wakes. A prefab added to World.Prefabs after that
        // is never found by name or hash.
        m_items.AddRange(World.Prefabs.FindAll(prefab => prefab.GetComponent<ItemDrop>() != null));
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // Likewise, this stub takes every prefab the world holds at wake, so a prefab made later
        // is missing from GetPrefab.
        m_prefabs.AddRange(World.Prefabs);
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}
