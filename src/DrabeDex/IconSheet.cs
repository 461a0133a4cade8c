/*
 * Builds icon sprites from a sheet image and a text layout, both embedded resources, loaded once
 * on the first call to For. The sheet is cut into 128-pixel cells, four per row, in layout order.
 * A layout entry can give a square badge area into which another sprite's picture is scaled and
 * placed behind the cell's pixels. PNG decoding and encoding go through ImageConversion looked up
 * by reflection, so when it cannot be found loading gives false and encoding null. Exceptions are
 * passed to the warn callback rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DrabeDex
{
    internal sealed class IconSheet
    {
        /// <summary>
        /// Returns true only when the reflected LoadImage exists and returns true; a missing method
        /// gives false without touching the texture.
        /// </summary>
        internal static bool LoadPng(Texture2D texture, byte[] png)
        {
            if (LoadImage == null)
                return false;

            object result = LoadImage.Invoke(null, new object[] { texture, png });
            return result is bool loaded && loaded;
        }

        /// <summary>
        /// The PNG bytes of a readable texture, through EncodeToPNG found the same way as
        /// LoadImage; null when that method cannot be found.
        /// </summary>
        internal static byte[] EncodePng(Texture2D texture)
        {
            return EncodeToPng?.Invoke(null, new object[] { texture }) as byte[];
        }

        /// <summary>
        /// Cell size in pixels and cells per sheet row; layout index 5 maps to column 1, row 1.
        /// </summary>
        private const int Cell = 128;
        private const int Columns = 4;
        /// <summary>
        /// Both lookups run once, when the class is first used; either is null if the type or
        /// overload is absent.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        private static readonly MethodInfo EncodeToPng = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("EncodeToPNG", new Type[] { typeof(Texture2D) });

        private readonly Assembly _assembly;
        private readonly string _resource;
        private readonly Action<string> _warn;
        private readonly Dictionary<string, int[]> _cells = new Dictionary<string, int[]>(); // index, x, y, size
        private Texture2D _sheet;
        private bool _loaded;

        internal IconSheet(Assembly assembly, string resource, Action<string> warn)
        {
            _assembly = assembly;
            _resource = resource;
            _warn = warn;
        }

        /// <summary>
        /// _loaded is set before any work, so a missing resource, failed decode or exception is
        /// never retried; _sheet then stays null and For returns null for every id.
        /// </summary>
        private void Init()
        {
            if (_loaded)
                return;

            _loaded = true;

            try
            {
                byte[] png;
                string layout;

                using (Stream stream = _assembly.GetManifestResourceStream(_resource + ".png"))
                {
                    using (MemoryStream memory = new MemoryStream())
                    {
                        if (stream == null)
                            return;

                        stream.CopyTo(memory);
                        png = memory.ToArray();
                    }
                }

                using (Stream stream = _assembly.GetManifestResourceStream(_resource + ".txt"))
                {
                    if (stream == null)
                        return;

                    using (StreamReader reader = new StreamReader(stream))
                        layout = reader.ReadToEnd();
                }

                // The 2×2 size is a placeholder; a successful LoadImage resizes the texture to the
                // PNG.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                if (!LoadPng(texture, png))
                    return;

                // The sheet is kept before the layout is parsed, so a parse exception leaves the
                // sheet with only the entries read so far.
                _sheet = texture;

                int index = 0;

                // Each accepted line is "id x y size"; lines with fewer than four space-separated
                // fields are skipped without using an index, and a repeated id replaces the
                // earlier entry while still taking the next index.
                foreach (string raw in layout.Split('\n'))
                {
                    // Trim also strips a trailing carriage return from CRLF layouts.
                    string[] parts = raw.Trim().Split(' ');

                    if (parts.Length >= 4)
                        _cells[parts[0]] = new int[] { index++, int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]) };
                }
            }
            catch (Exception e)
            {
                _warn?.Invoke("Tool icons not loaded: " + e.Message);
            }
        }

        /// <summary>
        /// Returns a new sprite for id, or null when the sheet is unloaded, id has no entry or
        /// building fails; under is the optional badge picture.
        /// </summary>
        internal Sprite For(string id, Sprite under)
        {
            Init();

            int[] spot;

            if (_sheet == null || !_cells.TryGetValue(id, out spot))
                return null;

            try
            {
                int column = spot[0] % Columns;
                int row = spot[0] / Columns;
                // GetPixels counts rows from the bottom while cell rows count from the top; with a
                // 512-high sheet, row 1 starts at y = 512 − 256 = 256.
                Color[] pixels = _sheet.GetPixels(column * Cell, _sheet.height - (row + 1) * Cell, Cell, Cell);
                int badge = spot[3];
                // A badge size of 0 or a null under skips compositing and returns the plain cell.
                Texture2D source = badge > 0 && under != null ? Readable(under) : null;

                if (source != null)
                {
                    for (int py = 0; py < badge; py++)
                    for (int px = 0; px < badge; px++)
                    {
                        int x = spot[1] + px;
                        int y = spot[2] + py;

                        // x and y are measured from the cell's top-left; badge pixels past the
                        // cell edges are clipped.
                        if (x < 0 || x >= Cell || y < 0 || y >= Cell)
                            continue;

                        // Samples at pixel centres across the whole badge copy; v is flipped
                        // because py runs downward.
                        Color art = source.GetPixelBilinear((px + 0.5f) / badge, 1f - (py + 0.5f) / badge);
                        // Converts top-down y to the bottom-up, row-major index of the pixel
                        // array; y = 0 lands in the last row, 127.
                        int k = (Cell - 1 - y) * Cell + x;
                        // The cell pixel is the top layer, so the badge shows only where the cell
                        // is transparent or partly so.
                        pixels[k] = Over(pixels[k], art);
                    }

                    // The readable copy is needed only for sampling and is destroyed here.
                    UnityEngine.Object.Destroy(source);
                }

                Texture2D texture = new Texture2D(Cell, Cell, TextureFormat.RGBA32, false) { name = "Fentetor icon " + id, wrapMode = TextureWrapMode.Clamp };
                texture.SetPixels(pixels);
                // Uploads without mipmaps and drops the CPU-side pixel copy, so this texture
                // cannot be read back afterwards.
                texture.Apply(false, true);
                return Sprite.Create(texture, new Rect(0, 0, Cell, Cell), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                _warn?.Invoke("Icon " + id + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Straight-alpha "over" blend. With top alpha 0.5 and an opaque bottom, a = 1 and the
        /// colour is half top plus half bottom. A combined alpha of 0 returns transparent black
        /// instead of dividing by zero.
        /// </summary>
        private static Color Over(Color top, Color bottom)
        {
            float a = top.a + bottom.a * (1f - top.a);

            if (a <= 0f)
                return new Color(0f, 0f, 0f, 0f);

            Color c = (top * top.a + bottom * bottom.a * (1f - top.a)) / a;
            c.a = a;
            return c;
        }

        /// <summary>
        /// Copies the sprite's rectangle out of its texture through a GPU blit into a temporary
        /// render texture and ReadPixels, so it also works when the source texture is not
        /// CPU-readable; the caller owns and must destroy the copy.
        /// </summary>
        private static Texture2D Readable(Sprite sprite)
        {
            Texture2D src = sprite.texture;

            if (src == null)
                return null;

            Rect r = sprite.textureRect;
            int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
            RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;

            try
            {
                // Scale and offset are in UV units, selecting only the sprite's part of a possibly
                // shared atlas.
                Graphics.Blit(src, temp, new Vector2(r.width / src.width, r.height / src.height), new Vector2(r.x / src.width, r.y / src.height));
                RenderTexture.active = temp;
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                copy.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // Restores the previous active render texture and returns the temporary one even
                // when the copy throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }
    }
}
