/*
 * Estimates the support value each building piece would settle at and draws it as a bar and label
 * below the crosshair. It does this by replaying WearNTear's support relaxation over the pieces
 * connected to the one under the crosshair. Update takes the hovered piece (or WarmUp takes one
 * ahead of the camera or nearby) and calls Begin, which resets and seeds the walk. Advance then
 * runs the walk in time-budgeted slices: Read measures or reuses each piece's geometry and adds
 * its neighbours, Prepare copies the game's live state, and Step repeats rounds until nothing
 * changes, with Break mirroring removals from the game's list. All walk state is static, so there
 * is one walk at a time and Begin must run before Advance. Finished answers go to Result and
 * measured geometry to Cache, indexed by grid cells; the Harmony postfixes installed by Patch mark
 * these dirty or drop nearby geometry when pieces are placed, appear or are destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrabeDex
{
    /// <summary>
    /// Shows how stable a looked-at building piece is: a bar and a label just below the crosshair.
    ///
    /// Text, not colour alone - someone using the game's red/green colour filter cannot tell an unstable
    /// beam from a stable one by hue. Text always reads true.
    ///
    /// The values come from repeating WearNTear.UpdateSupport's relaxation over the connected pieces, in
    /// the game's own list order, spread over frames within a small time budget.
    /// </summary>
    internal class StabilityMeter : MonoBehaviour
    {
        /// <summary>
        /// Polled every frame. The meter works only while Wanted returns true, and ShowValue
        /// appends the raw support numbers to the label; both are static fields that can be
        /// replaced at runtime.
        /// </summary>
        internal static Func<bool> Wanted = () => true;
        internal static Func<bool> ShowValue = () => false;

        /// <summary>
        /// Reflection handles into WearNTear's non-public members, bound once: the material lookup,
        /// the game's current support value, the three parallel lists the game remembers support
        /// in, its flag for clearing neighbours' cached support, and the piece's index in the
        /// game's instance list.
        /// </summary>
        static MethodInfo MaterialProperties = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
        static Func<WearNTear, float> SupportNow = AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetSupport"));
        static AccessTools.FieldRef<WearNTear, List<WearNTear>> RememberedPieces = AccessTools.FieldRefAccess<WearNTear, List<WearNTear>>("m_supportWearNTear");
        static AccessTools.FieldRef<WearNTear, List<float>> RememberedValues = AccessTools.FieldRefAccess<WearNTear, List<float>>("m_supportValue");
        static AccessTools.FieldRef<WearNTear, List<Collider>> RememberedColliders = AccessTools.FieldRefAccess<WearNTear, List<Collider>>("m_supportColliders");
        static AccessTools.FieldRef<WearNTear, bool> TellNeighbours = AccessTools.FieldRefAccess<WearNTear, bool>("m_clearCachedSupport");
        static AccessTools.FieldRef<WearNTear, int> ListIndex = AccessTools.FieldRefAccess<WearNTear, int>("m_myIndex");

        /// <summary>
        /// One piece in the current walk, where Value is its simulated support. Links, Rests and
        /// Memory point at other nodes by index into Nodes, and Pairs holds index pairs into Rests.
        /// </summary>
        sealed class Node
        {
            public WearNTear Piece;
            public float Max;
            public float Min;
            public float Horizontal;
            public float Vertical;
            public bool Alive = true;
            public bool Grounded;
            /// <summary>
            /// Static nodes keep a fixed Value and are never read or stepped, and Outside nodes are
            /// also left out of Result. Read marks geometry as taken, Tell mirrors the game's clear
            /// flag, and Skip keeps a node out of the rest of one round.
            /// </summary>
            public bool Static;
            public bool Outside;
            public bool Read;
            public bool CanBreak;
            public bool CanBreakKnown;
            public bool Tell;
            public bool Skip;
            /// <summary>
            /// The piece's index in the game's instance list; AtOrder maps it back to the node.
            /// </summary>
            public int Order;
            public float Value;
            public readonly List<Link> Links = new List<Link>();
            public readonly List<Rest> Rests = new List<Rest>();
            public List<int> Pairs = new List<int>();
            public List<WearNTear> Touching = new List<WearNTear>();
            public readonly List<Memory> Memory = new List<Memory>();
        }

        /// <summary>
        /// Cached overlap measurement for one piece, shared across walks; At is the Time.time it
        /// was taken. The link lists and the rest lists are each parallel pairs, and Pairs holds
        /// index pairs into the rest lists.
        /// </summary>
        sealed class Geometry
        {
            public bool Grounded;
            public float At;
            public readonly List<WearNTear> Touching = new List<WearNTear>();
            public readonly List<WearNTear> LinkPieces = new List<WearNTear>();
            public readonly List<float> LinkFactors = new List<float>();
            public readonly List<WearNTear> RestPieces = new List<WearNTear>();
            public readonly List<float> RestFactors = new List<float>();
            public readonly List<int> Pairs = new List<int>();
        }

        struct Link
        {
            public int To;
            public float Factor;
        }

        /// <summary>
        /// A remembered support: while every entry still holds its recorded value, Step does not
        /// recompute the node.
        /// </summary>
        struct Memory
        {
            // -1: piece outside the walk, -2: remembered neighbour is gone
            public int To;
            /// <summary>
            /// The support the neighbour had when remembered; it is compared for exact equality.
            /// </summary>
            public float Value;
            // support of a piece outside the walk
            public float Fixed;
        }

        struct Rest
        {
            public int To;
            public float Factor;
        }

        /// <summary>
        /// Snapshot stored in Result after a walk; Breaks is true when the walk broke the piece.
        /// </summary>
        struct Shown
        {
            public float Value;
            public float Max;
            public float Min;
            public bool Breaks;
        }

        /// <summary>
        /// Limits on one walk. Past MaxPieces, new pieces enter as frozen boundary nodes, and
        /// rounds and steps are capped so that a walk which never settles still ends.
        /// </summary>
        const int MaxPieces = 5000;
        const int MaxRounds = 3000;
        const int MaxSteps = 3000000;
        /// <summary>
        /// Real-time budgets in seconds per call to Advance: 10 ms while the hovered piece has no
        /// answer, 1.5 ms otherwise. CellSize is the edge length of the grid cells that index
        /// cached geometry.
        /// </summary>
        const float UrgentBudget = 0.010f;
        const float BackgroundBudget = 0.0015f;
        const float CellSize = 8f;
        /// <summary>
        /// CacheAge is how many seconds a cached measurement stays fresh, and it is also the reach
        /// of WarmUp's camera ray. Refresh is the number of seconds after which a shown result is
        /// solved again.
        /// </summary>
        const float CacheAge = 60f;
        const float Refresh = 3f;

        /// <summary>
        /// State of the walk in progress, reset by Clear. Index maps a piece to its node, AtOrder
        /// maps a game list index to the node holding it, Round is this round's node order, and
        /// Materials caches four material values per type.
        /// </summary>
        static readonly List<Node> Nodes = new List<Node>();
        static readonly Dictionary<WearNTear, int> Index = new Dictionary<WearNTear, int>();
        static readonly Dictionary<int, int> AtOrder = new Dictionary<int, int>();
        static readonly List<int> Round = new List<int>();
        static readonly Dictionary<WearNTear.MaterialType, float[]> Materials = new Dictionary<WearNTear.MaterialType, float[]>();
        /// <summary>
        /// Shared buffer for the non-allocating overlap queries, so at most 128 colliders are seen
        /// per query. HitColliders and HitPieces are parallel lists filled by Measure.
        /// </summary>
        static readonly Collider[] Hits = new Collider[128];
        static readonly List<Collider> HitColliders = new List<Collider>();
        static readonly List<WearNTear> HitPieces = new List<WearNTear>();
        static readonly List<Collider> Own = new List<Collider>();
        /// <summary>
        /// Holds -1 until Begin looks up the terrain layer number.
        /// </summary>
        static int _terrain = -1;

        /// <summary>
        /// Kept between walks. Result holds the last answer per piece, Cache holds measured
        /// geometry, and Cells lists the cached pieces per grid cell so Forget can drop the ones
        /// near a change.
        /// </summary>
        static readonly Dictionary<WearNTear, Shown> Result = new Dictionary<WearNTear, Shown>();
        static readonly Dictionary<WearNTear, Geometry> Cache = new Dictionary<WearNTear, Geometry>();
        static readonly Dictionary<long, List<WearNTear>> Cells = new Dictionary<long, List<WearNTear>>();

        /// <summary>
        /// Resume points for Advance: _read and _prepared count nodes done in the first two phases,
        /// _roundPos is the position in Round, and _rounds and _steps count toward the caps.
        /// </summary>
        static int _read;
        static int _roundPos;
        static int _rounds, _steps;
        static int _listCount;
        /// <summary>
        /// _changed records whether any step in the current round changed something, _reorder asks
        /// StartRound to rebuild Round, and _dirty asks Update to solve again.
        /// </summary>
        static bool _solving, _changed, _reorder;
        static bool _dirty;
        static bool _noFall;
        /// <summary>
        /// Simulated length of the game's instance list, reduced by one per break.
        /// </summary>
        static float _solvedAt;
        static float _nextWarmUp;
        static int _prepared;
        static int _mask, _pieceMask;
        /// <summary>
        /// The scene the caches belong to; a different ZNetScene instance clears them in Begin.
        /// </summary>
        static ZNetScene _scene;

        /// <summary>
        /// UI objects, built lazily by Build and destroyed together with this component.
        /// </summary>
        GameObject _root;
        RectTransform _fill;
        Image _fillImage;
        TextMeshProUGUI _text;

        /// <summary>
        /// Placing a piece marks the answer dirty, while a piece appearing or being destroyed drops
        /// the cached geometry around it.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "OnPlaced"), postfix: new HarmonyMethod(typeof(StabilityMeter), "Changed"));
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "Awake"), postfix: new HarmonyMethod(typeof(StabilityMeter), "Appeared"));
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "OnDestroy"), postfix: new HarmonyMethod(typeof(StabilityMeter), "Gone"));
        }

        static void Changed() { _dirty = true; }

        static void Appeared(WearNTear __instance)
        {
            // Nothing is cached yet, and only pieces with a network object are handled.
            if (Cache.Count == 0) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null) return;
            Forget(__instance.transform.position);
        }

        static void Gone(WearNTear __instance)
        {
            // A destroyed piece that is in the current walk or has a stored result forces a new
            // solve on the next Update.
            if (Index.ContainsKey(__instance) || Result.Remove(__instance)) _dirty = true;
            if (Cache.Count > 0) Forget(__instance.transform.position);
        }

        /// <summary>
        /// Packs the grid cell of p, shifted by (dx, dy, dz), into one key of three 21-bit fields.
        /// For example, p = (10, -3, 17) falls in cell (1, -1, 2); the -1 is masked to 0x1FFFFF, so
        /// negative cells still get their own keys.
        /// </summary>
        static long CellOf(Vector3 p, int dx, int dy, int dz)
        {
            long x = Mathf.FloorToInt(p.x / CellSize) + dx;
            long y = Mathf.FloorToInt(p.y / CellSize) + dy;
            long z = Mathf.FloorToInt(p.z / CellSize) + dz;
            return ((x & 0x1FFFFF) << 42) | ((y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
        }

        /// <summary>
        /// Drops the cached geometry of every piece indexed in the 3x3x3 block of cells around p,
        /// so any piece whose own cell is within one cell of p's is measured again the next time it
        /// is read.
        /// </summary>
        static void Forget(Vector3 p)
        {
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        long key = CellOf(p, x, y, z);
                        if (!Cells.TryGetValue(key, out var held)) continue;
                        foreach (var piece in held) Cache.Remove(piece);
                        Cells.Remove(key);
                    }
        }

        /// <summary>
        /// Results and caches are static, so they are emptied here together with the UI.
        /// </summary>
        void OnDestroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            Clear();
            Result.Clear();
            Cache.Clear();
            Cells.Clear();
        }

        void Update()
        {
            // The meter is hidden unless a local player is in build placement mode and Wanted
            // allows it.
            Player local = Player.m_localPlayer;
            if (local == null || Hud.instance == null || !Wanted() || !local.InPlaceMode()) { Show(false); return; }
            // While the piece selection panel is open, nothing counts as hovered.
            Piece hovering = Hud.IsPieceSelectionVisible() ? null : local.GetHoveringPiece();
            var piece = hovering != null ? hovering.GetComponent<WearNTear>() : null;
            // With no piece hovered, idle time goes to WarmUp.
            if (piece == null) { Show(false); WarmUp(); return; }
            bool known = Result.TryGetValue(piece, out var shown);
            if (!_solving)
            {
                // A new walk starts when there is no answer, a piece was placed or destroyed, or
                // the answer is older than Refresh seconds. A walk in progress is never restarted
                // for staleness alone.
                if (!known || _dirty || Time.time - _solvedAt > Refresh) Begin(piece);
            }
            // Already walking: keep going, unless the hovered piece is not part of this walk at all.
            else if (!known && !Index.ContainsKey(piece)) Begin(piece);

            if (_solving)
            {
                // The larger budget is spent only while the player waits on an unknown piece; a
                // known answer stays shown while the walk refreshes it.
                Advance(known ? BackgroundBudget : UrgentBudget);
                // The walk may finish within this call and store the piece's result.
                if (!known) known = Result.TryGetValue(piece, out shown);
            }

            // Until the walk reaches it, an unknown piece shows nothing.
            if (!known) { Show(false); return; }
            Display(piece, shown);
        }

        // With nothing hovered, walk the piece ahead of the camera (or the nearest one) in the background
        // so an answer is ready when the cursor reaches it.
        static void WarmUp()
        {
            if (_solving) { Advance(BackgroundBudget); return; }
            // Runs at most every half second.
            if (Time.time < _nextWarmUp) return;
            _nextWarmUp = Time.time + 0.5f;
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            var piece = Ahead() ?? Nearest();
            // Pieces with m_noSupportWear false need no solve, because NodeOf gives them full
            // support directly.
            if (piece == null || !piece.m_noSupportWear) return;
            // A fresh answer is left alone.
            if (Result.ContainsKey(piece) && !_dirty && Time.time - _solvedAt <= Refresh) return;
            Begin(piece);
            Advance(BackgroundBudget);
        }

        static WearNTear Ahead()
        {
            var gameCamera = GameCamera.instance;
            if (gameCamera == null) return null;
            var t = gameCamera.transform;
            // The ray reaches CacheAge units and hits only the piece layers.
            if (!Physics.Raycast(t.position, t.forward, out var hit, CacheAge, _pieceMask)) return null;
            return hit.collider.GetComponentInParent<WearNTear>();
        }

        /// <summary>
        /// Finds the nearest piece origin within 15 units of the player, comparing squared
        /// distances.
        /// </summary>
        static WearNTear Nearest()
        {
            var p = Player.m_localPlayer.transform.position;
            int n = Physics.OverlapSphereNonAlloc(p, 15f, Hits, _pieceMask);
            WearNTear best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var candidate = Hits[i].GetComponentInParent<WearNTear>();
                if (candidate == null) continue;
                float d = (candidate.transform.position - p).sqrMagnitude;
                if (d >= bestDistance) continue;
                bestDistance = d;
                best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Resets only the walk in progress; Result, Cache and Cells are kept. Materials is emptied
        /// too, so material values are read again each walk. Setting _reorder makes the first round
        /// build Round.
        /// </summary>
        static void Clear()
        {
            Nodes.Clear();
            Index.Clear();
            AtOrder.Clear();
            Round.Clear();
            Materials.Clear();
            _rounds = _steps = _roundPos = _read = 0;
            _solving = _changed = false;
            _prepared = 0;
            _reorder = true;
        }

        static void Begin(WearNTear piece)
        {
            // A different ZNetScene instance drops every cache and result.
            if (_scene != ZNetScene.instance)
            {
                _scene = ZNetScene.instance;
                Cache.Clear();
                Cells.Clear();
                Result.Clear();
            }
            // The geometry cache is bounded at 50000 entries by discarding it whole.
            if (Cache.Count > 50000) { Cache.Clear(); Cells.Clear(); }
            Clear();
            // Begin clears _dirty, so changes made up to this point are covered by the new walk.
            _dirty = false;
            _solving = true;
            // Overlap mask for Measure; colliders on these layers that do not belong to a piece
            // count as ground.
            if (_mask == 0) _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            if (_terrain < 0) _terrain = LayerMask.NameToLayer("terrain");
            // While the NoBuildCost global key is set, Damage never breaks a piece.
            _noFall = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            // The hovered piece becomes node 0, and Read pulls in its neighbours from there.
            NodeOf(piece);
        }

        /// <summary>
        /// Runs the walk in three resumable phases: reading geometry, preparing nodes from the
        /// game's state, and stepping rounds. It returns when the budget runs out and continues
        /// from the same counters on the next call. The deadline is checked only every 16 reads, 32
        /// prepares or 256 steps, so a call can overrun the budget slightly.
        /// </summary>
        static void Advance(float budget)
        {
            float deadline = Time.realtimeSinceStartup + budget;
            // Read can append nodes, so this loop grows the walk breadth-first until no new piece
            // is reached or MaxPieces freezes the edge.
            while (_read < Nodes.Count)
            {
                Read(_read++);
                if ((_read & 15) == 0 && Time.realtimeSinceStartup > deadline) return;
            }
            // Taken once per walk, before the first prepare; Break then shrinks it to track the
            // game's list.
            if (_prepared == 0) _listCount = WearNTear.GetAllInstances().Count;
            while (_prepared < Nodes.Count)
            {
                Prepare(_prepared++);
                if ((_prepared & 31) == 0 && Time.realtimeSinceStartup > deadline) return;
            }
            while (true)
            {
                // At the end of a round, stop when a full round changed nothing (never before the
                // first round) or when a cap is reached; otherwise start another round.
                if (_roundPos >= Round.Count)
                {
                    if (_rounds > 0 && !_changed) break;
                    if (_rounds >= MaxRounds || _steps >= MaxSteps) break;
                    StartRound();
                    continue;
                }
                if (Step(Round[_roundPos++])) _changed = true;
                if ((++_steps & 255) == 0 && Time.realtimeSinceStartup > deadline) return;
            }

            // When finished, every node inside the walk gets a result, including dead nodes, which
            // are marked as breaking.
            _solving = false;
            _solvedAt = Time.time;
            // Results are bounded at 30000 by dropping them all before this walk's are stored.
            if (Result.Count > 30000) Result.Clear();
            foreach (var node in Nodes)
            {
                // Outside nodes hold the game's own value, not a solved one.
                if (node.Outside || node.Piece == null) continue;
                Result[node.Piece] = new Shown { Value = node.Value, Max = node.Max, Min = node.Min, Breaks = !node.Alive };
            }
        }

        /// <summary>
        /// Returns the node index for a piece, adding the piece on first sight.
        /// </summary>
        static int NodeOf(WearNTear piece)
        {
            if (Index.TryGetValue(piece, out int existing)) return existing;
            var node = new Node { Piece = piece };
            Properties(node);
            // Pieces that take no support wear are fixed anchors at full Max support, grounded and
            // never read.
            if (!piece.m_noSupportWear) { node.Static = node.Grounded = true; node.Value = node.Max; }
            else if (Nodes.Count >= MaxPieces)
            {
                // Past MaxPieces the walk stops growing: the piece keeps the game's current
                // support as a fixed value and is kept out of Result.
                node.Static = node.Outside = true;
                node.Value = SupportNow(piece);
            }
            int i = Nodes.Count;
            Nodes.Add(node);
            Index[piece] = i;
            return i;
        }

        /// <summary>
        /// Fills a node's four material values, invoking the reflected method once per material
        /// type per walk; its four out parameters come back in args.
        /// </summary>
        static void Properties(Node node)
        {
            var material = node.Piece.m_materialType;
            if (!Materials.TryGetValue(material, out float[] values))
            {
                var args = new object[4];
                MaterialProperties.Invoke(node.Piece, args);
                // max, min, horizontal loss, vertical loss
                values = new[] { (float)args[0], (float)args[1], (float)args[2], (float)args[3] };
                Materials[material] = values;
            }
            node.Max = values[0];
            node.Min = values[1];
            node.Horizontal = values[2];
            node.Vertical = values[3];
        }

        /// <summary>
        /// World position of the piece's centre of mass, its local offset rotated into world space.
        /// </summary>
        static Vector3 Com(WearNTear piece)
        {
            return piece.transform.position + piece.transform.rotation * piece.m_comOffset;
        }

        /// <summary>
        /// Reads one node's geometry, cached or freshly measured, and turns the neighbouring pieces
        /// into links and rests, creating their nodes.
        /// </summary>
        static void Read(int i)
        {
            Node node = Nodes[i];
            if (node.Static || node.Read) return;
            node.Read = true;
            // A destroyed piece becomes a dead, fixed node, so links to it are ignored.
            if (node.Piece == null) { node.Static = true; node.Alive = false; return; }
            Geometry g;
            if (!Cache.TryGetValue(node.Piece, out g) || !Fresh(g))
            {
                g = Measure(node.Piece);
                Cache[node.Piece] = g;
                // Indexed by the cell of the piece's own position so Forget can find it.
                long key = CellOf(node.Piece.transform.position, 0, 0, 0);
                if (!Cells.TryGetValue(key, out var held)) Cells[key] = held = new List<WearNTear>();
                held.Add(node.Piece);
            }
            node.Touching = g.Touching;
            // Grounded pieces need no links, because Prepare holds them at Max.
            if (g.Grounded) { node.Grounded = true; return; }
            for (int k = 0; k < g.LinkPieces.Count; k++) node.Links.Add(new Link { To = NodeOf(g.LinkPieces[k]), Factor = g.LinkFactors[k] });
            for (int k = 0; k < g.RestPieces.Count; k++) node.Rests.Add(new Rest { To = NodeOf(g.RestPieces[k]), Factor = g.RestFactors[k] });
            node.Pairs = g.Pairs;
        }

        /// <summary>
        /// A measurement is stale after CacheAge seconds, or once any linked piece has been
        /// destroyed.
        /// </summary>
        static bool Fresh(Geometry g)
        {
            if (Time.time - g.At > CacheAge) return false;
            foreach (var piece in g.LinkPieces) if (piece == null) return false;
            return true;
        }

        /// <summary>
        /// Finds what a piece touches and how support can flow into it. Each solid collider is
        /// enlarged and overlapped: terrain or any non-piece collider grounds the piece, supporting
        /// pieces become links, and those below the centre of mass also become rests.
        /// </summary>
        static Geometry Measure(WearNTear piece)
        {
            var g = new Geometry { At = Time.time };
            piece.GetComponentsInChildren(true, Own);
            Vector3 com = Com(piece);
            HitColliders.Clear();
            HitPieces.Clear();
            bool terrain = false;
            bool first = true;
            foreach (var collider in Own)
            {
                if (collider == null || collider.isTrigger || collider.attachedRigidbody != null) continue;
                Vector3 center;
                Vector3 halves;
                Quaternion rotation;
                if (collider is BoxCollider box)
                {
                    var t = box.transform;
                    rotation = t.rotation;
                    center = t.position + t.TransformVector(box.center);
                    Vector3 s = t.lossyScale;
                    // Box size in world scale; it is still the full size here and is halved below.
                    halves = new Vector3(s.x * box.size.x, s.y * box.size.y, s.z * box.size.z);
                }
                else
                {
                    rotation = Quaternion.identity;
                    center = collider.bounds.center;
                    // Other shapes use their world-space axis-aligned bounds.
                    halves = collider.bounds.size;
                }
                // Adds 0.3 to each full size, which is 0.15 per side, then halves it. A 2 x 0.2 x
                // 2 box at unit scale therefore queries with half-extents (1.15, 0.25, 1.15), so
                // neighbours that merely touch are found.
                halves = (halves + new Vector3(0.3f, 0.3f, 0.3f)) * 0.5f;

                int n = Physics.OverlapBoxNonAlloc(center, halves, Hits, rotation, _mask);
                for (int i = 0; i < n; i++)
                {
                    var other = Hits[i];
                    if (other.attachedRigidbody != null || other.isTrigger || Own.Contains(other)) continue;
                    var otherPiece = other.GetComponentInParent<WearNTear>();
                    // Touching comes only from the first collider examined. It includes pieces on
                    // the terrain layer and pieces that do not support, since TellAll uses it.
                    if (first && otherPiece != null) g.Touching.Add(otherPiece);
                    if (other.gameObject.layer == _terrain) { terrain = true; continue; }
                    // Any hit that is not part of a piece counts as ground.
                    if (otherPiece == null) { terrain = true; continue; }
                    // Pieces that do not carry weight are not linked.
                    if (!otherPiece.m_supports) continue;
                    HitColliders.Add(other);
                    HitPieces.Add(otherPiece);
                }
                first = false;
            }
            // Returns before any links are built.
            if (terrain) { g.Grounded = true; return g; }

            Losses(piece, out float horizontal, out float vertical);
            var supports = new List<Vector3>();
            for (int i = 0; i < HitPieces.Count; i++)
            {
                var other = HitPieces[i];
                Vector3 otherCom = Com(other);
                // Distances from this centre of mass to the other piece's centre of mass and to
                // its origin, each plus 0.1. The shorter one is used unless the piece forces the
                // centre-of-mass distance.
                float dv = Vector3.Distance(com, otherCom) + 0.1f;
                float dh = Vector3.Distance(com, other.transform.position) + 0.1f;
                if (dh < dv && !piece.m_forceCorrectCOMCalculation) dv = dh;

                g.LinkPieces.Add(other);
                // Sideways link. With a horizontal loss of 0.1 and a distance of 2 the factor is
                // 0.8, so a neighbour at 100 supplies 80. A piece hit by several colliders is
                // linked several times.
                g.LinkFactors.Add(1f - horizontal * dv);

                Vector3 point = SupportPoint(com, otherCom, HitColliders[i]);
                // Only a support point at most 0.05 above the centre of mass can carry the piece
                // from below.
                if (point.y < com.y + 0.05f)
                {
                    Vector3 dir = (point - com).normalized;
                    if (dir.y < 0f)
                    {
                        // steepness runs from 0 for a flat direction to 1 for straight down. With
                        // dir.y = -1, acos(0) / (pi/2) = 1 and the vertical loss is used; with
                        // dir.y near 0, acos(1) = 0 and the horizontal loss is used.
                        float steepness = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (Mathf.PI * 0.5f);
                        g.LinkPieces.Add(other);
                        g.LinkFactors.Add(1f - Mathf.Lerp(horizontal, vertical, steepness) * dv);
                    }
                    // Rests and supports are appended together, so an index into supports is the
                    // same index into RestPieces, which is what Pairs relies on.
                    g.RestPieces.Add(other);
                    g.RestFactors.Add(1f - vertical * dv);
                    supports.Add(point);
                }
            }

            // Supports on opposite sides (at least 100 degrees apart seen from above) carry the piece as a pair.
            for (int i = 0; i < supports.Count - 1; i++)
            {
                Vector3 a = supports[i] - com; a.y = 0f;
                for (int j = i + 1; j < supports.Count; j++)
                {
                    Vector3 b = supports[j] - com; b.y = 0f;
                    // Compares the horizontal offsets. Supports east and west of the centre are
                    // 180 degrees apart and pair; a support straight below has a zero offset,
                    // which Vector3.Angle reports as 0, so it never pairs.
                    if (Vector3.Angle(a, b) < 100f) continue;
                    g.Pairs.Add(i);
                    g.Pairs.Add(j);
                }
            }
            return g;
        }

        /// <summary>
        /// Reads the same per-walk material cache as Properties but returns only the two loss
        /// values.
        /// </summary>
        static void Losses(WearNTear piece, out float horizontal, out float vertical)
        {
            var material = piece.m_materialType;
            if (!Materials.TryGetValue(material, out float[] values))
            {
                var args = new object[4];
                MaterialProperties.Invoke(piece, args);
                values = new[] { (float)args[0], (float)args[1], (float)args[2], (float)args[3] };
                Materials[material] = values;
            }
            horizontal = values[2];
            vertical = values[3];
        }

        // A non-convex mesh has no closest point; cast down onto it instead, and if that misses take the
        // midpoint of the two centres of mass.
        static Vector3 SupportPoint(Vector3 com, Vector3 otherCom, Collider collider)
        {
            if (collider is MeshCollider mesh && !mesh.convex)
            {
                if (!mesh.Raycast(new Ray(com, Vector3.down), out var mHit, 10f))
                    return (com + otherCom) * 0.5f;
                return mHit.point;
            }
            return collider.ClosestPoint(com);
        }

        /// <summary>
        /// Copies the game's current state into one dynamic node once reading is done, so the
        /// simulation starts from where the game is.
        /// </summary>
        static void Prepare(int i)
        {
            Node node = Nodes[i];
            if (node.Outside || node.Static || !node.Alive) return;
            WearNTear piece = node.Piece;
            if (piece == null) { node.Alive = false; return; }

            // AtOrder lets Break find the node sitting at the end of the list.
            node.Order = ListIndex(piece);
            AtOrder[node.Order] = i;
            // When set, the node clears its touching neighbours' memory on its next step.
            node.Tell = TellNeighbours(piece);
            node.Value = node.Grounded ? node.Max : SupportNow(piece);

            // The game's three remembered lists are parallel. An entry whose piece or collider is
            // gone is recorded as -2, which forces a recompute.
            var remembered = RememberedPieces(piece);
            var values = RememberedValues(piece);
            var colliders = RememberedColliders(piece);
            for (int k = 0; k < remembered.Count && k < values.Count; k++)
            {
                var other = remembered[k];
                if (other == null || k >= colliders.Count || colliders[k] == null) { node.Memory.Add(new Memory { To = -2 }); continue; }
                // Neighbours inside the walk are followed live; any other neighbour keeps its
                // current game support as a fixed value for the whole walk.
                if (Index.TryGetValue(other, out int outer) && !Nodes[outer].Outside)
                    node.Memory.Add(new Memory { To = outer, Value = values[k] });
                else
                    node.Memory.Add(new Memory { To = -1, Value = values[k], Fixed = SupportNow(other) });
            }
        }

        // Each round steps the pieces in the game's list order; the order is rebuilt only after a break.
        static void StartRound()
        {
            _rounds++;
            _changed = false;
            _roundPos = 0;
            // Without a break, Round keeps its order and only the skip marks are cleared.
            if (!_reorder)
            {
                foreach (int i in Round) Nodes[i].Skip = false;
                return;
            }
            _reorder = false;
            Round.Clear();
            for (int i = 0; i < Nodes.Count; i++)
            {
                Node node = Nodes[i];
                node.Skip = false;
                // Only living, dynamic nodes with a list index of zero or more take part. Grounded
                // nodes are included so they can pass on a pending Tell.
                if (node.Alive && !node.Outside && !node.Static && node.Order >= 0) Round.Add(i);
            }
            // Sorted by game list index, so nodes step in list order.
            Round.Sort((a, b) => Nodes[a].Order.CompareTo(Nodes[b].Order));
        }

        static float ValueOf(int j)
        {
            return Nodes[j].Value;
        }

        /// <summary>
        /// Updates one node and returns whether anything changed, which keeps Advance running more
        /// rounds.
        /// </summary>
        static bool Step(int i)
        {
            Node node = Nodes[i];
            if (!node.Alive || node.Skip) return false;

            // Grounded nodes stay at Max; their only work is a pending Tell.
            if (node.Grounded)
            {
                if (!node.Tell) return false;
                TellAll(node);
                return true;
            }

            // While every remembered support still carries the value it had, the support has not moved
            // and is not re-evaluated.
            if (node.Memory.Count > 0)
            {
                // ok counts matching entries. The loop stops at the first missing neighbour, dead
                // node or changed value, so ok equals Memory.Count only when every entry still
                // matches. strongest covers only the entries checked.
                int ok = 0;
                float strongest = 0f;
                foreach (var memory in node.Memory)
                {
                    if (memory.To == -2) break;
                    if (memory.To >= 0 && !Nodes[memory.To].Alive) break;
                    float now = memory.To >= 0 ? ValueOf(memory.To) : memory.Fixed;
                    if (now > strongest) strongest = now;
                    if (!now.Equals(memory.Value)) break;
                    ok++;
                }
                // When the supports are unchanged and still carry at least the node's own value,
                // only the break check runs.
                if (ok == node.Memory.Count && strongest >= node.Value) return Damage(i);
                // Any mismatch discards all memory and recomputes from the links.
                node.Memory.Clear();
            }

            bool broadcasts = false;
            // TellAll clears the flag, so each set flag makes the node tell its neighbours only
            // once.
            if (node.Tell) { TellAll(node); broadcasts = true; }

            // The best single path is a neighbour's value times the link factor, and pairs average
            // two rests. For example, rests at 60 and 50 with factor 0.9 give (54 + 45) / 2 =
            // 49.5, while a link giving 100 x 0.8 = 80 makes the best 80.
            float best = 0f;
            foreach (var link in node.Links)
                if (Nodes[link.To].Alive) best = Mathf.Max(best, ValueOf(link.To) * link.Factor);
            for (int k = 0; k + 1 < node.Pairs.Count; k += 2)
            {
                var a = node.Rests[node.Pairs[k]];
                var b = node.Rests[node.Pairs[k + 1]];
                if (!Nodes[a.To].Alive || !Nodes[b.To].Alive) continue;
                best = Mathf.Max(best, (ValueOf(a.To) * a.Factor + ValueOf(b.To) * b.Factor) * 0.5f);
            }
            // Memory is rebuilt from the rests only, at their current values.
            foreach (var rest in node.Rests)
                if (Nodes[rest.To].Alive) node.Memory.Add(new Memory { To = rest.To, Value = ValueOf(rest.To) });
            // Never above the material's Max.
            best = Mathf.Min(best, node.Max);

            // The comparison is exact, so any change, however small, counts and keeps rounds
            // running until values stop moving or a cap is reached.
            if (!best.Equals(node.Value))
            {
                node.Value = best;
                broadcasts = true;
            }
            // An unsupported node keeps no memory, so it is recomputed on every step.
            if (node.Value < node.Min) node.Memory.Clear();
            return Damage(i) || broadcasts;
        }

        /// <summary>
        /// Breaks a node whose value fell below Min, if the piece can break; returns true on a
        /// break.
        /// </summary>
        static bool Damage(int i)
        {
            Node node = Nodes[i];
            if (node.Value >= node.Min) return false;
            // Decided once per node. Nothing breaks while NoBuildCost is set, and a piece whose
            // Piece component says it cannot be removed never breaks; a missing component allows
            // the break.
            if (!node.CanBreakKnown)
            {
                node.CanBreakKnown = true;
                var component = node.Piece ? node.Piece.GetComponent<Piece>() : null;
                node.CanBreak = !_noFall && (component == null || component.CanBeRemoved());
            }
            if (!node.CanBreak) return false;
            Break(i);
            return true;
        }

        /// <summary>
        /// Makes every touching node in the walk re-evaluate on its next step by dropping its
        /// memory.
        /// </summary>
        static void TellAll(Node node)
        {
            node.Tell = false;
            foreach (var other in node.Touching)
            {
                if (other == null || !Index.TryGetValue(other, out int j)) continue;
                Nodes[j].Memory.Clear();
            }
        }

        // A broken piece leaves the game's list; the piece at the end of the list takes its place.
        static void Break(int i)
        {
            Node node = Nodes[i];
            node.Alive = false;
            // The next round rebuilds Round without the dead node.
            _reorder = true;
            AtOrder.Remove(node.Order);
            _listCount--;
            // With 10 pieces listed, breaking the one at index 3 leaves 9, and the node at index 9
            // moves to 3. It is marked Skip because the round has already passed index 3, so it is
            // not stepped again at its old place later in this round. If the last slot holds no
            // node of the walk, nothing moves.
            if (AtOrder.TryGetValue(_listCount, out int moved) && moved != i)
            {
                AtOrder.Remove(_listCount);
                Nodes[moved].Order = node.Order;
                Nodes[moved].Skip = true;
                AtOrder[node.Order] = moved;
            }
        }

        /// <summary>
        /// Turns a result into a label, a colour and a bar length.
        /// </summary>
        void Display(WearNTear piece, Shown shown)
        {
            if (_root == null && !Build()) return;
            Show(true);

            float value = shown.Value, max = shown.Max, min = shown.Min;
            string label;
            Color color;
            var bad = new Color(1f, 0.25f, 0.2f);
            // Bar fraction across the min to max range: with min 5, max 100 and value 52.5 it is
            // 0.5. A range with max <= min shows as full.
            float fraction = max > min ? Mathf.Clamp01((value - min) / (max - min)) : 1f;
            if (!piece.m_noSupportWear)
            {
                label = "Needs no support";
                color = new Color(0.6f, 0.8f, 1f);
                fraction = 1f;
            }
            else if (shown.Breaks)
            {
                label = "Will collapse";
                color = bad;
                fraction = 0f;
            }
            else if (value < min)
            {
                label = "Unsupported";
                color = bad;
            }
            else if (value >= max - 0.001f)
            {
                label = "Stability 100%";
                color = new Color(0.6f, 0.8f, 1f);
            }
            else
            {
                // The colour reaches full green at half of Max. With min 5 and max 100, a value of
                // 20 gives t = 15 / 45 = 0.33, red shading toward yellow, while 52.5 is already
                // green and the label reads 50%.
                float t = Mathf.Clamp01((value - min) / (max * 0.5f - min));
                color = t < 0.5f
                    ? Color.Lerp(bad, new Color(1f, 0.85f, 0.2f), t * 2f)
                    : Color.Lerp(new Color(1f, 0.85f, 0.2f), new Color(0.35f, 1f, 0.35f), (t - 0.5f) * 2f);
                label = string.Format("Stability {0}%", Mathf.FloorToInt(fraction * 100f));
            }
            // Raw numbers are shown in smaller grey text, with the value floored at 0.
            if (ShowValue() && piece.m_noSupportWear && !shown.Breaks)
                label += string.Format(" <size=80%><color=#C8C8C8>({0:0.#}/{1:0}, needs {2:0})</color></size>", Mathf.Max(0f, value), max, min);
            _text.text = label;
            _text.color = color;
            _fillImage.color = color;
            // The fill spans at most 70 of the bar's 72 units, and at least 1 so it never
            // vanishes.
            _fill.sizeDelta = new Vector2(Mathf.Max(1f, 70f * fraction), 0f);
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        void Show(bool on)
        {
            if (_root == null || _root.activeSelf == on) return;
            _root.SetActive(on);
        }

        /// <summary>
        /// Builds the meter under the crosshair's parent. Returns false while the HUD has no
        /// crosshair, so Display tries again on a later frame.
        /// </summary>
        bool Build()
        {
            var hud = Hud.instance;
            if (hud == null || hud.m_crosshair == null) return false;
            RectTransform anchor = hud.m_crosshair.rectTransform;

            _root = new GameObject("FentetorStabilityMeter", typeof(RectTransform));
            var root = (RectTransform)_root.transform;
            root.SetParent(anchor.parent, false);
            root.anchorMin = anchor.anchorMin;
            root.anchorMax = anchor.anchorMax;
            root.pivot = new Vector2(0.5f, 1f);
            // Placed 20 units below the crosshair, hanging from its top edge.
            root.anchoredPosition = anchor.anchoredPosition + new Vector2(0f, -20f);
            root.sizeDelta = new Vector2(300f, 30f);

            var barPad = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            var barPadRect = (RectTransform)barPad.transform;
            barPadRect.SetParent(root, false);
            barPadRect.anchorMin = barPadRect.anchorMax = new Vector2(0.5f, 1f);
            barPadRect.pivot = new Vector2(0.5f, 1f);
            barPadRect.anchoredPosition = Vector2.zero;
            // A 72 x 7 dark backdrop; the fill sits 1 unit in from its left, top and bottom.
            barPadRect.sizeDelta = new Vector2(72f, 7f);
            var background = barPad.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.6f);
            background.raycastTarget = false;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            _fill = (RectTransform)fill.transform;
            _fill.SetParent(barPadRect, false);
            _fill.anchorMin = new Vector2(0f, 0f);
            // Anchored to the left edge and stretched vertically; only its width changes, through
            // sizeDelta in Display.
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.pivot = new Vector2(0f, 0.5f);
            _fill.anchoredPosition = new Vector2(1f, 0f);
            _fill.offsetMin = new Vector2(1f, 1f);
            _fill.offsetMax = new Vector2(1f, -1f);
            _fillImage = fill.GetComponent<Image>();
            _fillImage.raycastTarget = false;

            var textObject = new GameObject("Text", typeof(RectTransform));
            var textRect = (RectTransform)textObject.transform;
            textRect.SetParent(root, false);
            textRect.anchorMin = textRect.anchorMax = new Vector2(0.5f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            // The label sits 9 units below the top, under the bar.
            textRect.anchoredPosition = new Vector2(0f, -9f);
            textRect.sizeDelta = new Vector2(300f, 22f);
            _text = textObject.AddComponent<TextMeshProUGUI>();
            // Borrows the hover text's font when there is one.
            if (hud.m_hoverName != null)
            {
                _text.font = hud.m_hoverName.font;
                _text.fontSharedMaterial = hud.m_hoverName.fontSharedMaterial;
            }
            _text.fontSize = 16;
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.raycastTarget = false;
            // Needed for the size and colour tags that ShowValue adds.
            _text.richText = true;
            return true;
        }
    }
}
