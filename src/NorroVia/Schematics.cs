/*
 * Saves a connected building as a text file with a picture, and lets the player pick saved ones to
 * paste again. The save tool runs Save as a coroutine, which gathers the building, measures its
 * bounds and turns each piece into a prefab name, a position relative to the middle of the bottom
 * and a rotation. Save then takes a picture with Photo and asks for a name, after which Store
 * writes the .schematic file and a .png beside it. The second tool opens the list through
 * SchematicLibrary, where Choose hands the pieces (flipped if asked) to SchematicPlacer;
 * LateUpdate then ticks the placer, and a click pastes. The _host built in Awake gives the placer
 * its settings, the switches it flips while a ghost shows and the message after a paste, whose
 * pieces the undo bar can remove through RemoveBuilding.Remove. Bind must run before Register,
 * because the tool tip reads both key settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorroVia
{
    // Schematics: save a building to a file (its pieces, rotations and a picture of it) and paste it
    // again. In the hammer menu:
    //   - Save Schematic (cartography table): click a piece of a building, it is named and saved,
    //     with a picture of it.
    //   - Schematics (hammer): without a schematic chosen it opens the list (Place, Mirrored,
    //     Materials, Delete). With one chosen, the building follows your aim as a ghost, the scroll
    //     wheel turns it, and a click places it. The library key opens the list again.
    //
    // The file is plain text: one line per piece, "prefab;x;y;z;qx;qy;qz;qw", position in metres from
    // the middle of the bottom of the schematic, rotation in world directions, so pasting is the
    // building again wherever you point at. # lines are comments.
    internal class Schematics : MonoBehaviour
    {
        /// <summary>
        /// Read through lambdas by the tool list, so a change applies without registering again.
        /// </summary>
        internal static ConfigEntry<bool> On;
        /// <summary>
        /// Checked with IsPressed at the moment of a click.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LibraryKey;
        /// <summary>
        /// Handed to the placer through the host as lambdas, so the current value is read each
        /// time, as are HeightStep and GhostPieces.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> FreeKey;
        /// <summary>
        /// Held by the configuration between 100 and 10000.
        /// </summary>
        internal static ConfigEntry<int> GhostPieces;
        internal static ConfigEntry<float> HeightStep;

        static Schematics _instance;     // for the coroutines, which live on it
        static ManualLogSource _log;

        /// <summary>
        /// The game object name of the build piece that must be selected before the host's Allowed
        /// check passes.
        /// </summary>
        const string PlaceTool = "piece_fentetor_schematics";
        /// <summary>
        /// The width and height in pixels of the square picture.
        /// </summary>
        const int PictureSize = 256;

        /// <summary>
        /// Files are written into the library's folder, so saved schematics show up in its list.
        /// </summary>
        static string Folder { get { return SchematicLibrary.Folder; } }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal point in the file, whatever the player's
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The settings; the log is shared with the schematic library.
        internal static void Bind(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            SchematicLibrary.Log = log;
            On = config.Bind("8 - Schematics", "Schematic tools", true,
                "Save Schematic and Schematics in the hammer menu (Building tab, at the end): save a building " +
                "to a file and paste it again, with a picture of each in the list and a ghost of the building " +
                "while you place it.");
            // The tool tips in Register and OpenLibrary show its value as text.
            LibraryKey = config.Bind("8 - Schematics", "Library key", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this while clicking with the Schematics tool: the list of schematics opens again (to " +
                "pick another one).");
            FreeKey = config.Bind("8 - Schematics", "Free placement key", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this while placing a schematic: it does not snap onto the buildings around it, and the " +
                "scroll wheel moves it up and down instead of turning it.");
            // Limited to between 0.05 and 2 metres; at the default 0.25, a rise of 2 m takes eight
            // wheel steps.
            HeightStep = config.Bind("8 - Schematics", "Height step (m)", 0.25f,
                new ConfigDescription("How far one scroll wheel step moves a schematic up or down (with the free " +
                    "placement key held).", new AcceptableValueRange<float>(0.05f, 2f)));
            GhostPieces = config.Bind("8 - Schematics", "Ghost pieces", 1500,
                new ConfigDescription("Most pieces the ghost shows while you place a schematic. A bigger one " +
                    "shows that many, spread over it, and a box around it; pasting always places all.",
                    new AcceptableValueRange<int>(100, 10000)));
        }

        internal static void Register()
        {
            // Save starts only when the component exists, no search for a save is already running
            // and no window is open.
            Tools.Add(
                "schematicsave", "Save Schematic",
                "Click a building: every piece connected to the one you click is saved as a schematic, with a " +
                "picture. You give it a name.",
                "piece_cartographytable", () => On.Value, player =>
                {
                    if (_instance != null && !_busy && !Windows.IsOpen)
                    {
                        _instance.StartCoroutine(Save(player));
                    }
                });

            // The tool tip is built once, here, from the key settings, so a later key change does
            // not show in it.
            Tools.Add(
                "schematics", "Schematics",
                "Click: your saved schematics. After Place the building follows your aim; the scroll wheel " +
                "turns it, a click pastes it, " + FreeKey.Value + " + scroll wheel moves it up and down. " +
                "Hold " + LibraryKey.Value + " and click for the list again.",
                "Hammer", () => On.Value, player =>
                {
                    // The click is ignored while a paste is under way or a window is open, so a
                    // second paste never starts on top of the first.
                    if (SchematicPlacer.Pasting || Windows.IsOpen)
                    {
                        return;
                    }
                    // Without a chosen schematic, or with the library key held, the click opens
                    // the list instead of pasting.
                    if (!SchematicPlacer.Chosen || LibraryKey.Value.IsPressed())
                    {
                        OpenLibrary();
                        return;
                    }
                    SchematicPlacer.Paste(player);
                });
        }

        void Awake()
        {
            _instance = this;
            // The host is built once. Its lambdas read the settings on each use, while Reach stays
            // fixed at 150.
            _host = new SchematicPlacer.Host
            {
                Runner = this,
                Allowed = player => Tools.InCreative() && PlaceToolSelected(player),
                FreeKey = () => FreeKey.Value,
                HeightStep = () => HeightStep.Value,
                GhostPieces = () => GhostPieces.Value,
                Reach = 150f,
                // While a ghost is shown, mirroring and the Iron Cores are switched off; both are put
                // back afterwards.
                Placing = on =>
                {
                    if (on)
                    {
                        // The earlier values are kept in static fields before the ghost changes
                        // them, so the call with false can put them back.
                        _wasMirroring = Mirror.Mirroring;
                        _wasPaused = IronCores.Paused;
                        Mirror.Mirroring = true;
                        IronCores.Paused = true;
                    }
                    else
                    {
                        Mirror.Mirroring = _wasMirroring;
                        IronCores.Paused = _wasPaused;
                    }
                },
                Done = (player, plan, made) =>
                {
                    // Gives, for example, "Pasted Hut: 120 pieces (3 already there; ...)". The
                    // bracket is added only when there are extras, joined by "; ".
                    string msg = "Pasted " + plan.Name + ": " + BuildMaterials.Number(made.Count) + " pieces";
                    List<string> extra = new List<string>();
                    if (plan.AlreadyThere > 0)
                    {
                        extra.Add(BuildMaterials.Number(plan.AlreadyThere) + " already there");
                    }
                    // An empty text means nothing was left out. Otherwise, each missing prefab and
                    // its count also go to the log.
                    string missing = SchematicPlacer.MissingText(plan);
                    if (missing.Length > 0)
                    {
                        extra.Add(missing);
                        _log?.LogWarning("Schematic " + plan.Name + ": left out " +
                            string.Join(", ", plan.Missing.Select(m => m.Key + " x" + m.Value)));
                    }
                    if (extra.Count > 0)
                    {
                        msg += " (" + string.Join("; ", extra) + ")";
                    }
                    // The player may be null by the time the paste finishes.
                    player?.Message(MessageHud.MessageType.TopLeft, msg);
                }
            };
        }

        /// <summary>
        /// Advances the placer once a frame, after every Update.
        /// </summary>
        void LateUpdate() { SchematicPlacer.Tick(); }
        /// <summary>
        /// Drops any chosen schematic and its ghost when the component goes.
        /// </summary>
        void OnDestroy() { SchematicPlacer.Drop(); }

        /// <summary>
        /// True only when the player's build pieces exist and the selected piece's object is named
        /// PlaceTool.
        /// </summary>
        static bool PlaceToolSelected(Player player)
        {
            Piece selected = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPiece() : null;
            return selected != null && selected.gameObject.name == PlaceTool;
        }

        // -------- Save a schematic --------

        // Finds the building (a frame at a time), names it, and writes the file.
        static IEnumerator Save(Player player)
        {
            // The hovered piece is taken at the click. Without a piece placed by a player, only a
            // hint shows and nothing is saved.
            Piece start = player.GetHoveringPiece();
            if (start == null || !start.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building to save");
                yield break;
            }
            // Set after the aim check, so a missed click does not block the tool. The finally
            // clears it even if the coroutine is stopped.
            _busy = true;
            List<Piece> found = new List<Piece>();
            try
            {
                int steps = 0;
                // This is the same walk as in RemoveBuilding: found fills as Tools.Building is
                // enumerated, with a frame's wait every 150 steps.
                foreach (Piece _ in Tools.Building(start, found, 20000))
                {
                    if (++steps % 150 == 0)
                    {
                        yield return null;
                    }
                }
            }
            finally
            {
                _busy = false;
            }
            List<Piece> pieces = found.Where(p => p != null).ToList();
            // Nothing is saved when every found piece has gone.
            if (pieces.Count == 0)
            {
                yield break;
            }
            // The bounding box: the anchor is the middle of its bottom.
            Bounds bounds = Tools.BoundsOf(pieces[0]);
            // Starting from the first piece's bounds, rather than an empty Bounds, keeps the world
            // origin out of the box.
            foreach (Piece piece in pieces)
            {
                bounds.Encapsulate(Tools.BoundsOf(piece));
            }
            // A box from (10, 5, 20) to (14, 9, 30) gives the anchor (12, 5, 25), so a piece at
            // (12, 6, 21) is saved at (0, 1, -4).
            Vector3 anchor = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // Position and rotation are the pivot's, relative to the anchor.
            List<SchematicLibrary.Entry> entries = pieces.Select(p => new SchematicLibrary.Entry
            {
                Prefab = Utils.GetPrefabName(p.gameObject),
                Pos = p.transform.position - anchor,
                Rot = p.transform.rotation
            }).ToList();
            // The picture may be null, and then Store writes no .png.
            byte[] picture = Photo(bounds);
            Vector3 size = bounds.size;
            // This is how far the terrain under the middle of the box lies above its bottom:
            // terrain at 30 with the bottom at 29.5 gives 0.5. It stays 0 when no ground height is
            // found.
            float ground = 0f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(bounds.center.x, 0f, bounds.center.z), out float terrain))
            {
                ground = terrain - bounds.min.y;
            }
            // A bottom more than 2 m above the terrain, such as 35 over 30 (giving -5), is saved
            // as 0.
            if (ground < -2f)
            {
                ground = 0f;     // floating in the air: nothing to level the ground to
            }
            // Without the text input no name can be asked for, so nothing is saved.
            if (TextInput.instance == null)
            {
                yield break;
            }
            // The entries, size, ground and picture are captured now, so changes to the building
            // after this do not reach the file.
            TextInput.instance.RequestText(new NameBox
            {
                Done = name => Store(player, name, entries, size, ground, picture)
            }, string.Format("Name of the schematic ({0} pieces)", entries.Count), 40);
        }

        static void Store(Player player, string name, List<SchematicLibrary.Entry> entries, Vector3 size, float ground, byte[] picture)
        {
            // ';' and '=' separate the fields of the piece lines and the header lines, so they are
            // replaced just like characters that file names do not allow.
            char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { ';', '=' }).ToArray();
            // For example, " My/House=2 " becomes "My_House_2". A name that is empty after
            // trimming saves nothing and shows no message.
            string clean = new string((name ?? "").Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            if (clean.Length == 0)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                string file = Path.Combine(Folder, clean + ".schematic");
                // A taken name gets a number: when Hut.schematic exists the file becomes Hut
                // 2.schematic, then Hut 3.schematic.
                for (int copy = 2; File.Exists(file); copy++)
                {
                    file = Path.Combine(Folder, clean + " " + copy + ".schematic");
                }
                // The stored name follows the numbered file name, so name= matches the file.
                clean = Path.GetFileNameWithoutExtension(file);
                StringBuilder text = new StringBuilder();
                text.AppendLine("# Fentetor's Creative World schematic");
                text.AppendLine("name=" + clean);
                text.AppendLine("saved=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv));
                text.AppendLine("pieces=" + entries.Count);
                // The size is the bounds' full width, height and depth, separated by spaces.
                text.AppendLine("size=" + F(size.x) + " " + F(size.y) + " " + F(size.z));
                text.AppendLine("ground=" + F(ground));
                text.AppendLine("# prefab;x;y;z;qx;qy;qz;qw (metres from the middle of the bottom, world directions)");
                foreach (SchematicLibrary.Entry e in entries)
                {
                    text.Append(e.Prefab).Append(';')
                        .Append(F(e.Pos.x)).Append(';').Append(F(e.Pos.y)).Append(';').Append(F(e.Pos.z)).Append(';')
                        .Append(Q(e.Rot.x)).Append(';').Append(Q(e.Rot.y)).Append(';').Append(Q(e.Rot.z)).Append(';').Append(Q(e.Rot.w))
                        .AppendLine();
                }
                // Written as UTF-8 without a byte order mark, so the file begins with the '#' of
                // its first line.
                File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
                // The picture goes next to the file, with the same name and a .png extension,
                // which is where Delete looks for it.
                if (picture != null)
                {
                    File.WriteAllBytes(Path.ChangeExtension(file, ".png"), picture);
                }
                player.Message(MessageHud.MessageType.Center, "Saved schematic " + clean + ": " + BuildMaterials.Number(entries.Count) + " pieces");
                _log?.LogInfo(string.Format("Saved schematic {0}: {1} pieces", file, entries.Count));
            }
            catch (Exception e)
            {
                // A failure in creating the folder or writing ends here. The player sees a short
                // message, and the log gets the whole exception.
                player.Message(MessageHud.MessageType.Center, "Could not save the schematic (see the log)");
                _log?.LogError("Saving a schematic failed: " + e);
            }
        }

        /// <summary>
        /// Uses invariant formatting with up to four decimals and no trailing zeros: 1.23456
        /// becomes 1.2346 and 2 stays 2.
        /// </summary>
        static string F(float v) { return v.ToString("0.####", Inv); }
        /// <summary>
        /// Keeps six decimals for the quaternion parts, which lie between -1 and 1.
        /// </summary>
        static string Q(float v) { return v.ToString("0.######", Inv); }

        // -------- The picture --------

        // Renders the building with a copy of the camera pulled back far enough to see all of it. It
        // is taken before the name box opens.
        static byte[] Photo(Bounds bounds)
        {
            // Without a main camera there is no picture.
            Camera main = Utils.GetMainCamera();
            if (main == null)
            {
                return null;
            }
            GameObject copyHost = null;
            RenderTexture target = null;
            Texture2D frame = null;
            try
            {
                copyHost = new GameObject("NorroVia_SchematicCamera");
                Camera copy = copyHost.AddComponent<Camera>();
                // A separate camera takes the main one's settings, so the player's own view is
                // left untouched.
                copy.CopyFrom(main);
                copy.enabled = false;                       // rendered by hand, below
                // UI, characters, the ghosts and held items are taken out.
                copy.cullingMask = main.cullingMask & ~LayerMask.GetMask("UI", "character", "character_net",
                    "character_ghost", "character_noenv", "player", "ghost", "item");
                // The horizontal way the camera is looking, tilted 30 degrees down.
                copy.fieldOfView = 35f;
                // The square aspect matches the square texture.
                copy.aspect = 1f;
                Vector3 look = main.transform.forward;
                look.y = 0f;
                // Looking almost straight up or down leaves hardly any horizontal part, so world
                // forward is used instead.
                if (look.sqrMagnitude < 0.01f)
                {
                    look = Vector3.forward;
                }
                Vector3 dir = Quaternion.AngleAxis(30f, Vector3.Cross(Vector3.up, look.normalized)) * look.normalized;
                // The radius of a sphere around the box, at least 1 m.
                float radius = Mathf.Max(bounds.extents.magnitude, 1f);
                // Sets the distance at which that sphere fits the view, plus 5 percent. With a
                // radius of 10, sin(17.5°) is about 0.30, so the camera stands about 34.9 m back.
                float distance = radius / Mathf.Sin(copy.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
                copy.transform.position = bounds.center - dir * distance;
                copy.transform.rotation = Quaternion.LookRotation(dir);
                // In that example the near plane sits at about 23.9 m, leaving out what stands
                // between the camera and the building, and the far plane at about 164.9 m.
                copy.nearClipPlane = Mathf.Max(0.1f, distance - radius - 1f);
                copy.farClipPlane = distance + radius * 3f + 100f;

                // A temporary 256 by 256 texture with a 24-bit depth buffer, returned to the pool
                // in the finally.
                target = RenderTexture.GetTemporary(PictureSize, PictureSize, 24, RenderTextureFormat.ARGB32);
                copy.targetTexture = target;
                copy.Render();
                // Unset straight after rendering, so the camera does not keep a texture that is
                // released below.
                copy.targetTexture = null;

                // ReadPixels reads from the active render texture, so the target is made active
                // for the read and the previous one is put back.
                RenderTexture saved = RenderTexture.active;
                RenderTexture.active = target;
                frame = new Texture2D(PictureSize, PictureSize, TextureFormat.RGB24, false);
                frame.ReadPixels(new Rect(0f, 0f, PictureSize, PictureSize), 0, 0);
                frame.Apply();
                RenderTexture.active = saved;
                // The PNG bytes are produced before the finally destroys the texture.
                return IconSheet.EncodePng(frame);
            }
            catch (Exception e)
            {
                // Any failure here costs the picture, not the schematic.
                _log?.LogWarning("No picture for the schematic: " + e.Message);
                return null;
            }
            finally
            {
                // Runs on success and failure alike, so neither the render texture, the camera
                // object nor the texture is left behind.
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                if (copyHost != null)
                {
                    Destroy(copyHost);
                }
                if (frame != null)
                {
                    Destroy(frame);
                }
            }
        }

        // -------- The list: place, materials, delete --------

        static void OpenLibrary()
        {
            // Each row of the list gets Place, Mirrored, Materials and Delete buttons, and UndoBar
            // is passed in to draw above them.
            SchematicLibrary.Open(
                "Place: follows your aim; wheel turns it, " + FreeKey.Value + " + wheel: up/down; click pastes. " +
                LibraryKey.Value + " + click: this list.",
                UndoBar,
                (row, s, width) =>
                {
                    Windows.Button(row, "Place", 124f, 70f, 116f, 38f, () => Choose(s, false));
                    Windows.Button(row, "Mirrored", 248f, 70f, 116f, 38f, () => Choose(s, true));
                    // The schematic's own materials.
                    Windows.Button(row, "Materials", 372f, 70f, 116f, 38f,
                        () => SchematicLibrary.ShowMaterials(s, OpenLibrary));
                    // sure is captured per row. Each Delete asks once, and the list rebuilt after
                    // a deletion starts every row unsure again.
                    bool sure = false;
                    Button delete = null;
                    // delete is declared first so its own handler can change its label. The first
                    // click only shows "Sure?", and the second deletes the schematic and reopens
                    // the list.
                    delete = Windows.Button(row, "Delete", width - 132f, 70f, 116f, 38f, () =>
                    {
                        if (!sure)
                        {
                            sure = true;
                            Windows.SetLabel(delete, "Sure?");
                            return;
                        }
                        Delete(s);
                        OpenLibrary();
                    });
                });
        }

        // A bar over the list that undoes the last paste.
        static float UndoBar(Windows.Window w, float width)
        {
            // Pieces destroyed since the paste are left out. With none left, no bar is drawn and 0
            // is returned.
            List<Piece> made = SchematicPlacer.LastPaste.Where(p => p != null).ToList();
            if (made.Count == 0)
            {
                return 0f;
            }
            // The bar is 60 high across the full width, and the 68 returned below is that height
            // plus 8.
            RectTransform bar = Windows.Rect("Undo", w.Content);
            Windows.Place(bar, 0f, 0f, width, 60f);
            bar.gameObject.AddComponent<Image>().color = new Color(0.45f, 0.12f, 0.08f, 0.35f);    // a dim red
            Windows.Place(Windows.Text(bar, "Last paste: " + SchematicPlacer.LastPasteName + ", " + BuildMaterials.Number(made.Count) + " pieces", 20f, Windows.Body, TextAlignmentOptions.Left).rectTransform, 16f, 16f, width - 200f, 28f);
            // A click closes the window, then removes only the pieces that still exist.
            Windows.Button(bar, "Undo paste", width - 172f, 11f, 156f, 38f, () =>
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                Windows.Close();
                List<Piece> pieces = SchematicPlacer.LastPaste.Where(p => p != null).ToList();
                SchematicPlacer.LastPaste.Clear();          // once; a second click then does nothing
                // The removal runs on RemoveBuilding's coroutine, and its message names the paste.
                RemoveBuilding.Remove(player, pieces, " (the paste of " + SchematicPlacer.LastPasteName + ")");
            });
            return 68f;
        }

        // Deletes the schematic's file and its picture.
        static void Delete(SchematicLibrary.Schematic s)
        {
            // A failure is only logged, and the chosen schematic is still dropped below if it was
            // this file.
            try
            {
                File.Delete(s.File);
                string p = Path.ChangeExtension(s.File, ".png");
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("Could not delete " + s.File + ": " + e.Message);
            }
            if (SchematicPlacer.ChosenFile == s.File)        // deleted what is being placed
            {
                SchematicPlacer.Drop();
            }
        }

        /// <summary>
        /// The name gets " (mirrored)" so the messages and the placer tell the two versions apart.
        /// </summary>
        static void Choose(SchematicLibrary.Schematic s, bool mirrored)
        {
            SchematicLibrary.Schematic full = SchematicLibrary.Full(s);      // the schematic with all its pieces
            if (full == null || _instance == null)
            {
                return;
            }
            Windows.Close();
            // An empty schematic is not chosen; the window is already closed, so its message shows
            // on the game view.
            if (full.Pieces.Count == 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That schematic has no pieces");
                return;
            }
            List<SchematicLibrary.Entry> pieces = mirrored ? Flip(full.Pieces) : full.Pieces;
            SchematicPlacer.Choose(_host, full.Name + (mirrored ? " (mirrored)" : ""), full.File, pieces, full.Size, full.Ground);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, full.Name + (mirrored ? " (mirrored)" : "") +
                ": the scroll wheel turns it, a click pastes it");
        }

        // Mirrors the entries across a plane through the middle of the bottom (normal along X).
        static List<SchematicLibrary.Entry> Flip(List<SchematicLibrary.Entry> entries)
        {
            // Positions are relative to the anchor, so a plane through the origin passes through
            // the middle of the bottom. The prefab name is taken from the reflected placement
            // along with its position and rotation.
            Mirror.Line line = new Mirror.Line { Origin = Vector3.zero, Normal = Vector3.right };
            return entries.Select(e =>
            {
                Mirror.Placement reflected = Mirror.Reflect(new Mirror.Placement { Name = e.Prefab, Pos = e.Pos, Rot = e.Rot }, line);
                return new SchematicLibrary.Entry { Prefab = reflected.Name, Pos = reflected.Pos, Rot = reflected.Rot };
            }).ToList();
        }

        // -------- The state --------

        static SchematicPlacer.Host _host;
        /// <summary>
        /// Set only while Save is finding a building. It is separate from RemoveBuilding's flag of
        /// the same name.
        /// </summary>
        static bool _busy;

        // The mirror's and the Iron Cores' switches from before a ghost was shown, put back after.
        static bool _wasMirroring;
        static bool _wasPaused;

        /// <summary>
        /// Receives the name from the game's text input, and SetText passes the text to Done, which
        /// calls Store.
        /// </summary>
        sealed class NameBox : TextReceiver
        {
            public Action<string> Done;
            public string GetText() { return ""; }
            public void SetText(string text) { Done?.Invoke(text); }
        }
    }
}
