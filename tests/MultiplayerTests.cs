/*
 * Plays several machines in turn in one process. Each Turn boots, applies that machine's config,
 * builds the same world, delivers the Wire packets addressed to it, runs its part and ends the
 * session. A message sent in one turn is therefore read in its receiver's next turn.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class MultiplayerTests
{
    // One machine's turn: its session on the mirrored level (built by `world` in the same order on
    // every machine, so network ids agree), the messages waiting for it, then `play`; the session
    // ends after. `price` and `charges` are that machine's own config.
    private static Game Turn(ulong me, int players, Action<Game> world, Action<Game> play = null, int price = 120, int charges = 3)
    {
        ThrowTests.Boot();
        Plugin.Price.Value = price;
        Plugin.Charges.Value = charges;
        Game g = ThrowTests.Fresh(me, players);
        world?.Invoke(g);
        Game.Network.CustomMessagingManager.Receive();
        play?.Invoke(g);
        g.End();
        return g;
    }

    private static ShockwaveGrenadeItem Grenade(Game g, int holder = -1)
    {
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(3f, 0f, 1f));
        Engine.Run(0.5f);
        if (holder >= 0) Game.Hold(g.Players[holder], item);
        return item;
    }

    /// <summary>
    /// Looks a grenade up by network id; the world's first grenade is expected at id 1.
    /// </summary>
    private static ShockwaveGrenadeItem Find(ulong id = 1) =>
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[id].GetComponent<ShockwaveGrenadeItem>();

    /// <summary>
    /// Packet names are matched by suffix; To is the receiving machine, 0 being the host.
    /// </summary>
    private static bool Waiting(string name, ulong to) => CustomMessagingManager.Wire.Any(p => p.Name.EndsWith(name) && p.To == to);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with no packets on the static
    /// wire.
    /// </summary>
    public MultiplayerTests() => CustomMessagingManager.Wire.Clear();

    [Fact]
    public void ClientTakesHostSettingsAndItsThrowIsResolvedByTheHostOnBothMachines()
    {
        Turn(1, 2, null, price: 50, charges: 5);
        Assert.True(Waiting("ConfigRequest", 0));
        Turn(0, 2, null, price: 200, charges: 2);
        // The client's own config of 50 and 5 charges gives way to the host's 200 and 2.
        Turn(1, 2, g => Grenade(g, 1), g =>
        {
            Assert.True(ThrowTests.Logged("host settings: price 200, 2 charges"));
            Assert.Equal(200, g.Terminal.buyableItemsList.Single(i => i.itemName == "Shockwave grenade").creditsWorth);
            Assert.Equal(2, Find().ChargesLeft);
            Game.Aim(g.Me, 10f);
            Game.Throw(Find(), 30);
            Assert.True(Waiting("ThrowRequest2", 0));
            // The client only sends a throw request; no projectile exists on its machine.
            Assert.Null(GameObject.FindObjectsOfType<Blast>().FirstOrDefault());
        }, price: 50, charges: 5);

        Vector3 atHost = default;
        Turn(0, 2, g => Grenade(g, 1), g =>
        {
            Engine.Run(2f);
            atHost = Blast.LastBlastPosition;
            Assert.Contains("Throw", g.Players[1].playerBodyAnimator.Triggers);
            Assert.Equal(1, Find().ChargesLeft);
        }, price: 200, charges: 2);
        // The grenade started at z = 1, so a blast beyond z = 3 shows the host threw it forward.
        Assert.True(atHost.z > 3f);

        Turn(1, 2, g => Grenade(g, 1), g =>
        {
            Engine.Run(2f);
            // The client's blast lands at exactly the host's position, and the client counts one
            // charge used.
            Assert.Equal(atHost, Blast.LastBlastPosition);
            Assert.Contains("Throw", g.Players[1].playerBodyAnimator.Triggers);
            Assert.Equal(1, Find().Used);
        });
    }

    [Fact]
    public void HostRefusesThrowsFromANonHolderOrWithNoChargesAndClampsSpeed()
    {
        Action<Game> request = g =>
        {
            Game.Aim(g.Me, 10f);
            Game.Throw(Find(), 30);
        };
        Turn(1, 2, g => Grenade(g, 1), request);
        Turn(0, 2, g => Grenade(g, 0));
        // In the host's world player 0 holds the grenade, so client 1's request is refused and no
        // throw goes back. In the next turns, 3 used of the host's 3 charges leaves none.
        Assert.True(ThrowTests.Logged("throw refused (sender isn't holding it)"));
        Assert.False(Waiting("Throw2", 1));

        Turn(1, 2, g => Grenade(g, 1), request);
        Turn(0, 2, g => Grenade(g, 1).LoadItemSaveData(3));
        Assert.True(ThrowTests.Logged("throw refused (no charges)"));

        Turn(1, 2, g => Grenade(g, 1), g =>
        {
            Transform cam = g.Me.gameplayCamera.transform;
            Net.RequestThrow(Find(), cam.position, cam.forward * 30f, cam.position + cam.forward * 10f, 1f);
        });
        Turn(0, 2, g => Grenade(g, 1), g =>
        {
            Transform p = GameObject.FindObjectsOfType<Blast>().Single().transform;
            Vector3 from = p.position;
            Engine.Frame();
            float t = Time.deltaTime;
            // Adding back one frame's gravity drop, half g t squared, turns the distance moved
            // into the launch speed, which the host clamped to 22 m/s from the requested 30.
            Vector3 v = (p.position - from + Vector3.up * (0.5f * ShockwaveGrenadeItem.ProjectileGravity * t * t)) / t;
            Assert.Equal(22f, v.magnitude, 1);
        });
    }

    [Fact]
    public void PrimingIsRelayedToTheOtherClientsOnlyFromTheHolder()
    {
        Action<Game> world = g => Grenade(g, 1);
        Turn(1, 3, world, g => Find().ItemActivate(true, true));
        Turn(0, 3, world, g => Assert.True(Find().RemotePriming));
        // The host relays priming to client 2 but not back to the holder, client 1.
        Assert.True(Waiting("Priming", 2) && !Waiting("Priming", 1));
        Turn(2, 3, world, g =>
        {
            Assert.True(Find().RemotePriming);
            Engine.Frame();
            Assert.False(AimArc.Visible);
            // Client 2 doesn't hold it: its priming is dropped at the host.
            Net.SendPriming(Find(), false);
        });
        Turn(0, 3, world, g => Assert.False(Find().RemotePriming));
        Assert.False(Waiting("Priming", 1));
    }

    [Fact]
    public void KnockPathsFromTheHostFlyTheClientsCopyAlongTheSamePoints()
    {
        Action<Game> world = g => KnockTests.Enemy(g, typeof(HoarderBugAI), new Vector3(0f, 0f, 3f));
        Vector3[] Track(Game g)
        {
            // On the host the bug comes from the round's spawned list, otherwise it is the only
            // EnemyAI in the scene.
            var bug = g.Rounds.SpawnedEnemies.Count > 0 ? g.Rounds.SpawnedEnemies[0] : GameObject.FindObjectsOfType<EnemyAI>().Single();
            return Enumerable.Range(0, 60).Select(_ => { Engine.Frame(); return bug.transform.position; }).ToArray();
        }
        Vector3[] host = null, client = null, forged = null;
        Turn(0, 2, world, g =>
        {
            Blast.Explode(Vector3.zero, BlastParams.FromConfig(), null);
            host = Track(g);
        });
        var sent = CustomMessagingManager.Wire.Single(p => p.Name == Knock.Msg);
        // A copy of the host's knock message, marked as from client 2, is queued for client 1 next
        // to the real one.
        CustomMessagingManager.Wire.Add(new CustomMessagingManager.Packet { From = 2, To = 1, Name = Knock.Msg, Bytes = sent.Bytes });
        Turn(1, 2, world, g => client = Track(g));
        // Client 1 flies the bug along exactly the host's points, undisturbed by the copy.
        Assert.Equal(host, client);
        Assert.True(host[^1].z > 8f);

        CustomMessagingManager.Wire.Add(new CustomMessagingManager.Packet { From = 2, To = 1, Name = Knock.Msg, Bytes = sent.Bytes });
        Turn(1, 2, world, g => forged = Track(g));
        // With only the copy from client 2, the bug never leaves its spawn point.
        Assert.All(forged, p => Assert.Equal(new Vector3(0f, 0f, 3f), p));
    }

    [Fact]
    public void JoiningClientGetsUsedCountsAlsoForGrenadesSpawningLater()
    {
        Action<Game> two = g => { Grenade(g).LoadItemSaveData(1); Grenade(g).LoadItemSaveData(2); };
        Turn(1, 2, null);
        Turn(0, 2, two);
        Assert.True(ThrowTests.Logged("sent 2 grenade count(s) to client 1"));
        Turn(1, 2, g => Grenade(g), g =>
        {
            // The client's world has one grenade, so one count applies at once and the other waits
            // until grenade 2 spawns.
            Assert.True(ThrowTests.Logged("host sent 2 grenade count(s), 1 applied now, 1 when they spawn"));
            Assert.Equal(1, Find(1).Used);
            Grenade(g);
            Assert.Equal(2, Find(2).Used);
        });

        Turn(1, 2, null);
        Turn(0, 2, two);
        Turn(1, 2, g => Grenade(g));
        // A count still waiting when the earlier session ended is not applied to a grenade of a
        // later session.
        Turn(1, 2, g => { Grenade(g); Grenade(g); Assert.Equal(0, Find(2).Used); });
    }
}
