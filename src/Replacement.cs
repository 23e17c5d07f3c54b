using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ShockwaveGrenade;

// Optional link to a player-model replacement mod. Its body copies the vanilla rig's bones once a
// frame, so after WindUp turns the arm the body is told to copy again. Resolved lazily by type
// name: without that mod installed this finds nothing.
internal static class Replacement {
    private static bool _looked;
    private static System.Type _type;
    // Each player's replacement body, so GetComponent runs once per player.
    private static readonly Dictionary<PlayerControllerB, Component> Bodies = new();

    private static System.Type BodyType {
        get {
            if (!_looked) {
                _looked = true;
                _type = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            }
            return _type;
        }
    }

    // Has the replacement body on p take the pose again, in the same frame.
    internal static void Refresh(PlayerControllerB p) {
        if (p == null || BodyType == null) return;
        // A body destroyed since (a suit change) is looked up afresh.
        if (!Bodies.TryGetValue(p, out Component body) || body == null) {
            body = p.GetComponent(BodyType);
            if (body == null) return;
            Bodies[p] = body;
        }
        object avatar = Traverse.Create(body).Property("avatar").GetValue();
        if (avatar != null) Traverse.Create(avatar).Method("Update").GetValue();
    }

    // A new session may load the mod's types afresh, so the type is looked up again too.
    internal static void Reset() {
        _looked = false;
        _type = null;
        Bodies.Clear();
    }
}
