/*
 * Checks plug-in start-up. Loading a world named Creative must log its flat terrain, attach each
 * of the eight listed modules to the manager object and raise no engine errors. The game methods
 * patched under the plug-in's Guid must match a fixed list exactly. A world under any other name
 * must not be treated as creative.
 */
using System.Linq;
using HarmonyLib;
using NorroVia;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void Loader_runs_Awake_to_its_end_and_a_world_named_Creative_is_creative()
    {
        Host.World("Creative");
        Assert.Contains(Host.Log, l => l.Contains("creative world 'Creative': flat 1500 m around (0, 0) at 36 m"));
        foreach (var module in new[] { "Mirror", "Windows", "BuildMaterials", "WoodSwap", "Schematics", "RemoveBuilding", "StabilityMeter", "Tools" })
            Assert.Contains(Host.Manager.GetComponents<MonoBehaviour>(), b => b.GetType().Name == module);
        Assert.Empty(EngineLoop.Errors);
        // Names are deduplicated and sorted ordinally, so the comparison fails on any added,
        // dropped or renamed patch but never on the order Harmony reports them in.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
            .Select(m => m.DeclaringType.Name + "." + m.Name).Distinct().OrderBy(n => n, System.StringComparer.Ordinal);
        Assert.Equal(("BuildUiPieceButton.UpdateRequirements Character.UnderWorldCheck ClutterSystem.GetPatchBiomes CookingStation.GetDeltaTime "
            + "CookingStation.UpdateCooking CreatureSpawner.Spawn DropOnDestroyed.OnDestroyed EnvMan.SetEnv Fermenter.GetFermentationTime "
            + "Fireplace.UpdateFireplace GameCamera.UpdateMouseCapture Piece.Awake Piece.DropResources Piece.OnDestroy Player.HaveRequirements "
            + "Player.PlacePiece Player.TakeInput Player.TryPlacePiece Player.UpdatePlacement Player.UseStamina RandEventSystem.SetRandomEvent "
            + "ShieldGenerator.UpdateShield Smelter.GetDeltaTime Smelter.UpdateSmelter SpawnArea.SelectWeightedPrefab SpawnSystem.Spawn "
            + "WearNTear.Awake WearNTear.Destroy WearNTear.HaveSupport WearNTear.OnDestroy WearNTear.OnPlaced WearNTear.RPC_CreateFragments "
            + "WearNTear.Remove WorldGenerator.GetBiome WorldGenerator.GetBiomeHeight WorldGenerator.Initialize ZoneSystem.PlaceLocations "
            + "ZoneSystem.PlaceVegetation").Split(' '), patched);
        Host.World("Other");
        // This passes only if loading the second world starts a fresh log, since the first world's
        // line contained these same words.
        Assert.DoesNotContain(Host.Log, l => l.Contains("creative world"));
    }
}
