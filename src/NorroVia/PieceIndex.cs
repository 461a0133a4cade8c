/*
 * Keeps placed pieces in a hash of half-unit grid cells so the piece already standing at a spot
 * can be found by checking a handful of cells. Patch hooks Awake and OnDestroy to keep the index
 * current, but both hooks do nothing until the first At call runs Build, which files every
 * existing piece. Two maps share the state: Cells holds the pieces per cell key, and Filed
 * remembers each piece's key so it can be removed from that cell later.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorroVia
{
    // A grid index of the pieces in the world, keyed by the cell they stand in, so a piece at a
    // given spot is found by looking at the few cells around it instead of walking every piece.
    //
    // It is built on first use from the game's list of all pieces, and from then on follows each
    // piece's Awake (added) and OnDestroy (removed). Pieces on the ghost layer and the piece asked
    // about are never returned.
    internal static class PieceIndex
    {
        // The width of a grid cell.
        private const float CellSize = 0.5f;

        // The distance within which two pieces are standing in the same place.
        private const float Near = 0.05f;

        // Whether the index has been built; before that, adds and removes are ignored.
        private static bool _built;

        /// <summary>
        /// Awake gets a postfix and OnDestroy gets a prefix, so a piece is filed once it is set up
        /// and unfiled while it is still in place.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Piece), nameof(Piece.Awake)),
                postfix: new HarmonyMethod(typeof(PieceIndex), nameof(Loaded)));
            harmony.Patch(
                AccessTools.Method(typeof(Piece), nameof(Piece.OnDestroy)),
                prefix: new HarmonyMethod(typeof(PieceIndex), nameof(Gone)));
        }

        // The cell of a coordinate.
        private static int CellOf(float v)
        {
            // Floors rather than truncates, so negative coordinates land in the right cell: -0.2 /
            // 0.5 = -0.4 gives cell -1, and 1.2 gives cell 2.
            return Mathf.FloorToInt(v / CellSize);
        }

        // Three cells in one number: 21 bits each.
        private static long Key(int x, int y, int z)
        {
            // Masking keeps the low 21 bits of each cell, so negative cells pack too (-1 becomes
            // 0x1FFFFF). Cells 2^21 apart share a key, and At's distance check tells their pieces
            // apart.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
        }

        // A piece into the cell of where it is, once.
        private static void Add(Piece piece)
        {
            // The Filed check makes a second Add for the same piece a no-op, so Build after
            // earlier Awakes cannot file a piece twice.
            if (piece == null || Filed.ContainsKey(piece)) return;
            var pos = piece.transform.position;
            // The key is taken from the position at the time of filing; Remove later uses the
            // stored key, not the current position.
            long key = Key(CellOf(pos.x), CellOf(pos.y), CellOf(pos.z));
            List<Piece> list;
            if (!Cells.TryGetValue(key, out list)) Cells[key] = list = new List<Piece>();
            list.Add(piece);
            Filed[piece] = key;
        }

        // Out of the cell it was filed in, and the cell dropped if that was the last.
        private static void Remove(Piece piece)
        {
            long key;
            if (piece == null || !Filed.TryGetValue(piece, out key)) return;
            Filed.Remove(piece);
            List<Piece> list;
            if (!Cells.TryGetValue(key, out list)) return;
            list.Remove(piece);
            // Empty lists are dropped so Cells only holds occupied cells.
            if (list.Count == 0) Cells.Remove(key);
        }

        // After Awake: the new piece joins the index.
        private static void Loaded(Piece __instance)
        {
            if (_built) Add(__instance);
        }

        // Before OnDestroy: the piece, still at its place, leaves the index.
        private static void Gone(Piece __instance)
        {
            if (_built) Remove(__instance);
        }

        /// <summary>
        /// Sets the flag, clears any earlier contents, then files every piece in s_allPieces; from
        /// then on the Awake and OnDestroy hooks keep the index current.
        /// </summary>
        private static void Build()
        {
            _built = true;
            Cells.Clear();
            Filed.Clear();
            foreach (var piece in Piece.s_allPieces) Add(piece);
        }

        // A piece of the same prefab standing at the same spot, looked up in the cells around the
        // point; null when there is none.
        internal static Piece At(string name, Vector3 at, Quaternion rot, Piece except)
        {
            if (!_built) Build();
            if (_ghostLayer < 0) _ghostLayer = LayerMask.NameToLayer("ghost");
            // Near is much smaller than a cell, so each axis spans one or two cells and at most
            // eight lists are read. For example, at.x = 0.52 scans cells CellOf(0.47) = 0 through
            // CellOf(0.57) = 1.
            int x0 = CellOf(at.x - Near), x1 = CellOf(at.x + Near);
            int y0 = CellOf(at.y - Near), y1 = CellOf(at.y + Near);
            int z0 = CellOf(at.z - Near), z1 = CellOf(at.z + Near);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        List<Piece> list;
                        if (!Cells.TryGetValue(Key(x, y, z), out list)) continue;
                        // Pieces destroyed without going through OnDestroy are dropped here.
                        for (int i = list.Count - 1; i >= 0; i--)
                        {
                            var p = list[i];
                            if (p == null) { list.RemoveAt(i); continue; }
                            if (p == except || p.gameObject.layer == _ghostLayer) continue;
                            var pos = p.transform.position;
                            // Compares squared lengths, so no square root is taken. A match must
                            // lie closer than 0.05, carry the same prefab name, and pass
                            // Mirror.SameSpot for both positions and rotations.
                            if ((pos - at).sqrMagnitude >= Near * Near
                                || Utils.GetPrefabName(p.gameObject) != name
                                || !Mirror.SameSpot(name, pos, p.transform.rotation, at, rot))
                                continue;
                            return p;
                        }
                    }
            return null;
        }

        /// <summary>
        /// Cell key to the pieces filed there.
        /// </summary>
        private static readonly Dictionary<long, List<Piece>> Cells = new Dictionary<long, List<Piece>>();
        /// <summary>
        /// Each filed piece to the key it was filed under.
        /// </summary>
        private static readonly Dictionary<Piece, long> Filed = new Dictionary<Piece, long>();

        // The ghost layer, looked up once.
        private static int _ghostLayer = -1;
    }
}
