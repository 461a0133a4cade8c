/*
 * Runs the plug-in's creative-world settings through Host. Each test starts a world with
 * Host.World, which resets every setting to its default and then applies the listed changes. The
 * test then steps the engine with Host.Run or Host.Press and checks objects, HUD messages or the
 * log. A setting changed mid-test through Host.Setting(...).BoxedValue is followed by a short Run
 * before anything is checked. Tests that rewrite the config with Host.Load put back an empty one
 * in finally. HotReloadTests loads a second copy of the plug-in's assembly, and ReloadLast puts
 * that class last.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using NorroVia;
using UnityEngine;
using Xunit;

// Issue 3, creative-world jobs 11 to 20, and issue 9's weather, through the plug-in as the loader joins it.
public class CreativeWorld2Tests
{
    /// <summary>
    /// Single throws unless exactly one object of the type exists, so every use also checks that
    /// the world holds one such station.
    /// </summary>
    static T One<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    /// <summary>
    /// Reads the fuel stored on the station's ZDO. The default of -1 comes back when no fuel value
    /// was written, and any "full" or "below" check would catch that.
    /// </summary>
    static float Fuel(Station s) => s.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1);

    /// <summary>
    /// Matches by name prefix, so instances whose names carry a suffix after the creature's name
    /// are still counted.
    /// </summary>
    static int Creatures(string name) => Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Count(c => c.name.StartsWith(name));

    [Fact]
    public void Build_distance_follows_its_setting_at_once_but_leaves_an_unlimited_reach()
    {
        // At 8 m the point (0, 36, 15) is out of reach and placing fails. After raising the
        // setting to 20 m and running a few frames, Host.Place asserts that the same placement
        // succeeds.
        var p = Host.World("Creative", ("3 - Player", "Build distance (m)", 8f));
        Assert.False(StubGame.Place("woodwall", new Vector3(0, 36, 15), 0));
        Host.Setting("3 - Player", "Build distance (m)").BoxedValue = 20f;
        Host.Run(0.6f);
        Host.Place("woodwall", new Vector3(0, 36, 15));
        // Sets a reach of 1000 directly on the player and checks that it survives 0.6 s of frames:
        // the setting does not pull a larger reach back down.
        p.m_maxPlaceDistance = 1000;
        Host.Run(0.6f);
        Assert.Equal(1000, p.m_maxPlaceDistance);
    }

    [Fact]
    public void Building_stability_off_lets_a_floating_piece_stand_until_it_is_switched_on()
    {
        // The wall at 45 m has nothing under it, yet with stability off it stays through 1.5 s.
        Host.World("Creative", ("3 - Player", "Building stability", false));
        var wall = Host.Place("woodwall", new Vector3(0, 45, 6));
        Host.Run(1.5f);
        // Uses != null rather than Assert.NotNull because Unity's overloaded equality reports a
        // destroyed object as null.
        Assert.True(wall != null);
        Host.Setting("3 - Player", "Building stability").BoxedValue = true;
        Host.Run(1.5f);
        // Once stability is switched on, the unsupported wall is gone within 1.5 s.
        Assert.True(wall == null);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Free_fuel_keeps_fires_smelters_ovens_and_shield_generators_full()
    {
        Host.World("Creative");
        Host.Run(3);
        // The world runs 3 s first, so any fuel burned would show; each station kind must exist
        // exactly once.
        Fireplace fire = One<Fireplace>();
        Smelter smelter = One<Smelter>();
        CookingStation oven = One<CookingStation>();
        ShieldGenerator shield = One<ShieldGenerator>();
        // Topped up before each update, which then burns one frame's worth.
        Assert.All(new[] { fire.m_maxFuel - Fuel(fire), smelter.m_maxFuel - Fuel(smelter), oven.m_maxFuel - Fuel(oven), shield.m_maxFuel - Fuel(shield) }, d => Assert.InRange(d, 0, 0.01f));
        // Stations stand still is turned off as well, so that the stations run and their fuel
        // drops below these levels within 3 s.
        Host.World("Creative", ("3 - Player", "Free fuel", false), ("3 - Player", "Stations stand still", false));
        Host.Run(3);
        Assert.True(Fuel(One<Fireplace>()) < 3 && Fuel(One<Smelter>()) < 10 && Fuel(One<CookingStation>()) < 5 && Fuel(One<ShieldGenerator>()) < 5);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Stations_stand_still_and_work_again_when_switched_off()
    {
        Host.World("Creative");
        Host.Run(7);
        // Stations stand still is on by default: after 7 s no bar is produced, the meat stays
        // RawMeat and the fermenter is not done.
        Assert.Equal(0, One<Smelter>().m_produced);
        Assert.All(One<CookingStation>().m_slots, s => Assert.Equal("RawMeat", s.m_item));
        Assert.False(One<Fermenter>().m_done);
        // The same 7 s with the setting off are long enough for all three stations to finish.
        Host.World("Creative", ("3 - Player", "Stations stand still", false));
        Host.Run(7);
        Assert.True(One<Smelter>().m_produced > 0);
        Assert.All(One<CookingStation>().m_slots, s => Assert.Equal("CookedMeat", s.m_item));
        Assert.True(One<Fermenter>().m_done);
    }

    [Fact]
    public void No_enemies_and_no_animals_each_stop_their_own_spawns()
    {
        // No enemies and No animals are both on by default, so 7 s spawn neither Greydwarfs nor
        // deer.
        Host.World("Creative");
        Host.Run(7);
        Assert.Equal(0, Creatures("Greydwarf") + Creatures("Deer"));
        // Only No enemies is off here. Host.World resets it for the next world, which turns off No
        // animals instead, so each switch is shown to govern only its own kind.
        Host.World("Creative", ("3 - Player", "No enemies", false));
        Host.Run(7);
        Assert.True(Creatures("Greydwarf") >= 3);
        Assert.Equal(0, Creatures("Deer"));
        Host.World("Creative", ("3 - Player", "No animals", false));
        Host.Run(7);
        Assert.Equal(0, Creatures("Greydwarf"));
        Assert.True(Creatures("Deer") >= 1);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void No_raids_starts_no_event_until_switched_off()
    {
        // No raids is on by default, and 11 s pass without a random event. The second world shows
        // that the same 11 s start the forest-troll event once the switch is off.
        Host.World("Creative");
        Host.Run(11);
        Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
        Host.World("Creative", ("3 - Player", "No raids", false));
        Host.Run(11);
        Assert.Equal("foresttrolls", RandEventSystem.instance.GetCurrentRandomEvent().m_name);
        // The event's start text is the last message the HUD showed.
        Assert.Equal("The forest is moving...", Host.LastMessage);
    }

    [Fact]
    public void Page_Up_and_Down_move_the_held_time_an_hour()
    {
        // A creative world holds the time at noon, a day fraction of 0.5.
        Host.World("Creative");
        Assert.Equal(0.5f, EnvMan.instance.GetDayFraction());
        // PageUp adds one hour: 0.5 + 1/24 = 13/24, shown as "Time 13:00".
        Host.Press(KeyCode.PageUp);
        Host.Run(0.1f);
        Assert.Equal("Time 13:00", Host.LastMessage);
        Assert.Equal(13 / 24f, EnvMan.instance.GetDayFraction(), 4);
        // Two PageDowns from 13:00 give 11:00. Only the last message is checked.
        Host.Press(KeyCode.PageDown);
        Host.Press(KeyCode.PageDown);
        Host.Run(0.1f);
        Assert.Equal("Time 11:00", Host.LastMessage);
        Assert.Equal(11 / 24f, EnvMan.instance.GetDayFraction(), 4);
    }

    [Fact]
    public void Time_keys_wrap_and_switch_Always_day_on_which_switched_off_releases_the_time_once()
    {
        // Always day is off and the time is 0, so at first the clock is not held.
        Host.World("Creative", ("4 - Weather", "Always day", false), ("4 - Weather", "Time of day", 0f));
        Assert.False(EnvMan.instance.m_debugTimeOfDay);
        // PageDown from 0:00 wraps to 23:00, giving 23/24, and switches Always day back on.
        Host.Press(KeyCode.PageDown);
        Host.Run(0.1f);
        Assert.Equal("Time 23:00", Host.LastMessage);
        Assert.True((bool)Host.Setting("4 - Weather", "Always day").BoxedValue);
        Assert.Equal(23 / 24f, EnvMan.instance.GetDayFraction(), 4);
        // Switching Always day off releases the held time once. Debug time set afterwards by other
        // code is left alone for over a second.
        Host.Setting("4 - Weather", "Always day").BoxedValue = false;
        Host.Run(0.6f);
        Assert.False(EnvMan.instance.m_debugTimeOfDay);
        EnvMan.instance.m_debugTimeOfDay = true;
        Host.Run(1.1f);
        Assert.True(EnvMan.instance.m_debugTimeOfDay);
    }

    [Fact]
    public void No_fog_clears_the_fog_the_weather_sets()
    {
        Host.World("Creative");
        // No fog is on by default, so the fog density is 0.
        Assert.Equal(0, RenderSettings.fogDensity);
        Host.World("Creative", ("4 - Weather", "No fog", false));
        // With No fog off, the density is the Clear environment's, the weather a creative world
        // starts in.
        Assert.Equal(EnvMan.instance.GetEnv("Clear").m_fogDensity, RenderSettings.fogDensity);
    }

    [Fact]
    public void Old_No_creatures_false_switches_both_off_once_and_is_saved_without_it()
    {
        try
        {
            // Host.Load rewrites the config file and restarts the plug-in. A config holding only
            // the old No creatures = false turns off both new switches.
            Host.Load("[3 - Player]\nNo creatures = false\n");
            Assert.False((bool)Host.Setting("3 - Player", "No enemies").BoxedValue);
            Assert.False((bool)Host.Setting("3 - Player", "No animals").BoxedValue);
            // The old key is not written back into the saved file.
            Assert.DoesNotContain("No creatures", File.ReadAllText(Host.ConfigFile));
            Host.Setting("3 - Player", "No enemies").BoxedValue = true;
            // After No enemies is set to true and the saved file is reloaded, it stays true: the
            // old key is gone, so it cannot switch the setting off a second time.
            Host.Load(File.ReadAllText(Host.ConfigFile));
            Assert.True((bool)Host.Setting("3 - Player", "No enemies").BoxedValue);
        }
        finally { Host.Load(""); }
    }

    [Fact]
    public void Old_No_rain_false_starts_at_Natural_only_without_a_Weather_line()
    {
        try
        {
            // No rain = false alone leaves Weather empty. A Weather line in the same file wins
            // over it, and No rain = true gives Clear.
            Host.Load("[4 - Weather]\nNo rain = false\n");
            Assert.Equal("", Host.Setting("4 - Weather", "Weather").BoxedValue);
            Host.Load("[4 - Weather]\nNo rain = false\nWeather = Misty\n");
            Assert.Equal("Misty", Host.Setting("4 - Weather", "Weather").BoxedValue);
            Host.Load("[4 - Weather]\nNo rain = true\n");
            Assert.Equal("Clear", Host.Setting("4 - Weather", "Weather").BoxedValue);
        }
        finally { Host.Load(""); }
    }

    [Fact]
    public void Weather_is_held_and_Natural_or_an_unknown_name_releases_it_once()
    {
        // A creative world starts with the Clear weather held.
        Host.World("Creative");
        Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);
        var weather = Host.Setting("4 - Weather", "Weather");
        weather.BoxedValue = "Misty";
        // Weather.Wanted returns the new name at once, while EnvMan's m_forceEnv only follows
        // after frames have run.
        Assert.Equal("Misty", Weather.Wanted(EnvMan.instance));
        Host.Run(0.6f);
        Assert.Equal("Misty", EnvMan.instance.m_forceEnv);
        // An empty name, the wrong-case "misty" and a name the world lacks all give null: a name
        // must match exactly.
        foreach (var name in new[] { "", "misty", "Sandstorm" })
        {
            weather.BoxedValue = name;
            Assert.Null(Weather.Wanted(EnvMan.instance));
        }
        Host.Run(0.6f);
        // The release clears m_forceEnv once. Rain, forced afterwards, is still current over a
        // second later.
        Assert.Equal("", EnvMan.instance.m_forceEnv);
        EnvMan.instance.SetForceEnvironment("Rain");
        Host.Run(1.1f);
        Assert.Equal("Rain", EnvMan.instance.GetCurrentEnvironment().m_name);
    }

    [Fact]
    public void Weather_picker_lists_Natural_then_the_worlds_weathers_and_a_pick_closes_it()
    {
        var entry = Host.Setting("4 - Weather", "Weather");
        // The picker is the CustomDrawer carried in the entry's ConfigurationManagerAttributes
        // tag.
        var draw = entry.Description.Tags.OfType<Weather.ConfigurationManagerAttributes>().Single().CustomDrawer;
        // Draw clears GUILayout's record, queues a press of the button with the given label if
        // there is one, draws once and returns what was drawn.
        System.Func<string, string[]> Draw = press => { GUILayout.Clear(); if (press != null) GUILayout.PressNext(press); draw(entry); return GUILayout.Drawn.ToArray(); };
        Host.World("Creative");
        // Pressing the collapsed "Clear" button opens the list: Natural first, then the world's
        // weathers, with the held one marked "> ".
        Assert.Equal(new[] { "[button] Clear", "[button] Natural (the game's own weather)", "[button] > Clear", "[button] DeepForest Mist", "[button] Misty",
            "[button] Rain", "[button] Snow", "[button] ThunderStorm", "[button] Twilight_Clear" }, Draw("Clear"));
        // Picking Misty closes the list, so the next draw shows only the collapsed button; after
        // Run, Misty is forced.
        Draw("Misty");
        Assert.Equal(new[] { "[button] Misty" }, Draw(null));
        Host.Run(0.6f);
        Assert.Equal("Misty", EnvMan.instance.m_forceEnv);
        StubGame.ToMenu();
        // In the menu there is no world to list weathers from. Opening the picker shows a label
        // and the Natural button only, and picking Natural closes it.
        Assert.Equal(new[] { "[button] Misty", "label The list of weathers is there once a world is loaded.", "[button] Natural (the game's own weather)" }, Draw("Misty"));
        Draw("Natural (the game's own weather)");
        Assert.Equal(new[] { "[button] Natural (the game's own weather)" }, Draw(null));
    }

}

// Issue 3's job 20, run last (see ReloadLast).
public class HotReloadTests
{
    /// <summary>
    /// An empty postfix, used only to give GetBiome a patch from another Harmony owner.
    /// </summary>
    static void Foreign() { }

    [Fact]
    public void Hot_reload_takes_over_the_running_world_under_its_own_id_and_logs_guarded_errors()
    {
        Host.World("Creative");
        // Picks the GetBiome overload with three floats and a bool.
        var biome = AccessTools.Method(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
        var other = new Harmony("test.other");
        other.Patch(biome, postfix: new HarmonyMethod(typeof(HotReloadTests), nameof(Foreign)));
        // The error count is recorded so that finally can drop exactly the errors this test
        // causes.
        int errors = EngineLoop.Errors.Count;
        try
        {
            // Loading the file's bytes yields a second assembly holding the same plug-in types,
            // apart from the one already loaded.
            var copy = Assembly.Load(File.ReadAllBytes(typeof(Plugin).Assembly.Location));
            // Adds the copy to the manager and registers it under the same Guid, as the loader
            // would.
            var plugin = (BaseUnityPlugin)Host.Manager.AddComponent(copy.GetType("NorroVia.Plugin"));
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version), Instance = plugin };
            // Every behaviour left on the manager comes from the copy, so the first copy's
            // components are gone.
            Assert.All(Host.Manager.GetComponents<MonoBehaviour>(), b => Assert.Same(copy, b.GetType().Assembly));
            Assert.Contains(Host.Log, l => l.Contains("Removed the earlier copy's Mirror"));
            // The other owner's patch survives. The plain Guid owns none, and the copy's patches
            // sit under an owner starting with the Guid plus ".live".
            var owners = Harmony.GetPatchInfo(biome).Owners;
            Assert.Contains("test.other", owners);
            Assert.DoesNotContain(Plugin.Guid, owners);
            Assert.Contains(owners, o => o.StartsWith(Plugin.Guid + ".live"));
            // The time keys work through the copy.
            Host.Press(KeyCode.PageUp);
            Assert.Equal("Time 13:00", Host.LastMessage);
            Assert.True(StubGame.Select("woodwall"));
            // With the build UI nulled, Tab makes Hud.TogglePieceSelection throw. The expected log
            // line names the method and the exception.
            Hud.instance.m_buildUi = null;
            Host.Press(KeyCode.Tab);
            Host.Press(KeyCode.Tab);
            Assert.Contains(Host.Log, l => l.Contains("Error in Hud.TogglePieceSelection: System.NullReferenceException"));
            // Two Tabs, yet exactly one log line mentions the build table.
            Assert.Single(Host.Log, l => l.Contains("build table"));
            // Both NullReferenceExceptions still reach EngineLoop.Errors.
            Assert.Equal(2, EngineLoop.Errors.Skip(errors).Count(e => e is System.NullReferenceException));
        }
        finally
        {
            // Drops those errors so that later Assert.Empty(EngineLoop.Errors) checks are
            // unaffected.
            EngineLoop.Errors.RemoveRange(errors, EngineLoop.Errors.Count - errors);
            other.UnpatchAll("test.other");
            // Host.Plugin (the first copy) is gone, so Host.Load would only add a plug-in beside the
            // second copy: the copy is removed here (its OnDestroy unpatches it) before a fresh start.
            foreach (var b in Host.Manager.GetComponents<MonoBehaviour>()) Object.DestroyImmediate(b);
            File.WriteAllText(Host.ConfigFile, "");
            // With the components gone and the config empty, Load(null) adds a fresh plug-in.
            Host.Load(null);
        }
    }
}
