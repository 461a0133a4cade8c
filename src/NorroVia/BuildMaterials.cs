// A Build Materials tool in the hammer menu: click a building piece and a window lists
// every material the whole building connected to that piece costs, what you have across
// your inventory and nearby chests, and what is missing. The counting and the window
// live in DrabeDex.MaterialsList, the connected pieces come from DrabeDex.Buildings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrabeDex;
using UnityEngine;

namespace NorroVia
{
    /// <summary>
    /// A MonoBehaviour so that its static click handler has an object to run the Count coroutine
    /// on; Awake records that object.
    /// </summary>
    internal class BuildMaterials : MonoBehaviour
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> ChestRange;

        private static BuildMaterials _instance;
        /// <summary>
        /// True while a count runs, so a second click cannot start another one.
        /// </summary>
        private static bool _busy;

        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("7 - Build Materials", "Build Materials tool", true,
                "A Build Materials tool in the hammer menu (Building tab, at the end). Click a building piece with it: a window lists every material the whole building connected to it costs, what you have and what is missing.");
            ChestRange = config.Bind("7 - Build Materials", "Chest range (m)", 50f, new ConfigDescription(
                "Chests up to this far away count for Have (with your inventory): player-built ones you may open. 0: only your inventory.",
                new AcceptableValueRange<float>(0f, 100f)));
            // MaterialsList gets the range now and again after every change to the setting.
            MaterialsList.ChestRange = ChestRange.Value;
            ChestRange.SettingChanged += (_, __) => MaterialsList.ChestRange = ChestRange.Value;
        }

        internal static void Register()
        {
            // The tool is offered while the setting is on and Tools.BuildingTweaksHas reports no
            // "Build Materials" of its own.
            Tools.Add("buildmaterials", "Build Materials",
                "Click a building piece: every material the whole building connected to it costs, what you have (inventory and nearby chests) and what is missing.",
                "piece_chest_wood", () => On.Value && !Tools.BuildingTweaksHas("Build Materials"),
                player =>
                {
                    // Clicks do nothing before Awake has run, while a count is running, or while a
                    // window is open.
                    if (_instance != null && !_busy && !Windows.IsOpen)
                        _instance.StartCoroutine(Count(player));
                });
        }

        private void Awake() { _instance = this; }

        private static IEnumerator Count(Player player)
        {
            Piece start = player.GetHoveringPiece();
            // Only a piece placed by a player can start a count; otherwise the message shows and
            // nothing is counted.
            if (start == null || !start.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building");
                yield break;
            }
            // Set only after the check, so a miss never leaves it set; the finally clears it when
            // the walk ends or throws.
            _busy = true;
            try
            {
                List<Piece> found = new List<Piece>();
                int steps = 0;
                // The loop drives Buildings.Connected, which fills found, and gives back a frame
                // every 150 steps, so a large building is spread over several frames.
                foreach (Piece p in Buildings.Connected(start, found, 20000))
                    if (++steps % 150 == 0) yield return null;

                // Pieces can be destroyed during those frames, so entries Unity reports as null
                // are dropped before names are read.
                List<string> prefabs = found.Where(p => p != null).Select(p => Utils.GetPrefabName(p.gameObject)).ToList();
                string name = Localization.instance.Localize(start.m_name);
                // One piece reads "1 piece: " plus the name; more read, for example, "37 pieces,
                // connected to the" plus the name and "you clicked", with the count formatted by
                // Number.
                Show(prefabs.Count == 1 ? "1 piece: " + name : Number(prefabs.Count) + " pieces, connected to the " + name + " you clicked", prefabs);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Forwards to MaterialsList, so other code can open the same window with its own prefab
        /// list and an optional back action.
        /// </summary>
        internal static void Show(string subtitle, List<string> prefabs, System.Action back = null)
        {
            MaterialsList.Show(subtitle, prefabs, back);
        }

        internal static string Number(int n)
        {
            return MaterialsList.Number(n);
        }
    }
}
