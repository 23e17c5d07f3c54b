/*
 * Checks the grenade's charge bookkeeping through the test Game: the hotbar count badges, the
 * control tip, the saved value, despawning after the last charge, and the reset of static session
 * state when a round ends. A test that changes config restores it in finally, because the config
 * outlives the test.
 */
using System.Linq;
using Example;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class ChargesTests
{
    // Throws far ahead at full power, out of the blast's reach.
    private static void ThrowFar(Game g, GrabbableObject item)
    {
        Game.Aim(g.Me, 0f);
        Game.Throw(item, 60);
        // Running 1.5 s lets the flight end before the caller reads the counts.
        Engine.Run(1.5f);
    }

    [Fact]
    public void ChargesShowOnTheHotbarAreSavedAndTheLastThrowDespawnsTheGrenade()
    {
        Game g = ThrowTests.Fresh();
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(0f, 0f, 1f));
        Engine.Run(1f);
        Game.Hold(g.Me, item);
        Engine.Frame();
        Assert.Equal("3", HotbarCount.Shown[0]);

        ThrowFar(g, item);
        Assert.Equal("2", HotbarCount.Shown[0]);
        // The save holds charges used, not charges left: 3 configured and 1 thrown saves 1.
        Assert.Equal(1, item.GetItemDataToSave());
        Assert.Equal("Hold to prime, release to throw (2 left) : [LMB]", g.Hud.controlTipLines[0].text);

        ThrowFar(g, item);
        // No run follows this last throw: one frame is enough for the spent grenade to go.
        Game.Throw(item, 60);
        Engine.Frame();
        // Unity's overloaded == makes the destroyed grenade compare equal to null.
        Assert.True(item == null);
        Assert.Null(g.Me.ItemSlots[0]);
        Assert.Equal("", g.Hud.controlTipLines[0].text);
        Assert.Empty(HotbarCount.Shown);
    }

    [Fact]
    public void SavedCountsLoadClampedAndASpentGrenadeOnTheFloorIsDespawned()
    {
        Game g = ThrowTests.Fresh();
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(0f, 0f, 1f));
        Engine.Run(1f);
        item.LoadItemSaveData(1);
        // Loading sets charges used: 3 minus 1 used leaves 2, and a negative count is clamped to
        // none used.
        Assert.Equal(2, item.ChargesLeft);
        item.LoadItemSaveData(-4);
        Assert.Equal(3, item.ChargesLeft);
        item.LoadItemSaveData(2);
        Plugin.Charges.Value = 1;
        // ChargesLeft is reckoned against the current config and floors at 0: 1 configured with 2
        // used gives 0, not -1.
        try { Assert.Equal(0, item.ChargesLeft); }
        finally { Plugin.Charges.Value = 3; }

        ulong id = item.NetworkObjectId;
        item.OnThrown(0);
        Engine.Frame();
        Assert.True(item == null);
        Assert.False(NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(id));
    }

    [Fact]
    public void BadgesFollowTheSlotsTheItemOnlySlotDeathAndDestroyedFrames()
    {
        Game g = ThrowTests.Fresh();
        GrabbableObject a = g.Buy(new Vector3(0f, 0f, 1f)), b = g.Buy(new Vector3(1f, 0f, 1f));
        Engine.Run(1f);
        Game.Hold(g.Me, a, 1);
        g.Me.ItemOnlySlot = b;
        Engine.Frame();
        // Keys are slot indices, with -1 meaning the ItemOnlySlot; empty slot 0 never gets a
        // badge.
        Assert.Equal(new[] { -1, 1 }, HotbarCount.Shown.Keys.OrderBy(k => k));
        Assert.Null(g.Hud.itemSlotIconFrames[0].GetComponentInChildren<TextMeshProUGUI>(true));

        g.Me.isPlayerDead = true;
        Engine.Frame();
        Assert.Empty(HotbarCount.Shown);
        Assert.False(g.Hud.itemSlotIconFrames[1].GetComponentInChildren<TextMeshProUGUI>(true).gameObject.activeSelf);

        g.Me.isPlayerDead = false;
        Object.Destroy(g.Hud.itemSlotIconFrames[1].gameObject);
        Engine.Frame();
        Engine.Frame();
        Assert.Equal(new[] { -1 }, HotbarCount.Shown.Keys);
    }

    [Fact]
    public void DestroyingTheRoundResetsEverySessionState()
    {
        Game g = ThrowTests.Fresh();
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(0f, 0f, 1f));
        EnemyAI bug = KnockTests.Enemy(g, typeof(HoarderBugAI), new Vector3(2f, 0f, 0f));
        Engine.Run(1f);
        Game.Hold(g.Me, item);
        item.ItemActivate(true, true);
        Engine.Frame();
        Blast.Explode(Vector3.zero, BlastParams.FromConfig(), null);
        Engine.Frame();
        // Priming shows the arc, the blast opens the fall guard and launches the bug, and three
        // message handlers exist.
        Assert.True(FallGuard.IsOpen && AimArc.Visible && Flights.IsFlying(bug) && Game.Network.CustomMessagingManager.Handlers.Count == 3);

        g.End();
        Assert.Empty(Game.Network.CustomMessagingManager.Handlers);
        Assert.False(FallGuard.IsOpen || AimArc.Visible || Flights.IsFlying(bug));

        g = ThrowTests.Fresh();
        Assert.Equal(3, Game.Network.CustomMessagingManager.Handlers.Count);
        int blocked = FallGuard.Blocked;
        g.Me.transform.position = new Vector3(0f, 15f, 0f);
        Engine.Run(2f);
        Assert.True(g.Me.health < 100);
        // After a new round a 15 m drop hurts and Blocked is unchanged, so the old round's open
        // fall guard is gone.
        Assert.Equal(blocked, FallGuard.Blocked);
    }
}
