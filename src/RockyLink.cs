using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ShockwaveGrenade;

// Optional link to the Rocky companion. Resolved lazily by type name:
// without Rocky installed this finds nothing.
internal static class RockyLink {
    /// <summary>
    /// Set after the first lookup, even a failed one, so TypeByName runs only once when Rocky is
    /// absent.
    /// </summary>
    private static bool _looked;
    private static System.Type _type;

    private static System.Type RockyType {
        get {
            if (!_looked) {
                _looked = true;
                _type = AccessTools.TypeByName("RockyCompanion.Rocky");
            }
            return _type;
        }
    }

    internal static Transform Find() {
        System.Type t = RockyType;
        if (t == null) return null;
        // Instance is read reflectively. Anything that isn't a Component gives null.
        var inst = Traverse.Create(t).Property("Instance").GetValue() as Component;
        return inst != null ? inst.transform : null;
    }

    // Awake, ship landed and not leaving.
    internal static bool CanLaunch(Transform rocky) {
        // IsAwake is read by name from the Rocky component on this transform.
        if (!Traverse.Create(rocky.GetComponent(RockyType)).Property("IsAwake").GetValue<bool>())
            return false;
        StartOfRound sor = StartOfRound.Instance;
        return sor != null && sor.shipHasLanded && !sor.inShipPhase && !sor.shipIsLeaving;
    }

    // On the host, clear Rocky's old path and stuck tracking so it plans
    // afresh from where it landed.
    internal static void Landed(Transform rocky) {
        // Only the host resets Rocky's planning, though every machine plays the flight.
        if (!Net.IsHost || rocky == null || RockyType == null) return;
        Traverse rk = Traverse.Create(rocky.GetComponent(RockyType));
        try {
            rk.Field("_path").SetValue(null);
            rk.Field("_nextPath").SetValue(0f);
            rk.Field("_lastPos").SetValue(rocky.position);
            rk.Field("_stuck").SetValue(0f);
        } catch (System.Exception ex) {
            Plugin.Log.LogWarning($"Shockwave: Rocky landing reset: {ex.Message}");
        }
    }
}
