// Stand-in for the Mod Menu, written from the plugin's calls alone: it records the tabs' buttons,
// choices and settings, and lets the host's part press, pick and set them, answering with the
// plugin's message or the reason the entry can't be used.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        public sealed class Entry
        {
            public string Tab, Label, Tooltip;
            public bool Enabled = true, CloseMenu, HostOnly, Tuning;
            public string[] Choices;
            public Func<string> OnPress, Status;
            public Func<int, string> OnPick;
            public ConfigEntryBase Setting;
        }

        public static readonly List<Entry> Entries = new();
        private static bool _tuning;

        public static void Button(string tab, string label, Func<string> onPress, bool enabled, bool closeMenu, Func<string> status) =>
            Entries.Add(new Entry { Tab = tab, Label = label, OnPress = onPress, Enabled = enabled, CloseMenu = closeMenu, Status = status, Tuning = _tuning });

        public static void Choice(string tab, string label, string[] choices, Func<int, string> onPick, bool enabled, bool closeMenu,
            Func<string> status, string tooltip = null) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Choices = choices, OnPick = onPick, Enabled = enabled, CloseMenu = closeMenu, Status = status, Tooltip = tooltip, Tuning = _tuning });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool hostOnly = true, string tooltip = null) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Setting = entry, HostOnly = hostOnly, Tooltip = tooltip, Tuning = _tuning });

        /// <summary>Entries added inside go on the tuning page.</summary>
        public static void Tuning(Action add)
        {
            _tuning = true;
            try { add(); } finally { _tuning = false; }
        }

        private static Entry Find(string tab, string label) => Entries.First(e => e.Tab == tab && e.Label == label);

        private static string Blocked(Entry e)
        {
            string why = e.Status?.Invoke();
            return !e.Enabled || why != null ? why ?? "unavailable" : null;
        }

        public static string Press(string tab, string label)
        {
            Entry e = Find(tab, label);
            return Blocked(e) ?? e.OnPress();
        }

        public static string Pick(string tab, string label, int index)
        {
            Entry e = Find(tab, label);
            return Blocked(e) ?? e.OnPick(index);
        }

        public static string Set(string tab, string label, string value)
        {
            Entry e = Find(tab, label);
            e.Setting.SetSerializedValue(value);
            return e.Setting.GetSerializedValue();
        }
    }
}
