/*
 * Finds the player-placed building pieces linked to a starting piece by touch. BoundsOf gives a
 * piece's world box from its enabled, non-trigger colliders. Connected walks outward
 * breadth-first, probing a box 0.1 larger per side on the piece layers. It is lazy: each piece is
 * yielded once its neighbours are queued into found, so the caller's enumeration drives the walk.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrabeDex
{
    // The pieces connected to one that was hit, by touch: bounds that overlap, plus a margin.
    internal static class Buildings
    {
        internal static Bounds BoundsOf(Piece piece)
        {
            // Starting as a zero-size box at the pivot keeps the transform position inside the
            // result even when no collider qualifies.
            Bounds bounds = new Bounds(piece.transform.position, Vector3.zero);

            foreach (Collider col in piece.GetComponentsInChildren<Collider>())
            {
                if (!col.enabled || col.isTrigger)
                    continue;

                bounds.Encapsulate(col.bounds);
            }

            return bounds;
        }

        internal static IEnumerable<Piece> Connected(Piece start, List<Piece> found, int max = 20000)
        {
            var seen = new HashSet<Piece> { start };

            found.Add(start);

            // OverlapBoxNonAlloc fills at most this many hits per probe; further overlaps in one
            // box are dropped.
            Collider[] hits = new Collider[128];

            // found is also the queue; once it holds max pieces the loop ends, and queued pieces
            // not yet reached are never yielded.
            for (int i = 0; i < found.Count && found.Count < max; i++)
            {
                Piece p = found[i];

                if (p == null)
                    continue;

                Bounds box = BoundsOf(p);
                int count = Physics.OverlapBoxNonAlloc(box.center, box.extents + Vector3.one * 0.1f, hits, Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid"));

                for (int j = 0; j < count; j++)
                {
                    Piece other = hits[j] != null ? hits[j].GetComponentInParent<Piece>() : null;

                    // seen.Add is false for a piece already queued, so each piece enters found
                    // once.
                    if (other != null && other.IsPlacedByPlayer() && seen.Add(other))
                        found.Add(other);
                }

                yield return p;
            }
        }
    }
}
