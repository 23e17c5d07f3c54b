using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ShockwaveGrenade;

// Every entity the blast knocks around is travelling along a path it was
// given, always starting at where it stands when the detonation happens.
// Enemies and items alike follow the same kind of arc: up, forward, down.
internal static class Knock {
    /// <summary>
    /// Named-message key: the host sends under it and clients handle it, so both ends must use the
    /// same string.
    /// </summary>
    internal const string Msg = "SelriTix.Shockwave.Knock";
    /// <summary>
    /// Kept samples are exactly this far apart in time, and Flights.At plays a path back at one
    /// point per Step. A 41-point path lasts 40 × 0.05 = 2.0 s on every machine.
    /// </summary>
    internal const float Step = 0.05f;              // fixed sample spacing
    /// <summary>
    /// Each sub-step is 0.025 s, and only every second one is stored. The landing point is stored
    /// at once, so the last interval can be half a Step.
    /// </summary>
    private const int SubSteps = 2;                  // simulated at half the sample spacing, every other step kept

    private const float Gravity = 20f;               // arc gravity [m/s²]
    /// <summary>
    /// ceil(4 / 0.025) = 160 sub-steps, so at most 81 points. A path that hasn't landed by then
    /// counts as not landed, and Arc tries a smaller one.
    /// </summary>
    private const float MaxFlight = 4f;              // cap on a flight's length [s]
    private const int RoomMask = 256;                // the Room layer
    private const int MaxItems = 24;                 // most loose props launched by one blast

    internal enum Kind : byte { Enemy = 0, Item = 1, Rocky = 2 }
    internal enum Tier { Normal, Heavy, Giant, Immune }

    // What the server says went flying. Targets by network id or companion
    // binding, so client and server find the same one.
    internal struct Path {
        public Kind    Kind;
        public ulong   Id;      // network object id, or unused for Rocky
        public Vector3[] Points;
    }

    /// <summary>
    /// Reset at the start of each HostBlast, so these describe only the latest blast.
    /// </summary>
    internal static int LastEnemies, LastItems, LastRocky;
    internal static readonly List<string> LastLog = new();

    // ---------------------------------------------------------------- server

    internal static void HostBlast(Vector3 pos, BlastParams p) {
        List<Path> paths = new();
        LastLog.Clear();
        LastRocky = LastItems = LastEnemies = 0;

        try {
            if (Plugin.LaunchEnemies.Value) EnemyPaths(pos, p, paths);
            if (Plugin.LaunchItems.Value)   ItemPaths(pos, p, paths);
            if (Plugin.LaunchRocky.Value)   RockyPath(pos, p, paths);
        } catch (Exception ex) { Plugin.Log.LogError($"Shockwave: knockback failed: {ex}"); }

        // Nothing flew, so nothing is sent.
        if (paths.Count == 0) return;
        Send(paths);
        Flights.Start(paths);
    }

