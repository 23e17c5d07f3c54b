/*
 * Checks how the grenade enters the terminal store: its price comes from Plugin.Price, and its
 * keyword shockwave-grenade is renamed to shockwave when that word is free. SecondTerminal assigns
 * its keyword list while the GameObject is inactive, so the list is in place before the component
 * first activates. The next frame then processes that terminal, and the outcome is read back from
 * the log. Changed prices are reset to 120 in finally blocks because the config value is shared by
 * all tests.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ShockwaveGrenade.Tests;

public class StoreTests
{
    private static Terminal SecondTerminal(params string[] words)
    {
        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = words.Select(w => { var k = ScriptableObject.CreateInstance<TerminalKeyword>(); k.word = w; return k; }).ToArray();
        var go = new GameObject("Terminal2");
        go.SetActive(false);
        var t = go.AddComponent<Terminal>();
        t.terminalNodes = nodes;
        go.SetActive(true);
        return t;
    }

    [Fact]
    public void GrenadeIsSoldUnderTheWordShockwaveAtTheHostsPrice()
    {
        ThrowTests.Boot();
        // The price is set before Fresh so that both the store entry and the registered item read
        // 150.
        Plugin.Price.Value = 150;
        try
        {
            Game g = ThrowTests.Fresh();
            Item sold = g.Terminal.buyableItemsList.Single(i => i.itemName == "Shockwave grenade");
            Assert.Equal(150, sold.creditsWorth);
            Assert.Equal(150, Registry.Item.creditsWorth);
            // Only the renamed keyword carries a specialKeywordResult, and its word must be
            // shockwave.
            TerminalKeyword word = g.Terminal.terminalNodes.allKeywords.Single(k => k.specialKeywordResult != null);
            Assert.StartsWith("SHOCKWAVE GRENADE", word.specialKeywordResult.displayText);
            Assert.Equal("shockwave", word.word);
            Assert.True(ThrowTests.Logged("store word \"shockwave-grenade\" -> \"shockwave\""));
        }
        finally { Plugin.Price.Value = 120; }
    }

    [Fact]
    public void WordStaysWhenTakenOrMissingAndANonPositivePriceIsIgnored()
    {
        ThrowTests.Fresh();
        Terminal taken = SecondTerminal("shockwave");
        Engine.Frame();
        // The existing shockwave word blocks the rename, so the frame appends the grenade under
        // shockwave-grenade.
        Assert.Equal(new[] { "shockwave", "shockwave-grenade" }, taken.terminalNodes.allKeywords.Select(k => k.word));
        Assert.True(ThrowTests.Logged("another keyword already uses \"shockwave\"; keeping \"shockwave-grenade\""));

        Terminal missing = SecondTerminal("buy");
        // Trimming to the first entry before the frame leaves no shockwave-grenade keyword to
        // rename.
        missing.terminalNodes.allKeywords = missing.terminalNodes.allKeywords.Take(1).ToArray();
        Engine.Frame();
        Assert.True(ThrowTests.Logged("store keyword \"shockwave-grenade\" not found; buy word unchanged"));

        // A price of 0 is ignored, and the item keeps 120.
        Plugin.Price.Value = 0;
        try
        {
            ThrowTests.Fresh();
            Assert.Equal(120, Registry.Item.creditsWorth);
        }
        finally { Plugin.Price.Value = 120; }
    }
}
