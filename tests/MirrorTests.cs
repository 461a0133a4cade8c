/*
 * Covers mirror building, iron cores inside timber beams and the stability meter. The hammer is
 * driven through BuildInput and Host; tests then count player-placed pieces at exact positions or
 * read HUD lines from StubGame.Show. Mirror lines live in the static NorroVia.Mirror.Lines and
 * outlive a world, so MirrorTests clears both slots in Dispose after each test.
 * MirrorGeometryTests calls the line maths, Reflect and SameSpot directly, using the prefabs a
 * started world provides.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The mirror mode, the iron cores inside timber and the stability meter: what each does while
// the player builds.
static class BuildInput
{
    /// <summary>
    /// Steps one frame after aiming, so that the plug-in sees the new aim before any key press.
    /// </summary>
    public static void Look(float x, float y, float z)
    {
        GameCamera.instance.Look(new Vector3(x, y, z));
        EngineLoop.Step(Host.Step);
    }

    /// <summary>
    /// The modifier is held only around the single frame of the key press.
    /// </summary>
    public static void Key(KeyCode key, KeyCode modifier = KeyCode.None)
    {
        Input.Hold(modifier, true);
        Host.Press(key);
        Input.Hold(modifier, false);
    }

    /// <summary>
    /// Counts only player-placed pieces of that prefab within 1 cm of the point.
    /// </summary>
    public static int Count(string prefab, float x, float y, float z) =>
        Host.Placed().Count(p => Utils.GetPrefabName(p.gameObject) == prefab && Vector3.Distance(p.transform.position, new Vector3(x, y, z)) < 0.01f);
}

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test starts
/// without mirror lines.
/// </summary>
public class MirrorTests : IDisposable
{
    // The lines outlive a world: none is left for other tests.
    public void Dispose() { NorroVia.Mirror.Lines[0] = NorroVia.Mirror.Lines[1] = null; }

    // A line along z through x = 0 (or, with the second line key, along x through z = 0).
    static void Line(KeyCode key, KeyCode modifier, bool second = false)
    {
        // A piece is selected so that the hammer is out when the points are set.
        StubGame.Select("woodwall");
        // The second line runs through (4, 36, 0) and (8, 36, 0), along x through z = 0. The first
        // runs through (0, 36, 3) and (0, 36, 8), along z through x = 0.
        if (second) { BuildInput.Look(4, 36, 0); BuildInput.Key(key, modifier); BuildInput.Look(8, 36, 0); }
        else { BuildInput.Look(0, 36, 3); BuildInput.Key(key, modifier); BuildInput.Look(0, 36, 8); }
        BuildInput.Key(key, modifier);
    }

    [Fact]
    public void With_a_line_set_by_the_line_key_placing_and_removing_is_mirrored_until_the_clear_key()
    {
        // The line key is rebound to M; the other tests use the default N.
        Host.World("Creative", ("5 - Mirror", "Line key", new KeyboardShortcut(KeyCode.M)));
        StubGame.Select("woodwall");
        BuildInput.Look(0, 36, 3);
        BuildInput.Key(KeyCode.M);
        Assert.StartsWith("Mirror line: first point set. Now M on the second point", Host.LastMessage);
        BuildInput.Look(0, 36, 8);
        BuildInput.Key(KeyCode.M);
        Assert.StartsWith("Mirror line set: placing and removing is mirrored.", Host.LastMessage);
        // A wall at x 3 gets its image at x -3 across the line x = 0.
        Host.Place("woodwall", new Vector3(3, 36, 4));
        Assert.Equal(1, BuildInput.Count("woodwall", -3, 36, 4));
        BuildInput.Look(3, 37, 4);
        // Removing the original also removes its image, leaving no placed piece.
        Host.Press(KeyCode.Mouse1);
        Assert.Empty(Host.Placed());
        // Ctrl+N clears the lines, after which a placement stays single.
        BuildInput.Key(KeyCode.N, KeyCode.LeftControl);
        Assert.Equal("Mirror lines removed", Host.LastMessage);
        Host.Place("woodwall", new Vector3(3, 36, 4));
        Assert.Single(Host.Placed());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void The_line_key_on_a_piece_sets_the_line_through_its_middle_or_along_the_edge_nearer_the_aim()
    {
        Host.World("Creative");
        Host.Place("woodwall", new Vector3(3, 36, 4));
        StubGame.Select("woodwall");
        BuildInput.Look(3, 37, 4);
        // N aimed at the middle of the wall at x 3 sets the line through x 3, so a wall at x 5 is
        // mirrored to x 1.
        BuildInput.Key(KeyCode.N);
        Assert.StartsWith("Mirror line set through the middle of the Woodwall.", Host.LastMessage);
        Host.Place("woodwall", new Vector3(5, 36, 4));
        Assert.Equal(1, BuildInput.Count("woodwall", 1, 36, 4));
        // Aiming 0.9 m from the middle, nearer an edge, sets the line along that edge, with its
        // origin at x 4.
        BuildInput.Look(3.9f, 37, 4);
        BuildInput.Key(KeyCode.N);
        Assert.StartsWith("Mirror line set along the edge of the Woodwall.", Host.LastMessage);
        Assert.Equal(4, NorroVia.Mirror.Lines[0].Origin.x, 3);
        // A second point within 0.2 m of the first is refused; the first stays set.
        BuildInput.Look(0, 36, 3);
        // Alt+N sets points of the second line. A point 0.1 m from the first is refused, and a
        // point at (6, 36, 3) completes a line whose origin lies at z 3.
        BuildInput.Key(KeyCode.N, KeyCode.LeftAlt);
        BuildInput.Look(0, 36, 3.1f);
        BuildInput.Key(KeyCode.N, KeyCode.LeftAlt);
        Assert.Equal("The second point is too close to the first", Host.LastMessage);
        BuildInput.Look(6, 36, 3);
        BuildInput.Key(KeyCode.N, KeyCode.LeftAlt);
        Assert.Equal(3, NorroVia.Mirror.Lines[1].Origin.z, 3);
    }

    [Fact]
    public void The_lines_are_drawn_while_the_hammer_is_out_and_hidden_when_it_is_put_away()
    {
        Host.World("Creative");
        Line(KeyCode.N, KeyCode.None);
        EngineLoop.Step(Host.Step);
        // The line is drawn at 36.05 m, reaching 150 m either way from the first point (3 - 150 =
        // -147 and 3 + 150 = 153), with an upright mark from 36 m to 66 m at that point.
        Assert.Equal(new[] { "line: (0.00, 36.05, -147.00) to (0.00, 36.05, 153.00)", "line: (0.00, 36.00, 3.00) to (0.00, 66.00, 3.00)" },
            StubGame.Show().Where(l => l.StartsWith("line:")));
        // After R no line is drawn; selecting a piece again brings both back.
        Host.Press(KeyCode.R);
        EngineLoop.Step(Host.Step);
        Assert.DoesNotContain(StubGame.Show(), l => l.StartsWith("line:"));
        StubGame.Select("woodwall");
        EngineLoop.Step(Host.Step);
        Assert.Equal(2, StubGame.Show().Count(l => l.StartsWith("line:")));
    }

    [Fact]
    public void Two_lines_fill_the_four_quarters_once_each_and_with_the_setting_off_nothing_is_mirrored()
    {
        Host.World("Creative");
        Line(KeyCode.N, KeyCode.None);
        Line(KeyCode.N, KeyCode.LeftAlt, second: true);
        Assert.Contains("Both lines: every piece goes into all four quarters.", Host.LastMessage);
        Host.Place("woodwall", new Vector3(3, 36, 4));
        // The wall at (3, 4) appears once in each quarter, including its images at (-3, 4), (3,
        // -4) and (-3, -4).
        foreach (var (x, z) in new[] { (3, 4), (-3, 4), (3, -4), (-3, -4) }) Assert.Equal(1, BuildInput.Count("woodwall", x, 36, z));
        // On the first line: itself and one image across the second line, not two.
        Host.Place("woodwall", new Vector3(0, 36, 6), 90);
        // 6 = the earlier 4, plus this wall and its one image across z = 0.
        Assert.Equal(6, Host.Placed().Count);
        // Where each image would go the same piece already stands.
        Host.Place("woodwall", new Vector3(-3, 36, -4));
        // 7: only the clicked wall is added, since its images already stand.
        Assert.Equal(7, Host.Placed().Count);
        // With Mirror building off, a placement adds one piece only.
        Host.Setting("5 - Mirror", "Mirror building").BoxedValue = false;
        Host.Place("woodwall", new Vector3(6, 36, 9));
        Assert.Equal(8, Host.Placed().Count);
    }

    [Fact]
    public void The_building_key_copies_the_aimed_side_across_the_line_clearing_what_stood_there()
    {
        // Iron inside timber is on, so the stave beam gets an iron core.
        Host.World("Creative", ("3 - Player", "Iron inside timber", true));
        Host.Place("woodwall", new Vector3(3, 36, 4));
        Host.Place("woodwall", new Vector3(5, 36, 4));
        Host.Place("stave_beam_2m", new Vector3(3, 38, 4));
        // The beam at x -4 stands on the side the copy will fill, and it is cleared first.
        Host.Place("wood_beam", new Vector3(-4, 36, 4), 90);
        StubGame.Select("woodwall");
        BuildInput.Look(3, 37, 4);
        BuildInput.Key(KeyCode.N, KeyCode.LeftShift);
        // Shift+N without a line only gives a hint.
        Assert.Equal("Set a mirror line first: N on two points", Host.LastMessage);
        Line(KeyCode.N, KeyCode.None);
        BuildInput.Look(3, 37, 4);
        BuildInput.Key(KeyCode.N, KeyCode.LeftShift);
        Host.Run(0.5f);
        // 4 copied: two walls, the stave beam and its core. With 1 cleared, the count goes from 5
        // to 5 - 1 + 4 = 8.
        Assert.Equal("Copied 4 pieces to the other side (cleared 1 there first; 4 in the building)", Host.LastMessage);
        Assert.Equal(1, BuildInput.Count("woodwall", -3, 36, 4));
        Assert.Equal(1, BuildInput.Count("woodwall", -5, 36, 4));
        // The beam's core is copied with it, and the copied beam gets no second one.
        Assert.Equal(1, BuildInput.Count("woodiron_beam", -3, 38, 4));
        Assert.Equal(1, BuildInput.Count("woodiron_beam", 3, 38, 4));
        Assert.Equal(8, Host.Placed().Count);
        // Clearing the lines while a copy runs leaves it whole.
        for (int k = 1; k <= 40; k++) Host.Place("woodwall", new Vector3(5, 36, 4 + 0.2f * k));
        BuildInput.Look(3, 37, 4);
        BuildInput.Key(KeyCode.N, KeyCode.LeftShift);
        BuildInput.Key(KeyCode.N, KeyCode.LeftControl);
        Host.Run(0.5f);
        // The last wall, at z 4 + 0.2 × 40 = 12, is still copied to x -5.
        Assert.Equal(1, BuildInput.Count("woodwall", -5, 36, 12));
        Assert.Empty(EngineLoop.Errors);
    }
}

// The mirror's geometry against the stand-in's prefabs and their snap points.
public class MirrorGeometryTests
{
    /// <summary>
    /// A line through x = 1 with a normal along +x, so it runs along z.
    /// </summary>
    static readonly NorroVia.Mirror.Line AlongZ = new NorroVia.Mirror.Line { Origin = new Vector3(1, 0, 0), Normal = Vector3.right };

    [Fact]
    public void A_line_reflects_points_across_itself_and_directions_without_its_origin()
    {
        // Side is the signed distance from the line: 3 - 1 = 2.
        Assert.Equal(2f, AlongZ.Side(new Vector3(3, 1, 2)));
        // Pos reflects across x = 1: 2 × 1 - 3 = -1, with y and z kept.
        Assert.Equal(new Vector3(-1, 1, 2), AlongZ.Pos(new Vector3(3, 1, 2)));
        // Dir flips only the normal part and ignores the origin: (1, 0, 1) becomes (-1, 0, 1).
        Assert.Equal(new Vector3(-1, 0, 1), AlongZ.Dir(new Vector3(1, 0, 1)));
    }

    // PlanFor's choice: a left-right symmetric piece stays itself, an asymmetric one becomes its
    // mirror twin, or else is turned by its best symmetry (front-back, diagonal). Either way the
    // image's snap points lie where the source's snap points are mirrored to.
    [Theory]
    [InlineData("woodwall", 30f, "woodwall")]
    [InlineData("scale_wall_roof_26", 45f, "scale_wall_roof_26_flipped")]
    [InlineData("wood_beam_26", 30f, "wood_beam_26")]
    [InlineData("wood_roof_icorner", 90f, "wood_roof_icorner")]
    public void Reflect_puts_the_piece_PlanFor_chooses_on_the_mirrored_snap_points(string prefab, float yaw, string image)
    {
        // A world is started so that the prefabs and their snap points can be looked up.
        Host.World("Creative");
        var source = new NorroVia.Mirror.Placement { Name = prefab, Pos = new Vector3(3, 36, 4), Rot = Quaternion.Euler(0, yaw, 0) };
        var mirrored = NorroVia.Mirror.Reflect(source, AlongZ);
        Assert.Equal(image, mirrored.Name);
        // Every snap point of the image must lie within 1 cm of a mirrored snap point of the
        // source.
        var want = Snaps(source).Select(AlongZ.Pos).ToList();
        foreach (var point in Snaps(mirrored)) Assert.Contains(want, w => Vector3.Distance(w, point) < 0.01f);
    }

    /// <summary>
    /// Snap points in world space: the placement's position plus its rotation applied to each local
    /// point.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Vector3> Snaps(NorroVia.Mirror.Placement p) =>
        NorroVia.Mirror.SnapsOf(NorroVia.Tools.PieceOf(p.Name)).Select(s => p.Pos + p.Rot * s);

    [Fact]
    public void SameSpot_takes_a_turn_onto_the_same_snap_points_but_not_another_turn_or_5_cm_off()
    {
        Host.World("Creative");
        Vector3 at = new Vector3(3, 36, 4);
        // A woodwall turned 180° covers the same snap points, a wood_beam_26 turned 180° does not,
        // and a woodwall 5 cm off does not either.
        Assert.True(NorroVia.Mirror.SameSpot("woodwall", at, Quaternion.identity, at, Quaternion.Euler(0, 180, 0)));
        Assert.False(NorroVia.Mirror.SameSpot("wood_beam_26", at, Quaternion.identity, at, Quaternion.Euler(0, 180, 0)));
        Assert.False(NorroVia.Mirror.SameSpot("woodwall", at, Quaternion.identity, at + new Vector3(0.05f, 0, 0), Quaternion.identity));
    }
}

public class IronCoreTests
{
    [Fact]
    public void A_timber_beam_gets_its_wood_iron_twin_inside_and_takes_it_along_when_removed()
    {
        Host.World("Creative", ("3 - Player", "Iron inside timber", true));
        Host.Place("stave_beam_2m", new Vector3(2, 36, 2));
        // The core is placed at the beam's own position.
        Assert.Equal(1, BuildInput.Count("woodiron_beam", 2, 36, 2));
        StubGame.Select("woodwall");
        BuildInput.Look(2, 36.1f, 2);
        // Removing the beam takes its core along, so no placed piece remains.
        Host.Press(KeyCode.Mouse1);
        Assert.Empty(Host.Placed());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void A_4_m_beam_gets_two_2_m_cores_end_to_end_a_timber_wall_none_and_none_with_the_setting_off()
    {
        Host.World("Creative", ("3 - Player", "Iron inside timber", true));
        // A 4 m beam at z 5, turned 90°, gets two 2 m cores centred at z 4 and z 6, end to end.
        Host.Place("stave_beam_4m", new Vector3(0, 36, 5), 90);
        Assert.Equal(1, BuildInput.Count("woodiron_beam", 0, 36, 4));
        Assert.Equal(1, BuildInput.Count("woodiron_beam", 0, 36, 6));
        Host.Place("stave_wall_2x2", new Vector3(-4, 36, 2));
        // 4 = the beam, its two cores and the wall; the timber wall gets no core.
        Assert.Equal(4, Host.Placed().Count);
        // Iron inside timber is off by default, so a beam stays alone.
        Host.World("Creative");
        Host.Place("stave_beam_2m", new Vector3(2, 36, 2));
        Assert.Single(Host.Placed());
    }
}

public class StabilityMeterTests
{
    // The meter's line under the crosshair while the hammer is out and aimed there; null if none.
    static string Meter(float x, float y, float z)
    {
        StubGame.Select("woodwall");
        BuildInput.Look(x, y, z);
        Host.Run(0.1f);
        // Takes the first of the meter's possible lines from the HUD, or null if none is shown.
        return StubGame.Show().FirstOrDefault(l => l.StartsWith("Stability") || l == "Will collapse" || l == "Unsupported" || l == "Needs no support");
    }

    [Fact]
    public void The_piece_aimed_at_with_the_hammer_shows_its_stability_and_none_with_building_stability_off()
    {
        Host.World("Creative", ("3 - Player", "Stability meter numbers", true));
        Host.Place("woodwall", new Vector3(0, 36, 3));
        Host.Place("piece_workbench", new Vector3(3, 36, 3));
        // With numbers on, the wall reads 100% with its values and the 10 it needs.
        Assert.Equal("Stability 100% (100/100, needs 10)", Meter(0, 37, 3));
        // The workbench needs no support, and an empty spot shows no line.
        Assert.Equal("Needs no support", Meter(3, 36.5f, 3));
        Assert.Null(Meter(-3, 36, 6));
        // Building Tweaks' own meter, switched on, shows instead.
        var tweaks = new GameObject("tweaks").AddComponent<FakeBuildingTweaks>();
        BepInEx.Bootstrap.Chainloader.PluginInfos["test.buildingtweaks"] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin("test.buildingtweaks", "Building Tweaks", "1.0"), Instance = tweaks };
        tweaks.StabilityMeter.Value = true;
        try { Assert.Null(Meter(0, 37, 3)); }
        finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("test.buildingtweaks"); UnityEngine.Object.DestroyImmediate(tweaks.gameObject); }
        // With Building stability off, no meter line is shown either.
        Host.World("Creative", ("3 - Player", "Building stability", false));
        Host.Place("woodwall", new Vector3(0, 36, 3));
        Assert.Null(Meter(0, 37, 3));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void A_beam_too_far_out_shows_Will_collapse_before_the_game_brings_it_down()
    {
        Host.World("Creative");
        // Six 2 m beams out from the top of a wall: each loses support; the sixth falls below the least.
        Host.Place("woodwall", new Vector3(0, 36, 2));
        // Beams at x 2 to 12, each 2 m further out at 37.8 m from the top of the wall.
        for (int i = 1; i <= 6; i++) Host.Place("wood_beam", new Vector3(2 * i, 37.8f, 2));
        // The sixth beam reads "Will collapse", the fifth 4% and the first 61%.
        Assert.Equal("Will collapse", Meter(12, 37.9f, 2));
        Assert.Equal("Stability 4%", Meter(10, 37.9f, 2));
        Assert.Equal("Stability 61%", Meter(2, 37.9f, 2));
        Assert.Equal(7, Host.Placed().Count);
        // Within 2 s the game takes down the sixth beam: 7 pieces become 6, with none left at x
        // 12.
        Host.Run(2f);
        Assert.Equal(6, Host.Placed().Count);
        Assert.Equal(0, BuildInput.Count("wood_beam", 12, 37.8f, 2));
    }
}
