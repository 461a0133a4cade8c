/*
 * Holds the weather setting for the creative world, drawn in the configuration manager as a button
 * that opens a list of the game's weathers. Bind creates the entry and carries over the older "No
 * rain" setting. Draw reads the weathers from the running EnvMan, so the list only fills once a
 * world is loaded. Wanted turns the stored name into a weather to hold, or null when the game
 * should choose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

// The weather in the creative world.
namespace NorroVia
{
    internal static class Weather
    {
        // The name of the weather held in the creative world; empty when the game chooses
        // (Natural).
        internal static ConfigEntry<string> Choice;

        // Binds the weather setting. The older "No rain" setting stays bound but hidden; when the
        // file does not yet hold a Weather entry and "No rain" was turned off, the weather starts
        // out as Natural.
        internal static void Bind(ConfigFile config, string section)
        {
            string path = config.ConfigFilePath;
            // Plain text search of the config file for a line starting "Weather = ", done before
            // binding so it shows whether the entry was already saved.
            bool weatherSaved = File.Exists(path) && File.ReadAllText(path).Contains("\nWeather = ");
            var rainless = config.Bind(section, "No rain", true, new ConfigDescription(
                "Replaced by Weather.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            // The default is "Clear"; an empty string stands for Natural throughout.
            Choice = config.Bind(section, "Weather", "Clear", new ConfigDescription(
                "The weather in the creative world: click to pick one of the game's weathers (Clear, rain, "
                + "thunderstorm, snow, mist, the Ashlands' and Mistlands' skies, twilight, ...), held while "
                + "you build. Natural: the weather changes as anywhere. The list is there once a world is "
                + "loaded.", null,
                new ConfigurationManagerAttributes { CustomDrawer = Draw }));
            // Only an old file with "No rain = false" and no Weather line switches to Natural. A
            // fresh file keeps the default of true and stays Clear.
            if (!weatherSaved && !rainless.Value)
                Choice.Value = "";
        }

        // The weather to hold while building; null for Natural or a choice that is not one of the
        // game's weathers.
        internal static string Wanted(EnvMan env)
        {
            string wanted = Choice?.Value;
            if (string.IsNullOrEmpty(wanted) || env == null) return null;
            // Names are matched exactly and case-sensitively, so a stale or mistyped choice gives
            // null, the same as Natural.
            foreach (var e in env.m_environments)
                if (e != null && e.m_name == wanted)
                    return wanted;
            return null;
        }

        // The names of the game's weathers, sorted; empty until a world is loaded.
        private static List<string> Names()
        {
            var env = EnvMan.instance;
            if (env == null) return new List<string>();
            // Unnamed entries are left out and repeated names appear once, sorted without regard
            // to case.
            return env.m_environments
                .Where(e => e != null && !string.IsNullOrEmpty(e.m_name))
                .Select(e => e.m_name)
                .Distinct()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // The choice as a button that opens a list: Natural first, then each weather as a button
        // of its own, the current one marked, in a scroll view at most 300 pixels high.
        private static bool _open;
        /// <summary>
        /// Kept across frames so the list keeps its scroll position between redraws.
        /// </summary>
        private static Vector2 _scroll;
        private const string Natural = "Natural (the game's own weather)";

        private static void Draw(ConfigEntryBase entry)
        {
            GUILayout.BeginVertical();
            // Read once per draw, so the "> " marks show the value as it was when the frame began.
            var chosen = Choice.Value;
            if (GUILayout.Button(string.IsNullOrEmpty(chosen) ? Natural : chosen, GUILayout.ExpandWidth(true)))
                _open = !_open;
            if (_open)
            {
                var names = Names();
                // With no names, the list still shows the Natural button.
                if (names.Count == 0)
                    GUILayout.Label("The list of weathers is there once a world is loaded.");
                _scroll = GUILayout.BeginScrollView(
                    _scroll, GUILayout.Height(Mathf.Min(300f, 26f * (names.Count + 1))));
                if (GUILayout.Button(string.IsNullOrEmpty(chosen) ? $"> {Natural}" : Natural))
                {
                    Choice.Value = "";
                    _open = false;
                }
                foreach (var name in names)
                    if (GUILayout.Button(name == chosen ? $"> {name}" : name))
                    {
                        Choice.Value = name;
                        // Any pick, Natural included, closes the list.
                        _open = false;
                    }
                GUILayout.EndScrollView();
            }
            GUILayout.EndVertical();
        }

        // ConfigurationManager's attribute set, read from a bound setting to choose how it is
        // shown: a CustomDrawer takes over the entry, and Browsable false hides it. This copy is
        // the mod's own, so no reference to that assembly is needed.
        internal sealed class ConfigurationManagerAttributes
        {
            public Action<ConfigEntryBase> CustomDrawer;
            public bool? HideDefaultButton;
            public bool? Browsable;
        }
    }
}
