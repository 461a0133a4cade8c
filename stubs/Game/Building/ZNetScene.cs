// Stand-in for the game's ZNetScene and ObjectDB classes: the prefabs by name (every networked
// prefab, and the items), and destroying networked objects.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Destroy here is plain Object.Destroy, removed at frame end, with none of the game's network
/// object handling.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    void Awake() { instance = this; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return name != null && m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    public void Destroy(GameObject go) { Object.Destroy(go); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}
