using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ShockwaveGrenade;

/// A throwable grenade with several charges: hold to wind up, release to throw.
///
/// Used counts how many charges are gone; when the last one has been thrown the grenade despawns.
public class ShockwaveGrenadeItem : GrabbableObject
{
    /// <summary>
    /// Layer bits 0, 8, 11 and 28. The throw simulation collides only with these layers and ignores
    /// triggers.
    /// </summary>
    internal const int ThrowMask = 1 | 1 << 8 | 1 << 11 | 1 << 28;

    /// <summary>
    /// A new wind-up cannot start within 0.75 s of the last release.
    /// </summary>
    private const float Cooldown = 0.75f;

    /// Seconds from the start of the wind-up to full power.
    internal const float FullChargeSeconds = 1f;

    internal const float MinSpeed = 5f;

    /// <summary>
    /// Power 0 gives 5 m/s and full power gives 20 m/s. Half charge gives 12.5 m/s.
    /// </summary>
    internal const float MaxSpeed = 20f;
    /// <summary>
    /// The aim arc and the landing prediction both use this value, so they agree.
    /// </summary>
    internal const float ProjectileGravity = 18f;
    /// <summary>
    /// A flight that hits nothing within 5 s ends where the simulation stopped.
    /// </summary>
    internal const float MaxFlightSeconds = 5f;

    internal int Used;
    /// <summary>
    /// Starting at -10 keeps the cooldown from blocking the first press.
    /// </summary>
    private float _lastThrow = -10f;
    private bool _gone;

    private bool _charging;
    private float _chargeStart;
    internal bool RemotePriming;
    private float _windUp;
    private int _tipStep = -1;

    private Renderer[] _renderers;
    private MaterialPropertyBlock _mpb;
    private Light _glow;

    /// <summary>
    /// Clamped because Used can exceed Net.Charges, for example from a saved value.
    /// </summary>
    internal int ChargesLeft => Mathf.Max(0, Net.Charges - Used);
    internal bool Charging => _charging;
    /// <summary>
    /// 0.5 s into the wind-up this is 0.5. It stays at 1 after a full second and reads 0 once
    /// charging ends.
    /// </summary>
    internal float Charge => _charging ? Mathf.Clamp01((Time.time - _chargeStart) / FullChargeSeconds) : 0f;

    public override void Start()
    {
        base.Start();
        // A synced count overrides the loaded save value. Without one, Used keeps what it had.
        if (Net.TakeSyncedUsed(this, out int used)) Used = used;
        _renderers = GetComponentsInChildren<Renderer>(true);
        _mpb = new MaterialPropertyBlock();
        _glow = GetComponentInChildren<Light>(true);
        UpdateGlowLight();
    }

    private void UpdateGlowLight()
    {
        if (_glow == null) return;
        // Dark once the last charge is gone, while pocketed or deactivated, or when the mesh is hidden.
        bool visible = !_gone && !isPocketed && !deactivated && (mainObjectRenderer == null || mainObjectRenderer.enabled);
        if (_glow.enabled != visible) _glow.enabled = visible;
    }

    public override int GetItemDataToSave() => Used;
    /// <summary>
    /// Negative save data loads as 0.
    /// </summary>
    public override void LoadItemSaveData(int saveData) => Used = Mathf.Max(0, saveData);

    public override void EquipItem()
    {
        base.EquipItem();
        _charging = false;
        SetControlTipsForItem();
    }

    public override void PocketItem()
    {
        // Priming is stopped before the base call, so the holder check in StopPriming runs on the
        // state from before pocketing.
        StopPriming();
        base.PocketItem();
        UpdateGlowLight();
    }

    public override void DiscardItem()
    {
        StopPriming();
        base.DiscardItem();
    }

    public override void OnDestroy()
    {
        AimArc.Hide(this);
        base.OnDestroy();
    }

