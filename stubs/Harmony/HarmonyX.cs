// Stand-in for the two members that the loader's own fork of Harmony adds to HarmonyLib.Harmony
// (the fork is not served here): they hand on to Lib.Harmony from NuGet.
using System;
using System.Linq;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        extension(Harmony)
        {
            // A new instance under that id, with every patch method of the type applied.
            public static Harmony CreateAndPatchAll(Type type, string id)
            {
                var harmony = new Harmony(id);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            // Removes the patches made under this instance's id only, by their owner.
            public void UnpatchSelf()
            {
                foreach (var method in harmony.GetPatchedMethods().ToList())
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            }
        }
    }
}
