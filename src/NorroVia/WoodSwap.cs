// Wood Swap tools in the hammer menu, one per material of DrabeDex.WoodShapes: click a building
// and every piece connected to the one you click that has a counterpart in the tool's material is
// replaced by it, lying on the old piece's snap points. Pieces already of that material and pieces
// with no counterpart stay. The walk and the swapping run as a coroutine on the single component,
// a batch per frame, like RemoveBuilding.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using UnityEngine;

namespace NorroVia
{
    internal class WoodSwap : MonoBehaviour
    {
        internal static ConfigEntry<bool> On;

        static WoodSwap _instance;     // for the coroutine, which lives on it
        static ManualLogSource _log;   // for FitFor's line about each new fit
        static bool _busy;             // one swap at a time
        const int PerFrame = 50;       // pieces swapped a frame

        internal static void Bind(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            On = config.Bind("6 - Wood Swap", "Wood Swap tools", true,
                "Wood Swap tools in the hammer menu (Building tab, at the end), one per material: click a building " +
                "and every piece connected to it that has the same shape in that material is swapped for it.");
        }

        // One tool per material; each reads the setting on every check.
        internal static void Register()
        {
            for (int i = 0; i < WoodShapes.Types.Length; i++)
            {
                int type = i;   // the lambda needs its own copy of the loop variable
                Tools.Add(WoodShapes.ToolId(type), "Wood Swap: " + WoodShapes.Types[type],
                    "Click a building: every piece connected to the one you click that exists in " + WoodShapes.Types[type] +
                    " is swapped for that piece. Pieces without one stay as they are.",
                    WoodShapes.IconPieces[type], () => On.Value, player => Click(player, type));
            }
        }

        void Awake() { _instance = this; }

        // Clicks do nothing before Awake, while a swap runs or while a window is open.
        static void Click(Player player, int type)
        {
            if (_busy || _instance == null || Windows.IsOpen)
            {
                return;
            }
            Piece hit = player.GetHoveringPiece();
            if (hit == null || !hit.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building to swap");
                return;
            }
            _instance.StartCoroutine(Swap(player, hit, type));
        }

        static IEnumerator Swap(Player player, Piece start, int type)
        {
            _busy = true;
            int swapped = 0, none = 0;
            try
            {
                // The same walk as RemoveBuilding's, a frame every 150 steps.
                List<Piece> found = new List<Piece>();
                int steps = 0;
                foreach (Piece _ in Tools.Building(start, found, 20000))
                {
                    if (++steps % 150 == 0)
                    {
                        yield return null;
                    }
                }
                foreach (Piece piece in found.ToList())
                {
                    // Pieces destroyed meanwhile are skipped.
                    if (piece == null)
                    {
                        continue;
                    }
                    string name = Utils.GetPrefabName(piece.gameObject);
                    WoodShapes.Member member = WoodShapes.MemberOf(name);
                    if (member != null && member.Type == type)
                    {
                        continue;   // already of this material
                    }
                    WoodShapes.Fit fit = member != null ? WoodShapes.FitFor(name, member, type, s => _log?.LogInfo(s)) : null;
                    if (fit == null)
                    {
                        none++;
                        continue;
                    }
                    // Move and Turn are in the old piece's frame. Mirror.Mirroring keeps the
                    // placing and the removal from being mirrored, and is put back even if
                    // either throws.
                    Transform t = piece.transform;
                    bool mirrored = Mirror.Mirroring;
                    Mirror.Mirroring = true;
                    try
                    {
                        player.PlacePiece(fit.Piece, t.position + t.rotation * fit.Move, t.rotation * fit.Turn, false, false);
                        RemoveBuilding.RemoveOne(piece);
                    }
                    finally { Mirror.Mirroring = mirrored; }
                    if (++swapped % PerFrame == 0)
                    {
                        yield return null;
                    }
                }
            }
            finally
            {
                _busy = false;
            }
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "Swapped " + BuildMaterials.Number(swapped) + " pieces to " +
                    WoodShapes.Types[type] + " (" + BuildMaterials.Number(none) + " with no counterpart stay)");
            }
        }
    }
}
