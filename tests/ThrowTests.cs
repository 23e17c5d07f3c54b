/*
 * Provides the setup shared by every test class and checks the throw itself. Fresh boots with the
 * mod menu, then clears the captured log lines and played sounds, so Logged and audio checks see
 * only the current test. ThrowAtFloor performs a whole throw and records the highest height
 * reached until the log reports landing. The assembly attribute disables parallel runs, because
 * config values, the log and the last blast are shared.
 */
using System.Linq;
using BepInEx.Logging;
using Example;
using ShockwaveGrenade;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShockwaveGrenade.Tests;

public class ThrowTests
{
    // The example's run: buy, hold, aim a few metres ahead, prime half a second, throw; then the
    // frames until the launched player lands. Returns the peak height.
    internal static float ThrowAtFloor(Game g, GrabbableObject grenade = null)
    {
        grenade ??= g.Buy(new Vector3(0f, 0f, 1f));
        Engine.Run(1f);
        Game.Hold(g.Me, grenade);
        Game.Aim(g.Me, 10f);
        Game.Throw(grenade, 30);
        float peak = 0f;
        // The loop ends at the first landing line or after 600 frames, whichever comes first.
        for (int i = 0; i < 600 && !Logged("landed after"); i++)
        {
            Engine.Frame();
            peak = Mathf.Max(peak, g.Me.transform.position.y);
        }
        return peak;
    }

    internal static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

    // The tests' process runs with the Mod Menu loaded; the example runs without it.
    internal static void Boot() => Game.Boot(modMenu: true);

    internal static Game Fresh(ulong me = 0, int players = 1, bool landed = true)
    {
        Boot();
        ManualLogSource.Lines.Clear();
        AudioSource.Played.Clear();
        return Game.Start(me, players, landed);
    }

    [Fact]
    public void ThrownGrenadeBlastsAndLaunchesThePlayerWithNoFallDamage()
    {
        Game g = Fresh();
        float peak = ThrowAtFloor(g);

        // The log must show a 50 % power throw that hits Floor, with the blast more than 3 along z
        // at floor height. The player must rise above 8 and still have 100 health.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("throw at 50 % power") && l.Contains("hit Floor"));
        Assert.True(Blast.LastBlastPosition.z > 3f && Mathf.Abs(Blast.LastBlastPosition.y) < 0.1f, $"blast at {Blast.LastBlastPosition}");
        Assert.Contains(AudioSource.Played, p => p.clip == Registry.BlastClip);
        Assert.Contains(ScreenShakeType.Big, g.Hud.Shakes);
        Assert.True(Logged("launched with") && Logged("fall damage blocked") && Logged("landed after"));
        Assert.True(peak > 8f, $"peak {peak}");
        Assert.Equal(100, g.Me.health);
    }

    [Fact]
    public void MoreUpForceFliesHigherAndLandsLater()
    {
        // Flight sets UpForce, runs a full throw, and parses the landing seconds with the
        // invariant culture so the decimal point reads the same under any locale.
        float Flight(float up, out float peak)
        {
            Plugin.UpForce.Value = up;
            peak = ThrowAtFloor(Fresh());
            string line = ManualLogSource.Lines.Last(l => l.Contains("landed after"));
            return float.Parse(line.Split("landed after ")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        }
        try
        {
            // Raising UpForce from 45 to 60 must lengthen both the flight time and the peak. The
            // finally block restores 45.
            float low = Flight(45f, out float lowPeak), high = Flight(60f, out float highPeak);
            Assert.True(high > low && highPeak > lowPeak, $"{low}s/{lowPeak}m vs {high}s/{highPeak}m");
        }
        finally { Plugin.UpForce.Value = 45f; }
    }
}
