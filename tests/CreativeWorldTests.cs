/*
 * Runs the first ten creative-world jobs against the game objects that StubGame provides. Each
 * test compares a creative world at default settings with one where the relevant switch is turned
 * off; Host.World resets every setting first, so only the listed change differs. Input goes
 * through Input.Hold and Host.Press, so flying, falling, building and removing play out over
 * engine frames. RemoveAndCollapse builds the same two-wall scene for both runs of its test and
 * counts what is left behind.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// Issue 3, creative-world jobs 1 to 10, through the plug-in as the loader joins it.
public class CreativeWorldTests
{
    /// <summary>
    /// A spot for single walls; y 36 is the height the player lands at in these tests.
    /// </summary>
    static readonly Vector3 Wall = new Vector3(2, 36, 2);

    // Two jump presses a frame apart, and the frame after (noclip follows a frame later).
    static void DoubleJump() { Host.Press(KeyCode.Space); Host.Press(KeyCode.Space); Host.Run(Host.Step); }

    /// <summary>
    /// The key stays down for every frame of the Run and is released only afterwards.
    /// </summary>
    static void Hold(KeyCode key, float seconds)
    {
        Input.Hold(key, true);
        Host.Run(seconds);
        Input.Hold(key, false);
    }

    [Fact]
    public void World_name_list_makes_a_world_creative_but_never_another_or_the_menu_world()
    {
        // The list entries are trimmed and matched without case, so " MY TEST " makes the world
        // "my test" creative.
        var p = Host.World("my test", ("1 - World", "World name", " Creative , MY TEST "));
        Assert.Contains(Host.Log, l => l.Contains("creative world 'my test'"));
        Assert.True(p.InGodMode());
        // Neither "Other", the empty entry nor "Test" matches "Creative", so the world gets no god
        // mode and no free placement.
        p = Host.World("Creative", ("1 - World", "World name", "Other,,Test"));
        Assert.DoesNotContain(Host.Log, l => l.Contains("creative world"));
        Assert.False(p.InGodMode() || p.m_noPlacementCost);
        // Even with "menu" in the list, the menu world is not made creative.
        Host.Setting("1 - World", "World name").BoxedValue = "menu";
        Host.Log.Clear();
        StubGame.ToMenu();
        Host.Run(0.6f);
        Assert.True(WorldGenerator.instance.m_world.m_menu);
        Assert.DoesNotContain(Host.Log, l => l.Contains("creative world"));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Flat_meadows_at_ground_height_easing_over_the_edge_without_vegetation_locations_or_grass()
    {
        Host.World("Creative", ("1 - World", "World name", "Other"));
        var gen = WorldGenerator.instance;
        // With another world name listed, nothing is flattened and (1400, -300) is not meadows.
        Assert.NotEqual(Heightmap.Biome.Meadows, gen.GetBiome(1400, -300));
        // Heights from the unflattened world, kept for comparison with the flattened one.
        float edge = gen.GetBiomeHeight(Heightmap.Biome.Meadows, 1600, 0, out _), outside = gen.GetHeight(2000, 0);
        Host.World("Creative", ("2 - Terrain", "Ground height", 10f));
        gen = WorldGenerator.instance;
        Assert.Equal(Heightmap.Biome.Meadows, gen.GetBiome(1400, -300));
        // A Ground height of 10 puts the ground at 40 m.
        Assert.Equal(40f, ZoneSystem.instance.GetGroundHeight(new Vector3(1400, 0, -300)), 3);
        // At x 1600 the height is halfway between the original meadows height and 40 m, easing
        // over the edge; at x 2000 nothing changes.
        Assert.Equal((edge + 40f) / 2, gen.GetHeight(1600, 0), 3);
        Assert.Equal(outside, gen.GetHeight(2000, 0), 3);
        var zone = ZoneSystem.instance.m_generated[new Vector2s(0, 1)];
        // Zone (0, 1) has no vegetation, grass or locations, and zone (0, 0) keeps only
        // StartTemple.
        Assert.Equal((0, 0, 0), (zone.m_vegetation, zone.m_grass, zone.m_locations.Count));
        Assert.Equal(new[] { "StartTemple" }, ZoneSystem.instance.m_generated[new Vector2s(0, 0)].m_locations);
        // With all three terrain switches off, zone (0, 1) gets vegetation, grass and locations
        // again.
        Host.World("Creative", ("2 - Terrain", "No trees and rocks", false), ("2 - Terrain", "No grass", false), ("2 - Terrain", "Only the spawn temple", false));
        zone = ZoneSystem.instance.m_generated[new Vector2s(0, 1)];
        Assert.True(zone.m_vegetation > 0 && zone.m_grass > 0 && zone.m_locations.Count > 0);
    }

    [Fact]
    public void Free_building_needs_no_resources_or_station_and_keeps_the_build_menu_white()
    {
        // The default name is "Creative", so Host.World() alone gives a creative world.
        var p = Host.World();
        Assert.True(p.m_noPlacementCost);
        Host.Place("woodwall", Wall);
        // Tab opens the hammer menu, and none of its entries is shown red.
        Host.Press(KeyCode.Tab);
        Assert.Contains(StubGame.Show(), l => l.StartsWith("hammer menu (open)"));
        Assert.DoesNotContain(StubGame.Show(), l => l.Contains("(red)"));
        p = Host.World("Creative", ("3 - Player", "Free building", false));
        Assert.False(p.m_noPlacementCost);
        // Without free building, placement fails with "Missing requirements" and the menu shows
        // red entries.
        Assert.False(StubGame.Place("woodwall", Wall, 0));
        Assert.Equal("Missing requirements", Host.LastMessage);
        Host.Press(KeyCode.Tab);
        Assert.Contains(StubGame.Show(), l => l.StartsWith("hammer menu (open)") && l.Contains("(red)"));
    }

    [Fact]
    public void Double_jump_toggles_flying_at_the_set_speeds()
    {
        var p = Host.World("Creative", ("3 - Player", "Fly speed", 10f), ("3 - Player", "Fly speed running", 40f));
        // Two jumps 0.5 s apart do not toggle flying; DoubleJump's presses one frame apart do.
        Host.Press(KeyCode.Space);
        Host.Run(0.5f);
        Host.Press(KeyCode.Space);
        Assert.False(p.IsDebugFlying());
        Host.Run(0.5f);
        DoubleJump();
        Assert.True(p.IsDebugFlying());
        var start = p.transform.position;
        Hold(KeyCode.W, 1);
        // One second at 10 m/s covers about 10 m; the range allows for frame steps.
        Assert.InRange(Vector3.Distance(start, p.transform.position), 9.5f, 11f);
        start = p.transform.position;
        Input.Hold(KeyCode.LeftShift, true);
        // Holding LeftShift switches to the running speed of 40, so about 40 m.
        Hold(KeyCode.W, 1);
        Input.Hold(KeyCode.LeftShift, false);
        Assert.InRange(Vector3.Distance(start, p.transform.position), 38f, 43f);
        DoubleJump();
        Assert.False(p.IsDebugFlying());
        // With Fly off, a double jump does not start flying.
        p = Host.World("Creative", ("3 - Player", "Fly", false));
        DoubleJump();
        Assert.False(p.IsDebugFlying());
    }

    [Fact]
    public void Flying_goes_through_the_ground_and_under_water_and_landing_puts_everything_back()
    {
        var p = Host.World();
        var cam = GameCamera.instance;
        // The camera's block mask is saved to compare after landing.
        int mask = cam.m_blockCameraMask.value;
        DoubleJump();
        // Flying turns off the body's collisions and clears the camera's block mask.
        Assert.False(p.m_body.detectCollisions);
        Assert.Equal(0, cam.m_blockCameraMask.value);
        // Holding LeftControl for 2 s sinks the player and the camera below 30 m, through the
        // ground at 36 m.
        Hold(KeyCode.LeftControl, 2);
        Assert.True(p.transform.position.y < 30 && cam.transform.position.y < 30, p.transform.position + " " + cam.transform.position);
        DoubleJump();
        // After flying stops, 1.5 s bring the player back to 36 m, with collisions, the block mask
        // and a minimum water distance of 0.3 restored.
        Host.Run(1.5f);
        Assert.Equal(36f, p.transform.position.y, 1);
        Assert.True(p.m_body.detectCollisions);
        Assert.Equal((mask, 0.3f), (cam.m_blockCameraMask.value, cam.m_minWaterDistance));
        p = Host.World("Creative", ("3 - Player", "Fly through everything", false));
        DoubleJump();
        Hold(KeyCode.LeftControl, 1);
        // With Fly through everything off, collisions stay on and holding LeftControl cannot sink
        // below about 36 m.
        Assert.True(p.IsDebugFlying() && p.m_body.detectCollisions && p.transform.position.y > 35.9f);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void No_damage_from_a_long_fall()
    {
        var p = Host.World();
        // Moves the player to 100 m; 4 s is enough to land at 36 m with health still 100.
        StubGame.Go(new Vector3(0, 100, 0));
        Host.Run(4);
        Assert.Equal(36f, p.transform.position.y, 1);
        Assert.Equal(100f, p.m_health);
        p = Host.World("Creative", ("3 - Player", "No damage", false));
        StubGame.Go(new Vector3(0, 100, 0));
        Host.Run(4);
        Assert.True(p.m_health < 100f);
    }

    [Fact]
    public void The_hammer_never_wears()
    {
        var p = Host.World();
        Host.Place("woodwall", Wall);
        Host.Run(0.6f);
        // One placement leaves the hammer at 100 durability; with the setting off it drops to 99.
        Assert.Equal(100f, p.GetRightItem().m_durability);
        p = Host.World("Creative", ("3 - Player", "Tools never wear", false));
        Host.Place("woodwall", Wall);
        Host.Run(0.6f);
        Assert.Equal(99f, p.GetRightItem().m_durability);
    }

    [Fact]
    public void Jumping_uses_no_stamina()
    {
        var p = Host.World();
        Host.Press(KeyCode.Space);
        // With Infinite stamina off, one jump costs 10 stamina (100 to 90).
        Assert.Equal(100f, p.GetStamina());
        p = Host.World("Creative", ("3 - Player", "Infinite stamina", false));
        Host.Press(KeyCode.Space);
        Assert.Equal(90f, p.GetStamina());
    }

    // One piece removed with the remove button, one falling for lack of support.
    static (int drops, int fragments, int effects) RemoveAndCollapse()
    {
        // The first wall stands on the ground. The second, at 45 m, has nothing under it and
        // falls.
        Host.Place("woodwall", Wall);
        Assert.True(StubGame.Place("woodwall", new Vector3(-3, 45, 2), 0));
        // Aims just above the first wall and right-clicks to remove it; after 1 s no placed piece
        // remains.
        GameCamera.instance.Look(Wall + Vector3.up);
        Host.Press(KeyCode.Mouse1);
        Host.Run(1);
        Assert.Empty(Host.Placed());
        // Counts item drops, wear fragments and objects named after the destruction effect's
        // clone.
        return (Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length,
            Object.FindObjectsByType<WearNTear.Fragment>(FindObjectsSortMode.None).Length,
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(g => g.name == "vfx_destroyed(Clone)"));
    }

    [Fact]
    public void Removed_or_collapsed_pieces_leave_no_drops_fragments_or_effects()
    {
        Host.World();
        Assert.Equal((0, 0, 0), RemoveAndCollapse());
        Host.World("Creative", ("3 - Player", "No drops", false), ("3 - Player", "No debris", false));
        // With No drops and No debris off, the same scene leaves 2 drops, 6 fragments and 2
        // effects.
        Assert.Equal((2, 6, 2), RemoveAndCollapse());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void A_hammer_is_given_once_a_world()
    {
        var p = Host.World();
        // A creative world hands out just the hammer.
        Assert.Equal(new[] { "Hammer" }, p.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name));
        p.GetInventory().GetAllItems().Clear();
        // After the inventory is emptied, a second of play gives no new hammer within the same
        // world.
        Host.Run(1);
        Assert.Empty(p.GetInventory().GetAllItems());
        p = Host.World("Creative", ("3 - Player", "Give a hammer", false));
        Assert.Empty(p.GetInventory().GetAllItems());
    }
}
