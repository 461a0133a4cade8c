using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorroVia
{
    // The state the build menu is in, and what a call into the game on it throws.
    internal static class Diagnostics
    {
        private static ManualLogSource _log;
        private static int _logged;

        // Errors thrown in the game's build menu and placement code are logged, the first of them with the state of the build menu.
        internal static void Patch(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // Above Harmony's First (800), so this finalizer runs before lower-priority ones and
            // sees the exception first.
            var caught = new HarmonyMethod(typeof(Diagnostics), nameof(Caught)) { priority = 900 };
            // These two are patched unconditionally and throw if the method is not found. The ones
            // below are patched only when found.
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), finalizer: caught);
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "LateUpdate"), finalizer: caught);
            foreach (MethodInfo method in new[]
            {
                AccessTools.Method(typeof(Player), "UpdatePlacement"),
                AccessTools.Method(typeof(Player), "UpdateBuildGuiInput"),
                AccessTools.Method(typeof(Hud), "TogglePieceSelection"),
                AccessTools.Method(typeof(BuildUi), "OpenBuildMenu"),
            })
                if (method != null) harmony.Patch(method, finalizer: caught);
        }

        // A picture of the build menu: the table in use, the selected piece, and how many of its pieces Unity destroyed.
        internal static string State()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "no player";
            PieceTable table = player.m_buildPieces;
            PieceTable hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            Piece selected = player.GetSelectedPiece();
            string detail = $"build table {(table == null ? "none" : table.name)} (the hammer's: {table == hammer}), selected "
                + ((object)selected == null ? "none" : selected == null ? "a DESTROYED piece" : selected.name);
            if (table == null) return detail;
            // a destroyed Object compares equal to null but is not a real null
            int dead = table.m_pieces.Count(p => p as object != null && p == null);
            int categories = table.m_availablePiecesByCategory.Sum(list => list.Count(p => p as object != null && p == null));
            int mine = table.m_pieces.Count(p => p != null && p.name.StartsWith("piece_fentetor_"));
            return detail + $", {table.m_pieces.Count} pieces ({dead} gone, {mine} creative tools), {categories} gone in the available lists";
        }

        private static Exception Caught(Exception __exception, MethodBase __originalMethod)
        {
            // At most 12 errors are logged per session, and the build menu state only with the
            // first.
            if (__exception != null && _logged < 12)
            {
                _logged++;
                _log?.LogWarning($"Error in {__originalMethod?.DeclaringType?.Name}.{__originalMethod?.Name}: {__exception}");
                if (_logged == 1) _log?.LogWarning(State());
            }
            // Returning the same exception rethrows it, so the game still sees the error and this
            // only observes it.
            return __exception;
        }
    }
}
