// Stand-in for the game's MaterialMan and ShaderProps classes: shader values set per object (a
// tint), kept until reset, and the ids of the shader properties.
using System.Collections.Generic;
using UnityEngine;

public static class ShaderProps
{
    public static int _Color = 1;
    public static int _EmissionColor = 2;
}

public class MaterialMan
{
    static MaterialMan s_instance;
    public static MaterialMan instance { get { return s_instance ?? (s_instance = new MaterialMan()); } }

    internal readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void SetValue(GameObject go, int nameID, Color value, bool cacheOnly = false)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values)) m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values)) return;
        values.Remove(nameID);
        if (values.Count == 0) m_values.Remove(go);
    }
}
