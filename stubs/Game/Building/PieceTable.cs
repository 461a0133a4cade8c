// Stand-in for the game's PieceTable class: a tool's build pieces (the hammer's), sorted into
// the lists per category that the build menu shows, and the selected piece.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.BuildingWorkbench;
    public int[] m_selectedPiece = new int[(int)Piece.PieceCategory.Max];

    // Sorts every piece of the table into its category's list, in table order.
    public void UpdateAvailable()
    {
        m_availablePiecesByCategory = new List<List<Piece>>();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null) m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }

    public List<Piece> GetPiecesInSelectedCategory()
    {
        if (m_availablePiecesByCategory.Count == 0) UpdateAvailable();
        return m_availablePiecesByCategory[(int)m_selectedCategory];
    }

    // The selected entry of the available list, as it was when the list was last made.
    public Piece GetSelectedPiece()
    {
        List<Piece> list = GetPiecesInSelectedCategory();
        int i = m_selectedPiece[(int)m_selectedCategory];
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    // Selects a piece of the table (stub-only form): its category and its place in that list.
    public bool SetSelected(Piece piece)
    {
        UpdateAvailable();
        if (piece == null) return false;
        int i = m_availablePiecesByCategory[(int)piece.m_category].IndexOf(piece);
        if (i < 0) return false;
        m_selectedCategory = piece.m_category;
        m_selectedPiece[(int)m_selectedCategory] = i;
        return true;
    }
}
