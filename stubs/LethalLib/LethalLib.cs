// Stand-in for LethalLib: shop items registered with it are added to every Terminal's buy list,
// with a keyword (the item name, lower case and hyphenated) leading to the item's info, as the
// Terminal wakes.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("evaisa.lethallib").Patch(AccessTools.Method(typeof(Terminal), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(TerminalAwake)));

        private static void TerminalAwake(Terminal __instance) => Modules.Items.AddTo(__instance);
    }
}

namespace LethalLib.Modules
{
    public static class Items
    {
        private static readonly List<(Item item, TerminalNode info)> Shop = new();

        /// <summary>
        /// This stub ignores buyNode1 and buyNode2 and adds only an info keyword. The real
        /// LethalLib uses these nodes for the terminal's buy and confirm steps, and makes its own
        /// when they are null.
        /// </summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            Shop.Add((shopItem, itemInfo));
        }

        internal static void AddTo(Terminal terminal)
        {
            foreach ((Item item, TerminalNode info) in Shop)
            {
                if (terminal.buyableItemsList.Contains(item)) continue;
                terminal.buyableItemsList = terminal.buyableItemsList.Append(item).ToArray();
                if (terminal.terminalNodes == null) continue;
                var word = ScriptableObject.CreateInstance<TerminalKeyword>();
                word.word = item.itemName.ToLowerInvariant().Replace(" ", "-");
                word.specialKeywordResult = info;
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(word).ToArray();
            }
        }
    }
}
