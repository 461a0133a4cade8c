using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using DrabeDex;

namespace NorroVia
{
    [BepInPlugin(Guid, Name, Version)]
        public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.valheim.creativeworld";
        public const string Name = "Fentetor's Ultimate Builder";
        public const string Version = "1.6.1";

        private static ConfigEntry<string> _worlds;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _edge;
        private static ConfigEntry<float> _height;
        private static ConfigEntry<float> _centerX;
        private static ConfigEntry<float> _centerZ;
        private static ConfigEntry<bool> _fly;
        private static ConfigEntry<bool> _god;
        private static ConfigEntry<bool> _noCost;
        private static ConfigEntry<bool> _tools;
        private static ConfigEntry<bool> _hammer;
        private static ConfigEntry<bool> _noEnemies;
        private static ConfigEntry<bool> _noAnimals;
        private static ConfigEntry<bool> _noTrees;
        private static ConfigEntry<bool> _noGrass;
        private static ConfigEntry<bool> _onlyTemple;
        private static ConfigEntry<bool> _alwaysDay;
        private static ConfigEntry<bool> _noRain;
        private static ConfigEntry<bool> _noFog;
        private static ConfigEntry<bool> _stamina;
        private static ConfigEntry<bool> _noDrops;
        private static ConfigEntry<bool> _through;
        private static ConfigEntry<bool> _noDebris;
        private static ConfigEntry<bool> _freeFuel;
        private static ConfigEntry<bool> _stability;
        private static ConfigEntry<bool> _stabilityValue;
        private static bool _noclip;
        private static int _cameraMask;
        private static float _waterDistance;
        private static ConfigEntry<float> _timeOfDay;
        private static ConfigEntry<float> _flySpeed;
        private static ConfigEntry<float> _flyRunSpeed;
        private static ConfigEntry<KeyboardShortcut> _laterKey, _earlierKey;
        private static bool _heldTime, _heldWeather;

        // Computed when a world starts, so the terrain patches read plain fields.
        private static volatile bool _active;
        private static float _r, _rEdge, _edgeLen, _h, _cx, _cz;
        private static bool _gaveHammer;
        private static float _timer;
        private static float _lastJump = -10f;
        private static bool _live;
        private HarmonyLib.Harmony _harmony;

