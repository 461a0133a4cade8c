// Stand-in for the game's World, WorldGenerator, Heightmap (its Biome flags) and Vector2s (a zone id):
// a made-up but consistent land of rolling hills from the world's seed, biomes by distance and height.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
	public string m_name = "";
	public int m_seed;
	public bool m_menu;
}

public class Heightmap
{
	[Flags]
	public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public struct Vector2s : IEquatable<Vector2s>
{
	public short x, y;
	public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
	public bool Equals(Vector2s o) { return x == o.x && y == o.y; }
	public override bool Equals(object o) { return o is Vector2s && Equals((Vector2s)o); }
	public override int GetHashCode() { return x * 65536 + y; }
	public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class WorldGenerator
{
	public static WorldGenerator instance;
	public World m_world;
	float m_a, m_b;

	WorldGenerator(World world)
	{
		m_world = world;
		m_a = (world.m_seed & 1023) * 0.01f;
		m_b = ((world.m_seed >> 10) & 1023) * 0.01f;
	}

	// The plug-in's postfix WorldStarted(World world) runs after this.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void Initialize(World world) { instance = new WorldGenerator(world); }

	// The land before biomes: hills, a rise around the centre and the sea past 9 km.
	float BaseHeight(float wx, float wy)
	{
		var d = Mathf.Sqrt(wx * wx + wy * wy);
		return 40f + 18f * Mathf.Sin(wx * 0.0031f + m_a) * Mathf.Cos(wy * 0.0027f + m_b)
			+ 5f * Mathf.Sin(wx * 0.021f + m_b) * Mathf.Sin(wy * 0.019f + m_a)
			+ 12f * Mathf.Max(0f, 1f - d / 3000f) - Mathf.Max(0f, d - 9000f) * 0.05f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
	{
		var h = BaseHeight(wx, wy);
		var d = Mathf.Sqrt(wx * wx + wy * wy);
		if (h < 30f) return Heightmap.Biome.Ocean;
		if (d < 1200f) return Heightmap.Biome.Meadows;
		if (h > 62f) return Heightmap.Biome.Mountain;
		if (d < 3000f) return Heightmap.Biome.BlackForest;
		if (d < 5000f) return h < 34f ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
		if (d < 7000f) return Heightmap.Biome.Mistlands;
		return wy > 0 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
	{
		mask = new Color(0f, 0f, 0f, 0f);
		var h = BaseHeight(wx, wy);
		return biome == Heightmap.Biome.Mountain ? h + 15f : h;
	}

	public float GetHeight(float wx, float wy)
	{
		Color mask;
		return GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);
	}
}
