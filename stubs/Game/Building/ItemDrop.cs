// Stand-in for the game's ItemDrop class: an item lying in the world, with its ItemData (stack,
// durability, the prefab it drops as) and the SharedData of all items of its kind.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Misc, Tool }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public float GetMaxDurability() { return m_shared.m_maxDurability; }
        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
    }

    public ItemData m_itemData = new ItemData();

    // The item data (copied with the object) remembers the prefab it came from.
    void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }
}
