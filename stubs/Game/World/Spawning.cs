// Stand-in for the game's spawners and raids: SpawnSystem (random spawns from its list), CreatureSpawner
// (one creature at a point), SpawnArea (a nest picking a weighted prefab), RandEventSystem and RandomEvent.
// Spawners try every 3 s and keep at most a few creatures alive; creatures are made from their prefabs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
	public List<SpawnData> m_spawners = new List<SpawnData>();
	public float m_spawnInterval = 3f;
	float m_timer;

	public class SpawnData
	{
		public GameObject m_prefab;
		public int m_maxSpawned = 2;
		public List<GameObject> m_spawned = new List<GameObject>();
	}

	void Update()
	{
		m_timer += Time.deltaTime;
		if (m_timer < m_spawnInterval) return;
		m_timer = 0;
		for (int i = 0; i < m_spawners.Count; i++)
		{
			var critter = m_spawners[i];
			critter.m_spawned.RemoveAll(c => c == null);
			if (critter.m_prefab != null && critter.m_spawned.Count < critter.m_maxSpawned)
				Spawn(critter, StubWorld.OnGround(transform.position + new Vector3(6f * (i + 1), 0f, 2f * critter.m_spawned.Count)), false);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
	{
		critter.m_spawned.Add(StubWorld.Track(Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity)));
	}
}

public class CreatureSpawner : MonoBehaviour
{
	public GameObject m_creaturePrefab;
	public float m_respawnSec = 3f;
	GameObject m_spawned;
	float m_timer;

	void Update()
	{
		if (m_spawned != null) return;
		m_timer += Time.deltaTime;
		if (m_timer < m_respawnSec) return;
		m_timer = 0;
		m_spawned = Spawn();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject Spawn()
	{
		if (m_creaturePrefab == null) return null;
		return StubWorld.Track(Instantiate(m_creaturePrefab, StubWorld.OnGround(transform.position), Quaternion.identity));
	}
}

public class SpawnArea : MonoBehaviour
{
	public List<SpawnData> m_prefabs = new List<SpawnData>();
	public float m_spawnIntervalSec = 3f;
	public int m_maxNear = 3;
	readonly List<GameObject> m_spawned = new List<GameObject>();
	/// <summary>
	/// Seeded with 1, so every nest makes the same sequence of weighted picks on each run. The game
	/// draws these picks from UnityEngine.Random instead.
	/// </summary>
	readonly System.Random m_random = new System.Random(1);
	float m_timer;

	public class SpawnData
	{
		public GameObject m_prefab;
		public float m_weight = 1f;
	}

	void Update()
	{
		m_timer += Time.deltaTime;
		if (m_timer < m_spawnIntervalSec) return;
		m_timer = 0;
		m_spawned.RemoveAll(c => c == null);
		if (m_spawned.Count < m_maxNear) SpawnOne();
	}

	bool SpawnOne()
	{
		var data = SelectWeightedPrefab();
		if (data == null || data.m_prefab == null) return false;
		var p = StubWorld.OnGround(transform.position + new Vector3(3f, 0f, 3f * m_spawned.Count));
		m_spawned.Add(StubWorld.Track(Instantiate(data.m_prefab, p, Quaternion.identity)));
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public SpawnData SelectWeightedPrefab()
	{
		float total = 0;
		foreach (var d in m_prefabs) total += d.m_weight;
		var r = (float)m_random.NextDouble() * total;
		foreach (var d in m_prefabs)
		{
			r -= d.m_weight;
			if (r <= 0) return d;
		}
		return null;
	}
}

public class RandomEvent
{
	public string m_name;
	public string m_startMessage;
	public float m_duration = 30f;
	public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
	public static RandEventSystem instance;
	public List<RandomEvent> m_events = new List<RandomEvent>();
	public float m_eventIntervalSec = 10f;
	public RandomEvent m_randomEvent;
	float m_timer;
	int m_next;

	void Awake()
	{
		instance = this;
		m_events.Add(new RandomEvent { m_name = "foresttrolls", m_startMessage = "The forest is moving..." });
		m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "The ground is shaking" });
	}

	void OnDestroy() { if (instance == this) instance = null; }

	// Every 10 s without an event one starts near the player; it ends after its duration.
	void Update()
	{
		if (m_randomEvent != null)
		{
			m_randomEvent.m_time += Time.deltaTime;
			if (m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
			return;
		}
		m_timer += Time.deltaTime;
		if (m_timer < m_eventIntervalSec || m_events.Count == 0) return;
		m_timer = 0;
		var player = Player.m_localPlayer;
		// Events start in list order here, taking turns. The game instead picks at random among
		// the events whose conditions currently hold.
		SetRandomEvent(m_events[m_next++ % m_events.Count], player != null ? player.transform.position : Vector3.zero);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetRandomEvent(RandomEvent ev, Vector3 pos)
	{
		m_randomEvent = ev;
		if (ev == null) return;
		ev.m_time = 0;
		if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, ev.m_startMessage);
	}

	public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }
}
