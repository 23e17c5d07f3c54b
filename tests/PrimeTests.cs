/*
 * Exercises the priming of a held shockwave grenade. Each test builds a game through Held, drives
 * the item with ItemActivate and advances time with Engine.Frame or Engine.Run. It then reads back
 * the HUD tip, the emissive glow, the aim arc's line renderers, the rig's bone rotations and the
 * messages on the network wire. AimArc, Blast, AudioSource.Played and the wire are static and
 * shared, so the tests depend on running one at a time.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class PrimeTests
{
    /// <summary>
    /// Order matters here: first runs on the new game before the grenade is bought, so whatever it
    /// installs exists before the item. The one-second run settles the bought grenade before it is
    /// held, and the last frame applies the hold and the pitch (default 10) before any test reads
    /// state.
    /// </summary>
    private static (Game g, ShockwaveGrenadeItem item) Held(float pitch = 10f, System.Action<Game> first = null)
    {
        Game g = ThrowTests.Fresh();
        first?.Invoke(g);
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(0f, 0f, 1f));
        Engine.Run(1f);
        Game.Hold(g.Me, item);
        Game.Aim(g.Me, pitch);
        Engine.Frame();
        return (g, item);
    }

    /// <summary>
    /// Single throws unless exactly one renderer has the name, so every lookup also checks that the
    /// Arc, Ring or Centre line is unique.
    /// </summary>
    private static LineRenderer Line(string name) => Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == name);

    /// <summary>
    /// These tests treat bone 1 as the upper bone and bone 2 as the lower bone.
    /// </summary>
    private static Quaternion Upper(SkinnedMeshRenderer m) => m.bones[1].localRotation;

    private static float Emissive(ShockwaveGrenadeItem item)
    {
        // A new block is filled from material slot 0, and only the blue channel of the emissive
        // colour is compared.
        var block = new MaterialPropertyBlock();
        item.GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block, 0);
        return block.GetColor("_EmissiveColor").b;
    }

    [Fact]
    public void PrimingShowsTipsPinArcGlowAndPoseThenThrowsWhereTheArcLands()
    {
        (Game g, ShockwaveGrenadeItem item) = Held();
        // Before priming, the tip shows the uses left and the idle glow stays between 1.5 and 4.
        Assert.Equal("Hold to prime, release to throw (3 left) : [LMB]", g.Hud.controlTipLines[0].text);
        Assert.InRange(Emissive(item), 1.5f, 4f);
        Quaternion restArms = Upper(g.Me.thisPlayerModelArms), restBody = Upper(g.Me.thisPlayerModel);
        Quaternion restArmsLower = g.Me.thisPlayerModelArms.bones[2].localRotation, restBodyLower = g.Me.thisPlayerModel.bones[2].localRotation;

        // The press has to play the pin clip on the grenade's own AudioSource.
        item.ItemActivate(true, true);
        Assert.Contains(AudioSource.Played, p => p.clip == Registry.PinClip && p.source == item.GetComponent<AudioSource>());
        // After 31 frames the tip must show 50 to 52 percent, the range the pattern allows.
        for (int i = 0; i < 31; i++) Engine.Frame();
        Assert.Matches(@"^Release to throw \(5[0-2]% power\) : \[LMB\]$", g.Hud.controlTipLines[0].text);

        // Full charge: the glow pulses above anything an idle core shows.
        var glow = new System.Collections.Generic.List<float>();
        for (int i = 0; i < 40; i++) { Engine.Frame(); glow.Add(Emissive(item)); }
        // The last ten samples fall well past full charge and must all exceed 4.5. The whole
        // series must spread by more than 0.5, which shows a pulse rather than a flat value, and
        // the samples are printed on failure.
        Assert.True(glow.Skip(30).Min() > 4.5f && glow.Max() - glow.Min() > 0.5f, string.Join(", ", glow));

        // The arc must hit something, and its landing must sit on the floor between heights 0 and
        // 0.1.
        Assert.True(AimArc.Visible && AimArc.LastHit);
        Assert.InRange(AimArc.LastLanding.y, 0f, 0.1f);
        LineRenderer arc = Line("Arc"), ring = Line("Ring");
        // The arc starts within 0.35 of the grenade and ends exactly at the landing. The ring's
        // first point lies RingRadius from the landing, within 0.1.
        Assert.True(Vector3.Distance(arc.GetPosition(0), item.transform.position) < 0.35f);
        Assert.Equal(AimArc.LastLanding, arc.GetPosition(arc.positionCount - 1));
        Assert.True(ring.enabled && Mathf.Abs(Vector3.Distance(ring.GetPosition(0), AimArc.LastLanding) - AimArc.RingRadius) < 0.1f);

        // At full weight each bone is turned by exactly the WindUp angles.
        Assert.Equal(-WindUp.ArmsUpper, Quaternion.Angle(restArms, Upper(g.Me.thisPlayerModelArms)), 0);
        Assert.Equal(-WindUp.ArmsLower, Quaternion.Angle(restArmsLower, g.Me.thisPlayerModelArms.bones[2].localRotation), 0);
        Assert.Equal(Quaternion.Angle(Quaternion.identity, Quaternion.AngleAxis(WindUp.BodyUpper, Vector3.right) * Quaternion.AngleAxis(WindUp.BodyOut, Vector3.forward)),
            Quaternion.Angle(restBody, Upper(g.Me.thisPlayerModel)), 0);
        Assert.Equal(-WindUp.BodyLower, Quaternion.Angle(restBodyLower, g.Me.thisPlayerModel.bones[2].localRotation), 0);

        // The landing is saved before release, because releasing hides the arc. After a second of
        // flight the blast must land within 0.2 of it.
        Vector3 predicted = AimArc.LastLanding;
        item.ItemActivate(false, false);
        Assert.False(AimArc.Visible);
        Engine.Run(1f);
        Assert.True(Vector3.Distance(predicted, Blast.LastBlastPosition) < 0.2f, $"{predicted} vs {Blast.LastBlastPosition}");
    }

    [Fact]
    public void TipChangesOncePerTenthOfCharge()
    {
        (Game g, ShockwaveGrenadeItem item) = Held();
        item.ItemActivate(true, true);
        var shown = new System.Collections.Generic.List<int>();
        // Each frame the number between '(' and '%' is parsed and recorded only when it changes.
        // Over 90 frames there must be exactly 11 values, with value n in 10n to 10n+2, so 0, 10
        // and so on up to 100 each appear once in order.
        for (int i = 0; i < 90; i++)
        {
            Engine.Frame();
            string tip = g.Hud.controlTipLines[0].text;
            int pct = int.Parse(tip.Split('(')[1].Split('%')[0]);
            if (shown.Count == 0 || shown[^1] != pct) shown.Add(pct);
        }
        Assert.Equal(11, shown.Count);
        for (int step = 0; step <= 10; step++) Assert.InRange(shown[step], step * 10, step * 10 + 2);
    }

    [Fact]
    public void ArcIntoOpenAirHasNoRings()
    {
        (Game g, ShockwaveGrenadeItem item) = Held(-30f);
        // The pitch is -30, opposite in sign to the default, and the floor collider shrinks to 4
        // by 4. The arc must then stay shown with LastHit false, and only the Arc line enabled.
        Object.FindObjectsOfType<BoxCollider>().Single(b => b.name == "Floor").size = new Vector3(4f, 1f, 4f);
        item.ItemActivate(true, true);
        Engine.Run(1f);
        Assert.True(AimArc.Visible);
        Assert.False(AimArc.LastHit);
        Assert.False(Line("Ring").enabled || Line("Centre").enabled);
        Assert.True(Line("Arc").enabled);
    }

    [Fact]
    public void WindUpEasesInOverAQuarterSecondAndTheReplacementBodyFollowsInTheSameFrame()
    {
        // The body is there before the grenade, so it copies the rig before the grenade poses it.
        Transform model = null;
        (Game g, ShockwaveGrenadeItem item) = Held(first: g => model = Game.InstallReplacement(g.Me));
        // After 0.1 s, the replacement's arm.R_upper must already match the rig's upper bone to
        // within 0.01 degrees in that same frame.
        Quaternion rest = Upper(g.Me.thisPlayerModel);
        item.ItemActivate(true, true);
        Engine.Run(0.1f);
        float partial = Quaternion.Angle(rest, Upper(g.Me.thisPlayerModel));
        Transform mine = model.GetComponentsInChildren<Transform>().Single(t => t.name == "arm.R_upper");
        Assert.Equal(0f, Quaternion.Angle(mine.localRotation, Upper(g.Me.thisPlayerModel)), 2);
        Engine.Run(0.2f);
        float full = Quaternion.Angle(rest, Upper(g.Me.thisPlayerModel));
        Engine.Run(0.2f);
        // At 0.1 s the turn must be above 1 degree yet more than 5 below the turn at 0.3 s. At 0.5
        // s it must be unchanged to 0.1, so the ease-in finishes and then holds.
        Assert.True(partial > 1f && partial < full - 5f, $"{partial} then {full}");
        Assert.Equal(full, Quaternion.Angle(rest, Upper(g.Me.thisPlayerModel)), 1);
        Assert.Equal(0f, Quaternion.Angle(mine.localRotation, Upper(g.Me.thisPlayerModel)), 2);
    }

    [Fact]
    public void PocketingOrDroppingWhilePrimingCancelsForEveryone()
    {
        (Game g, ShockwaveGrenadeItem item) = Held(first: g => Game.Network.ConnectClient(1));
        // Clearing the wire limits Told to this test's messages. Told reads byte 8 of the last
        // message to client 1: nonzero gives true, zero gives false, and no message gives null.
        Unity.Netcode.CustomMessagingManager.Wire.Clear();
        bool? Told() => Unity.Netcode.CustomMessagingManager.Wire.LastOrDefault(p => p.To == 1)?.Bytes[8] is byte b ? b != 0 : null;
        item.ItemActivate(true, true);
        Assert.True(Told());
        Engine.Run(0.3f);
        // Pocketing 0.3 s into priming must stop charging, hide the arc and send client 1 a zero.
        // The light, found with inactive children included, must be disabled.
        Game.Pocket(g.Me, item);
        Engine.Frame();
        Assert.False(item.Charging || AimArc.Visible);
        Assert.False(Told());
        Assert.False(item.GetComponentInChildren<Light>(true).enabled);

        // The grenade is held and primed again, so dropping is checked from the same state.
        Game.Hold(g.Me, item);
        item.ItemActivate(true, true);
        Engine.Run(0.3f);
        Game.Drop(g.Me, item);
        Engine.Frame();
        Assert.False(item.Charging || AimArc.Visible);
        Assert.False(Told());
    }

    [Fact]
    public void PressDuringCooldownOrWithNoChargesDoesNothing()
    {
        (Game g, ShockwaveGrenadeItem item) = Held();
        Game.Throw(item, 10);
        Engine.Run(0.5f);
        // A press 0.5 s after the throw must not charge. At 0.8 s only Used equal to Net.Charges
        // still blocks charging, and resetting Used to 0 lets the press charge.
        item.ItemActivate(true, true);
        Assert.False(item.Charging);
        Engine.Run(0.3f);
        item.Used = Net.Charges;
        item.ItemActivate(true, true);
        Assert.False(item.Charging);
        item.Used = 0;
        item.ItemActivate(true, true);
        Assert.True(item.Charging);
    }

    [Fact]
    public void RemotePrimingPosesTheHoldersArmWithNoArc()
    {
        Game g = ThrowTests.Fresh(players: 2);
        var item = (ShockwaveGrenadeItem)g.Buy(new Vector3(3f, 0f, 1f));
        Engine.Run(1f);
        var other = g.Players[1];
        Game.Hold(other, item);
        Quaternion rest = Upper(other.thisPlayerModel);
        // RemotePriming is set directly on the second player's grenade. Within 0.5 s that player's
        // upper bone must turn more than 40 degrees while the local arc stays hidden.
        item.RemotePriming = true;
        Engine.Run(0.5f);
        Assert.True(Quaternion.Angle(rest, Upper(other.thisPlayerModel)) > 40f);
        Assert.False(AimArc.Visible);
    }
}
