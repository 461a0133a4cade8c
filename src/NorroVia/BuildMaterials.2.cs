using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace NorroVia
{
    // The Build Materials tool: click a building piece with it and it lists every material the whole connected building costs, beside what the
    // player has, in their inventory or in chests that are near enough to open.
    internal class BuildMaterials : MonoBehaviour
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> ChestRange;

        private static BuildMaterials _instance;
        /// <summary>
        /// Set while a count runs, so further clicks are ignored until it ends.
        /// </summary>
        private static bool _busy;

        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("7 - Build Materials", "Build Materials tool", true,
                "A Build Materials tool in the hammer menu (Building tab, at the end). Click a building piece with it: a window lists every material the whole building connected to it costs, what you have and what is missing.");
            // Allowed range is 0 to 100 m.
            ChestRange = config.Bind("7 - Build Materials", "Chest range (m)", 50f, new ConfigDescription(
                "Chests up to this far away count for Have (with your inventory): player-built ones you may open. 0: only your inventory.", new AcceptableValueRange<float>(0f, 100f)));
            // Pushed now and again on every change, so MaterialsList always has the current range.
            DrabeDex.MaterialsList.ChestRange = ChestRange.Value;
            ChestRange.SettingChanged += (_, __) => DrabeDex.MaterialsList.ChestRange = ChestRange.Value;
        }

        internal static void Register()
        {
            Tools.Add("buildmaterials", "Build Materials",
                "Click a building piece: every material the whole building connected to it costs, what you have (inventory and nearby chests) and what is missing.", "piece_chest_wood",
                () => On.Value && !Tools.BuildingTweaksHas("Build Materials"),
                player =>
                {
                    // The coroutine needs a live component to run on.
                    if (_instance == null || _busy || DrabeDex.Windows.IsOpen) return;
                    _instance.StartCoroutine(Count(player));
                });
        }

        private void Awake() => _instance = this;

        private static System.Collections.IEnumerator Count(Player player)
        {
            var start = player.GetHoveringPiece();
            // Only pieces placed by a player can start a count.
            if (start == null || !start.IsPlacedByPlayer()) { player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building"); yield break; }
            // Set only after the aim check, and the finally block clears it when the count ends or
            // throws.
            _busy = true;
            try
            {
                var found = new List<Piece>();
                int steps = 0;
                // The walk is capped at 20000 by the argument. Yielding every 150 steps spreads a
                // large building over several frames.
                foreach (var _ in DrabeDex.Buildings.Connected(start, found, 20000))
                    if (++steps % 150 == 0) yield return null;
                // Drops pieces that are null or destroyed by the time the walk ends.
                var prefabs = found.Where(p => p != null).Select(p => Utils.GetPrefabName(p.gameObject)).ToList();
                string name = Localization.instance.Localize(start.m_name);
                Show(prefabs.Count == 1 ? $"1 piece: {name}" : $"{Number(prefabs.Count)} pieces, connected to the {name} you clicked", prefabs);
            }
            finally { _busy = false; }
        }

        internal static void Show(string subtitle, List<string> prefabs, Action back = null)
        {
            DrabeDex.MaterialsList.Show(subtitle, prefabs, back);
        }

        internal static string Number(int n) => DrabeDex.MaterialsList.Number(n);
    }
}
