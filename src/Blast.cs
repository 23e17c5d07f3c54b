/*
 * A thrown projectile follows a precomputed arc frame by frame through
 * ShockwaveGrenadeItem.PointAt, then snaps to the landing point and detonates once its flight time
 * runs out. Explode stamps LastBlastPosition and LastBlastTime, then runs the blast's effects:
 * sound, a walkie relay, the ring and flash, audible noise, camera shake, a launch of the local
 * player, enemy stuns and a push on an owned cruiser. Fly must set the per-instance state that
 * Update reads. RingFx then animates the ring and flash over RingTime and removes itself.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ShockwaveGrenade
{
    // The thrown shockwave: a visible projectile flying the simulated arc; at its end it detonates.
    internal class Blast : MonoBehaviour
    {
        /// <summary>
        /// RoomMask is the only layer that blocks line of sight, both for stunning enemies and for
        /// launching players; EnemyMask selects the colliders searched for enemies.
        /// </summary>
        private const int RoomMask = 256;
        private const int EnemyMask = 524288;

        /// <summary>
        /// _from and _vel are the launch state passed to PointAt, _to is where the projectile ends
        /// and explodes, and _t counts seconds since it was spawned.
        /// </summary>
        private Vector3 _from, _vel, _to;
        private float _t, _duration;
        private BlastParams _p;
        private PlayerControllerB _thrower;

        internal static Vector3 LastBlastPosition;
        internal static float LastBlastTime = -1f;

        public static void Fly(Vector3 from, Vector3 vel, Vector3 to, float seconds, BlastParams p,
            PlayerControllerB thrower)
        {
            var projectile = Registry.ModelAsset != null
                ? UnityEngine.Object.Instantiate(Registry.ModelAsset)
                : new GameObject();
            projectile.name = "ShockwaveProjectile";
            // With its colliders gone the model has no physical presence; Update sets its position
            // directly every frame.
            foreach (var c in projectile.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            var b = projectile.AddComponent<Blast>();
            b._from = from; b._vel = vel; b._to = to; b._p = p; b._thrower = thrower;
            // A negative time is clamped to zero, so the first Update places the projectile at _to
            // and explodes at once.
            b._duration = Mathf.Max(0f, seconds);
            projectile.transform.position = from;

            PlayAt(Registry.ThrowClip, from, 0.8f, 20f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Once the flight time is reached the projectile sits exactly on _to instead of
            // following the curve past the landing point; it spins at 540 and 720 degrees per
            // second.
            transform.position = _t < _duration ? ShockwaveGrenadeItem.PointAt(_from, _vel, _t) : _to;
            transform.rotation = Quaternion.Euler(_t * 540f, _t * 720f, 0f);
            if (_t < _duration) return;
            // The try keeps Destroy reachable; if Explode threw without it, the projectile would
            // stay alive and try to explode again on every later frame.
            try { Explode(_to, _p, _thrower); }
            catch (Exception e) { Plugin.Log.LogError($"Shockwave: blast failed: {e}"); }
            UnityEngine.Object.Destroy(gameObject);
        }

        // Runs on every client from its own copy of the hit result, so no RPC is needed. Only the
        // local player is launched here; the host also runs Knock.HostBlast, and the cruiser is
        // pushed by whoever owns it.
        internal static void Explode(Vector3 pos, BlastParams p, PlayerControllerB thrower)
        {
            LastBlastPosition = pos;
            LastBlastTime = Time.time;

            var me = GameNetworkManager.Instance.localPlayerController;
            // Also sent over the walkie-talkies, so anyone listening on one hears it.
            var core = PlayAt(Registry.BlastClip, pos, 1f, 60f);
            // core is null when the blast clip is missing, so nothing is relayed then.
            if (core != null && Registry.BlastClip != null) WalkieTalkie.TransmitOneShotAudio(core, Registry.BlastClip, 0.9f);
            SpawnRing(pos, p.Radius);

            if (p.Noise > 0 && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(pos, p.Noise, 0.9f, 0, false, 0);

            // Only players within 14 m of the blast get the big camera shake, and only when the
            // setting is on.
            if (Plugin.ScreenShake.Value && me != null && HUDManager.Instance != null &&
                Vector3.Distance(me.transform.position, pos) < 14f)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);

            // Every player who passes InRange gets a whoosh at their position, but only the local
            // player is actually launched.
            foreach (var pl in StartOfRound.Instance.allPlayerScripts)
            {
                if (!InRange(pl, pos, p, thrower)) continue;
                PlayAt(Registry.WhooshClip, pl.transform.position + Vector3.up, pl == me ? 0.6f : 0.8f, 25f);
                if (pl == me) Launch(me, pos, p);
            }

            if (Net.IsHost) Knock.HostBlast(pos, p);

            if (p.Stun > 0f)
            {
                // One enemy can have several colliders inside the sphere; done.Add returns false
                // for repeats, so each enemy is stunned once.
                var done = new System.Collections.Generic.HashSet<EnemyAI>();
                foreach (var c in Physics.OverlapSphere(pos, p.Radius, EnemyMask))
                {
                    var ai = c.GetComponent<EnemyAICollisionDetect>();
                    if (ai == null || ai.mainScript == null || !done.Add(ai.mainScript)) continue;
                    if (!Physics.Linecast(pos + Vector3.up * 0.5f, ai.mainScript.transform.position + Vector3.up * 0.5f,
                            RoomMask, QueryTriggerInteraction.Ignore))
                        ai.mainScript.SetEnemyStunned(true, p.Stun, thrower);
                }
            }

            if (p.PushCruiser)
            {
                var cruiser = UnityEngine.Object.FindObjectOfType<VehicleController>();
                // The cruiser is pushed from up to twice the blast radius, with force Up times 50
                // and an upward modifier of 3; a cruiser held by the ship magnet is left alone.
                if (cruiser != null && cruiser.IsOwner && !cruiser.magnetedToShip && cruiser.mainRigidbody != null &&
                    Vector3.Distance(cruiser.transform.position, pos) < p.Radius * 2f)
                    cruiser.mainRigidbody.AddExplosionForce(p.Up * 50f, pos, p.Radius * 2f, 3f, ForceMode.Impulse);
            }
        }

        private static bool InRange(PlayerControllerB pl, Vector3 pos, BlastParams p, PlayerControllerB thrower)
        {
            // The checks run from cheapest to costliest, with the line-of-sight cast last: from
            // 0.3 m above the blast to 1 m above the player's feet.
            if (pl == null || !pl.isPlayerControlled || pl.isPlayerDead) return false;
            if (!p.LaunchOthers && pl != thrower) return false;
            if (pl.inVehicleAnimation || pl.inAnimationWithEnemy != null) return false;
            if (StartOfRound.Instance.inShipPhase && pl.isInHangarShipRoom) return false;
            if (Vector3.Distance(pl.transform.position, pos) > p.Radius) return false;
            return !Physics.Linecast(pos + Vector3.up * 0.3f, pl.transform.position + Vector3.up * 1f,
                RoomMask, QueryTriggerInteraction.Ignore);
        }

        private static void Launch(PlayerControllerB me, Vector3 pos, BlastParams p)
        {
            Vector3 away = me.transform.position - pos;
            away.y = 0f;
            // Example: a player 1 m from the blast is kicked along their flattened view direction;
            // if they look straight down, that direction is almost zero and the launch becomes
            // purely upward.
            if (away.magnitude < 1.5f) // standing almost on top of the grenade: kick along the view instead
            {
                away = me.gameplayCamera != null ? me.gameplayCamera.transform.forward : me.transform.forward;
                away.y = 0f;
            }
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.zero;
            // For example, with Up 10 and Out 5 the impulse is 10 upward plus 5 along the unit
            // horizontal direction away from the blast.
            FallGuard.Launch(me, Vector3.up * p.Up + away * p.Out, p.After, p.Max, p.Gravity);
        }

        private static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDistance)
        {
            if (clip == null) return null;
            var go = new GameObject("ShockwaveSound");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.outputAudioMixerGroup = Registry.Mixer;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.PlayOneShot(clip, volume);
            // The temporary object lives half a second longer than the clip, so the one-shot is
            // not cut off.
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
            return src;
        }

        private static void SpawnRing(Vector3 pos, float radius)
        {
            var fx = new GameObject("ShockwaveRingFx");
            fx.transform.position = pos + Vector3.up * 0.15f;

            if (Registry.RingAsset != null)
                UnityEngine.Object.Instantiate(Registry.RingAsset, fx.transform, false).transform.localPosition = Vector3.zero;

            var lg = new GameObject("Flash");
            lg.transform.SetParent(fx.transform, false);
            lg.transform.localPosition = Vector3.up * 0.5f;
            var light = lg.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Registry.CoreColor;
            light.shadows = LightShadows.None;
            var lhd = lg.AddComponent<HDAdditionalLightData>();
            lhd.SetColor(Registry.CoreColor, -1f);
            lhd.EnableShadows(false);
            // The flash reaches 1.5 times the blast radius.
            lhd.SetRange(radius * 1.5f);

            var ring = fx.AddComponent<RingFx>();
            ring.Init(radius, RingTime, lhd);
        }

        private const float RingTime = 0.4f;
    }

    // The ring: grows and fades, and so does its flash.
    internal class RingFx : MonoBehaviour
    {
        private float _radius, _time, _t;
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
            float u = Mathf.Clamp01(_t / _time);
            Apply(u);
            // The object lingers for 0.1 s at full size with the flash already dark, then destroys
            // itself together with its ring and light.
            if (_t > _time + 0.1f) Destroy(gameObject);
        }

        private void Apply(float u)
        {
            // A quadratic ease-out: at u = 0.5 the ring is at 0.75 of the radius and 2 units high,
            // shrinking to 1. The colour fades linearly from three times its base, and the light
            // falls as fade squared, so it is 750 lumen at the halfway point.
            float ease = 1f - (1f - u) * (1f - u);
            transform.localScale = new Vector3(Mathf.Max(0.05f, _radius * ease), 1f + 2f * (1f - u), Mathf.Max(0.05f, _radius * ease));
            float fade = 1f - u;
            foreach (var r in _renderers)
            {
                r.GetPropertyBlock(_mpb);
                _mpb.SetColor("_UnlitColor", new Color(0.35f, 0.45f, 1f, 1f) * (fade * 3f));
                r.SetPropertyBlock(_mpb);
            }
            if (_light != null) _light.SetIntensity(3000f * fade * fade, LightUnit.Lumen);
        }
    }
}