        private void Awake()
        {
            _worlds = Config.Bind("1 - World", "World name", "Creative",
                "Worlds with this name are creative worlds (several names: separate with commas). Make a NEW world with this name: trees, grass and locations are only left out when an area is generated for the first time.");
            _radius = Config.Bind("2 - Terrain", "Flat radius", 1500f, new ConfigDescription("Radius of the flat area around the centre, in metres.", new AcceptableValueRange<float>(100f, 5000f)));
            _edge = Config.Bind("2 - Terrain", "Edge", 200f, new ConfigDescription("Over how many metres past the flat area the ground eases back into the normal land.", new AcceptableValueRange<float>(20f, 1000f)));
            _height = Config.Bind("2 - Terrain", "Ground height", 6f, new ConfigDescription("Height of the flat ground above the sea, in metres.", new AcceptableValueRange<float>(1f, 100f)));
            _centerX = Config.Bind("2 - Terrain", "Centre X", 0f, "Centre of the flat area (east-west). 0, 0 is the middle of the world, where you spawn.");
            _centerZ = Config.Bind("2 - Terrain", "Centre Z", 0f, "Centre of the flat area (north-south).");
            _noTrees = Config.Bind("2 - Terrain", "No trees and rocks", true, "No trees, rocks, bushes, ore or plants in the flat area and its edge.");
            _noGrass = Config.Bind("2 - Terrain", "No grass", true, "No grass in the flat area and its edge.");
            _onlyTemple = Config.Bind("2 - Terrain", "Only the spawn temple", true, "No locations (ruins, altars, dungeons, traders) in the flat area and its edge, except the spawn temple.");

            _noCost = Config.Bind("3 - Player", "Free building", true, "Every building piece unlocked and free, no workbench needed (the game's no-cost mode; crafting is free too).");
            _fly = Config.Bind("3 - Player", "Fly", true, "Double-tap jump to fly or land. Flying: Space up, Left Ctrl down, run key = faster.");
            _flySpeed = Config.Bind("3 - Player", "Fly speed", 8f, new ConfigDescription("How fast you fly, in metres a second (the game's own is 20).", new AcceptableValueRange<float>(1f, 60f)));
            _flyRunSpeed = Config.Bind("3 - Player", "Fly speed running", 20f, new ConfigDescription("How fast you fly while holding the run key, in metres a second (the game's own is 50; steps of 2.5).", new AcceptableValueRange<float>(2.5f, 150f)));
            _through = Config.Bind("3 - Player", "Fly through everything", true, "While flying you pass through the ground, buildings and everything else, and the camera does too.");
            _god = Config.Bind("3 - Player", "No damage", true, "You take no damage (also no fall damage).");
            _tools = Config.Bind("3 - Player", "Tools never wear", true, "Hammer, hoe, cultivator and other tools stay at full durability.");
            _stamina = Config.Bind("3 - Player", "Infinite stamina", true, "Running, jumping, swimming and building use no stamina.");
            _noDrops = Config.Bind("3 - Player", "No drops", true, "Removing or breaking a building piece (or anything else) drops nothing.");
            _noDebris = Config.Bind("3 - Player", "No debris", true, "A destroyed or removed building piece disappears at once: no loose pieces falling apart, no dust and no breaking sound (removing a whole building would make thousands).");
            _hammer = Config.Bind("3 - Player", "Give a hammer", true, "Puts a hammer in your inventory when you arrive without one.");
            _freeFuel = Config.Bind("3 - Player", "Free fuel", true, "Fires, torches, braziers, candles, the hot tub, ovens, smelters, blast furnaces, the eitr refinery and shield generators stay full of fuel: no wood, coal or sap needed, nothing goes out.");
            _noEnemies = Config.Bind("3 - Player", "No enemies", true, "No enemies spawn in the creative world (greydwarfs, skeletons, trolls, raids, bosses' minions, ...).");
            _noAnimals = Config.Bind("3 - Player", "No animals", true, "No animals spawn in the creative world (deer, boars, hares, necks, fish, birds, ...).");
            // The old single switch: turning it off turns the two new ones off too.
            ConfigEntry<bool> old = Config.Bind("3 - Player", "No creatures", true, "");
            // The old entry is bound only to read a value already in the file. Its default is
            // true, so a new file leaves both new switches as they are.
            if (!old.Value)
            {
                _noEnemies.Value = _noAnimals.Value = false;
            }
            // Removing the entry and saving drops it from the file, so the carried-over value is
            // applied only once.
            Config.Remove(old.Definition);
            Config.Save();

            _alwaysDay = Config.Bind("4 - Weather", "Always day", true, "The time of day stands still at Time of day (noon unless you change it). Off: the time runs as normal.");
            _timeOfDay = Config.Bind("4 - Weather", "Time of day", 0.5f, new ConfigDescription("The time it stands still at: 0 midnight, 0.25 sunrise (6:00), 0.5 noon, 0.75 sunset (18:00); it is night before about 0.22 and after about 0.78. Changes at once; Page Up / Page Down move it an hour.", new AcceptableValueRange<float>(0f, 1f)));
            _laterKey = Config.Bind("4 - Weather", "Later key", new KeyboardShortcut(KeyCode.PageUp), "One hour later (also switches Always day on, so the time stays there).");
            _earlierKey = Config.Bind("4 - Weather", "Earlier key", new KeyboardShortcut(KeyCode.PageDown), "One hour earlier (also switches Always day on).");
            _noRain = Config.Bind("4 - Weather", "No rain", true, "Always clear weather: no rain, storms or snow.");
            _noFog = Config.Bind("4 - Weather", "No fog", true, "No fog at all, so you see to the horizon.");

            // An assembly loaded from a byte array has an empty Location, so an empty value marks
            // a copy loaded at runtime rather than from the plugins folder.
            _live = string.IsNullOrEmpty(typeof(Plugin).Assembly.Location);
            if (_live)
            {
                RemoveEarlierCopies();
            }
            // A runtime copy gets its own Harmony id, made unique with the current ticks, so its
            // patches never share an id with an earlier copy's; UnpatchSelf in OnDestroy then
            // removes only this copy's patches.
            HarmonyLib.Harmony harmony = _harmony = Harmony.CreateAndPatchAll(typeof(Plugin), _live ? Guid + ".live" + DateTime.Now.Ticks : Guid);
            Mirror.InCreative = () => _active;
            Mirror.Bind(Config);
            Mirror.Patch(harmony);
            gameObject.AddComponent<Mirror>();

            Tools.InCreative = () => _active;
            Tools.Log = Logger;
            Tools.Patch(harmony);
            DrabeDex.Windows.Patch(harmony);
            gameObject.AddComponent<DrabeDex.Windows>();

            BuildMaterials.Bind(Config);
            BuildMaterials.Register();
            gameObject.AddComponent<BuildMaterials>();

            WoodSwap.Bind(Config, Logger);
            WoodSwap.Register();
            gameObject.AddComponent<WoodSwap>();

            Schematics.Bind(Config, Logger);
            Schematics.Register();
            gameObject.AddComponent<Schematics>();

            RemoveBuilding.Bind(Config);
            RemoveBuilding.Register();
            gameObject.AddComponent<RemoveBuilding>();

            _stability = Config.Bind("3 - Player", "Stability meter", true, "While the hammer is out, a small bar and percentage below the crosshair show how stable the piece you aim at will end up (the game takes a while to work support out), red \"Will collapse\" when it will come down. With Building Tweaks' Stability Meter switched on, that one shows instead.");
            _stabilityValue = Config.Bind("3 - Player", "Stability meter numbers", false, "The stability meter also shows the support numbers behind the percentage: the final support, the most this material can have, and the least it needs to stand (below that it collapses).");
            // Evaluated on each call, so switching either setting, or Building Tweaks' meter,
            // takes effect at once.
            StabilityMeter.Wanted = () => _active && _stability.Value && !Tools.BuildingTweaksHas("Stability Meter");
            StabilityMeter.ShowValue = () => _stabilityValue.Value;
            StabilityMeter.Patch(harmony);
            gameObject.AddComponent<StabilityMeter>();
            gameObject.AddComponent<Tools>();

            // A copy loaded while a world is already running missed the Initialize postfix, so
            // WorldStarted is called by hand with the running world.
            if (_live && WorldGenerator.instance != null)
            {
                WorldStarted(WorldGenerator.instance.m_world);
            }
            if (_live)
            {
                Diagnostics.Patch(harmony, Logger);
            }
        }

