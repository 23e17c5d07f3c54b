/*
 * Sets up a Lethal Company grenade mod and the network protocol that keeps its throws in step
 * across players. Plugin binds every config entry, creates a hidden persistent object that carries
 * the Runner and Flights components, applies Harmony patches, loads the registry, and hooks the
 * mod menu when that mod is present. Net sends named messages: a client asks the host to throw,
 * and the host checks the holder and the charges, then broadcasts the resolved throw with its own
 * blast parameters and applies it locally too. Priming state, host config and used-charge counts
 * reach clients the same way. NetPatches registers the handlers when StartOfRound starts and
 * removes them, and resets the static state of other features, when it is destroyed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using Netcode = Unity.Netcode;

namespace ShockwaveGrenade
{
    [BepInPlugin("zenlebex.lethalcompany.shockwavegrenade", "Shockwave Grenade", "0.4.5")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Uses the same id as the plugin GUID, and the same instance is published as
        /// HarmonyInstance so round-start code can add more patches through it.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.shockwavegrenade");

        /// <summary>
        /// Assigned first thing in Awake; anything that reads it before Awake runs would get null.
        /// </summary>
        internal static ManualLogSource Log = null!;

        // Host settings: the store price and how many throws a grenade has.
        // The host's values win over a client's.
        internal static ConfigEntry<int> Price = null!;
        /// <summary>
        /// Read through Net.Charges, which clamps it to at least 1, so a config of 0 or less still
        /// gives one throw.
        /// </summary>
        internal static ConfigEntry<int> Charges = null!;

        internal static ConfigEntry<bool> LaunchOthers = null!;
        /// <summary>
        /// The section names mark these as host settings; HostThrow builds the blast parameters on
        /// the host and ships them inside each throw message, so clients apply what the host sends.
        /// </summary>
        internal static ConfigEntry<float> BlastRadius = null!, UpForce = null!, OutForce = null!;
        internal static ConfigEntry<float> EnemyStunSeconds = null!;
        internal static ConfigEntry<float> NoFallDamageAfterLanding = null!, NoFallDamageMaxSeconds = null!;
        internal static ConfigEntry<bool> PushCruiser = null!;
        internal static ConfigEntry<float> NoiseRange = null!;
        internal static ConfigEntry<float> LaunchGravity = null!;
        // Knockback: launch enemies out of the blast by size (host settings).
        internal static ConfigEntry<bool> LaunchEnemies = null!, LaunchItems = null!, LaunchRocky = null!;
        internal static ConfigEntry<float> EnemyHeight = null!, EnemyDistance = null!;
        internal static ConfigEntry<float> HeavyScale = null!, GiantScale = null!;
        internal static ConfigEntry<string> HeavyEnemies = null!, GiantEnemies = null!, ImmuneEnemies = null!;
        internal static ConfigEntry<float> ItemHeight = null!, ItemDistance = null!;

        // Local: whether the blast shakes your camera.
        internal static ConfigEntry<bool> ScreenShake = null!;

        internal static HarmonyLib.Harmony HarmonyInstance = null!;

        /// <summary>
        /// Binds all config before the components, patches and registry are set up, because those
        /// may read the entries as soon as they exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Price = Config.Bind("Store (host)", "Price", 120, "Store price in credits (Zenlebex, q_9b6b2aa2babd49ba).");
            Charges = Config.Bind("Store (host)", "Charges", 3, "Throws per grenade. It stays in your hand until the last one.");

            LaunchOthers = Config.Bind("Shockwave (host)", "Launch other players", true,
                "Launch every player in range, not only the thrower.");
            BlastRadius = Config.Bind("Shockwave (host)", "Blast radius", 6f, "Metres.");
            UpForce = Config.Bind("Shockwave (host)", "Launch up force", 45f, "Upward push.");
            OutForce = Config.Bind("Shockwave (host)", "Launch out force", 40f, "Push away from the blast.");
            LaunchGravity = Config.Bind("Shockwave (host)", "Gravity while launched", 0.5f,
                "Gravity on a launched player until they land, as a fraction of normal (0.1-1). Lower floats longer.");
            EnemyStunSeconds = Config.Bind("Shockwave (host)", "Enemy stun seconds", 1.5f,
                "Stun enemies in range for this long (0 = off).");
            NoFallDamageAfterLanding = Config.Bind("Shockwave (host)", "No fall damage after landing", 1f,
                "Seconds of fall-damage protection left after your first landing.");
            NoFallDamageMaxSeconds = Config.Bind("Shockwave (host)", "No fall damage max seconds", 10f,
                "The protection never lasts longer than this after a launch.");
            PushCruiser = Config.Bind("Shockwave (host)", "Push Cruiser", false,
                "Push the Company Cruiser too (like a landmine does).");
            NoiseRange = Config.Bind("Shockwave (host)", "Noise range", 15f,
                "Monsters within this range hear the blast.");

            LaunchEnemies = Config.Bind("Knockback (host)", "Launch enemies", true,
                "Throw every enemy in range away from the blast (inside and outside, Coil-heads and Masked included). Their AI pauses in flight and they land back on the NavMesh.");
            LaunchItems = Config.Bind("Knockback (host)", "Launch items", true,
                "Throw loose items on the floor (not ones in the ship, held, or docked).");
            LaunchRocky = Config.Bind("Knockback (host)", "Launch Rocky", true,
                "Throw Rocky (RockyCompanion) too, if he's installed and awake.");
            EnemyHeight = Config.Bind("Knockback (host)", "Enemy launch height", 4f,
                "Metres an ordinary enemy is thrown up (ceilings cap it indoors).");
            EnemyDistance = Config.Bind("Knockback (host)", "Enemy launch distance", 10f,
                "Metres an ordinary enemy is thrown away on flat ground (walls stop it).");
            HeavyScale = Config.Bind("Knockback (host)", "Heavy enemy scale", 0.6f,
                "Height and distance multiplier for heavy enemies.");
            GiantScale = Config.Bind("Knockback (host)", "Giant enemy scale", 0.2f,
                "Height and distance multiplier for giants: a small nudge (0 = immune).");
            HeavyEnemies = Config.Bind("Knockback (host)", "Heavy enemies",
                "MouthDogAI, JesterAI, BushWolfEnemy, BlobAI, CaveDwellerAI",
                "Comma-separated AI class names or enemy names that get the heavy scale.");
            GiantEnemies = Config.Bind("Knockback (host)", "Giant enemies",
                "ForestGiantAI, RadMechAI, GiantKiwiAI",
                "Comma-separated AI class names or enemy names that get the giant scale. Enemies whose type is marked Giant count too.");
            ImmuneEnemies = Config.Bind("Knockback (host)", "Immune enemies",
                "SandWormAI, DressGirlAI, LassoManAI",
                "Comma-separated AI class names or enemy names never thrown (Earth Leviathan, Ghost Girl, Lasso Man).");
            ItemHeight = Config.Bind("Knockback (host)", "Item launch height", 3f,
                "Metres a loose item is thrown up (half for items over about 30 lb).");
            ItemDistance = Config.Bind("Knockback (host)", "Item launch distance", 6f,
                "Metres a loose item is thrown away (half for items over about 30 lb).");

            ScreenShake = Config.Bind("Local", "Screen shake", true,
                "Shake your camera a little when a blast goes off near you.");

            // One runner object per plugin load; DontDestroyOnLoad keeps it across scene changes,
            // and the hide flags keep it out of the hierarchy and out of saved scenes.
            var go = new GameObject("ShockwaveGrenade.Runner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            go.AddComponent<Flights>();

            // Set before PatchAll so that any code reading Plugin.HarmonyInstance, such as the
            // round-start AI interval patching, finds it already assigned.
            HarmonyInstance = _harmony;
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Registry.Load();
            // Runs as a coroutine on the plugin, passing the folder that holds the plugin DLL.
            StartCoroutine(Registry.LoadBlastOverride(Path.GetDirectoryName(Info.Location)));
            // ModMenu is only a soft dependency, so MenuHooks is reached only after checking that
            // the plugin is loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
                MenuHooks.Register();
            Log.LogInfo("Shockwave Grenade 0.4.5 loaded.");
        }
    }

    /// <summary>Multiplayer: the host resolves throws, relays priming and syncs charge counts;
    /// the host's price and charge count win (it's a host setting).</summary>
    internal static class Net
    {
        /// <summary>
        /// Message names must match exactly on host and clients; a message under a name the
        /// receiver has not registered is never handled.
        /// </summary>
        private const string MsgThrowRequest = "SelriTix.Shockwave.ThrowRequest2";
        private const string MsgThrow = "SelriTix.Shockwave.Throw2";
        private const string MsgConfigRequest = "SelriTix.Shockwave.ConfigRequest";
        private const string MsgConfig = "SelriTix.Shockwave.Config";
        private const string MsgPriming = "SelriTix.Shockwave.Priming";
        private const string MsgCounts = "SelriTix.Shockwave.Counts";

        /// <summary>
        /// This lists every name from both sides, including Knock's message, so Unregister covers
        /// host and client alike.
        /// </summary>
        private static readonly string[] All =
        {
            MsgThrowRequest, MsgThrow, MsgConfigRequest, MsgConfig, MsgPriming, MsgCounts,
            Knock.Msg,
        };

        /// <summary>
        /// Set only at the end of Register and cleared by Unregister, so a second Register in the
        /// same session does nothing.
        /// </summary>
        private static bool _registered;

        // Counts the host broadcast, keyed by grenade net id, for ones that haven't spawned
        // here yet.
        private static readonly System.Collections.Generic.Dictionary<ulong, int> PendingUsed =
            new System.Collections.Generic.Dictionary<ulong, int>();

        /// <summary>
        /// False when there is no NetworkManager, so code calling it outside a session takes the
        /// client path.
        /// </summary>
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        // What the host says, once it's connected (it's a host setting now).
        private static int? _hostCharges;

        /// <summary>
        /// The host's value wins once OnConfig has stored it; until then, and always on the host,
        /// the local config is used. For example, a host value of 0 gives Math.Max(1, 0) = 1
        /// charge.
        /// </summary>
        public static int Charges => Math.Max(1, _hostCharges ?? Plugin.Charges.Value);

        /// <summary>
        /// Returns early until netcode and its messaging manager exist. Clearing _hostCharges drops
        /// a value left from an earlier session. The host registers the request handlers; a client
        /// registers the receive handlers and then asks the host (client id 0) for its config.
        /// </summary>
        public static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (_registered || nm == null || nm.CustomMessagingManager == null) return;
            var cmm = nm.CustomMessagingManager;
            _hostCharges = null;
            if (nm.IsServer)
            {
                cmm.RegisterNamedMessageHandler(MsgThrowRequest, OnThrowRequest);
                cmm.RegisterNamedMessageHandler(MsgConfigRequest, (sender, r) =>
                {
                    SendConfig(sender);
                    // Config goes first and counts second, so the client has the host's charge
                    // count before the used counts arrive.
                    SendCounts(sender);
                });
                cmm.RegisterNamedMessageHandler(MsgPriming, OnPrimingAtHost);
            }
            else
            {
                cmm.RegisterNamedMessageHandler(MsgPriming, OnPriming);
                cmm.RegisterNamedMessageHandler(MsgThrow, OnThrow);
                cmm.RegisterNamedMessageHandler(MsgConfig, OnConfig);
                cmm.RegisterNamedMessageHandler(MsgCounts, OnCounts);
                cmm.RegisterNamedMessageHandler(Knock.Msg, Knock.OnKnock);
                // Sent after all client handlers are in place, so the reply cannot arrive
                // unhandled.
                Send(MsgConfigRequest, 0ul);
            }
            _registered = true;
        }

        /// <summary>
        /// Tries every name whether this side was host or client; names that were not registered
        /// here may throw, and those errors are ignored so the state below is still reset.
        /// </summary>
        public static void Unregister()
        {
            var nm = NetworkManager.Singleton;
            var cmm = nm != null ? nm.CustomMessagingManager : null;
            if (cmm != null)
            {
                foreach (var m in All)
                {
                    try { cmm.UnregisterNamedMessageHandler(m); }
                    catch (Exception) { }
                }
            }
            _registered = false;
            _hostCharges = null;
            PendingUsed.Clear();
        }

        /// <summary>My throw left the hand. The host resolves it and tells everyone.</summary>
        public static void RequestThrow(ShockwaveGrenadeItem item, Vector3 from, Vector3 vel, Vector3 to, float seconds)
        {
            // On the host the sender id passed is 0, which is the host's own client id, so the
            // holder check in HostThrow matches the host player.
            if (IsHost)
            {
                HostThrow(item.NetworkObjectId, from, vel, to, seconds, 0);
                return;
            }
            // The write order here (id, from, vel, to, seconds) must match the read order in
            // OnThrowRequest.
            Send(MsgThrowRequest, 0ul, w =>
            {
                ulong id = item.NetworkObjectId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref from);
                w.WriteValueSafe(ref vel);
                w.WriteValueSafe(ref to);
                w.WriteValueSafe(ref seconds);
            });
        }

        /// <summary>Priming on/off. The host relays it to the other clients.</summary>
        public static void SendPriming(ShockwaveGrenadeItem item, bool on)
        {
            var nm = NetworkManager.Singleton;
            // Does nothing outside a live session or for an unspawned grenade, since its network
            // id would mean nothing to the other side.
            if (nm == null || !nm.IsListening || item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                return;
            // Relaying from the host with from = 0 reaches every client, because Relay already
            // skips client 0.
            if (IsHost) { Relay(item.NetworkObjectId, on, 0); return; }
            Send(MsgPriming, 0ul, w =>
            {
                ulong id = item.NetworkObjectId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref on);
            });
        }

        private static void OnPrimingAtHost(ulong sender, Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out bool on);
            var item = Find(id);
            // Drops the message unless the sender really holds the grenade; otherwise it stores
            // the state on the host's copy and forwards it to everyone except the sender.
            if (item == null || item.playerHeldBy == null || item.playerHeldBy.actualClientId != sender) return;
            item.RemotePriming = on;
            Relay(id, on, sender);
        }

        private static void Relay(ulong id, bool on, ulong from)
        {
            var nm = NetworkManager.Singleton;
            // Skips the host (id 0) and the sender, who already knows its own priming state.
            var targets = nm.ConnectedClientsIds.Where(c => c != 0 && c != from).ToList();
            if (targets.Count == 0) return;
            // Sixteen bytes covers the 8-byte id and the bool.
            using var w = new Netcode.FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(ref id);
            w.WriteValueSafe(ref on);
            nm.CustomMessagingManager.SendNamedMessage(MsgPriming, targets, w);
        }

        private static void OnPriming(ulong sender, Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out bool on);
            var item = Find(id);
            // Ignores updates for a grenade the local player holds, so the local priming state is
            // never overwritten by an echo.
            if (item != null && item.playerHeldBy != GameNetworkManager.Instance?.localPlayerController)
                item.RemotePriming = on;
        }

        private static ShockwaveGrenadeItem Find(ulong id)
        {
            var nm = NetworkManager.Singleton;
            // Returns null when the object has not spawned here or has no grenade component.
            if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj))
                return obj.GetComponent<ShockwaveGrenadeItem>();
            return null;
        }

        private static void OnThrowRequest(ulong sender, Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 from);
            r.ReadValueSafe(out Vector3 vel);
            r.ReadValueSafe(out Vector3 to);
            r.ReadValueSafe(out float seconds);
            HostThrow(id, from, vel, to, seconds, sender);
        }

        private static void HostThrow(ulong itemId, Vector3 from, Vector3 vel, Vector3 to, float seconds, ulong sender)
        {
            // Clamps the client's values before use: flight time to 0..MaxFlightSeconds and speed
            // to 22, so a velocity of magnitude 30 is scaled down to 22 in the same direction.
            seconds = Mathf.Clamp(seconds, 0f, ShockwaveGrenadeItem.MaxFlightSeconds);
            vel = Vector3.ClampMagnitude(vel, 22f);
            var nm = NetworkManager.Singleton;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var obj)) return;
            var item = obj.GetComponent<ShockwaveGrenadeItem>();
            // A refused throw sends nothing, so every machine keeps the grenade's old count.
            if (item == null || item.ChargesLeft <= 0) { Plugin.Log.LogInfo("Shockwave: throw refused (no charges)."); return; }
            if (item.playerHeldBy == null || item.playerHeldBy.actualClientId != sender)
            { Plugin.Log.LogInfo("Shockwave: throw refused (sender isn't holding it)."); return; }

            // The new count is not set here; ApplyThrow passes it to OnThrown on every machine,
            // the host included.
            int left = item.ChargesLeft - 1;
            var p = BlastParams.FromConfig();
            ulong throwerClient = item.playerHeldBy.actualClientId;

            // Every client except the host gets the throw, the thrower included, so the thrower's
            // own flight and count come from this message.
            var targets = nm.ConnectedClientsIds.Where(c => c != 0).ToList();
            if (targets.Count > 0)
            {
                // Starts at 128 bytes and can grow to 1024, which must hold the fixed fields plus
                // whatever BlastParams.Write adds.
                using var w = new Netcode.FastBufferWriter(128, Unity.Collections.Allocator.Temp, 1024);
                w.WriteValueSafe(ref itemId);
                w.WriteValueSafe(ref from);
                w.WriteValueSafe(ref vel);
                w.WriteValueSafe(ref to);
                w.WriteValueSafe(ref seconds);
                w.WriteValueSafe(ref left);
                w.WriteValueSafe(ref throwerClient);
                // The blast parameters follow the thrower id; OnThrow reads them back in this
                // order through BlastParams.Read.
                p.Write(w);
                nm.CustomMessagingManager.SendNamedMessage(MsgThrow, targets, w);
            }
            // The host applies the throw after sending it, using the same values the clients
            // received.
            ApplyThrow(itemId, from, vel, to, seconds, left, throwerClient, p);
        }

        private static void OnThrow(ulong sender, Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out ulong itemId);
            r.ReadValueSafe(out Vector3 from);
            r.ReadValueSafe(out Vector3 vel);
            r.ReadValueSafe(out Vector3 to);
            r.ReadValueSafe(out float seconds);
            r.ReadValueSafe(out int left);
            r.ReadValueSafe(out ulong throwerClient);
            var p = BlastParams.Read(r);
            ApplyThrow(itemId, from, vel, to, seconds, left, throwerClient, p);
        }

        private static void ApplyThrow(ulong itemId, Vector3 from, Vector3 vel, Vector3 to, float seconds,
            int left, ulong throwerClient, BlastParams p)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            // Finds the thrower by client id among controlled players; if that player has left,
            // thrower is null, Fly gets null and the animation is skipped.
            var thrower = players?.FirstOrDefault(x => x != null && x.actualClientId == throwerClient && x.isPlayerControlled);
            Blast.Fly(from, vel, to, seconds, p, thrower);

            // Play the thrower's throw animation on every machine.
            if (thrower != null && thrower.playerBodyAnimator != null)
            {
                // Clears any unconsumed Throw trigger before setting it again.
                thrower.playerBodyAnimator.ResetTrigger("Throw");
                thrower.playerBodyAnimator.SetTrigger("Throw");
            }

            var nm = NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var obj))
                obj.GetComponent<ShockwaveGrenadeItem>()?.OnThrown(left);
        }

        /// <summary>
        /// Sends the host's raw values; the receiving client applies the minimum of 1 through
        /// Net.Charges.
        /// </summary>
        private static void SendConfig(ulong client) => Send(MsgConfig, client, w =>
        {
            int a = Plugin.Price.Value; w.WriteValueSafe(ref a);
            a = Plugin.Charges.Value; w.WriteValueSafe(ref a);
        });

        private static void OnConfig(ulong sender, Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out int price);
            r.ReadValueSafe(out int chg);
            // From now on Net.Charges uses this value instead of the client's own config.
            _hostCharges = chg;
            Registry.ApplyPrice(price);
            Plugin.Log.LogInfo($"Shockwave: host settings: price {price}, {chg} charges.");
        }

        private static void SendCounts(ulong client)
        {
            // Only spawned grenades with at least one throw used are sent; if there are none, no
            // message goes out.
            var all = UnityEngine.Object.FindObjectsOfType<ShockwaveGrenadeItem>().Where(g =>
                g != null && g.Used > 0 && g.NetworkObject != null && g.NetworkObject.IsSpawned).ToList();
            if (all.Count == 0) return;
            var nm = NetworkManager.Singleton;
            // Each entry needs 12 bytes (8-byte id plus 4-byte count) and the count header needs
            // 4, so 8 + 12n leaves slack; the buffer can grow to 64 KiB and is sent fragmented and
            // in order.
            using var w = new Netcode.FastBufferWriter(8 + all.Count * 12, Unity.Collections.Allocator.Temp, 65536);
            int count = all.Count;
            w.WriteValueSafe(ref count);
            foreach (var g in all)
            {
                ulong id = g.NetworkObjectId;
                int u = g.Used;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref u);
            }
            nm.CustomMessagingManager.SendNamedMessage(MsgCounts, client, w, Netcode.NetworkDelivery.ReliableFragmentedSequenced);
            Plugin.Log.LogInfo($"Shockwave: sent {all.Count} grenade count(s) to client {client}.");
        }

        private static void OnCounts(ulong sender, Netcode.FastBufferReader r)
        {
            // Each entry goes straight to a grenade spawned here, or waits in PendingUsed until
            // that grenade spawns.
            r.ReadValueSafe(out int n);
            int applied = 0;
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int used);
                var item = Find(id);
                if (item != null)
                {
                    item.Used = Mathf.Max(0, used);
                    applied++;
                }
                else
                {
                    // A later count for the same id replaces the earlier pending one.
                    PendingUsed[id] = used;
                }
            }
            Plugin.Log.LogInfo($"Shockwave: host sent {n} grenade count(s), {applied} applied now, {n - applied} when they spawn.");
        }

        /// <summary>The host's count for a grenade whose count arrived before it spawned here.
        /// Consumed once.</summary>
        internal static bool TakeSyncedUsed(ShockwaveGrenadeItem item, out int used)
        {
            // If the host sent 2 for a grenade before it spawned, the first call after it spawns
            // returns true with used = 2 and removes the entry; any further call returns false
            // with used = 0. Negative counts come out as 0.
            used = 0;
            if (item == null || item.NetworkObject == null) return false;
            if (!PendingUsed.TryGetValue(item.NetworkObjectId, out used)) return false;
            PendingUsed.Remove(item.NetworkObjectId);
            used = Mathf.Max(0, used);
            return true;
        }

        /// <summary>
        /// Sends to one client id and does nothing without netcode; the write callback is optional,
        /// so the config request goes out with an empty payload.
        /// </summary>
        private static void Send(string name, ulong to, Action<Netcode.FastBufferWriter> write = null)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using var w = new Netcode.FastBufferWriter(128, Unity.Collections.Allocator.Temp, 1024);
            write?.Invoke(w);
            nm.CustomMessagingManager.SendNamedMessage(name, to, w);
        }
    }

    [HarmonyPatch]
    internal static class NetPatches
    {
        /// <summary>
        /// Runs at each round start: registers the messages, makes sure the hotbar count exists,
        /// patches the AI intervals, and on the host applies its own price, since clients get the
        /// price through OnConfig.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStart()
        {
            Net.Register();
            HotbarCount.Ensure();
            KnockPatches.PatchAIIntervals(Plugin.HarmonyInstance);
            if (Net.IsHost) Registry.ApplyPrice(Plugin.Price.Value);
        }

        /// <summary>
        /// A prefix on OnDestroy removes the handlers and resets the static state of the other
        /// features, so none of it carries into the next session.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        [HarmonyPrefix]
        private static void StartOfRoundDestroy()
        {
            Net.Unregister();
            FallGuard.Reset();
            WindUp.Reset();
            AimArc.Reset();
            Flights.Reset();
        }
    }
}
