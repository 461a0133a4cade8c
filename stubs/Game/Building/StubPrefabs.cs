// Stand-in for the game's prefab data (stub-only StubPrefabs.Create): ObjectDB with the items
// and ZNetScene with every prefab, kept under a hidden (inactive) holder so that they never
// update. Each building piece has a box collider on the "piece" layer with its origin at the
// bottom middle, snap points at its corners or ends, a renderer, a Piece (category, costs,
// crafting station), a WearNTear with a material type and a ZNetView. The art is missing: every
// icon is a blank 64x64 sprite.
using System.Collections.Generic;
using UnityEngine;

public static class StubPrefabs
{
    static GameObject s_holder;
    static Texture2D s_blank;
    static readonly Dictionary<WearNTear.MaterialType, Material> s_materials = new Dictionary<WearNTear.MaterialType, Material>();
    static PieceTable s_hammerTable;

    // The piece families (WoodShapes' types and stone): material, item paid per size unit, one of an extra item, station.
    sealed class Family { public WearNTear.MaterialType Material; public string Item, Extra, Station; }

    static readonly Dictionary<string, Family> Families = new Dictionary<string, Family>
    {
        { "Wood", new Family { Material = WearNTear.MaterialType.Wood, Item = "Wood", Station = "piece_workbench" } },
        { "Log", new Family { Material = WearNTear.MaterialType.HardWood, Item = "RoundLog", Station = "piece_workbench" } },
        { "Darkwood", new Family { Material = WearNTear.MaterialType.Wood, Item = "Wood", Extra = "ElderBark", Station = "piece_workbench" } },
        { "Wood Iron", new Family { Material = WearNTear.MaterialType.Iron, Item = "RoundLog", Extra = "Iron", Station = "forge" } },
        { "Ashwood", new Family { Material = WearNTear.MaterialType.HardWood, Item = "FineWood", Station = "piece_workbench" } },
        { "Scalewood", new Family { Material = WearNTear.MaterialType.Wood, Item = "Wood", Extra = "FineWood", Station = "piece_workbench" } },
        { "Timber", new Family { Material = WearNTear.MaterialType.HardWood, Item = "FineWood", Station = "piece_workbench" } },
        { "Decorated Timber", new Family { Material = WearNTear.MaterialType.HardWood, Item = "FineWood", Extra = "Iron", Station = "piece_workbench" } },
        { "Stone", new Family { Material = WearNTear.MaterialType.Stone, Item = "Stone" } },
    };

    public static void Create()
    {
        // When both singletons already exist, Create returns at once, so a second call builds
        // nothing and the first prefabs stay.
        if (ZNetScene.instance != null && ObjectDB.instance != null) return;
        s_holder = new GameObject("_Prefabs");
        // The holder is inactive, so Unity defers Awake for every component added under it until a
        // copy is instantiated outside it; this keeps the prefabs themselves out of
        // Piece.s_allPieces and CraftingStation.m_allStations.
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        GameObject main = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(main);
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        s_blank = new Texture2D(64, 64) { name = "blank" };
        s_materials.Clear();

        // The effect prefabs are bare game objects, so spawning a place or destroy effect here
        // shows and plays nothing.
        ZNetScene.instance.AddPrefab(Prefab("vfx_Place_wood"));
        ZNetScene.instance.AddPrefab(Prefab("vfx_destroyed"));
        // The order is needed: Items must come before any cost is parsed, because costs look items
        // up in ObjectDB by name; the hammer table must exist before any piece, because each piece
        // adds itself to it; Stations must run before WoodPieces, because a piece's station is
        // fetched from ZNetScene; and the workbench is made before the forge that needs it.
        Items();
        s_hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Hammer();
        Stations();
        WoodPieces();
        Creatures();
        ZNetScene.instance.AddPrefab(Prefab("StartTemple"));
    }

