using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ShockwaveGrenade
{
    // After a blast launch the local player takes no fall damage until shortly after landing (or
    // until a time limit runs out), and may fall under reduced gravity while in the air.
    [HarmonyPatch]
    internal static class FallGuard
    {
        private static float _launchTime = -100f;
        private static float _openUntil = -100f;
        private static float _afterLanding = 1f;
        private static bool _landed = true;
        private static float _gravity = 1f;

        internal static bool IsOpen => Time.time < _openUntil;
        internal static int Blocked;

        internal static void Reset()
        {
            // Closing the window and marking the player landed stops both damage blocking and the
            // gravity change at once.
            _openUntil = -100f; _landed = true;
        }

        // Called by the detonating throw when the local player is launched. Opens the window; the
        // first grounded frame after the launch shortens it to the after-landing grace.
        internal static void Launch(PlayerControllerB me, Vector3 impulse, float afterLanding, float maxSeconds,
            float gravity = 1f)
        {
            if (me.isClimbingLadder || me.inSpecialInteractAnimation) me.CancelSpecialTriggerAnimations();
            me.ResetFallGravity(); // start the launch with no fall built up
            me.externalForceAutoFade += impulse;
            _launchTime = Time.time;
            // The window lasts at least 0.5 s, however small maxSeconds is.
            _openUntil = Time.time + Mathf.Max(0.5f, maxSeconds);
            _afterLanding = Mathf.Max(0f, afterLanding);
            _landed = false;
            // Gravity is kept between 0.1 and 1; 1 adds nothing.
            _gravity = Mathf.Clamp(gravity, 0.1f, 1f);
            Plugin.Log.LogInfo($"Shockwave: launched with {impulse}, gravity x{_gravity:F2} until landing (no fall damage for up to {maxSeconds:F0} s).");
        }

        private static bool IsLocal(PlayerControllerB p) =>
            p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

        // Runs after the player's own Update, so isGrounded is this frame's.
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void AfterUpdate(PlayerControllerB __instance)
        {
            if (_landed || !IsLocal(__instance) || __instance.thisController == null) return;

            // Once the time limit passes, landing is no longer tracked.
            if (Time.time > _openUntil) { _landed = true; return; } // safety valve

            if (!__instance.thisController.isGrounded)
            {
                // Gives back the missing fraction of gravity (38 per second) on both fall counters,
                // so the slower descent also counts as a softer fall. Skipped while something else
                // drives the movement: jetpack, ladder, animation, water.
                if (_gravity < 1f && !__instance.jetpackControls && !__instance.isClimbingLadder &&
                    !__instance.inSpecialInteractAnimation && !__instance.isUnderwater)
                {
                    float extra = 38f * (1f - _gravity) * Time.deltaTime;
                    // With gravity 0.5, 19 per second is added; over 0.1 s that is 1.9. fallValue
                    // stays capped at jumpForce, while the uncapped counter is not.
                    __instance.fallValue = Mathf.Min(__instance.fallValue + extra, __instance.jumpForce);
                    __instance.fallValueUncapped += extra;
                }
                return;
            }
            // For the first 0.25 s the player may still be standing on the launch spot, so a
            // grounded frame then doesn't count as landing.
            if (Time.time - _launchTime < 0.25f) return; // launch hasn't become movement yet

            _landed = true;
            // Min means a landing can only shorten the window, never extend it past the time
            // limit.
            _openUntil = Mathf.Min(_openUntil, Time.time + _afterLanding);
            Plugin.Log.LogInfo($"Shockwave: landed after {Time.time - _launchTime:F2} s.");
        }

        // A landing inside the window doesn't count as a hard fall.
        [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
        [HarmonyPrefix]
        private static void BeforeHitGround(PlayerControllerB __instance)
        {
            // This acts only when the landing was already going to deal fall damage.
            if (!IsOpen || !IsLocal(__instance) || !__instance.takingFallDamage) return;
            __instance.takingFallDamage = false;
            Blocked++;
            Plugin.Log.LogInfo($"Shockwave: fall damage blocked (fall speed {__instance.fallValueUncapped:F1}).");
        }

        // Any gravity or fall damage to the local player inside the window is dropped.
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        private static bool BeforeDamage(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath,
            bool fallDamage)
        {
            if (!IsOpen || !IsLocal(__instance)) return true;
            if (causeOfDeath != CauseOfDeath.Gravity && !fallDamage) return true;
            Blocked++;
            Plugin.Log.LogInfo($"Shockwave: {damageNumber} fall damage blocked.");
            // Returning false skips the original DamagePlayer entirely.
            return false;
        }
    }
}