    // How much of the blast an enemy type shrugs off. Without a listing,
    // "Giant" is read from its EnemySize.
    internal static Tier TierOf(EnemyAI e) {
        string cls  = e.GetType().Name;
        string name = e.enemyType != null ? e.enemyType.enemyName : "";

        if (Listed(Plugin.ImmuneEnemies.Value)) return Tier.Immune;
        if (Listed(Plugin.GiantEnemies.Value))  return Tier.Giant;
        if (Listed(Plugin.HeavyEnemies.Value))  return Tier.Heavy;
        if (e.enemyType != null && e.enemyType.EnemySize == EnemySize.Big) return Tier.Giant;
        return Tier.Normal;

        bool Listed(string list) => list.Split(',')
            .Select(s => s.Trim())
            .Any(s => s.Length > 0 && (string.Equals(s, cls, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(s, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Multiplies both arc height and distance. Immune's 0 is what EnemyPaths treats as immune.
    /// </summary>
    private static float Scale(Tier t) => t switch {
        Tier.Giant  => Plugin.GiantScale.Value,
        Tier.Heavy  => Plugin.HeavyScale.Value,
        Tier.Immune => 0f,
        _           => 1f,
    };

    // Every living enemy close enough gets an arc. A giant is reached from
    // further out.
    private static void EnemyPaths(Vector3 pos, BlastParams p, List<Path> paths) {
        RoundManager rm = RoundManager.Instance;
        if (rm == null) return;

        // Loops over a copy, so SpawnedEnemies may change while this runs.
        foreach (EnemyAI enemy in rm.SpawnedEnemies.ToList()) {
            if (enemy == null || enemy.isEnemyDead || enemy.agent == null) continue;
            if (enemy.NetworkObject == null || !enemy.NetworkObject.IsSpawned) continue;
            // A second flight would fight the first over the same body.
            if (Flights.IsFlying(enemy)) continue;

            Tier      tier = TierOf(enemy);
            float     sz   = Scale(tier);
            Vector3   feet = Feet(enemy);

            // With Radius 6, a giant is caught out to 8.5 m.
            float reach = p.Radius + (tier == Tier.Giant ? 2.5f : 0f);
            if (Vector3.Distance(feet, pos) > reach) continue;

            string name = $"{enemy.enemyType?.enemyName ?? enemy.name} ({enemy.GetType().Name}, {tier})";
            // A configured Giant or Heavy scale of 0.01 or less also counts as immune.
            if (sz <= 0.01f) { LastLog.Add($"{name}: immune"); continue; }
            if (!Free(enemy, out string why)) { LastLog.Add($"{name}: skipped, {why}"); continue; }
            // The sight line ends 3 m up for giants, so a low obstacle doesn't hide a tall body.
            if (!Visible(pos, feet, tier == Tier.Giant ? 3.0f : 1.0f)) {
                LastLog.Add($"{name}: behind a wall");
                continue;
            }

            // A bigger body sweeps a wider sphere along its arc.
            float spin = tier == Tier.Giant ? 1.0f : tier == Tier.Heavy ? 0.6f : 0.4f;

            // Landing is checked against the agent's own area mask, so it lands where it can walk.
            Vector3[] pts = Arc(feet, Away(pos, feet, enemy.transform.forward),
                                Plugin.EnemyHeight.Value * sz, Plugin.EnemyDistance.Value * sz,
                                spin, enemy.transform, land => NavLand(land, enemy.agent.areaMask));
            // None of the four arc sizes found an accepted landing.
            if (pts == null) { LastLog.Add($"{name}: no landing"); continue; }

            paths.Add(new Path {
                Kind = Kind.Enemy, Id = enemy.NetworkObject.NetworkObjectId, Points = pts,
            });
            LastEnemies++;
            LastLog.Add($"{name}: launched {Vector3.Distance(feet, pts[^1]):F1} m, {(pts.Length - 1) * Step:F2} s");
        }
    }

    // Anything mid-grab, clinging or being carried stays where it is.
    private static bool Free(EnemyAI e, out string why) {
        why = null;

        if (e.inSpecialAnimation || e.inSpecialAnimationWithPlayer != null) {
            why = "in a special animation"; return false;
        }

        // clingingToCeiling is read by name through Traverse.
        if (e is CentipedeAI c && (c.clingingToPlayer != null || Traverse.Create(c).Field("clingingToCeiling").GetValue<bool>())) {
            why = "clinging"; return false;
        }
        if (e is FlowerSnakeEnemy f && f.clingingToPlayer != null) {
            why = "clinging to a player"; return false;
        }
        // FieldExists guards the read. When the field is absent, the spider counts as not on a
        // wall.
        if (e is SandSpiderAI s && Traverse.Create(s).Field("onWall").FieldExists() && Traverse.Create(s).Field("onWall").GetValue<bool>()) {
            why = "on a wall"; return false;
        }
        if (e is CaveDwellerAI cd && cd.propScript != null) {
            if (cd.propScript.isHeld || cd.propScript.isHeldByEnemy) { why = "being carried"; return false; }
        }
        return true;
    }

    // The point the arc measures from. Sand spiders' visible body has its
    // own position.
    internal static Vector3 Feet(EnemyAI e) =>
        (e is SandSpiderAI s && s.meshContainer != null)
            ? s.meshContainer.position
            : e.transform.position;

    // A landing point must lie on the navmesh within 3 m, and not on
    // another floor.
    private static Vector3? NavLand(Vector3 at, int areaMask) {
        if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 3.0f, areaMask))
            return null;
        // A landing at y = 10 that snaps to y = 13 is refused (3 > 2.5).
        if (Mathf.Abs(hit.position.y - at.y) > 2.5f) return null;   // the mesh under it is on another floor
        return hit.position;
    }

    // Loose items near the blast, up to MaxItems. Anything held, pocketed,
    // parented, docked or already flying is left alone.
    private static void ItemPaths(Vector3 pos, BlastParams p, List<Path> paths) {
        StartOfRound sor = StartOfRound.Instance;
        int launched = 0;

        // Search order is not by distance, so with the MaxItems cap the first 24 found are
        // launched, not the nearest.
        foreach (GrabbableObject it in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()) {
            if (launched >= MaxItems) break;
            if (it == null) continue;
            if (it.isHeld || it.isHeldByEnemy || it.isPocketed || it.parentObject != null) continue;
            if (!it.grabbable || it.deactivated)                  continue;
            if (it is RagdollGrabbableObject)                     continue;
            if (it is LungProp lung && lung.isLungDocked)         continue;   // welded in place

            // Items aboard the ship, or still falling, stay put.
            if (it.isInShipRoom || it.isInElevator) continue;
            if (it.fallTime < 1f)                   continue;
            if (it.itemProperties == null)          continue;
            if (it.NetworkObject == null || !it.NetworkObject.IsSpawned) continue;
            if (Flights.IsFlying(it)) continue;

            // Fall from where it rests, not from its pivot (which can sit
            // inside the mesh).
            float   rest = it.itemProperties.verticalOffset;
            // verticalOffset 0.2 with the pivot at y = 1.2 puts the resting point at 1.0.
            Vector3 feet = it.transform.position - Vector3.up * rest;
            if (Vector3.Distance(feet, pos) > p.Radius) continue;

            // Behind a wall the shockwave does not reach it.
            if (!Visible(pos, feet, 0.25f)) continue;

            // Heavy items fly half as high and half as far.
            float weight = it.itemProperties.weight;
            // The comparison is strict, so a weight of exactly 1.30 flies at full scale.
            float scale  = weight > 1.30f ? 0.5f : 1.0f;

            // A landing inside the ship's inner room is refused, so nothing
            // gets thrown aboard.
            Vector3[] pts = Arc(feet, Away(pos, feet, it.transform.forward),
                                Plugin.ItemHeight.Value * scale, Plugin.ItemDistance.Value * scale,
                                0.15f, it.transform, land => {
                // Tested 0.3 m above the landing point, so a point on the inner room's floor still
                // counts as inside.
                if (sor != null && sor.shipInnerRoomBounds != null &&
                    sor.shipInnerRoomBounds.bounds.Contains(land + Vector3.up * 0.3f))
                    return null;
                return land;
            });
            if (pts == null) continue;

            // The path was worked out for the resting point; lift it back by
            // the verticalOffset to where the item's pivot goes.
            for (int i = 0; i < pts.Length; i++) pts[i] += Vector3.up * rest;

            paths.Add(new Path {
                Kind = Kind.Item, Id = it.NetworkObject.NetworkObjectId, Points = pts,
            });
            launched++;
        }
        LastItems = launched;
        if (launched > 0) LastLog.Add($"{launched} item(s) launched");
    }

    // Rocky, when present and able, gets the same arc as an enemy of normal
    // size, landing anywhere on the navmesh.
    private static void RockyPath(Vector3 pos, BlastParams p, List<Path> paths) {
        Transform rocky = RockyLink.Find();
        if (rocky == null || !RockyLink.CanLaunch(rocky)) return;
        if (Flights.IsFlying(rocky)) return;

        Vector3 feet = rocky.position;
        if (Vector3.Distance(feet, pos) > p.Radius) return;
        if (!Visible(pos, feet, 0.8f)) return;

        Vector3[] pts = Arc(feet, Away(pos, feet, rocky.forward),
                            Plugin.EnemyHeight.Value, Plugin.EnemyDistance.Value,
                            0.5f, rocky, land => NavLand(land, -1));
        if (pts == null) return;

        paths.Add(new Path { Kind = Kind.Rocky, Id = 0, Points = pts });
        LastRocky = 1;
        LastLog.Add($"Rocky: launched {Vector3.Distance(feet, pts[^1]):F1} m");
    }

    // Blocked by anything on the Room layer between the blast and the target.
    private static bool Visible(Vector3 blast, Vector3 feet, float up) =>
        !Physics.Linecast(blast + Vector3.up * 0.5f,
                          feet  + Vector3.up * up,
                          RoomMask, QueryTriggerInteraction.Ignore);

    // Straight away from the blast, level.
    private static Vector3 Away(Vector3 blast, Vector3 at, Vector3 fallback) {
        // Direction is horizontal only, so the height comes solely from Arc.
        Vector3 d = at - blast; d.y = 0f;
        // Closer than 0.5 m horizontally, it is thrown opposite to the way it faces.
        if (d.magnitude < 0.5f) { d = -fallback; d.y = 0f; }    // too close to have a direction of its own
        // A vertical fallback leaves nothing after flattening, so world forward is used.
        return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
    }

    // Tries the full arc first, then ever shorter and lower ones, until one
    // lands somewhere the caller accepts; null when none does.
    internal static Vector3[] Arc(Vector3 start, Vector3 dir, float height, float distance,
                                  float radius, Transform self, Func<Vector3, Vector3?> accept) {
        // For height 4 and distance 10, the tries are 4/10, 2.4/6, 1.2/3 and 0.4/1.
        foreach (float s in new[] { 1.0f, 0.6f, 0.3f, 0.1f }) {
            var pts = Simulate(start, dir, height * s, distance * s, radius, self, out bool landed);
            if (!landed) continue;
            Vector3? snapped = accept(pts[^1]);
            if (snapped == null) continue;
            // A snap of more than 1 cm is added as one extra point, so playback spends one Step
            // moving onto it.
            if ((snapped.Value - pts[^1]).sqrMagnitude > 1e-4f) pts.Add(snapped.Value);
            return pts.ToArray();
        }
        return null;
    }

    private static List<Vector3> Simulate(Vector3 start, Vector3 dir, float height, float distance,
                                          float radius, Transform self, out bool landed) {
        landed = false;
        // Launch speed for apex height h is √(2·g·h). h is floored at Step, so a zero height still
        // hops. For h = 2: √80 ≈ 8.94 m/s, and flight = 2 · 8.94 / 20 ≈ 0.89 s.
        float up = Mathf.Sqrt(2 * Gravity * Mathf.Max(Step, height));
        float flight = 2 * up / Gravity;

        // Horizontal speed covers the distance on level ground, e.g. 10 m / 0.89 s ≈ 11.2 m/s.
        // Landing higher or lower changes the real distance.
        Vector3 vel = dir * (distance / flight) + Vector3.up * up;
        var pts = new List<Vector3> { start };
        Vector3 pos = start;

        float sub = Step / SubSteps;
        int     maxSub = Mathf.CeilToInt(MaxFlight / sub);
        int     mask   = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                                                       : 1107298561;

        for (int i = 1; i <= maxSub && !landed; i++) {
            // Gravity first, then advance, so early samples have already
            // moved off the body.
            vel.y -= Gravity * sub;
            Vector3 delta = vel * sub;

            float   d = delta.magnitude;
            // The sphere starts 5 cm above the point, so it doesn't open inside the floor. Cast
            // would discard such an opening overlap.
            Vector3 from = pos + Vector3.up * (radius + 0.05f);
            if (d > 1e-5f && Cast(from, radius, delta / d, d, mask, self, out RaycastHit hit)) {
                // Stops 1 cm short, so the next cast doesn't open touching the same surface.
                pos += (delta / d) * Mathf.Max(0f, hit.distance - 0.01f);
                Vector3 n = hit.normal;
                // n.y > 0.6 is a slope under about 53°. Landing happens only while descending, so
                // rising into a slope glances off.
                if (n.y > 0.6f && vel.y <= 0f) {
                    landed = true;    // the ground did this to it; it comes to rest
                } else {
                    // Anything else is glanced off rather than stopped dead:
                    // drop the velocity into the surface (so it slides, not
                    // sticks), never let a ceiling push it upwards, and slow
                    // it sideways against a wall.
                    float vn = Vector3.Dot(vel, n);
                    if (vn < 0f) vel -= vn * n;
                    if (n.y < -0.3f) vel.y = Mathf.Min(vel.y, 0f);
                    // Walls keep 40 % of sideways speed on each hit.
                    if (Mathf.Abs(n.y) < 0.6f) { vel.x *= 0.4f; vel.z *= 0.4f; }
                }
            } else {
                pos += delta;
            }

            // landed stays false here, so Arc moves on to the next smaller arc.
            if (pos.y < start.y - 60f) break;      // fell into something invisible
            // The landing point is always kept, even between samples.
            if (landed || i % SubSteps == 0) pts.Add(pos);
        }
        return pts;
    }

    // SphereCastAll reports a cast that opens already touching something as a
    // zero-distance hit at a zero point; those are skipped, as are the body
    // itself, players and enemies. The nearest remaining hit wins.
    private static bool Cast(Vector3 centre, float radius, Vector3 dir, float len, int mask,
                             Transform self, out RaycastHit best) {
        best = default;
        bool found = false;
        foreach (RaycastHit ray in Physics.SphereCastAll(centre, radius, dir, len, mask, QueryTriggerInteraction.Ignore)) {
            if (ray.collider == null) continue;
            if (ray.distance <= 0f && ray.point == Vector3.zero) continue;    // already overlapped
            // Skips the flying body's own colliders.
            if (self != null && ray.collider.transform.IsChildOf(self)) continue;
            if (ray.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
            if (ray.collider.GetComponentInParent<EnemyAI>() != null) continue;
            if (!found || ray.distance < best.distance) { best = ray; found = true; }
        }
        return found;
    }

    // --------------------------------------------------------------- network

    // Every client gets the paths and plays them back.
    private static void Send(List<Path> paths) {
        NetworkManager nm = NetworkManager.Singleton;
        // Clients never send paths.
        if (nm == null || !nm.IsServer) return;

        // The host plays the flights itself.
        List<ulong> to = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        // With the host alone there is no one to send to.
        if (to.Count == 0) return;

        // The writer starts at 1 KiB and may grow to 256 KiB. An 81-point path takes 1 + 8 + 2 +
        // 81 × 12 = 983 bytes.
        const int maxBytes = 256 * 1024;

        var w = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, maxBytes);
        try {
            // Path and point counts go out as ushort.
            ushort n = (ushort)paths.Count;
            w.WriteValueSafe(in n);
            foreach (Path p in paths) {
                byte k = (byte)p.Kind;
                w.WriteValueSafe(in k);
                w.WriteValueSafe(in p.Id);
                n = (ushort)p.Points.Length;
                w.WriteValueSafe(in n);
                foreach (Vector3 pt in p.Points) {
                    w.WriteValueSafe(in pt);
                }
            }
            // Fragmented delivery, because one blast's paths can exceed a single packet.
            nm.CustomMessagingManager.SendNamedMessage(Msg, to, w, NetworkDelivery.ReliableFragmentedSequenced);
        } finally {
            w.Dispose();
        }
    }

    /// <summary>
    /// Read order must mirror Send: count, then per path kind byte, id, point count and points.
    /// </summary>
    internal static void OnKnock(ulong sender, FastBufferReader r) {
        // Only the host works out paths; nothing else may send them.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out ushort n);
        var paths = new List<Path>(n);
        for (int i = 0; i < n; i++) {
            r.ReadValueSafe(out byte k);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ushort m);
            var pts = new Vector3[m];
            for (int j = 0; j < m; j++) r.ReadValueSafe(out pts[j]);
            paths.Add(new Path { Kind = (Kind)k, Id = id, Points = pts });
        }
        // Ids not spawned on this machine are dropped in Flights.Start.
        Flights.Start(paths);
    }
}
