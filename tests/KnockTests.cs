/*
 * Drives Blast.Explode and Knock against enemies, loose items, Rocky and the Cruiser, checking who
 * is launched or skipped, how far and high they fly, and how stuns apply. It also checks that AI,
 * navigation and path planning resume on landing. Results come from Knock's Last* counters and
 * LastLog lines and from Flights.IsFlying, and distances are compared with Plugin config values,
 * allowing 1 m either way.
 */
using System.Linq;
using System.Reflection;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class KnockTests
{
    internal static EnemyAI Enemy(Game g, System.Type ai, Vector3 at, string name = null, EnemySize size = EnemySize.Medium)
    {
        var type = Game.EnemyType(ai, name ?? ai.Name, false, size);
        // Spawns through the round manager and resolves the returned network reference to the
        // enemy component; the name defaults to the AI class name.
        g.Rounds.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out NetworkObject o);
        return o.GetComponent<EnemyAI>();
    }

    /// <summary>
    /// Horizontal distance only, so landing height doesn't count toward flight length.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    private static void Blast(Vector3 at) => ShockwaveGrenade.Blast.Explode(at, BlastParams.FromConfig(), null);

    [Fact]
    public void ThrownBlastLaunchesStunsAndLandsEnemiesAndItems()
    {
        Game g = ThrowTests.Fresh();
        EnemyAI bug = Enemy(g, typeof(HoarderBugAI), new Vector3(0f, 0f, 8f));
        GrabbableObject loose = g.Buy(new Vector3(2f, 0f, 5f));
        Vector3 bugFrom = bug.transform.position, itemFrom = new Vector3(2f, 0f, 5f);
        var grenade = g.Buy(new Vector3(0f, 0f, 1f));
        Engine.Run(1f);
        Game.Hold(g.Me, grenade);
        Game.Aim(g.Me, 10f);
        Game.Throw(grenade, 30);
        for (int i = 0; i < 60 && !Flights.IsFlying(bug); i++) Engine.Frame();

        Assert.True(Flights.IsFlying(bug) && Flights.IsFlying(loose));
        Assert.Equal(Plugin.EnemyStunSeconds.Value, bug.stunNormalizedTimer, 1);
        int thoughts = bug.intervalsRun;
        float top = 0f, from = Time.time;
        while (Flights.IsFlying(bug)) { Engine.Frame(); top = Mathf.Max(top, bug.transform.position.y); }
        // The log line's flight time is the time the bug was in the air, to within a frame.
        string line = Knock.LastLog.First(l => l.StartsWith("HoarderBugAI"));
        // Takes the last field after ", ", trims spaces and the trailing s, and compares those
        // seconds with the measured airborne time.
        Assert.InRange(float.Parse(line.Split(", ")[^1].TrimEnd(' ', 's')) - (Time.time - from), -0.02f, 0.02f);
        // An unchanged intervalsRun means the AI did not think while airborne; the later check
        // shows it thinking again.
        Assert.Equal(thoughts, bug.intervalsRun);
        Assert.InRange(top, 2f, Plugin.EnemyHeight.Value + 0.5f);
        Assert.InRange(Flat(bug.transform.position, bugFrom), Plugin.EnemyDistance.Value - 1f, Plugin.EnemyDistance.Value + 1f);
        // Landing hands the bug back to its agent: it is on the NavMesh, not stopped, and the
        // agent moves its transform again.
        Assert.True(bug.agent.isOnNavMesh && !bug.agent.isStopped && bug.agent.updatePosition);
        Engine.Run(1f);
        Assert.True(bug.intervalsRun > thoughts);
        Assert.False(Flights.IsFlying(loose));
        Assert.InRange(Flat(loose.transform.position, itemFrom), Plugin.ItemDistance.Value - 1f, Plugin.ItemDistance.Value + 1f);
    }

    [Fact]
    public void TiersScaleTheFlightAndGiantsAreReachedFurther()
    {
        Game g = ThrowTests.Fresh();
        EnemyAI normal = Enemy(g, typeof(HoarderBugAI), new Vector3(-10f, 0f, 3f));
        EnemyAI heavy = Enemy(g, typeof(CaveDwellerAI), new Vector3(10f, 0f, 3f));
        EnemyAI giant = Enemy(g, typeof(SpringManAI), new Vector3(0f, 0f, 7.5f), "Old Bird", EnemySize.Big);
        EnemyAI farNormal = Enemy(g, typeof(HoarderBugAI), new Vector3(0f, 0f, -7.5f));
        Assert.Equal(Knock.Tier.Heavy, Knock.TierOf(heavy));
        Assert.Equal(Knock.Tier.Giant, Knock.TierOf(giant));
        // An enemy named lassomanai is Immune whatever its AI class; at (25, 0, 25) it is beyond
        // every blast here.
        Assert.Equal(Knock.Tier.Immune, Knock.TierOf(Enemy(g, typeof(HoarderBugAI), new Vector3(25f, 0f, 25f), "lassomanai")));
        Engine.Frame();

        Blast(new Vector3(-10f, 0f, 0f));
        Blast(new Vector3(10f, 0f, 0f));
        // Each of the first two blasts sits 3 m from its target. The giant is 7.5 m from the blast
        // at the origin and still flies, while the normal bug 7.5 m on the other side stays, so
        // giants are reached further.
        Blast(Vector3.zero);
        Assert.True(Flights.IsFlying(giant) && !Flights.IsFlying(farNormal));
        Engine.Run(3f);
        float n = Flat(normal.transform.position, new Vector3(-10f, 0f, 3f)), h = Flat(heavy.transform.position, new Vector3(10f, 0f, 3f));
        // From the same 3 m offset, the heavy enemy flew HeavyScale times as far as the normal
        // one, within 0.1.
        Assert.InRange(h / n, Plugin.HeavyScale.Value - 0.1f, Plugin.HeavyScale.Value + 0.1f);
        Assert.InRange(Flat(giant.transform.position, new Vector3(0f, 0f, 7.5f)), 1f, Plugin.EnemyDistance.Value * Plugin.GiantScale.Value + 1f);
    }

    [Fact]
    public void ImmuneWalledAndBusyEnemiesStay()
    {
        Game g = ThrowTests.Fresh();
        EnemyAI immune = Enemy(g, typeof(HoarderBugAI), new Vector3(3f, 0f, 0f), "SandWormAI");
        EnemyAI walled = Enemy(g, typeof(HoarderBugAI), new Vector3(-4f, 0f, 0f), "Walled");
        // A wall 0.3 m thick and 3 m tall at x = -2 stands between the blast at the origin and the
        // enemy at x = -4.
        Game.Box("Wall", new Vector3(-2f, 1.5f, 0f), new Vector3(0.3f, 3f, 4f));
        EnemyAI busy = Enemy(g, typeof(HoarderBugAI), new Vector3(0f, 0f, 3f), "Busy");
        busy.inSpecialAnimation = true;
        EnemyAI clinging = Enemy(g, typeof(CentipedeAI), new Vector3(0f, 0f, -3f), "Clinging");
        SetPrivate(clinging, "clingingToCeiling", true);
        EnemyAI spider = Enemy(g, typeof(SandSpiderAI), new Vector3(2f, 0f, 2f), "Spider");
        SetPrivate(spider, "onWall", true);
        Engine.Frame();

        Blast(Vector3.zero);
        Assert.Equal(0, Knock.LastEnemies);
        Assert.Contains("SandWormAI (HoarderBugAI, Immune): immune", Knock.LastLog);
        Assert.Contains("Walled (HoarderBugAI, Normal): behind a wall", Knock.LastLog);
        Assert.Contains("Busy (HoarderBugAI, Normal): skipped, in a special animation", Knock.LastLog);
        Assert.Contains("Clinging (CentipedeAI, Normal): skipped, clinging", Knock.LastLog);
        Assert.Contains("Spider (SandSpiderAI, Normal): skipped, on a wall", Knock.LastLog);
        Assert.Equal(0f, walled.stunNormalizedTimer);
        // An immune enemy is still stunned, but a walled one is neither stunned nor launched.
        Assert.True(immune.stunNormalizedTimer > 0f);
    }

    private static void SetPrivate(object o, string field, object value) =>
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);

    [Fact]
    public void ArcTriesSmallerArcsAndGivesUpWhenNoneLands()
    {
        ThrowTests.Fresh();
        // The last argument judges each proposed landing point: it returns the point to land on,
        // or null to refuse it. Here full accepts every point and smaller only points short of z =
        // 7.
        Vector3[] full = Knock.Arc(Vector3.zero, Vector3.forward, 4f, 10f, 0.4f, null, p => p);
        Vector3[] smaller = Knock.Arc(Vector3.zero, Vector3.forward, 4f, 10f, 0.4f, null, p => p.z < 7f ? p : null);
        Assert.InRange(full[^1].z, 9f, 11f);
        // A point every 0.05 s: level flight covers equal steps between them, up to the landing.
        float step = 10f / (2f * Mathf.Sqrt(2f * 20f * 4f) / 20f) * Knock.Step;
        // The loop stops before the last point, the landing, which need not fall on a whole step.
        for (int i = 1; i < full.Length - 1; i++) Assert.Equal(step, full[i].z - full[i - 1].z, 3);
        Assert.InRange(smaller[^1].z, 5f, 7f);
        Assert.Null(Knock.Arc(Vector3.zero, Vector3.forward, 4f, 10f, 0.4f, null, p => null));
        // A snapped landing adds the point it snaps to.
        Vector3[] snapped = Knock.Arc(Vector3.zero, Vector3.forward, 4f, 10f, 0.4f, null, p => p + Vector3.right);
        Assert.Equal(full.Length + 1, snapped.Length);
    }

    [Fact]
    public void OnlyLooseRestingItemsFlyAndHeavyOnesHalfAsFar()
    {
        Game g = ThrowTests.Fresh();
        GrabbableObject Item(Vector3 at) => g.Buy(at);
        GrabbableObject light = Item(new Vector3(3f, 0f, 0f)), heavy = Item(new Vector3(-3f, 0f, 0f));
        GrabbableObject aboard = Item(new Vector3(0f, 0f, 3f)), held = Item(new Vector3(0f, 0f, -3f));
        Engine.Run(1f);
        GrabbableObject falling = Item(new Vector3(2f, 0f, 2f));
        // Instantiate gives this item its own copy of itemProperties, so the weight change doesn't
        // reach other items sharing the asset.
        heavy.itemProperties = Object.Instantiate(heavy.itemProperties);
        heavy.itemProperties.weight = 1.5f;
        aboard.isInShipRoom = true;
        Game.Hold(g.Me, held);
        Engine.Frame();

        Blast(Vector3.zero);
        Assert.Equal(2, Knock.LastItems);
        Assert.False(Flights.IsFlying(aboard) || Flights.IsFlying(held) || Flights.IsFlying(falling));
        Engine.Run(3f);
        float l = Flat(light.transform.position, new Vector3(3f, 0f, 0f)), h = Flat(heavy.transform.position, new Vector3(-3f, 0f, 0f));
        Assert.InRange(l, Plugin.ItemDistance.Value - 1f, Plugin.ItemDistance.Value + 1f);
        // The item bought after the 1 s run is still falling at the blast. Of the rest, only light
        // and heavy fly, and heavy covers about half light's distance.
        Assert.InRange(h / l, 0.4f, 0.6f);
    }

    [Fact]
    public void RockyFliesWhenAwakeOnALandedShipAndPlansAfresh()
    {
        Game g = ThrowTests.Fresh();
        Transform rocky = Game.InstallRocky(new Vector3(0f, 0f, 3f));
        // RockyLink looks Rocky's type up once a process; this process may have blasted before
        // the host's part installed him.
        typeof(RockyLink).GetField("_looked", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        Engine.Frame();
        var rk = rocky.GetComponent<RockyCompanion.Rocky>();
        rk.IsAwake = false;
        Blast(Vector3.zero);
        Assert.Equal(0, Knock.LastRocky);

        rk.IsAwake = true;
        Blast(Vector3.zero);
        Assert.Equal(1, Knock.LastRocky);
        Engine.Run(3f);
        Assert.InRange(Flat(rocky.position, new Vector3(0f, 0f, 3f)), Plugin.EnemyDistance.Value - 1f, Plugin.EnemyDistance.Value + 1f);
        object F(string n) => typeof(RockyCompanion.Rocky).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rk);
        // A landed Rocky drops his path, zeroes the repath and stuck timers, and takes the landing
        // spot as his last position, so planning starts afresh there.
        Assert.True(F("_path") == null && (float)F("_nextPath") == 0f && (float)F("_stuck") == 0f);
        Assert.Equal(rocky.position, (Vector3)F("_lastPos"));

        g.Round.shipHasLanded = false;
        Blast(rocky.position);
        Assert.Equal(0, Knock.LastRocky);
    }

    [Fact]
    public void EnemyWithManyCollidersIsStunnedOnce()
    {
        Game g = ThrowTests.Fresh();
        EnemyAI bug = Enemy(g, typeof(HoarderBugAI), new Vector3(0f, 0f, 3f));
        // A copy of the Hitbox child gives the bug a second collider within the blast, yet it
        // takes a single stun at the configured length.
        Object.Instantiate(bug.transform.Find("Hitbox").gameObject, bug.transform, false);
        Engine.Frame();
        Blast(Vector3.zero);
        Assert.Equal(1, bug.stunsTaken);
        Assert.Equal(Plugin.EnemyStunSeconds.Value, bug.stunNormalizedTimer);
    }

    [Fact]
    public void CruiserIsPushedOnlyWhenEnabledOwnedNearAndFree()
    {
        Game g = ThrowTests.Fresh();
        var go = new GameObject("Cruiser");
        go.transform.position = new Vector3(8f, 0f, 0f);
        go.AddComponent<NetworkObject>().Spawn();
        var car = go.AddComponent<VehicleController>();
        car.mainRigidbody = go.AddComponent<Rigidbody>();
        try
        {
            // With PushCruiser off the car stays; the finally sets it back to off.
            Blast(Vector3.zero);
            Assert.Equal(Vector3.zero, car.mainRigidbody.velocity);
            Plugin.PushCruiser.Value = true;
            car.magnetedToShip = true;
            Blast(Vector3.zero);
            Assert.Equal(Vector3.zero, car.mainRigidbody.velocity);
            car.magnetedToShip = false;
            // From x = -5 the car is 13 m away, beyond the push's reach; the blast at the origin,
            // 8 m away, then moves it along +x.
            Blast(new Vector3(-5f, 0f, 0f));
            Assert.Equal(Vector3.zero, car.mainRigidbody.velocity);
            Blast(Vector3.zero);
            Assert.True(car.mainRigidbody.velocity.x > 1f);
        }
        finally { Plugin.PushCruiser.Value = false; }
    }
}
