// Maps the woodwork pieces of Valheim's Building tab onto each other by shape. Each row
// holds, for every material type, the pieces that make one shape. FitFor finds the piece
// of another type that lies best on an old piece's snap points, and how to turn and move it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrabeDex
{
    /// <summary>
    /// Sorts wood building pieces into shape rows, with one cell per entry of Types. FitFor picks
    /// the piece of a chosen type that lands best on another piece's snap points, using PieceOf,
    /// SnapsOf, Middle and Distance, and caches the result.
    /// </summary>
    internal static class WoodShapes
    {
        // The material types, in the order of the cells of each row.
        internal static readonly string[] Types =
            { "Wood", "Log", "Darkwood", "Wood Iron", "Ashwood", "Scalewood", "Timber", "Decorated Timber" };

        // The piece whose icon stands for each type.
        internal static readonly string[] IconPieces =
            { "woodwall", "wood_wall_log", "darkwood_roof", "woodiron_beam",
              "ashwood_wall_2x2", "scale_wall_2x2", "stave_wall_2x2", "stave_deco_wall_2x2" };

        // One row per shape. Each row lists, per type in the order of Types, the pieces that
        // make that shape in that type (several when there are), or nothing where there is none.
        private static readonly string[] Shapes = {
            // beams: 1 m, 2 m, 4 m, 26, 45 and 67 degrees
            "wood_beam_1 | | | | ashwood_beam_1m | | |",
            "wood_beam | wood_wall_log | darkwood_beam | woodiron_beam | ashwood_beam_2m | | stave_beam_2m | stave_deco_beam_2m",
            "| wood_wall_log_4x0.5 | darkwood_beam4x4 | | | | stave_beam_4m |",
            "wood_beam_26 | wood_log_26 | darkwood_beam_26 | woodiron_beam_26 | ashwood_wall_beam_26 | | stave_beam_26 | stave_deco_beam_26",
            "wood_beam_45 | wood_log_45 | darkwood_beam_45 | woodiron_beam_45 | ashwood_wall_beam_45 | | stave_beam_45 | stave_deco_beam_45",
            "wood_beam_67 | wood_log_67 | darkwood_beam_67 | woodiron_beam_67 | ashwood_wall_beam_67 | | stave_beam_67 | stave_deco_beam_67",
            // poles: 1 m, 2 m, 4 m
            "wood_pole | | | | ashwood_pole_1m | | |",
            "wood_pole2 | wood_pole_log | darkwood_pole | woodiron_pole | ashwood_pole_2m | | stave_pole_2m | stave_deco_pole_2m",
            "| wood_pole_log_4 | darkwood_pole4 | | | | stave_pole_4m |",
            // walls: 2x2, half, quarter
            "woodwall | | | | ashwood_wall_2x2 ashwood_decowall_2x2 | scale_wall_2x2 | stave_wall_2x2 | stave_deco_wall_2x2",
            "wood_wall_half | | | | ashwood_halfwall_1x2 | scale_halfwall_1x2 | |",
            "wood_wall_quarter | | | | ashwood_quarterwall_1x1 | scale_quarterwall_1x1 | |",
            // roof walls: the 26, 45 and 67 degree faces, flipped counted with its twin
            "wood_wall_roof_a | | | | ashwood_wall_roof_26 | scale_wall_roof_26 scale_wall_roof_26_flipped | |",
            "wood_wall_roof_45 | | | | ashwood_wall_roof_45 | scale_wall_roof_45 scale_wall_roof_45_flipped | |",
            "wood_wall_roof_67_a | | | | ashwood_wall_roof_67_a | scale_wall_roof_67 scale_wall_roof_67_flipped | |",
            // upside down roof walls
            "wood_wall_roof_upsidedown | | | | ashwood_wall_roof_26_upsidedown | scale_wall_roof_26_upsidedown scale_wall_roof_26_upsidedown_flipped | |",
            "wood_wall_roof_45_upsidedown | | | | ashwood_wall_roof_45_upsidedown | scale_wall_roof_45_upsidedown scale_wall_roof_45_upsidedown_flipped | |",
            "wood_wall_roof_67_upsidedown | | | | ashwood_wall_roof_67_upsidedown | scale_wall_roof_67_upsidedown scale_wall_roof_67_upsidedown_flipped | |",
            // roof wall crosses
            "wood_wall_roof_top | | | | ashwood_wall_cross_26 | | stave_wall_cross_26 |",
            "wood_wall_roof_top_45 | | | | ashwood_wall_cross_45 | | stave_wall_cross_45 |",
            "wood_wall_roof_top_67 | | | | ashwood_wall_cross_67 | | stave_wall_cross_67 |",
            // roofs
            "wood_roof | | darkwood_roof | | | | |",
            "wood_roof_45 | | darkwood_roof_45 | | | | |",
            "wood_roof_67 | | darkwood_roof_67 | | | | |",
            "wood_roof_icorner | | darkwood_roof_icorner | | | | |",
            "wood_roof_icorner_45 | | darkwood_roof_icorner_45 | | | | |",
            "wood_roof_icorner_67 | | darkwood_roof_icorner_67 | | | | |",
            "wood_roof_ocorner | | darkwood_roof_ocorner | | | | |",
            "wood_roof_ocorner_45 | | darkwood_roof_ocorner_45 | | | | |",
            "wood_roof_ocorner_67 | | darkwood_roof_ocorner_67 | | | | |",
            "wood_roof_top | | darkwood_roof_top | | | | |",
            "wood_roof_top_45 | | darkwood_roof_top_45 | | | | |",
            "wood_roof_top_67 | | darkwood_roof_top_67 | | | | |",
            // floors, door, arches and deco walls
            "wood_floor | | | | ashwood_floor_2x2 ashwood_deco_floor | | |",
            "wood_floor_1x1 | | | | ashwood_floor_1x1 | | |",
            "wood_door | | | | ashwood_door | | |",
            "| | darkwood_arch | | ashwood_arch_big | | |",
            "| | darkwood_decowall | | ashwood_decowall_divider | | |",
        };

        // The row a piece belongs to and the index of its type in it; null when the piece is none.
        internal sealed class Member { public string[][] Row; public int Type; }
        /// <summary>
        /// Filled on the first MemberOf call and kept after that; every member of a row shares the
        /// same Row array, so Row[type] gives the cell of any type for that shape.
        /// </summary>
        private static Dictionary<string, Member> _members;

        // The id of a type's wood swap tool.
        internal static string ToolId(int type)
        {
            // Removes spaces and lowercases the type name: type 3, "Wood Iron", gives
            // "woodswap_woodiron", and type 7 gives "woodswap_decoratedtimber". The type must be a
            // valid index into Types.
            return "woodswap_" + Types[type].Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Looks a prefab name up in the row table and returns null for a null name or for a name
        /// that is in no row.
        /// </summary>
        internal static Member MemberOf(string prefab)
        {
            // Shapes is fixed data, so the table is built once, on the first lookup.
            if (_members == null)
            {
                _members = new Dictionary<string, Member>();
                foreach (string line in Shapes)
                {
                    // '|' separates the cells in Types order; a line that starts with "|" has an
                    // empty first cell, so that shape has no Wood piece.
                    string[] cells = line.Split('|');
                    string[][] row = new string[Types.Length][];
                    // Names in a cell are split on spaces with empty entries dropped, so the
                    // padding around '|' does no harm and a blank cell becomes an empty array.
                    // Cells past the end of the line also come out empty, and cells beyond
                    // Types.Length are ignored.
                    for (int i = 0; i < row.Length; i++)
                        row[i] = i < cells.Length
                            ? cells[i].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                            : new string[0];
                    // A name that appears in two rows keeps the later row, because each assignment
                    // overwrites the earlier one.
                    for (int i = 0; i < row.Length; i++)
                        foreach (string name in row[i])
                            _members[name] = new Member { Row = row, Type = i };
                }
            }
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return prefab != null && _members.TryGetValue(prefab, out Member m) ? m : null;
        }

        // The prefab's Piece component, null when there is no such prefab.
        internal static Piece PieceOf(string name)
        {
            // ZNetScene.instance is null until the game scene exists; before then this returns
            // null instead of throwing.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// One buffer is shared by every SnapsOf call to avoid allocating; it is cleared before
        /// each fill and turned into positions right away.
        /// </summary>
        private static readonly List<Transform> SnapList = new List<Transform>();

        // Where the piece's own snap points stand, relative to it: the whole fit works on these.
        private static List<Vector3> SnapsOf(Piece piece)
        {
            List<Vector3> points = new List<Vector3>();
            // A missing piece gives an empty list, which FitFor scores as if the piece had no snap
            // points.
            if (piece == null) return points;
            SnapList.Clear();
            piece.GetSnapPoints(SnapList);
            // Positions are taken in the piece's local frame, so two prefabs are compared by
            // shape, wherever each prefab object sits.
            foreach (Transform t in SnapList) points.Add(piece.transform.InverseTransformPoint(t.position));
            return points;
        }

        /// <summary>
        /// Returns the centre of the points' bounding box, not their average. For (0,0,0), (2,0,0)
        /// and (2,0,0) it gives (1,0,0), while the average would be about (1.33,0,0), so repeated
        /// points do not pull it. An empty list gives zero.
        /// </summary>
        private static Vector3 Middle(List<Vector3> points)
        {
            if (points.Count == 0) return Vector3.zero;
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return (min + max) * 0.5f;
        }

        // How far two snap sets are from each other, each point measured to its nearest of
        // the other's, both ways - 0 when they are the same points.
        private static float Distance(List<Vector3> a, List<Vector3> b)
        {
            // Adds, for each point of each set, the distance to the nearest point of the other
            // set. For a = {(0,0,0),(2,0,0)} and b = {(0,0,0),(2,0,0.1)}, a adds 0 + 0.1 and b
            // adds 0 + 0.1, so the result is 0.2. Both sets must be non-empty, because Min throws
            // on an empty sequence; FitFor checks this first.
            float d = 0;
            foreach (Vector3 p in a)
                d += Mathf.Sqrt(b.Min(q => (p - q).sqrMagnitude));
            foreach (Vector3 q in b)
                d += Mathf.Sqrt(a.Min(p => (p - q).sqrMagnitude));
            return d;
        }

        /// <summary>
        /// The chosen piece, with the turn and the offset that place it in the old piece's local
        /// frame.
        /// </summary>
        internal sealed class Fit { public Piece Piece; public Quaternion Turn; public Vector3 Move; }
        /// <summary>
        /// Keyed by old piece name and type. A null result is stored too, so a failed search is not
        /// repeated.
        /// </summary>
        private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>();

        // The piece of the type's cell, with the turn and move that put it best onto the old
        // piece's snap points; remembered per old piece and type.
        internal static Fit FitFor(string oldName, Member member, int type, System.Action<string> log = null)
        {
            // For example, "stave_beam_2m|3" is the key for the Wood Iron fit of the 2 m timber
            // beam.
            string key = oldName + "|" + type;
            if (Fits.TryGetValue(key, out Fit known)) return known;

            // When the old prefab is missing or has no snap points, old is empty and its middle is
            // zero.
            List<Vector3> old = SnapsOf(PieceOf(oldName));
            Vector3 oldMiddle = Middle(old);
            // Every piece of the cell is tried at four quarter turns about the vertical axis, and
            // the lowest score wins.
            int bestScore = int.MaxValue;
            for (int i = 0; i < member.Row[type].Length; i++)
            {
                Piece piece = PieceOf(member.Row[type][i]);
                // Names with no prefab in the scene are skipped; if none exists, known stays null.
                if (piece == null) continue;
                List<Vector3> snaps = SnapsOf(piece);
                for (int turn = 0; turn < 4; turn++)
                {
                    Quaternion rot = Quaternion.Euler(0, 90 * turn, 0);
                    // The turn is about the piece's own origin; the move on the next line then
                    // lines up the bounding-box middles.
                    List<Vector3> turned = snaps.Select(p => rot * p).ToList();
                    Vector3 move = oldMiddle - Middle(turned);
                    // 100 for every 0.05 the moved snap points are off the old ones, 50 for
                    // any turn at all, and the earlier piece of the cell first on a tie.
                    int score = Mathf.RoundToInt(
                        (old.Count > 0 && turned.Count > 0
                            ? Distance(old, turned.Select(p => p + move).ToList()) : 0) / 0.05f) * 100
                        + (turn == 0 ? 0 : 50) + i;
                    // For a distance of 0.12: 0.12 / 0.05 = 2.4, which rounds to 2, giving 200. A
                    // quarter turn adds 50 and the second piece of the cell adds 1, for 251. Since
                    // a turn costs less than one 0.05 step, closeness decides first, then no turn,
                    // then cell order. The strict less-than keeps the earlier candidate on equal
                    // scores.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        known = new Fit { Piece = piece, Turn = rot, Move = move };
                    }
                }
            }
            // Stored even when null.
            Fits[key] = known;
            // Only a fresh search that found a piece is logged, and only when a log callback is
            // given; cached returns log nothing.
            if (known != null && log != null)
                log($"Wood Swap: {oldName} -> {known.Piece.name}, turned {known.Turn.eulerAngles.y:0}, moved {known.Move}");
            return known;
        }
    }
}
