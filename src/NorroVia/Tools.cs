/*
 * The creative tools of the hammer menu. Each module registers its tool with Add; Update then keeps
 * one build piece per tool, named "piece_fentetor_" + id, at the end of the hammer's Building tab
 * while the world is creative and the tool's enabled() is true, and takes it out otherwise. The
 * game's prefabs exist only once a world is loaded, so this is checked every frame rather than
 * once. The piece costs nothing and places nothing: the prefix on the game's TryPlacePiece runs the
 * tool's click instead. The other helpers here are shared by the modules.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using HarmonyLib;
using UnityEngine;

namespace NorroVia
{
    internal class Tools : MonoBehaviour
    {
        /// <summary>
        /// Set by Plugin; false until then, so no tool shows before the plug-in has started.
        /// </summary>
        internal static Func<bool> InCreative = () => false;
        internal static ManualLogSource Log;

        sealed class Tool
        {
            public string Id, Name, Description, IconPrefab;
            public Func<bool> Enabled;
            public Action<Player> Click;
            public GameObject Prefab;     // made on first show, kept hidden under the holder
        }

        static readonly List<Tool> All = new List<Tool>();
        /// <summary>
        /// Inactive, so the tool pieces under it never wake or update like placed pieces.
        /// </summary>
        static GameObject _holder;

        internal static void Add(string id, string name, string description, string iconPrefab, Func<bool> enabled, Action<Player> click)
        {
            All.Add(new Tool { Id = id, Name = name, Description = description, IconPrefab = iconPrefab, Enabled = enabled, Click = click });
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"), prefix: new HarmonyMethod(typeof(Tools), nameof(Placing)));
        }

        /// <summary>
        /// With a tool selected, the click runs the tool and the game places nothing (the result is
        /// false, as for a placement that failed).
        /// </summary>
        static bool Placing(Player __instance, Piece piece, ref bool __result)
        {
            Tool tool = piece != null ? All.Find(t => t.Prefab != null && t.Prefab == piece.gameObject) : null;
            if (tool == null)
            {
                return true;
            }
            __result = false;
            tool.Click(__instance);
            return false;
        }

        void Update()
        {
            PieceTable table = HammerTable;
            if (table == null)
            {
                return;
            }
            bool creative = InCreative();
            bool changed = false;
            foreach (Tool tool in All)
            {
                bool wanted = creative && tool.Enabled();
                if (wanted && tool.Prefab == null)
                {
                    tool.Prefab = Make(tool);
                }
                // A tool is appended when it comes on, so the tools stay behind the game's pieces.
                bool listed = tool.Prefab != null && table.m_pieces.Contains(tool.Prefab);
                if (wanted != listed)
                {
                    if (wanted)
                    {
                        table.m_pieces.Add(tool.Prefab);
                    }
                    else
                    {
                        table.m_pieces.Remove(tool.Prefab);
                    }
                    changed = true;
                }
            }
            // The build menu lists what the player can build from the table, so it is worked out
            // again after a change.
            if (changed && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.UpdateAvailablePiecesList();
            }
        }

        static PieceTable HammerTable => ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;

        // A copy loaded over this one destroys it and registers its own tools: this copy's tool pieces
        // leave the hammer's table and its tools are forgotten. The player's list of available pieces
        // is not made again here.
        void OnDestroy()
        {
            PieceTable table = HammerTable;
            foreach (Tool tool in All)
                if (tool.Prefab != null) table?.m_pieces.Remove(tool.Prefab);
            All.Clear();
        }

        static GameObject Make(Tool tool)
        {
            if (_holder == null)
            {
                _holder = new GameObject("NorroVia_Tools");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }
            GameObject go = new GameObject("piece_fentetor_" + tool.Id);
            go.transform.SetParent(_holder.transform, false);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = tool.Name;
            piece.m_description = tool.Description;
            piece.m_category = Piece.PieceCategory.BuildingWorkbench;
            piece.m_resources = new Piece.Requirement[0];
            // The item's art, or else the piece's, is the badge of the tool's icon; without a sheet
            // the art itself is the icon.
            Sprite under = ObjectDB.instance.GetItemPrefab(tool.IconPrefab)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() ?? PieceOf(tool.IconPrefab)?.m_icon;
            piece.m_icon = Icons.For(tool.Id, under) ?? under;
            return go;
        }

        /// <summary>
        /// True when a loaded plug-in named "Building Tweaks" has a setting with this name switched
        /// on, so its own version of a feature is used instead of ours.
        /// </summary>
        internal static bool BuildingTweaksHas(string feature)
        {
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata?.Name != "Building Tweaks" || info.Instance == null)
                {
                    continue;
                }
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> setting in info.Instance.Config)
                {
                    if (setting.Key.Key == feature && setting.Value.BoxedValue is bool on && on)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static Piece PieceOf(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        internal static IEnumerable<Piece> Building(Piece start, List<Piece> found, int max)
        {
            return Buildings.Connected(start, found, max);
        }

        internal static Bounds BoundsOf(Piece piece)
        {
            return Buildings.BoundsOf(piece);
        }
    }
}
