// The example host: does the loader's and the game's part and no more. It loads the plug-in
// onto a manager object as the loader does, starts a world through the game stand-in, runs
// frames at a fixed step and reads one command a line from standard input (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// One frame at 30 frames a second. Run adds it up to a length of time, and single commands
    /// step it once.
    /// </summary>
    const float Step = 1f / 30;
    static GameObject _manager;
    static int _shown;

    static int Main(string[] args)
    {
        var world = "Creative";
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
        // No run reaches beyond this machine: without a stand-in site, the check asks a closed port.
        FentetorCore.UpdateCheck.Site = "http://127.0.0.1:9";
        // Each flag takes the next argument as its value. Any other argument is a world name, so
        // when several are given the last one counts.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--config") Paths.ConfigPath = args[++i];
            else if (args[i] == "--update-server")
            {
                // A stand-in of the mod site answering this version of the plug-in's package.
                var site = new PackageSite.PackageServer().Start();
                site.Add("Fentetor", "Ultimate_Builder", args[++i]);
                FentetorCore.UpdateCheck.Site = site.Url;
            }
            else world = args[i];
        Directory.CreateDirectory(Paths.ConfigPath);
        // The manager object has to exist and be set on Chainloader before Load adds the plug-in's
        // component to it.
        _manager = new GameObject("BepInEx_Manager");
        Chainloader.ManagerObject = _manager;
        Load(Assembly.LoadFrom(typeof(NorroVia.Plugin).Assembly.Location));
        StubGame.StartWorld(world);
        // 0.5 seconds is about 15 steps of Step; rounding in Run's float sum can add one.
        Run(0.5f);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // Text after '#' is dropped, so "key F1 # open" becomes "key F1". Empty lines are
            // skipped without an echo.
            line = line.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            System.Console.WriteLine("> " + line);
            // A failing command, such as one missing an argument, with a bad number or with no
            // match for First, prints its message, and the loop goes on.
            try { Command(line); }
            catch (Exception e) { System.Console.WriteLine("error: " + e.Message); }
            Messages();
        }
        return 0;
    }

    // The loader's part: the plug-in's component on the manager object, listed as loaded.
    static void Load(Assembly assembly)
    {
        // This is the first type that derives from BaseUnityPlugin. First throws when there is
        // none.
        var type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t));
        var plugin = (BaseUnityPlugin)_manager.AddComponent(type);
        var meta = type.GetCustomAttribute<BepInPlugin>();
        // The entry is keyed by GUID, so a reload replaces the listing. The earlier component
        // stays on the manager object.
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
    }

    static void Run(float seconds)
    {
        // Steps until the summed time reaches seconds: "wait 1" is about 30 steps, and zero or
        // less runs none.
        for (float t = 0; t < seconds; t += Step) EngineLoop.Step(Step);
    }

    /// <summary>
    /// InvariantCulture makes "0.5" parse the same under any locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Command(string line)
    {
        // word is the text up to the first space and rest is everything after it. a splits rest
        // with empty entries removed, so "place wall 1  2 3" gives [wall, 1, 2, 3].
        var word = line.Split(' ')[0];
        var rest = line.Substring(word.Length).Trim();
        var a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var player = Player.m_localPlayer;
        switch (word)
        {
            case "wait": Run(F(a[0])); return;
            case "key":
                // Modifiers are held before the press and let go after one step. "key z
                // LeftControl" presses Z while LeftControl is down.
                foreach (var m in a.Skip(1)) Input.Hold(Key(m), true);
                Input.Press(Key(a[0]));
                EngineLoop.Step(Step);
                foreach (var m in a.Skip(1)) Input.Hold(Key(m), false);
                break;
            case "hold": Input.Hold(Key(a[0]), true); break;
            case "release": Input.Hold(Key(a[0]), false); break;
            case "go": StubGame.Go(new Vector3(F(a[0]), F(a[1]), F(a[2]))); break;
            case "look": GameCamera.instance.Look(new Vector3(F(a[0]), F(a[1]), F(a[2]))); break;
            case "select": if (!StubGame.Select(rest)) System.Console.WriteLine("no such piece or tool: " + rest); break;
            case "click": Input.Press(KeyCode.Mouse0); break;
            case "remove": Input.Press(KeyCode.Mouse1); break;
            case "place":
                // A fifth number is passed on when given; otherwise 0 is passed.
                if (!StubGame.Place(a[0], new Vector3(F(a[1]), F(a[2]), F(a[3])), a.Length > 4 ? F(a[4]) : 0))
                    System.Console.WriteLine("not placed: " + a[0]);
                break;
            case "give":
                GameObject item = ObjectDB.instance.GetItemPrefab(a[0]);
                if (item == null) { System.Console.WriteLine("no such item: " + a[0]); return; }
                Inventory into = player.GetInventory();
                // With item, count, x, y and z, the items go to the active chest nearest that
                // point. With fewer arguments they go to the player's inventory.
                if (a.Length > 4)
                {
                    var at = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                    var chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => c.gameObject.activeInHierarchy)
                        .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
                    if (chest == null) { System.Console.WriteLine("no chest"); return; }
                    into = chest.GetInventory();
                }
                into.AddItem(item, int.Parse(a[1]));
                break;
            case "scroll": Input.Scroll(F(a[0])); break;
            case "type": TextInput.instance.Submit(rest); break;
            case "press":
                // Labels must match exactly after markup is removed. No match makes First throw,
                // and the loop reports it.
                var button = UI<Button>().First(b => Label(b) == rest);
                button.onClick.Invoke();
                break;
            case "search": UI<TMP_InputField>().First().text = rest; break;
            case "set":
                // The argument has the form "section | key | value"; each part is trimmed.
                var p = rest.Split('|').Select(s => s.Trim()).ToArray();
                Entry(p[0], p[1]).SetSerializedValue(p[2]);
                break;
            case "draw":
                var d = rest.Split('|').Select(s => s.Trim()).ToArray();
                var tags = Entry(d[0], d[1]).Description.Tags;
                // The drawer is found by reflection, using the tag's type name and its
                // CustomDrawer field.
                var attributes = tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
                var drawer = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
                // The recorded output is cleared, an optional press for the named control is
                // queued, the drawer runs, and what it drew is printed.
                GUILayout.Clear();
                if (d.Length > 2) GUILayout.PressNext(d[2]);
                drawer(Entry(d[0], d[1]));
                GUILayout.Drawn.ForEach(System.Console.WriteLine);
                break;
            case "world": StubGame.StartWorld(rest); break;
            case "menu": StubGame.ToMenu(); break;
            case "reload":
                // A hot-reload tool's part: the plug-in's bytes loaded again, with no file behind them.
                Load(Assembly.Load(File.ReadAllBytes(typeof(NorroVia.Plugin).Assembly.Location)));
                break;
            // These commands only print, so they return without the extra frame.
            case "show": StubGame.Show().ForEach(System.Console.WriteLine); return;
            case "status": StubGame.Status().Concat(StubWorld.Status(player.transform.position)).ToList().ForEach(System.Console.WriteLine); return;
            case "terrain": System.Console.WriteLine(StubWorld.Terrain(F(a[0]), F(a[1]))); return;
            case "pieces":
                foreach (var placed in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => x.IsPlacedByPlayer()))
                    System.Console.WriteLine($"{Utils.GetPrefabName(placed.gameObject)} {placed.transform.position} {placed.transform.rotation.eulerAngles}");
                return;
            default: System.Console.WriteLine("unknown command: " + word); return;
        }
        // This frame lets the plug-in react to the command's input.
        EngineLoop.Step(Step);
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    static ConfigEntryBase Entry(string section, string key)
    {
        // After a reload, the last listed plug-in is the one read.
        var plugin = Chainloader.PluginInfos.Values.Last().Instance;
        return plugin.Config.Keys.Where(k => k.Section == section && k.Key == key).Select(k => plugin.Config[k]).First();
    }

    // The open window's parts, under the HUD.
    static T[] UI<T>() where T : Component => Hud.instance.m_rootObject.GetComponentsInChildren<T>();

    // The label as `show` prints it, markup left out.
    static string Label(Button button) => StubGame.Plain(button.GetComponentInChildren<TMP_Text>()?.text ?? "");

    // What the player was told since the last command.
    static void Messages()
    {
        // _shown is kept between calls, so each message prints once.
        for (; _shown < MessageHud.Shown.Count; _shown++) System.Console.WriteLine("message: " + MessageHud.Shown[_shown]);
    }
}
