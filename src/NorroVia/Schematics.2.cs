using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace NorroVia
{
    /// <summary>
    /// Save a bit of building as a schematic and build it again somewhere else, in Creative.
    ///
    /// Save Schematic: click a building and every piece connected to the one you clicked is saved in
    /// a file of your own (config folder, NorroVia\Schematics), each piece with its prefab name,
    /// its place (relative to the middle of the bottom of the building) and its direction. You give
    /// it a name. A picture of it is saved along with it, to show in the list.
    ///
    /// Schematics: a list of what you have saved, each with its picture. Pick one and a ghost of the
    /// building follows your aim: the scroll wheel turns it, a click pastes it there, and it snaps
    /// onto the building it is aimed at. Hold the free placement key and it does not snap, and the
    /// scroll wheel moves it up and down instead of turning it. It can also be placed mirrored, its
    /// materials shown, or deleted. Hold the library key (Left Shift) for the list again, where the
    /// last paste can be undone.
    /// </summary>
    internal class Schematics : MonoBehaviour
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<KeyboardShortcut> LibraryKey;
        internal static ConfigEntry<KeyboardShortcut> FreeKey;
        internal static ConfigEntry<int> GhostPieces;
        internal static ConfigEntry<float> HeightStep;

        private static Schematics _instance;
        private static ManualLogSource _log;

        // The build piece that is selected while the Schematics tool is in use.
        private const string PlaceTool = "piece_fentetor_schematics";
        private const int PictureSize = 256;
        // Spreads the work out over frames, so a big building does not show as a stuck screen.
        private const int PastePerFrame = 150;
        private const float RowHeight = 116f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Color GhostTint = new Color(0.12f, 0.30f, 0.40f);
        // The snap points of each prefab, in its own coordinates, asked once per prefab.
        private static readonly Dictionary<string, List<Vector3>> PrefabSnaps = new Dictionary<string, List<Vector3>>();
        // The pieces the last paste put down, to take straight out again. Lives here so that
        // deleting a schematic from the list, or changing it, does not forget it.
        private static readonly List<Piece> LastPaste = new List<Piece>();
        private static string _lastPasteName = "";
        private static bool _busy;     // one save at a time
        private static bool _pasting;  // not while a paste is still going
        private static readonly Dictionary<string, Sprite> Pictures = new Dictionary<string, Sprite>();
        // Unity's image conversion, found by reflection: the mod has no direct reference to that module.
        private static readonly Type ImageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        private static readonly MethodInfo EncodeToPng = ImageConversion?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
        private static readonly MethodInfo LoadImage = ImageConversion?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Reused by Snap every frame, cleared before each use.
        /// </summary>
        private static readonly List<Transform> Targets = new List<Transform>();
        private static readonly List<Piece> TargetPieces = new List<Piece>();
        private static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

        private static bool _aimValid;                 // the ghost is following the aim, and the click is ours
        private static bool _mirrored;
        private static Schematic _chosen;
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

        private static string Folder => Path.Combine(Paths.ConfigPath, "NorroVia", "Schematics");

        internal static void Bind(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            On = config.Bind("8 - Schematics", "Schematic tools", true, "Save Schematic and Schematics in the hammer menu (Building tab, at the end): save a building to a file and paste it again, with a picture of each in the list and a ghost of the building while you place it.");
            LibraryKey = config.Bind("8 - Schematics", "Library key", new KeyboardShortcut(KeyCode.LeftShift), "Hold this while clicking with the Schematics tool: the list of schematics opens again (to pick another one).");
            FreeKey = config.Bind("8 - Schematics", "Free placement key", new KeyboardShortcut(KeyCode.LeftAlt), "Hold this while placing a schematic: it does not snap onto the building you aim at, and the scroll wheel moves it up and down instead of turning it.");
            HeightStep = config.Bind("8 - Schematics", "Height step (m)", 0.25f, new ConfigDescription("How far one scroll wheel step moves a schematic up or down (with the free placement key held).", new AcceptableValueRange<float>(0.05f, 2f)));
            GhostPieces = config.Bind("8 - Schematics", "Ghost pieces", 1500, new ConfigDescription("Most pieces the ghost shows while you place a schematic. A bigger one shows that many, spread over it, and a box around it; pasting always places all.", new AcceptableValueRange<int>(100, 10000)));
        }

        internal static void Register()
        {
            Tools.Add("schematicsave", "Save Schematic", "Click a building: every piece connected to the one you click is saved as a schematic, with a picture. You give it a name.", "piece_cartographytable", () => On.Value, player =>
            {
                if (_instance != null && !_busy && !Windows.IsOpen) _instance.StartCoroutine(Save(player));
            });
            Tools.Add("schematics", "Schematics", "Click: your saved schematics. After Place the building follows your aim; the scroll wheel turns it, a click pastes " + $"it, {FreeKey.Value} + scroll wheel moves it up and down. Hold {LibraryKey.Value} and click for the list again.", "Hammer", () => On.Value, player =>
            {
                if (_pasting || Windows.IsOpen) return;
                // With no schematic chosen, or the library key held, the click opens the list
                // instead of pasting.
                if (_chosen == null || LibraryKey.Value.IsPressed()) { OpenLibrary(); return; }
                // Pastes only once the ghost is fully built and follows the aim.
                if (_aimValid && _ghost != null && !_building && _instance != null) _instance.StartCoroutine(Paste(player));
            });
        }

        private void Awake() => _instance = this;
        private void OnDestroy() => DropGhost();

        // === Saving ===

        private static IEnumerator Save(Player player)
        {
            Piece hit = player.GetHoveringPiece();
            if (hit == null || !hit.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building to save");
                yield break;
            }
            _busy = true;
            // All the pieces connected to the one clicked, found a few at a time.
            List<Piece> found = new List<Piece>();
            try
            {
                int steps = 0;
                // The finally clears _busy even if the coroutine is stopped part way through.
                // _busy covers only the gathering, not the naming.
                foreach (Piece _ in Tools.Building(hit, found, 20000)) if (++steps % PastePerFrame == 0) yield return null;
            }
            finally { _busy = false; }
            List<Piece> pieces = found.Where(p => p != null).ToList();
            if (pieces.Count == 0) yield break;

            Bounds bounds = Tools.BoundsOf(pieces[0]);
            foreach (Piece p in pieces) bounds.Encapsulate(Tools.BoundsOf(p));
            // The middle of the bottom of the bounds. Bounds x 0..10, y 2..8, z 4..6 give an
            // anchor of (5, 2, 5).
            Vector3 anchor = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            List<Entry> entries = pieces.Select(p => new Entry
            {
                Prefab = Utils.GetPrefabName(p.gameObject),
                Pos = p.transform.position - anchor,
                Rot = p.transform.rotation,
            }).ToList();
            byte[] picture = Photo(bounds);
            // How far the ground under the middle of the building lies from its lowest pieces.
            Vector3 size = bounds.size;
            float ground = 0;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(bounds.center.x, 0, bounds.center.z), out float height)) ground = height - bounds.min.y;
            // Ground is positive when the ground lies above the lowest pieces, for example
            // foundations sunk 0.5 m give 0.5. A building standing more than 2 m over the ground
            // gets 0, so it is not pasted hanging that far down.
            if (ground < -2) ground = 0;

            if (TextInput.instance == null) yield break;
            TextInput.instance.RequestText(new NameBox { Done = name => Store(player, name, entries, size, ground, picture) },
                $"Name of the schematic ({entries.Count} pieces)", 40);
        }

        private static void Store(Player player, string name, List<Entry> entries, Vector3 size, float ground, byte[] picture)
        {
            // ';' and '=' separate fields in the file. A name with ';' would make the name= line
            // read as a piece line.
            char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { ';', '=' }).ToArray();
            // Example: "My;Hut" becomes "My_Hut".
            string file = new string((name ?? "").Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            // A name that is empty after trimming saves nothing and shows no message.
            if (file.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, file + ".schematic");
                // Never overwrites: if "Tower" exists the next one is "Tower 2", then "Tower 3".
                for (int i = 2; File.Exists(path); i++) path = Path.Combine(Folder, $"{file} {i}.schematic");
                // The name with its number, as it is actually saved.
                string shown = Path.GetFileNameWithoutExtension(path);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Fentetor's Creative World schematic");
                sb.AppendLine("name=" + shown);
                sb.AppendLine("saved=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv));
                sb.AppendLine("pieces=" + entries.Count);
                sb.AppendLine("size=" + F(size.x) + " " + F(size.y) + " " + F(size.z));
                sb.AppendLine("ground=" + F(ground));
                sb.AppendLine("# prefab;x;y;z;qx;qy;qz;qw (metres from the middle of the bottom, world directions)");
                foreach (Entry e in entries) sb.Append(e.Prefab).Append(';').Append(F(e.Pos.x)).Append(';').Append(F(e.Pos.y)).Append(';').Append(F(e.Pos.z)).Append(';').Append(Q(e.Rot.x)).Append(';').Append(Q(e.Rot.y)).Append(';').Append(Q(e.Rot.z)).Append(';').Append(Q(e.Rot.w)).AppendLine();
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                // The picture shares the file's base name. PictureOf and Delete find it that way.
                if (picture != null) File.WriteAllBytes(Path.ChangeExtension(path, ".png"), picture);
                player.Message(MessageHud.MessageType.Center, "Saved schematic " + shown + ": " + BuildMaterials.Number(entries.Count) + " pieces");
                _log?.LogInfo($"Saved schematic {path}: {entries.Count} pieces");
            }
            catch (Exception e)
            {
                player.Message(MessageHud.MessageType.Center, "Could not save the schematic (see the log)");
                _log?.LogError("Saving a schematic failed: " + e);
            }
        }

        /// <summary>
        /// Invariant culture, so the decimal point is the same in every locale and P reads it back.
        /// Positions keep 4 decimals: 1.23456 becomes "1.2346".
        /// </summary>
        private static string F(float v) => v.ToString("0.####", Inv);
        /// <summary>
        /// Rotation components keep 6 decimals; Load normalizes them again.
        /// </summary>
        private static string Q(float v) => v.ToString("0.######", Inv);

        // A picture of the building as it is, with a camera of its own, for the list. From above,
        // looking the way the player looks. Only the world: never the UI or the other players.
        private static byte[] Photo(Bounds bounds)
        {
            Camera main = Utils.GetMainCamera();
            if (main == null) return null;
            GameObject go = null;
            RenderTexture target = null;
            Texture2D texture = null;
            try
            {
                go = new GameObject("NorroVia_SchematicCamera");
                Camera cam = go.AddComponent<Camera>();
                cam.CopyFrom(main);
                // Disabled, so it renders only on the Render call below.
                cam.enabled = false;
                // Leaves out the UI, characters, players, items and the ghost layer, which the
                // schematic ghost is on.
                cam.cullingMask = main.cullingMask & ~LayerMask.GetMask("UI", "character", "character_net", "character_ghost", "character_noenv", "player", "ghost", "item");
                cam.fieldOfView = 35;
                // Square, to match the square texture.
                cam.aspect = 1;
                Vector3 view = main.transform.forward;
                view.y = 0;
                if (view.sqrMagnitude < 0.01f) view = Vector3.forward;
                // The view without its tilt, turned 30 degrees down about the horizontal axis, so
                // the camera looks down from above and behind.
                Vector3 dir = Quaternion.AngleAxis(30, Vector3.Cross(Vector3.up, view.normalized)) * view.normalized;
                // At least 1 m, so a tiny building still gets a sensible distance.
                float radius = Mathf.Max(bounds.extents.magnitude, 1f);
                // Far enough for the bounding sphere to fit the field of view, plus 5%. A radius
                // of 10 m at 35 degrees gives about 34.9 m.
                float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
                cam.transform.position = bounds.center - dir * distance;
                cam.transform.rotation = Quaternion.LookRotation(dir);
                cam.nearClipPlane = Mathf.Max(0.1f, distance - radius - 1f);
                cam.farClipPlane = distance + radius * 3f + 100f;

                target = RenderTexture.GetTemporary(PictureSize, PictureSize, 24);
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = null;
                // ReadPixels reads the active render texture; the one active before is put back.
                RenderTexture was = RenderTexture.active;
                RenderTexture.active = target;
                texture = new Texture2D(PictureSize, PictureSize, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, PictureSize, PictureSize), 0, 0);
                texture.Apply();
                RenderTexture.active = was;
                // Null when the image conversion module was not found; the schematic is then saved
                // without a picture.
                return EncodeToPng?.Invoke(null, new object[] { texture }) as byte[];
            }
            catch (Exception e)
            {
                _log?.LogWarning("No picture for the schematic: " + e.Message);
                return null;
            }
            finally
            {
                // Runs on every path. The texture can go because the PNG bytes are already made.
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (go != null) Destroy(go);
                if (texture != null) Destroy(texture);
            }
        }

        // === Reading one back ===

        private static Schematic Load(string file, bool pieces)
        {
            Schematic s = new Schematic { File = file, Name = Path.GetFileNameWithoutExtension(file) };
            foreach (string raw in File.ReadLines(file))
            {
                string s2 = raw.Trim();
                if (s2.Length == 0 || s2[0] == '#') continue;
                // Lines without ';' are name=value headers, lines with ';' are pieces.
                if (s2.IndexOf(';') < 0)
                {
                    int eq = s2.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = s2.Substring(0, eq).Trim(), val = s2.Substring(eq + 1).Trim();
                    if (key == "name" && val.Length > 0) s.Name = val;
                    else if (key == "saved") s.Saved = val;
                    else if (key == "pieces") int.TryParse(val, NumberStyles.Integer, Inv, out s.Count);
                    else if (key == "ground") s.Ground = P(val);
                    else if (key == "size")
                    {
                        string[] z = val.Split(' ');
                        if (z.Length == 3) s.Size = new Vector3(P(z[0]), P(z[1]), P(z[2]));
                    }
                }
                else
                {
                    if (!pieces) break; // the list only needs the beginning. The pieces are read again to paste.
                    string[] p = s2.Split(';');
                    // Lines with fewer than eight fields or no prefab name are skipped.
                    if (p.Length < 8 || p[0].Length == 0) continue;
                    Quaternion q = new Quaternion(P(p[4]), P(p[5]), P(p[6]), P(p[7]));
                    s.Pieces.Add(new Entry
                    {
                        Prefab = p[0],
                        Pos = new Vector3(P(p[1]), P(p[2]), P(p[3])),
                        Rot = (q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0) ? Quaternion.identity : q.normalized,
                    });
                }
            }
            // Once the pieces are read, the real number of lines counts, not the header.
            if (pieces) s.Count = s.Pieces.Count;
            return s;
        }

        /// <summary>
        /// A number that does not parse reads as 0.
        /// </summary>
        private static float P(string s) => float.TryParse(s, NumberStyles.Float, Inv, out float v) ? v : 0;

        private static Sprite PictureOf(string file)
        {
            string p = Path.ChangeExtension(file, ".png");
            if (!File.Exists(p)) return null;
            // The time in the key, so a picture saved over again with the same name is picked up again.
            string key = p + "|" + File.GetLastWriteTimeUtc(p).Ticks;
            // Sprites for older write times of the same file stay in the cache.
            if (Pictures.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;
            // A small placeholder; LoadImage gives it the picture's own size.
            Texture2D texture = new Texture2D(2, 2);
            if (LoadImage == null || !(LoadImage.Invoke(null, new object[] { texture, File.ReadAllBytes(p) }) is bool loaded && loaded))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            Pictures[key] = sprite;
            return sprite;
        }

        // === The library ===

        private static void OpenLibrary()
        {
            List<Schematic> all = new List<Schematic>();
            // Each file is read on its own, so one unreadable file does not hide the rest.
            if (Directory.Exists(Folder))
                foreach (string f in Directory.GetFiles(Folder, "*.schematic"))
                    try { all.Add(Load(f, false)); }
                    catch (Exception e) { _log?.LogWarning("Could not read " + f + ": " + e.Message); }
            all = all.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

            Window window = Windows.Open("Schematics", all.Count == 0 ? "None saved yet" : all.Count == 1 ? "1 saved" : $"{all.Count} saved",
                900, 820, $"Place: follows your aim; wheel turns it, {FreeKey.Value} + wheel: up/down; click pastes. {LibraryKey.Value} + click: this list.", RowHeight, null, 108f);
            if (window == null) return;
            float width = window.RowWidth;
            float y = 0;

            // Pieces removed since then compare equal to null and are dropped.
            List<Piece> last = LastPaste.Where(p => p != null).ToList();
            if (last.Count > 0)
            {
                RectTransform strip = Windows.Rect("Undo", window.Content);
                Windows.Place(strip, 0, 0, width, 60);
                strip.gameObject.AddComponent<Image>().color = new Color(0.45f, 0.12f, 0.08f, 0.35f);
                Windows.Place(Windows.Text(strip, "Last paste: " + _lastPasteName + ", " + BuildMaterials.Number(last.Count) + " pieces", 20, Windows.Body).rectTransform, 16, 16, width - 200, 28);
                Windows.Button(strip, "Undo paste", width - 172, 11, 156, 38, () =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null) return;
                    Windows.Close();
                    // Copied and cleared before removing, so the same paste cannot be undone
                    // twice.
                    List<Piece> pieces = LastPaste.Where(p => p != null).ToList();
                    LastPaste.Clear();
                    RemoveBuilding.Remove(player, pieces, " (the paste of " + _lastPasteName + ")");
                });
                y += 68;
            }

            if (all.Count == 0)
            {
                RectTransform none = Windows.Rect("None", window.Content);
                Windows.Place(none, 0, y, width, 80);
                Windows.Place(Windows.Text(none, "Save a building with the Save Schematic tool: click it on a building and give it a name.", 19, Windows.Dim, TextAlignmentOptions.Left).rectTransform, 16, 24, width - 32, 30);
                y += 80;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Schematic s = all[i];
                RectTransform row = Windows.Rect("Row", window.Content);
                Windows.Place(row, 0, y, width, RowHeight);
                row.gameObject.AddComponent<Image>().color = i % 2 == 0 ? Windows.RowEven : Windows.RowOdd;
                Windows.Picture(row, PictureOf(s.File), 8, 8, 100, 100);
                Windows.Place(Windows.Text(row, s.Name, 24, Windows.Gold).rectTransform, 124, 8, width - 140, 32);
                string info = $"{BuildMaterials.Number(s.Count)} pieces   ·   {s.Size.x:0} x {s.Size.z:0} m, {s.Size.y:0} m high" + (s.Saved.Length > 0 ? "   ·   saved " + s.Saved : "");
                Windows.Place(Windows.Text(row, info, 18, Windows.Dim).rectTransform, 124, 40, width - 140, 26);
                Windows.Button(row, "Place", 124, 70, RowHeight, 38, () => Choose(s, false));
                Windows.Button(row, "Mirrored", 248, 70, RowHeight, 38, () => Choose(s, true));
                Windows.Button(row, "Materials", 372, 70, RowHeight, 38, () => Materials(s));
                // Each row has its own flag: the first click only changes the label, the second
                // deletes.
                bool sure = false;
                Button delete = null;
                delete = Windows.Button(row, "Delete", width - 132, 70, RowHeight, 38, () =>
                {
                    if (!sure) { sure = true; Windows.SetLabel(delete, "Sure?"); return; }
                    Delete(s);
                    // Opened again so the list shows the schematic gone.
                    OpenLibrary();
                });
                y += RowHeight;
            }
            Windows.Done(window, y);
        }

        // A schematic with its pieces, only when one is actually being put somewhere or shown.
        private static Schematic Full(Schematic s)
        {
            try { return Load(s.File, true); }
            catch (Exception e)
            {
                _log?.LogError($"Could not read {s.File}: {e}");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Could not read that schematic (see the log)");
                return null;
            }
        }

        // What one schematic takes to build.
        private static void Materials(Schematic s)
        {
            Schematic full = Full(s);
            if (full == null) return;
            BuildMaterials.Show("Schematic " + full.Name + ": " + BuildMaterials.Number(full.Pieces.Count) + " pieces", full.Pieces.Select(e => e.Prefab).ToList(), OpenLibrary);
        }

        private static void Delete(Schematic s)
        {
            try
            {
                File.Delete(s.File);
                string picture = Path.ChangeExtension(s.File, ".png");
                if (File.Exists(picture)) File.Delete(picture);
            }
            catch (Exception e) { _log?.LogWarning("Could not delete " + s.File + ": " + e.Message); }
            // The ghost of a deleted schematic is dropped, since it cannot be pasted any more.
            if (_chosen != null && _chosen.File == s.File) DropGhost(); // nothing left to build from
        }

        // === Putting one down ===

        private static void Choose(Schematic s, bool mirrored)
        {
            Schematic full = Full(s);
            if (full == null || _instance == null) return;
            // Closed first, so the message about an empty schematic can be seen.
            Windows.Close();
            if (full.Pieces.Count == 0) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That schematic has no pieces"); return; }
            // DropGhost clears _chosen and _entries, so it has to come before they are set for the
            // new choice.
            DropGhost();
            _chosen = full;
            _mirrored = mirrored;
            _entries = mirrored ? Flip(full.Pieces) : full.Pieces;
            // Taken from the mirrored entries, so the snap points match the ghost that is shown.
            _snaps = SnapsOf(_entries);
            _height = 0;
            _instance.StartCoroutine(BuildGhost(_entries, full.Size));
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, full.Name + (mirrored ? " (mirrored)" : "") + ": the scroll wheel turns it, a click pastes it");
        }

        // Each piece reflected across the plane through the middle of the bottom, facing along x.
        private static List<Entry> Flip(List<Entry> entries)
        {
            // The plane x = 0 through the middle of the bottom; x changes sign. The prefab name is
            // also taken from the reflection.
            Mirror.Line line = new Mirror.Line { Origin = Vector3.zero, Normal = Vector3.right };
            return entries.Select(e =>
            {
                Mirror.Placement p = Mirror.Reflect(new Mirror.Placement { Name = e.Prefab, Pos = e.Pos, Rot = e.Rot }, line);
                return new Entry { Prefab = p.Name, Pos = p.Pos, Rot = p.Rot };
            }).ToList();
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

        private static void DropGhost()
        {
            // A BuildGhost still running sees the changed generation at its next piece and stops.
            _ghostGeneration++;
            if (_ghost != null) Destroy(_ghost);
            _ghost = null;
            _chosen = null;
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
            // Kept hidden until complete; LateUpdate shows it once it is aimed.
            root.SetActive(false);
            // Set at once, so DropGhost can destroy a ghost that is still half built.
            _ghost = root;
            // With more entries than the ghost may show, every step-th one is taken: 4500 entries
            // and 1500 allowed give a step of 3.
            float step = entries.Count <= GhostPieces.Value ? 1f : (float)entries.Count / GhostPieces.Value;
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
            try { part = Instantiate(prefab, new Vector3(0, -5000f, 0), Quaternion.identity); }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
                if (modifier != null) modifier.enabled = wasOn;
            }
            part.name = name + " (ghost)";
            MonoBehaviour[] behaviours = part.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
                if (behaviours[i] != null) DestroyImmediate(behaviours[i]);
            // Joints go before rigidbodies, because a Joint requires a Rigidbody on its object.
            foreach (Joint joint in part.GetComponentsInChildren<Joint>(true)) DestroyImmediate(joint);
            foreach (Rigidbody body in part.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            // Without colliders the aim ray in Aim cannot hit the ghost itself.
            foreach (Collider collider in part.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            foreach (Light light in part.GetComponentsInChildren<Light>(true)) DestroyImmediate(light);
            foreach (Component c in part.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string type = c.GetType().Name;
                if (type == "AudioSource") DestroyImmediate(c);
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

        // === Placing the ghost where you aim ===

        private static bool PlaceToolSelected(Player player)
        {
            Piece selected = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPiece() : null;
            return selected != null && selected.gameObject.name == PlaceTool;
        }

        private void LateUpdate()
        {
            if (_chosen == null) return;
            // The ghost was destroyed from outside while no build was running, so the choice is
            // dropped too.
            if (_ghost == null && !_building) { DropGhost(); return; }
            Player player = Player.m_localPlayer;
            bool want = player != null && Tools.InCreative() && player.InPlaceMode()
                && PlaceToolSelected(player) && !_building && !_pasting && !Windows.IsOpen && !TextInput.IsVisible() && !Menu.IsVisible();
            // False until every check below passes; the click handler pastes only when it is true.
            _aimValid = false;
            if (!want || !Aim(player, out Vector3 hit, out bool onPiece))
            {
                if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
                // Forgotten while hidden, so the first frame back does not count the whole change
                // since then as a turn.
                _turnKnown = false;
                return;
            }
            // While the game shows its own placement ghost, it turns it itself and the change of its
            // turn is followed here. Otherwise the scroll wheel is read here. With the free placement
            // key held, the turn raises or lowers the schematic instead.
            bool free = FreeKey.Value.IsPressed();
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
                _height += move * HeightStep.Value;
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
            Vector3 pos = onPiece && !free ? Snap(hit, turn) : hit + Vector3.up * (_height - _chosen.Ground);
            _ghost.transform.SetPositionAndRotation(pos, turn);
            if (!_ghost.activeSelf) _ghost.SetActive(true);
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
            // Up to 150 m; triggers are ignored.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 150f, player.m_placeRayMask, QueryTriggerInteraction.Ignore)) return false;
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

        private static IEnumerator Paste(Player player)
        {
            _pasting = true;
            // Copied before the first yield, so the whole paste uses one place, turn and name.
            Vector3 pos = _pos;
            Quaternion rot = _rot;
            string name = _chosen.Name;
            int turn = player.m_placeRotation;
            SortedDictionary<string, int> missing = new SortedDictionary<string, int>();
            int placed = 0;
            // Only the newest paste can be undone.
            LastPaste.Clear();
            _lastPasteName = name;
            try
            {
                // The turn is only about the vertical axis, so ordering by the saved y is also
                // bottom first in the world.
                foreach (Entry e in _entries.OrderBy(x => x.Pos.y)) // bottom first
                {
                    Piece piece = Tools.PieceOf(e.Prefab);
                    if (piece == null) { missing.TryGetValue(e.Prefab, out int n); missing[e.Prefab] = n + 1; continue; }
                    EffectList effect = piece.m_placeEffect;
                    // Restored in the finally below, so the piece keeps its own effect even if
                    // placing throws.
                    if (placed > 0) piece.m_placeEffect = NoEffects; // the first one's effect, not one per piece
                    bool wasMirroring = Mirror.Mirroring; // placed as they are, not mirrored again
                    Mirror.Mirroring = true;
                    try
                    {
                        player.PlacePiece(piece, pos + rot * e.Pos, rot * e.Rot, false, false);
                        // The piece just placed is the last one in the game's list; kept to undo the paste.
                        List<Piece> placedPieces = Piece.s_allPieces;
                        Piece thePiece = placedPieces.Count > 0 ? placedPieces[placedPieces.Count - 1] : null;
                        // The name check keeps a different last piece out of the undo list when
                        // this placement did not add one.
                        if (thePiece != null && Utils.GetPrefabName(thePiece.gameObject) == e.Prefab)
                            LastPaste.Add(thePiece);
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
            string message = "Pasted " + name + ": " + BuildMaterials.Number(placed) + " pieces";
            if (missing.Count > 0)
            {
                // Example: 3 of one prefab and 1 of another missing give "4 left out" and both
                // names. At most four names are listed, in sorted order.
                message += $" ({missing.Values.Sum()} left out, from mods not installed: {string.Join(", ", missing.Keys.Take(4))}{(missing.Count > 4 ? ", ..." : "")})";
                _log?.LogWarning("Schematic " + name + ": left out " + string.Join(", ", missing.Select(m => m.Key + " x" + m.Value)));
            }
            player.Message(MessageHud.MessageType.TopLeft, message);
        }

        /// <summary>
        /// One schematic: the pieces of a building as they are saved in a file, each with its prefab
        /// name, where it goes relative to the middle of the bottom of the building, and which way
        /// round.
        /// </summary>
        internal sealed class Schematic
        {
            public string Name, File, Saved = "";
            public int Count;
            public Vector3 Size;
            public float Ground; // from the bottom pieces down to the ground under the middle
            public readonly List<Entry> Pieces = new List<Entry>();
        }

        /// <summary>
        /// One piece of a schematic: its prefab name, and where it goes, relative to the middle of the
        /// bottom of the building.
        /// </summary>
        internal sealed class Entry
        {
            public string Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        /// <summary>
        /// Takes the name typed for a new schematic.
        /// </summary>
        private sealed class NameBox : TextReceiver
        {
            public Action<string> Done;
            public string GetText() => "";
            public void SetText(string text) => Done?.Invoke(text);
        }
    }
}
