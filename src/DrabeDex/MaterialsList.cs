/*
 * Shows a window totalling what a list of piece prefabs costs to build. Show merges every piece's
 * requirements by item, counts how much of each item the local player carries plus what accessible
 * player-built containers within ChestRange hold, and keeps the rows in static lists. It then
 * opens the window with a search box, a status line and clickable column headers. Fill rebuilds
 * the Materials and Pieces sections from those lists, the current query and the sort state. All
 * this state is static and shared by Show, SortBy, the search listener and Fill, and Fill draws
 * nothing until Show has stored an open window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrabeDex
{
    internal static class MaterialsList
    {
        /// <summary>
        /// Radius in metres for counting container contents; zero or less disables container
        /// counting.
        /// </summary>
        internal static float ChestRange = 50f;

        private const float Width = 880f;
        private const float Height = 820f;
        private const float RowHeight = 40f;
        private const float ColumnWidth = 110f;
        private const float HeaderY = 146f;
        private const float ListTop = 184f;
        private static readonly Color Green = new Color(0.50f, 0.88f, 0.42f);
        private static readonly Color Red = new Color(1.00f, 0.45f, 0.38f);
        /// <summary>
        /// When this cannot be resolved, every player-placed container in range is counted without
        /// an access check.
        /// </summary>
        private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        private static readonly string[] Titles = { "Material", "Total", "Have", "Missing" };
        /// <summary>
        /// The first window sorts by Total, largest first.
        /// </summary>
        private static Column _sort = Column.Total;
        private static bool _descending = true;
        private static List<Line> _materials = new List<Line>();
        private static List<Line> _pieces = new List<Line>();

        private static Windows.Window _window;

        internal static string Number(int n)
        {
            // Grouped with commas regardless of locale: 12345 becomes "12,345".
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        internal static void Show(string subtitle, List<string> prefabs, Action back = null)
        {
            Dictionary<string, Line> materials = new Dictionary<string, Line>();
            Dictionary<string, Line> pieces = new Dictionary<string, Line>();
            SortedSet<string> stations = new SortedSet<string>();
            float weight = 0f;

            // Each occurrence counts once, so a prefab listed three times adds 3 to its piece
            // count and triples its requirements; names with no loaded prefab or no Piece are
            // skipped.
            foreach (string prefab in prefabs)
            {
                GameObject asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Piece piece = asset != null ? asset.GetComponent<Piece>() : null;

                if (piece == null)
                    continue;

                Add(pieces, prefab, Localization.instance.Localize(piece.m_name), piece.m_icon, 1);

                if (piece.m_craftingStation != null)
                    stations.Add(Localization.instance.Localize(piece.m_craftingStation.m_name));

                if (piece.m_resources == null)
                    continue;

                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                        continue;

                    ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
                    // Keyed by the unlocalised item name, so the same item needed by different
                    // pieces merges into one line, and CountItems below looks it up by the same
                    // key.
                    Add(materials, item.m_shared.m_name, Localization.instance.Localize(item.m_shared.m_name), item.GetIcon(), requirement.m_amount);
                    // Weight is per item times amount, summed over all pieces, and rounded only
                    // for display.
                    weight += item.m_shared.m_weight * requirement.m_amount;
                }
            }

            Player player = Player.m_localPlayer;
            List<Inventory> stores = Stores(player);

            foreach (KeyValuePair<string, Line> pair in materials)
            {
                // Have sums the player's inventory and every accessible container found by Stores.
                pair.Value.Have = (player != null ? player.GetInventory().CountItems(pair.Key) : 0) + stores.Sum(inv => inv.CountItems(pair.Key));
            }

            _materials = materials.Values.ToList();
            _pieces = pieces.Values.ToList();

            string footer = "Total weight " + Number(Mathf.RoundToInt(weight)) + (stations.Count > 0 ? "   ·   Needs " + string.Join(", ", stations) : "") + $"   ·   Have: inventory + chests within {ChestRange:0} m";
            // If no window opens, nothing else is built; the null _window also makes later Fill
            // calls return at once.
            _window = Windows.Open("Build Materials", subtitle, Width, Height, footer, 80f, back, ListTop);

            if (_window == null)
                return;

            // The query is cleared on every Show, since the new search box starts empty.
            _query = "";
            TMP_InputField box = Windows.SearchBox(_window.Panel, 24f, 100f, 340f, 38f, "Search material or piece...");
            box.onValueChanged.AddListener(text =>
            {
                _query = (text ?? "").Trim();
                Fill();
            });
            _window.Search = box;
            // Number of materials where Have is below Total; it picks the status text and its
            // colour.
            int shortOf = _materials.Count(l => l.Missing > 0);
            Windows.Place(Windows.Text(_window.Panel, _materials.Count == 0 ? "" : shortOf == 0 ? "You have everything" : $"Short of {shortOf} of {_materials.Count} materials", 20, shortOf == 0 ? Green : Red, TextAlignmentOptions.Right).rectTransform, 384f, 104f, 472f, 30f);

            RectTransform header = Windows.Rect("Header", _window.Panel);
            Windows.Place(header, 24f, HeaderY, _window.RowWidth, 32f);

            for (int i = 0; i < Titles.Length; i++)
            {
                // Header index i is cast to Column, which works because Titles follows the enum's
                // order.
                Column column = (Column)i;
                RectTransform cell = Windows.Rect("Column " + Titles[i], header);

                if (i == 0)
                    Windows.Place(cell, 12f, 0f, NameWidth(), 32f);
                else
                    Windows.Place(cell, ColumnX(i), 0f, ColumnWidth, 32f);

                // A fully transparent Image gives the Button a graphic to receive clicks without
                // drawing anything.
                cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                cell.gameObject.AddComponent<Button>().onClick.AddListener(() => SortBy(column));
                TextMeshProUGUI text = Windows.Text(cell, Titles[i], 19, Windows.Gold, i == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
                Windows.Stretch(text.rectTransform);
                // Headers keeps the labels so Fill can mark the sorted column.
                Headers[i] = text;
            }

            Fill();
        }

        /// <summary>
        /// Room for the name: the row width less the 52-pixel icon margin, the three 110-pixel
        /// number columns (330) and 16 pixels of padding.
        /// </summary>
        private static float NameWidth()
        {
            return _window.RowWidth - 52f - 330f - 16f;
        }

        /// <summary>
        /// Number columns are packed from the right edge: Missing (i = 3) starts at RowWidth − 122
        /// and Total (i = 1) at RowWidth − 342.
        /// </summary>
        private static float ColumnX(int i)
        {
            return _window.RowWidth - (Titles.Length - i) * ColumnWidth - 12f;
        }

        /// <summary>
        /// Clicking the sorted column reverses the order; a new column starts ascending for Name
        /// and descending for the numbers.
        /// </summary>
        private static void SortBy(Column column)
        {
            if (_sort == column)
                _descending = !_descending;
            else
            {
                _sort = column;
                _descending = column != Column.Name;
            }

            Fill();
        }

        /// <summary>
        /// The first call for a key fixes its name and icon; later calls only add to Amount.
        /// </summary>
        private static void Add(Dictionary<string, Line> lines, string key, string name, Sprite icon, int amount)
        {
            if (!lines.TryGetValue(key, out Line line))
                lines[key] = line = new Line { Name = name, Icon = icon };

            line.Amount += amount;
        }

        /// <summary>
        /// Lists the inventories of containers within ChestRange that sit on player-placed pieces
        /// and pass the player's access check, if that check exists.
        /// </summary>
        private static List<Inventory> Stores(Player player)
        {
            List<Inventory> inventories = new List<Inventory>();

            if (player == null || ChestRange <= 0f)
                return inventories;

            Vector3 at = player.transform.position;
            // Distances are compared squared to skip a square root: a 50 m range tests against
            // 2500.
            float range = ChestRange * ChestRange;

            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container == null || container.GetInventory() == null || (container.transform.position - at).sqrMagnitude > range)
                    continue;

                Piece piece = container.GetComponentInParent<Piece>();

                if (piece == null || !piece.IsPlacedByPlayer())
                    continue;

                if (CheckAccess == null || (bool)CheckAccess.Invoke(container, new object[] { player.GetPlayerID() }))
                    inventories.Add(container.GetInventory());
            }

            return inventories;
        }

        private static IEnumerable<Line> Sorted(IEnumerable<Line> lines, bool material)
        {
            // Pieces have no Have or Missing of their own, so those columns sort the Pieces
            // section by Amount.
            Func<Line, int> key = _sort == Column.Have ? (l => material ? l.Have : l.Amount)
                : _sort == Column.Missing ? (l => material ? l.Missing : l.Amount)
                : l => l.Amount;

            if (_sort == Column.Name)
                return _descending ? lines.OrderByDescending(l => l.Name, StringComparer.OrdinalIgnoreCase) : lines.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase);

            // Equal numbers are then ordered by name ascending, whichever direction the number
            // uses.
            return _descending ? lines.OrderByDescending(key).ThenBy(l => l.Name) : lines.OrderBy(key).ThenBy(l => l.Name);
        }

        private static string _query = "";
        private static readonly TextMeshProUGUI[] Headers = new TextMeshProUGUI[Titles.Length];

        /// <summary>
        /// Redraws header marks and every row; it runs after Show, on each search edit and on each
        /// sort change.
        /// </summary>
        private static void Fill()
        {
            // Case-insensitive substring match on the displayed name; an empty query keeps every
            // line.
            bool Matches(Line l) => _query.Length == 0 || l.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;

            if (_window == null || _window.Content == null)
                return;

            for (int h = 0; h < Headers.Length; h++)
            {
                if (Headers[h] == null)
                    continue;

                bool sorted = (int)_sort == h;
                // The sorted column gets a small "v" when descending or "^" when ascending and
                // turns white; the others keep the plain gold title.
                Headers[h].text = Titles[h] + (sorted ? _descending ? " <size=70%>v</size>" : " <size=70%>^</size>" : "");
                Headers[h].color = sorted ? Color.white : Windows.Gold;
            }

            // Earlier rows are destroyed before the sections are laid out again from y = 0.
            for (int i = _window.Content.childCount - 1; i >= 0; i--)
                GameObject.Destroy(_window.Content.GetChild(i).gameObject);

            float y = Section(0f, "Materials", true, Sorted(_materials.Where(Matches), true).ToList());
            // The Pieces section begins 12 pixels below the last Materials row, and its end is the
            // content height passed to Done.
            y = Section(y + 12f, "Pieces", false, Sorted(_pieces.Where(Matches), false).ToList());
            Windows.Done(_window, y);
        }

        /// <summary>
        /// Draws a heading with a gold rule and then one row per line from y down, returning the y
        /// just below the last row; the heading takes 36 pixels.
        /// </summary>
        private static float Section(float y, string title, bool material, List<Line> lines)
        {
            float width = _window.RowWidth;
            RectTransform heading = Windows.Rect("Heading", _window.Content);
            Windows.Place(heading, 0f, y, width, 34f);
            Windows.Place(Windows.Text(heading, title, 22f, Windows.Gold, TextAlignmentOptions.Left).rectTransform, 12f, 2f, NameWidth(), 30f);

            // Pieces show only a Count, placed in the Total column.
            if (!material)
                Windows.Place(Windows.Text(heading, "Count", 19f, Windows.Gold, TextAlignmentOptions.Right).rectTransform, ColumnX((int)Column.Total), 4f, ColumnWidth, 28f);

            RectTransform line = Windows.Rect("Line", heading);
            Windows.Place(line, 8f, 33f, width - 16f, 1f);
            line.gameObject.AddComponent<Image>().color = new Color(Windows.Gold.r, Windows.Gold.g, Windows.Gold.b, 0.4f);
            y += 36f;

            // An empty list still takes one row, saying "nothing matches" when a query filtered
            // every line out and "nothing" otherwise.
            if (lines.Count == 0)
            {
                RectTransform none = Windows.Rect("None", _window.Content);
                Windows.Place(none, 0f, y, width, RowHeight);
                Windows.Place(Windows.Text(none, _query.Length > 0 ? "nothing matches" : "nothing", 19, Windows.Dim, TextAlignmentOptions.Left).rectTransform, 52f, 6f, width - 60f, 28f);
                return y + RowHeight;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                Line entry = lines[i];
                RectTransform row = Windows.Rect("Row", _window.Content);
                Windows.Place(row, 0f, y, width, RowHeight);
                // Rows alternate two background colours by their position in this section.
                row.gameObject.AddComponent<Image>().color = (i % 2) == 0 ? Windows.RowEven : Windows.RowOdd;

                if (entry.Icon != null)
                    Windows.Picture(row, entry.Icon, 10f, 4f, 32f, 32f);

                Windows.Place(Windows.Text(row, entry.Name, 20f, Windows.Body, TextAlignmentOptions.Left).rectTransform, 52f, 6f, NameWidth(), 28f);
                Windows.Place(Windows.Text(row, Number(entry.Amount), 20f, Windows.Body, TextAlignmentOptions.Right).rectTransform, ColumnX((int)Column.Total), 6f, ColumnWidth, 28f);

                if (material)
                {
                    // Covered materials show Have in green and "-" for Missing; short ones show
                    // both numbers in red.
                    bool covered = entry.Missing == 0;
                    Windows.Place(Windows.Text(row, Number(entry.Have), 20f, covered ? Green : Red, TextAlignmentOptions.Right).rectTransform, ColumnX((int)Column.Have), 6f, ColumnWidth, 28f);
                    Windows.Place(Windows.Text(row, covered ? "-" : Number(entry.Missing), 20f, covered ? Windows.Dim : Red, TextAlignmentOptions.Right).rectTransform, ColumnX((int)Column.Missing), 6f, ColumnWidth, 28f);
                }

                y += RowHeight;
            }

            return y;
        }

        /// <summary>
        /// One row of either section: Amount is the material total or the piece count, and Have is
        /// filled only for materials.
        /// </summary>
        private sealed class Line
        {
            public string Name;
            public Sprite Icon;
            public int Amount;
            public int Have;
            /// <summary>
            /// Clamped at zero: Amount 10 with Have 14 gives 0, not −4.
            /// </summary>
            public int Missing => Mathf.Max(0, Amount - Have);
        }

        private enum Column
        {
            Name = 0,
            Total = 1,
            Have = 2,
            Missing = 3,
        }
    }
}
