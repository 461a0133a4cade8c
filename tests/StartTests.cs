using System.Linq;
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
        Host.World("Other");
        Assert.DoesNotContain(Host.Log, l => l.Contains("creative world"));
    }
}
