/*
 * Turns embedded resources into a buyable, networked store item. Load reads the asset bundle and
 * three WAV sounds. BuildPrefab then copies a vanilla item's data and audio settings onto a new
 * hidden prefab carrying a NetworkObject, model, trigger box, scan node and light. It registers
 * that prefab with the NetworkManager and the LethalLib shop. BuildPrefab needs Load to have set
 * ModelAsset first, and it returns early once Prefab exists. ApplyPrice later overwrites the price
 * on the item and in the terminal's buy list: on the host at round start, and on clients in
 * Net.OnConfig.
 */
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace ShockwaveGrenade;

/// One grenade type: embedded asset bundle and sounds, a prefab with NetworkObject +
/// AudioSource built from a vanilla item, and its store entry and price.
internal static class Registry
{
    /// Vanilla items to base the grenade on, in order of preference.
    private static readonly string[] Templates = { "Stun grenade", "Easter egg", "Whoopie cushion" };

    /// <summary>
    /// Stays null if the bundle is missing or loading threw, and then no item is ever built.
    /// </summary>
    internal static GameObject ModelAsset { get; private set; }
    internal static GameObject RingAsset { get; private set; }
    internal static AudioClip BlastClip { get; private set; }
    internal static AudioClip WhooshClip { get; private set; }
    internal static AudioClip ThrowClip { get; private set; }
    /// <summary>
    /// Copied from the template's AudioSource in BuildPrefab; null if the template has none.
    /// </summary>
    internal static AudioMixerGroup Mixer { get; private set; }

    /// The prefab, kept in an inactive container.
    public static GameObject Prefab { get; private set; }
    /// <summary>
    /// A copy of the template's itemProperties; null until BuildPrefab succeeds, and ApplyPrice
    /// does nothing while it is null.
    /// </summary>
    public static Item Item { get; private set; }

    /// <summary>
    /// Inactive, hidden and kept across scene loads, so the prefab under it never runs as a live
    /// object.
    /// </summary>
    private static GameObject _container;
    /// <summary>
    /// Keeps the shop entry from being registered twice.
    /// </summary>
    private static bool _shopRegistered;

    // --- Asset load (player launch / Unity thread) ---

    public static void Load()
    {
        // Any exception is only logged; assets assigned before it keep their values, and later
        // ones stay null.
        try
        {
            // A null stream from Res skips LoadFromStream; a missing bundle returns before the
            // sounds load, so none of the five assets get set.
            using (var s = Res("shockwave_grenade"))
            {
                var bundle = s != null ? AssetBundle.LoadFromStream(s) : null;
                if (bundle == null)
                {
                    Plugin.Log.LogError("Shockwave: the embedded bundle is missing.");
                    return;
                }

                ModelAsset = bundle.LoadAsset<GameObject>("ShockwaveGrenadeModel");
                RingAsset = bundle.LoadAsset<GameObject>("ShockwaveRing");
            }

            // The sounds load after the bundle stream is disposed, each from its own resource
            // stream.
            BlastClip = Wav.Load(Res("blast.wav"), "ShockwaveBlast");
            WhooshClip = Wav.Load(Res("whoosh.wav"), "ShockwaveWhoosh");
            ThrowClip = Wav.Load(Res("throw.wav"), "ShockwaveThrow");

            // Each flag prints True or False, e.g. "sounds True/False/True" when only whoosh.wav
            // failed.
            Plugin.Log.LogInfo($"Shockwave: assets loaded (model {ModelAsset != null}, ring {RingAsset != null}, " +
                               $"sounds {BlastClip != null}/{WhooshClip != null}/{ThrowClip != null}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Shockwave: assets failed to load: {e}");
        }
    }

    /// <summary>
    /// Resource names get a "ShockwaveGrenade." prefix, so "blast.wav" is looked up as
    /// "ShockwaveGrenade.blast.wav"; the result is null when it is not embedded.
    /// </summary>
    private static System.IO.Stream Res(string name) =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ShockwaveGrenade." + name);

    // --- Prefab (GameNetworkManager.Start) ---

    /// Colour and glow strength of the emissive core.
    internal static readonly Color CoreColor = new(0.3f, 0.4f, 1f);
    internal const float CoreGlow = 4f;

    /// The grenade's light: small and dim.
    internal const float LightLumen = 40f;
    /// <summary>
    /// Used for both the Unity light range and the HDRP range in AddGlow.
    /// </summary>
    internal const float LightRange = 2f;