    // Dropped, pocketed or gotten rid of while winding up: the aim arc must not stick around.
    private void StopPriming()
    {
        // Only the local holder tells the others. Remote copies just clear their flag.
        if (_charging && IsLocalHolder()) Net.SendPriming(this, false);
        _charging = false;
        RemotePriming = false;
        AimArc.Hide(this);
    }

    private bool IsLocalHolder() => playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController;

    public override void SetControlTipsForItem()
    {
        // Only the owning local holder changes HUD tips.
        if (!IsOwner || playerHeldBy == null || playerHeldBy != GameNetworkManager.Instance.localPlayerController) return;
        string throwKey = _charging
            ? $"Release to throw ({Mathf.RoundToInt(Charge * 100)}% power) : [LMB]"
            : $"Hold to prime, release to throw ({ChargesLeft} left) : [LMB]";
        HUDManager.Instance.ChangeControlTipMultiple(new[] { throwKey }, true, itemProperties);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (_gone || playerHeldBy == null) return;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (playerHeldBy != player) return;

        if (buttonDown)
        {
            // Presses are ignored while already charging, during the cooldown or with no charges
            // left.
            if (_charging || Time.time - _lastThrow < Cooldown || ChargesLeft <= 0) return;
            _charging = true;
            _chargeStart = Time.time;
            // -1 forces the first Update to refresh the tips.
            _tipStep = -1;
            var src = GetComponent<AudioSource>();
            if (Registry.PinClip != null && src != null) src.PlayOneShot(Registry.PinClip, 0.8f);
            Net.SendPriming(this, true);
            return;
        }

        if (!_charging) return;
        // Charge must be read before _charging is cleared, since it returns 0 afterwards.
        float power = Charge;
        _charging = false;
        _lastThrow = Time.time;
        SetControlTipsForItem();
        AimArc.Hide(this);

        Transform cam = player.gameplayCamera.transform;
        Vector3 from = ThrowStart(cam);
        Vector3 vel = ThrowVelocity(cam.forward, power);
        Flight flight = Simulate(from, vel);
        Plugin.Log.LogInfo(
            $"Shockwave: throw at {power:P0} power, {vel.magnitude:F1} m/s, from {from} to {flight.To} in {flight.Seconds:F2} s " +
            $"({(flight.Hit ? "hit " + flight.HitName : "no hit")}, {ChargesLeft} left before this one).");
        // The predicted landing point and flight time travel with the throw request.
        Net.RequestThrow(this, from, vel, flight.To, flight.Seconds);
    }

    public override void Update()
    {
        base.Update();
        if (!_charging) return;
        // Let go without the button ever coming up: stop winding up for everyone and put the control tips back.
        if (playerHeldBy == null || !isHeld || isPocketed)
        {
            StopPriming();
            return;
        }
        // The control tip follows the charge in tenths.
        int step = Mathf.FloorToInt(Charge * 10f);
        if (step != _tipStep)
        {
            _tipStep = step;
            SetControlTipsForItem();
        }
    }

    internal static Vector3 ThrowStart(Transform cam) => cam.position + cam.forward * 0.6f - cam.up * 0.25f + cam.right * 0.2f;

    internal static Vector3 ThrowVelocity(Vector3 aim, float power)
        => ((aim.normalized + Vector3.up * 0.1f).normalized) * Mathf.Lerp(MinSpeed, MaxSpeed, Mathf.Clamp01(power));

    internal struct Flight
    {
        public Vector3 To;
        public Vector3 Normal;
        public float Seconds;
        public bool Hit;
        public string HitName;
    }

