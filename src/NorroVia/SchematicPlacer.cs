/*
 * Places a chosen schematic: Choose builds a ghost of it a few pieces a frame on the host's
 * Runner, Tick (once a frame, after every Update) moves the ghost to where the player aims, turns
 * it with the wheel or raises it with the free key held, and snaps it onto a building aimed at;
 * Paste puts the pieces down there, bottom first and a batch a frame, skipping those already
 * standing there and those whose prefab the game lacks. The Host holds the settings, the check
 * that the placing tool is in use, the switches to flip while the ghost shows, and what to say
 * after a paste.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrabeDex;
using UnityEngine;
using UnityEngine.Rendering;
using Entry = NorroVia.SchematicLibrary.Entry;
using Object = UnityEngine.Object;

namespace NorroVia
{
    internal static class SchematicPlacer
    {
        // What the placer needs from its owner; the lambdas are read on each use.
        internal sealed class Host
        {
            public MonoBehaviour Runner;               // runs the ghost building and the paste
            public Func<Player, bool> Allowed;
            public Func<KeyboardShortcut> FreeKey;
            public Func<float> HeightStep;
            public Func<int> GhostPieces;
            public float Reach;
            public Action<bool> Placing;               // true when the ghost shows, false when it hides
            public Action<Player, Plan, List<Piece>> Done;
        }

        // One paste: its name, how many pieces already stood there, and the prefabs left out.
        internal sealed class Plan
        {
            public string Name;
            public int AlreadyThere;
            public readonly SortedDictionary<string, int> Missing = new SortedDictionary<string, int>();
        }

        // Spreads the work out over frames, so a big building does not show as a stuck screen.
        private const int PastePerFrame = 150;
        private static readonly Color GhostTint = new Color(0.12f, 0.30f, 0.40f);
        // The snap points of each prefab, in its own coordinates, asked once per prefab.
        private static readonly Dictionary<string, List<Vector3>> PrefabSnaps = new Dictionary<string, List<Vector3>>();
        // The pieces the last paste put down, to take straight out again. Lives here so that
        // deleting a schematic from the list, or changing it, does not forget it.
        internal static readonly List<Piece> LastPaste = new List<Piece>();
        internal static string LastPasteName { get; private set; } = "";
        private static bool _pasting;  // not while a paste is still going

        /// <summary>
        /// Reused by Snap every frame, cleared before each use.
        /// </summary>
        private static readonly List<Transform> Targets = new List<Transform>();
        private static readonly List<Piece> TargetPieces = new List<Piece>();
        private static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

        private static bool _aimValid;                 // the ghost is following the aim, and the click is ours
        private static Host _host;
        private static string _name, _file;           // the chosen one's name and file
        private static float _ground;
        private static bool _shown;                   // the host was told the ghost shows
        private static List<Entry> _entries;          // what the chosen one is (mirrored if asked)
        private static List<Vector3> _snaps;
        private static GameObject _ghost;
        private static int _ghostGeneration;          // so a ghost that is being built for a schematic
        // chosen afterwards just stops on its own
        private static bool _building;                // the ghost is still being built, do not place yet
        private static Vector3 _pos;                  // where the ghost is, and the place each piece goes
        private static Quaternion _rot;               // towards
        private static float _wheel;                  // scroll not yet worth a turn, kept between frames
        private static float _height;                 // how much the free placement key has raised or
        // lowered it, on top of the ground it is chosen over
        private static int _lastTurn;                 // the ghost's turn last frame, to find out what
        private static bool _turnKnown;               // the game's own key did to it

        internal static bool Chosen => _entries != null;
        internal static string ChosenFile => _file;
        internal static bool Pasting => _pasting;

        // === Putting one down ===

        internal static void Choose(Host host, string name, string file, List<Entry> pieces, Vector3 size, float ground)
        {
            // Drop clears _entries, so it has to come before they are set for the new choice.
            Drop();
            _host = host;
            _name = name;
            _file = file;
            _ground = ground;
            _entries = pieces;
            // Taken from the entries as given (mirrored if asked), so the snap points match the
            // ghost that is shown.
            _snaps = SnapsOf(_entries);
            _height = 0;
            host.Runner.StartCoroutine(BuildGhost(_entries, size));
        }

        // Every snap point of the pieces of the schematic, relative to the middle of its bottom.
        private static List<Vector3> SnapsOf(List<Entry> entries)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (Entry e in entries)
            {
                // Asked once per prefab name, then reused for every piece and every schematic.
                if (!PrefabSnaps.TryGetValue(e.Prefab, out List<Vector3> local)) PrefabSnaps[e.Prefab] = local = Mirror.SnapsOf(Tools.PieceOf(e.Prefab));
                // Each snap point turned by the piece's rotation and moved to its place.
                foreach (Vector3 s in local) points.Add(e.Pos + e.Rot * s);
            }
            return points;
        }

        // Drops the chosen schematic and its ghost.
        internal static void Drop()
        {
            // A BuildGhost still running sees the changed generation at its next piece and stops.
            _ghostGeneration++;
            Show(false);
            if (_ghost != null) Object.Destroy(_ghost);
            _ghost = null;
            _file = null;
            _entries = null;
            _building = false;
            _aimValid = false;
        }

        // The ghost is built a few pieces a frame, under a root that stays hidden until it is placed.
        // A schematic with more pieces than the ghost may show gets that many, spread over it, and a
        // box around it.
        private static IEnumerator BuildGhost(List<Entry> entries, Vector3 size)
        {
            int generation = ++_ghostGeneration;
            _building = true;
            GameObject root = new GameObject("NorroVia_SchematicGhost");
            // Kept hidden until complete; Tick shows it once it is aimed.
            root.SetActive(false);
            // Set at once, so Drop can destroy a ghost that is still half built.
            _ghost = root;
            // With more entries than the ghost may show, every step-th one is taken: 4500 entries
            // and 1500 allowed give a step of 3.
            float step = entries.Count <= _host.GhostPieces() ? 1f : (float)entries.Count / _host.GhostPieces();
            int made = 0;
            // The float step keeps the spread even for uneven ratios. (int)at rounds down and
            // stays below Count.
            for (float at = 0; at < entries.Count; at += step)
            {
                if (generation != _ghostGeneration || root == null) yield break; // dismissed while building
                Entry e = entries[(int)at];
                GameObject part = GhostCopy(e.Prefab);
                if (part != null)
                {
                    part.transform.SetParent(root.transform, false);
                    part.transform.localPosition = e.Pos;
                    part.transform.localRotation = e.Rot;
                }
                // Counts attempts, including prefabs that were not found.
                if (++made % 40 == 0) yield return null;
            }
            if (step > 1f) Box(root, size);
            // Only the newest build may clear _building; an older one that ran out has been
            // replaced.
            if (generation == _ghostGeneration) _building = false;
        }

        // A copy of one prefab that is only shown: no scripts, physics, lights or sound, on the ghost layer.
        private static GameObject GhostCopy(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return null;
            TerrainModifier modifier = prefab.GetComponentInChildren<TerrainModifier>();
            bool wasOn = modifier != null && modifier.enabled;
            if (modifier != null) modifier.enabled = false;
            // These flags make the copy register no network object and change no terrain. The
            // finally block turns them off again even if Instantiate throws, and gives the
            // prefab's TerrainModifier back its own state.
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            GameObject part;
            // Made far below the world; it is moved under the ghost root afterwards.
            try { part = Object.Instantiate(prefab, new Vector3(0, -5000f, 0), Quaternion.identity); }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
                if (modifier != null) modifier.enabled = wasOn;
            }
            part.name = name + " (ghost)";
            MonoBehaviour[] behaviours = part.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
                if (behaviours[i] != null) Object.DestroyImmediate(behaviours[i]);
            // Joints go before rigidbodies, because a Joint requires a Rigidbody on its object.
            foreach (Joint joint in part.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(joint);
            foreach (Rigidbody body in part.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
            // Without colliders the aim ray in Aim cannot hit the ghost itself.
            foreach (Collider collider in part.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (Light light in part.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(light);
            foreach (Component c in part.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string type = c.GetType().Name;
                if (type == "AudioSource") Object.DestroyImmediate(c);
                else if (type == "ParticleSystem") c.gameObject.SetActive(false);
            }
            int ghost = LayerMask.NameToLayer("ghost");
            foreach (Transform t in part.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
            if (MaterialMan.instance != null) MaterialMan.instance.SetValue(part, ShaderProps._EmissionColor, GhostTint, false);
            return part;
        }

        private static void Box(GameObject root, Vector3 size)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return;
            GameObject go = new GameObject("Box");
            go.transform.SetParent(root.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.material = new Material(shader);
            line.startColor = line.endColor = new Color(0.20f, 0.90f, 1f, 0.85f);
            line.startWidth = line.endWidth = 0.08f;
            // Local coordinates, so the box moves and turns with the ghost root.
            line.useWorldSpace = false;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            float hw = size.x * 0.5f, hd = size.z * 0.5f, height = size.y;
            // The corners of the bottom, at the height of the anchor.
            Vector3 a = new Vector3(-hw, 0, -hd), b = new Vector3(hw, 0, -hd), c = new Vector3(hw, 0, hd), d = new Vector3(-hw, 0, hd);
            Vector3 up = Vector3.up * height;
            // One line round the bottom, up each corner and round the top; some edges are drawn
            // twice so that all 12 are covered.
            Vector3[] points =
            {
                a, b, c, d, a, a + up, b + up, b, b + up, c + up, c, c + up, d + up, d, d + up, a + up
            };
            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        // Shows or hides the ghost, and tells the host when that changes.
        private static void Show(bool on)
        {
            if (_ghost != null && _ghost.activeSelf != on) _ghost.SetActive(on);
            if (_shown == on) return;
            _shown = on;
            _host?.Placing?.Invoke(on);
        }

        // === Placing the ghost where you aim ===

        // Once a frame, after every Update.
        internal static void Tick()
        {
            if (_entries == null) return;
            // The ghost was destroyed from outside while no build was running, so the choice is
            // dropped too.
            if (_ghost == null && !_building) { Drop(); return; }
            // The ghost stays where it is while a paste goes down, and so do the host's switches.
            if (_pasting) return;
            Player player = Player.m_localPlayer;
            bool want = player != null && player.InPlaceMode() && _host.Allowed(player)
                && !_building && !Windows.IsOpen && !TextInput.IsVisible() && !Menu.IsVisible();
            // False until every check below passes; the click handler pastes only when it is true.
            _aimValid = false;
            if (!want || !Aim(player, out Vector3 hit, out bool onPiece))
            {
                Show(false);
                // Forgotten while hidden, so the first frame back does not count the whole change
                // since then as a turn.
                _turnKnown = false;
                return;
            }
            // While the game shows its own placement ghost, it turns it itself and the change of its
            // turn is followed here. Otherwise the scroll wheel is read here. With the free placement
            // key held, the turn raises or lowers the schematic instead.
            bool free = _host.FreeKey().IsPressed();
            // While the game's own ghost is active the game handles the wheel itself. Its change
            // of m_placeRotation since last frame is the move, for example from 3 to 4 gives 1.
            bool turnable = player.m_placementGhost != null && player.m_placementGhost.activeInHierarchy;
            int move = 0;
            if (turnable)
                move = _turnKnown ? player.m_placeRotation - _lastTurn : 0;
            else
            {
                _wheel += ZInput.GetMouseScrollWheel();
                if (_wheel > player.m_scrollAmountThreshold) move = 1;
                else if (_wheel < -player.m_scrollAmountThreshold) move = -1;
                if (move != 0) _wheel = 0;
            }
            if (move != 0 && free)
            {
                // With the free key held, the game's turn is undone so the wheel only raises or
                // lowers.
                if (turnable) player.m_placeRotation -= move;
                _height += move * _host.HeightStep();
                player.Message(MessageHud.MessageType.Center, $"Height {(_height >= 0 ? "+" : "")}{_height:0.00} m");
            }
            else if (move != 0 && !turnable) player.m_placeRotation += move;
            _lastTurn = player.m_placeRotation;
            _turnKnown = true;
            // 22.5 degrees per step, 16 steps to a full turn: a rotation of 3 is 67.5 degrees.
            Quaternion turn = Quaternion.Euler(0, 22.5f * player.m_placeRotation, 0);
            // Snapping ignores both the raised height and Ground. Otherwise the anchor goes Ground
            // lower than the aim, plus the free height: with Ground 0.5 and _height 0.25, a hit at
            // y 20 puts the bottom middle at 19.75.
            Vector3 pos = onPiece && !free ? Snap(hit, turn) : hit + Vector3.up * (_height - _ground);
            _ghost.transform.SetPositionAndRotation(pos, turn);
            Show(true);
            _pos = pos;
            _rot = turn;
            _aimValid = true;
        }

        private static bool Aim(Player player, out Vector3 point, out bool onPiece)
        {
            point = Vector3.zero;
            onPiece = false;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return false;
            // Up to the host's reach; triggers are ignored.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, _host.Reach, player.m_placeRayMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            onPiece = hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null;
            return true;
        }

        // Where the ghost goes when aimed at a building: moved so that the closest pair of one of its
        // own snap points and one of the building's snap points nearby meet, if they are within two
        // metres. Otherwise it stays where it is aimed.
        private static Vector3 Snap(Vector3 hit, Quaternion rot)
        {
            Targets.Clear();
            TargetPieces.Clear();
            // Building snap points within 6 m of where the aim hits.
            Piece.GetSnapPoints(hit, 6f, Targets, TargetPieces);
            if (Targets.Count == 0 || _snaps == null) return hit;
            // 4 is two metres squared. Only a pair closer than that moves the ghost.
            float best = 4f;
            Vector3 add = Vector3.zero;
            foreach (Vector3 local in _snaps)
            {
                Vector3 at = hit + rot * local;
                // 9 is three metres squared. Example: an own snap point 0.5 m from a building snap
                // point gives 0.25, so the ghost moves by that gap.
                if ((at - hit).sqrMagnitude > 9f) continue; // only its snap points within three metres of the aim
                foreach (Transform target in Targets)
                {
                    if (target == null) continue;
                    float d = (target.position - at).sqrMagnitude;
                    if (d >= best) continue;
                    best = d;
                    add = target.position - at;
                }
            }
            // add stays zero when no pair was close enough, so the ghost stays where it is aimed.
            return hit + add;
        }

        // === Building it ===

        // Pastes the chosen schematic where the ghost is, once the ghost is fully built and
        // follows the aim.
        internal static void Paste(Player player)
        {
            if (_aimValid && _ghost != null && !_building && !_pasting && _host.Runner != null) _host.Runner.StartCoroutine(Pasted(player));
        }

        private static IEnumerator Pasted(Player player)
        {
            _pasting = true;
            // Copied before the first yield, so the whole paste uses one place, turn and name.
            Vector3 pos = _pos;
            Quaternion rot = _rot;
            Host host = _host;
            List<Entry> entries = _entries;
            Plan plan = new Plan { Name = _name };
            int turn = player.m_placeRotation;
            SortedDictionary<string, int> missing = plan.Missing;
            int placed = 0;
            // Only the newest paste can be undone.
            LastPaste.Clear();
            LastPasteName = plan.Name;
            try
            {
                // The turn is only about the vertical axis, so ordering by the saved y is also
                // bottom first in the world.
                foreach (Entry e in entries.OrderBy(x => x.Pos.y)) // bottom first
                {
                    Piece piece = Tools.PieceOf(e.Prefab);
                    if (piece == null) { missing.TryGetValue(e.Prefab, out int n); missing[e.Prefab] = n + 1; continue; }
                    Vector3 at = pos + rot * e.Pos;
                    Quaternion facing = rot * e.Rot;
                    // Where the same piece already stands, none is placed on top of it.
                    if (PieceIndex.At(e.Prefab, at, facing, null) != null) { plan.AlreadyThere++; continue; }
                    EffectList effect = piece.m_placeEffect;
                    // Restored in the finally below, so the piece keeps its own effect even if
                    // placing throws.
                    if (placed > 0) piece.m_placeEffect = NoEffects; // the first one's effect, not one per piece
                    bool wasMirroring = Mirror.Mirroring; // placed as they are, not mirrored again
                    Mirror.Mirroring = true;
                    try
                    {
                        player.PlacePiece(piece, at, facing, false, false);
                        // The piece just placed is the last one in the game's list; kept to undo the paste.
                        List<Piece> placedPieces = Piece.s_allPieces;
                        Piece last = placedPieces.Count > 0 ? placedPieces[placedPieces.Count - 1] : null;
                        // The name check keeps a different last piece out of the undo list when
                        // this placement did not add one.
                        if (last != null && Utils.GetPrefabName(last.gameObject) == e.Prefab)
                            LastPaste.Add(last);
                    }
                    finally { Mirror.Mirroring = wasMirroring; piece.m_placeEffect = effect; }
                    if (++placed % PastePerFrame == 0) yield return null; // spread it over frames, so a big one does not show as a stuck screen
                }
            }
            finally
            {
                // Also runs when the coroutine is stopped. The turn goes back to what it was when
                // the paste began.
                _pasting = false;
                if (player != null) player.m_placeRotation = turn;
            }
            host.Done?.Invoke(player, plan, LastPaste);
        }

        // The prefabs a paste left out, "" when there were none.
        internal static string MissingText(Plan plan)
        {
            SortedDictionary<string, int> missing = plan.Missing;
            if (missing.Count == 0) return "";
            // Example: 3 of one prefab and 1 of another missing give "4 left out" and both
            // names. At most four names are listed, in sorted order.
            return $"{missing.Values.Sum()} left out, from mods not installed: {string.Join(", ", missing.Keys.Take(4))}{(missing.Count > 4 ? ", ..." : "")}";
        }
    }
}
