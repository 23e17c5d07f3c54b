using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ShockwaveGrenade;

// The priming pose: the right arm's upper and lower bones are turned on top of the
// animated pose, on both the first-person arms and the full body model.
internal static class WindUp
{
    private sealed class Chain { public Transform Upper, Lower; }
    private sealed class Last { public Quaternion Set, Base; }

    internal const float EaseSeconds = 0.25f;
    /// <summary>
    /// Degrees at full weight. The first-person arms turn about the camera's axes, and the body
    /// turns about the player's axes.
    /// </summary>
    internal static float ArmsUpper = -28f, ArmsOut = 0f, ArmsLower = -14f;
    internal static float BodyUpper = -55f, BodyOut = 50f, BodyLower = -70f;

    private static readonly Dictionary<SkinnedMeshRenderer, Chain> Chains = new Dictionary<SkinnedMeshRenderer, Chain>();
    private static readonly Dictionary<Transform, Last> LastSet = new Dictionary<Transform, Last>();
    private static bool _logged;

    // Arm angles are degrees about the frame's right axis (and forward axis for the
    // outward swing), scaled by the eased weight.
    internal static void Apply(PlayerControllerB p, float weight)
    {
        // A weight at or below 0.001 leaves the animated pose untouched.
        if (p == null || weight <= 0.001f) return;
        // SmoothStep eases the weight. For example, 0.5 stays 0.5, but 0.25 gives about 0.16.
        float amount = Mathf.SmoothStep(0f, 1f, weight);
        // Without a gameplay camera, the arms fall back to the player's own axes.
        Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
        Pose(p.thisPlayerModelArms, cam, ArmsUpper * amount, ArmsOut * amount, ArmsLower * amount);
        Pose(p.thisPlayerModel, p.transform, BodyUpper * amount, BodyOut * amount, BodyLower * amount);
        Replacement.Refresh(p);
    }

    private static void Pose(SkinnedMeshRenderer model, Transform frame, float up, float outward, float lower)
    {
        Chain c = Find(model);
        if (c == null) return;
        Swing(c.Upper, Quaternion.AngleAxis(up, frame.right) * Quaternion.AngleAxis(outward, frame.forward));
        Swing(c.Lower, Quaternion.AngleAxis(lower, frame.right));
    }

    // If the bone still holds the rotation set last time (nothing re-animated it), start
    // from the recorded base instead, so the turn does not stack up frame after frame.
    private static void Swing(Transform bone, Quaternion turn)
    {
        if (bone == null) return;
        Quaternion now = bone.localRotation;
        if (LastSet.TryGetValue(bone, out Last l) && Quaternion.Angle(now, l.Set) < 0.01f)
            now = l.Base;
        bone.localRotation = now;
        // The turn is applied in world space, so it is about the frame's axes and not the bone's.
        bone.rotation = turn * bone.rotation;
        // l is null only when the bone has no record yet.
        if (l == null) LastSet[bone] = l = new Last();
        l.Base = now;
        l.Set = bone.localRotation;
    }

    // Finds and caches the two bones above hand.R on a skinned model.
    private static Chain Find(SkinnedMeshRenderer model)
    {
        if (model == null) return null;
        if (Chains.TryGetValue(model, out Chain c)) return c;
        Transform hand = null;
        if (model.bones != null)
            foreach (Transform b in model.bones)
                if (b != null && b.name == "hand.R") { hand = b; break; }
        c = hand != null && hand.parent != null && hand.parent.parent != null
            ? new Chain { Lower = hand.parent, Upper = hand.parent.parent } : null;
        // Misses are cached as null too, so a model without hand.R is searched only once.
        Chains[model] = c;
        // Logs the first chain found and every miss.
        if (!_logged || c == null)
        {
            _logged = true;
            Plugin.Log.LogInfo(c != null
                ? $"Shockwave: wind-up bones on {model.name}: {c.Upper.name} > {c.Lower.name} > hand.R"
                : $"Shockwave: no hand.R chain on {model.name}, no wind-up there");
        }
        return c;
    }

    internal static void Reset()
    {
        // Drops all cached bones and base rotations, so the next Apply searches and records
        // afresh.
        Chains.Clear();
        LastSet.Clear();
        Replacement.Reset();
    }

}
