// Stand-in for the game's player controller: the local player moves each Update by its external
// force and fall speed under gravity, grounds on the box below, and a fast fall hurts on landing.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float Gravity = 38f;
        private const float HurtingFall = -25f, DeadlyFall = -40f;

        public ulong actualClientId;
        public bool isPlayerControlled = true, isPlayerDead, isClimbingLadder, inSpecialInteractAnimation, jetpackControls,
            isUnderwater, takingFallDamage, inVehicleAnimation, isInHangarShipRoom, isInsideFactory;
        public int health = 100;
        public Animator playerBodyAnimator;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform localItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public EnemyAI inAnimationWithEnemy;
        public CharacterController thisController;
        public Vector3 externalForceAutoFade;
        public float fallValue, fallValueUncapped, jumpForce = 13f;

        public void CancelSpecialTriggerAnimations() { isClimbingLadder = false; inSpecialInteractAnimation = false; }
        public void ResetFallGravity() { fallValue = 0f; fallValueUncapped = 0f; }

        public void DespawnHeldObject()
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (held == null) return;
            int slot = Array.IndexOf(ItemSlots, held);
            if (slot >= 0) ItemSlots[slot] = null;
            currentlyHeldObjectServer = null;
            held.isHeld = false;
            held.playerHeldBy = null;
            held.parentObject = null;
            if (IsServer && held.NetworkObject != null && held.NetworkObject.IsSpawned) held.NetworkObject.Despawn(true);
            else Destroy(held.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (thisController == null || isPlayerDead || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this)
                return;
            float dt = Time.deltaTime;
            bool wasGrounded = thisController.isGrounded;
            if (wasGrounded && externalForceAutoFade.y <= 0f) { fallValue = -7f; fallValueUncapped = -7f; }
            else
            {
                fallValue = Mathf.Clamp(fallValue - Gravity * dt, -150f, jumpForce);
                fallValueUncapped -= Gravity * dt;
            }
            thisController.Move((externalForceAutoFade + Vector3.up * fallValue) * dt);
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * dt);
            if (wasGrounded || !thisController.isGrounded) return;
            if (fallValueUncapped < HurtingFall) takingFallDamage = true;
            PlayerHitGroundEffects();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
            if (!takingFallDamage) return;
            takingFallDamage = false;
            DamagePlayer(fallValueUncapped < DeadlyFall ? 100 : 40, true, true, CauseOfDeath.Gravity, 0, fallDamage: true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // Only lowers health and marks death at zero, ignoring the other arguments; the game's
            // version also requires the owning, living player and kills through KillPlayer.
            health = Math.Max(0, health - damageNumber);
            if (health == 0) isPlayerDead = true;
        }
    }
}
