using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ShockwaveGrenade;

// Steps every launched entity along its path over time and lands it.
[DefaultExecutionOrder(-50)]
internal class Flights : MonoBehaviour {
    private class Flight {
        public Knock.Kind Kind;
        public Component  Target;
        public Vector3[]  Points;
        public float      T;
        public bool       WasStopped;
        public Vector3    Spin;
    }

    private static readonly List<Flight> Active = new();

    // Everything currently in the air, so nothing is launched twice at once.
    private static readonly HashSet<Component> Flying = new();

    internal static bool IsFlying(Component c) => c != null && Flying.Contains(c);

    // Count of finished flights.
    internal static int Landings;

    // Drops every flight in progress.
    internal static void Reset() { Active.Clear(); Flying.Clear(); }

    // ---------------------------------------------------------------- start

    internal static void Start(List<Knock.Path> paths) {
        NetworkManager nm = NetworkManager.Singleton;
        foreach (Knock.Path path in paths) {
            // Fewer than two points leaves nothing to interpolate.
            if (path.Points == null || path.Points.Length < 2) continue;

            Component target = null;
            // Rocky is found locally, so its Id is not used.
            if (path.Kind == Knock.Kind.Rocky) target = RockyLink.Find();
            else if (nm != null
                     && nm.SpawnManager.SpawnedObjects.TryGetValue(path.Id, out NetworkObject spawned))
                target = path.Kind == Knock.Kind.Enemy
                    ? spawned.GetComponentInChildren<EnemyAI>()
                    : spawned.GetComponentInChildren<GrabbableObject>();

            // Unresolved targets, and targets already in the air, are skipped.
            if (target == null || IsFlying(target)) continue;

            var f = new Flight { Kind = path.Kind, Target = target, Points = path.Points };

            if (target is EnemyAI enemy) {
                if (enemy.agent != null) {
                    if (enemy.agent.enabled && enemy.agent.isOnNavMesh) {
                        // isStopped is only read and set while on the navmesh. It is restored on
                        // landing.
                        f.WasStopped = enemy.agent.isStopped;
                        enemy.agent.isStopped = true;
                    }
                    enemy.agent.updatePosition = false;   // nothing may yank it mid-flight
                }
            } else if (target is GrabbableObject) {
                // Spins 360–720° per second about a random axis.
                f.Spin = Random.onUnitSphere * Random.Range(360f, 720f);
            }

            Active.Add(f);
            Flying.Add(target);
        }
    }

    // --------------------------------------------------------------- step

    private void LateUpdate() {
        if (Active.Count == 0) return;
        float dt = Time.deltaTime;
        // Walks backwards, so RemoveAt doesn't skip the next entry.
        for (int i = Active.Count - 1; i >= 0; i--) {
            Flight f;
            bool done;
            try                    { f = Active[i]; done = Tick(f, dt); }
            catch (System.Exception ex) { Plugin.Log.LogError($"Shockwave: flight failed: {ex}"); done = true; }
            if (!done) continue;

            // Read again from the list, because f is unset when Tick threw.
            Flight fl = Active[i];
            Active.RemoveAt(i);
            if (fl.Target != null) Flying.Remove(fl.Target);
        }
    }

    // Points are sampled at a fixed rate, so any time along the arc is a
    // simple lookup.
    private static Vector3 At(Vector3[] pts, float t) {
        // t = 0.12 gives s = 2.4, a 0.4 blend from pts[2] to pts[3]. Past the end it holds the
        // last point.
        float s = t / Knock.Step;
        int   i = Mathf.Clamp(Mathf.FloorToInt(s), 0, pts.Length - 1);
        return i >= pts.Length - 1 ? pts[^1] : Vector3.Lerp(pts[i], pts[i + 1], s - i);
    }

    private static bool Tick(Flight f, float dt) {
        if (f.Target == null) return true;

        f.T += dt;
        // The flight ends at (Length − 1) × Step, i.e. 2.0 s for 41 points.
        bool end = f.T >= (f.Points.Length - 1) * Knock.Step;
        Vector3 pos = At(f.Points, f.T);

        switch (f.Target) {
            case EnemyAI e:        return FlyEnemy(f, e, pos, end);
            case GrabbableObject i: return FlyItem(f, i, pos, end, dt);
            default:
                // Rocky: moved by its transform alone.
                f.Target.transform.position = pos;
                if (end) { RockyLink.Landed(f.Target.transform); Landings++; }
                return end;
        }
    }

    private static bool FlyEnemy(Flight f, EnemyAI e, Vector3 pos, bool end) {

        Place(e, pos);
        if (!end) return false;

        // Landed: hand it back to its agent.
        if (e.agent != null) {
            // Position updates are re-enabled before Warp, so the agent takes over from the
            // landing point.
            e.agent.updatePosition = true;
            if (e.agent.enabled) {
                e.agent.Warp(pos);
                if (e.agent.isOnNavMesh) e.agent.isStopped = f.WasStopped;
            }
        }
        // Re-applied after Warp, so serverPosition and the spider mesh agree with where it ended.
        Place(e, pos);   // the agent may have snapped it off a path edge
        Landings++;
        return true;
    }

    // Where the body is, in the places the enemy itself also sets from: the
    // transform, its own `serverPosition` (which it otherwise lerps back
    // towards), and the mesh for spiders.
    private static void Place(EnemyAI e, Vector3 pos) {
        e.transform.position = pos;
        e.serverPosition     = pos;
        if (e is SandSpiderAI s && s.meshContainer != null) {
            s.meshContainerPosition = pos;
            s.meshContainerTarget   = pos;
            s.meshContainer.position = pos;
        }
    }

    private static bool FlyItem(Flight f, GrabbableObject it, Vector3 pos, bool end, float dt) {

        // Picked up or parked while in the air: stop fighting it.
        if (it.isHeld || it.isHeldByEnemy || it.parentObject != null) return true;

        // The item's own fall works in parent-space coordinates; pin it to
        // the current point.
        Vector3 local = it.transform.parent != null
            ? it.transform.parent.InverseTransformPoint(pos) : pos;

        // Mid-flight, the item's fall start and target are both the current point, so it has
        // nowhere of its own to fall to.
        it.fallTime          = 1f;
        it.startFallingPosition = local;
        it.targetFloorPosition  = local;
        it.transform.position = pos;

        if (!end) {
            it.reachedFloorTarget = true;
            it.hasHitGround       = true;
            it.transform.Rotate(f.Spin * dt, Space.World);
            return false;
        }

        // On landing the ground flags are cleared, with start and target at the landing point.
        it.floorYRot          = -1;
        it.reachedFloorTarget = false;
        it.hasHitGround       = false;
        Landings++;
        return true;
    }
}
