using HarmonyLib;

namespace ShockwaveGrenade;

// "BUY SHOCKWAVE" by word: renames the item's store keyword (its name, lower case and
// hyphenated) to a shorter one once the terminal starts.
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class ShopWord
{
    internal const string Word = "shockwave";

    private static void Postfix(Terminal __instance)
    {
        var keywords = __instance?.terminalNodes?.allKeywords;
        if (keywords == null || Registry.Item == null) return;
        // Lower case with hyphens for spaces. For example, "Shockwave grenade" becomes
        // "shockwave-grenade".
        string itemWord = Registry.Item.itemName.ToLowerInvariant().Replace(" ", "-");
        // If another keyword already owns the short word, nothing is renamed, so two keywords
        // never share it.
        foreach (TerminalKeyword k in keywords)
            if (k != null && k.word == Word && itemWord != Word)
            { Plugin.Log.LogWarning($"Shockwave: another keyword already uses \"{Word}\"; keeping \"{itemWord}\"."); return; }
        // Only the first keyword that matches the item word is renamed.
        foreach (TerminalKeyword k in keywords)
            if (k != null && k.word == itemWord)
            { k.word = Word; Plugin.Log.LogInfo($"Shockwave: store word \"{itemWord}\" -> \"{Word}\"."); return; }
        Plugin.Log.LogWarning($"Shockwave: store keyword \"{itemWord}\" not found; buy word unchanged.");
    }
}
