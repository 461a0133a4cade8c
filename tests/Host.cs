// The tests' host: loads the plug-in onto the loader's manager object once, as the loader
// does, and starts worlds through the game stand-in. Tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using NorroVia;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ReloadLast", "Tests")]

// Puts the hot-reload class last: the second copy stays loaded, and as it has the same module id
// as the first, Harmony binds patches the first copy makes afterwards to the copy's methods.
public class ReloadLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.EndsWith("HotReloadTests"));
}

static class Host
{
    public const float Step = 1f / 30;
    public static readonly List<string> Log = new List<string>();
    public static GameObject Manager;
    public static Plugin Plugin;

    static Host()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "norrovia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // No test reaches beyond this machine: the update check asks a closed local port.
        FentetorCore.UpdateCheck.Site = "http://127.0.0.1:9";
        BepInEx.Logging.Logger.Written += Log.Add;
        Manager = new GameObject("BepInEx_Manager");
        Chainloader.ManagerObject = Manager;
        Load(null);
    }

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    // Loads the plug-in as the loader does; with a text, a fresh start on that config file
    // (the earlier copy and its components removed first).
    public static void Load(string config)
    {
        if ((object)Plugin != null)
        {
            foreach (var b in Manager.GetComponents<MonoBehaviour>()) UnityEngine.Object.DestroyImmediate(b);
            File.WriteAllText(ConfigFile, config);
        }
        Plugin = Manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version), Instance = Plugin };
    }

    // A new world with every setting at its default (and the given changes).
    public static Player World(string name = "Creative", params (string section, string key, object value)[] settings)
    {
        foreach (var key in Plugin.Config.Keys.ToList())
            Plugin.Config[key].BoxedValue = Plugin.Config[key].DefaultValue;
        foreach (var s in settings) Setting(s.section, s.key).BoxedValue = s.value;
        Log.Clear();
        StubGame.StartWorld(name);
        Run(0.6f);
        return Player.m_localPlayer;
    }

    public static ConfigEntryBase Setting(string section, string key) => Plugin.Config[new ConfigDefinition(section, key)];

    public static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += Step) EngineLoop.Step(Step);
    }

    public static void Press(KeyCode key)
    {
        Input.Press(key);
        EngineLoop.Step(Step);
    }

    public static Piece Place(string prefab, Vector3 pos, float yaw = 0)
    {
        Assert.True(StubGame.Place(prefab, pos, yaw), prefab);
        EngineLoop.Step(Step);
        return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Where(p => Utils.GetPrefabName(p.gameObject) == prefab && Vector3.Distance(p.transform.position, pos) < 0.01f).Last();
    }

    public static List<Piece> Placed() => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
        .Where(p => p.IsPlacedByPlayer()).ToList();

    // Takes out the hammer with a tool or piece selected, looks at a point and clicks.
    public static void Use(string tool, Vector3 at)
    {
        Assert.True(StubGame.Select(tool), tool);
        GameCamera.instance.Look(at);
        EngineLoop.Step(Step);
        Press(KeyCode.Mouse0);
        Run(0.5f);
    }

    public static string LastMessage => MessageHud.Shown.LastOrDefault();
}
