// Logging for the errors the game would otherwise swallow in the player's and the
// camera's updates and in the build paths. Harmony finalizers log each exception, the
// first dozen times, with the state of the build list the first time, and let it pass:
// the game behaves exactly as it did without this.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorroVia
{
    /// <summary>
    /// Adds one Harmony finalizer to several game methods; it logs their exceptions and passes each
    /// one on unchanged.
    /// </summary>
    internal static class Diagnostics
    {
        private static ManualLogSource _log;
        /// <summary>
        /// A single counter for all patched methods, so the limit of twelve warnings is shared
        /// rather than per method.
        /// </summary>
        private static int _logged;

        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // One finalizer serves every target; priority 900 sets its order among other
            // finalizers on the same methods.
            HarmonyMethod guard = new HarmonyMethod(typeof(Diagnostics), nameof(Caught)) { priority = 900 };
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), finalizer: guard);
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "LateUpdate"), finalizer: guard);
            // The paths a hammer swing takes through the build list, each guarded on its
            // own, so their names in the log tell which one an exception came from.
            foreach (MethodInfo placing in new[] {
                AccessTools.Method(typeof(Player), "UpdatePlacement"),
                AccessTools.Method(typeof(Player), "UpdateBuildGuiInput"),
                AccessTools.Method(typeof(Hud), "TogglePieceSelection"),
                AccessTools.Method(typeof(BuildUi), "OpenBuildMenu") })
                if (placing != null) harmony.Patch(placing, finalizer: guard);
        }

        /// <summary>
        /// Harmony calls this after the method whether or not it threw; __exception is null when it
        /// did not.
        /// </summary>
        private static Exception Caught(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null && _logged < 12)
            {
                _logged++;
                _log?.LogWarning("Error in " + __originalMethod?.DeclaringType?.Name + "." + __originalMethod?.Name + ": " + __exception);
                // The build state is written only with the first warning.
                if (_logged == 1) _log?.LogWarning(State());
            }
            // Returning the same exception makes Harmony rethrow it, and a null stays null, so the
            // game sees the same outcome.
            return __exception;
        }

        // The player's build table, whether it is the hammer's, the selected piece, and the
        // destroyed pieces and creative tools in its lists.
        internal static string State()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "no player";
            PieceTable selected = player.m_buildPieces;
            // Each step is null-conditional, so any missing link makes hammer null instead of
            // throwing.
            PieceTable hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            Piece piece = player.GetSelectedPiece();
            // (object)piece == null is true only for a real null reference, while Unity's piece ==
            // null is also true for a destroyed object; the pair tells "none" apart from "a
            // DESTROYED piece".
            string text = $"build table {(selected == null ? "none" : selected.name)} (the hammer's: {selected == hammer}), selected " +
                ((object)piece == null ? "none" : piece == null ? "a DESTROYED piece" : piece.name);
            if (selected == null) return text;
            // The same pair of tests counts entries that still hold a reference to a destroyed
            // piece.
            int gone = selected.m_pieces.Count(p => (object)p != null && p == null);
            int gonePerCategory = selected.m_availablePiecesByCategory.Sum(list => list.Count(p => (object)p != null && p == null));
            // Live pieces whose names start with "piece_fentetor_" are counted as creative tools.
            int tools = selected.m_pieces.Count(p => p != null && p.name.StartsWith("piece_fentetor_"));
            return text + $", {selected.m_pieces.Count} pieces ({gone} gone, {tools} creative tools), {gonePerCategory} gone in the available lists";
        }
    }
}
