/*
 * Exercises the Shockwave tab that MenuApi shows. Its buttons spawn a grenade or a test enemy, or
 * say why they can't, and its settings write straight to the Plugin config that the next blast
 * reads. A blast sound override file is loaded from a folder by Registry.LoadBlastOverride.
 */
using System.IO;
using System.Linq;
using Example;
using ModMenu;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class MenuTests
{
    private const string Tab = "Shockwave";

    [Fact]
    public void TabSpawnsGrenadesAndEnemiesAndItsSettingsDriveTheNextBlast()
    {
        Game g = ThrowTests.Fresh();
        string[] labels = MenuApi.Entries.Where(e => e.Tab == Tab).Select(e => e.Label).ToArray();
        Assert.Equal(new[] { "Blast sound", "Spawn grenade", "Spawn test enemy" }, labels.Take(3));
        Assert.Equal(25, MenuApi.Entries.Count(e => e.Tab == Tab && e.Setting != null));

        Assert.Equal("spawned a Shockwave grenade", MenuApi.Press(Tab, "Spawn grenade"));
        var spawned = Object.FindObjectsOfType<ShockwaveGrenadeItem>().Single();
        Assert.Equal(new Vector3(0f, 0.5f, 1.5f), spawned.transform.position);
        Assert.Equal(0, spawned.Used);

        // Option 1 is the Hoarding bug; it is placed 8 m ahead facing back toward the player, and
        // counts as outside after 0.1 s.
        Assert.Equal("spawned a Hoarding bug to throw", MenuApi.Pick(Tab, "Spawn test enemy", 1));
        EnemyAI bug = Object.FindObjectsOfType<HoarderBugAI>().Single();
        Assert.Equal(new Vector3(0f, 0f, 8f), bug.transform.position);
        Assert.True(bug.transform.forward == Vector3.back, $"{bug.transform.forward}");
        Engine.Run(0.1f);
        Assert.True(bug.isOutside);

        // Set returns the stored value. A 10 m radius reaches the bug 8 m away, which the default
        // 6 m restored in finally would not.
        Assert.Equal("10", MenuApi.Set(Tab, "Blast radius (m)", "10"));
        try
        {
            Assert.Equal(10f, Plugin.BlastRadius.Value);
            Blast.Explode(Vector3.zero, BlastParams.FromConfig(), null);
            Assert.Equal(1, Knock.LastEnemies);
        }
        finally { Plugin.BlastRadius.Value = 6f; }
    }

    [Fact]
    public void TabEntriesAnswerWhyTheyCannotBeUsed()
    {
        Game g = ThrowTests.Fresh();
        g.Me.isPlayerDead = true;
        Assert.Equal("you're dead", MenuApi.Press(Tab, "Spawn grenade"));
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.Equal("not in a game", MenuApi.Press(Tab, "Spawn grenade"));

        g = ThrowTests.Fresh(landed: false);
        Assert.Equal("land on a moon first", MenuApi.Pick(Tab, "Spawn test enemy", 0));

        g = ThrowTests.Fresh();
        g.Me.isInsideFactory = true;
        // Option 3, the Forest Keeper, is refused inside the factory: Pick gives null and the
        // reason goes to a HUD tip.
        Assert.Null(MenuApi.Pick(Tab, "Spawn test enemy", 3));
        Assert.Contains("Shockwave: Forest Keeper: go outside first.", g.Hud.Tips);
        g.Me.isInsideFactory = false;
        for (int i = 0; i < 4; i++) Assert.StartsWith("spawned a ", MenuApi.Pick(Tab, "Spawn test enemy", i));
        Assert.Equal(4, g.Rounds.SpawnedEnemies.Count);

        // Shrinking the floor to 4 by 4 m leaves no ground 8 m ahead, so the spawn is refused with
        // a tip.
        Object.FindObjectsOfType<BoxCollider>().Single(b => b.name == "Floor").size = new Vector3(4f, 1f, 4f);
        Assert.Null(MenuApi.Pick(Tab, "Spawn test enemy", 0));
        Assert.Contains(g.Hud.Tips, t => t.Contains("No walkable ground 8 m ahead"));
    }

    private static string Override(string file, byte[] bytes)
    {
        string dir = Directory.CreateTempSubdirectory("shockwave").FullName;
        File.WriteAllBytes(Path.Combine(dir, file), bytes);
        // As the plugin's Awake does for its own folder.
        var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["zenlebex.lethalcompany.shockwavegrenade"].Instance;
        // The load runs as a coroutine on the installed plugin, and one frame completes it before
        // the folder is deleted; the Blast sound button then names the loaded file or Built-in.
        plugin.StartCoroutine(Registry.LoadBlastOverride(dir));
        Engine.Frame();
        Directory.Delete(dir, true);
        return MenuApi.Press(Tab, "Blast sound");
    }

    private static byte[] Wave(short[] samples, int rate)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // A 44-byte PCM WAV header: the RIFF size is 36 plus the data bytes, then a 16-byte fmt
        // chunk describes mono 16-bit audio at the given rate, with 2 bytes a frame.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
        foreach (short s in samples) w.Write(s);
        return m.ToArray();
    }

    [Fact]
    public void BlastOverrideFilesReplaceTheSoundAndABrokenOneIsLeftOut()
    {
        Game g = ThrowTests.Fresh();
        AudioClip before = Registry.BlastClip;
        Assert.Equal("Built-in", MenuApi.Press(Tab, "Blast sound"));
        // A file that starts with RIFF but holds no valid WAV is logged and left out, and the
        // previous clip stays.
        Assert.Equal("Built-in", Override("blast_override.wav", "RIFF junk"u8.ToArray()));
        Assert.True(ThrowTests.Logged("could not load blast_override.wav"));
        Assert.Same(before, Registry.BlastClip);

        // 800 samples rising by 40, up to 31960, all within the short range.
        short[] ramp = Enumerable.Range(0, 800).Select(i => (short)(i * 40)).ToArray();
        Assert.Equal("blast_override.wav", Override("blast_override.wav", Wave(ramp, 16000)));
        Assert.True(ThrowTests.Logged("loaded local blast sound blast_override.wav"));
        // A blast 20 m away plays the override clip, whose samples come back as each short divided
        // by 32768.
        Blast.Explode(new Vector3(0f, 0f, 20f), BlastParams.FromConfig(), null);
        AudioClip played = AudioSource.Played.Last(p => p.clip.name == "ShockwaveBlastOverride").clip;
        var data = new float[800];
        played.GetData(data, 0);
        Assert.Equal(ramp.Select(s => s / 32768f), data);

        string ogg = Path.Combine(System.AppContext.BaseDirectory, "data", "blast_override.ogg");
        // The Ogg file from the data folder decodes to 22050 Hz with about 0.1 s of samples.
        Assert.Equal("blast_override.ogg", Override("blast_override.ogg", File.ReadAllBytes(ogg)));
        Assert.Equal(22050, Registry.BlastClip.frequency);
        Assert.InRange(Registry.BlastClip.samples, 2000, 2400);
    }
}