        private void OnDestroy()
        {
            // This removes only the patches made under this instance's Harmony id.
            _harmony?.UnpatchSelf();
        }

        private void RemoveEarlierCopies()
        {
            // A copy loaded at runtime removes the components an earlier copy of
            // this plugin left on BepInEx's manager object.
            GameObject manager = Chainloader.ManagerObject;
            if (manager == null)
            {
                return;
            }
            foreach (MonoBehaviour mb in manager.GetComponents<MonoBehaviour>())
            {
                // Only components from this namespace that come from another assembly are
                // destroyed; this copy's own components and other plugins' are skipped.
                if (mb == null || mb.GetType().Namespace != typeof(Plugin).Namespace || mb.GetType().Assembly == typeof(Plugin).Assembly)
                {
                    continue;
                }
                Logger.LogInfo("Removed the earlier copy's " + mb.GetType().Name);
                Destroy(mb);
            }
        }

        private static bool IsCreative(World world)
        {
            // The menu's background world is never creative.
            if (world == null || world.m_menu)
            {
                return false;
            }
            foreach (string name in (_worlds.Value ?? "").Split(','))
            {
                // Names are trimmed and compared without regard to case, and empty entries are
                // skipped. For example, "Creative, ,Test" matches "creative" and "Test".
                if (name.Trim().Length > 0 && string.Equals(name.Trim(), world.m_name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // \u2500\u2500\u2500 the flat land and its placements \u2500\u2500\u2500

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
        [HarmonyPostfix]
        private static void WorldStarted(World world)
        {
            _r = _radius.Value;
            _edgeLen = _edge.Value;
            _rEdge = _r + _edgeLen;
            // Without a ZoneSystem yet, the base is 30; with the default height 6 that gives 36 m.
            _h = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + _height.Value : 30f + _height.Value;
            _cx = _centerX.Value;
            _cz = _centerZ.Value;
            // The numbers above are set before this flag, which the patches check first. A world
            // that is not creative sets it false, and every patch then lets the game run
            // unchanged.
            _active = IsCreative(world);
            // Reset for each world, so the hammer check runs once per world joined.
            _gaveHammer = false;
            _heldTime = _heldWeather = false;
            if (_active)
            {
                BepInEx.Logging.Logger.CreateLogSource(Name).LogInfo(string.Format(
                    "creative world '{0}': flat {1} m around ({2}, {3}) at {4} m", world.m_name, _r, _cx, _cz, _h));
            }
        }

        // 1 inside the flat area, 0 in the normal land, and an even ease in between.
        private static float Weight(float x, float z)
        {
            float dx = x - _cx, dz = z - _cz;
            float d2 = dx * dx + dz * dz;
            // Squared distances are compared, so the common cases inside and outside need no
            // square root.
            if (d2 <= _r * _r)
            {
                return 1f;
            }
            if (d2 >= _rEdge * _rEdge)
            {
                return 0f;
            }
            // t runs from 1 at the flat radius to 0 at the outer edge, and t²(3 − 2t) smooths it.
            // With radius 1500 and edge 200, a point at 1600 m gives t = 0.5 and a weight of 0.5.
            // A point at 1550 m gives t = 0.75 and a weight of 0.84375.
            float t = 1f - (Mathf.Sqrt(d2) - _r) / _edgeLen;
            return t * t * (3f - 2f * t);
        }

        private static bool Inside(Vector3 p, float extra) => InArea(p.x, p.z, extra);

        private static bool InArea(float x, float z, float extra)
        {
            float dx = x - _cx, dz = z - _cz;
            float rr = _rEdge + extra;
            // The test is strict, so a point exactly on the widened circle counts as outside. A
            // positive extra widens the circle past the outer edge.
            return dx * dx + dz * dz < rr * rr;
        }

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome), new[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
        [HarmonyPostfix]
        private static void Biome(float wx, float wy, ref Heightmap.Biome __result)
        {
            // The game's second coordinate here is the world z. The whole flat area and its edge
            // become Meadows, the same circle used by the locations and grass patches.
            if (_active && InArea(wx, wy, 0f))
            {
                __result = Heightmap.Biome.Meadows;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
        [HarmonyPostfix]
        private static void Height(float wx, float wy, ref float __result)
        {
            if (!_active)
            {
                return;
            }
            float w = Weight(wx, wy);
            if (w > 0f)
            {
                // With a game height of 40, a flat height of 36 and a weight of 0.5, the ground
                // ends at 38.
                __result = Mathf.Lerp(__result, _h, w);
            }
        }

        // Trees, bushes, everything vegetation, for a zone inside or right next to the flat area; the edge is bare too.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation))]
        [HarmonyPrefix]
        private static bool Vegetation(Vector3 zoneCenterPos) => !_active || !_noTrees.Value || !Inside(zoneCenterPos, 46f);

        // Ruins, altars, dungeons and traders in the flat area and its edge.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        [HarmonyPrefix]
        private static bool Locations(ZoneSystem __instance, Vector2s zoneID)
        {
            if (!_active || !_onlyTemple.Value)
            {
                return true;
            }
            // With no location for this zone, or one already placed, the game runs as normal.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance loc) || loc.m_placed)
            {
                return true;
            }
            // Nothing in the flat area or its edge except the spawn temple.
            if (!Inside(loc.m_position, 0f) || loc.m_location?.m_prefabName == "StartTemple")
            {
                return true;
            }
            // The instance is marked placed and stored back in the dictionary. The game's own
            // placement is skipped now, and later calls for this zone stop at the m_placed check
            // above.
            loc.m_placed = true;
            __instance.m_locationInstances[zoneID] = loc;
            return false;
        }

        // No grass in the flat area and its edge.
        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GetPatchBiomes))]
        [HarmonyPostfix]
        private static void Grass(Vector3 center, ref Heightmap.Biome __result)
        {
            if (_active && _noGrass.Value && Inside(center, 0f))
            {
                // A patch with no biome gets no grass.
                __result = Heightmap.Biome.None;
            }
        }

        // No fog: runs after everything else that sets the environment.
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Fog()
        {
            if (_active && _noFog.Value)
            {
                RenderSettings.fogDensity = 0f;
            }
        }

        // In the no-cost mode the local player can build every piece.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void CanBuild(Player __instance, Player.RequirementMode mode, ref bool __result)
        {
            // This only turns a refusal into a yes, and only for the CanBuild check of the local
            // player while no-cost mode is on. Other modes and other players keep the game's
            // answer.
            if (!__result && _active && mode == Player.RequirementMode.CanBuild && __instance.m_noPlacementCost && __instance == Player.m_localPlayer)
            {
                __result = true;
            }
        }

        // And its button in the build menu stays white.
        [HarmonyPatch(typeof(BuildUiPieceButton), "UpdateRequirements")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ButtonColour(BuildUiPieceButton __instance)
        {
            Player player = Player.m_localPlayer;
            if (_active && player != null && player.m_noPlacementCost && __instance.m_icon != null)
            {
                __instance.m_icon.color = Color.white;
            }
        }

        // A removed or destroyed building piece drops nothing.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        [HarmonyPrefix]
        private static bool PieceDrops() => !_active || !_noDrops.Value;

        // A destroyed building piece leaves no loose pieces falling apart.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_CreateFragments))]
        [HarmonyPrefix]
        private static bool Fragments() => !_active || !_noDebris.Value;

        // And plays no effects: no dust and no breaking sound.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy), new[] { typeof(HitData), typeof(bool) })]
        [HarmonyPrefix]
        private static void NoDust(WearNTear __instance)
        {
            if (_active && _noDebris.Value)
            {
                // The destroyed effect is swapped on this piece only, just before it is destroyed.
                // It gets an empty list rather than null.
                __instance.m_destroyedEffect = NoEffects;
            }
        }

        /// <summary>
        /// One shared empty list serves every piece.
        /// </summary>
        private static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

        // Only the owner of an object tops its fuel up.
        private static bool FreeFuel(ZNetView view) => _active && _freeFuel.Value && view != null && view.IsValid() && view.IsOwner();

        // Fires, torches, braziers and the like are kept at their maximum fuel.
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
        [HarmonyPrefix]
        private static void FullFire(Fireplace __instance)
        {
            // Fireplaces with infinite fuel need nothing.
            if (__instance.m_infiniteFuel || !FreeFuel(__instance.m_nview))
            {
                return;
            }
            ZDO zdo = __instance.m_nview.GetZDO();
            // The data is written only when fuel is below the maximum, so a full fire causes no
            // write on each update.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
            {
                zdo.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
            }
        }

        // The smelter, the blast furnace and the eitr refinery.
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
        [HarmonyPrefix]
        private static void FullSmelter(Smelter __instance)
        {
            // Smelters without fuel capacity are left alone.
            if (__instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview))
            {
                return;
            }
            if (__instance.GetFuel() < __instance.m_maxFuel)
            {
                __instance.SetFuel(__instance.m_maxFuel);
            }
        }

        // Ovens and other cooking stations that burn fuel.
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        [HarmonyPrefix]
        private static void FullOven(CookingStation __instance)
        {
            // Stations that do not use fuel, or have no capacity, are skipped.
            if (!__instance.m_useFuel || __instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview))
            {
                return;
            }
            if (__instance.GetFuel() < __instance.m_maxFuel)
            {
                __instance.SetFuel(__instance.m_maxFuel);
            }
        }

        // The shield generator.
        [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
        [HarmonyPrefix]
        private static void FullShield(ShieldGenerator __instance)
        {
            if (__instance.m_maxFuel <= 0 || !FreeFuel(__instance.m_nview))
            {
                return;
            }
            ZDO zdo = __instance.m_nview.GetZDO();
            // When no fuel has been stored yet, the generator's default fuel is used for the
            // comparison.
            if (zdo.GetFloat(ZDOVars.s_fuel, __instance.m_defaultFuel) < __instance.m_maxFuel)
            {
                zdo.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
            }
        }

        // When something in the world breaks or gets removed (tree, rock, chest, ...).
        [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
        [HarmonyPrefix]
        private static bool ObjectDrops() => !_active || !_noDrops.Value;

        // Creatures of the animal faction follow No animals, all others No enemies.
        private static bool Blocked(GameObject prefab)
        {
            if (!_active || prefab == null)
            {
                return false;
            }
            Character character = prefab.GetComponent<Character>();
            // A prefab without a Character component follows No animals, the same as the animal
            // faction. Every other faction follows No enemies.
            return (character != null && character.m_faction != Character.Faction.AnimalsVeg) ? _noEnemies.Value : _noAnimals.Value;
        }

        // Random spawns around the player.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        [HarmonyPrefix]
        private static bool RandomSpawn(SpawnSystem.SpawnData critter) => !Blocked(critter?.m_prefab);

        // Fixed spawn points.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        [HarmonyPrefix]
        private static bool PointSpawn(CreatureSpawner __instance) => !Blocked(__instance.m_creaturePrefab);

        // Spawners such as nests: nothing is picked.
        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SelectWeightedPrefab))]
        [HarmonyPostfix]
        private static void NestSpawn(ref SpawnArea.SpawnData __result)
        {
            // Returning null means the spawner picks nothing this time.
            if (__result != null && Blocked(__result.m_prefab))
            {
                __result = null;
            }
        }


        // \u2500\u2500\u2500 the player \u2500\u2500\u2500
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        [HarmonyPrefix]
        private static bool Stamina(Player __instance) => !_active || !_stamina.Value || __instance != Player.m_localPlayer;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Noclip runs before the checks below, so leaving the world or losing the player also
            // switches it off and restores the camera.
            Noclip(player);
            if (!_active || player == null || ZNet.instance == null)
            {
                return;
            }

            // Double-tap jump to fly or land; the game's fly keys and flight itself
            // do the rest (Player.Update).
            if (_fly.Value && !Typing() && (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump")))
            {
                // Two presses within 0.35 s count as a double tap.
                if (Time.time - _lastJump < 0.35f)
                {
                    player.ToggleDebugFly();
                    // The timestamp is pushed far into the past, so a third quick press starts a
                    // new pair instead of toggling again.
                    _lastJump = -10f;
                }
                else
                {
                    _lastJump = Time.time;
                }
            }
            // While running the game flies 2.5 times m_debugFlySpeed, so the
            // running speed is divided by that; never below 1.
            if (player.IsDebugFlying())
            {
                // The run setting is divided by 2.5 to undo the game's multiplier: 20 / 2.5 = 8,
                // which flies 20 m/s. Rounding means a setting of 21 becomes 8 as well, flying at
                // 20 m/s.
                Character.m_debugFlySpeed = Mathf.Max(1, Mathf.RoundToInt(player.m_run ? _flyRunSpeed.Value / 2.5f : _flySpeed.Value));
            }
            // Page Up / Page Down move the time an hour at a time.
            if (!Typing())
            {
                int hours = _laterKey.Value.IsDown() ? 1 : _earlierKey.Value.IsDown() ? -1 : 0;
                if (hours != 0)
                {
                    // The time is rounded to the nearest hour and then stepped. The double modulo
                    // keeps negative steps in range: 0 − 1 gives −1, C# keeps that sign, and
                    // adding 24 gives 23. Stepping 23 + 1 gives 0.
                    float hour = (((Mathf.Round(_timeOfDay.Value * 24f) + hours) % 24f) + 24f) % 24f;
                    _timeOfDay.Value = hour / 24f;
                    _alwaysDay.Value = true;
                    // Setting the timer past 0.5 makes the block below apply the new time in this
                    // same frame.
                    _timer = 1f;
                    player.Message(MessageHud.MessageType.TopLeft, string.Format("Time {0:00}:00", hour));
                }
            }

            // The settings below are reapplied only twice a second.
            _timer += Time.deltaTime;
            if (_timer < 0.5f)
            {
                return;
            }
            _timer = 0f;

            if (_noCost.Value && !player.m_noPlacementCost)
            {
                player.SetNoPlacementCost(true);
            }
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                if (_alwaysDay.Value)
                {
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = _timeOfDay.Value;
                    // This records that the plugin holds the time. Switching off then releases
                    // only a hold set here, not one set some other way.
                    _heldTime = true;
                }
                else if (_heldTime)
                {
                    env.m_debugTimeOfDay = false;
                    _heldTime = false;
                }
                if (_noRain.Value)
                {
                    // The check avoids forcing the weather again every half second.
                    if (env.m_forceEnv != "Clear")
                    {
                        env.SetForceEnvironment("Clear");
                    }
                    // The same rule as the time: only weather forced here is released.
                    _heldWeather = true;
                }
                else if (_heldWeather)
                {
                    env.SetForceEnvironment("");
                    _heldWeather = false;
                }
            }
            if (_god.Value && !player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Inventory inventory = player.GetInventory();
            if (_tools.Value)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item.m_shared.m_useDurability && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && item.m_durability < item.GetMaxDurability())
                    {
                        item.m_durability = item.GetMaxDurability();
                    }
                }
            }
            // Waiting until the player is neither teleporting nor in the intro avoids adding the
            // hammer while arriving.
            if (_hammer.Value && !_gaveHammer && !player.IsTeleporting() && !player.InIntro())
            {
                // The flag is set before the check, so the hammer is offered only once per world,
                // even if the player already has one or the prefab is missing.
                _gaveHammer = true;
                // A hammer is recognised by its drop prefab name.
                if (!inventory.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer"))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer");
                    if (prefab != null)
                    {
                        inventory.AddItem(prefab, 1);
                    }
                }
            }
        }

        // In the no-cost mode every piece icon in the build menu stays white.
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            // This runs after the game has coloured the build menu in Update, so its colours are
            // overwritten each frame.
            if (!_active || player == null || !player.m_noPlacementCost || hud == null || !Hud.IsPieceSelectionVisible())
            {
                return;
            }
            if (hud.m_buildUi != null)
            {
                foreach (BuildUiPieceButton button in hud.m_buildUi.m_pieceButtons)
                {
                    if (button != null && button.m_icon != null && button.m_icon.color != Color.white)
                    {
                        button.m_icon.color = Color.white;
                    }
                }
            }
            foreach (Hud.PieceIconData icon in hud.m_pieceIcons)
            {
                if (icon?.m_icon != null && icon.m_icon.color != Color.white)
                {
                    icon.m_icon.color = Color.white;
                }
            }
        }

        // \u2500\u2500\u2500 flying through things \u2500\u2500\u2500
        // Your own body stops colliding, the camera is neither blocked nor kept
        // above the water, and the under-world check is skipped.

        [HarmonyPatch(typeof(Character), nameof(Character.UnderWorldCheck))]
        [HarmonyPrefix]
        private static bool UnderWorld(Character __instance) => !_noclip || __instance != Player.m_localPlayer;

        private static void Noclip(Player player)
        {
            bool want = _active && _through.Value && player != null && player.IsDebugFlying();
            // Everything below runs only when the state changes. That way the camera values are
            // saved once on entering, not overwritten by the zeroed ones.
            if (want == _noclip)
            {
                return;
            }
            _noclip = want;
            if (player != null && player.m_body != null)
            {
                player.m_body.detectCollisions = !want;
            }
            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                if (want)
                {
                    // The player's own mask and water distance are saved first, so leaving can put
                    // them back.
                    _cameraMask = camera.m_blockCameraMask.value;
                    camera.m_blockCameraMask = 0;
                    _waterDistance = camera.m_minWaterDistance;
                    // This very low minimum lets the camera go below the water surface.
                    camera.m_minWaterDistance = -100000f;
                }
                else
                {
                    if (_cameraMask != 0)
                    {
                        camera.m_blockCameraMask = (LayerMask)_cameraMask;
                    }
                    if (_waterDistance > -1000f)
                    {
                        camera.m_minWaterDistance = _waterDistance;
                    }
                }
            }
            // Leaving the flight somewhere underground: drop out of the ground
            // instead of sinking through to the under-world.
            if (want || player == null || ZoneSystem.instance == null)
            {
                return;
            }
            Vector3 here = player.transform.position;
            float ground = ZoneSystem.instance.GetGroundHeight(here);
            // Being more than 0.3 m below the ground counts as stuck. The player is placed 0.2 m
            // above it.
            if (here.y < ground - 0.3f)
            {
                here.y = ground + 0.2f;
                player.transform.position = here;
                if (player.m_body != null)
                {
                    // The rigidbody is moved and stopped as well, so its position and speed do not
                    // carry the player back down.
                    player.m_body.position = here;
                    player.m_body.linearVelocity = Vector3.zero;
                }
            }
        }

        private static bool Typing()
        {
            // Keys are ignored while chat, the console, a text field, the menu, the inventory or
            // the map is open, so typing does not fly or change the time.
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
        }
    }
}
