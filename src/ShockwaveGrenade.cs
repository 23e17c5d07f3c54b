/*
 * Adds a throwable item with limited charges. A throw is handed to Net.RequestThrow, and the
 * remaining count comes back through OnThrown on each client, which updates Used and despawns the
 * item after the last charge. A Blast component flies the projectile along a short arc to a floor
 * point. On arrival, Explode plays sound, light and a RingFx ring, makes noise, stuns enemies and
 * may push the vehicle, and it launches only the local player if that player is in range.
 * BlastParams bundles the config values and serializes them in a fixed field order. FallGuard
 * shares static state across a launch: Launch opens a no-fall-damage window, the Update postfix
 * shortens it on landing, and two prefixes drop fall damage while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ShockwaveGrenade;

/// <summary>
/// Throwable shockwave grenade with a limited number of charges.
/// The blast launches players in range, stuns enemies and can push the cruiser;
/// FallGuard keeps the launched local player from taking fall damage.
/// </summary>
public class ShockwaveGrenadeItem : GrabbableObject
{
    /// <summary>
    /// Layer mask used by both raycasts in ThrowDestination.
    /// </summary>
    private const int BlockMask = 268437761;
    private const float Cooldown = 0.75f;
    /// <summary>
    /// Starts at -10 so the first press always clears the 0.75 s cooldown.
    /// </summary>
    private float _lastThrow = -10f;

    /// <summary>
    /// Charges already spent; saved with the item.
    /// </summary>
    internal int Used;

    /// <summary>
    /// Set once the last charge has been thrown, so the item is not used again.
    /// </summary>
    private bool _gone;

    /// <summary>
    /// Filled in Start, including inactive children; LateUpdate skips its work while this is still
    /// null.
    /// </summary>
    private Renderer[] _renderers;
    private MaterialPropertyBlock _mpb;

    /// <summary>
    /// Clamped so a Used above Net.Charges reads as 0 rather than negative; for example, 3 charges
    /// with Used 1 gives 2.
    /// </summary>
    internal int ChargesLeft => Mathf.Max(0, Net.Charges - Used);

    public override void Start()
    {
        base.Start();
        _renderers = GetComponentsInChildren<Renderer>(true);
        _mpb = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Stores the spent charges with the saved item.
    /// </summary>
    public override int GetItemDataToSave() => Used;

    /// <summary>
    /// Negative save data is clamped to 0, so a loaded value never shows more charges than
    /// Net.Charges.
    /// </summary>
    public override void LoadItemSaveData(int saveData) =>
        Used = Mathf.Max(0, saveData);

    /// <summary>
    /// Refreshes the control tips, so the shown count is current.
    /// </summary>
    public override void EquipItem()
    {
        base.EquipItem();
        SetControlTipsForItem();
    }

    /// <summary>
    /// Shows the throw tip with the remaining charges for the local holder.
    /// </summary>
    public override void SetControlTipsForItem()
    {
        // Only the owning client whose local player is the holder touches the HUD; other clients
        // would otherwise overwrite their own control tips.
        if (!IsOwner
            || playerHeldBy == null
            || playerHeldBy != GameNetworkManager.Instance.localPlayerController) return;

        HUDManager.Instance.ChangeControlTipMultiple(
            new[] { $"Throw shockwave ({ChargesLeft} left) : [LMB]" },
            holdingItem: true, itemProperties);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Acts on the press only; the release call with buttonDown false is ignored.
        if (!buttonDown || _gone || playerHeldBy == null) return;

        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        if (playerHeldBy != me) return;

        // The checks run before _lastThrow is updated, so a rejected press does not restart the
        // cooldown. For example, after a throw at t=5 a press at t=5.5 is rejected (0.5 < 0.75),
        // and one at t=5.8 goes through.
        if (Time.time - _lastThrow < Cooldown || ChargesLeft <= 0) return;
        _lastThrow = Time.time;

        Transform cam = playerHeldBy.gameplayCamera.transform;
        // Spawns the projectile 0.6 m ahead of the camera, 0.25 m below it and 0.2 m to the right.
        Vector3 origin = cam.position + cam.forward * 0.6f - cam.up * 0.25f + cam.right * 0.2f;
        Vector3 dest = ThrowDestination(cam);
        Plugin.Log.LogInfo(
            $"Shockwave: throw from {origin} to {dest} ({ChargesLeft} left before this one).");

        // This method does not change Used; OnThrown sets it from the count passed back.
        Net.RequestThrow(this, origin, dest);
    }

    /// <summary>
    /// Aims up to 12 m ahead (or 10 m if nothing is hit), then drops the point onto the floor below, at most 30 m down.
    /// </summary>
    internal static Vector3 ThrowDestination(Transform cam)
    {
        var aim = new Ray(cam.position, cam.forward);
        // Backing off 0.05 m from the hit keeps the point in front of the surface, so the downward
        // ray starts outside it.
        Vector3 point = Physics.Raycast(aim, out var hit, 12f, BlockMask, QueryTriggerInteraction.Ignore)
            ? aim.GetPoint(hit.distance - 0.05f)
            : aim.GetPoint(10f);

        var down = new Ray(point, Vector3.down);
        // With no floor within 30 m, the destination is the point 30 m straight below.
        if (!Physics.Raycast(down, out hit, 30f, BlockMask, QueryTriggerInteraction.Ignore))
            return down.GetPoint(30f);

        // Lifted 0.05 m so the blast point sits just above the floor.
        return hit.point + Vector3.up * 0.05f;
    }

    /// <summary>
    /// Runs on all clients after a throw. Once no charges are left, the holder despawns the item,
    /// otherwise the host despawns it if nobody holds it.
    /// </summary>
    internal void OnThrown(int chargesLeft)
    {
        // Every client derives Used from the same count: 3 charges with chargesLeft 1 gives Used
        // 2.
        Used = Mathf.Max(0, Net.Charges - chargesLeft);
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        bool mine = playerHeldBy != null && playerHeldBy == me && isHeld;

        if (mine && chargesLeft > 0) SetControlTipsForItem();

        // _gone makes the despawn happen at most once per item on this client, and it also blocks
        // ItemActivate.
        if (chargesLeft > 0 || _gone) return;
        _gone = true;

        if (mine)
        {
            playerHeldBy.DespawnHeldObject();
            HUDManager.Instance?.ClearControlTips();
            return;
        }

        // When nobody holds the item, only the host despawns it, and only while it is still
        // spawned.
        if (Net.IsHost && !isHeld && NetworkObject != null && NetworkObject.IsSpawned)
            NetworkObject.Despawn();
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        if (_renderers == null) return;

        // The multiplier swings between 4 × 0.4 = 1.6 and 4 × 1.0 = 4, with a period of about 1.57
        // s.
        float glow = 4f * (0.7f + 0.3f * Mathf.Sin(Time.time * 4f));
        foreach (Renderer r in _renderers)
        {
            if (r == null) continue;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only materials whose name starts with M_Shock_Core get the glow; the property
                // block is set per material index, so other slots keep their look.
                if (mats[i] == null || !mats[i].name.StartsWith("M_Shock_Core")) continue;
                r.GetPropertyBlock(_mpb, i);
                _mpb.SetColor("_EmissiveColor", Registry.CoreColor * glow);
                r.SetPropertyBlock(_mpb, i);
            }
        }
    }
}

/// <summary>
/// Snapshot of the config values for one blast; Up and Out feed the launch impulse, and Radius
/// bounds the player, enemy and vehicle checks.
/// </summary>
internal struct BlastParams
{
    public float Up, Out, Radius, Stun, After, Max, Noise;
    public bool LaunchOthers, PushCruiser;

    public static BlastParams FromConfig() => new()
    {
        Up = Plugin.UpForce.Value,
        Out = Plugin.OutForce.Value,
        Radius = Plugin.BlastRadius.Value,
        Stun = Plugin.EnemyStunSeconds.Value,
        After = Plugin.NoFallDamageAfterLanding.Value,
        Max = Plugin.NoFallDamageMaxSeconds.Value,
        Noise = Plugin.NoiseRange.Value,
        LaunchOthers = Plugin.LaunchOthers.Value,
        PushCruiser = Plugin.PushCruiser.Value,
    };

    /// <summary>
    /// The field order must match Read exactly: seven floats, then two bools.
    /// </summary>
    public void Write(FastBufferWriter w)
    {
        w.WriteValueSafe(in Up); w.WriteValueSafe(in Out); w.WriteValueSafe(in Radius);
        w.WriteValueSafe(in Stun); w.WriteValueSafe(in After); w.WriteValueSafe(in Max);
        w.WriteValueSafe(in Noise); w.WriteValueSafe(in LaunchOthers); w.WriteValueSafe(in PushCruiser);
    }

    public static BlastParams Read(FastBufferReader r)
    {
        BlastParams p = default;
        r.ReadValueSafe(out p.Up); r.ReadValueSafe(out p.Out); r.ReadValueSafe(out p.Radius);
        r.ReadValueSafe(out p.Stun); r.ReadValueSafe(out p.After); r.ReadValueSafe(out p.Max);
        r.ReadValueSafe(out p.Noise); r.ReadValueSafe(out p.LaunchOthers); r.ReadValueSafe(out p.PushCruiser);
        return p;
    }
}

internal class Blast : MonoBehaviour
{
    private const int RoomMask = 256;
    private const int EnemyMask = 1 << 19;
    /// <summary>
    /// Set by Explode together with LastBlastPosition and not read in this class.
    /// </summary>
    internal static float LastBlastTime = -1f;
    private const float RingTime = 0.4f;

    private Vector3 _from, _to;
    private float _t, _duration, _arc;
    private BlastParams _p;
    private PlayerControllerB _thrower;

    internal static Vector3 LastBlastPosition;

    public static void Fly(Vector3 from, Vector3 to, BlastParams p, PlayerControllerB thrower)
    {
        // Falls back to an empty GameObject when the model is missing, so the flight and blast
        // still run.
        GameObject go = Registry.ModelAsset != null ? Instantiate(Registry.ModelAsset) : new GameObject();
        go.name = "ShockwaveProjectile";
        // All colliders are removed, so the flying model never collides.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);

        var b = go.AddComponent<Blast>();
        float d = Vector3.Distance(from, to);
        b._from = from;
        b._to = to;
        b._p = p;
        b._thrower = thrower;
        // Flight time grows with distance at 14 m/s within 0.2–1.1 s, so 7 m takes 0.5 s. The arc
        // peak is 12% of the distance within 0.1–1.5 m, so 10 m gives 1.2 m.
        b._duration = Mathf.Clamp(d / 14f, 0.2f, 1.1f);
        b._arc = Mathf.Clamp(d * 0.12f, 0.1f, 1.5f);
        go.transform.position = from;

        PlayAt(Registry.ThrowClip, from, 0.8f, 20f);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        float u = Mathf.Clamp01(_t / _duration);
        // 4u(1−u) is 0 at both ends and 1 at u=0.5, so the peak height equals _arc and the flight
        // ends exactly at _to.
        transform.position = Vector3.Lerp(_from, _to, u) + Vector3.up * (_arc * 4f * u * (1f - u));
        // Spins 720 degrees per second around the vertical axis.
        transform.rotation = Quaternion.Euler(0f, _t * 720f, 0f);

        if (u < 1f) return;
        // Explode is wrapped so the projectile is still destroyed when the blast throws.
        try { Explode(_to, _p, _thrower); }
        catch (Exception ex) { Plugin.Log.LogError($"Shockwave: blast failed: {ex}"); }
        Destroy(gameObject);
    }

    /// <summary>
    /// Runs on every client: effects for all, the launch only for the local player.
    /// </summary>
    internal static void Explode(Vector3 pos, BlastParams p, PlayerControllerB thrower)
    {
        LastBlastPosition = pos;
        LastBlastTime = Time.time;
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        // bang is null when BlastClip is missing, which the next check handles.
        AudioSource bang = PlayAt(Registry.BlastClip, pos, 1f);
        if (bang != null && Registry.BlastClip != null)
            WalkieTalkie.TransmitOneShotAudio(bang, Registry.BlastClip, 0.9f);

        SpawnRing(pos, p.Radius);

        if (p.Noise > 0f && RoundManager.Instance != null)
            RoundManager.Instance.PlayAudibleNoise(pos, p.Noise, 0.9f);

        // The shake uses a fixed 14 m range, independent of the blast radius.
        if (Plugin.ScreenShake.Value && local != null && HUDManager.Instance != null
            && Vector3.Distance(local.transform.position, pos) < 14f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);

        foreach (PlayerControllerB pl in StartOfRound.Instance.allPlayerScripts)
        {
            // Every in-range player gets a whoosh sound, but only the local player is launched,
            // since each client moves its own player.
            if (!InRange(pl, pos, p, thrower)) continue;

            PlayAt(Registry.WhooshClip, pl.transform.position + Vector3.up, pl == local ? 0.6f : 0.8f, 25f);
            if (pl == local) Launch(local, pos, p);
        }

        if (p.Stun > 0f)
        {
            // An enemy can have several colliders in the sphere; the set makes sure it is stunned
            // once.
            var done = new HashSet<EnemyAI>();
            foreach (Collider c in Physics.OverlapSphere(pos, p.Radius, EnemyMask))
            {
                var det = c.GetComponent<EnemyAICollisionDetect>();
                if (det == null || det.mainScript == null || !done.Add(det.mainScript)) continue;
                // Line of sight is tested on RoomMask, with both ends raised 0.5 m.
                if (Physics.Linecast(pos + Vector3.up * 0.5f, det.mainScript.transform.position + Vector3.up * 0.5f,
                        RoomMask, QueryTriggerInteraction.Ignore)) continue; // walls shield, same as players

                det.mainScript.SetEnemyStunned(true, p.Stun, thrower);
            }
        }

        if (p.PushCruiser)
        {
            var v = FindObjectOfType<VehicleController>();
            // Only the client that owns the vehicle applies the force, and it uses twice the blast
            // radius with an upward modifier of 3.
            if (v != null && v.IsOwner && !v.magnetedToShip && v.mainRigidbody != null
                && Vector3.Distance(v.transform.position, pos) < p.Radius * 2f)
                v.mainRigidbody.AddExplosionForce(p.Up * 50f, pos, p.Radius * 2f, 3f, ForceMode.Impulse);
        }
    }

    private static bool InRange(PlayerControllerB pl, Vector3 pos, BlastParams p, PlayerControllerB thrower)
    {
        // Checks run from cheapest to the line-of-sight cast; any failure excludes the player.
        if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) return false;
        if (!p.LaunchOthers && pl != thrower) return false;
        if (pl.inVehicleAnimation || pl.inAnimationWithEnemy != null) return false;
        if (StartOfRound.Instance.inShipPhase && pl.isInHangarShipRoom) return false;
        if (Vector3.Distance(pl.transform.position, pos) > p.Radius) return false;

        // Line of sight runs from 0.3 m above the blast to 1 m above the player's feet.
        return !Physics.Linecast(pos + Vector3.up * 0.3f, pl.transform.position + Vector3.up * 1f,
            RoomMask, QueryTriggerInteraction.Ignore);
    }

    private static void Launch(PlayerControllerB me, Vector3 pos, BlastParams p)
    {
        Vector3 d = me.transform.position - pos;
        d.y = 0f;
        // Within 1.5 m horizontally, the push direction comes from where the player faces, so
        // standing on the blast throws you forward.
        if (d.magnitude < 1.5f)
        {
            d = me.gameplayCamera != null ? me.gameplayCamera.transform.forward : me.transform.forward;
            d.y = 0f;
        }
        // If that direction flattens to nearly zero (looking straight up or down), the launch is
        // vertical only.
        d = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.zero;

        FallGuard.Launch(me, Vector3.up * p.Up + d * p.Out, p.After, p.Max);
    }

    private static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDistance = 60f)
    {
        if (clip == null) return null;
        var go = new GameObject("ShockwaveSound");
        go.transform.position = pos;
        var s = go.AddComponent<AudioSource>();
        s.outputAudioMixerGroup = Registry.Mixer;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 2f;
        s.maxDistance = maxDistance;
        s.dopplerLevel = 0f;
        s.PlayOneShot(clip, volume);
        // The temporary object is removed 0.5 s after the clip ends.
        Destroy(go, clip.length + 0.5f);
        return s;
    }

    private static void SpawnRing(Vector3 pos, float radius)
    {
        var root = new GameObject("ShockwaveRingFx");
        root.transform.position = pos + Vector3.up * 0.15f;

        if (Registry.RingAsset != null)
            Instantiate(Registry.RingAsset, root.transform).transform.localPosition = Vector3.zero;

        var lightGo = new GameObject("Flash");
        lightGo.transform.SetParent(root.transform, false);
        lightGo.transform.localPosition = Vector3.up * 0.5f;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Registry.CoreColor;
        light.shadows = LightShadows.None;
        HDAdditionalLightData hd = lightGo.AddComponent<HDAdditionalLightData>();
        hd.SetColor(Registry.CoreColor);
        hd.EnableShadows(false);
        // The flash reaches 1.5 times the blast radius.
        hd.SetRange(radius * 1.5f);

        // RingFx destroys the root, which also removes the ring instance and the flash light.
        root.AddComponent<RingFx>().Init(radius, RingTime, hd);
    }
}

/// <summary>
/// Expanding ring that grows to the blast radius while flattening, with a fading glow and flash light.
/// </summary>
internal class RingFx : MonoBehaviour
{
    private float _radius;
    private float _time;
    private float _t;
    private HDAdditionalLightData _light;
    private Renderer[] _renderers;
    private MaterialPropertyBlock _mpb;

    public void Init(float radius, float time, HDAdditionalLightData light)
    {
        _radius = radius;
        _time = time;
        _light = light;
        _renderers = GetComponentsInChildren<Renderer>();
        _mpb = new MaterialPropertyBlock();
        Apply(0f);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        // Normalized progress from 0 to 1 over the ring time passed to Init.
        float u = Mathf.Clamp01(_t / _time);
        Apply(u);
        // Destroyed 0.1 s after the end, by which time Apply(1) has already dimmed the glow and
        // light to zero.
        if (_t > _time + 0.1f) Destroy(gameObject);
    }

    private void Apply(float u)
    {
        // Ease-out curve: at u=0.5, eased is 0.75, so the ring already spans 75% of the radius.
        float eased = 1f - (1f - u) * (1f - u);
        float scale = Mathf.Max(0.05f, _radius * eased);

        // Height shrinks from 3 to 1 as the ring widens; the width never drops below 0.05.
        transform.localScale = new Vector3(scale, 1f + 2f * (1f - u), scale);
        float glow = 1f - u;
        foreach (Renderer r in _renderers)
        {
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor("_UnlitColor", new Color(0.35f, 0.45f, 1f) * (glow * 3f));
            r.SetPropertyBlock(_mpb);
        }
        // Intensity falls with the square of the glow: 3000 at the start, 750 at u=0.5.
        if (_light != null) _light.SetIntensity(3000f * glow * glow, LightUnit.Lumen);
    }
}

/// <summary>
/// Blocks fall damage for the local player from a launch until shortly after landing,
/// capped at a maximum time.
/// </summary>
[HarmonyPatch]
internal static class FallGuard
{
    /// <summary>
    /// The initial values keep IsOpen false and the landing check idle until the first launch.
    /// </summary>
    private static float _launchTime = -100f;
    private static float _openUntil = -100f;
    private static float _afterLanding = 1f;
    private static bool _landed = true;

    /// <summary>
    /// Counts blocked damage events; nothing in this class reads it.
    /// </summary>
    internal static int Blocked;
    internal static bool IsOpen => Time.time < _openUntil;

    internal static void Reset() { _openUntil = -100f; _landed = true; }

    /// <summary>
    /// Applies the impulse and opens the no-fall-damage window.
    /// </summary>
    internal static void Launch(PlayerControllerB me, Vector3 impulse, float afterLanding, float maxSeconds)
    {
        // A ladder or special animation is cancelled first so the impulse can move the player.
        if (me.isClimbingLadder || me.inSpecialInteractAnimation)
            me.CancelSpecialTriggerAnimations();
        me.ResetFallGravity();

        // Added to any existing auto-fading force rather than replacing it.
        me.externalForceAutoFade += impulse;

        _launchTime = Time.time;
        // The window stays open for at least 0.5 s, whatever the config value.
        _openUntil = Time.time + Mathf.Max(0.5f, maxSeconds);
        _afterLanding = Mathf.Max(0f, afterLanding);
        _landed = false;

        Plugin.Log.LogInfo(
            $"Shockwave: launched with {impulse} (no fall damage for up to {maxSeconds:F0} s).");
    }

    private static bool IsLocal(PlayerControllerB p) =>
        p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// After Update so that isGrounded is evaluated for the current frame; on landing the window closes after the grace time.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void AfterUpdate(PlayerControllerB __instance)
    {
        if (_landed || !IsLocal(__instance)) return;
        // The first 0.25 s is ignored, because the player is usually still grounded right after
        // the launch.
        if (Time.time - _launchTime < 0.25f) return;
        if (__instance.thisController == null || !__instance.thisController.isGrounded) return;

        _landed = true;
        // Min means landing can only shorten the window. For example, a launch at t=10 with max 8
        // opens it until 18; landing at 11 with a 1 s grace closes it at 12.
        _openUntil = Mathf.Min(_openUntil, Time.time + _afterLanding);
        Plugin.Log.LogInfo($"Shockwave: landed after {Time.time - _launchTime:F2} s.");
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
    [HarmonyPrefix]
    private static void BeforeHitGround(PlayerControllerB __instance)
    {
        // Clears takingFallDamage before the original method runs, and only while the window is
        // open for the local player.
        if (!IsOpen || !IsLocal(__instance) || !__instance.takingFallDamage) return;

        __instance.takingFallDamage = false;
        Blocked++;
        Plugin.Log.LogInfo(
            $"Shockwave: fall damage blocked (fall speed {__instance.fallValueUncapped:F1}).");
    }

    /// <summary>
    /// Skips gravity or fall damage to the local player while the window is open; other damage passes.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    private static bool BeforeDamage(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath,
        bool fallDamage)
    {
        if (!IsOpen || !IsLocal(__instance)) return true;
        // Damage that is neither Gravity nor flagged as fall damage always passes through.
        if (causeOfDeath != CauseOfDeath.Gravity && !fallDamage) return true;

        Blocked++;
        Plugin.Log.LogInfo(
            $"Shockwave: {damageNumber} fall damage blocked.");
        // Returning false skips the original DamagePlayer, so no damage is applied.
        return false;
    }
}
