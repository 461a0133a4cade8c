/*
 * The saved schematics: the folder they live in, reading a file back (the header alone for the
 * list, all the pieces to paste or count), the list window with each one's picture, and the
 * materials window of one. What the list's rows and the bar above them do is handed in by
 * Schematics, which also writes the files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using DrabeDex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorroVia
{
    internal static class SchematicLibrary
    {
        internal static ManualLogSource Log;

        private const float RowHeight = 116f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, Sprite> Pictures = new Dictionary<string, Sprite>();

        internal static string Folder => Path.Combine(Paths.ConfigPath, "NorroVia", "Schematics");

        // === Reading one back ===

        private static Schematic Load(string file, bool pieces)
        {
            Schematic s = new Schematic { File = file, Name = Path.GetFileNameWithoutExtension(file) };
            foreach (string raw in File.ReadLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Lines without ';' are name=value headers, lines with ';' are pieces.
                if (line.IndexOf(';') < 0)
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                    if (key == "name" && val.Length > 0) s.Name = val;
                    else if (key == "saved") s.Saved = val;
                    else if (key == "pieces") int.TryParse(val, NumberStyles.Integer, Inv, out s.Count);
                    else if (key == "ground") s.Ground = P(val);
                    else if (key == "size")
                    {
                        string[] sizes = val.Split(' ');
                        if (sizes.Length == 3) s.Size = new Vector3(P(sizes[0]), P(sizes[1]), P(sizes[2]));
                    }
                }
                else
                {
                    if (!pieces) break; // the list only needs the beginning. The pieces are read again to paste.
                    string[] fields = line.Split(';');
                    // Lines with fewer than eight fields or no prefab name are skipped.
                    if (fields.Length < 8 || fields[0].Length == 0) continue;
                    Quaternion q = new Quaternion(P(fields[4]), P(fields[5]), P(fields[6]), P(fields[7]));
                    s.Pieces.Add(new Entry
                    {
                        Prefab = fields[0],
                        Pos = new Vector3(P(fields[1]), P(fields[2]), P(fields[3])),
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
            if (!IconSheet.LoadPng(texture, File.ReadAllBytes(p)))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            Pictures[key] = sprite;
            return sprite;
        }

        // === The library ===

        // The list window: top draws above the rows and returns its height, buttons adds each
        // row's buttons.
        internal static void Open(string hint, Func<Windows.Window, float, float> top, Action<RectTransform, Schematic, float> buttons)
        {
            List<Schematic> all = new List<Schematic>();
            // Each file is read on its own, so one unreadable file does not hide the rest.
            if (Directory.Exists(Folder))
                foreach (string f in Directory.GetFiles(Folder, "*.schematic"))
                    try { all.Add(Load(f, false)); }
                    catch (Exception e) { Log?.LogWarning("Could not read " + f + ": " + e.Message); }
            all = all.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

            Windows.Window window = Windows.Open("Schematics", all.Count == 0 ? "None saved yet" : all.Count == 1 ? "1 saved" : $"{all.Count} saved",
                900, 820, hint, RowHeight, null, 108f);
            if (window == null) return;
            float width = window.RowWidth;
            float y = top != null ? top(window, width) : 0;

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
                buttons?.Invoke(row, s, width);
                y += RowHeight;
            }
            Windows.Done(window, y);
        }

        // A schematic with its pieces, only when one is actually being put somewhere or shown.
        internal static Schematic Full(Schematic s)
        {
            try { return Load(s.File, true); }
            catch (Exception e)
            {
                Log?.LogError($"Could not read {s.File}: {e}");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Could not read that schematic (see the log)");
                return null;
            }
        }

        // What one schematic takes to build.
        internal static void ShowMaterials(Schematic s, Action back)
        {
            Schematic full = Full(s);
            if (full == null) return;
            BuildMaterials.Show("Schematic " + full.Name + ": " + BuildMaterials.Number(full.Pieces.Count) + " pieces", full.Pieces.Select(e => e.Prefab).ToList(), back);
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
    }
}
