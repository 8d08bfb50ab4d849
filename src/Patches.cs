using HarmonyLib;
using UnityEngine;

namespace PlayerThreatLevel
{
    // Load the threat level once the local player is fully set up on spawn.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnedPatch
    {
        /// <summary>
        /// Only the local player's mask is loaded, because SetMask writes only on the owning peer.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Threat.LoadFromSave(__instance);
            }
        }
    }

    // Register every creature in the game as a config toggle, once the
    // prefabs exist.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CreatureRegisterPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Boss keys are settled first, so later key checks use the final boss table.
            PlayerThreatLevel.DetectDeepNorthBossKey(__instance.m_prefabs);
            PlayerThreatLevel.RegisterCreatures(__instance.m_prefabs);
        }
    }
}
