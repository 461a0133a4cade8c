// Stub-only (not a game class): the game's part of starting and leaving a world, and the host's
// look at it. Start makes the world's systems, runs WorldGenerator.Initialize, generates the zones
// around the centre and places the stations and spawners from the prefab data; every object the
// world makes is tracked and destroyed again by the next Start or ToMenu.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class StubWorld
{
	static readonly List<GameObject> Objects = new List<GameObject>();

	public static GameObject Track(GameObject go) { Objects.Add(go); return go; }

	public static Vector3 OnGround(Vector3 p)
	{
		if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
		return p;
	}

	public static void Start(string worldName)
	{
		Clear();
		var systems = Track(new GameObject("_World"));
		systems.AddComponent<ZNet>();
		systems.AddComponent<ZoneSystem>();
		systems.AddComponent<EnvMan>();
		systems.AddComponent<ClutterSystem>();
		systems.AddComponent<RandEventSystem>();
		int seed = 17;
		foreach (var c in worldName) seed = seed * 31 + c;
		WorldGenerator.Initialize(new World { m_name = worldName, m_seed = seed & 0xfffff });
		GenerateAround(Vector3.zero, 2);

		Get<Fireplace>(Place("fire_pit", -12, -12));
		var smelter = Place("smelter", -6, -12);
		Get<Smelter>(smelter).m_queued = 5;
		smelter.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 10f);
		var oven = Place("piece_oven", 0, -12);
		Get<CookingStation>(oven).Add("RawMeat");
		oven.GetComponent<CookingStation>().Add("RawMeat");
		oven.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
		Get<Fermenter>(Place("fermenter", 6, -12)).AddItem("MeadBaseTasty", "MeadTasty");
		Get<ShieldGenerator>(Place("piece_shieldgenerator", 12, -12));

		GameObject enemy = Prefab("Greydwarf"), animal = Prefab("Deer");
		var spawns = Get<SpawnSystem>(Place("SpawnSystem", 0, 40));
		spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = enemy });
		spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = animal });
		Get<CreatureSpawner>(Place("Spawner_Greydwarf", -25, 40)).m_creaturePrefab = enemy;
		var nest = Get<SpawnArea>(Place("Spawner_GreydwarfNest", 25, 40));
		nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = enemy });
		nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = animal });
	}

	// Leaves the world; the main menu runs its own background world.
	public static void ToMenu()
	{
		Clear();
		WorldGenerator.Initialize(new World { m_name = "menu", m_menu = true });
	}

	static void Clear()
	{
		foreach (var go in Objects)
			if (go != null) Object.Destroy(go);
		Objects.Clear();
	}

	static GameObject Prefab(string name) { return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null; }

	// The prefab's copy on the ground there, or a plain object with a network view if there is none.
	static GameObject Place(string name, float x, float z)
	{
		var prefab = Prefab(name);
		var pos = OnGround(new Vector3(x, 0f, z));
		if (prefab != null) return Track(Object.Instantiate(prefab, pos, Quaternion.identity));
		var go = Track(new GameObject(name));
		go.transform.position = pos;
		go.AddComponent<ZNetView>();
		return go;
	}

	static T Get<T>(GameObject go) where T : Component
	{
		var c = go.GetComponent<T>();
		return c != null ? c : go.AddComponent<T>();
	}

	public static void GenerateAround(Vector3 p, int radiusZones)
	{
		var zs = ZoneSystem.instance;
		if (zs == null) return;
		var id = ZoneSystem.GetZone(p);
		for (int x = -radiusZones; x <= radiusZones; x++)
			for (int y = -radiusZones; y <= radiusZones; y++)
				zs.GenerateZone(new Vector2s(id.x + x, id.y + y));
	}

	static string Name(GameObject go) { return go.name.Replace("(Clone)", "").Trim(); }

	// The host's `terrain X Z`: biome and height there, and what its zone got (generated now if new).
	public static string Terrain(float x, float z)
	{
		var zs = ZoneSystem.instance;
		var gen = WorldGenerator.instance;
		if (zs == null || gen == null) return "terrain: no world";
		var p = new Vector3(x, 0f, z);
		var id = ZoneSystem.GetZone(p);
		var c = zs.GenerateZone(id);
		return string.Format(CultureInfo.InvariantCulture, "terrain ({0}, {1}): {2}, height {3:0.0} m; zone {4}: vegetation {5}, locations {6}, grass {7}",
			x, z, gen.GetBiome(x, z), zs.GetGroundHeight(p), id, c.m_vegetation,
			c.m_locations.Count > 0 ? string.Join(" ", c.m_locations.ToArray()) : "none", c.m_grass);
	}

	// The host's `status`: time, weather, fog, a running event, the stations within 30 m, the
	// creatures, the items lying about and the debris of destroyed pieces.
	public static List<string> Status(Vector3 near)
	{
		var lines = new List<string>();
		var env = EnvMan.instance;
		if (env == null) { lines.Add("world: none"); return lines; }
		var f = env.GetDayFraction();
		var current = env.GetCurrentEnvironment();
		lines.Add(string.Format(CultureInfo.InvariantCulture, "time {0:00}:{1:00} ({2}), environment {3}{4}, fog {5:0.0000}",
			(int)(f * 24), (int)(f * 1440) % 60, env.IsDay() ? "day" : "night", current != null ? current.m_name : "none",
			env.m_forceEnv != "" ? " (forced)" : "", RenderSettings.fogDensity));
		var ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
		lines.Add("event: " + (ev != null ? ev.m_name : "none"));
		foreach (var s in Station.All)
			if (s.gameObject.activeInHierarchy && s.m_nview != null && (s.transform.position - near).magnitude < 30f)
				lines.Add(Name(s.gameObject) + ": " + s.Describe());
		var counts = new SortedDictionary<string, int>();
		foreach (var go in Objects)
			if (go != null && go.GetComponent<Character>() != null)
			{
				int n;
				counts.TryGetValue(Name(go), out n);
				counts[Name(go)] = n + 1;
			}
		var list = new List<string>();
		foreach (var kv in counts) list.Add(kv.Key + " " + kv.Value);
		lines.Add("creatures: " + (list.Count > 0 ? string.Join(", ", list.ToArray()) : "none"));
		var items = new SortedDictionary<string, int>();
		int fragments = 0;
		foreach (var go in Objects)
		{
			if (go == null) continue;
			if (go.GetComponent<WearNTear.Fragment>() != null) fragments++;
			var drop = go.GetComponent<ItemDrop>();
			if (drop == null) continue;
			var item = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
			int n;
			items.TryGetValue(item, out n);
			items[item] = n + drop.m_itemData.m_stack;
		}
		list.Clear();
		foreach (var kv in items) list.Add(kv.Key + " x" + kv.Value);
		lines.Add("lying about: " + (list.Count > 0 ? string.Join(", ", list.ToArray()) : "nothing"));
		WearNTear.s_effects.RemoveAll(e => e == null);
		lines.Add("debris: " + fragments + " fragments, " + WearNTear.s_effects.Count + " effects");
		return lines;
	}
}
