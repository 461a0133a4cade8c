/*
 * Turns worlds whose names are listed in the settings into creative building worlds. When the
 * world generator starts, WorldStarted caches the flat-area geometry and sets _active, and every
 * Harmony patch and every InCreative callback handed to the other modules checks that flag before
 * changing anything. The terrain patches use Weight and InArea on the cached centre and radii to
 * reshape biome, height, vegetation, locations and grass while zones are generated. Gameplay
 * patches remove costs, drops, debris, spawns, raids, stamina use and station progress. Update
 * checks the fly key every frame, and twice a second it keeps free building, build reach, time of
 * day, weather, god mode, tool durability and the starting hammer in line with the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using DrabeDex;

namespace NorroVia
{
	[BepInPlugin(Guid, Name, Version)]
	public class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Also serves as the Harmony id for a normal load; a copy loaded into a running session
		/// appends ".live" and a tick count to it.
		/// </summary>
		public const string Guid = "fentetor.valheim.creativeworld";
		public const string Name = "Fentetor's Ultimate Builder";
		public const string Version = "1.6.6";

		/// <summary>
		/// A comma-separated list of world names, matched by IsCreative without regard to case or
		/// to spaces around each name.
		/// </summary>
		static ConfigEntry<string> _worlds;
		static ConfigEntry<float> _radius, _edge, _height, _centerX, _centerZ, _flySpeed, _flyRunSpeed;
		static ConfigEntry<bool> _fly, _through, _god, _noCost, _tools, _hammer, _noEnemies, _noAnimals, _noTrees, _noGrass, _onlyTemple, _alwaysDay, _noFog;
		/// <summary>
		/// The noclip state last applied; Noclip acts only when the wanted state differs from this.
		/// </summary>
		static bool _noclip;
		/// <summary>
		/// Camera values saved when noclip turns on and put back when it turns off.
		/// </summary>
		static int _cameraMask;
		static float _waterDistance;
		static ConfigEntry<float> _timeOfDay;
		static ConfigEntry<KeyboardShortcut> _laterKey, _earlierKey;
		/// <summary>
		/// True while this code is holding the time, the weather, free building or god mode, so
		/// switching a setting off releases the game's override once and then leaves it alone.
		/// </summary>
		static bool _heldTime, _heldWeather, _heldCost, _heldGod;
		static ConfigEntry<bool> _stamina, _noDrops, _noDebris, _freeFuel, _stability, _stabilityValue, _stillStations, _noRaids, _buildStability;
		static ConfigEntry<float> _buildDistance;
		/// <summary>
		/// Written only by WorldStarted; every patch reads it, so nothing changes outside a
		/// creative world.
		/// </summary>
		static volatile bool _active;
		/// <summary>
		/// Copied from the settings in WorldStarted, so terrain changes take effect only when the
		/// next world is initialised; _rEdge is the flat radius plus the edge, and _h is the
		/// absolute ground height.
		/// </summary>
		static float _r, _rEdge, _edgeLen, _h;
		static float _cx, _cz;
		/// <summary>
		/// Reset for each world, so the hammer check in Update runs once per world.
		/// </summary>
		static bool _gaveHammer;
		/// <summary>
		/// Seconds since the last slow tick in Update; the tick fires at 0.5.
		/// </summary>
		static float _timer;
		/// <summary>
		/// Far in the past, so the very first jump press can never count as the second tap of a
		/// double tap.
		/// </summary>
		static float _lastJump = -10f;
		// Loaded into a running session (the assembly has no file behind it), for
		// example a copy reloaded over an earlier one.
		static bool _live;

		HarmonyLib.Harmony _harmony;

		void Awake()
		{
			_worlds = Config.Bind("1 - World", "World name", "Creative", "Worlds with this name are creative worlds (several names: separate with commas). Make a NEW world with this name: trees, grass and locations are only left out when an area is generated for the first time.");
			_radius = Config.Bind("2 - Terrain", "Flat radius", 1500f, new ConfigDescription("Radius of the flat area around the centre, in metres.", new AcceptableValueRange<float>(100, 5000)));
			_edge = Config.Bind("2 - Terrain", "Edge", 200f, new ConfigDescription("Over how many metres past the flat area the ground eases back into the normal land.", new AcceptableValueRange<float>(20, 1000)));
			_height = Config.Bind("2 - Terrain", "Ground height", 6f, new ConfigDescription("Height of the flat ground above the sea, in metres.", new AcceptableValueRange<float>(1, 100)));
			_centerX = Config.Bind("2 - Terrain", "Centre X", 0f, "Centre of the flat area (east-west). 0, 0 is the middle of the world, where you spawn.");
			_centerZ = Config.Bind("2 - Terrain", "Centre Z", 0f, "Centre of the flat area (north-south).");
			_noTrees = Config.Bind("2 - Terrain", "No trees and rocks", true, "No trees, rocks, bushes, ore or plants in the flat area and its edge.");
			_noGrass = Config.Bind("2 - Terrain", "No grass", true, "No grass in the flat area and its edge.");
			_onlyTemple = Config.Bind("2 - Terrain", "Only the spawn temple", true, "No locations (ruins, altars, dungeons, traders) in the flat area and its edge, except the spawn temple.");
			_noCost = Config.Bind("3 - Player", "Free building", true, "Every building piece unlocked and free, no workbench needed (the game's no-cost mode; crafting is free too).");
			_fly = Config.Bind("3 - Player", "Fly", true, "Double-tap jump to fly or land. Flying: Space up, Left Ctrl down, run key = faster.");
			_flySpeed = Config.Bind("3 - Player", "Fly speed", 8f, new ConfigDescription("How fast you fly, in metres a second (the game's own is 20).", new AcceptableValueRange<float>(1, 60)));
			_flyRunSpeed = Config.Bind("3 - Player", "Fly speed running", 20f, new ConfigDescription("How fast you fly while holding the run key, in metres a second (the game's own is 50; steps of 2.5).", new AcceptableValueRange<float>(2.5f, 150)));
			_through = Config.Bind("3 - Player", "Fly through everything", true, "While flying you pass through the ground, buildings and everything else, and the camera does too.");
			_god = Config.Bind("3 - Player", "No damage", true, "You take no damage (also no fall damage).");
			_tools = Config.Bind("3 - Player", "Tools never wear", true, "Hammer, hoe, cultivator and other tools stay at full durability.");
			_stamina = Config.Bind("3 - Player", "Infinite stamina", true, "Running, jumping, swimming and building use no stamina.");
			_noDrops = Config.Bind("3 - Player", "No drops", true, "Removing or breaking a building piece (or anything else) drops nothing.");
			_noDebris = Config.Bind("3 - Player", "No debris", true, "A destroyed or removed building piece disappears at once: no loose pieces falling apart, no dust and no breaking sound (removing a whole building would make thousands).");
			_hammer = Config.Bind("3 - Player", "Give a hammer", true, "Puts a hammer in your inventory when you arrive without one.");
			_buildDistance = Config.Bind("3 - Player", "Build distance (m)", 20f, new ConfigDescription("How far from you pieces can be placed and removed (the game's own reach is about 5 m; its aiming ray stops at 50 m). Works right away.", new AcceptableValueRange<float>(5, 50)));
			_buildStability = Config.Bind("3 - Player", "Building stability", true, "On: buildings need support as anywhere else, so you can test whether a building would stand. Off: nothing falls down for lack of support, pieces may float in the air (truly creative). Switched on again, what has no support comes down.");
			_freeFuel = Config.Bind("3 - Player", "Free fuel", true, "Fires, torches, braziers, candles, the hot tub, ovens, smelters, blast furnaces, the eitr refinery and shield generators stay full of fuel: no wood, coal or sap needed, nothing goes out.");
			_stillStations = Config.Bind("3 - Player", "Stations stand still", true, "Smelters, kilns (also the Frigid Kiln), the windmill, the spinning wheel, ovens, the frost foundry, cooking stations and fermenters make nothing and burn no fuel in the creative world: they are only for building. Crafting and Automation's stations take nothing from chests there either. Off: they work as anywhere else.");
			_noEnemies = Config.Bind("3 - Player", "No enemies", true, "No enemies spawn in the creative world (greydwarfs, skeletons, trolls, raids, bosses' minions, ...).");
			_noAnimals = Config.Bind("3 - Player", "No animals", true, "No animals spawn in the creative world (deer, boars, hares, necks, fish, birds, ...).");
			_noRaids = Config.Bind("3 - Player", "No raids", true, "No raid (\"The forest is moving...\", \"The ground is shaking\", ...) or other event starts in the creative world.");
			// The earlier single switch "No creatures"; turned false, the two above follow it once.
			var legacy = Config.Bind("3 - Player", "No creatures", true, "");
			// Only a false old value is carried over. Remove and Save then drop the old key from
			// the file. On later starts it binds true with no stored value, so the migration never
			// repeats.
			if (!legacy.Value) _noEnemies.Value = _noAnimals.Value = false;
			Config.Remove(legacy.Definition);
			Config.Save();
			_alwaysDay = Config.Bind("4 - Weather", "Always day", true, "The time of day stands still at Time of day (noon unless you change it). Off: the time runs as normal.");
			_timeOfDay = Config.Bind("4 - Weather", "Time of day", 0.5f, new ConfigDescription("The time it stands still at: 0 midnight, 0.25 sunrise (6:00), 0.5 noon, 0.75 sunset (18:00); it is night before about 0.22 and after about 0.78. Changes at once; Page Up / Page Down move it an hour.", new AcceptableValueRange<float>(0, 1)));
			_laterKey = Config.Bind("4 - Weather", "Later key", new KeyboardShortcut(KeyCode.PageUp), "One hour later (also switches Always day on, so the time stays there).");
			_earlierKey = Config.Bind("4 - Weather", "Earlier key", new KeyboardShortcut(KeyCode.PageDown), "One hour earlier (also switches Always day on).");
			Weather.Bind(Config, "4 - Weather");
			_noFog = Config.Bind("4 - Weather", "No fog", true, "No fog at all, so you see to the horizon.");

			// An assembly loaded from bytes has an empty Location, which is how a live reload is
			// recognised.
			_live = string.IsNullOrEmpty(GetType().Assembly.Location);
			if (_live) RemoveEarlierCopies();
			// A copy loaded into a running session patches under a Harmony id of its own.
			var id = _live ? Guid + ".live" + DateTime.Now.Ticks : Guid;
			// Applies every [HarmonyPatch] method in this class, then passes the same instance to
			// the modules below so their patches share this id.
			var harmony = _harmony = HarmonyLib.Harmony.CreateAndPatchAll(GetType(), id);
			// Each module gets a callback instead of a copy of the flag, so it always sees the
			// current world's state.
			Mirror.InCreative = () => _active;
			Mirror.Bind(Config);
			Mirror.Patch(harmony);
			gameObject.AddComponent<Mirror>();
			IronCores.InCreative = () => _active;
			IronCores.Log = Logger;
			IronCores.Bind(Config);
			IronCores.Patch(harmony);
			Tools.InCreative = () => _active;
			Tools.Log = Logger;
			Tools.Patch(harmony);
			Windows.Patch(harmony);
			gameObject.AddComponent<Windows>();
			BuildMaterials.Bind(Config);
			BuildMaterials.Register();
			gameObject.AddComponent<BuildMaterials>();
			WoodSwap.Bind(Config, Logger);
			WoodSwap.Register();
			gameObject.AddComponent<WoodSwap>();
			PieceIndex.Patch(harmony);
			Schematics.Bind(Config, Logger);
			Schematics.Register();
			gameObject.AddComponent<Schematics>();
			RemoveBuilding.Bind(Config);
			RemoveBuilding.Register();
			gameObject.AddComponent<RemoveBuilding>();
			_stability = Config.Bind("3 - Player", "Stability meter", true, "While the hammer is out, a small bar and percentage below the crosshair show how stable the piece you aim at will end up (the game takes a while to work support out), red \"Will collapse\" when it will come down. With Building Tweaks' Stability Meter switched on, that one shows instead.");
			_stabilityValue = Config.Bind("3 - Player", "Stability meter numbers", false, "The stability meter also shows the support numbers behind the percentage: the final support, the most this material can have, and the least it needs to stand (below that it collapses).");
			// The meter is wanted only in a creative world with both the meter and building
			// stability switched on, and only while Tools.BuildingTweaksHas("Stability Meter")
			// reports false.
			StabilityMeter.Wanted = () => _active && _stability.Value && _buildStability.Value
				&& !Tools.BuildingTweaksHas("Stability Meter");
			StabilityMeter.ShowValue = () => _stabilityValue.Value;
			StabilityMeter.Patch(harmony);
			gameObject.AddComponent<StabilityMeter>();
			gameObject.AddComponent<Tools>();
			// On a live reload the generator's Initialize has already run, so WorldStarted is
			// called directly to set _active and the geometry for the current world.
			if (_live && WorldGenerator.instance != null) WorldStarted(WorldGenerator.instance.m_world);

			if (_live) Diagnostics.Patch(harmony, Logger);
			// Bind always runs first, so the setting stays in the file even on a live load; the
			// check itself starts only on a normal load.
			if (Config.Bind("Update check", "Check for updates", true, "When the game starts, ask Thunderstore whether a newer version of Ultimate Builder is out, and say so at the main menu (one message for all of Fentetor's mods). Only a small public request for this mod's page; without internet nothing happens.").Value && !_live)
				FentetorCore.UpdateCheck.Start(this, "Ultimate Builder", "Ultimate_Builder", Version, false, Logger);
		}

		/// <summary>
		/// UnpatchSelf removes only the patches under this instance's id.
		/// </summary>
		void OnDestroy() { _harmony?.UnpatchSelf(); }

		// A copied install leaves the old MonoBehaviours on the (persistent) manager object;
		// both copies' Updates would run at once. Only copies of this assembly (NorroVia and
		// DrabeDex): some other plugin's own monobehaviour must stay.
		void RemoveEarlierCopies()
		{
			// The persistent manager object holds every plugin's components, so only those of an
			// assembly with this one's name but another copy of it are destroyed.
			var manager = BepInEx.Bootstrap.Chainloader.ManagerObject;
			if (manager == null) return;
			foreach (var behaviour in manager.GetComponents<MonoBehaviour>())
				if (behaviour != null && behaviour.GetType().Assembly.FullName == typeof(Plugin).Assembly.FullName
					&& behaviour.GetType().Assembly != typeof(Plugin).Assembly)
				{
					Logger.LogInfo("Removed the earlier copy's " + behaviour.GetType().Name);
					UnityEngine.Object.Destroy(behaviour);
				}
		}

		static bool IsCreative(World world)
		{
			// The main-menu background world is never creative.
			if (world == null || world.m_menu) return false;
			// A null setting counts as empty; blank entries are skipped. For example, "Creative,
			// Test" matches a world named "test".
			foreach (var name in (_worlds.Value ?? "").Split(','))
				if (name.Trim().Length > 0 && string.Equals(name.Trim(), world.m_name, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		[HarmonyPatch(typeof(WorldGenerator), "Initialize")]
		[HarmonyPostfix]
		static void WorldStarted(World world)
		{
			_r = _radius.Value;
			_edgeLen = _edge.Value;
			_rEdge = _r + _edgeLen;
			// Outside a running zone system the water level falls back to 30, so the default
			// height gives 30 + 6 = 36 m.
			_h = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + _height.Value;
			_cx = _centerX.Value;
			_cz = _centerZ.Value;
			// Recomputed on every world start, so leaving a creative world for a normal one
			// switches every patch off.
			_active = IsCreative(world);
			_gaveHammer = false;
			_heldTime = _heldWeather = _heldCost = _heldGod = false;
			if (_active)
				BepInEx.Logging.Logger.CreateLogSource(Name).LogInfo(string.Format("creative world '{0}': flat {1} m around ({2}, {3}) at {4} m", world.m_name, _r, _cx, _cz, _h));
		}

		// 1 over the flat part, 0 outside the edge, smooth in between.
		static float Weight(float x, float z)
		{
			// Worked example with radius 1500 and edge 200: at 1600 m, t = 1 − 100/200 = 0.5 and
			// the weight is 0.25 × (3 − 1) = 0.5. At 1700 m or more it is 0.
			var d = x - _cx;
			var e = z - _cz;
			var p = d * d + e * e;
			// Comparing squared distances avoids a square root everywhere except on the edge ring.
			if (p <= _r * _r) return 1f;
			if (p >= _rEdge * _rEdge) return 0f;
			var t = 1f - (Mathf.Sqrt(p) - _r) / _edgeLen;
			// The smoothstep curve has zero slope at both ends, so the ground meets the flat part
			// and the normal land without a crease.
			return t * t * (3f - 2f * t);
		}

		static bool Inside(Vector3 p, float extra) { return InArea(p.x, p.z, extra); }

		static bool InArea(float x, float z, float extra)
		{
			var d = x - _cx;
			var e = z - _cz;
			// extra widens the circle beyond the outer edge; it is 0 for a point test and larger
			// for zones tested by their centre.
			var s = _rEdge + extra;
			return d * d + e * e < s * s;
		}

		// No cliff and no coastline in the flat area or its edge.
		[HarmonyPatch(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
		[HarmonyPostfix]
		static void Biome(float wx, float wy, ref Heightmap.Biome __result)
		{
			// wy is the generator's second horizontal coordinate, passed as z. Everything out to
			// the outer edge becomes Meadows.
			if (_active && InArea(wx, wy, 0)) __result = Heightmap.Biome.Meadows;
		}

		// The ground: flat inside the flat area, and easing back into the normal land over
		// the edge, so the shore and the sea at the outside are untouched.
		[HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
		[HarmonyPostfix]
		static void Height(float wx, float wy, ref float __result)
		{
			if (!_active) return;
			// Blends the generated height toward _h. With w 0.5, an original 50 m and _h 36, the
			// ground ends up at 43 m.
			var w = Weight(wx, wy);
			if (w > 0) __result = Mathf.Lerp(__result, _h, w);
		}

		// One zone (64 m) can still reach into the flat area: leave those zones unplanted.
		[HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
		[HarmonyPrefix]
		static bool Vegetation(Vector3 zoneCenterPos)
		{
			// Returning false skips the game's planting. A 64 m zone's corner lies about 45.3 m
			// from its centre, so 46 catches every zone that touches the circle.
			return !(_active && _noTrees.Value) || !Inside(zoneCenterPos, 46);
		}

		// Only the spawn temple may be placed in the flat area; every other pending
		// location there is marked placed, so it is never built.
		[HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
		[HarmonyPrefix]
		static bool Locations(ZoneSystem __instance, Vector2s zoneID)
		{
			if (!_active || !_onlyTemple.Value) return true;
			ZoneSystem.LocationInstance placements;
			// Zones with no pending location, or whose location is already placed, go through the
			// game's code unchanged.
			if (!__instance.m_locationInstances.TryGetValue(zoneID, out placements) || placements.m_placed) return true;
			// Anything outside the area, and the spawn temple anywhere, is placed as normal.
			if (!Inside(placements.m_position, 0) || placements.m_location?.m_prefabName == "StartTemple") return true;
			placements.m_placed = true;
			// The entry is stored back into the dictionary so the zone system sees the location as
			// placed.
			__instance.m_locationInstances[zoneID] = placements;
			return false;
		}

		[HarmonyPatch(typeof(ClutterSystem), "GetPatchBiomes")]
		[HarmonyPostfix]
		static void Grass(Vector3 center, ref Heightmap.Biome __result)
		{
			// A biome of 0 matches no grass type, so the patch gets no clutter.
			if (_active && _noGrass.Value && Inside(center, 0)) __result = 0;
		}

		// The weather code sets the fog thickness; afterwards it is set to nothing.
		[HarmonyPatch(typeof(EnvMan), "SetEnv")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void Fog()
		{
			// Runs last so that other postfixes setting the fog cannot restore it afterwards.
			if (_active && _noFog.Value) RenderSettings.fogDensity = 0;
		}

		[HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void CanBuild(Player __instance, Player.RequirementMode mode, ref bool __result)
		{
			// Only turns a false into true, only for the CanBuild check, and only for the local
			// player in no-cost mode; other modes and players keep the game's answer.
			if (!__result && _active && mode == Player.RequirementMode.CanBuild
				&& __instance.m_noPlacementCost && __instance == Player.m_localPlayer)
				__result = true;
		}

		[HarmonyPatch(typeof(BuildUiPieceButton), "UpdateRequirements")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void ButtonColour(BuildUiPieceButton __instance)
		{
			var p = Player.m_localPlayer;
			// Recolours the icon as soon as it is updated; LateUpdate repeats this after the
			// game's own tinting.
			if (_active && p != null && p.m_noPlacementCost && __instance.m_icon != null)
				__instance.m_icon.color = Color.white;
		}

		[HarmonyPatch(typeof(Piece), "DropResources")]
		[HarmonyPrefix]
		static bool PieceDrops() { return !_active || !_noDrops.Value; }

		[HarmonyPatch(typeof(WearNTear), "RPC_CreateFragments")]
		[HarmonyPrefix]
		static bool Fragments() { return !_active || !_noDebris.Value; }

		[HarmonyPatch(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) })]
		[HarmonyPrefix]
		static void NoDust(WearNTear __instance)
		{
			// Replaces the dying piece's effect list with an empty one before the game plays it,
			// so no dust or sound is spawned.
			if (_active && _noDebris.Value) __instance.m_destroyedEffect = NoEffects;
		}

		/// <summary>
		/// One shared empty list serves every destroyed piece.
		/// </summary>
		static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

		// Fires, the hot tub, cooking stations, smelters: topped up before each update.
		// Only the owner of the object fills it.
		static bool FreeFuel(ZNetView view) { return _active && _freeFuel.Value && view != null && view.IsValid() && view.IsOwner(); }

		[HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
		[HarmonyPrefix]
		static void FullFire(Fireplace __instance)
		{
			// Fires that already burn forever are left alone.
			if (__instance.m_infiniteFuel || !FreeFuel(__instance.m_nview)) return;
			var z = __instance.m_nview.GetZDO();
			// Writes only when the fire is below full, so a full fire causes no change to its
			// stored data.
			if (z.GetFloat(ZDOVars.s_fuel, 0) < __instance.m_maxFuel)
				z.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
		}

		[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
		[HarmonyPrefix]
		static void FullSmelter(Smelter __instance)
		{
			// Smelters without a fuel slot, such as a maximum of 0, are skipped.
			if (__instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview)) return;
			if (__instance.GetFuel() < __instance.m_maxFuel)
				__instance.SetFuel(__instance.m_maxFuel);
		}

		[HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
		[HarmonyPrefix]
		static void FullOven(CookingStation __instance)
		{
			// Cooking stations that need no fuel are skipped.
			if (!__instance.m_useFuel || __instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview)) return;
			if (__instance.GetFuel() < __instance.m_maxFuel)
				__instance.SetFuel(__instance.m_maxFuel);
		}

		[HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
		[HarmonyPrefix]
		static bool NoRaid(RandomEvent ev) { return !_active || !_noRaids.Value || ev == null; }

		// The game works out whether a piece stands from whether it has support anywhere at
		// all; with the switch off that answer is always "yes", so nothing falls and there
		// is no stability bar either. Switched back on, what has no support comes down in
		// the game's usual way, at its next self-check, and may sit "floating" until then.
		[HarmonyPatch(typeof(WearNTear), "HaveSupport")]
		[HarmonyPostfix]
		static void AlwaysSupported(ref bool __result)
		{
			// Only turns a false into true; a piece with real support is unaffected.
			if (!__result && _active && !_buildStability.Value) __result = true;
		}

		// Smelters, kilns, cooking stations and fermenters work by elapsed time; held at
		// zero they make nothing and burn nothing. They are only for building.
		static bool Still { get { return _active && _stillStations.Value; } }

		[HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void SmelterStill(ref double __result) { if (Still) __result = 0; }

		[HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void CookingStill(ref float __result) { if (Still) __result = 0; }

		[HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		static void FermenterStill(ref double __result) { if (Still && __result > 0) __result = 0; }

		// Shield generators burn sap while they cover an area: topped up before each update.
		[HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
		[HarmonyPrefix]
		static void FullShield(ShieldGenerator __instance)
		{
			if (__instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview)) return;
			var z = __instance.m_nview.GetZDO();
			// When nothing is stored yet, the default fuel is compared, so a fresh generator below
			// maximum is filled as well.
			if (z.GetFloat(ZDOVars.s_fuel, __instance.m_defaultFuel) < __instance.m_maxFuel)
				z.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
		}

		[HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
		[HarmonyPrefix]
		static bool ObjectDrops() { return !_active || !_noDrops.Value; }

		// Whether a creature may not spawn: enemies and animals each have their switch;
		// anything without a Character counts as an animal.
		static bool Blocked(GameObject prefab)
		{
			if (!_active || prefab == null) return false;
			var c = prefab.GetComponent<Character>();
			// A creature of any faction other than AnimalsVeg follows No enemies. A prefab without
			// a Character, like one of faction AnimalsVeg, follows No animals.
			return c != null && c.m_faction != Character.Faction.AnimalsVeg ? _noEnemies.Value : _noAnimals.Value;
		}

		// The random spawns.
		[HarmonyPatch(typeof(SpawnSystem), "Spawn")]
		[HarmonyPrefix]
		static bool RandomSpawn(SpawnSystem.SpawnData critter) { return !Blocked(critter?.m_prefab); }

		[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
		[HarmonyPrefix]
		static bool PointSpawn(CreatureSpawner __instance) { return !Blocked(__instance.m_creaturePrefab); }

		// Spawn areas pick what they make here; a null choice makes nothing.
		[HarmonyPatch(typeof(SpawnArea), "SelectWeightedPrefab")]
		[HarmonyPostfix]
		static void NestSpawn(ref SpawnArea.SpawnData __result)
		{
			// Replacing the choice with null makes the spawn area produce nothing this time.
			if (__result != null && Blocked(__result.m_prefab)) __result = null;
		}

		[HarmonyPatch(typeof(Player), "UseStamina")]
		[HarmonyPrefix]
		static bool Stamina(Player __instance) { return !_active || !_stamina.Value || __instance != Player.m_localPlayer; }

		// He flies with the game's own fly mode: double-tap jump toggles it, and the
		// settings decide how fast he goes. Flying through everything is Noclip.
		void Update()
		{
			var player = Player.m_localPlayer;
			// Called before the early return, so leaving a creative world or losing the player
			// still turns noclip off.
			Noclip(player);
			if (!_active || player == null || ZNet.instance == null) return;
			// Presses are ignored while the chat, a menu or a text field has the keyboard.
			if (_fly.Value && !Typing() && (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump")))
			{
				// Two presses within 0.35 s toggle fly mode. Resetting _lastJump means a third
				// quick press starts a new pair instead of toggling again.
				if (Time.time - _lastJump < 0.35f)
				{
					player.ToggleDebugFly();
					_lastJump = -10f;
				}
				else _lastJump = Time.time;
			}
			// The set speeds, the running one in steps of 2.5; at least 1.
			if (player.IsDebugFlying())
				Character.m_debugFlySpeed = Mathf.Max(1, Mathf.RoundToInt(player.m_run ? _flyRunSpeed.Value / 2.5f : _flySpeed.Value));
			if (!Typing())
			{
				// If both keys are pressed in the same frame, the later key wins.
				var step = _laterKey.Value.IsDown() ? 1 : _earlierKey.Value.IsDown() ? -1 : 0;
				if (step != 0)
				{
					// Rounds to a whole hour first: 0.5 gives 12, plus one is 13, stored as 13/24
					// ≈ 0.542.
					var hours = Mathf.Round(_timeOfDay.Value * 24) + step;
					// Wraps negative hours: −1 gives ((−1 % 24) + 24) % 24 = 23.
					hours = ((hours % 24) + 24) % 24;
					_timeOfDay.Value = hours / 24f;
					_alwaysDay.Value = true;
					// The tick below applies it at once.
					_timer = 1;
					player.Message(MessageHud.MessageType.TopLeft, string.Format("Time {0:00}:00", hours));
				}
			}
			_timer += Time.deltaTime;
			// Everything below runs at most twice a second.
			if (_timer < 0.5f) return;
			_timer = 0;

			if (_noCost.Value && !player.m_noPlacementCost)
			{
				player.SetNoPlacementCost(true);
				_heldCost = true;
			}
			else if (!_noCost.Value && _heldCost)
			{
				player.SetNoPlacementCost(false);
				_heldCost = false;
			}
			// Values of 999 or more are left as they are; otherwise the reach follows the setting,
			// and changes apply within half a second.
			if (player.m_maxPlaceDistance < 999f && !Mathf.Approximately(player.m_maxPlaceDistance, _buildDistance.Value))
				player.m_maxPlaceDistance = _buildDistance.Value;

			var env = EnvMan.instance;
			if (env != null)
			{
				if (_alwaysDay.Value)
				{
					// Held through the game's debug time, re-applied every tick so a changed
					// setting shows at once.
					env.m_debugTimeOfDay = true;
					env.m_debugTime = _timeOfDay.Value;
					_heldTime = true;
				}
				else if (_heldTime)
				{
					// Released only if this code held it, so another holder's debug time is not
					// cleared each tick.
					env.m_debugTimeOfDay = false;
					_heldTime = false;
				}
				var weather = Weather.Wanted(env);
				if (weather != null)
				{
					// The environment is forced again only if it is not already the wanted one.
					if (env.m_forceEnv != weather)
						env.SetForceEnvironment(weather);
					_heldWeather = true;
				}
				else if (_heldWeather)
				{
					// An empty name clears the forced environment; this runs once, after the
					// weather turns Natural.
					env.SetForceEnvironment("");
					_heldWeather = false;
				}
			}

			if (_god.Value && !player.InGodMode())
			{
				player.SetGodMode(true);
				_heldGod = true;
			}
			else if (!_god.Value && _heldGod)
			{
				player.SetGodMode(false);
				_heldGod = false;
			}

			var inventory = player.GetInventory();
			if (_tools.Value)
				foreach (var item in inventory.GetAllItems())
					if (item.m_shared.m_useDurability && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
						&& item.m_durability < item.GetMaxDurability())
						item.m_durability = item.GetMaxDurability();

			// Waits until the player is neither teleporting nor in the intro, so the item goes
			// into the inventory in use once he has arrived.
			if (_hammer.Value && !_gaveHammer && !player.IsTeleporting() && !player.InIntro())
			{
				// Set before the inventory check, so a player who already owns a hammer is not
				// checked again this world.
				_gaveHammer = true;
				if (!inventory.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer"))
				{
					var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
					if (hammer != null) inventory.AddItem(hammer, 1);
				}
			}
		}

		// After the game has tinted the build menu's pieces by their cost: with no-cost
		// building every piece icon stays white.
		void LateUpdate()
		{
			var player = Player.m_localPlayer;
			var hud = Hud.instance;
			// Runs only while the piece selection is open in no-cost mode; both the build menu
			// buttons and the hotbar piece icons are whitened.
			if (!_active || player == null || !player.m_noPlacementCost || hud == null || !Hud.IsPieceSelectionVisible()) return;
			if (hud.m_buildUi != null)
				foreach (var button in hud.m_buildUi.m_pieceButtons)
					if (button != null && button.m_icon != null && button.m_icon.color != Color.white) button.m_icon.color = Color.white;
			foreach (var icon in hud.m_pieceIcons)
				if (icon?.m_icon != null && icon.m_icon.color != Color.white) icon.m_icon.color = Color.white;
		}

		// The game puts a player back above the ground when he goes below it. While he
		// flies through everything, he is not put back.
		[HarmonyPatch(typeof(Character), "UnderWorldCheck")]
		[HarmonyPrefix]
		static bool UnderWorld(Character __instance) { return !_noclip || __instance != Player.m_localPlayer; }

		static void Noclip(Player player)
		{
			var on = _active && _through.Value && player != null && player.IsDebugFlying();
			// Acts only when the state changes, so saved camera values are not overwritten by the
			// zeroed ones.
			if (on == _noclip) return;
			_noclip = on;
			// Without collision detection the body passes through terrain and buildings.
			if (player != null && player.m_body != null) player.m_body.detectCollisions = !on;
			var cam = GameCamera.instance;
			if (cam != null)
			{
				if (on)
				{
					_cameraMask = cam.m_blockCameraMask.value;
					// A zero mask means nothing stops the camera, and the very low water distance
					// lets it go under water.
					cam.m_blockCameraMask = 0;
					_waterDistance = cam.m_minWaterDistance;
					cam.m_minWaterDistance = -100000;
				}
				else
				{
					// The guards keep a zero mask or the −100000 distance from being restored if
					// nothing was saved yet.
					if (_cameraMask != 0) cam.m_blockCameraMask = _cameraMask;
					if (_waterDistance > -1000) cam.m_minWaterDistance = _waterDistance;
				}
			}
			// From here on only the switch-off case runs: the player may end a flight inside the
			// ground.
			if (on || player == null || ZoneSystem.instance == null) return;
			var p = player.transform.position;
			var ground = ZoneSystem.instance.GetGroundHeight(p);
			// More than 0.3 m below the ground, he is lifted to 0.2 m above it and his velocity is
			// cleared so he does not fall straight back.
			if (p.y >= ground - 0.3f) return;
			p.y = ground + 0.2f;
			player.transform.position = p;
			if (player.m_body == null) return;
			player.m_body.position = p;
			player.m_body.linearVelocity = Vector3.zero;
		}

		// Whether the chat, the console, a text field, the menu, the inventory or the map
		// has the keyboard.
		static bool Typing()
		{
			// True when any of these has focus, so the fly and time keys do nothing while the
			// player types or browses a menu.
			return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
				|| TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
		}
	}
}
