/*
 * Hooks the Start methods of GameNetworkManager and MenuManager so the grenade prefab is built by
 * whichever runs first; Build skips once Registry.Prefab exists and logs any exception instead of
 * rethrowing it.
 */
using HarmonyLib;
using UnityEngine;

namespace ShockwaveGrenade;

// Builds the item once the network manager is up.
[HarmonyPatch]
internal static class RegistryPatches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GameNetworkManagerStart()
    {
        Build("GameNetworkManager.Start");
    }

    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyPostfix]
    private static void MenuManagerStart()
    {
        Build("MenuManager.Start");
    }

    private static void Build(string from)
    {
        if (Registry.Prefab != null) return;
        Plugin.Log.LogInfo($"Shockwave: building the item ({from}).");
        try { Registry.BuildPrefab(); }
        catch (System.Exception e) { Plugin.Log.LogError($"Shockwave: building the item failed: {e}"); }
    }
}
