/*
 * Asks the mod site's package API whether a newer version of a mod is out. The request runs on a
 * worker thread and a coroutine on the calling plug-in waits for it, so the game never waits. A
 * newer version is logged and named on one line at the main menu, shared by every mod that calls
 * Start; a failure logs at most one line and shows nothing.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace FentetorCore
{
    public static class UpdateCheck
    {
        /// <summary>
        /// The mod site's base address; the example host and the tests point it at a local server.
        /// </summary>
        public static string Site = "https://thunderstore.io";

        // Every one of the maker's mods is published under this owner.
        const string Owner = "Fentetor";
        // The name of the menu line's object; a later check finds it there and adds its mod.
        const string LineName = "FentetorUpdates";
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Starts the check for one mod. quiet: write nothing to the log (neither a newer version
        /// nor a failure); the main menu line still shows.
        /// </summary>
        public static void Start(MonoBehaviour host, string displayName, string packageName, string version, bool quiet, ManualLogSource log)
        {
            var url = Site.TrimEnd('/') + "/api/experimental/package/" + Owner + "/" + packageName + "/";
            var ask = Task.Run(() => Http.GetStringAsync(url));
            host.StartCoroutine(Wait(ask, displayName, version, quiet ? null : log));
        }

        static IEnumerator Wait(Task<string> ask, string displayName, string version, ManualLogSource log)
        {
            while (!ask.IsCompleted) yield return null;
            var latest = ask.Status == TaskStatus.RanToCompletion ? Latest(ask.Result) : null;
            if (latest == null || !Version.TryParse(version, out var mine))
            {
                // Reading the exception also keeps it from being reported as unobserved.
                var why = ask.IsCanceled ? "no answer in time" : ask.Exception?.GetBaseException().Message ?? "no version in the answer";
                log?.LogInfo("Update check for " + displayName + " failed: " + why);
                yield break;
            }
            if (latest <= mine) yield break;
            log?.LogInfo(displayName + " " + latest + " is out (you have " + version + ")");
            while (FejdStartup.instance == null) yield return null;
            var line = Line(FejdStartup.instance.transform);
            line.text += (line.text.EndsWith(":") ? " " : ", ") + displayName + " " + latest;
        }

        // "latest": { ... "version_number": "1.7.0" ... } in the package's JSON.
        static Version Latest(string json)
        {
            var m = Regex.Match(json, "\"latest\"\\s*:\\s*\\{[^{}]*?\"version_number\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
        }

        // The menu's update line, made on first use as "Updates:" near the top of the screen.
        static TextMeshProUGUI Line(Transform menu)
        {
            var found = menu.Find(LineName);
            if (found != null) return found.GetComponent<TextMeshProUGUI>();
            var go = new GameObject(LineName, typeof(RectTransform));
            go.transform.SetParent(menu, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, -10);
            rect.sizeDelta = new Vector2(0, 30);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = 20;
            text.color = new Color(1, 0.85f, 0.4f);
            text.alignment = TextAlignmentOptions.Center;
            text.text = "Updates:";
            return text;
        }
    }
}
