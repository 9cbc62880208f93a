// Stand-in for a loadout mod (Casualties Prepared: starter kits): a loader plug-in that adds a starter kit to the
// character's starting loadout. The Daily Seeds plug-in only detects it by its GUID.
using BepInEx;
using HarmonyLib;

namespace CasPrepared
{
    [BepInPlugin("com.casprepared.loadout", "Casualties Prepared", "1.0.0")]
    public sealed class PreparedPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.casprepared.loadout").PatchAll(typeof(PreparedPlugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.FinishLayer))]
    internal static class StarterKit
    {
        // The game hands out its loadout when the first layer is finished; the kit comes with it.
        private static void Postfix(WorldGeneration __instance)
        {
            if (__instance.biomeDepth == 0 && PlayerCamera.main != null) PlayerCamera.main.body.inventory.Add("starter kit");
        }
    }
}
