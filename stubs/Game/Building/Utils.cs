// Stand-in for the game's Utils class: the static helpers the plug-in uses.
using UnityEngine;

public static class Utils
{
    // "wood_beam(Clone)" and "wood_beam (1)" give "wood_beam".
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Camera GetMainCamera() { return Camera.main; }
}
