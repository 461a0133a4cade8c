using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrabeDex
{
    // Building pieces that are the same shape come in many woods and metals, and every one is its own piece (a wood wall '1m' long
    // is another prefab than a darkwood wall, a log wall, an iron one and each ash, scale, timber and decorated timber, each with several
    // wall-length sizes). This is the fixed set of those families and how a piece is matched to its counterpart in another material.
    internal static class WoodShapes
    {
        // The materials, in the order of the columns of every shape's row.
        internal static readonly string[] Types = { "Wood", "Log", "Darkwood", "Wood Iron", "Ashwood", "Scalewood", "Timber", "Decorated Timber" };

        /// <summary>
        /// Where a piece sits: its shape's row, shared by every member of that row, and its column
        /// in Types.
        /// </summary>
        internal sealed class Member
        {
            public string[][] Row;
            public int Type;
        }

        /// <summary>
        /// One piece per material, in the same order as Types.
        /// </summary>
        internal static readonly string[] IconPieces = { "woodwall", "wood_wall_log", "darkwood_roof", "woodiron_beam", "ashwood_wall_2x2", "scale_wall_2x2", "stave_wall_2x2", "stave_deco_wall_2x2" };

        /// <summary>
        /// Each line is a row of eight columns split by '|', in the order of Types. A column may
        /// list several pieces split by spaces, and an empty column means that material has no such
        /// shape. A name listed twice ends up in the later row.
        /// </summary>
        private static readonly string[] Shapes =
        {
            // beams
            "wood_beam_1 | | | | ashwood_beam_1m | | |",
            "wood_beam | wood_wall_log | darkwood_beam | woodiron_beam | ashwood_beam_2m | | stave_beam_2m | stave_deco_beam_2m",
            "| wood_wall_log_4x0.5 | darkwood_beam4x4 | | | | stave_beam_4m |",
            "wood_beam_26 | wood_log_26 | darkwood_beam_26 | woodiron_beam_26 | ashwood_wall_beam_26 | | stave_beam_26 | stave_deco_beam_26",
            "wood_beam_45 | wood_log_45 | darkwood_beam_45 | woodiron_beam_45 | ashwood_wall_beam_45 | | stave_beam_45 | stave_deco_beam_45",
            "wood_beam_67 | wood_log_67 | darkwood_beam_67 | woodiron_beam_67 | ashwood_wall_beam_67 | | stave_beam_67 | stave_deco_beam_67",
            // poles
            "wood_pole | | | | ashwood_pole_1m | | |",
            "wood_pole2 | wood_pole_log | darkwood_pole | woodiron_pole | ashwood_pole_2m | | stave_pole_2m | stave_deco_pole_2m",
            "| wood_pole_log_4 | darkwood_pole4 | | | | stave_pole_4m |",
            // walls
            "woodwall | | | | ashwood_wall_2x2 ashwood_decowall_2x2 | scale_wall_2x2 | stave_wall_2x2 | stave_deco_wall_2x2",
            "wood_wall_half | | | | ashwood_halfwall_1x2 | scale_halfwall_1x2 | |",
            "wood_wall_quarter | | | | ashwood_quarterwall_1x1 | scale_quarterwall_1x1 | |",
            "wood_wall_roof_a | | | | ashwood_wall_roof_26 | scale_wall_roof_26 scale_wall_roof_26_flipped | |",
            "wood_wall_roof_45 | | | | ashwood_wall_roof_45 | scale_wall_roof_45 scale_wall_roof_45_flipped | |",
            "wood_wall_roof_67_a | | | | ashwood_wall_roof_67_a | scale_wall_roof_67 scale_wall_roof_67_flipped | |",
            "wood_wall_roof_upsidedown | | | | ashwood_wall_roof_26_upsidedown | scale_wall_roof_26_upsidedown scale_wall_roof_26_upsidedown_flipped | |",
            "wood_wall_roof_45_upsidedown | | | | ashwood_wall_roof_45_upsidedown | scale_wall_roof_45_upsidedown scale_wall_roof_45_upsidedown_flipped | |",
            "wood_wall_roof_67_upsidedown | | | | ashwood_wall_roof_67_upsidedown | scale_wall_roof_67_upsidedown scale_wall_roof_67_upsidedown_flipped | |",
            "wood_wall_roof_top | | | | ashwood_wall_cross_26 | | stave_wall_cross_26 |",
            "wood_wall_roof_top_45 | | | | ashwood_wall_cross_45 | | stave_wall_cross_45 |",
            "wood_wall_roof_top_67 | | | | ashwood_wall_cross_67 | | stave_wall_cross_67 |",
            // roofs, ash has none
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
            // floors, doors and arches
            "wood_floor | | | | ashwood_floor_2x2 ashwood_deco_floor | | |",
            "wood_floor_1x1 | | | | ashwood_floor_1x1 | | |",
            "wood_door | | | | ashwood_door | | |",
            "| | darkwood_arch | | ashwood_arch_big | | |",
            "| | darkwood_decowall | | ashwood_decowall_divider | | |",
        };

        /// <summary>
        /// Built on the first call to MemberOf.
        /// </summary>
        private static Dictionary<string, Member> _members;
        /// <summary>
        /// Keyed by old piece name and target column. A failed search is stored as null as well, so
        /// it is not run again.
        /// </summary>
        private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>();
        /// <summary>
        /// Scratch list for GetSnapPoints, cleared before each use.
        /// </summary>
        private static readonly List<Transform> SnapList = new List<Transform>();

        // The id of the tool that swaps pieces to this material.
        internal static string ToolId(int type) => "woodswap_" + Types[type].Replace(" ", "").ToLowerInvariant();
        internal static Member MemberOf(string prefab)
        {
            if (_members == null)
            {
                _members = new Dictionary<string, Member>();
                foreach (string line in Shapes)
                {
                    // A line starting with '|' gives an empty first section, so its Wood column
                    // has no pieces.
                    string[] sections = line.Split('|');
                    string[][] row = new string[Types.Length][];
                    // Splitting on spaces drops the padding around each '|'. Columns past the last
                    // section are left empty.
                    for (int t = 0; t < row.Length; t++) row[t] = t < sections.Length ? sections[t].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                    for (int t = 0; t < row.Length; t++) foreach (string member in row[t]) _members[member] = new Member { Row = row, Type = t };
                }
            }
            // A null key would throw in TryGetValue, so null maps straight to no member.
            return prefab != null && _members.TryGetValue(prefab, out Member m) ? m : null;
        }

        internal static Piece PieceOf(string name)
        {
            // Before the scene exists there is no prefab to look up, so the result is null.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }
        private static List<Vector3> SnapsOf(Piece piece)
        {
            var snaps = new List<Vector3>();
            if (piece == null) return snaps;
            SnapList.Clear();
            piece.GetSnapPoints(SnapList);
            // Points are made local to the piece, so where it stands and how it is turned in the
            // world does not count.
            foreach (Transform snap in SnapList) snaps.Add(piece.transform.InverseTransformPoint(snap.position));
            return snaps;
        }
        /// <summary>
        /// Uses the middle of the bounding box, not the mean. For points at x 0, 0 and 2 it gives
        /// 1, where the mean would give 0.67.
        /// </summary>
        private static Vector3 Middle(List<Vector3> points)
        {
            if (points.Count == 0) return Vector3.zero;
            Vector3 low = points[0], high = points[0];
            foreach (Vector3 p in points) { low = Vector3.Min(low, p); high = Vector3.Max(high, p); }
            return (low + high) * 0.5f;
        }
        // Two shapes are alike when each one's snapping points sit against the other's
        private static float Distance(List<Vector3> a, List<Vector3> b)
        {
            // Both directions are summed, so a point in either set with no partner still adds to
            // the gap.
            float gap = 0f;
            foreach (Vector3 p in a) gap += Mathf.Sqrt(b.Min(q => (p - q).sqrMagnitude));
            foreach (Vector3 p in b) gap += Mathf.Sqrt(a.Min(q => (p - q).sqrMagnitude));
            return gap;
        }
        // The other material's piece for a shape: how far around it is turned, and how far it is moved so that its middle is where the old one's is
        internal sealed class Fit
        {
            public Piece Piece;
            public Quaternion Turn;
            public Vector3 Move;
        }
        internal static Fit FitFor(string oldName, Member member, int type, Action<string> log = null)
        {
            string key = oldName + "|" + type;
            if (Fits.TryGetValue(key, out Fit fit)) return fit;
            List<Vector3> old = SnapsOf(PieceOf(oldName));
            Vector3 oldMiddle = Middle(old);
            // Lowest score so far. Starting at int.MaxValue means the first candidate is always
            // taken.
            int remainder = int.MaxValue;
            for (int m = 0; m < member.Row[type].Length; m++)
            {
                Piece piece = PieceOf(member.Row[type][m]);
                // Names that do not resolve to a loaded piece are skipped.
                if (piece == null) continue;
                List<Vector3> snaps = SnapsOf(piece);
                // every quarter turn around the vertical, the closest in shape kept
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    Quaternion turn = Quaternion.Euler(0f, 90f * quarter, 0f);
                    List<Vector3> turned = snaps.Select(p => turn * p).ToList();
                    // The middles are lined up before measuring, so only the shape is compared and
                    // not the offset.
                    Vector3 move = oldMiddle - Middle(turned);
                    // the gap in steps of 5 cm first, then unturned before turned, then the earlier member
                    int distance = Mathf.RoundToInt((old.Count > 0 && turned.Count > 0 ? Distance(old, turned.Select(p => p + move).ToList()) : 0f) / 0.05f) * 100 + (quarter == 0 ? 0 : 50) + m;
                    // Strict less-than keeps the earlier candidate on an equal score.
                    if (distance < remainder) { remainder = distance; fit = new Fit { Piece = piece, Turn = turn, Move = move }; }
                }
            }
            Fits[key] = fit;
            // Logged only when a fit is first worked out, never on a cache hit.
            if (fit != null && log != null) log($"Wood Swap: {oldName} -> {fit.Piece.name}, turned {fit.Turn.eulerAngles.y:0}, moved {fit.Move}");
            return fit;
        }
    }
}
