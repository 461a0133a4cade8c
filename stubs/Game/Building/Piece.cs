// Stand-in for the game's Piece class: a building piece's name, category, costs and creator,
// the list of placed pieces, its snap points and dropping its costs when it goes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture, Max }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public long m_creator;
    bool m_registered;

    // Prefabs under the hidden prefab holder are not placed pieces.
    public void Awake()
    {
        m_registered = gameObject.activeInHierarchy;
        if (m_registered) s_allPieces.Add(this);
    }

    public void OnDestroy()
    {
        if (m_registered) s_allPieces.Remove(this);
        m_registered = false;
    }

    public long GetCreator() { return m_creator; }
    public void SetCreator(long uid) { m_creator = uid; }
    public bool IsPlacedByPlayer() { return GetCreator() != 0; }
    public bool CanBeRemoved() { return m_canBeRemoved; }

    // The children tagged as snap points.
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (t.name == "_snappoint" && t.gameObject.CompareTag("snappoint")) points.Add(t);
        }
    }

    // The snap points of placed pieces within radius of a point, with the piece of each.
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece == null || Vector3.Distance(piece.transform.position, point) > radius + 4f) continue;
            int before = points.Count;
            piece.GetSnapPoints(points);
            for (int i = points.Count - 1; i >= before; i--)
                if (Vector3.Distance(points[i].position, point) > radius) points.RemoveAt(i);
            for (int i = before; i < points.Count; i++) pieces.Add(piece);
        }
    }

    // Drops each recoverable requirement as an item lying at the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            GameObject drop = StubWorld.Track(Object.Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity));
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = req.m_amount;
        }
    }
}
