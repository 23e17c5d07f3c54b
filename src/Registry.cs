/*
 * Loads the grenade's embedded model, ring, sounds and icon into static properties, then builds
 * its network prefab and shop entry from them. Load reads manifest resources through Res and has
 * to run before BuildPrefab, which gives up without ModelAsset. BuildPrefab picks a vanilla
 * grabbable from the NetworkManager's prefab list as a template. It copies that template's layer,
 * tag, audio settings, collider trigger flag and scan node, clones its Item asset with new values,
 * and registers the result with Netcode and LethalLib's shop. LoadBlastOverride may replace
 * BlastClip later, and ApplyPrice rewrites the price on the built Item and on matching terminal
 * entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;

namespace ShockwaveGrenade;

// Builds the item by cloning a vanilla item and swapping the mesh. The prefab is kept
// under a hidden, inactive holder until it is registered.
internal static class Registry
{
    internal const float CoreGlow = 4f;
    /// <summary>
    /// AddGlow passes this to the HD light data in lumens; LightRange goes to both the plain Light
    /// and the HD data so the two ranges agree.
    /// </summary>
    internal const float LightLumen = 40f;
    internal const float LightRange = 2f;

    /// <summary>
    /// Each asset property stays null if its resource is missing or Load throws before reaching it;
    /// BuildPrefab refuses to run without ModelAsset, while a null Icon just keeps the template's
    /// icon.
    /// </summary>
    internal static GameObject ModelAsset { get; private set; }
    internal static GameObject RingAsset { get; private set; }
    internal static AudioClip BlastClip { get; private set; }
    internal static AudioClip WhooshClip { get; private set; }
    internal static AudioClip ThrowClip { get; private set; }
    /// <summary>
    /// Set in BuildPrefab only when the template is a StunGrenadeItem; otherwise it stays null.
    /// </summary>
    internal static AudioClip PinClip { get; private set; }
    internal static Sprite Icon { get; private set; }
    /// <summary>
    /// Copied from the template's AudioSource in BuildPrefab; null when the template has none.
    /// </summary>
    internal static UnityEngine.Audio.AudioMixerGroup Mixer { get; private set; }
    /// <summary>
    /// Assigned at the end of BuildPrefab; once it is non-null, BuildPrefab and
    /// RegistryPatches.Build return at once.
    /// </summary>
    public static GameObject Prefab { get; private set; }
    public static Item Item { get; private set; }

    /// <summary>
    /// Tried in this order against the network prefabs; the first name found wins, and only if none
    /// match does BuildPrefab fall back to any one-handed item.
    /// </summary>
    private static readonly string[] Templates = { "Stun grenade", "Easter egg", "Whoopie cushion" };
    internal static readonly Color CoreColor = new Color(0.30f, 0.40f, 1.00f);

    // The held pose: the model's own Y axis is turned onto the given direction.
    internal static readonly Vector3 HoldPosition = new Vector3(0f, 0.075f, 0.01f);
    internal static readonly Vector3 HoldRotation =
        Quaternion.FromToRotation(Vector3.up, new Vector3(0.13f, -0.84f, -0.54f)).eulerAngles;

    /// <summary>
    /// Holds "Built-in" until LoadBlastOverride succeeds, then the filename of the override that
    /// replaced BlastClip.
    /// </summary>
    internal static string BlastSource { get; private set; } = "Built-in";

    public static void Load()
    {
        // An exception aborts the rest of loading; properties assigned before it keep their values
        // and the failure is only logged.
        try
        {
            using (Stream s = Res("shockwave_grenade"))
            {
                AssetBundle bundle = s != null ? AssetBundle.LoadFromStream(s) : null;
                // A missing resource and an unloadable bundle end the same way: the icon and the
                // sounds are not loaded either.
                if (bundle == null)
                {
                    Plugin.Log.LogError("Shockwave: the embedded bundle is missing.");
                    return;
                }
                // LoadAsset returns null when no asset has this name, which shows up only in the
                // summary log and later in BuildPrefab.
                ModelAsset = bundle.LoadAsset<GameObject>("ShockwaveGrenadeModel");
                RingAsset = bundle.LoadAsset<GameObject>("ShockwaveRing");
            }
            using (Stream s = Res("icon_item.png"))
            {
                if (s != null)
                {
                    // The resource stream is copied into memory because LoadImage takes a byte
                    // array.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    // The 2×2 size is only a starting size: LoadImage resizes the texture to the
                    // PNG's dimensions and returns false on data it can't decode, leaving Icon
                    // null.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ShockwaveIcon" };
                    if (ImageConversion.LoadImage(tex, ms.ToArray()))
                        Icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            // Wav.Load disposes the resource stream; a missing resource gives a null clip and an
            // error log instead of an exception.
            BlastClip = Wav.Load(Res("blast.wav"), "ShockwaveBlast");
            WhooshClip = Wav.Load(Res("whoosh.wav"), "ShockwaveWhoosh");
            ThrowClip = Wav.Load(Res("throw.wav"), "ShockwaveThrow");
            Plugin.Log.LogInfo($"Shockwave: assets loaded (model {ModelAsset != null}, ring {RingAsset != null}, " +
                $"sounds {BlastClip != null}/{WhooshClip != null}/{ThrowClip != null}, icon {Icon != null}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Shockwave: assets failed to load: {e}");
        }
    }

    // A user-provided blast_override.wav or blast_override.ogg in the given directory
    // replaces the built-in blast sound.
    internal static IEnumerator LoadBlastOverride(string directory)
    {
        // A .wav override is tried first and wins when both exist; the loop ends at the first clip
        // that loads.
        foreach (string filename in new[] { "blast_override.wav", "blast_override.ogg" })
        {
            string path = Path.Combine(directory, filename);
            if (!File.Exists(path)) continue;
            AudioType type = filename.EndsWith(".wav", System.StringComparison.Ordinal)
                ? AudioType.WAV : AudioType.OGGVORBIS;
            // The local path becomes a file URI because UnityWebRequest works with URIs; the using
            // block disposes the request even when the loop breaks.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type))
            {
                // The coroutine waits here until the file is read, so the caller has to run this
                // through StartCoroutine.
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    // A request can succeed and still yield an empty or undecoded clip, so samples
                    // and load state are checked before the built-in BlastClip is replaced.
                    if (clip != null && clip.samples > 0 && clip.loadState == AudioDataLoadState.Loaded)
                    {
                        clip.name = "ShockwaveBlastOverride";
                        BlastClip = clip;
                        BlastSource = filename;
                        Plugin.Log.LogInfo($"Shockwave: loaded local blast sound {filename}.");
                        // Breaking skips the warning below and any later filename.
                        break;
                    }
                }
                // Reached when the request failed or its clip was unusable; in the second case
                // request.error may be empty.
                Plugin.Log.LogWarning($"Shockwave: could not load {filename}. {request.error}");
            }
        }
    }

    private static Stream Res(string name)
    {
        // Embedded resources are named with the root namespace in front, so "blast.wav" looks up
        // "ShockwaveGrenade.blast.wav"; a name that isn't embedded yields null.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("ShockwaveGrenade." + name);
    }

    // Called once the NetworkManager exists (from a GameNetworkManager postfix).
    internal static void BuildPrefab()
    {
        // Repeat calls do nothing once the prefab exists.
        if (Prefab != null) return;
        if (ModelAsset == null) { Plugin.Log.LogError("Shockwave: no model, so no item."); return; }
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null) { Plugin.Log.LogError("Shockwave: no NetworkManager at GameNetworkManager.Start."); return; }

        // Only prefabs carrying a GrabbableObject with item properties qualify; entries with a
        // null prefab map to null and are filtered out.
        List<GrabbableObject> candidates = nm.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab == null ? null : p.Prefab.GetComponent<GrabbableObject>())
            .Where(g => g != null && g.itemProperties != null)
            .ToList();
        // Each name in Templates is searched in turn, so "Stun grenade" wins whenever it exists,
        // even if the others do too; only when all three are missing does the first one-handed
        // item apply.
        GrabbableObject template = Templates.Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
                                            .FirstOrDefault(g => g != null)
                                   // Otherwise any one-handed item.
                                   ?? candidates.FirstOrDefault(g => !g.itemProperties.twoHanded);
        if (template == null) { Plugin.Log.LogError("Shockwave: no vanilla item to base the grenade on."); return; }

        // Held under an inactive, hide-flagged transform that survives scene loads.
        _container = new GameObject("ShockwaveGrenade.Prefabs");
        // Because the holder is inactive, the item below it stays inactive too, so its components
        // don't run until a spawned copy is activated.
        _container.SetActive(false);
        _container.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_container);

        GameObject item = new GameObject("ShockwaveGrenade");
        item.transform.SetParent(_container.transform, false);
        // Layer and tag come from the template so the new item is sorted with vanilla items in
        // physics and lookups.
        item.layer = template.gameObject.layer;
        item.tag = template.gameObject.tag;

        // A fixed network ID derived from a stable name, so host and clients agree.
        NetworkObject network = item.AddComponent<NetworkObject>();
        // GlobalObjectIdHash is not public on NetworkObject, so Harmony's AccessTools writes it by
        // reflection before the prefab is registered.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
            .SetValue(network, StableHash("modauthor.lethalcompany.shockwavegrenade.ShockwaveGrenade"));

        if (template is StunGrenadeItem stun) PinClip = stun.pullPinSFX;
        AudioSource source = template.GetComponent<AudioSource>();
        AudioSource sound = item.AddComponent<AudioSource>();
        sound.playOnAwake = false;
        // The template's 3D sound settings are copied so the grenade's sounds carry the same
        // distance as the template's.
        if (source != null)
        {
            Mixer = source.outputAudioMixerGroup;
            sound.outputAudioMixerGroup = source.outputAudioMixerGroup;
            sound.spatialBlend = source.spatialBlend;
            sound.rolloffMode = source.rolloffMode;
            sound.minDistance = source.minDistance;
            sound.maxDistance = source.maxDistance;
            sound.dopplerLevel = source.dopplerLevel;
            sound.volume = source.volume;
            // The custom rolloff curve is copied only in Custom mode, the only mode that reads it.
            if (source.rolloffMode == AudioRolloffMode.Custom)
                sound.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        // The model sits at the item's origin, and every transform under it, inactive ones
        // included, takes the item's layer.
        GameObject mesh = Object.Instantiate(ModelAsset, item.transform, false);
        mesh.name = "Model";
        mesh.transform.localPosition = Vector3.zero;
        foreach (Transform t in mesh.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = item.layer;

        BoxCollider col = item.AddComponent<BoxCollider>();
        col.center = Vector3.zero;
        // A fixed 16 cm cube centred on the item, whatever the model's size.
        col.size = new Vector3(0.16f, 0.16f, 0.16f);
        // The trigger flag follows the template's collider and is false when the template has
        // none.
        col.isTrigger = template.GetComponent<Collider>() != null && template.GetComponent<Collider>().isTrigger;

        // The scan node is what makes the item readable on the monitor.
        ScanNodeProperties vanilla = template.GetComponentInChildren<ScanNodeProperties>(true);
        if (vanilla != null)
        {
            // The vanilla scan node is cloned so its own components come along; only its texts,
            // value and type are overwritten.
            GameObject scan = Object.Instantiate(vanilla.gameObject, item.transform, false);
            ScanNodeProperties node = scan.GetComponent<ScanNodeProperties>();
            node.transform.localPosition = Vector3.zero;
            node.headerText = "Shockwave grenade";
            node.subText = "Launches the crew. No fall damage.";
            node.scrapValue = 0;
            node.nodeType = 0;
        }

        // The item asset is the vanilla one with the knobs turned.
        Item grab = template.itemProperties;
        // Instantiate clones the template's Item asset, so the values changed below leave the
        // vanilla item untouched.
        Item = Object.Instantiate(grab);
        Item.name = "ShockwaveGrenadeItem";
        Item.itemName = "Shockwave grenade";
        if (Icon != null) Item.itemIcon = Icon;
        Item.spawnPrefab = item;
        Item.isScrap = false;
        Item.maxValue = Item.minValue = 0;
        // The price is read from config at build time; ApplyPrice changes it afterwards.
        Item.creditsWorth = Plugin.Price.Value;
        Item.highestSalePercentage = HighestSale;
        Item.twoHanded = false;
        Item.requiresBattery = false;
        Item.isConductiveMetal = false;
        Item.isDefensiveWeapon = false;
        Item.holdButtonUse = true;
        Item.syncUseFunction = false;
        Item.saveItemVariable = true;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.itemIsTrigger = false;
        Item.automaticallySetUsingPower = false;
        // Variant and spawn-position lists are emptied so none of the template's entries carry
        // over.
        Item.meshVariants = new Mesh[0];
        Item.materialVariants = new Material[0];
        Item.spawnPositionTypes = new List<ItemGroup>();
        Item.toolTips = new[] { "Hold to prime, release to throw : [LMB]" };
        Item.verticalOffset = 0.065f;
        Item.restingRotation = Vector3.zero;
        Item.positionOffset = HoldPosition;
        Item.rotationOffset = HoldRotation;
        // The template's weight is kept within 1 to MaxWeight: 1.05 stays 1.05, 0.9 becomes 1, and
        // 5 becomes 3.75.
        Item.weight = Mathf.Clamp(grab.weight, 1f, MaxWeight);

        // The behaviour points at the cloned Item, not the template's.
        ShockwaveGrenadeItem behaviour = item.AddComponent<ShockwaveGrenadeItem>();
        behaviour.itemProperties = Item;
        behaviour.grabbable = true;
        behaviour.grabbableToEnemies = true;
        behaviour.isInFactory = false;
        behaviour.scrapValue = 0;
        // The first MeshRenderer anywhere in the model, or null if it has none.
        behaviour.mainObjectRenderer = mesh.GetComponentInChildren<MeshRenderer>();

        // A light makes the core show in the dark; the emissive mesh can't light anything on its own.
        AddGlow(mesh);

        Prefab = item;
        nm.AddNetworkPrefab(item);
        RegisterWithLethalLib();
        Plugin.Log.LogInfo($"Shockwave: item built from \"{grab.itemName}\" " +
            $"(hold anim {Item.grabAnim}, weight {Item.weight:F2}).");
    }

    /// <summary>
    /// Passed to Item.highestSalePercentage as the largest sale the item can get.
    /// </summary>
    private const int HighestSale = 80;

    private const float MaxWeight = 3.75f;

    /// <summary>
    /// Guards RegisterWithLethalLib so the shop entry is added once.
    /// </summary>
    private static bool _shopRegistered;
    private static GameObject _container;

    private static void RegisterWithLethalLib()
    {
        if (_shopRegistered) return;

        // The info node is built at runtime, since nothing in the bundle provides one.
        var info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "ShockwaveGrenadeInfo";
        info.clearPreviousText = true;
        info.displayText =
            "SHOCKWAVE GRENADE\n\n" +
            "Hold [LMB] to prime it and let go to throw: the longer you hold, the further" +
            " it flies. It goes off where it lands, launching everyone within 6 m high into" +
            " the air and away from the blast. Nobody takes fall damage until they land." +
            " Nearby monsters are stunned for a moment, but they hear it.\n\n" +
            "3 throws per grenade. It won't save you from a bottomless pit.\n\n";
        // Registers the item at the configured price with the info node's text; the two null
        // arguments are left for LethalLib to handle.
        LethalLib.Modules.Items.RegisterShopItem(Item, null, null, info, Plugin.Price.Value);
        _shopRegistered = true;
    }

    internal static void ApplyPrice(int price)
    {
        // Ignored before the item is built and for zero or negative prices.
        if (Item == null || price <= 0) return;
        Item.creditsWorth = price;
        // When no Terminal is in the scene, only Item's own price changes.
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal?.buyableItemsList == null) return;
        // Terminal entries are matched by item name, so each entry named like the grenade gets the
        // new price.
        foreach (Item buyable in terminal.buyableItemsList)
            if (buyable != null && buyable.itemName == Item.itemName)
                buyable.creditsWorth = price;
    }

    private static void AddGlow(GameObject model)
    {
        GameObject light = new GameObject("Glow");
        light.transform.SetParent(model.transform, false);
        // The light sits 5 cm above the model's origin and shares its layer.
        light.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        light.layer = model.layer;
        Light l = light.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = CoreColor;
        l.range = LightRange;
        l.shadows = LightShadows.None;
        // Color, range and shadows are set on both the Light and its HD data so the two agree;
        // intensity is set only through the HD data, in lumens.
        HDAdditionalLightData hd = light.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(LightLumen, LightUnit.Lumen);
        hd.SetRange(LightRange);
        hd.SetColor(CoreColor, -1f);
        hd.EnableShadows(false);
    }

    // A stable 32-bit ID from a name (not used for security).
    private static uint StableHash(string s)
    {
        // The first four bytes of the MD5 digest are read as a uint in the machine's byte order,
        // so the same name always gives the same ID.
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            return System.BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
    }
}
