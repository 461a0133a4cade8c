using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace NorroVia
{
    // Creative building removal on player-placed pieces: click one piece and every piece
    // connected to it lights up; click again within 5 seconds and the whole thing is
    // gone. No drops.
    internal class RemoveBuilding : MonoBehaviour
    {
        internal static ConfigEntry<bool> On;
        private static RemoveBuilding _instance;

        private static bool _busy;
        private static List<Piece> _marked; // pieces lit up, waiting for the confirming click
        private static float _markedUntil;
        private static readonly Color MarkColor = new Color(1f, 0.45f, 0.3f);

        private const float ConfirmSeconds = 5f;
        private const int PerFrame = 100;    // pieces removed per frame, so big builds don't stall
        private const int MostHighlighted = 4000; // highlight at most this many pieces

        internal static void Bind(ConfigFile config)
        {
            On = config.Bind("9 - Remove Building", "Remove Building tool", true,
                "A Remove Building tool in the hammer menu (Building tab, at the end). Click a building: every piece connected to the one you click lights up; click it again within 5 seconds to remove them all (nothing drops).");
        }

        internal static void Register()
        {
            Tools.Add("removebuilding", "Remove Building", "Click a building: every piece connected to the one you click lights up. Click it again within 5 seconds to remove them all. Nothing drops.", "BombDynamite",
                () => On.Value, Click);
        }

        private void Awake()
        {
            _instance = this;
        }

        private static void Click(Player player)
        {
            // Marking and removing share the static state, so clicks are ignored while either
            // coroutine is running.
            if (_busy || _instance == null || DrabeDex.Windows.IsOpen)
            {
                return;
            }

            Piece start = player.GetHoveringPiece();
            if (start == null || !start.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building to remove");
                return;
            }

            // A second click confirms only inside the 5-second window and only on a piece from the
            // lit-up set; any other click discards the old set and lights up a new one.
            if (_marked != null && Time.time < _markedUntil && _marked.Contains(start))
            {
                // Cleared before removing, so Update's expiry never resets tint on pieces being
                // destroyed and a further click cannot confirm the same list twice.
                List<Piece> pieces = _marked;
                _marked = null;
                Remove(player, pieces, "");
                return;
            }

            Unmark();
            _instance.StartCoroutine(Mark(player, start));
        }

        // The connected-piece walk can be big; it runs in small per-frame steps.
        private static IEnumerator Mark(Player player, Piece start)
        {
            _busy = true;
            List<Piece> found = new List<Piece>();
            try
            {
                int steps = 0;
                // Iterating drives the walk, which fills `found` and stops at 20000 pieces; it
                // yields every 150 steps.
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

            // Pieces can be destroyed during the yielded frames, so nulls are dropped here.
            _marked = found.Where(p => p != null).ToList();
            _markedUntil = Time.time + ConfirmSeconds;
            Tint(true);
            player.Message(MessageHud.MessageType.Center, BuildMaterials.Number(_marked.Count) + " pieces lit up: click again within " + ConfirmSeconds.ToString("0") + " seconds to remove them all");
        }

        private void Update()
        {
            // An unconfirmed set loses its highlight once the window ends.
            if (_marked != null && Time.time >= _markedUntil)
            {
                Unmark();
            }
        }

        private void OnDestroy()
        {
            Unmark();
        }

        private static void Unmark()
        {
            if (_marked == null)
            {
                return;
            }

            Tint(false);
            _marked = null;
        }

        private static void Tint(bool on)
        {
            if (_marked == null || MaterialMan.instance == null)
            {
                return;
            }

            int n = 0;
            foreach (Piece p in _marked)
            {
                if (p == null)
                {
                    continue;
                }

                if (on)
                {
                    MaterialMan.instance.SetValue(p.gameObject, ShaderProps._Color, MarkColor);
                    MaterialMan.instance.SetValue(p.gameObject, ShaderProps._EmissionColor, MarkColor * 0.35f); // glowing, not just tinted
                }
                else
                {
                    MaterialMan.instance.ResetValue(p.gameObject, ShaderProps._Color);
                    MaterialMan.instance.ResetValue(p.gameObject, ShaderProps._EmissionColor);
                }

                // Lighting up and resetting both stop after the first 4000 non-null pieces;
                // removal still covers the whole list.
                if (++n >= MostHighlighted)
                {
                    return;
                }
            }
        }

        // `what` is a suffix for the confirmation message.
        internal static void Remove(Player player, List<Piece> pieces, string what)
        {
            // A call made while busy is dropped, not queued.
            if (_instance != null && !_busy)
            {
                _instance.StartCoroutine(Removing(player, pieces, what));
            }
        }

        private static IEnumerator Removing(Player player, List<Piece> pieces, string what)
        {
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

                    // Restored to its previous value after each piece, even if removal throws.
                    bool was = Mirror.Mirroring;
                    Mirror.Mirroring = true;
                    try
                    {
                        WearNTear wnt = piece.GetComponent<WearNTear>();
                        if (wnt != null)
                        {
                            wnt.Remove(true);
                        }
                        else if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(piece.gameObject);
                        }
                    }
                    finally
                    {
                        Mirror.Mirroring = was;
                    }

                    // Skipped nulls don't count, so 250 live pieces are removed across three
                    // frames.
                    if (++removed % PerFrame == 0)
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
                player.Message(MessageHud.MessageType.Center, "Removed " + BuildMaterials.Number(removed) + " pieces" + what);
            }
        }
    }
}
