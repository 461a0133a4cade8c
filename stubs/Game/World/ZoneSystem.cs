// Stand-in for the game's ZoneSystem (64 m zones generated on demand: vegetation, locations and
// terrain colliders), its LocationInstance/ZoneLocation, GlobalKeys, and the ClutterSystem (grass).
// Vegetation and grass are counted per zone, not made as objects; locations are made from their
// prefab when the prefab data has one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoBuildCost }

public class ZoneLocation
{
	public string m_prefabName;
}

public class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;
	public const float c_ZoneSize = 64f;
	public float m_waterLevel = 30f;
	public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
	public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
	// Stub-only: what each generated zone got.
	public Dictionary<Vector2s, ZoneContent> m_generated = new Dictionary<Vector2s, ZoneContent>();

	public struct LocationInstance
	{
		public ZoneLocation m_location;
		public Vector3 m_position;
		public bool m_placed;
	}

	public class ZoneContent { public int m_vegetation, m_grass; public List<string> m_locations = new List<string>(); }

	static readonly string[] LocationNames = { "Runestone", "Ruin", "Crypt", "TrollCave" };

	void Awake() { instance = this; }
	void OnDestroy() { if (instance == this) instance = null; }

	// Generates the zones around the local player, as the game does where he goes.
	void Update()
	{
		var p = Player.m_localPlayer;
		if (p != null) StubWorld.GenerateAround(p.transform.position, 1);
	}

	public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key); }

	public float GetGroundHeight(Vector3 p)
	{
		return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel;
	}

	public bool GetGroundHeight(Vector3 p, out float height)
	{
		height = GetGroundHeight(p);
		return WorldGenerator.instance != null;
	}

	public static Vector2s GetZone(Vector3 p)
	{
		return new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2) / c_ZoneSize));
	}

	public static Vector3 GetZonePos(Vector2s id) { return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize); }

	// Stub-only: generates a zone once: terrain, vegetation, its pending location, grass.
	public ZoneContent GenerateZone(Vector2s zoneID)
	{
		ZoneContent content;
		if (m_generated.TryGetValue(zoneID, out content)) return content;
		m_generated[zoneID] = content = new ZoneContent();
		var center = GetZonePos(zoneID);
		center.y = GetGroundHeight(center);
		// The ground as 16 m tiles, each 10 m thick with its top at the height of its middle.
		var ground = StubWorld.Track(new GameObject("Terrain " + zoneID));
		ground.layer = LayerMask.NameToLayer("terrain");
		ground.transform.position = GetZonePos(zoneID);
		for (int i = 0; i < 16; i++)
		{
			var tile = ground.AddComponent<BoxCollider>();
			var local = new Vector3((i % 4) * 16f - 24f, 0f, (i / 4) * 16f - 24f);
			local.y = GetGroundHeight(ground.transform.position + local) - 5f;
			tile.center = local;
			tile.size = new Vector3(16f, 10f, 16f);
		}
		PlaceVegetation(zoneID, center);
		AddPendingLocation(zoneID);
		PlaceLocations(zoneID);
		var clutter = ClutterSystem.instance;
		if (clutter != null)
			for (int i = 0; i < 4; i++)
				if ((clutter.GetPatchBiomes(center + new Vector3(i % 2 == 0 ? -16f : 16f, 0f, i < 2 ? -16f : 16f), 16f) & ~Heightmap.Biome.Ocean) != 0)
					content.m_grass++;
		return content;
	}

	// The spawn temple at the centre, and some other location in every third zone.
	void AddPendingLocation(Vector2s id)
	{
		if (m_locationInstances.ContainsKey(id)) return;
		string name;
		if (id.x == 0 && id.y == 0) name = "StartTemple";
		else if (((id.x * 7 + id.y * 3) % 3 + 3) % 3 == 0) name = LocationNames[((id.x + id.y) % 4 + 4) % 4];
		else return;
		var pos = id.x == 0 && id.y == 0 ? Vector3.zero : GetZonePos(id) + new Vector3(10f, 0f, -8f);
		pos.y = GetGroundHeight(pos);
		m_locationInstances[id] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = name }, m_position = pos };
	}

	// Trees, rocks and bushes: four per zone on land.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos)
	{
		var content = m_generated[zoneID];
		for (int i = 0; i < 4; i++)
		{
			var p = zoneCenterPos + new Vector3(i % 2 == 0 ? -20f : 20f, 0f, i < 2 ? -20f : 20f);
			if (GetGroundHeight(p) > m_waterLevel) content.m_vegetation++;
		}
	}

	// Builds the zone's pending location and marks it placed.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlaceLocations(Vector2s zoneID)
	{
		LocationInstance li;
		if (!m_locationInstances.TryGetValue(zoneID, out li) || li.m_placed) return;
		var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(li.m_location.m_prefabName) : null;
		if (prefab != null) StubWorld.Track(Instantiate(prefab, li.m_position, Quaternion.identity));
		li.m_placed = true;
		m_locationInstances[zoneID] = li;
		m_generated[zoneID].m_locations.Add(li.m_location.m_prefabName);
	}
}

public class ClutterSystem : MonoBehaviour
{
	public static ClutterSystem instance;
	void Awake() { instance = this; }
	void OnDestroy() { if (instance == this) instance = null; }

	// The biomes under a grass patch: its centre and corners. Grass grows where this is not 0.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public Heightmap.Biome GetPatchBiomes(Vector3 center, float halfSize)
	{
		var gen = WorldGenerator.instance;
		if (gen == null) return Heightmap.Biome.None;
		var b = gen.GetBiome(center.x, center.z);
		for (int i = 0; i < 4; i++)
			b |= gen.GetBiome(center.x + (i % 2 == 0 ? -halfSize : halfSize), center.z + (i < 2 ? -halfSize : halfSize));
		return b;
	}
}
