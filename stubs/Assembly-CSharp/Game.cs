// Stand-in for the game's managers, store and items: plain fields, and the few behaviours the
// plugin relies on (items fall to the floor and follow the hand, messages are recorded).
// Methods the plugin patches carry NoInlining so the patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}

public class SelectableLevel : ScriptableObject
{
    public bool spawnEnemiesAndScrap = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    private void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    public Transform spawnedScrapContainer;
    public SelectableLevel currentLevel;
    public bool GotNavMeshPositionResult;
    /// <summary>Noises played: where, how far they carry.</summary>
    public readonly List<(Vector3 at, float range)> Noises = new();
    private void Awake() => Instance = this;

    /// <summary>
    /// Only records the noise; in the game it also tells listeners in range, such as enemies, that
    /// they heard it.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) => Noises.Add((noisePosition, noiseRange));

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navHit.position : pos;
    }

    /// <summary>
    /// enemyNumber is ignored and enemyType must be given; the game picks from the current level's
    /// enemy list by enemyNumber when enemyType is null.
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.SetActive(true);
        go.GetComponent<NetworkObject>().Spawn(true);
        EnemyAI ai = go.GetComponentInChildren<EnemyAI>();
        ai.enemyType = enemyType;
        SpawnedEnemies.Add(ai);
        return go.GetComponent<NetworkObject>();
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public Image[] itemSlotIconFrames = Array.Empty<Image>();
    public Image itemOnlySlotIconFrame;
    public TextMeshProUGUI weightCounter;
    public TextMeshProUGUI[] controlTipLines = Array.Empty<TextMeshProUGUI>();
    /// <summary>Records: camera shakes and tips shown.</summary>
    public readonly List<ScreenShakeType> Shakes = new();
    public readonly List<string> Tips = new();
    private void Awake() => Instance = this;

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i].text = i < allLines.Length ? allLines[i] : "";
    }
    public void ClearControlTips() { foreach (TextMeshProUGUI l in controlTipLines) l.text = ""; }
    /// <summary>
    /// ShakeCamera and DisplayTip only record their calls; the game plays a shake and shows a tip
    /// box on screen.
    /// </summary>
    public void ShakeCamera(ScreenShakeType type) => Shakes.Add(type);
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Tips.Add(headerText + ": " + bodyText);
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = Array.Empty<TerminalKeyword>();
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = Array.Empty<Item>();
    public TerminalNodesList terminalNodes;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "", grabAnim = "";
    public bool twoHanded, isScrap, requiresBattery, isConductiveMetal, isDefensiveWeapon, holdButtonUse, syncUseFunction,
        saveItemVariable, canBeGrabbedBeforeGameStart, itemIsTrigger, automaticallySetUsingPower;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public int maxValue, minValue, creditsWorth, highestSalePercentage;
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public Material[] materialVariants = Array.Empty<Material>();
    public List<ItemGroup> spawnPositionTypes = new();
    public string[] toolTips = Array.Empty<string>();
    public float verticalOffset, weight = 1f;
    public Vector3 restingRotation, positionOffset, rotationOffset;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory, isHeld, isHeldByEnemy, isPocketed, deactivated,
        isInShipRoom, isInElevator, reachedFloorTarget, hasHitGround;
    public int scrapValue, floorYRot = -1;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;

    // Falls from where it spawned onto the solid box below.
    public virtual void Start()
    {
        if (isHeld || fallTime >= 1f) return;
        Vector3 from = transform.position;
        Vector3 to = Physics.Raycast(from, Vector3.down, out RaycastHit hit, 80f, 1 | 1 << 8, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f) : from;
        startFallingPosition = Local(from);
        targetFloorPosition = Local(to);
        reachedFloorTarget = hasHitGround = false;
    }

    private Vector3 Local(Vector3 world) => transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;

    public virtual void Update()
    {
        if (isHeld || parentObject != null) return;
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        }
        else if (!reachedFloorTarget)
        {
            transform.localPosition = targetFloorPosition;
            reachedFloorTarget = hasHitGround = true;
        }
    }

    // A held item follows the hand that holds it.
    public virtual void LateUpdate()
    {
        if (parentObject == null || itemProperties == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    public virtual void OnDestroy() { }
    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void SetControlTipsForItem() { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
}

public class StunGrenadeItem : GrabbableObject
{
    public AudioClip pullPinSFX;
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
}

public class RagdollGrabbableObject : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    /// <summary>Clips sent over the walkie-talkies.</summary>
    public static readonly List<AudioClip> Transmitted = new();
    /// <summary>
    /// Only records the clip; the game plays it through the walkie-talkies in use.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) => Transmitted.Add(clip);
}

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public Rigidbody mainRigidbody;
}
