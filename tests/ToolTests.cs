/*
 * Exercises the hammer tools of a creative world through the stubbed game: each test places
 * pieces, uses a tool at a point, then reads the stub's text dump, the last message and the log.
 * The menu tests check which tools show and when, including how a loaded Building Tweaks plug-in,
 * found through the BepInEx plug-in registry, takes Build Materials away. The Build Materials
 * tests read the window's rows and drive its header buttons and search field. Remove Building is
 * checked for its two-click removal and its 5-second tint, and Wood Swap for which pieces change
 * and how they turn.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using NorroVia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// A stand-in for another plug-in named "Building Tweaks", with its own Build Materials switch.
[BepInPlugin("test.buildingtweaks", "Building Tweaks", "1.0")]
public class FakeBuildingTweaks : BaseUnityPlugin
{
    /// <summary>
    /// Bound in Awake under General, with Build Materials on and Stability Meter off, so the test
    /// can read one switch in each state and then flip Build Materials.
    /// </summary>
    public BepInEx.Configuration.ConfigEntry<bool> BuildMaterials, StabilityMeter;
    void Awake() { BuildMaterials = Config.Bind("General", "Build Materials", true, ""); StabilityMeter = Config.Bind("General", "Stability Meter", false, ""); }
}

public class ToolTests
{
    /// <summary>
    /// Every tool the menu lists with all settings on; compared after sorting, so the order here
    /// does not matter.
    /// </summary>
    static readonly string[] Tools = { "Build Materials", "Wood Swap: Wood", "Wood Swap: Log", "Wood Swap: Darkwood", "Wood Swap: Wood Iron",
        "Wood Swap: Ashwood", "Wood Swap: Scalewood", "Wood Swap: Timber", "Wood Swap: Decorated Timber", "Save Schematic", "Schematics", "Remove Building" };

    /// <summary>
    /// Selecting woodwall must succeed first; Single then throws unless exactly one dump line
    /// starts with hammer menu.
    /// </summary>
    static string Menu()
    {
        Assert.True(StubGame.Select("woodwall"));
        return StubGame.Show().Single(l => l.StartsWith("hammer menu"));
    }

    // The tools behind the game's last piece, in name order (they are appended as they come on).
    static string[] MenuTools() => Menu().Split(new[] { ", Stone floor 2x2" }, 0)[1].Split(new[] { ", " }, 0).Skip(1).OrderBy(s => s).ToArray();

    /// <summary>
    /// Drops the menu, the selection and message lines, leaving only what the open window shows.
    /// </summary>
    static List<string> Window() => StubGame.Show().Where(l => !l.StartsWith("hammer menu") && !l.StartsWith("selected") && !l.StartsWith("message")).ToList();

    // Presses the window's button whose label starts with the text, as a mouse click would.
    static void Click(string label)
    {
        // A button with no TMP_Text child is skipped through the null-conditional; when two labels
        // share the prefix, the first in hierarchy order is pressed, and First throws if none
        // matches.
        Hud.instance.m_rootObject.GetComponentsInChildren<Button>()
            .First(b => b.GetComponentInChildren<TMP_Text>()?.text.StartsWith(label) == true).onClick.Invoke();
        // One engine step lets the window rebuild before the caller reads it.
        EngineLoop.Step(Host.Step);
    }

    [Fact]
    public void Tools_stand_at_the_end_of_the_Building_tab_in_a_creative_world_while_their_setting_is_on()
    {
        Host.World("Creative");
        Assert.Equal(Tools.OrderBy(s => s), MenuTools());
        Assert.True(StubGame.Select("Remove Building"));
        Assert.NotNull(Player.m_localPlayer.GetSelectedPiece().m_icon);
        // Turning this setting off removes all eight Wood Swap tools after a frame, leaving the
        // other four in name order.
        Host.Setting("6 - Wood Swap", "Wood Swap tools").BoxedValue = false;
        Host.Run(0.1f);
        Assert.Equal(new[] { "Build Materials", "Remove Building", "Save Schematic", "Schematics" }, MenuTools());
        // In a non-creative world the player is given a hammer; the menu still opens but lists no
        // tools.
        Host.World("Other").GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
        Host.Run(0.1f);
        Assert.Empty(MenuTools());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void A_tool_click_runs_its_handler_and_places_nothing()
    {
        Host.World("Creative");
        // Nothing is placed at this spot, so the handler answers with its hint instead of
        // swapping.
        Host.Use("Wood Swap: Darkwood", new Vector3(2, 36, 3));
        Assert.Equal("Aim at a piece of the building to swap", Host.LastMessage);
        Assert.Empty(Host.Placed());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void BuildingTweaksHas_reads_the_switch_of_a_loaded_Building_Tweaks()
    {
        Host.World("Creative");
        var go = new GameObject("tweaks");
        var tweaks = go.AddComponent<FakeBuildingTweaks>();
        try
        {
            // This registry entry is how the other plug-in is found; the removal in the finally
            // block makes the lookup false again.
            Chainloader.PluginInfos["test.buildingtweaks"] = new PluginInfo { Metadata = new BepInPlugin("test.buildingtweaks", "Building Tweaks", "1.0"), Instance = tweaks };
            Assert.True(NorroVia.Tools.BuildingTweaksHas("Build Materials"));
            Assert.False(NorroVia.Tools.BuildingTweaksHas("Stability Meter"));
            Host.Run(0.1f);
            // While Building Tweaks has its own Build Materials switched on, the tool leaves the
            // hammer menu after a frame.
            Assert.DoesNotContain("Build Materials", Menu());
            tweaks.BuildMaterials.Value = false;
            // Switching the other plug-in's entry off shows at once, with no frame run in between.
            Assert.False(NorroVia.Tools.BuildingTweaksHas("Build Materials"));
        }
        finally
        {
            // Cleanup runs even after a failed assertion, so later tests never see a Building
            // Tweaks plug-in.
            Chainloader.PluginInfos.Remove("test.buildingtweaks");
            UnityEngine.Object.DestroyImmediate(go);
        }
        Assert.False(NorroVia.Tools.BuildingTweaksHas("Build Materials"));
        Host.Run(0.1f);
        // With the other plug-in gone, the tool returns, last in the menu.
        Assert.EndsWith(", Build Materials", Menu());
    }

    // Two walls and a darkwood pole, wood in the inventory, a chest in range and one out of it.
    static void Building()
    {
        // A 10 m chest range takes in the chest at (0, 36, 4) near the walls and leaves out the
        // one at (0, 36, -15), whose 10 Wood must not count.
        Host.World("Creative", ("7 - Build Materials", "Chest range (m)", 10f));
        Host.Place("woodwall", new Vector3(2, 36, 2));
        Host.Place("woodwall", new Vector3(4, 36, 2));
        Host.Place("darkwood_pole", new Vector3(5.1f, 36, 2));
        Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
        Inventory near = Host.Place("piece_chest_wood", new Vector3(0, 36, 4)).GetComponent<Container>().GetInventory();
        near.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);
        near.AddItem(ObjectDB.instance.GetItemPrefab("ElderBark"), 1);
        Host.Place("piece_chest_wood", new Vector3(0, 36, -15)).GetComponent<Container>().GetInventory()
            .AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
        Host.Use("Build Materials", new Vector3(2, 37, 2));
    }

    [Fact]
    public void Build_Materials_counts_the_building_against_the_inventory_and_the_chests_in_range()
    {
        Building();
        var w = Window();
        Assert.Contains("Build Materials | 3 pieces, connected to the Woodwall you clicked | Total weight 14   ·   Needs Workbench   ·   Have: inventory + chests within 10 m", w);
        // Wood: 1 in the inventory plus 3 in the near chest makes 4, and 6 - 4 leaves 2 short;
        // Ancient bark has its 1 in the chest, shown as "-" for nothing short.
        Assert.Contains("Wood | 6 | 4 | 2", w);
        Assert.Contains("Ancient bark | 1 | 1 | -", w);
        Assert.Contains("Woodwall | 2", w);
        Assert.Contains("Darkwood pole | 1", w);
        // Only Wood falls short, so 1 of the 2 materials.
        Assert.Contains("Short of 1 of 2 materials", w);
        // A click on another piece while the window is open does nothing.
        Host.Use("Build Materials", new Vector3(0, 36.5f, 4));
        // Still three pieces from the first wall, so the click on the chest left the open window
        // as it was.
        Assert.Contains(Window(), l => l.Contains("3 pieces, connected"));
        // Escape closes it; a click at no piece gives a hint.
        Host.Press(KeyCode.Escape);
        // No piece stands at this point, so the tool gives its hint and opens no window.
        Host.Use("Build Materials", new Vector3(-3, 36, 6));
        Assert.DoesNotContain(Window(), l => l.StartsWith("Build Materials"));
        Assert.Equal("Aim at a piece of the building", Host.LastMessage);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Build_Materials_sorts_by_a_clicked_header_and_filters_by_the_search()
    {
        Building();
        // Keeps the rows of both tables, materials first, leaving out the title and Pieces lines,
        // plus the filler line of a table the search has emptied.
        List<string> Rows() => Window().Where(l => (l.Contains(" | ") && !l.StartsWith("Build") && !l.StartsWith("Pieces")) || l == "nothing matches").ToList();
        Click("Total");
        // With Total chosen first, one Material click sorts both tables by name ascending, and the
        // next click reverses them.
        Click("Material");
        Assert.Equal(new[] { "Ancient bark | 1 | 1 | -", "Wood | 6 | 4 | 2", "Darkwood pole | 1", "Woodwall | 2" }, Rows());
        Click("Material");
        Assert.Equal(new[] { "Wood | 6 | 4 | 2", "Ancient bark | 1 | 1 | -", "Woodwall | 2", "Darkwood pole | 1" }, Rows());
        // The search ignores case: BARK keeps Ancient bark, and the pieces table, now empty, shows
        // its filler line.
        Hud.instance.m_rootObject.GetComponentInChildren<TMP_InputField>().text = "BARK";
        EngineLoop.Step(Host.Step);
        Assert.Equal(new[] { "Ancient bark | 1 | 1 | -", "nothing matches" }, Rows());
        // "wall" empties the materials table instead and keeps Woodwall but not Darkwood pole.
        Hud.instance.m_rootObject.GetComponentInChildren<TMP_InputField>().text = "wall";
        EngineLoop.Step(Host.Step);
        Assert.Equal(new[] { "nothing matches", "Woodwall | 2" }, Rows());
    }

    [Fact]
    public void Remove_Building_removes_the_connected_building_on_a_second_click_and_drops_nothing()
    {
        // Drops are switched on, so the empty drop check at the end shows that removal itself
        // drops nothing.
        Host.World("Creative", ("3 - Player", "No drops", false));
        Host.Place("woodwall", new Vector3(2, 36, 2));
        Host.Place("woodwall", new Vector3(4, 36, 2));
        // This wall stands apart from the other two, so it is not part of the clicked building and
        // must survive.
        Host.Place("woodwall", new Vector3(-3, 36, 2));
        Host.Use("Remove Building", new Vector3(2, 37, 2));
        // The first click only tints the two connected walls; all three still stand.
        Assert.Equal(3, Host.Placed().Count);
        Assert.Contains("tinted: 2 pieces", StubGame.Show());
        // The second click removes them; half a second lets the removal finish.
        Host.Press(KeyCode.Mouse0);
        Host.Run(0.5f);
        Assert.Equal("Removed 2 pieces", Host.LastMessage);
        Assert.Equal(new Vector3(-3, 36, 2), Host.Placed().Single().transform.position);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.gameObject.activeInHierarchy);
    }

    [Fact]
    public void Remove_Building_takes_the_tint_off_after_5_seconds_and_a_later_click_lights_up_again()
    {
        Host.World("Creative");
        Host.Place("woodwall", new Vector3(2, 36, 2));
        Host.Use("Remove Building", new Vector3(2, 37, 2));
        Assert.Equal("1 pieces lit up: click again within 5 seconds to remove them all", Host.LastMessage);
        // Once the 5 seconds pass the tint is gone, so the next click starts over and lights the
        // piece again instead of removing it.
        Host.Run(5f);
        Assert.DoesNotContain(StubGame.Show(), l => l.StartsWith("tinted"));
        // The message count before the click lets the test read exactly the message that click
        // produced.
        int shown = MessageHud.Shown.Count;
        Host.Press(KeyCode.Mouse0);
        Host.Run(0.5f);
        Assert.Equal("1 pieces lit up: click again within 5 seconds to remove them all", MessageHud.Shown[shown]);
        Assert.Single(Host.Placed());
    }

    /// <summary>
    /// Builds keys in the same form as Standing, with z fixed at 2 as in every placement here.
    /// </summary>
    static string At(string prefab, float x, float y) => prefab + " " + new Vector3(x, y, 2);
    /// <summary>
    /// Sorted, so comparisons never depend on placement order.
    /// </summary>
    static IEnumerable<string> Standing() => Host.Placed().Select(p => Utils.GetPrefabName(p.gameObject) + " " + p.transform.position).OrderBy(s => s);

    [Fact]
    public void Wood_Swap_turns_the_building_to_darkwood_where_darkwood_has_the_shape()
    {
        Host.World("Creative");
        Host.Place("wood_pole2", new Vector3(2, 36, 2));
        Host.Place("wood_pole2", new Vector3(4, 36, 2));
        Host.Place("wood_beam", new Vector3(3, 38, 2));
        Host.Place("woodwall", new Vector3(3, 36, 2));
        Host.Place("woodwall", new Vector3(5, 36, 2));
        Host.Use("Wood Swap: Darkwood", new Vector3(3, 37, 2));
        // Both poles and the beam have darkwood counterparts; the two woodwalls lack one and stay
        // as they are.
        Assert.Equal("Swapped 3 pieces to Darkwood (2 with no counterpart stay)", Host.LastMessage);
        Assert.Equal(new[] { At("darkwood_beam", 3, 38), At("darkwood_pole", 2, 36), At("darkwood_pole", 4, 36), At("woodwall", 3, 36), At("woodwall", 5, 36) }
            .OrderBy(s => s), Standing());
        // One log line per source prefab, not per piece: three pieces swapped, two lines.
        Assert.Equal(2, Host.Log.Count(l => l.Contains("Wood Swap: ")));
        Assert.Contains(Host.Log, l => l.Contains("Wood Swap: wood_pole2 -> darkwood_pole, turned 0"));
        Assert.Contains(Host.Log, l => l.Contains("Wood Swap: wood_beam -> darkwood_beam, turned 0"));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Wood_Swap_turns_a_piece_a_quarter_where_its_counterpart_lies_across()
    {
        Host.World("Creative");
        // Turned 30 degrees, so the check below can tell a turned replacement from one placed
        // square.
        Host.Place("wood_beam", new Vector3(2, 36, 2), 30);
        Host.Use("Wood Swap: Log", new Vector3(2, 36.1f, 2));
        var log = Host.Placed().Single();
        // The one piece left is the log wall that replaced the beam.
        Assert.Equal("wood_wall_log", Utils.GetPrefabName(log.gameObject));
        var snaps = new List<Transform>();
        log.GetSnapPoints(snaps);
        // One snap point at each end of the log.
        Assert.Equal(2, snaps.Count);
        // The log's ends lie on the old beam's: 1 m either way along its 30 degrees.
        var end = Quaternion.Euler(0, 30, 0) * Vector3.right;
        foreach (var k in new[] { -1, 1 })
            Assert.Contains(snaps, s => Vector3.Distance(s.position, new Vector3(2, 36.1f, 2) + end * k) < 0.01f);
        // The log lies across the beam's shape, so it is turned 90 degrees to bring its ends onto
        // the beam's line.
        Assert.Contains(Host.Log, l => l.Contains("Wood Swap: wood_beam -> wood_wall_log, turned 90"));
    }
}
