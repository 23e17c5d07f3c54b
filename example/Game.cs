// The host's part: plays BepInEx (loading LethalLib's stand-in, then the plugin) and the game (a
// small level with a floor on the Room layer, the game's managers and the players), and runs
// frames. One process holds one session at a time; a session ends by destroying its StartOfRound.
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace Example
{
    public sealed class Game
    {
        /// <summary>
        /// Layer 8 is the one GrabbableObject.Start raycasts against (mask 1 | 1 &lt;&lt; 8), so
        /// floors built by Box on RoomLayer are what dropped items land on.
        /// </summary>
        public const int RoomLayer = 8, PlayerLayer = 3, EnemyLayer = 19;
        /// <summary>
        /// Set once by Boot and kept for the whole process; a non-null value means already booted,
        /// and every session starts and shuts down this same manager.
        /// </summary>
        public static NetworkManager Network { get; private set; }
        /// <summary>
        /// An inactive, persistent parent for prefab templates: its children are inactive in the
        /// hierarchy, so the templates never run Awake or Update and only their instances do.
        /// </summary>
        private static GameObject _assets;

        public StartOfRound Round;
        public RoundManager Rounds;
        public Terminal Terminal;
        public HUDManager Hud;
        public PlayerControllerB[] Players;
        public PlayerControllerB Me;

        /// <summary>Once a process: BepInEx loads LethalLib, the Mod Menu if wanted, then the plugin; the
        /// menu scene then starts the game's network manager with a vanilla stun grenade registered.</summary>
        public static void Boot(bool modMenu = false)
        {
            // A second call returns here and loads nothing, even with a different modMenu, so the
            // Mod Menu can only be chosen on the first call.
            if (Network != null) return;
            // Chainloader.Load adds each plugin component at once, so its Awake runs inside the
            // call; loading LethalLib and the menu first puts them in PluginInfos before the
            // plugin's Awake runs.
            Chainloader.Load(typeof(LethalLib.Plugin).Assembly);
            if (modMenu) Chainloader.Load(typeof(ModMenu.MenuApi).Assembly);
            Chainloader.Load(typeof(ShockwaveGrenade.Plugin).Assembly);

            _assets = new GameObject("Prefabs");
            _assets.SetActive(false);
            Object.DontDestroyOnLoad(_assets);
            // GameNetworkManager.Awake sets Instance here, which Start later uses to name the
            // local player.
            var manager = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(manager);
            Network = manager.AddComponent<NetworkManager>();
            manager.AddComponent<GameNetworkManager>();
            Network.AddNetworkPrefab(StunGrenade());
            foreach (var t in new[] { typeof(SpringManAI), typeof(HoarderBugAI), typeof(MaskedPlayerEnemy), typeof(ForestGiantAI) })
                EnemyType(t, t.Name, t == typeof(ForestGiantAI));
            Engine.Frame();
        }

        private static GameObject StunGrenade()
        {
            var go = Child("StunGrenade", _assets.transform, Vector3.zero);
            go.AddComponent<NetworkObject>();
            go.AddComponent<AudioSource>().spatialBlend = 1f;
            go.AddComponent<BoxCollider>().isTrigger = true;
            var stun = go.AddComponent<StunGrenadeItem>();
            stun.pullPinSFX = AudioClip.Create("PullPin", 441, 1, 44100, false);
            stun.itemProperties = ScriptableObject.CreateInstance<Item>();
            stun.itemProperties.itemName = "Stun grenade";
            stun.itemProperties.grabAnim = "HoldGrenade";
            stun.itemProperties.weight = 1.05f;
            Child("ScanNode", go.transform, Vector3.zero).AddComponent<ScanNodeProperties>();
            return go;
        }

        /// <summary>An enemy type whose prefab carries the AI, its agent and a hitbox on the enemies' layer.</summary>
        public static EnemyType EnemyType(System.Type ai, string name, bool outside = false, EnemySize size = EnemySize.Medium)
        {
            var go = Child(name, _assets.transform, Vector3.zero);
            go.layer = EnemyLayer;
            go.AddComponent<NetworkObject>();
            var e = (EnemyAI)go.AddComponent(ai);
            e.agent = go.AddComponent<NavMeshAgent>();
            // The hitbox sits 1 unit up, so its 1 × 2 × 1 trigger box spans 0 to 2 units above the
            // enemy's origin.
            var hit = Child("Hitbox", go.transform, Vector3.up);
            hit.layer = EnemyLayer;
            var box = hit.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1f, 2f, 1f);
            hit.AddComponent<EnemyAICollisionDetect>().mainScript = e;
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            type.isOutsideEnemy = outside;
            type.EnemySize = size;
            // RoundManager.SpawnEnemyGameObject instantiates this inactive template, activates the
            // copy and spawns its NetworkObject.
            type.enemyPrefab = go;
            return type;
        }

        /// <summary>A session on a small level: clients 0.. are players, `me` is this machine's.</summary>
        public static Game Start(ulong me = 0, int players = 1, bool landed = true)
        {
            Engine.UnloadScene();
            if (me == 0) Network.StartHost(); else Network.StartClient(me);
            // Only the host connects the others: with players = 3 and me = 0 it connects clients 1
            // and 2, and a client session connects none.
            for (ulong c = 1; me == 0 && c < (ulong)players; c++) Network.ConnectClient(c);
            var g = new Game();
            // A slab 1 unit thick centred at y = -0.5 has its top at y = 0, where players stand
            // and items land.
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));

            var terminal = new GameObject("Terminal");
            var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var buy = ScriptableObject.CreateInstance<TerminalKeyword>();
            buy.word = "buy";
            nodes.allKeywords = new[] { buy };
            // Built inactive so terminalNodes, with its one "buy" keyword, is in place before
            // Terminal.Awake runs on SetActive(true); patches on Awake or Start see it.
            terminal.SetActive(false);
            g.Terminal = terminal.AddComponent<Terminal>();
            g.Terminal.terminalNodes = nodes;
            terminal.SetActive(true);

            g.Hud = NewHud();
            g.Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
            g.Rounds.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            g.Rounds.spawnedScrapContainer = new GameObject("Scrap").transform;
            // Player i stands at (3i, 0, 0), so players 0, 1 and 2 are at x = 0, 3 and 6.
            g.Players = Enumerable.Range(0, players).Select(i => Player((ulong)i, new Vector3(i * 3f, 0f, 0f))).ToArray();
            g.Me = g.Players[me];
            // The stub player only simulates falling for the player named here, so only Me moves
            // under gravity.
            GameNetworkManager.Instance.localPlayerController = g.Me;

            var round = new GameObject("StartOfRound");
            // The same inactive step: players and landed flags are set before StartOfRound.Awake
            // sets Instance; landed = true gives shipHasLanded true and inShipPhase false.
            round.SetActive(false);
            g.Round = round.AddComponent<StartOfRound>();
            g.Round.allPlayerScripts = g.Players;
            g.Round.shipHasLanded = landed;
            g.Round.inShipPhase = !landed;
            round.SetActive(true);
            Engine.Frame();
            return g;
        }

        /// <summary>Ends the session as the game does, by destroying the round object.</summary>
        public void End()
        {
            // StartOfRound.OnDestroy clears Instance, but Unity defers Object.Destroy to the end
            // of the frame, so a frame runs before the network shuts down.
            Object.Destroy(Round.gameObject);
            Engine.Frame();
            Network.Shutdown();
        }

        public static BoxCollider Box(string name, Vector3 centre, Vector3 size, int layer = RoomLayer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = centre;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        private static GameObject Child(string name, Transform parent, Vector3 at)
        {
            var go = new GameObject(name);
            // worldPositionStays false keeps the local transform, so `at` is an offset from the
            // parent, not a world point.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        private static HUDManager NewHud()
        {
            var hud = new GameObject("HUD").AddComponent<HUDManager>();
            Image Frame(string n)
            {
                var go = new GameObject(n, typeof(RectTransform));
                go.transform.SetParent(hud.transform, false);
                ((RectTransform)go.transform).sizeDelta = new Vector2(60f, 60f);
                return go.AddComponent<Image>();
            }
            hud.itemSlotIconFrames = Enumerable.Range(0, 4).Select(i => Frame("Slot" + i)).ToArray();
            hud.itemOnlySlotIconFrame = Frame("ItemOnlySlot");
            hud.weightCounter = Child("Weight", hud.transform, Vector3.zero).AddComponent<TextMeshProUGUI>();
            hud.weightCounter.font = new TMP_FontAsset { name = "3270-Regular SDF" };
            // ChangeControlTipMultiple writes line i into the i-th of these four and blanks any
            // without a line.
            hud.controlTipLines = Enumerable.Range(0, 4).Select(i => Child("Tip" + i, hud.transform, Vector3.zero).AddComponent<TextMeshProUGUI>()).ToArray();
            return hud;
        }

        // A player standing at `at`, with a body and first-person arms whose right arms end in hand.R.
        private static PlayerControllerB Player(ulong client, Vector3 at)
        {
            var go = new GameObject("Player" + client) { layer = PlayerLayer };
            go.transform.position = at;
            var p = go.AddComponent<PlayerControllerB>();
            p.actualClientId = client;
            p.thisController = go.AddComponent<CharacterController>();
            p.playerBodyAnimator = go.AddComponent<Animator>();
            // Eye height 1.6 above the feet; Aim tilts this camera, and the arms rig under it
            // tilts with it.
            var cam = Child("Camera", go.transform, new Vector3(0f, 1.6f, 0f));
            p.gameplayCamera = cam.AddComponent<Camera>();
            p.thisPlayerModel = Rig("Body", go.transform, new Vector3(0.2f, 1.4f, 0f));
            p.thisPlayerModelArms = Rig("Arms", cam.transform, new Vector3(0.25f, -0.2f, 0.1f));
            // bones[^1] is hand.R, the last bone Rig adds, so held items that follow the holder
            // sit at the arms' hand.
            p.localItemHolder = Child("ItemHolder", p.thisPlayerModelArms.bones[^1], Vector3.zero).transform;
            return p;
        }

        public static SkinnedMeshRenderer Rig(string name, Transform parent, Vector3 shoulderAt)
        {
            var root = Child(name, parent, Vector3.zero);
            // Shoulder at shoulderAt, upper arm 0.1 along x, lower arm 0.3 down, hand 0.25 down:
            // for the arms at (0.25, -0.2, 0.1) the hand ends at (0.35, -0.75, 0.1) from the
            // camera.
            var shoulder = Child("shoulder.R", root.transform, shoulderAt).transform;
            var upper = Child("arm.R_upper", shoulder, new Vector3(0.1f, 0f, 0f)).transform;
            var lower = Child("arm.R_lower", upper, new Vector3(0f, -0.3f, 0f)).transform;
            var hand = Child("hand.R", lower, new Vector3(0f, -0.25f, 0f)).transform;
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.bones = new[] { shoulder, upper, lower, hand };
            return smr;
        }

        /// <summary>Buys the grenade: its prefab from the terminal's buy list, spawned as a delivered
        /// purchase that drops to the floor at `at`.</summary>
        public GrabbableObject Buy(Vector3 at)
        {
            // First throws unless buyableItemsList, which the stub Terminal starts empty, holds an
            // item named "Shockwave grenade" by now.
            Item item = Terminal.buyableItemsList.First(i => i.itemName == "Shockwave grenade");
            GameObject go = Object.Instantiate(item.spawnPrefab, at + Vector3.up, Quaternion.identity, Rounds.spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            // GrabbableObject.Start skips the fall when fallTime is 1 or more, its default. With
            // at = (0, 0, 0) the item starts at y = 1 and drops to y = 0 plus verticalOffset over
            // half a second, as fallTime grows by 2 a second and position follows its square.
            g.fallTime = 0f;
            go.GetComponent<NetworkObject>().Spawn();
            return g;
        }

        /// <summary>The player picks the item up into a slot and holds it.</summary>
        public static void Hold(PlayerControllerB p, GrabbableObject g, int slot = 0)
        {
            // The holding state is set before EquipItem, so an override sees the holder, slot and
            // parent already in place; slot must be 0 to 3.
            g.playerHeldBy = p;
            g.isHeld = true;
            g.isPocketed = false;
            g.parentObject = p.localItemHolder;
            p.ItemSlots[slot] = g;
            p.currentlyHeldObjectServer = g;
            g.NetworkObject.ChangeOwnership(p.actualClientId);
            g.EquipItem();
        }

        public static void Pocket(PlayerControllerB p, GrabbableObject g)
        {
            // Only the pocket flag and the held reference change; the item keeps its slot and
            // parentObject.
            g.isPocketed = true;
            p.currentlyHeldObjectServer = null;
            g.PocketItem();
        }

        public static void Drop(PlayerControllerB p, GrabbableObject g)
        {
            g.DiscardItem();
            // IndexOf gives -1 for an item in no slot, and indexing with it throws, so only items
            // in a slot can be dropped.
            p.ItemSlots[System.Array.IndexOf(p.ItemSlots, g)] = null;
            p.currentlyHeldObjectServer = null;
            g.isHeld = false;
            g.playerHeldBy = null;
            g.parentObject = null;
            // With isHeld false, parentObject null and fallTime reset, rerunning Start works out a
            // new fall from the hand to the box below, which Update then plays.
            g.fallTime = 0f;
            g.Start();
        }

        /// <summary>Installs the model replacement mod's stand-in: a replacement body on the player.</summary>
        public static Transform InstallReplacement(PlayerControllerB p)
        {
            Transform model = Rig("Replacement", p.transform, new Vector3(0.2f, 1.4f, 0f)).transform;
            p.gameObject.AddComponent<ModelReplacement.BodyReplacementBase>().Assign(model);
            return model;
        }

        /// <summary>Installs Rocky's stand-in, standing at `at`.</summary>
        public static Transform InstallRocky(Vector3 at)
        {
            var go = new GameObject("Rocky");
            go.transform.position = at;
            go.AddComponent<RockyCompanion.Rocky>();
            return go.transform;
        }

        /// <summary>Looks down by `pitch` degrees.</summary>
        public static void Aim(PlayerControllerB p, float pitch) =>
            p.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);

        /// <summary>Holds the use button for `frames` frames at 60 a second, then lets go.</summary>
        public static void Throw(GrabbableObject g, int frames)
        {
            // With frames = 30 the button stays down half a second before the release call.
            g.ItemActivate(true, true);
            for (int i = 0; i < frames; i++) Engine.Frame();
            g.ItemActivate(false, false);
        }
    }
}
