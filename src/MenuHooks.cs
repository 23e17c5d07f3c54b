/*
 * Registers the mod menu's test tab and its settings, and defines the per-grenade blast settings
 * sent to every client. Register adds the test buttons and the enemy choice first, then calls
 * AllSettings inside a try, so a failure there leaves the test tab in place. NoPlayer gives a
 * shared reason string that the tab's availability callbacks return, with null meaning the action
 * can run. BlastParams copies the current config values once through FromConfig and is written to
 * and read from a network buffer in one fixed field order.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModMenu;
using Unity.Netcode;
using UnityEngine;

namespace ShockwaveGrenade;

/// <summary>
/// The test tab and the launch table in the mod menu's settings screen.
/// Nothing below touches a menu type until <see cref="Register"/> runs, because the menu DLL
/// may not be installed at all.
/// </summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "Shockwave";

    /// <summary>
    /// NoInlining keeps the menu type references inside this method's own body, so they are only
    /// resolved when Register itself runs and not when a caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        MenuApi.Button(Tab, "Blast sound", () => Registry.BlastSource, false, false,
            () => Registry.BlastSource);

        // The prefab check is tested first, so a missing grenade item is reported even when a
        // player is present.
        MenuApi.Button(Tab, "Spawn grenade", () => Runner.SpawnGrenade(Player()), true, true,
            () => Registry.Prefab == null ? "grenade item not built" : NoPlayer());

        // The player reason takes priority; Runner.EnemyUnavailable is only consulted once
        // NoPlayer returns null.
        MenuApi.Choice(Tab, "Spawn test enemy", Runner.EnemyLabels,
            i => Runner.SpawnEnemy(Player(), i), true, true, () => NoPlayer() ?? Runner.EnemyUnavailable(),
            "8 m ahead, to throw");

        // Any exception from registering settings is dropped without logging, and the tab keeps
        // the buttons added above.
        try { AllSettings(); } catch (Exception) { }
    }

    /// <summary>
    /// Kept out of line so that a failure to resolve anything in this body happens at the call
    /// inside Register's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllSettings()
    {
        MenuApi.Setting(Tab, Plugin.LaunchOthers, "Launch other players");
        MenuApi.Setting(Tab, Plugin.PushCruiser, "Push the Cruiser");
        MenuApi.Setting(Tab, Plugin.LaunchEnemies, "Launch enemies");
        MenuApi.Setting(Tab, Plugin.LaunchItems, "Launch items");
        MenuApi.Setting(Tab, Plugin.LaunchRocky, "Launch Rocky");
        MenuApi.Setting(Tab, Plugin.ScreenShake, "Screen shake", false,
            tooltip: "yours alone");
        MenuApi.Tuning(() =>
        {
            MenuApi.Setting(Tab, Plugin.Price, "Store price", tooltip: "credits; from the next lobby you host");
            MenuApi.Setting(Tab, Plugin.Charges, "Charges per grenade", tooltip: "from the next lobby you host");
            MenuApi.Setting(Tab, Plugin.BlastRadius, "Blast radius (m)");
            MenuApi.Setting(Tab, Plugin.UpForce, "Launch up force");
            MenuApi.Setting(Tab, Plugin.OutForce, "Launch out force");
            MenuApi.Setting(Tab, Plugin.LaunchGravity, "Gravity while launched", tooltip: "0.1 to 1");
            MenuApi.Setting(Tab, Plugin.EnemyStunSeconds, "Enemy stun seconds");
            MenuApi.Setting(Tab, Plugin.NoFallDamageAfterLanding, "No fall damage after landing (s)");
            MenuApi.Setting(Tab, Plugin.NoFallDamageMaxSeconds, "No fall damage at most (s)");
            MenuApi.Setting(Tab, Plugin.NoiseRange, "Noise range (m)");
            MenuApi.Setting(Tab, Plugin.EnemyHeight, "Enemy launch height");
            MenuApi.Setting(Tab, Plugin.EnemyDistance, "Enemy launch distance");
            MenuApi.Setting(Tab, Plugin.HeavyScale, "Heavy enemy scale");
            MenuApi.Setting(Tab, Plugin.GiantScale, "Giant enemy scale");
            MenuApi.Setting(Tab, Plugin.HeavyEnemies, "Heavy enemies", tooltip: "comma separated");
            MenuApi.Setting(Tab, Plugin.GiantEnemies, "Giant enemies", tooltip: "comma separated");
            MenuApi.Setting(Tab, Plugin.ImmuneEnemies, "Immune enemies", tooltip: "comma separated");
            MenuApi.Setting(Tab, Plugin.ItemHeight, "Item launch height");
            MenuApi.Setting(Tab, Plugin.ItemDistance, "Item launch distance");
        });
    }

    private static PlayerControllerB Player() => GameNetworkManager.Instance.localPlayerController;

    /// <summary>Why the local tab buttons can't be used right now, or null when they can.</summary>
    private static string NoPlayer()
    {
        // The null-conditional lets this run before the network manager exists, and then it
        // reports "not in a game".
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null) return "not in a game";
        if (p.isPlayerDead) return "you're dead";
        return null;
    }
}

/// <summary>
/// The rule for one grenade, carried inside the flight batch so that every client flies the
/// same one.
/// </summary>
internal struct BlastParams
{
    public float Up;
    public float Out;
    public float Radius;
    public float Stun;
    public float After;
    public float Max;
    public float Noise;
    public float Gravity;
    public bool LaunchOthers;
    public bool PushCruiser;

    /// <summary>
    /// Only Gravity is clamped here, e.g. a configured 0 becomes 0.1 and 1.5 becomes 1. Every other
    /// value is passed through as configured.
    /// </summary>
    public static BlastParams FromConfig() => new BlastParams
    {
        Up = Plugin.UpForce.Value,
        Out = Plugin.OutForce.Value,
        Radius = Plugin.BlastRadius.Value,
        Stun = Plugin.EnemyStunSeconds.Value,
        After = Plugin.NoFallDamageAfterLanding.Value,
        Max = Plugin.NoFallDamageMaxSeconds.Value,
        Noise = Plugin.NoiseRange.Value,
        Gravity = Mathf.Clamp(Plugin.LaunchGravity.Value, 0.1f, 1f),
        LaunchOthers = Plugin.LaunchOthers.Value,
        PushCruiser = Plugin.PushCruiser.Value
    };

    /// <summary>
    /// Fields are written back to back with no tags or lengths, so Read must consume them in
    /// exactly this order. A new field has to go at the same position in both methods.
    /// </summary>
    public void Write(FastBufferWriter w)
    {
        w.WriteValueSafe(in Up);
        w.WriteValueSafe(in Out);
        w.WriteValueSafe(in Radius);
        w.WriteValueSafe(in Stun);
        w.WriteValueSafe(in After);
        w.WriteValueSafe(in Max);
        w.WriteValueSafe(in Noise);
        w.WriteValueSafe(in Gravity);
        w.WriteValueSafe(in LaunchOthers);
        w.WriteValueSafe(in PushCruiser);
    }

    /// <summary>
    /// Mirrors Write field for field. The Safe reads check the remaining buffer size before
    /// reading, so a shorter batch makes a read fail rather than return partial data.
    /// </summary>
    public static BlastParams Read(FastBufferReader r)
    {
        BlastParams p = default;
        r.ReadValueSafe(out p.Up);
        r.ReadValueSafe(out p.Out);
        r.ReadValueSafe(out p.Radius);
        r.ReadValueSafe(out p.Stun);
        r.ReadValueSafe(out p.After);
        r.ReadValueSafe(out p.Max);
        r.ReadValueSafe(out p.Noise);
        r.ReadValueSafe(out p.Gravity);
        r.ReadValueSafe(out p.LaunchOthers);
        r.ReadValueSafe(out p.PushCruiser);
        return p;
    }
}
