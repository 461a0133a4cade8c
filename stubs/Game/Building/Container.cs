// Stand-in for the game's Container class: a chest's inventory; a chest placed by a player is
// open to that player only.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public Piece m_piece;
    public Inventory m_inventory;

    void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() { return m_inventory; }

    bool CheckAccess(long playerID)
    {
        return m_piece == null || !m_piece.IsPlacedByPlayer() || m_piece.GetCreator() == playerID;
    }
}