    /// Steps the parabola in 1/60 s steps and stops where the first step hits anything, so the aim arc shows where
    /// the grenade lands.
    internal static Flight Simulate(Vector3 from, Vector3 vel, List<Vector3> path = null)
    {
        Vector3 prev = from;
        if (path != null) { path.Clear(); path.Add(from); }
        const float step = 1f / 60f;
        for (float t = step; t <= MaxFlightSeconds; t += step)
        {
            Vector3 next = PointAt(from, vel, t);
            Vector3 d = next - prev;
            if (Physics.SphereCast(prev, 0.06f, d.normalized, out RaycastHit hit, d.magnitude, ThrowMask, QueryTriggerInteraction.Ignore))
            {
                // The hit time is interpolated within the step by distance. Hitting halfway along
                // the step ending at 1 s gives 1 - 1/120 s. The Max guards against dividing by
                // zero.
                float at = t - step + step * (hit.distance / Mathf.Max(0.0001f, d.magnitude));
                Vector3 to = prev + d.normalized * hit.distance;
                path?.Add(to);
                return new Flight { To = to, Normal = hit.normal, Seconds = at, Hit = true, HitName = hit.collider.name };
            }
            prev = next;
            path?.Add(prev);
        }
        // With no hit, Normal stays zero and Seconds is the full 5 s.
        return new Flight { To = prev, Seconds = MaxFlightSeconds, Hit = false, HitName = "" };
    }

    internal static Vector3 PointAt(Vector3 from, Vector3 vel, float t)
        => from + vel * t + Vector3.down * (0.5f * ProjectileGravity * t * t);

    /// Runs on every client after a throw: updates the charge count, and when the last charge is gone the holder
    /// despawns the grenade, or the host does if nobody holds it.
    internal void OnThrown(int chargesLeft)
    {
        // Used is set from the count in the message rather than incremented, so a repeated message
        // cannot count twice.
        Used = Mathf.Max(0, Net.Charges - chargesLeft);
        RemotePriming = false;

        var local = GameNetworkManager.Instance.localPlayerController;
        bool holder = playerHeldBy != null && playerHeldBy == local && isHeld;
        if (holder && chargesLeft > 0) SetControlTipsForItem();
        // _gone keeps the despawn from running twice.
        if (chargesLeft > 0 || _gone) return;
        _gone = true;
        UpdateGlowLight();

        if (holder)
        {
            playerHeldBy.DespawnHeldObject();
            HUDManager.Instance?.ClearControlTips();
        }
        else if (Net.IsHost && !isHeld && NetworkObject != null && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn(true);
        }
    }

    // The core glows, pulsing harder and brighter the further the wind-up has gone.
    public override void LateUpdate()
    {
        bool winding = (_charging || RemotePriming) && isHeld && !isPocketed && playerHeldBy != null;
        // Eases between 0 and 1 over 0.25 s.
        _windUp = Mathf.MoveTowards(_windUp, winding ? 1f : 0f, Time.deltaTime / WindUp.EaseSeconds);
        if (playerHeldBy != null && isHeld && !isPocketed) WindUp.Apply(playerHeldBy, _windUp);
        else _windUp = 0f;
        base.LateUpdate();
        UpdateGlowLight();
        // The aim arc is drawn only for the local thrower.
        if (_charging && IsLocalHolder() && !isPocketed && playerHeldBy.gameplayCamera != null)
        {
            Transform cam = playerHeldBy.gameplayCamera.transform;
            AimArc.Show(this, ThrowStart(cam), ThrowVelocity(cam.forward, Charge), cam, transform.position);
        }
        else AimArc.Hide(this);                   // dropped, pocketed or thrown while priming: the line goes too
        if (_renderers == null) return;
        float c = Charge;
        // Intensity is 4·(1+2c) scaled by 0.4 to 1. At c = 0 this ranges from 1.6 to 4, and at c =
        // 1 from 4.8 to 12. The pulse rate rises from 4 to 24 rad/s.
        float pulse = 4f * (1f + 2f * c) * (0.7f + 0.3f * Mathf.Sin(Time.time * (4f + 20f * c)));
        foreach (Renderer r in _renderers)
        {
            if (r == null) continue;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || !mats[i].name.StartsWith("M_Shock_Core")) continue;
                // Reading the block first keeps other properties already set for this material
                // slot.
                r.GetPropertyBlock(_mpb, i);
                _mpb.SetColor("_EmissiveColor", Registry.CoreColor * pulse);
                r.SetPropertyBlock(_mpb, i);
            }
        }
    }
}
