using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorroVia;

    // With the hammer out, one or two vertical mirror lines can be set. Every piece the local
    // player places or removes is then mirrored across them (with two lines: into all four
    // quarters), unless such a piece already stands at the image's spot. A key on a building
    // copies its side to the other side (or quarters), clearing those first.
    internal class Mirror : MonoBehaviour
    {
        /// <summary>
        /// Until replaced, this returns false, so Active and the hammer check in Update stay false
        /// and nothing is mirrored or drawn.
        /// </summary>
        internal static Func<bool> InCreative = () => false;

        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<KeyboardShortcut> PointKey;
        internal static ConfigEntry<KeyboardShortcut> SecondKey;
        internal static ConfigEntry<KeyboardShortcut> BuildingKey;
        internal static ConfigEntry<KeyboardShortcut> ClearKey;

        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("5 - Mirror", "Mirror building", true, "With the hammer out: N on a point and N on a second point sets a mirror line through both (snapped to the nearest snap point); Alt+N the same for a second line. Then every piece you place or remove is mirrored too (with two lines: in all four quarters), Shift+N on a building copies that side to the others (clearing them first), Ctrl+N removes the lines.");
            PointKey = config.Bind("5 - Mirror", "Line key", new KeyboardShortcut(KeyCode.N), "On a building piece: the mirror line runs through its middle, along its axis closest to where you look. On the ground: press on a first and a second point.");
            SecondKey = config.Bind("5 - Mirror", "Second line key", new KeyboardShortcut(KeyCode.N, KeyCode.LeftAlt), "The same for a second mirror line, e.g. across the first one: then every piece is placed in all four quarters.");
            BuildingKey = config.Bind("5 - Mirror", "Mirror building key", new KeyboardShortcut(KeyCode.N, KeyCode.LeftShift), "Aim at a building and press: every piece connected to it is mirrored to the other side of the line (with two lines: to the other three quarters).");
            ClearKey = config.Bind("5 - Mirror", "Clear line key", new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl), "Removes the mirror lines: no more mirroring.");
            // Keys still on Y are moved to the new defaults.
            if (PointKey.Value.MainKey == KeyCode.Y)
            {
                // Only the main key is compared, so Y with any modifiers is reset too. SecondKey
                // is not checked.
                PointKey.Value = new KeyboardShortcut(KeyCode.N);
            }
            if (BuildingKey.Value.MainKey == KeyCode.Y)
            {
                BuildingKey.Value = new KeyboardShortcut(KeyCode.N, KeyCode.LeftShift);
            }
            if (ClearKey.Value.MainKey == KeyCode.Y)
            {
                ClearKey.Value = new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl);
            }
        }

        internal static void Patch(Harmony harmony)
        {
            // Harmony binds the postfix's piece, pos and rot by parameter name, so they must keep
            // the names PlacePiece uses. __instance is the placing player.
            harmony.Patch(AccessTools.Method(typeof(Player), "PlacePiece"), postfix: new HarmonyMethod(typeof(Mirror), nameof(Placed)));
            // A prefix, so the piece still stands and its position and rotation can be read before
            // it goes.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "Remove"), prefix: new HarmonyMethod(typeof(Mirror), nameof(Removing)));
        }

        internal sealed class Line
        {
            public Vector3 Origin;
            public Vector3 Normal; // horizontal, unit length; pieces are mirrored across the plane through Origin with this normal

            /// <summary>
            /// Signed distance in metres, since Normal is unit length: positive on the side Normal
            /// points to, zero on the line.
            /// </summary>
            public float Side(Vector3 p)
            {
                return Vector3.Dot(p - Origin, Normal);
            }

            public Vector3 Pos(Vector3 p)
            {
                // Example: Origin (0,0,0), Normal (1,0,0) and p (3,1,2) give Side 3 and image
                // (-3,1,2). Height is kept because Normal is horizontal.
                return p - 2f * Side(p) * Normal;
            }

            public Vector3 Dir(Vector3 d)
            {
                // A direction is reflected without the origin, otherwise by the same formula as
                // Pos.
                return d - 2f * Vector3.Dot(d, Normal) * Normal;
            }
        }

        // The two mirror lines. One line copies pieces to the other side;
        // a second line copies them into all four quarters.
        internal static readonly Line[] Lines = new Line[2];
        private static int _settingLine = -1;
        private static Vector3 _first;

        // Reused buffer for the snap points of a piece.
        private static readonly List<Transform> Snaps = new List<Transform>();

        // The snap points of each prefab, in its own space, by prefab name.
        private static readonly Dictionary<string, List<Vector3>> SnapCache = new Dictionary<string, List<Vector3>>();

        private static readonly Color[] LineColours =
        {
            new Color(0.2f, 0.9f, 1f, 0.85f),     // first line: cyan
            new Color(1f, 0.6f, 0.15f, 0.85f)     // second line: orange
        };

        internal static bool Mirroring; // true while we ourselves place or remove an image
        private static bool HasLine => Lines[0] != null || Lines[1] != null;

        internal static bool Active =>
            HasLine && On != null && On.Value && InCreative();

        private static IEnumerable<Line> ActiveLines => Lines.Where(l => l != null);

        // How each prefab is mirrored: the prefab of its image and the symmetry it is turned by.
        private static readonly Dictionary<string, Plan> Plans = new Dictionary<string, Plan>();

        // Which mirror of its own snap points a piece is turned by.
        internal enum Sym { LeftRight, FrontBack, Diagonal, AntiDiagonal }

        internal sealed class Plan
        {
            public string Name;
            public Sym Sym;
        }

        private static readonly Func<Vector3, Vector3> FlipLeftRight = v => new Vector3(-v.x, v.y, v.z);
        private static readonly Func<Vector3, Vector3> FlipFrontBack = v => new Vector3(v.x, v.y, -v.z);
        private static readonly Func<Vector3, Vector3> FlipDiagonal = v => new Vector3(v.z, v.y, v.x);
        private static readonly Func<Vector3, Vector3> FlipAntiDiagonal = v => new Vector3(-v.z, v.y, -v.x);

        internal struct Placement
        {
            public string Name;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        // The rotation of the image: the piece's forward (or, by its symmetry, its back,
        // right or left) and its up, reflected across the line.
        private static Quaternion MirrorRot(Quaternion r, Plan plan, Line line)
        {
            Vector3 axis = plan.Sym switch
            {
                Sym.FrontBack => -(r * Vector3.forward),
                Sym.Diagonal => r * Vector3.right,
                Sym.AntiDiagonal => -(r * Vector3.right),
                _ => r * Vector3.forward
            };
            // LookRotation always builds a proper rotation, so from a reflected forward and up it
            // makes a right axis that is the reflected right reversed. The image is therefore the
            // true mirror image plus one flip of the piece's own snap points. The axis chosen
            // above decides which flip, matching the Flip functions: forward gives x to -x, minus
            // forward gives z to -z, right swaps x and z, and minus right gives x,z to -z,-x.
            return Quaternion.LookRotation(line.Dir(axis), line.Dir(r * Vector3.up));
        }

        internal static Placement Reflect(Placement p, Line line)
        {
            Plan plan = PlanFor(p.Name);
            return new Placement { Name = plan.Name, Pos = line.Pos(p.Pos), Rot = MirrorRot(p.Rot, plan, line) };
        }

        // The images of a placement: one per line and, with two lines, the reflection in both.
        // An image that is the placement itself, or repeats another image, is left out.
        internal static List<Placement> Images(Placement p)
        {
            List<Placement> images = new List<Placement>();
            List<Line> lines = ActiveLines.ToList();
            List<Line[]> chains = new List<Line[]>();
            foreach (Line line in lines)
            {
                chains.Add(new[] { line });
            }
            if (lines.Count == 2)
            {
                chains.Add(new[] { lines[0], lines[1] });
            }
            foreach (Line[] chain in chains)
            {
                Placement image = p;
                foreach (Line line in chain)
                {
                    image = Reflect(image, line);
                }
                // An image equals the source when the piece sits on a line and its turn maps onto
                // itself. Placing it would double the piece.
                if (image.Name == p.Name && SameSpot(p.Name, image.Pos, image.Rot, p.Pos, p.Rot))
                {
                    continue;
                }
                // With two lines, a piece on one line has the same image across the other line and
                // across both; only one is kept.
                if (!images.Any(r => r.Name == image.Name && SameSpot(image.Name, r.Pos, r.Rot, image.Pos, image.Rot)))
                {
                    images.Add(image);
                }
            }
            return images;
        }

        // A prefab whose snap points mirror left-right onto themselves keeps its name and turn.
        // Otherwise a diagonal symmetry is used, or another prefab of the same category and
        // materials whose snap points are its left-right mirror image; failing that, the
        // symmetry that matches its snap points best.
        internal static Plan PlanFor(string name)
        {
            // The plan is stored before it is worked out, so every early return below leaves it
            // cached. A prefab with fewer than two snap points, or one not found by name, keeps
            // its own name and the left-right turn.
            if (Plans.TryGetValue(name, out Plan plan))
            {
                return plan;
            }
            plan = new Plan { Name = name };
            Plans[name] = plan;
            Piece piece = PieceOf(name);
            List<Vector3> snaps = SnapsOf(piece);
            if (snaps.Count < 2)
            {
                return plan;
            }
            float leftRight = Mismatch(snaps, snaps, FlipLeftRight);
            // The 0.05 tolerance is for the sum over all points, in metres: two points each 2 cm
            // off give 0.04 and still pass.
            if (leftRight < 0.05f)
            {
                return plan;
            }
            float diagonal = Mismatch(snaps, snaps, FlipDiagonal);
            float antiDiagonal = Mismatch(snaps, snaps, FlipAntiDiagonal);
            if (diagonal < 0.05f || antiDiagonal < 0.05f)
            {
                // When both diagonals fit, the lower mismatch wins, and the diagonal wins a tie.
                plan.Sym = diagonal <= antiDiagonal ? Sym.Diagonal : Sym.AntiDiagonal;
                return plan;
            }
            string materials = Materials(piece);
            // This scan over all prefabs runs at most once per prefab name, since the plan is
            // cached.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Piece other = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (other == null || other == piece || other.m_category != piece.m_category || Materials(other) != materials)
                {
                    continue;
                }
                List<Vector3> otherSnaps = SnapsOf(other);
                // Mismatch only checks that each point of its first list has a partner in the
                // second, so it is run both ways. With equal counts, this pairs the two sets.
                if (otherSnaps.Count == snaps.Count && Mismatch(snaps, otherSnaps, FlipLeftRight) < 0.05f && Mismatch(otherSnaps, snaps, FlipLeftRight) < 0.05f)
                {
                    plan.Name = prefab.name;
                    return plan;
                }
            }
            float frontBack = Mismatch(snaps, snaps, FlipFrontBack);
            float best = leftRight;
            // The 0.01 margin lets a later symmetry win only when it is clearly better. On near
            // ties the earlier one is kept: left-right, then front-back, then diagonal.
            if (frontBack + 0.01f < best)
            {
                best = frontBack;
                plan.Sym = Sym.FrontBack;
            }
            if (diagonal + 0.01f < best)
            {
                best = diagonal;
                plan.Sym = Sym.Diagonal;
            }
            if (antiDiagonal + 0.01f < best)
            {
                plan.Sym = Sym.AntiDiagonal;
            }
            return plan;
        }

        private static Piece PieceOf(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                return null;
            }
            return prefab.GetComponent<Piece>();
        }

        internal static List<Vector3> SnapsOf(Piece piece)
        {
            List<Vector3> points = new List<Vector3>();
            if (piece == null)
            {
                return points;
            }
            Snaps.Clear();
            piece.GetSnapPoints(Snaps);
            foreach (Transform snap in Snaps)
            {
                points.Add(piece.transform.InverseTransformPoint(snap.position));
            }
            return points;
        }

        private static string Materials(Piece piece)
        {
            if (piece == null || piece.m_resources == null)
            {
                return "";
            }
            return string.Join(",", piece.m_resources
                .Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.name + "x" + r.m_amount)
                .OrderBy(s => s));
        }

        // How far the flipped points lie from their nearest counterparts, summed.
        private static float Mismatch(List<Vector3> points, List<Vector3> other, Func<Vector3, Vector3> flip)
        {
            // An empty points list gives 0. An empty other list leaves nearest at float.MaxValue,
            // so any point makes the sum huge.
            float total = 0f;
            foreach (Vector3 point in points)
            {
                Vector3 flipped = flip(point);
                float nearest = float.MaxValue;
                foreach (Vector3 candidate in other)
                {
                    nearest = Mathf.Min(nearest, (flipped - candidate).sqrMagnitude);
                }
                total += Mathf.Sqrt(nearest);
            }
            return total;
        }

        // A placed piece of this prefab standing at the given spot, other than the one excepted.
        private static Piece FindTwin(string name, Vector3 at, Quaternion rot, Piece except)
        {
            foreach (Piece piece in Piece.s_allPieces)
            {
                if (piece == null || piece == except)
                {
                    continue;
                }
                // The cheap distance test runs first and repeats the one in SameSpot. Every placed
                // piece is scanned on each call.
                if ((piece.transform.position - at).sqrMagnitude < 0.0025f
                    && Utils.GetPrefabName(piece.gameObject) == name
                    && SameSpot(name, piece.transform.position, piece.transform.rotation, at, rot))
                {
                    return piece;
                }
            }
            return null;
        }

        // Two placements of one prefab are the same when they are close together
        // and every snap point of the one meets a snap point of the other.
        internal static bool SameSpot(string name, Vector3 posA, Quaternion rotA, Vector3 posB, Quaternion rotB)
        {
            // 0.0025 is 5 cm squared. The same threshold applies to the positions and to each pair
            // of snap points.
            if ((posA - posB).sqrMagnitude >= 0.0025f)
            {
                return false;
            }
            // Cached by name apart from the plans, in the piece's own space, so the snap points
            // are read once per prefab.
            if (!SnapCache.TryGetValue(name, out List<Vector3> shape))
            {
                SnapCache[name] = shape = SnapsOf(PieceOf(name));
            }
            // Every snap point of A must meet one of B; the reverse is not checked. A turn that
            // maps the snap points onto themselves, such as a quarter turn of a square of points,
            // counts as the same spot. With no snap points, any two positions within 5 cm match.
            foreach (Vector3 pointA in shape)
            {
                Vector3 world = posA + rotA * pointA;
                bool matched = false;
                foreach (Vector3 pointB in shape)
                {
                    if ((posB + rotB * pointB - world).sqrMagnitude < 0.0025f)
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    return false;
                }
            }
            return true;
        }

        // After the local player places a piece, its images are placed too,
        // wherever no such piece stands yet.
        private static void Placed(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            // Only the local player's placements are mirrored. Pieces placed by others, and our
            // own images (Mirroring), are ignored.
            if (Mirroring || !Active || piece == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            string name = Utils.GetPrefabName(piece.gameObject);
            foreach (Placement target in Images(new Placement { Name = name, Pos = pos, Rot = rot }))
            {
                if (FindTwin(target.Name, target.Pos, target.Rot, null) != null)
                {
                    continue; // that spot already has the piece we mirror
                }
                // If the image's prefab cannot be found, the placed piece itself is used.
                Piece mirrored = PieceOf(target.Name) ?? piece;
                // Mirroring keeps the postfix from mirroring this image again, which would
                // recurse. The finally clears it even if PlacePiece throws.
                Mirroring = true;
                try
                {
                    __instance.PlacePiece(mirrored, target.Pos, target.Rot, false, false);
                }
                finally
                {
                    Mirroring = false;
                }
            }
        }

        private static void Removing(WearNTear __instance)
        {
            if (Mirroring || !Active || __instance == null)
            {
                return;
            }
            Piece piece = __instance.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }
            string name = Utils.GetPrefabName(piece.gameObject);
            Vector3 pos = piece.transform.position;
            Quaternion rot = piece.transform.rotation;
            foreach (Placement target in Images(new Placement { Name = name, Pos = pos, Rot = rot }))
            {
                // The removed piece is excepted so it is never taken for its own twin.
                Piece twin = FindTwin(target.Name, target.Pos, target.Rot, piece);
                WearNTear wear = twin != null ? twin.GetComponent<WearNTear>() : null;
                if (wear == null)
                {
                    continue;
                }
                // Mirroring stops the prefix from running for the twin and removing that twin's
                // images in turn.
                Mirroring = true;
                try { wear.Remove(false); }
                finally { Mirroring = false; }
            }
        }

        // --- Input ---

        private static bool Typing()
        {
            // Keys are ignored while chat, console, text input, menus, map, piece selection or the
            // build search field are open or focused, so typing N there sets no line.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible())
            {
                return true;
            }
            return Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            bool hammer = player != null && On != null && On.Value && InCreative() && player.InPlaceMode();
            // Called before the early return, so the lines disappear as soon as the hammer is put
            // away or the setting is off.
            ShowLines(hammer);
            // While a copy runs, its lines stay as they are, so no key is taken.
            if (!hammer || Typing() || _busy)
            {
                return;
            }

            // Each branch returns, so one press triggers at most one action. The modified keys are
            // tried before N alone.
            if (ClearKey.Value.IsDown())
            {
                Lines[0] = Lines[1] = null;
                _settingLine = -1;
                Say(player, "Mirror lines removed");
                return;
            }
            if (BuildingKey.Value.IsDown())
            {
                if (!HasLine)
                {
                    Say(player, string.Format("Set a mirror line first: {0} on two points", PointKey.Value));
                    return;
                }
                StartCoroutine(MirrorBuilding(player));
                return;
            }
            // Alt+N sets the second line (across the first); N sets the first one.
            if (SecondKey.Value.IsDown())
            {
                SetLine(player, 1, SecondKey.Value);
                return;
            }
            if (PointKey.Value.IsDown())
            {
                SetLine(player, 0, PointKey.Value);
            }
        }

        // On a building piece the key sets the line at once; on the ground the first press
        // marks a point and the second press gives the line its direction.
        private static void SetLine(Player player, int index, KeyboardShortcut key)
        {
            string what = index == 0 ? "Mirror line" : "Second mirror line";
            // Aimed without snapping so that the raw hit point decides the axis and the edge. The
            // ground case aims again with snapping.
            if (!Aim(out Vector3 point, out Piece building, false))
            {
                Say(player, "Aim at a building piece or the ground");
                return;
            }
            // On a building piece the line runs along the piece's horizontal axis that is
            // closest to where the player looks.
            if (building != null && building.IsPlacedByPlayer())
            {
                Vector3 look = GameCamera.instance.transform.forward;
                look.y = 0f;
                Vector3 right = building.transform.right;
                right.y = 0f;
                Vector3 forward = building.transform.forward;
                forward.y = 0f;
                // The line runs along whichever of the piece's flattened right and forward lies
                // closer to parallel with the camera's flattened look direction.
                Vector3 axis = Mathf.Abs(Vector3.Dot(right.normalized, look.normalized)) > Mathf.Abs(Vector3.Dot(forward.normalized, look.normalized))
                    ? right : forward;
                // A tilted piece can have almost no horizontal part along the chosen axis; world
                // forward is used then.
                if (axis.sqrMagnitude < 0.01f)
                {
                    axis = Vector3.forward;
                }
                // The line goes through the piece's middle, or through the snap point that lies
                // nearer to the aimed point across the line.
                Bounds box = BoundsOf(building);
                Vector3 middle = box.center;
                // The line is set at the piece's own height, not at the middle of its bounds.
                middle.y = building.transform.position.y;
                // For axis (0,0,1) this gives (1,0,0), so the line itself runs along the axis.
                Vector3 normal = Vector3.Cross(Vector3.up, axis.normalized).normalized;
                float reach = Vector3.Dot(point - middle, normal);
                // The offset starts at the middle and moves to a snap point only when that point
                // lies strictly nearer to the aimed point across the line. Example: snap points at
                // -1, 0 and 1 m with the aim at 0.8 give 1, the edge. With the aim at 0.4, the
                // middle stays.
                float offset = 0f;
                Snaps.Clear();
                building.GetSnapPoints(Snaps);
                foreach (Transform snap in Snaps)
                {
                    float side = Vector3.Dot(snap.position - middle, normal);
                    if (Mathf.Abs(side - reach) < Mathf.Abs(offset - reach))
                    {
                        offset = side;
                    }
                }
                Lines[index] = new Line { Origin = middle + normal * offset, Normal = normal };
                // Setting a line this way drops any pending first ground point.
                _settingLine = -1;
                string where = Mathf.Abs(offset) < 0.05f ? "through the middle of" : "along the edge of";
                Say(player, what + " set " + where + " the " + Localization.instance.Localize(building.m_name) + ". " + Hint());
                return;
            }
            // First ground point: remember it, the second press gives the line its direction.
            Aim(out point, out _, snapToPoints: true);
            // A first press, or a press for the other line, starts over. _first is shared, so a
            // pending point of the other line is dropped.
            if (_settingLine != index)
            {
                _first = point;
                _settingLine = index;
                Say(player, string.Format("{0}: first point set. Now {1} on the second point (or {2} on a piece: a line through its middle)", what, key, key));
                return;
            }
            Vector3 direction = point - _first;
            direction.y = 0f;
            // _settingLine stays set, so the next press tries the second point again.
            if (direction.magnitude < 0.2f)
            {
                Say(player, "The second point is too close to the first");
                return;
            }
            // The line runs from the first point toward the second; its normal is the horizontal
            // perpendicular to that.
            Lines[index] = new Line { Origin = _first, Normal = Vector3.Cross(Vector3.up, direction.normalized).normalized };
            _settingLine = -1;
            Say(player, what + " set: placing and removing is mirrored. " + Hint());
        }

        private static string Hint()
        {
            int lines = ActiveLines.Count();
            string second = lines == 1
                ? string.Format(" {0}: a second line (four quarters).", SecondKey.Value)
                : " Both lines: every piece goes into all four quarters.";
            if (lines == 2)
            {
                float angle = Vector3.Angle(Lines[0].Normal, Lines[1].Normal);
                // The angle between the normals lies in 0 to 180. The warning is for lines more
                // than 2 degrees off square, except lines within 2 degrees of parallel.
                if (Mathf.Abs(angle - 90f) > 2f && Mathf.Abs(angle - 90f) < 88f)
                {
                    second += " (The lines are not square to each other, so the quarters do not match up.)";
                }
            }
            return string.Format("{0}: copy a whole side. {1}: remove the lines.{2}", BuildingKey.Value, ClearKey.Value, second);
        }

        // Where the cursor looks in the world: with snapToPoints, the nearest snap point within
        // a metre on the building piece it points at; otherwise the hit point.
        private static bool Aim(out Vector3 point, out Piece piece, bool snapToPoints = true)
        {
            point = Vector3.zero;
            piece = null;
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                return false;
            }
            // Layers the cursor can hit; the ray reaches 200 m.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid", "vehicle", "Default_small");
            if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 200f, mask))
            {
                return false;
            }
            point = hit.point;
            piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null || !snapToPoints)
            {
                return true;
            }
            Snaps.Clear();
            piece.GetSnapPoints(Snaps);
            // Only snap points within 1 m of the hit can replace it, and the nearest wins.
            float nearest = 1f;
            foreach (Transform snap in Snaps)
            {
                float distance = Vector3.Distance(snap.position, hit.point);
                if (distance < nearest)
                {
                    nearest = distance;
                    point = snap.position;
                }
            }
            return true;
        }

        // While the hammer is out: a line along each mirror line and a post at its origin,
        // or at the first point while the second one is awaited.
        private readonly LineRenderer[] _ground = new LineRenderer[2];
        private readonly LineRenderer[] _post = new LineRenderer[2];

        private void ShowLines(bool hammer)
        {
            for (int index = 0; index < Lines.Length; index++)
            {
                Line line = Lines[index];
                // While a line is being set, its post stands at the first point, even if an older
                // line with that index exists.
                bool settingThis = _settingLine == index;
                if (!hammer || (line == null && !settingThis))
                {
                    if (_ground[index] != null)
                    {
                        _ground[index].enabled = false;
                    }
                    if (_post[index] != null)
                    {
                        _post[index].enabled = false;
                    }
                    continue;
                }
                if (_ground[index] == null)
                {
                    _ground[index] = NewLine("Fentetor mirror line " + (index + 1), LineColours[index]);
                    _post[index] = NewLine("Fentetor mirror post " + (index + 1), LineColours[index]);
                    if (_ground[index] == null || _post[index] == null)
                    {
                        return;
                    }
                }
                // The mirror line stretches a hundred and fifty metres each way, just above the ground.
                if (line != null)
                {
                    // Normal x up lies along the line itself.
                    Vector3 dir = Vector3.Cross(line.Normal, Vector3.up).normalized;
                    Vector3 lift = new Vector3(0f, 0.05f, 0f);
                    _ground[index].enabled = true;
                    _ground[index].SetPosition(0, line.Origin - dir * 150f + lift);
                    _ground[index].SetPosition(1, line.Origin + dir * 150f + lift);
                }
                else
                {
                    _ground[index].enabled = false;
                }
                Vector3 pole = (line != null && !settingThis) ? line.Origin : _first;
                _post[index].enabled = true;
                _post[index].SetPosition(0, pole);
                _post[index].SetPosition(1, pole + Vector3.up * 30f);
            }
        }

        private LineRenderer NewLine(string name, Color colour)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return null; // nothing to draw with: the line is set but not shown
            }
            GameObject go = new GameObject(name);
            // The parent does not move the drawing, because useWorldSpace below makes the
            // positions world coordinates.
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.material = new Material(shader);
            line.startColor = line.endColor = colour;
            line.startWidth = line.endWidth = 0.08f;
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void OnDestroy()
        {
            foreach (LineRenderer line in _ground.Concat(_post))
            {
                if (line != null)
                {
                    Destroy(line.gameObject);
                }
            }
        }

        private static Bounds BoundsOf(Piece piece)
        {
            // Starts as a zero-size box at the piece's position, so the position is always inside,
            // even with no enabled solid collider. Triggers and disabled colliders are left out.
            Bounds bounds = new Bounds(piece.transform.position, Vector3.zero);
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider.enabled && !collider.isTrigger)
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            return bounds;
        }

        // Cells of 25 cm for the index of placed pieces.
        private static Vector3Int Cell(Vector3 p)
        {
            // Example: (1.1, 0, -0.1) gives (4, 0, -1), since FloorToInt keeps negative values in
            // their own cells.
            return Vector3Int.FloorToInt(p * 4f);
        }

        // placesOnly: only the mirrored positions, without names or rotations.
        private static List<Placement> Images(Placement p, bool placesOnly)
        {
            // Positions only, in the same order as Images, without leaving out the source or
            // repeats. The clearing area needs no names or rotations.
            if (!placesOnly)
            {
                return Images(p);
            }
            List<Placement> images = new List<Placement>();
            List<Line> lines = ActiveLines.ToList();
            foreach (Line line in lines)
            {
                images.Add(new Placement { Pos = line.Pos(p.Pos) });
            }
            if (lines.Count == 2)
            {
                images.Add(new Placement { Pos = lines[1].Pos(lines[0].Pos(p.Pos)) });
            }
            return images;
        }

        // Is the spot already taken by the piece we would mirror there?
        private static bool HasTwin(Dictionary<Vector3Int, List<Piece>> index, string name, Vector3 at, Quaternion rot)
        {
            Vector3Int cell = Cell(at);
            // A twin must lie within 5 cm, less than a cell, so it is in this cell or a
            // neighbouring one; all 27 are checked.
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    for (int z = -1; z <= 1; z++)
                    {
                        if (!index.TryGetValue(new Vector3Int(cell.x + x, cell.y + y, cell.z + z), out List<Piece> pieces))
                        {
                            continue;
                        }
                        foreach (Piece piece in pieces)
                        {
                            // Destroyed pieces compare equal to null in Unity, so index entries
                            // for pieces removed meanwhile are skipped.
                            if (piece == null)
                            {
                                continue;
                            }
                            if ((piece.transform.position - at).sqrMagnitude < 0.0025f
                                && Utils.GetPrefabName(piece.gameObject) == name
                                && SameSpot(name, piece.transform.position, piece.transform.rotation, at, rot))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        // The building around the aimed piece copied into the other side or quarters:
        // first the pieces already there are cleared away, then each source piece is placed
        // at its images, except where such a piece already stands.
        private static bool _busy;

        private System.Collections.IEnumerator MirrorBuilding(Player player)
        {
            if (!Aim(out _, out Piece first, snapToPoints: true) || first == null || !first.IsPlacedByPlayer())
            {
                Say(player, "Aim at a piece of the building to mirror");
                yield break;
            }
            _busy = true;
            try
            {
                // The connected building: touching pieces, walking outwards from the one under the cursor.
                HashSet<Piece> building = new HashSet<Piece> { first };
                Queue<Piece> queue = new Queue<Piece>();
                queue.Enqueue(first);
                // OverlapBoxNonAlloc fills at most 128 colliders per piece.
                Collider[] hits = new Collider[128];
                int mask = LayerMask.GetMask("piece", "piece_nonsolid");
                int spread = 0;
                // At most 20000 pieces are gathered, and the search waits a frame after every 150.
                while (queue.Count > 0 && building.Count < 20000)
                {
                    Piece current = queue.Dequeue();
                    if (current == null)
                    {
                        continue;
                    }
                    Bounds box = BoundsOf(current);
                    // The box is grown by 10 cm so pieces that only touch are found.
                    int count = Physics.OverlapBoxNonAlloc(box.center, box.extents + Vector3.one * 0.1f, hits, Quaternion.identity, mask);
                    for (int i = 0; i < count; i++)
                    {
                        Piece other = hits[i] != null ? hits[i].GetComponentInParent<Piece>() : null;
                        // Only player-placed pieces join, each once, since HashSet.Add returns false
                        // for one already in.
                        if (other != null && other.IsPlacedByPlayer() && building.Add(other))
                        {
                            queue.Enqueue(other);
                        }
                    }
                    if (++spread % 150 == 0)
                    {
                        yield return null;
                    }
                }
                // The source side of each line: that of the aimed piece, or of the player
                // when the piece sits on the line.
                List<Line> mirrorLines = ActiveLines.ToList();
                float[] sign = new float[mirrorLines.Count];
                for (int index = 0; index < mirrorLines.Count; index++)
                {
                    float side = mirrorLines[index].Side(first.transform.position);
                    // A piece within 5 cm of a line has no side, so the player's side is used instead.
                    // With neither, nothing is copied.
                    if (Mathf.Abs(side) < 0.05f)
                    {
                        side = mirrorLines[index].Side(player.transform.position);
                    }
                    if (Mathf.Abs(side) < 0.05f)
                    {
                        Say(player, "Aim at a piece on the side you want to copy");
                        yield break;
                    }
                    sign[index] = Mathf.Sign(side);
                }
                bool OnSource(Piece p)
                {
                    if (p == null)
                    {
                        return false;
                    }
                    Vector3 at = p.transform.position;
                    for (int index = 0; index < mirrorLines.Count; index++)
                    {
                        // A piece counts as source unless it lies 5 cm or more on the far side of some
                        // line, so pieces on a line are never cleared. With two lines, the source is
                        // one quarter.
                        if (mirrorLines[index].Side(at) * sign[index] <= -0.05f)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                bool OnMirror(Piece p)
                {
                    if (p == null)
                    {
                        return false;
                    }
                    Vector3 at = p.transform.position;
                    for (int index = 0; index < mirrorLines.Count; index++)
                    {
                        // The opposite of OnSource for any existing piece: on the far side of at least
                        // one line, i.e. the other side or the other three quarters.
                        if (mirrorLines[index].Side(at) * sign[index] <= -0.05f)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                // The connected pieces on the source side are what gets copied.
                List<Piece> sourcePieces = building.Where(OnSource).ToList();
                // The area to clear: the images of the corners of the source pieces' bounds,
                // plus half a metre each way.
                Bounds area = default;
                bool empty = true;
                foreach (Piece piece in sourcePieces)
                {
                    Bounds box = BoundsOf(piece);
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = new Vector3(
                            (corner & 1) == 0 ? box.min.x : box.max.x,
                            (corner & 2) == 0 ? box.min.y : box.max.y,
                            (corner & 4) == 0 ? box.min.z : box.max.z);
                        foreach (Placement image in Images(new Placement { Name = "", Pos = point, Rot = Quaternion.identity }, placesOnly: true))
                        {
                            if (empty)
                            {
                                area = new Bounds(image.Pos, Vector3.zero);
                                empty = false;
                            }
                            else
                            {
                                area.Encapsulate(image.Pos);
                            }
                        }
                    }
                }
                // Expand adds to the size, so 1 m here is half a metre each way.
                area.Expand(Vector3.one);
                // Everything on the mirror's side is cleared away: the connected part of the building,
                // and any player placed piece on the mirror's side within the area, connected or not.
                HashSet<Piece> doomed = new HashSet<Piece>(building.Where(OnMirror));
                if (!empty)
                {
                    foreach (Piece piece in Piece.s_allPieces)
                    {
                        if (piece != null && piece.IsPlacedByPlayer() && OnMirror(piece) && area.Contains(piece.transform.position))
                        {
                            doomed.Add(piece);
                        }
                    }
                }
                int cleared = 0;
                foreach (Piece piece in doomed.ToList())
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    // Mirroring is set so the Remove prefix does not mirror these removals back onto
                    // the source side.
                    Mirroring = true;
                    try
                    {
                        // Pieces without wear and tear are destroyed directly.
                        WearNTear wear = piece.GetComponent<WearNTear>();
                        if (wear != null)
                        {
                            wear.Remove(true);
                        }
                        else
                        {
                            ZNetScene.instance.Destroy(piece.gameObject);
                        }
                    }
                    finally
                    {
                        Mirroring = false;
                    }
                    // Waiting a frame after every 60 removals, and after every 40 placements below,
                    // spreads a large building over many frames.
                    if (++cleared % 60 == 0)
                    {
                        yield return null;
                    }
                }
                yield return null;
                // An index of all placed pieces by cell, to find those already standing
                // at an image's spot without scanning every piece for each image.
                Dictionary<Vector3Int, List<Piece>> byCell = new Dictionary<Vector3Int, List<Piece>>();
                // Built once after clearing; pieces placed during the copy are not added to it.
                foreach (Piece piece in Piece.s_allPieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    Vector3Int cell = Cell(piece.transform.position);
                    if (!byCell.TryGetValue(cell, out List<Piece> pieces))
                    {
                        byCell[cell] = pieces = new List<Piece>();
                    }
                    pieces.Add(piece);
                }
                // Every piece goes to every mirrored quarter (four with two lines);
                // a spot that already has its own piece is left as it is.
                int copied = 0;
                int kept = 0;
                foreach (Piece piece in sourcePieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    Placement source = new Placement
                    {
                        Name = Utils.GetPrefabName(piece.gameObject),
                        Pos = piece.transform.position,
                        Rot = piece.transform.rotation
                    };
                    foreach (Placement target in Images(source))
                    {
                        // kept counts images left alone because the same piece already stands there.
                        if (HasTwin(byCell, target.Name, target.Pos, target.Rot))
                        {
                            kept++;
                            continue;
                        }
                        Piece image = PieceOf(target.Name);
                        // An image whose prefab cannot be found is skipped.
                        if (image == null)
                        {
                            continue;
                        }
                        // Without Mirroring set, the PlacePiece postfix would place the images of each
                        // copied piece a second time; the iron cores are copied with the building, so
                        // they are paused as for a paste.
                        Mirroring = true;
                        bool wasPaused = IronCores.Paused;
                        IronCores.Paused = true;
                        try
                        {
                            player.PlacePiece(image, target.Pos, target.Rot, false, false);
                        }
                        finally
                        {
                            Mirroring = false;
                            IronCores.Paused = wasPaused;
                        }
                        if (++copied % 40 == 0)
                        {
                            yield return null;
                        }
                    }
                }
                Say(player, string.Format("Copied {0} pieces to {1} (cleared {2} there first; {3} in the building)",
                    copied,
                    mirrorLines.Count == 2 ? "the other three quarters" : "the other side",
                    cleared,
                    building.Count));
            }
            finally
            {
                _busy = false;
            }
        }
    }
