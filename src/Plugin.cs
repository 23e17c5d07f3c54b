/*
 * Sets up the mod when the plugin loads. It binds the config entries into three sections: "Store
 * (host)", "Shockwave (host)" and "Local". It then applies every Harmony patch in the assembly and
 * loads the embedded assets. The entries are static, so other classes read them directly. Price
 * and Charges are also sent from host to clients by Net.SendConfig.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ShockwaveGrenade;

/// Shockwave grenade.
///
/// A store item: throw it and it goes off where it lands, launching players in range up into
/// the air and away from the blast, with no fall damage until they land. Monsters in range are
/// stunned instead of moved; the Cruiser can be pushed too.
[BepInPlugin("zenlebex.lethalcompany.shockwavegrenade", "Shockwave Grenade", "0.1.0")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// PatchAll in Awake patches the whole assembly under this id, including NetPatches.
    /// </summary>
    private readonly Harmony _harmony = new("zenlebex.lethalcompany.shockwavegrenade");

    /// <summary>
    /// Null until Awake runs; every other class logs through it.
    /// </summary>
    internal static ManualLogSource Log;

    internal static ConfigEntry<int> Price;
    /// <summary>
    /// Net.Charges prefers the host's synced value and clamps it to at least 1, so 0 or a negative
    /// entry still gives one throw.
    /// </summary>
    internal static ConfigEntry<int> Charges;
    internal static ConfigEntry<bool> LaunchOthers;
    internal static ConfigEntry<float> BlastRadius;
    internal static ConfigEntry<float> UpForce;
    internal static ConfigEntry<float> OutForce;
    internal static ConfigEntry<float> EnemyStunSeconds;
    internal static ConfigEntry<float> NoFallDamageAfterLanding;
    internal static ConfigEntry<float> NoFallDamageMaxSeconds;
    internal static ConfigEntry<bool> PushCruiser;
    internal static ConfigEntry<float> NoiseRange;
    internal static ConfigEntry<bool> ScreenShake;

    private void Awake()
    {
        Log = Logger;

        // Registry.ApplyPrice skips values of zero or less, so such a price never overrides the
        // one set in BuildPrefab.
        Price = Config.Bind("Store (host)", "Price", 120, "Store price in credits (Zenlebex, q_9b6b2aa2babd49ba).");
        Charges = Config.Bind("Store (host)", "Charges", 3, "Throws per grenade. It stays in your hand until the last one.");

        LaunchOthers = Config.Bind("Shockwave (host)", "Launch other players", true,
            "Launch every player in range, not only the thrower.");
        BlastRadius = Config.Bind("Shockwave (host)", "Blast radius", 6f, "Metres.");
        UpForce = Config.Bind("Shockwave (host)", "Up force", 50f,
            "Upward push. 50 is about 8 m high on open ground.");
        OutForce = Config.Bind("Shockwave (host)", "Out force", 20f,
            "Push away from the blast. 20 is about 8-9 m sideways.");
        EnemyStunSeconds = Config.Bind("Shockwave (host)", "Enemy stun seconds", 1.5f,
            "Stun enemies in range for this long (0 = off). Enemies are never moved.");
        NoFallDamageAfterLanding = Config.Bind("Shockwave (host)", "No fall damage after landing", 1f,
            "Seconds of fall-damage protection left after your first landing.");
        NoFallDamageMaxSeconds = Config.Bind("Shockwave (host)", "No fall damage max seconds", 10f,
            "The protection never lasts longer than this after a launch.");
        PushCruiser = Config.Bind("Shockwave (host)", "Push Cruiser", false,
            "Push the Company Cruiser too (like a landmine does).");
        NoiseRange = Config.Bind("Shockwave (host)", "Noise range", 15f,
            "Monsters within this range hear the blast.");

        // The only entry not under a host section; it is never sent over the network.
        ScreenShake = Config.Bind("Local", "Screen shake", true,
            "Shake your camera a little when a blast goes off near you.");

        // Load only fills the asset fields; BuildPrefab builds the item later and gives up if
        // ModelAsset is still null.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Registry.Load();
        Log.LogInfo("Shockwave Grenade 0.1.0 loaded.");
    }
}
