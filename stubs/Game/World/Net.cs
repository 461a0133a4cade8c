// Stand-in for the game's network layer as one local peer: ZNet (the session, always the server),
// ZNetView (an object's link to its ZDO, made in Awake), ZDO (an object's stored values by hash),
// ZDOVars (the value hashes); and for DropOnDestroyed, HitData and EffectList.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	void Awake() { instance = this; }
	void OnDestroy() { if (instance == this) instance = null; }
}

public class ZNetView : MonoBehaviour
{
	// While set, new views get no ZDO (a copy that is only shown).
	public static bool m_forceDisableInit;
	public ZDO m_zdo;
	void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO(); }
	public ZDO GetZDO() { return m_zdo; }
	public bool IsValid() { return m_zdo != null; }
	public bool IsOwner() { return m_zdo != null; }
}

public class ZDO
{
	readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

	T Get<T>(int hash, T defaultValue)
	{
		object v;
		return m_values.TryGetValue(hash, out v) && v is T ? (T)v : defaultValue;
	}

	public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
	public void Set(int hash, float value) { m_values[hash] = value; }
}

public static class ZDOVars
{
	public static readonly int s_fuel = Hash("fuel");

	// A hash that is the same on every run.
	static int Hash(string s)
	{
		int h = 5381;
		foreach (var c in s) h = h * 33 + c;
		return h;
	}
}

public class HitData
{
	public float m_damage;
}

// Drops its items where it stood when its object is destroyed (the destroyer calls OnDestroyed).
public class DropOnDestroyed : MonoBehaviour
{
	public List<GameObject> m_drops = new List<GameObject>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDestroyed()
	{
		foreach (var drop in m_drops)
			if (drop != null) StubWorld.Track(Instantiate(drop, transform.position + Vector3.up * 0.5f, Quaternion.identity));
	}
}

[System.Serializable]
public class EffectList
{
	public EffectData[] m_effectPrefabs = new EffectData[0];

	[System.Serializable]
	public class EffectData
	{
		public GameObject m_prefab;
		public bool m_enabled = true;
	}

	// Makes each enabled effect's object there; returns them.
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
	{
		var made = new List<GameObject>();
		foreach (var e in m_effectPrefabs)
		{
			if (e == null || !e.m_enabled || e.m_prefab == null) continue;
			var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
			if (baseParent != null) go.transform.SetParent(baseParent, true);
			if (scale != 1f) go.transform.localScale *= scale;
			made.Add(StubWorld.Track(go));
		}
		return made.ToArray();
	}
}