    /// Where the model sits in the hand.
    internal static readonly Vector3 HoldPosition = new (0f, 0.075f, 0.01f);
    /// <summary>
    /// The Euler angles of the rotation that turns the model's up axis toward (0.13, -0.84, -0.54);
    /// BuildPrefab uses it as Item.rotationOffset.
    /// </summary>
    internal static readonly Vector3 HoldRotation =
        Quaternion.FromToRotation(Vector3.up, new Vector3(0.13f, -0.84f, -0.54f)).eulerAngles;

    internal static void BuildPrefab()
    {
        // Makes repeat calls harmless; the first built prefab is kept.
        if (Prefab != null)
        {
            return;
        }

        if (ModelAsset == null)
        {
            Plugin.Log.LogError("Shockwave: no model, so no item.");
            return;
        }

        var nm = NetworkManager.Singleton;
        if (nm == null)
        {
            Plugin.Log.LogError("Shockwave: no NetworkManager at GameNetworkManager.Start.");
            return;
        }

        // Every registered network prefab with a GrabbableObject that has itemProperties.
        var candidates = nm.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
            .Where(g => g != null && g.itemProperties != null)
            .ToList();

        // Templates are tried in array order by itemName. For example, with no "Stun grenade" but
        // an "Easter egg", the egg is used. If none match, the first one-handed candidate is used.
        var template =
            Templates.Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
                .FirstOrDefault(g => g != null)
            ?? candidates.FirstOrDefault(g => !g.itemProperties.twoHanded);

        if (template == null)
        {
            Plugin.Log.LogError("Shockwave: no vanilla item to base the grenade on.");
            return;
        }

        // Created only after a template is found, so earlier returns leave nothing behind.
        _container = new GameObject("ShockwaveGrenade.Prefabs");
        _container.SetActive(false);
        _container.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_container);

        var go = new GameObject("ShockwaveGrenade");
        go.transform.SetParent(_container.transform, false);
        go.layer = template.gameObject.layer;
        go.tag = template.gameObject.tag;

        var no = go.AddComponent<NetworkObject>();
        // Netcode matches prefabs by this hash; it is derived from a fixed string, so every game
        // computes the same id, and it must be set before AddNetworkPrefab.
        HarmonyLib.AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
            .SetValue(no, StableHash("zenlebex.lethalcompany.shockwavegrenade.ShockwaveGrenade"));

        var src = template.GetComponent<AudioSource>();
        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;

        // Without a template AudioSource, the new source keeps Unity defaults.
        if (src != null)
        {
            Mixer = src.outputAudioMixerGroup;
            audio.outputAudioMixerGroup = src.outputAudioMixerGroup;
            audio.spatialBlend = src.spatialBlend;
            audio.rolloffMode = src.rolloffMode;
            audio.minDistance = src.minDistance;
            audio.maxDistance = src.maxDistance;
            audio.dopplerLevel = src.dopplerLevel;
            audio.volume = src.volume;
            // The custom curve is copied only when the template uses custom rolloff.
            if (src.rolloffMode == AudioRolloffMode.Custom)
            {
                audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
        }

        // The model sits at the root's origin; the loop includes inactive children, so every part
        // gets the template's layer.
        var model = Object.Instantiate(ModelAsset, go.transform, false);
        model.name = "Model";
        model.transform.localPosition = Vector3.zero;
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = go.layer;
        }

        // Trigger box around the model.
        var box = go.AddComponent<BoxCollider>();
        // A 0.16 m cube; it is a trigger only if the template's first Collider is one, and solid
        // if the template has none.
        box.center = Vector3.zero;
        box.size = new Vector3(.16f, .16f, .16f);
        box.isTrigger = template.GetComponent<Collider>() != null && template.GetComponent<Collider>().isTrigger;