    static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    static Sprite Icon(string name)
    {
        Sprite sprite = Sprite.Create(s_blank, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // === Items ===

    static void Items()
    {
        Item("Wood", "Wood", 2f, 50);
        Item("FineWood", "Fine wood", 2f, 50);
        Item("RoundLog", "Core wood", 2f, 50);
        Item("ElderBark", "Ancient bark", 2f, 50);
        Item("Stone", "Stone", 2f, 50);
        Item("Iron", "Iron", 1f, 30);
        Item("Coal", "Coal", 2f, 50);
        Item("CopperOre", "Copper ore", 10f, 30);
        Item("Copper", "Copper", 10f, 30);
        Item("RawMeat", "Boar meat", 1f, 20);
        Item("CookedMeat", "Cooked boar meat", 1f, 20);
        Item("BombDynamite", "Dynamite", 1f, 20).m_itemType = ItemDrop.ItemData.ItemType.Misc;
    }

    static ItemDrop.ItemData.SharedData Item(string name, string display, float weight, int stack)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { Icon(name) };
        drop.m_itemData.m_dropPrefab = go;
        // The key drops the leading $, so "$item_wood" localizes to "Wood".
        Localization.instance.m_translations[shared.m_name.Substring(1)] = display;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.AddPrefab(go);
        return shared;
    }

    static void Hammer()
    {
        ItemDrop.ItemData.SharedData hammer = Item("Hammer", "Hammer", 2f, 1);
        hammer.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        hammer.m_useDurability = true;
        hammer.m_maxDurability = 100f;
        hammer.m_useDurabilityDrain = 1f;
        hammer.m_buildPieces = s_hammerTable;
    }

    // === Building pieces ===

    // A building piece: box (size, centre), snap points, costs "Item:n Item:n".
    static GameObject Piece(string name, Piece.PieceCategory category, WearNTear.MaterialType material, string station, string costs, Vector3 size, Vector3 center, params Vector3[] snaps)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        go.AddComponent<MeshRenderer>().sharedMaterial = MaterialOf(material);
        foreach (Vector3 at in snaps)
        {
            GameObject snap = new GameObject("_snappoint");
            snap.tag = "snappoint";
            snap.transform.SetParent(go.transform, false);
            snap.transform.localPosition = at;
        }
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_icon = Icon(name);
        piece.m_category = category;
        piece.m_craftingStation = station != null ? ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>() : null;
        piece.m_placeEffect = Effect("vfx_Place_wood");
        List<Piece.Requirement> resources = new List<Piece.Requirement>();
        foreach (string cost in costs.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = cost.Split(':');
            resources.Add(new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(parts[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(parts[1]) });
        }
        piece.m_resources = resources.ToArray();
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_comOffset = center;
        wear.m_destroyedEffect = Effect("vfx_destroyed");
        ZNetScene.instance.AddPrefab(go);
        s_hammerTable.m_pieces.Add(go);
        return go;
    }

    static Material MaterialOf(WearNTear.MaterialType type)
    {
        // Every piece of one material type shares one material, so changing that material's colour
        // recolours all of them.
        if (!s_materials.TryGetValue(type, out Material material))
        {
            material = new Material(Shader.Find("Standard"));
            material.name = type.ToString();
            material.color = type == WearNTear.MaterialType.Stone ? Color.grey : type == WearNTear.MaterialType.Iron ? Color.black : new Color(0.6f, 0.4f, 0.2f);
            s_materials[type] = material;
        }
        return material;
    }

    static EffectList Effect(string name)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(name) } } };
    }

    // A piece of a wood type family, costing its item per size unit plus one of the extra item.
    static GameObject Wood(string family, string name, int units, Vector3 size, Vector3 center, params Vector3[] snaps)
    {
        Family f = Families[family];
        // Costs come from size here, while the game's prefabs each list their own costs. For
        // example, darkwood_beam has 2 units and gives "Wood:2 ElderBark:1", and stone_floor_2x2
        // has 2 units, tripled to "Stone:6".
        string costs = f.Item + ":" + (f.Material == WearNTear.MaterialType.Stone ? units * 3 : units) + (f.Extra != null ? " " + f.Extra + ":1" : "");
        return Piece(name, global::Piece.PieceCategory.BuildingWorkbench, f.Material, f.Station, costs, size, center, snaps);
    }

    static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

    // Shapes, origin at the bottom middle. A beam runs along x (along z when turned).
    static void Beam(string family, string name, float length, bool turned = false)
    {
        float h = length / 2f;
        if (turned) Wood(family, name, Mathf.CeilToInt(length), V(0.2f, 0.2f, length), V(0, 0.1f, 0), V(0, 0.1f, -h), V(0, 0.1f, h));
        else Wood(family, name, Mathf.CeilToInt(length), V(length, 0.2f, 0.2f), V(0, 0.1f, 0), V(-h, 0.1f, 0), V(h, 0.1f, 0));
    }

    static void Slanted(string family, string name, float rise)
    {
        Wood(family, name, 2, V(2, rise, 0.2f), V(0, rise / 2, 0), V(-1, 0, 0), V(1, rise, 0));
    }

    static void Pole(string family, string name, float length)
    {
        Wood(family, name, Mathf.CeilToInt(length), V(0.2f, length, 0.2f), V(0, length / 2, 0), V(0, 0, 0), V(0, length, 0));
    }

    static void Wall(string family, string name, float width, float height)
    {
        float w = width / 2f;
        Wood(family, name, Mathf.CeilToInt(width * height / 2f), V(width, height, 0.2f), V(0, height / 2, 0), V(-w, 0, 0), V(w, 0, 0), V(-w, height, 0), V(w, height, 0));
    }

    // A triangle wall, high on its right end (left when flipped); upside down it is full at the top.
    static void RoofWall(string family, string name, float rise, bool flipped, bool upsideDown)
    {
        float top = flipped ? -1 : 1;
        Vector3 c = V(0, rise / 2, 0), s = V(2, rise, 0.2f);
        if (upsideDown) Wood(family, name, 2, s, c, V(-1, rise, 0), V(1, rise, 0), V(top, 0, 0));
        else Wood(family, name, 2, s, c, V(-1, 0, 0), V(1, 0, 0), V(top, rise, 0));
    }

    static void Cross(string family, string name, float rise)
    {
        Wood(family, name, 2, V(2, rise, 0.2f), V(0, rise / 2, 0), V(-1, 0, 0), V(1, 0, 0), V(0, rise, 0));
    }

    // Roofs: 2 x 2 m, rising from the front edge to the back edge (corners and ridges alike).
    static void Roofs(string family, string prefix, string suffix, float rise)
    {
        Vector3 s = V(2, rise, 2), c = V(0, rise / 2, 0);
        Wood(family, prefix + "_roof" + suffix, 2, s, c, V(-1, 0, -1), V(1, 0, -1), V(-1, rise, 1), V(1, rise, 1));
        Wood(family, prefix + "_roof_icorner" + suffix, 2, s, c, V(-1, 0, -1), V(1, rise, -1), V(-1, rise, 1), V(1, rise, 1));
        Wood(family, prefix + "_roof_ocorner" + suffix, 2, s, c, V(-1, 0, -1), V(1, 0, -1), V(-1, 0, 1), V(1, rise, 1));
        Wood(family, prefix + "_roof_top" + suffix, 2, s, c, V(-1, 0, -1), V(1, 0, -1), V(-1, 0, 1), V(1, 0, 1), V(-1, rise, 0), V(1, rise, 0));
    }

    static void Floor(string family, string name, float width)
    {
        float w = width / 2f;
        Wood(family, name, Mathf.CeilToInt(width), V(width, 0.2f, width), V(0, 0.1f, 0), V(-w, 0.2f, -w), V(w, 0.2f, -w), V(-w, 0.2f, w), V(w, 0.2f, w));
    }

    // Every piece of the rows of DrabeDex.WoodShapes, and a few that have no twin of another type.
    static void WoodPieces()
    {
        Beam("Wood", "wood_beam_1", 1); Beam("Ashwood", "ashwood_beam_1m", 1);
        Beam("Wood", "wood_beam", 2); Beam("Log", "wood_wall_log", 2, true); Beam("Darkwood", "darkwood_beam", 2);
        Beam("Wood Iron", "woodiron_beam", 2); Beam("Ashwood", "ashwood_beam_2m", 2);
        Beam("Timber", "stave_beam_2m", 2); Beam("Decorated Timber", "stave_deco_beam_2m", 2);
        Beam("Log", "wood_wall_log_4x0.5", 4, true); Beam("Darkwood", "darkwood_beam4x4", 4); Beam("Timber", "stave_beam_4m", 4);
        float[] rises = { 1, 2, 4 };
        string[] angles = { "26", "45", "67" };
        for (int i = 0; i < 3; i++)
        {
            string a = "_" + angles[i];
            float r = rises[i];
            Slanted("Wood", "wood_beam" + a, r); Slanted("Log", "wood_log" + a, r); Slanted("Darkwood", "darkwood_beam" + a, r);
            Slanted("Wood Iron", "woodiron_beam" + a, r); Slanted("Ashwood", "ashwood_wall_beam" + a, r);
            Slanted("Timber", "stave_beam" + a, r); Slanted("Decorated Timber", "stave_deco_beam" + a, r);

            RoofWall("Wood", i == 0 ? "wood_wall_roof_a" : i == 1 ? "wood_wall_roof_45" : "wood_wall_roof_67_a", r, false, false);
            RoofWall("Ashwood", "ashwood_wall_roof" + a + (i == 2 ? "_a" : ""), r, false, false);
            RoofWall("Scalewood", "scale_wall_roof" + a, r, false, false);
            RoofWall("Scalewood", "scale_wall_roof" + a + "_flipped", r, true, false);
            RoofWall("Wood", i == 0 ? "wood_wall_roof_upsidedown" : "wood_wall_roof" + a + "_upsidedown", r, false, true);
            RoofWall("Ashwood", "ashwood_wall_roof" + a + "_upsidedown", r, false, true);
            RoofWall("Scalewood", "scale_wall_roof" + a + "_upsidedown", r, false, true);
            RoofWall("Scalewood", "scale_wall_roof" + a + "_upsidedown_flipped", r, true, true);

            Cross("Wood", i == 0 ? "wood_wall_roof_top" : "wood_wall_roof_top" + a, r);
            Cross("Ashwood", "ashwood_wall_cross" + a, r); Cross("Timber", "stave_wall_cross" + a, r);

            Roofs("Wood", "wood", i == 0 ? "" : a, r); Roofs("Darkwood", "darkwood", i == 0 ? "" : a, r);
        }
        Pole("Wood", "wood_pole", 1); Pole("Ashwood", "ashwood_pole_1m", 1);
        Pole("Wood", "wood_pole2", 2); Pole("Log", "wood_pole_log", 2); Pole("Darkwood", "darkwood_pole", 2);
        Pole("Wood Iron", "woodiron_pole", 2); Pole("Ashwood", "ashwood_pole_2m", 2);
        Pole("Timber", "stave_pole_2m", 2); Pole("Decorated Timber", "stave_deco_pole_2m", 2);
        Pole("Log", "wood_pole_log_4", 4); Pole("Darkwood", "darkwood_pole4", 4); Pole("Timber", "stave_pole_4m", 4);

        Wall("Wood", "woodwall", 2, 2); Wall("Ashwood", "ashwood_wall_2x2", 2, 2); Wall("Ashwood", "ashwood_decowall_2x2", 2, 2);
        Wall("Scalewood", "scale_wall_2x2", 2, 2); Wall("Timber", "stave_wall_2x2", 2, 2); Wall("Decorated Timber", "stave_deco_wall_2x2", 2, 2);
        Wall("Wood", "wood_wall_half", 2, 1); Wall("Ashwood", "ashwood_halfwall_1x2", 2, 1); Wall("Scalewood", "scale_halfwall_1x2", 2, 1);
        Wall("Wood", "wood_wall_quarter", 1, 1); Wall("Ashwood", "ashwood_quarterwall_1x1", 1, 1); Wall("Scalewood", "scale_quarterwall_1x1", 1, 1);
        Wall("Wood", "wood_door", 2, 2); Wall("Ashwood", "ashwood_door", 2, 2);
        Wall("Darkwood", "darkwood_arch", 2, 2); Wall("Ashwood", "ashwood_arch_big", 2, 2);
        Wall("Darkwood", "darkwood_decowall", 2, 2); Wall("Ashwood", "ashwood_decowall_divider", 2, 2);

        Floor("Wood", "wood_floor", 2); Floor("Ashwood", "ashwood_floor_2x2", 2); Floor("Ashwood", "ashwood_deco_floor", 2);
        Floor("Wood", "wood_floor_1x1", 1); Floor("Ashwood", "ashwood_floor_1x1", 1);

        // No twin in another type: Wood Swap leaves these as they are.
        Wood("Wood", "wood_stair", 4, V(2, 2, 2), V(0, 1, 0), V(-1, 0, -1), V(1, 0, -1), V(-1, 2, 1), V(1, 2, 1));
        // Stone pieces get no crafting station here, so none is needed in range, while the game's
        // stone walls and floors need a stonecutter.
        Wall("Stone", "stone_wall_2x1", 2, 1);
        Floor("Stone", "stone_floor_2x2", 2);
    }

    // === Stations, chest, table ===

    static void Stations()
    {
        Station("piece_workbench", "$piece_workbench", "Workbench", null, "Wood:10");
        Station("forge", "$piece_forge", "Forge", "piece_workbench", "Stone:4 Coal:4 Wood:10 Copper:6");
        GameObject chest = Piece("piece_chest_wood", global::Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood, "piece_workbench", "Wood:10", V(1.5f, 1, 1), V(0, 0.5f, 0), V(-0.75f, 0, -0.5f), V(0.75f, 0, -0.5f));
        chest.AddComponent<Container>().m_name = "$piece_chestwood";
        Localization.instance.m_translations["piece_chestwood"] = "Chest";
        // A piece's name is "$piece_" put before the prefab name, which gives
        // "$piece_piece_chest_wood" here, so this key makes the chest's piece name read "Chest" as
        // well.
        Localization.instance.m_translations["piece_piece_chest_wood"] = "Chest";
        Thing("piece_cartographytable", global::Piece.PieceCategory.Crafting, "Wood:10 FineWood:2 Copper:2", "Cartography table");
        Thing("fire_pit", global::Piece.PieceCategory.Misc, "Stone:5 Wood:2", "Campfire", null, WearNTear.MaterialType.Stone).AddComponent<Fireplace>();
        // The smelter costs coal here, while the game's smelter costs surtling cores.
        Thing("smelter", global::Piece.PieceCategory.Crafting, "Stone:20 Coal:5", "Smelter", "piece_workbench", WearNTear.MaterialType.Stone).AddComponent<Smelter>();
        Thing("piece_oven", global::Piece.PieceCategory.Crafting, "Stone:15 Iron:4", "Stone oven", "forge", WearNTear.MaterialType.Stone).AddComponent<CookingStation>();
        Thing("fermenter", global::Piece.PieceCategory.Crafting, "FineWood:30 Copper:5", "Fermenter", "forge").AddComponent<Fermenter>();
        Thing("piece_shieldgenerator", global::Piece.PieceCategory.Misc, "Iron:10 Copper:5", "Shield generator", "forge", WearNTear.MaterialType.Iron).AddComponent<ShieldGenerator>();
    }

    // A 1 m box piece that needs no support, with its display name.
    static GameObject Thing(string name, Piece.PieceCategory category, string costs, string display, string station = "piece_workbench", WearNTear.MaterialType material = WearNTear.MaterialType.Wood)
    {
        GameObject go = Piece(name, category, material, station, costs, V(1, 1, 1), V(0, 0.5f, 0), V(-0.5f, 0, -0.5f), V(0.5f, 0, -0.5f), V(-0.5f, 0, 0.5f), V(0.5f, 0, 0.5f));
        go.GetComponent<WearNTear>().m_noSupportWear = false;
        Localization.instance.m_translations["piece_" + name] = display;
        return go;
    }

    static void Station(string name, string token, string display, string station, string costs)
    {
        GameObject go = Thing(name, global::Piece.PieceCategory.Crafting, costs, display, station);
        go.AddComponent<CraftingStation>().m_name = token;
        Localization.instance.m_translations[token.Substring(1)] = display;
    }

    // === Creatures ===

    static void Creatures()
    {
        Creature("Greydwarf", Character.Faction.ForestMonsters);
        Creature("Deer", Character.Faction.AnimalsVeg);
    }

    static void Creature(string name, Character.Faction faction)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Character>().m_faction = faction;
        ZNetScene.instance.AddPrefab(go);
    }
}
