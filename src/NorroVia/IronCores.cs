// A timber beam or pole you place in creative gets Wood Iron pieces inside it on the same
// snap points, so it holds like iron while it looks like timber. The 2 m pieces and the
// angled beams get their Wood Iron twin, fitted by their snap points; the 4 m beam and
// pole get two 2 m iron pieces end to end. Removing the timber piece removes its iron too.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorroVia
{
    /// <summary>
    /// Adds and removes Wood Iron pieces together with timber ones through a placement postfix and
    /// a removal prefix. The offsets are worked out once per prefab.
    /// </summary>
    internal static class IronCores
    {
        internal static ConfigEntry<bool> On;
        internal static ManualLogSource Log;
        /// <summary>
        /// Blocks only the adding of cores; removal still takes the cores along.
        /// </summary>
        internal static bool Paused;
        /// <summary>
        /// Returns false until it is replaced, so nothing happens before then.
        /// </summary>
        internal static Func<bool> InCreative = () => false;

        // The 4 m timber pieces and their 2 m halves.
        private static readonly Dictionary<string, string> Halves = new Dictionary<string, string>
        {
            { "stave_beam_4m", "stave_beam_2m" },
            { "stave_pole_4m", "stave_pole_2m" },
        };

        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("3 - Player", "Iron inside timber", false,
                "A timber beam or pole you place gets Wood Iron pieces inside it on the same snap points, so it holds like iron while it looks like timber: the 2 m pieces and the 26, 45 and 67 degree beams (also the decorated ones) their Wood Iron twin, the 4 m beam and pole two 2 m iron pieces end to end. Removing the timber piece takes its iron along. Timber walls and roof crosses have no iron twin.");
        }

        internal static void Patch(Harmony harmony)
        {
            // The postfix runs after every PlacePiece call that returns normally.
            harmony.Patch(AccessTools.Method(typeof(Player), "PlacePiece"),
                postfix: new HarmonyMethod(typeof(IronCores), nameof(Placed)));
            // A prefix, so the timber piece still exists and its transform shows where its cores
            // should be.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "Remove"),
                prefix: new HarmonyMethod(typeof(IronCores), nameof(Removing)));
        }

        // On, in creative, and not while the cores themselves are being placed or removed.
        private static bool Wanted => On != null && On.Value && InCreative() && !_busy;

        /// <summary>
        /// Set while cores are placed or removed. Those nested PlacePiece and Remove calls reach
        /// these patches again, and Wanted is then false, so they add or remove nothing more.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Indices into WoodShapes.Types: "Wood Iron", "Timber" and "Decorated Timber".
        /// </summary>
        private const int WoodIron = 3, Timber = 6, DecoratedTimber = 7;

        /// <summary>
        /// One iron piece with its offset and turn in the timber piece's local frame.
        /// </summary>
        private sealed class Core { public Piece Piece; public Vector3 Pos; public Quaternion Rot; }
        /// <summary>
        /// Keyed by timber prefab name; an empty list is stored for any piece without cores.
        /// </summary>
        private static readonly Dictionary<string, List<Core>> Cores = new Dictionary<string, List<Core>>();

        // After the local player placed a timber piece, its iron pieces go in where they
        // belong relative to it, without mirroring.
        private static void Placed(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            // Only the local player's placements get cores.
            if (!Wanted || Paused || piece == null || __instance != Player.m_localPlayer) return;
            List<Core> cores = CoresOf(Utils.GetPrefabName(piece.gameObject));
            if (cores.Count == 0) return;
            // Mirror.Mirroring and _busy are set for the placing and put back in finally, even
            // when a placement throws.
            bool mirrored = Mirror.Mirroring;
            _busy = true;
            Mirror.Mirroring = true;
            try
            {
                foreach (Core core in cores)
                {
                    // No place effect per core: the shared prefab's EffectList is swapped
                    // out for the placing and put back after.
                    EffectList realEffects = core.Piece.m_placeEffect;
                    core.Piece.m_placeEffect = NoEffects;
                    // The offsets are local, so the placement's rotation turns them: core.Pos
                    // (0,0,1) with rot at 90 degrees about Y ends up (1,0,0) away from pos.
                    try { __instance.PlacePiece(core.Piece, pos + rot * core.Pos, rot * core.Rot, false, false); }
                    finally { core.Piece.m_placeEffect = realEffects; }
                }
            }
            finally { Mirror.Mirroring = mirrored; _busy = false; }
        }

        /// <summary>
        /// An EffectList with no effect prefabs, lent to each core piece while it is placed.
        /// </summary>
        private static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

        // Before a timber piece is removed, its iron pieces found at their spots are removed too.
        private static void Removing(WearNTear __instance)
        {
            // Wanted is false while cores are being removed, so removing a core does not search
            // for cores of its own.
            if (!Wanted || __instance == null) return;
            Piece lost = __instance.GetComponent<Piece>();
            if (lost == null) return;
            string name = Utils.GetPrefabName(lost.gameObject);
            List<Core> cores = CoresOf(name);
            if (cores.Count == 0) return;
            Transform t = lost.transform;
            bool mirrored = Mirror.Mirroring;
            _busy = true;
            Mirror.Mirroring = true;
            try
            {
                foreach (Core core in cores)
                {
                    // The expected spot comes from the piece's current transform, just as Placed
                    // worked it out from pos and rot.
                    Piece found = Find(core.Piece.name, t.position + t.rotation * core.Pos, t.rotation * core.Rot, lost);
                    ZNetView view = found != null ? found.GetComponent<ZNetView>() : null;
                    WearNTear wear = found != null ? found.GetComponent<WearNTear>() : null;
                    // Only a found piece with a valid network view is removed; a core that is
                    // already gone is skipped.
                    if (wear != null && view != null && view.IsValid()) wear.Remove(false);
                }
            }
            finally { Mirror.Mirroring = mirrored; _busy = false; }
        }

        /// <summary>
        /// Scans every piece and returns the first one within 5 cm (compared as squared length),
        /// with the same prefab name, other than the timber piece itself, and on the same spot by
        /// Mirror.SameSpot.
        /// </summary>
        private static Piece Find(string name, Vector3 at, Quaternion rot, Piece except)
        {
            foreach (Piece piece in Piece.s_allPieces)
                if (piece != null && piece != except
                    && (piece.transform.position - at).sqrMagnitude < 0.05f * 0.05f
                    && Utils.GetPrefabName(piece.gameObject) == name
                    && Mirror.SameSpot(name, piece.transform.position, piece.transform.rotation, at, rot))
                    return piece;
            return null;
        }

        // The wood iron pieces of a timber beam or pole, worked out once per prefab name,
        // nothing for anything else.
        private static List<Core> CoresOf(string name)
        {
            // A stored empty list counts as known too, so pieces without cores are not worked out
            // again.
            if (Cores.TryGetValue(name, out List<Core> known)) return known;
            List<Core> result = new List<Core>();
            if (ZNetScene.instance == null) return result; // not yet: asked again once it is, with no harm done
            try
            {
                if (Halves.TryGetValue(name, out string half))
                {
                    // The 4 m pieces are two 2 m halves: one iron piece per half.
                    List<Vector3> snaps = HalvesOf(name, half);
                    // HalvesOf returns pairs of position and euler angles, so each step reads two
                    // entries; an empty result gives no cores.
                    for (int i = 0; i < snaps.Count; i += 2)
                        AddIron(result, half, snaps[i], Quaternion.Euler(snaps[i + 1]));
                }
                else AddIron(result, name, Vector3.zero, Quaternion.identity);
            }
            catch (Exception e) { Log?.LogWarning("Iron inside timber: no iron for " + name + ": " + e.Message); }
            // A failure is stored as an empty list, so each name is logged only once.
            Cores[name] = result;
            if (result.Count > 0) Log?.LogInfo($"Iron inside timber: {name} gets {result.Count} x {result[0].Piece.name}");
            return result;
        }

        private static void AddIron(List<Core> list, string timber, Vector3 pos, Quaternion rot)
        {
            DrabeDex.WoodShapes.Member member = DrabeDex.WoodShapes.MemberOf(timber);
            // Only Timber and Decorated Timber pieces whose row has a Wood Iron cell get a core;
            // timber walls and roof crosses stop here.
            if (member == null || (member.Type != Timber && member.Type != DecoratedTimber)
                || member.Row[WoodIron].Length == 0) return;
            // The Wood Iron piece is fitted onto the given timber piece's snap points; for a 4 m
            // piece, that is the 2 m half.
            DrabeDex.WoodShapes.Fit fit = DrabeDex.WoodShapes.FitFor(timber, member, WoodIron);
            if (fit == null) return;
            // The fit's move and turn are relative to the half, so they are turned by the half's
            // rotation and added to its position. For a whole piece, pos is zero and rot is
            // identity, so the fit is used as it is.
            list.Add(new Core { Piece = fit.Piece, Pos = pos + rot * fit.Move, Rot = rot * fit.Turn });
        }

        // Where the two 2 m halves of a 4 m piece stand and how they are turned, as pairs of
        // position and euler angles; empty when the snap points do not show a 4 m piece
        // twice the length of its half, or no quarter turn lays the half along it.
        private static List<Vector3> HalvesOf(string whole, string half)
        {
            List<Vector3> result = new List<Vector3>();
            List<Vector3> full = Mirror.SnapsOf(Tools.PieceOf(whole));
            List<Vector3> two = Mirror.SnapsOf(Tools.PieceOf(half));
            // At least two snap points on each piece are needed to find its ends.
            if (full.Count < 2 || two.Count < 2) return result;
            Ends(full, out Vector3 p, out Vector3 q);
            Ends(two, out Vector3 r, out Vector3 t);
            float span = (q - p).magnitude;
            // The whole must be twice the half's length, within 10% of the whole: with a 4 m span,
            // a half span from 1.8 to 2.2 m passes.
            if (Mathf.Abs(span - 2 * (t - r).magnitude) > 0.1f * span) return result;
            Vector3 axis = (q - p).normalized;
            Quaternion how = Quaternion.identity;
            float best = -1;
            for (int turn = 0; turn < 4; turn++)
            {
                Quaternion rot = Quaternion.Euler(0, 90 * turn, 0);
                // The absolute dot product is 1 when the turned half runs along the whole in
                // either direction.
                float along = Mathf.Abs(Vector3.Dot(axis, (rot * (t - r)).normalized));
                // The 0.001 margin keeps the smaller turn on near ties.
                if (along > best + 0.001f) { best = along; how = rot; }
            }
            // Requires the axes to be nearly parallel, within about 8 degrees.
            if (best < 0.99f) return result;
            Vector3 middleTwo = how * ((r + t) * 0.5f);
            Vector3 middleSpan = (p + q) * 0.5f;
            // For ends p = (0,0,-2) and q = (0,0,2), middleSpan is zero and the half centres are
            // (0,0,-1) and (0,0,1). Subtracting the turned half's own snap middle puts that middle
            // on each centre.
            result.Add((p + middleSpan) * 0.5f - middleTwo); // the half at one end
            result.Add(how.eulerAngles);
            result.Add((q + middleSpan) * 0.5f - middleTwo); // the half at the other end
            result.Add(how.eulerAngles);
            return result;
        }

        // The two snap points farthest apart.
        private static void Ends(List<Vector3> points, out Vector3 p, out Vector3 q)
        {
            // These first values only satisfy the out parameters, since best starts at -1 and the
            // first pair always replaces them. At least two points are required, ties keep the
            // first pair found, and every pair is compared.
            p = points[0]; q = points[1];
            float best = -1;
            for (int a = 0; a < points.Count; a++)
                for (int b = a + 1; b < points.Count; b++)
                {
                    float d = (points[a] - points[b]).sqrMagnitude;
                    if (d > best) { best = d; p = points[a]; q = points[b]; }
                }
        }
    }
}