        // Scan node.
        var scan = template.GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null)
        {
            // The clone keeps the template node's other settings; only the texts, scrap value and
            // node type are replaced.
            var node = Object.Instantiate(scan.gameObject, go.transform, false).GetComponent<ScanNodeProperties>();
            node.transform.localPosition = Vector3.zero;
            node.headerText = "Shockwave grenade";
            node.subText = "Launches the crew. No fall damage.";
            node.scrapValue = 0;
            node.nodeType = 0;
        }

        var baseItem = template.itemProperties;
        // Instantiating a copy leaves the template's own Item asset untouched.
        Item = Object.Instantiate(baseItem);
        Item.name = "ShockwaveGrenadeItem";
        Item.itemName = "Shockwave grenade";
        Item.spawnPrefab = go;
        Item.isScrap = false;
        Item.maxValue = Item.minValue = 0;
        // This starts from the local config; the host's price arrives later through ApplyPrice.
        Item.creditsWorth = Plugin.Price.Value;
        Item.highestSalePercentage = 80;
        Item.twoHanded = false;
        Item.requiresBattery = false;
        Item.isConductiveMetal = false;
        Item.isDefensiveWeapon = false;
        Item.holdButtonUse = false;
        Item.syncUseFunction = false;
        Item.saveItemVariable = true;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.itemIsTrigger = false;
        Item.automaticallySetUsingPower = false;
        // The template's variants and spawn positions are emptied so the grenade inherits none of
        // them.
        Item.meshVariants = new Mesh[0];
        Item.materialVariants = new Material[0];
        Item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
        Item.toolTips = new[] { "Throw shockwave : [LMB]" };

        Item.verticalOffset = 0.065f;
        Item.restingRotation = Vector3.zero;
        Item.positionOffset = HoldPosition;
        Item.rotationOffset = HoldRotation;

        // For example, a template weight of 5 becomes 3.75 and 0.5 becomes 1.
        Item.weight = Mathf.Clamp(baseItem.weight, 1f, 3.75f);

        var grab = go.AddComponent<ShockwaveGrenadeItem>();
        grab.itemProperties = Item;
        grab.grabbable = true;
        grab.grabbableToEnemies = true;
        grab.isInFactory = false;
        grab.scrapValue = 0;
        // The first MeshRenderer in the model, or null if it has none.
        grab.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

        AddGlow(model);

        Prefab = go;
        // Registration relies on the GlobalObjectIdHash set above.
        nm.AddNetworkPrefab(go);
        RegisterWithLethalLib();

        Plugin.Log.LogInfo($"Shockwave: item built from \"{baseItem.itemName}\" (hold anim {Item.grabAnim}, weight {Item.weight:F2}).");
    }

    private static void RegisterWithLethalLib()
    {
        if (_shopRegistered)
        {
            return;
        }

        var info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "ShockwaveGrenadeInfo";
        info.clearPreviousText = true;
        info.displayText =
            "SHOCKWAVE GRENADE\n" +
            "\n" +
            "Throw it [LMB] and it goes off where it lands, launching everyone within " +
            "6 m high into the air and away from the blast. Nobody takes fall damage until " +
            "they land. Nearby monsters are stunned for a moment, but they hear it.\n" +
            "\n" +
            "3 throws per grenade. It won't save you from a bottomless pit.\n" +
            "\n";

        // Registered with the info node and the local price; the two buy nodes are left null.
        Items.RegisterShopItem(Item, null, null, info, Plugin.Price.Value);
        _shopRegistered = true;
    }

    /// The given price onto the item and every copy of it in the terminal's buy list.
    internal static void ApplyPrice(int price)
    {
        // Prices of zero or less are ignored.
        if (Item == null || price <= 0)
        {
            return;
        }

        Item.creditsWorth = price;
        // With no Terminal found, only Item is updated.
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal?.buyableItemsList == null)
        {
            return;
        }

        foreach (var t in terminal.buyableItemsList)
        {
            // Entries are matched by name, so every entry named like Item gets the price, not only
            // Item itself.
            if (t != null && t.itemName == Item.itemName)
            {
                t.creditsWorth = price;
            }
        }
    }

    // --- Blue glow: HDRP light, small, dim ---

    private static void AddGlow(GameObject model)
    {
        // The light is a child of the model, 0.05 m above its origin.
        var light = new GameObject("Glow");
        light.transform.SetParent(model.transform, false);
        light.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        light.layer = model.layer;

        var l = light.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = CoreColor;
        l.range = LightRange;
        l.shadows = LightShadows.None;

        var hd = light.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(LightLumen, LightUnit.Lumen);
        hd.SetRange(LightRange);
        hd.SetColor(CoreColor, -1f);    // -1: leave the colour temperature as it is
        hd.EnableShadows(false);
    }

    // --- util ---

    private static uint StableHash(string s)
    {
        // Takes the first four bytes of the MD5 of the UTF-8 string, read in machine byte order;
        // unlike string.GetHashCode, it gives the same value on every run.
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        {
            return System.BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
        }
    }
}
