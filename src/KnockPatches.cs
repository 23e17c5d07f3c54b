using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ShockwaveGrenade;

/// <summary>
/// While grenade-flight owns an enemy's motion (<see cref="Flights.IsFlying"/>), the game's
/// per-interval AI thinking is skipped and the enemy's contact collider does nothing. Every
/// other enemy goes on as normal.
/// </summary>
[HarmonyPatch]
internal static class KnockPatches
{
    private static bool _intervalsPatched;

    /// <summary>
    /// Every concrete enemy declares its own <c>DoAIInterval</c>, so one prefix on the base class
    /// never sees it run. They are discovered at patch time instead.
    /// </summary>
    internal static void PatchAIIntervals(Harmony harmony)
    {
        if (_intervalsPatched || harmony == null) return;
        // Set before any patching, so a later call never adds a second prefix even if this pass
        // throws midway.
        _intervalsPatched = true;

        var skip = new HarmonyMethod(typeof(KnockPatches), nameof(SkipWhileFlying));
        var done = 0;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception) { continue; }

            foreach (var type in types)
            {
                // Open generic types have no concrete method for Harmony to patch.
                if (type == null || type.ContainsGenericParameters) continue;
                if (!typeof(EnemyAI).IsAssignableFrom(type)) continue;

                MethodInfo m;
                try
                {
                    // DeclaredOnly means each override is patched once, on the type that declares
                    // it.
                    m = type.GetMethod("DoAIInterval",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                catch (Exception) { continue; }  // a type that can't be inspected is skipped
                if (m == null || m.IsAbstract) continue;

                try { harmony.Patch(m, prefix: skip); done++; }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        $"Shockwave: couldn't pause {type.FullName}.DoAIInterval in flight: {e.Message}");
                }
            }
        }

        Plugin.Log.LogInfo($"Shockwave: AI pause in flight hooked on {done} enemy types.");
    }

    /// <summary>
    /// Returning false skips the original; an enemy not in flight gets true and thinks as usual.
    /// </summary>
    private static bool SkipWhileFlying(EnemyAI __instance) => !Flights.IsFlying(__instance);

    /// <summary>
    /// An enemy in flight doesn't touch whatever it is flung past.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
    [HarmonyPrefix]
    private static bool OnTriggerStay(EnemyAICollisionDetect __instance)
        => __instance.mainScript == null || !Flights.IsFlying(__instance.mainScript);
}
