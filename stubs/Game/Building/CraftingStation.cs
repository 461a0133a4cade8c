// Stand-in for the game's CraftingStation class: a workbench or forge that pieces need within
// its build range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    void Awake() { if (gameObject.activeInHierarchy) m_allStations.Add(this); }
    void OnDestroy() { m_allStations.Remove(this); }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
                return station;
        return null;
    }
}
