using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SchematicTests
{
    static string Folder => Path.Combine(Paths.ConfigPath, "NorroVia", "Schematics");
    static string File_(string name) => Path.Combine(Folder, name);

    // A creative world with no schematics saved and a small building: two walls and a beam across
    // the top of the right one.
    static List<Piece> Building()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Host.World("Creative");
        return new List<Piece> { Host.Place("woodwall", new Vector3(2, 36, 2)), Host.Place("woodwall", new Vector3(4, 36, 2)),
            Host.Place("wood_beam", new Vector3(4.5f, 38, 2), 90) };
    }

    // Save Schematic clicked on the building, and the name typed into the game's text box.
    static void Save(string name)
    {
        Host.Use("Save Schematic", new Vector3(2, 37, 2));
        TextInput.instance.Submit(name);
        Host.Run(0.1f);
    }

    static void Press(string label)
    {
        Hud.instance.m_rootObject.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>()?.text == label).onClick.Invoke();
        Host.Run(0.5f);
    }

    // The Schematics tool's list (the library key held while clicking), then the button.
    static void List(string button)
    {
        Input.Hold(KeyCode.LeftShift, true);
        Host.Use("Schematics", new Vector3(0, 36, -8));
        Input.Hold(KeyCode.LeftShift, false);
        if (button != null) Press(button);
    }

    // A click with the Schematics tool at that spot; the pieces it added.
    static List<Piece> Click(Vector3 at)
    {
        var before = Host.Placed();
        Host.Use("Schematics", at);
        return Host.Placed().Except(before).ToList();
    }

    static bool Has(List<Piece> pieces, string prefab, Vector3 at, Quaternion? rot = null) => pieces.Any(p => Utils.GetPrefabName(p.gameObject) == prefab
        && Vector3.Distance(p.transform.position, at) < 0.01f && (rot == null || Quaternion.Angle(p.transform.rotation, rot.Value) < 0.5f));

    [Fact]
    public void A_saved_building_pastes_back_as_the_same_pieces_a_taken_name_is_numbered_and_a_blank_one_saves_nothing()
    {
        var built = Building();
        Save("Hut");
        Assert.Equal("Saved schematic Hut: 3 pieces", Host.LastMessage);
        Assert.True(File.Exists(File_("Hut.png")));
        Save("Hut");
        Assert.Equal("Saved schematic Hut 2: 3 pieces", Host.LastMessage);
        Save("   ");
        Assert.Equal("Saved schematic Hut 2: 3 pieces", Host.LastMessage);
        Assert.Equal(new[] { "Hut 2.schematic", "Hut 2.png", "Hut.schematic", "Hut.png" }.OrderBy(f => f),
            Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(f => f));
        // Read back: pasted 10 m further on, every piece stands there the same way round.
        List("Place");
        var pasted = Click(new Vector3(3, 36, 12));
        Assert.Equal(3, pasted.Count);
        foreach (var p in built)
            Assert.True(Has(pasted, Utils.GetPrefabName(p.gameObject), p.transform.position + new Vector3(0, 0, 10), p.transform.rotation), p.name);
        Assert.Equal("Pasted Hut: 3 pieces", Host.LastMessage);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void Pasting_again_on_the_same_spot_places_nothing_new_and_a_prefab_the_game_lacks_is_left_out_and_named()
    {
        Building();
        Save("Hut");
        File.AppendAllText(File_("Hut.schematic"), "modded_pillar;0;0;0;0;0;0;1\nmodded_pillar;0;1;0;0;0;0;1\n");
        List("Place");
        var at = new Vector3(3, 36, 12);
        Assert.Equal(3, Click(at).Count);
        Assert.Equal("Pasted Hut: 3 pieces (2 left out, from mods not installed: modded_pillar)", Host.LastMessage);
        Assert.Empty(Click(at));
        Assert.Equal("Pasted Hut: 0 pieces (3 already there; 2 left out, from mods not installed: modded_pillar)", Host.LastMessage);
        Assert.Contains(Host.Log, l => l.Contains("Schematic Hut: left out modded_pillar x2"));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void The_list_pastes_a_mirror_image_undoes_the_paste_and_deletes_after_Sure()
    {
        Building();
        Save("Hut");
        // Mirrored across the middle: the beam on the right wall ends up on the left one.
        List("Mirrored");
        var pasted = Click(new Vector3(3, 36, 12));
        Assert.Equal(3, pasted.Count);
        Assert.True(Has(pasted, "wood_beam", new Vector3(1.5f, 38, 12)));
        Assert.True(Has(pasted, "woodwall", new Vector3(2, 36, 12)));
        List("Undo paste");
        Assert.All(pasted, p => Assert.True(p == null));
        Assert.Equal(3, Host.Placed().Count);
        List("Delete");
        Assert.True(File.Exists(File_("Hut.schematic")));
        Press("Sure?");
        Assert.False(File.Exists(File_("Hut.schematic")) || File.Exists(File_("Hut.png")));
        Assert.Contains("None saved yet", StubGame.Show().First(l => l.StartsWith("Schematics")));
        Assert.Empty(EngineLoop.Errors);
    }
}
