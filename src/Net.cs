using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static ShockwaveGrenade.Plugin;

namespace ShockwaveGrenade;

/// Multiplayer plumbing: every throw goes through the host, which keeps the charge count and
/// relays the throw to everyone else; the host's price and charge count reach clients at connect.
internal static class Net
{
    /// <summary>
    /// Message names are shared by host and clients; changing any one breaks play with anyone
    /// running the old name.
    /// </summary>
    private const string MsgThrowRequest = "SelriTix.Shockwave.ThrowRequest";
    private const string MsgThrow = "SelriTix.Shockwave.Throw";
    private const string MsgConfigRequest = "SelriTix.Shockwave.ConfigRequest";
    private const string MsgConfig = "SelriTix.Shockwave.Config";

    /// <summary>
    /// Every name in use, so Unregister can remove all of them whichever side registered which.
    /// </summary>
    private static readonly string[] All =
    {
        MsgThrowRequest, MsgThrow, MsgConfigRequest, MsgConfig,
    };

    private static bool _registered;

    /// The charge count the host has configured (received at connect). null: host, or not yet.
    private static int? _hostCharges;

    /// <summary>
    /// False with no NetworkManager, so callers before a session treat themselves as a client.
    /// </summary>
    public static bool IsHost =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    /// How many throws a grenade has. Host's config count on the host and after the sync at
    /// connect; before that, ours.
    public static int Charges => Mathf.Max(1, _hostCharges ?? Plugin.Charges.Value);

    // --- Lifecycle ---

    /// Called at StartOfRound.Start: once per session.
    public static void Register()
    {
        var nm = NetworkManager.Singleton;
        // Runs at most once per session; without the messaging manager nothing is registered and a
        // later call can try again.
        if (_registered || nm == null || nm.CustomMessagingManager == null)
        {
            return;
        }

        var cmm = nm.CustomMessagingManager;
        // Cleared so a stale host count from a previous session is not used before this host
        // answers.
        _hostCharges = null;

        if (nm.IsServer)
        {
            cmm.RegisterNamedMessageHandler(MsgThrowRequest, OnThrowRequest);
            cmm.RegisterNamedMessageHandler(MsgConfigRequest, (sender, _) => SendConfig(sender));
        }
        else
        {
            cmm.RegisterNamedMessageHandler(MsgThrow, OnThrow);
            cmm.RegisterNamedMessageHandler(MsgConfig, OnConfig);
            // Sent only after the Config handler is registered, so the host's reply cannot arrive
            // unhandled.
            Send(MsgConfigRequest, 0, null);
        }

        _registered = true;
    }

    /// Called at StartOfRound.OnDestroy: the next session registers afresh.
    public static void Unregister()
    {
        var cmm = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (cmm != null)
        {
            foreach (var m in All)
            {
                // Unregistering a name this side never registered may throw; one failure must not
                // stop the rest.
                try
                {
                    cmm.UnregisterNamedMessageHandler(m);
                }
                catch (System.Exception)
                {
                    // Never registered (e.g. handshake failed early) — nothing to do.
                }
            }
        }

        _registered = false;
        _hostCharges = null;
    }

    // --- Throw: guest -> host ---

    public static void RequestThrow(ShockwaveGrenadeItem item, Vector3 from, Vector3 to)
    {
        if (IsHost)
        {
            // The host's own client id is 0, which is what HostThrow compares the holder against.
            HostThrow(item.NetworkObjectId, from, to, 0);
        }
        else
        {
            Send(MsgThrowRequest, 0, w =>
            {
                var id = item.NetworkObjectId;
                w.WriteValueSafe(id);
                w.WriteValueSafe(from);
                w.WriteValueSafe(to);
            });
        }
    }

