// Stand-in for the game's TerrainModifier and TerrainOp classes: piece parts that would reshape
// the terrain. The stand-in's terrain is not reshaped by pieces, so they only hold the switches
// the plug-in sets.
using UnityEngine;

public class TerrainModifier : MonoBehaviour { }

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}
