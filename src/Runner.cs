using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ShockwaveGrenade;

// Scene work for the Mod Menu entries: spawning a grenade and spawning test enemies.
internal class Runner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Enemy coroutines run on this instance and are skipped while it is null.
    /// </summary>
    internal static Runner Instance;

    // Enemy AI type names, plus the in-game labels for the menu.
    internal static readonly string[] Enemies = { "SpringManAI", "HoarderBugAI", "MaskedPlayerEnemy", "ForestGiantAI" };
    internal static readonly string[] EnemyLabels = { "Coil-head", "Hoarding bug", "Masked", "Forest Keeper" };

    private void Awake() { Instance = this; }

    // ===================================================== grenade =====

    // Returns the result message for Mod Menu (null on failure).
    internal static string SpawnGrenade(PlayerControllerB player)
    {
        if (Registry.Prefab == null) { Plugin.Log.LogWarning("Shockwave: the grenade item isn't built."); return null; }
        // Places the grenade 1.5 m ahead of the player and 0.5 m above their position.
        Vector3 pos = player.transform.position + player.transform.forward * 1.5f + Vector3.up * 0.5f;
        RoundManager rm = RoundManager.Instance;
        // Parented under the round's scrap container when one exists, otherwise at the scene root.
        Transform parent = rm != null && rm.spawnedScrapContainer != null ? rm.spawnedScrapContainer : null;
        GameObject go = UnityEngine.Object.Instantiate(Registry.Prefab, pos, Quaternion.identity, parent);
        go.SetActive(true);
        ShockwaveGrenadeItem grenade = go.GetComponent<ShockwaveGrenadeItem>();
        // Reset before Spawn so that the grenade starts with no throws used.
        if (grenade != null) { grenade.Used = 0; grenade.fallTime = 0f; }
        // With destroyWithScene false, the object is not destroyed when the scene unloads.
        go.GetComponent<NetworkObject>().Spawn(destroyWithScene: false);
        Plugin.Log.LogInfo($"Shockwave: grenade spawned at {pos} (Mod Menu).");
        return "spawned a Shockwave grenade";
    }

    // Enemies need a loaded round on a moon.
    internal static string EnemyUnavailable()
    {
        RoundManager rm = RoundManager.Instance;
        StartOfRound sor = StartOfRound.Instance;
        // Any of these conditions means no round is running where enemies can spawn.
        if (rm == null || sor == null || rm.currentLevel == null || sor.inShipPhase || !sor.shipHasLanded
            || !rm.currentLevel.spawnEnemiesAndScrap)
            return "land on a moon first";
        return null;
    }

    // Spawn one enemy on walkable ground in front of the player, facing them.
    internal static string SpawnEnemy(PlayerControllerB player, int index)
    {
        RoundManager rm = RoundManager.Instance;
        string unavailable = EnemyUnavailable();
        if (unavailable != null) { HUD("Shockwave", unavailable); return null; }

        bool outside = !player.isInsideFactory;
        string cls = Enemies[index];
        // The Forest Keeper can only be placed outside.
        if (!outside && cls == "ForestGiantAI")
        { HUD("Shockwave", "Forest Keeper: go outside first."); return null; }

        // Matches the AI component's class name across all loaded EnemyType assets; the first
        // match wins.
        EnemyType type = Resources.FindObjectsOfTypeAll<EnemyType>()
            .FirstOrDefault(t => t != null && t.enemyPrefab != null
                && t.enemyPrefab.GetComponentInChildren<EnemyAI>() != null
                && t.enemyPrefab.GetComponentInChildren<EnemyAI>().GetType().Name == cls);
        if (type == null)
        {
            Plugin.Log.LogWarning($"Shockwave: no {cls} enemy type found.");
            HUD("Shockwave", $"No {EnemyLabels[index]} in this game.");
            return null;
        }

        // Straight ahead on the floor: project the facing direction out, then let
        // the navmesh pick the nearest walkable point.
        Vector3 ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // Searches within 4 m of the point 8 m ahead. GotNavMeshPositionResult reports whether a
        // point was found.
        Vector3 drop = rm.GetNavMeshPosition(player.transform.position + ahead * 8f, default, 4f);
        if (!rm.GotNavMeshPositionResult)
        { HUD("Shockwave", "No walkable ground 8 m ahead. Face open floor and try again."); return null; }

        // Facing along -ahead turns the enemy toward the player.
        float yaw = Quaternion.LookRotation(-ahead).eulerAngles.y;
        NetworkObjectReference handle = rm.SpawnEnemyGameObject(drop, yaw, -1, type);
        Plugin.Log.LogInfo($"Shockwave: {type.enemyName} spawned at {drop} ({(outside ? "outside" : "inside")}) (Mod Menu).");
        // Runs only when the placement side differs from the type's default, and only if the
        // spawned object can be retrieved.
        if (outside != type.isOutsideEnemy && handle.TryGet(out NetworkObject no) && Instance != null)
            Instance.StartCoroutine(MarkOutside(no, outside));
        return "spawned a " + EnemyLabels[index] + " to throw";
    }

    private static void HUD(string title, string text)
    {
        Plugin.Log.LogWarning($"{title}: {text}");
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip(title, text, isWarning: false, useSave: false, "LC_Tip1");
    }

    // A couple of frames after the spawn, mark the enemy as inside or outside to match where it was placed.
    private static IEnumerator MarkOutside(NetworkObject no, bool outside)
    {
        yield return null;
        yield return null;
        // The enemy may have been removed or killed during the wait, so both cases are checked.
        EnemyAI ai = no != null ? no.GetComponentInChildren<EnemyAI>() : null;
        if (ai != null && !ai.isEnemyDead) ai.SetEnemyOutside(outside);
    }
}