    private static void OnThrowRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 from);
        r.ReadValueSafe(out Vector3 to);
        HostThrow(id, from, to, sender);
    }

    /// Host: one throw, central charge accounting, then to everyone (self excluded).
    private static void HostThrow(ulong itemId, Vector3 from, Vector3 to, ulong sender)
    {
        var nm = NetworkManager.Singleton;
        // The item may be gone by the time a request arrives; the throw is dropped without a
        // message.
        if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var no))
        {
            return;
        }

        var item = no.GetComponent<ShockwaveGrenadeItem>();
        if (item == null || item.ChargesLeft <= 0)
        {
            Plugin.Log.LogInfo("Shockwave: throw refused (no charges).");
            return;
        }

        // Only the current holder may throw, so a request for someone else's grenade is refused.
        if (item.playerHeldBy == null || item.playerHeldBy.actualClientId != sender)
        {
            Plugin.Log.LogInfo("Shockwave: throw refused (sender isn't holding it).");
            return;
        }

        // The host alone decides the new count and sends it, so all peers agree even if their own
        // counts drifted.
        var left = item.ChargesLeft - 1;
        var p = BlastParams.FromConfig();
        var thrower = item.playerHeldBy.actualClientId;

        // The host applies the throw locally below, so it is left out of the recipients.
        var targets = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (targets.Count > 0)
        {
            // Starts at 128 bytes and may grow to 1024; the ids, two vectors, count and
            // BlastParams must fit.
            var w = new FastBufferWriter(128, Allocator.Temp, 1024);
            try
            {
                // Field order must match OnThrow exactly, as the reader has no field tags.
                w.WriteValueSafe(itemId);
                w.WriteValueSafe(from);
                w.WriteValueSafe(to);
                w.WriteValueSafe(left);
                w.WriteValueSafe(thrower);
                // Blast settings travel with each throw, so clients use the host's values, not
                // their own config.
                p.Write(w);
                nm.CustomMessagingManager.SendNamedMessage(MsgThrow, targets, w);
            }
            finally
            {
                w.Dispose();
            }
        }

        ApplyThrow(itemId, from, to, left, thrower, p);
    }

    /// Host: price and charge count, sent to a client at connect.
    private static void SendConfig(ulong client)
    {
        Send(MsgConfig, client, w =>
        {
            // Order must match OnConfig: price first, then charges.
            w.WriteValueSafe(Price.Value);
            w.WriteValueSafe(Plugin.Charges.Value);
        });
    }

    private static void OnConfig(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int price);
        r.ReadValueSafe(out int charges);
        // Stored as sent; the Charges property applies the floor of 1.
        _hostCharges = charges;
        Registry.ApplyPrice(price);
        Plugin.Log.LogInfo($"Shockwave: host settings: price {price}, {charges} charges.");
    }

    // --- Throw: host -> everyone ---

    private static void OnThrow(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong itemId);
        r.ReadValueSafe(out Vector3 from);
        r.ReadValueSafe(out Vector3 to);
        r.ReadValueSafe(out int left);
        r.ReadValueSafe(out ulong thrower);
        var p = BlastParams.Read(r);
        ApplyThrow(itemId, from, to, left, thrower, p);
    }

    /// Everyone: the blast (with the thrower's player, if found), then the item counts the throw.
    private static void ApplyThrow(ulong itemId, Vector3 from, Vector3 to, int left, ulong thrower, BlastParams p)
    {
        // Null if the thrower has left or is dead; Blast.Fly gets null then.
        var who = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(
            x => x != null && x.actualClientId == thrower && x.isPlayerControlled);

        // The blast runs before OnThrown, so the effect happens even when the item has already
        // despawned.
        Blast.Fly(from, to, p, who);

        var nm = NetworkManager.Singleton;
        if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var no))
        {
            no.GetComponent<ShockwaveGrenadeItem>()?.OnThrown(left);
        }
    }

    // --- Send helper ---

    private static void Send(string name, ulong to, System.Action<FastBufferWriter> write)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null)
        {
            return;
        }

        var w = new FastBufferWriter(128, Allocator.Temp, 1024);
        try
        {
            // A null writer sends an empty message, as the config request does.
            if (write != null)
            {
                write(w);
            }

            // Target 0 is the host's client id, so guest requests go to the host.
            nm.CustomMessagingManager.SendNamedMessage(name, to, w);
        }
        finally
        {
            w.Dispose();
        }
    }
}

/// Session lifecycle, without reverse patches on the netcode types.
[HarmonyLib.HarmonyPatch]
internal static class NetPatches
{
    /// StartOfRound.Start: register this session's messages; the host applies its own price.
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyLib.HarmonyPostfix]
    private static void StartOfRoundStart()
    {
        Net.Register();

        // Clients get their price from the host's Config reply instead.
        if (Net.IsHost)
        {
            Registry.ApplyPrice(Price.Value);
        }
    }

    /// StartOfRound.OnDestroy: unregister the messages and reset FallGuard.
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "OnDestroy"), HarmonyLib.HarmonyPrefix]
    private static void StartOfRoundDestroy()
    {
        // Prefix, so handlers are removed while the NetworkManager and its messaging manager still
        // exist.
        Net.Unregister();
        FallGuard.Reset();
    }
}
