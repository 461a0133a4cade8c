/*
 * Removes a whole connected building in two clicks of a hammer-menu tool. The first click starts
 * Mark as a coroutine on the single component, which walks the building a chunk per frame, keeps
 * the pieces in _marked and tints them. Update takes the tint off once the confirmation time runs
 * out. A second click on any marked piece before then hands the list to Remove, whose coroutine
 * destroys the pieces a batch per frame. Searching and removing share the static _busy flag, so
 * only one runs at a time, and nothing starts before Awake has set _instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrabeDex;
using UnityEngine;
using UnityEngine.UI;

namespace NorroVia
{
    // A hammer menu tool to quickly remove a building. Click a building and every piece connected
    // to the one you click is lit up with a red tint. Click the highlighted building again within a
    // few seconds and the lot is removed (nothing drops). Wait, and the highlight just goes out.
    internal class RemoveBuilding : MonoBehaviour
    {
        /// <summary>
        /// Register reads it through a lambda, so a change to the setting applies without
        /// registering again.
        /// </summary>
        internal static ConfigEntry<bool> On;

        /// <summary>
        /// Tint uses it for the colour and 0.35 times it, about (0.35, 0.16, 0.11), for the
        /// emission.
        /// </summary>
        static readonly Color MarkColor = new Color(1f, 0.45f, 0.30f);

        static RemoveBuilding _instance;      // for the coroutines, which live on it
        static bool _busy;                    // one removal or one finding of the building at a time
        static List<Piece> _marked;           // the pieces highlighted now, waiting for a second click
        /// <summary>
        /// The Time.time up to which a second click still removes the marked pieces.
        /// </summary>
        static float _markedUntil;
        const float ConfirmSeconds = 5f;
        const int PerFrame = 100;             // pieces removed a frame
        const int MostHighlighted = 4000;     // never tint more pieces than that

        /// <summary>
        /// Creates the On setting, enabled by default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("9 - Remove Building", "Remove Building tool", true,
                "A Remove Building tool in the hammer menu (Building tab, at the end). Click a building: " +
                "every piece connected to the one you click lights up; click it again within 5 seconds to " +
                "remove them all (nothing drops).");
        }

        /// <summary>
        /// Adds the tool with its icon prefab name and the On check, with Click taking the player
        /// on each use.
        /// </summary>
        internal static void Register()
        {
            Tools.Add("removebuilding", "Remove Building",
                "Click a building: every piece connected to the one you click lights up. Click it again " +
                "within 5 seconds to remove them all. Nothing drops.",
                "BombDynamite", () => On.Value, Click);
        }

        /// <summary>
        /// Every static coroutine start goes through this component, so clicks do nothing until it
        /// has woken.
        /// </summary>
        void Awake() { _instance = this; }

        /// <summary>
        /// Either confirms a highlight or starts a new one. Clicks are dropped while a search or
        /// removal runs, before Awake, or while a window is open. A missing piece, or one not
        /// placed by a player, only gets a hint.
        /// </summary>
        static void Click(Player player)
        {
            if (_busy || _instance == null || Windows.IsOpen)
            {
                return;
            }
            Piece hit = player.GetHoveringPiece();
            if (hit == null || !hit.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building to remove");
                return;
            }
            // The second click on the highlighted piece removes them.
            if (_marked != null && Time.time < _markedUntil && _marked.Contains(hit))
            {
                // _marked is cleared before the removal starts, so Update and Unmark no longer
                // touch these pieces, and their tint is not reset because they are about to go.
                List<Piece> pieces = _marked;
                _marked = null;
                Remove(player, pieces, "");
                return;
            }
            // Any earlier highlight is reset first. Clicking a second building within the five
            // seconds moves the highlight to it rather than adding to it.
            Unmark();
            _instance.StartCoroutine(Mark(player, hit));
        }

        // Find the building, a frame at a time, and light the pieces up.
        static IEnumerator Mark(Player player, Piece start)
        {
            // Set before the first yield so that clicks during the search are ignored. The finally
            // clears it however the coroutine ends.
            _busy = true;
            List<Piece> found = new List<Piece>();
            try
            {
                int steps = 0;
                // Only the walk matters here, since found is filled as Tools.Building is
                // enumerated. Every 150th step waits a frame, so 600 steps take four waits.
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
                _busy = false;   // if the coroutine is stopped or destroyed, a new search is still possible
            }
            // Pieces destroyed during the frames of the search are dropped.
            _marked = found.Where(p => p != null).ToList();
            // The five seconds start when the search ends, so a slow search does not eat into
            // them.
            _markedUntil = Time.time + ConfirmSeconds;
            Tint(true);
            player.Message(MessageHud.MessageType.Center, BuildMaterials.Number(_marked.Count) +
                " pieces lit up: click again within " + ConfirmSeconds.ToString("0") + " seconds to remove them all");
        }

        // The highlight goes out if nothing is removed in time.
        void Update()
        {
            // Checked every frame. Expiry takes the tint off but leaves the pieces standing.
            if (_marked != null && Time.time >= _markedUntil)
            {
                Unmark();
            }
        }

        /// <summary>
        /// Resets the tint when the component goes, so pieces are not left red.
        /// </summary>
        void OnDestroy() { Unmark(); }

        /// <summary>
        /// Returns at once when nothing is marked, so Click, Update and OnDestroy can call it at
        /// any time.
        /// </summary>
        static void Unmark()
        {
            if (_marked == null)
            {
                return;
            }
            Tint(false);
            _marked = null;
        }

        /// <summary>
        /// Sets or resets the colour and emission through MaterialMan on each marked piece. Both
        /// directions walk the list in the same order and stop at MostHighlighted, so with 5000
        /// pieces only the first 4000 turn red, though a confirmation still removes all 5000.
        /// </summary>
        static void Tint(bool on)
        {
            if (_marked == null || MaterialMan.instance == null)
            {
                return;
            }
            int tinted = 0;
            foreach (Piece piece in _marked)
            {
                if (piece == null)
                {
                    continue;
                }
                if (on)
                {
                    MaterialMan.instance.SetValue(piece.gameObject, ShaderProps._Color, MarkColor);
                    MaterialMan.instance.SetValue(piece.gameObject, ShaderProps._EmissionColor, MarkColor * 0.35f);
                }
                else
                {
                    MaterialMan.instance.ResetValue(piece.gameObject, ShaderProps._Color);
                    MaterialMan.instance.ResetValue(piece.gameObject, ShaderProps._EmissionColor);
                }
                if (++tinted >= MostHighlighted)
                {
                    return;
                }
            }
        }

        // Removes a list of pieces, a frame at a time. Used by the hammer menu tool and by undoing
        // a schematic paste. Nothing drops.
        internal static void Remove(Player player, List<Piece> pieces, string what)
        {
            // The call does nothing while a search or another removal runs, or before Awake.
            if (_instance == null || _busy)
            {
                return;
            }
            _instance.StartCoroutine(Removing(player, pieces, what));
        }

        // Removes one piece, nothing dropping; Wood Swap removes the pieces it replaces this way.
        internal static void RemoveOne(Piece piece)
        {
            WearNTear wnt = piece.GetComponent<WearNTear>();
            // Pieces with a WearNTear go through its Remove. The rest are destroyed
            // through ZNetScene, when it exists.
            if (wnt != null)
            {
                wnt.Remove(true);       // no drops
            }
            else if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(piece.gameObject);
            }
        }

        static IEnumerator Removing(Player player, List<Piece> pieces, string what)
        {
            // Held for the whole removal, so Click and Remove turn new work away until the finally
            // clears it.
            _busy = true;
            int removed = 0;
            try
            {
                foreach (Piece piece in pieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    // Mirror.Mirroring is set to true around each single removal, and the inner
                    // finally puts its earlier value back even if a removal throws.
                    bool mirrored = Mirror.Mirroring;
                    Mirror.Mirroring = true;
                    try
                    {
                        RemoveOne(piece);
                    }
                    finally { Mirror.Mirroring = mirrored; }
                    // Only non-null pieces count. For example, 250 pieces wait a frame after the
                    // 100th and the 200th and finish in the third frame.
                    if (++removed % PerFrame == 0)
                    {
                        yield return null;
                    }
                }
            }
            finally
            {
                _busy = false;   // a new removal is possible again
            }
            // The player may be gone by now. The text in what is appended to the count, such as "
            // (the paste of Hut)" from the undo bar; Click passes an empty string.
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Removed " + BuildMaterials.Number(removed) + " pieces" + what);
            }
        }
    }
}
