/*
 * Makes Eulogy Zero's Lunar replacement personal. The game's own CanReplace check is forced to
 * false. Instead, on the server, a ServerRecord for each chest, shop terminal, supported picker
 * slot and tracked ground pickup rolls once per player master. That roll decides whether the
 * player sees one Lunar candidate, shared by everyone who procs on that source. Views reach
 * players through SendRecordToPlayer into ClientViews, and client-side patches repaint pickup
 * displays. Around UI, ping and inspect reads, those patches briefly swap pickup, terminal or
 * picker state and restore it in finalizers. Grants follow the same records: prefixes push
 * DirectGrantContext and InheritanceStack entries so Inventory grants, created pickups and new
 * droplets inherit a source's decision, and finalizers pop them. FixedUpdate runs periodic server
 * and client sweeps that create missing records and re-apply views, while run, stage and bazaar
 * handling clears the shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace PersonalEulogy
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInIncompatibility("GiGaGon.PersonalizedItemReplacement")]
    [BepInIncompatibility("local.personalizedeulogyredux")]
    [BepInIncompatibility("local.eulogyautopickupqueuecompat")]
    [BepInIncompatibility("local.attributedeulogy")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the BepInEx plugin id and the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes exactly the patches installed under it.
        /// </summary>
        public const string PluginGuid = "local.personaleulogy";
        public const string PluginName = "Personal Eulogy";
        public const string PluginVersion = "0.1.25";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static patch classes log through it with the
        /// null-conditional operator, so a missing instance just drops the message.
        /// </summary>
        private static Plugin Instance;
        private static Harmony HarmonyInstance;
        /// <summary>
        /// Read by RollChance, which multiplies it by a stack count and clamps the product to 0..1,
        /// so the config range only bounds each stack's share, not the total.
        /// </summary>
        private static ConfigEntry<float> ChancePerStack;
        /// <summary>
        /// Gates the per-decision info and warning logs; every reader null-checks the entry before
        /// reading Value.
        /// </summary>
        private static ConfigEntry<bool> LogDecisions;
        /// <summary>
        /// Private generator for rolls and candidate picks, seeded per run in OnRunStart. Because
        /// it is a separate instance, these draws do not advance any generator owned by the run.
        /// EnsureRng seeds it from FallbackSeedCounter when a roll happens before a run has seeded
        /// it.
        /// </summary>
        private static Xoroshiro128Plus PersonalRng;

        /// <summary>
        /// Source kinds stored in ServerKey, ClientKey and the view message; server and client must
        /// use the same numbers, and ApplyClientKey dispatches on them. Zero is not used as a kind.
        /// </summary>
        private const byte KindGround = 1;
        private const byte KindTerminal = 2;
        private const byte KindPicker = 3;
        private const byte KindChest = 4;

        /// <summary>
        /// Wire form of a pickup: type 1 with an ItemIndex, type 2 with an EquipmentIndex, or type
        /// 0 with -1 for no replacement. For example, an item pickup whose ItemIndex is 42 travels
        /// as (1, 42), and ToPickup(1, 42) looks the pickup up again through PickupCatalog.
        /// </summary>
        private readonly struct PickupWireRef
        {
            public readonly byte Type;
            public readonly int CatalogIndex;

            public PickupWireRef(byte type, int catalogIndex)
            {
                Type = type;
                CatalogIndex = catalogIndex;
            }

            /// <summary>
            /// Items are checked before equipment. None, an unknown def, or a def with neither
            /// index all become (0, -1), which the receiver turns back into PickupIndex.none,
            /// meaning show the original.
            /// </summary>
            public static PickupWireRef FromPickup(PickupIndex pickup)
            {
                if (pickup == PickupIndex.none)
                    return new PickupWireRef(0, -1);

                PickupDef def = PickupCatalog.GetPickupDef(pickup);
                if (def == null)
                    return new PickupWireRef(0, -1);
                if (def.itemIndex != ItemIndex.None)
                    return new PickupWireRef(1, (int)def.itemIndex);
                if (def.equipmentIndex != EquipmentIndex.None)
                    return new PickupWireRef(2, (int)def.equipmentIndex);

                return new PickupWireRef(0, -1);
            }

            /// <summary>
            /// Only types 1 and 2 with a non-negative index resolve; anything else, including the
            /// (0, -1) sent when a player did not proc, yields PickupIndex.none.
            /// </summary>
            public static PickupIndex ToPickup(byte type, int catalogIndex)
            {
                if (type == 1 && catalogIndex >= 0)
                    return PickupCatalog.FindPickupIndex((ItemIndex)catalogIndex);
                if (type == 2 && catalogIndex >= 0)
                    return PickupCatalog.FindPickupIndex((EquipmentIndex)catalogIndex);
                return PickupIndex.none;
            }
        }

        /// <summary>
        /// Server-side identity of a record: kind, the Unity instance id of the source component,
        /// and a slot. The slot is the option index for pickers and 0 for every other kind.
        /// Instance ids are local to this process, so this key is never sent; clients use ClientKey
        /// with the network id instead.
        /// </summary>
        private readonly struct ServerKey : IEquatable<ServerKey>
        {
            public readonly byte Kind;
            public readonly int InstanceId;
            public readonly int Slot;

            public ServerKey(byte kind, int instanceId, int slot)
            {
                Kind = kind;
                InstanceId = instanceId;
                Slot = slot;
            }

            public bool Equals(ServerKey other) => Kind == other.Kind && InstanceId == other.InstanceId && Slot == other.Slot;
            public override bool Equals(object obj) => obj is ServerKey k && Equals(k);
            /// <summary>
            /// Multiply-and-XOR mix; overflow wraps silently in the default unchecked context.
            /// Example: Kind 1, InstanceId 10, Slot 0 gives ((397 ^ 10) * 397) ^ 0 = 391 * 397 =
            /// 155227.
            /// </summary>
            public override int GetHashCode() => (((Kind * 397) ^ InstanceId) * 397) ^ Slot;
        }

        /// <summary>
        /// Client-side identity of a received view: kind, the source's network instance id and the
        /// slot. The network id names the same object on every peer, so a message built on the
        /// server finds the object to repaint on the client.
        /// </summary>
        private readonly struct ClientKey : IEquatable<ClientKey>
        {
            public readonly byte Kind;
            public readonly uint NetId;
            public readonly int Slot;

            public ClientKey(byte kind, uint netId, int slot)
            {
                Kind = kind;
                NetId = netId;
                Slot = slot;
            }

            public bool Equals(ClientKey other) => Kind == other.Kind && NetId == other.NetId && Slot == other.Slot;
            public override bool Equals(object obj) => obj is ClientKey k && Equals(k);
            /// <summary>
            /// NetId is cast to int only for hashing; a large value may turn negative there, but
            /// Equals still compares the full uint.
            /// </summary>
            public override int GetHashCode() => (((Kind * 397) ^ (int)NetId) * 397) ^ Slot;
        }

        /// <summary>
        /// One source's personal decision on the server. Original is what the source really offers,
        /// Candidate is the single Lunar shown to every player whose roll procs, and Eligible
        /// decides whether any roll can succeed. A changed Original replaces the whole record
        /// through EnsureRecord, except for the in-place equipment-swap rebase.
        /// </summary>
        private sealed class ServerRecord
        {
            public ServerKey Key;
            public Component Source;
            public byte Kind;
            public int Slot;
            public PickupIndex Original;
            public PickupIndex Candidate;
            public bool Eligible;
            /// <summary>
            /// Keyed by master network id. A present key means that player has already been rolled,
            /// so EnsureAllPlayers rolls each player at most once per record; a missing key
            /// triggers a roll on the next EnsureAllPlayers or GetPlayerView.
            /// </summary>
            public readonly Dictionary<uint, bool> ProcByMaster = new Dictionary<uint, bool>();
            /// <summary>
            /// The wire signature ("type:index") last delivered to each master. Together with
            /// LastSentAtByMaster, it lets SendRecordToPlayer skip an unchanged view sent less than
            /// 3 seconds ago.
            /// </summary>
            public readonly Dictionary<uint, string> SentViewByMaster = new Dictionary<uint, string>();
            public readonly Dictionary<uint, float> LastSentAtByMaster = new Dictionary<uint, float>();
        }

        /// <summary>
        /// Lets pickers that appear together with the same option set share one Lunar per original
        /// option. Signature is the sorted option list from BuildPickerSignature and Center is the
        /// first picker's position. OpenUntil closes the group to new members 1.5 seconds after it
        /// was created.
        /// </summary>
        private sealed class CandidateGroup
        {
            public string Signature;
            public Vector3 Center;
            public float OpenUntil;
            public readonly HashSet<int> PickerInstanceIds = new HashSet<int>();
            /// <summary>
            /// Maps an original option pickup to its shared Lunar candidate, filled lazily by
            /// GetOrCreateGroupedCandidate.
            /// </summary>
            public readonly Dictionary<PickupIndex, PickupIndex> Candidates = new Dictionary<PickupIndex, PickupIndex>();
        }

        /// <summary>
        /// Tracks boss reward drops for a short time, so ground pickups appearing near the boss
        /// group or teleporter get a shared candidate. ClaimedPickupIds stops one pickup from being
        /// claimed twice by the same window.
        /// </summary>
        private sealed class BossRewardWindow
        {
            public int BossGroupInstanceId;
            public float ExpiresAt;
            public readonly List<Vector3> Centers = new List<Vector3>();
            public readonly HashSet<int> ExistingPickupIds = new HashSet<int>();
            public readonly HashSet<int> ClaimedPickupIds = new HashSet<int>();
            /// <summary>
            /// Original pickup to Lunar candidate, so every reward of the same item in one window
            /// gets the same candidate.
            /// </summary>
            public readonly Dictionary<PickupIndex, PickupIndex> SharedCandidates = new Dictionary<PickupIndex, PickupIndex>();
        }

        /// <summary>
        /// A droplet announced by DropletPatch, waiting for the ground pickup it will become.
        /// EnsureGroundRecord matches it by Original, an age of at most 3 seconds of fixed time and
        /// a distance of at most 8 units. It then either clones Source's decisions or, when Source
        /// is null and AllowFresh is set, creates a fresh record.
        /// </summary>
        private sealed class PendingDrop
        {
            public PickupIndex Original;
            public Vector3 Position;
            public ServerRecord Source;
            public bool AllowFresh;
            public float CreatedAt;
        }

        /// <summary>
        /// Tells PlayerDirectGiveItemPatch and GenericPickupCreatePatch which record an ongoing
        /// grant belongs to. A null ExpectedMaster, as pushed for terminal drops, accepts any
        /// player master; otherwise only that master's grants are rewritten.
        /// </summary>
        private sealed class DirectGrantContext
        {
            public readonly ServerRecord Record;
            public readonly CharacterMaster ExpectedMaster;

            public DirectGrantContext(ServerRecord record, CharacterMaster expectedMaster)
            {
                Record = record;
                ExpectedMaster = expectedMaster;
            }
        }

        /// <summary>
        /// All server decisions for the current stage, keyed by ServerKey. It is emptied on run
        /// start, run end, stage start and in every bazaar sweep, since sources and instance ids
        /// from an old stage no longer exist.
        /// </summary>
        private static readonly Dictionary<ServerKey, ServerRecord> ServerRecords = new Dictionary<ServerKey, ServerRecord>();
        /// <summary>
        /// Views received by this peer. A stored PickupIndex.none means the player did not proc and
        /// the original is shown; a missing key means no message has arrived yet.
        /// </summary>
        private static readonly Dictionary<ClientKey, PickupIndex> ClientViews = new Dictionary<ClientKey, PickupIndex>();
        /// <summary>
        /// First option pickup seen for each picker client key, recorded by ApplyPickerClientView
        /// and cleared together with ClientViews.
        /// </summary>
        private static readonly Dictionary<ClientKey, PickupIndex> ClientPickerOriginals = new Dictionary<ClientKey, PickupIndex>();
        /// <summary>
        /// Droplets announced but not yet matched to a spawned ground pickup; entries older than 3
        /// seconds are dropped by CleanupPendingDrops and ignored by FindPendingDrop.
        /// </summary>
        private static readonly List<PendingDrop> PendingDrops = new List<PendingDrop>();
        private static readonly List<BossRewardWindow> BossRewardWindows = new List<BossRewardWindow>();
        /// <summary>
        /// Candidate groups that still accept new pickers, pruned once OpenUntil passes.
        /// PickerCandidateGroupByInstance keeps each picker's group after that, so all of a
        /// picker's slots use the same group.
        /// </summary>
        private static readonly List<CandidateGroup> OpenPickerCandidateGroups = new List<CandidateGroup>();
        private static readonly Dictionary<int, CandidateGroup> PickerCandidateGroupByInstance = new Dictionary<int, CandidateGroup>();
        /// <summary>
        /// The top of InheritanceStack is the record whose decisions droplets inherit while a
        /// chest, terminal or picker handler runs. The top of DirectGrantStack is the record used
        /// to rewrite Inventory grants and to seed pickups created meanwhile. Each prefix that
        /// pushes sets a state flag, so its finalizer pops exactly once even when the original
        /// throws.
        /// </summary>
        private static readonly Stack<ServerRecord> InheritanceStack = new Stack<ServerRecord>();
        private static readonly Stack<DirectGrantContext> DirectGrantStack = new Stack<DirectGrantContext>();

        /// <summary>
        /// Reflection handles resolved once when the class initializes; any of them can be null
        /// when the member is absent, and every user checks before use. ShopTerminalPickupField
        /// tries three member names in order and keeps the first that exists.
        /// </summary>
        private static readonly FieldInfo GenericPickupStateField = AccessTools.Field(typeof(GenericPickupController), "_pickupState");
        private static readonly PropertyInfo GenericPickupProperty = AccessTools.Property(typeof(GenericPickupController), "pickup");
        private static readonly FieldInfo ShopTerminalPickupField =
            AccessTools.Field(typeof(ShopTerminalBehavior), "pickup") ??
            AccessTools.Field(typeof(ShopTerminalBehavior), "_pickup") ??
            AccessTools.Field(typeof(ShopTerminalBehavior), "Networkpickup");
        private static readonly PropertyInfo ShopTerminalPickupProperty = AccessTools.Property(typeof(ShopTerminalBehavior), "pickup");
        private static readonly FieldInfo PickerOptionsField = AccessTools.Field(typeof(PickupPickerController), "options");
        private static readonly PropertyInfo PickerOptionsProperty = AccessTools.Property(typeof(PickupPickerController), "options");

        /// <summary>
        /// Pre-incremented each time a generator is seeded without a run seed, so successive
        /// fallback generators start from different seeds.
        /// </summary>
        private static ulong FallbackSeedCounter = 0xC6A4A7935BD1E995UL;

        /// <summary>
        /// Above zero while a dynamic reward callback or boss reward call is running. DropletPatch
        /// only allows fresh records for droplets without an inheritance source in that state.
        /// Finalizers decrement it with a floor of zero.
        /// </summary>
        private static int DynamicDropContextDepth = 0;
        /// <summary>
        /// Counts nested CreatePickupDroplet calls on this thread so only the outermost call
        /// records a pending drop. Without it, an overload that forwards to another overload would
        /// add two entries for one droplet.
        /// </summary>
        [ThreadStatic] private static int DropletHookDepth = 0;
        /// <summary>
        /// Above zero while a local UI read is wrapped. On a host the getter postfixes only
        /// substitute the personal view while it is positive, so server code reading pickupIndex or
        /// pickup outside such a wrap still sees the real pickup.
        /// </summary>
        [ThreadStatic] private static int LocalPickupUiReadDepth = 0;
        [ThreadStatic] private static int LookingGlassPingNotificationDepth = 0;
        [ThreadStatic] private static PickupIndex LookingGlassPingNotificationOverride;

        /// <summary>
        /// Fixed-time deadlines for the next sweeps; OnStageStart resets both to 0 so the first
        /// FixedUpdate of a stage sweeps at once.
        /// </summary>
        private static float nextServerSweep;
        private static float nextClientSweep;

        /// <summary>
        /// Binds config, registers the view message and the run and stage hooks, then installs the
        /// patches. PatchVanillaEulogy and PatchGenericPickupGrant throw when their targets are
        /// missing, which skips every later patch in the list and only logs the error. The other
        /// installers log a warning and continue.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            HarmonyInstance = new Harmony(PluginGuid);
            // The range limits each stack's share to 0..1; RollChance clamps the total, so for
            // example 25 stacks at 0.05 give 1.25, which is used as 1.0.
            ChancePerStack = Config.Bind(
                "General",
                "Chance per Eulogy Zero stack",
                0.05f,
                new ConfigDescription(
                    "Personal replacement chance contributed by each Eulogy Zero stack. 0.05 = 5%, 0.10 = 10%. Final chance is capped at 100%.",
                    new AcceptableValueRange<float>(0f, 1f)));
            LogDecisions = Config.Bind(
                "Debug",
                "Log personalized decisions",
                false,
                "Logs personalized Eulogy decisions. This can be noisy and is intended only for testing.");

            // Registered before any record can be sent, so SendRecordToPlayer can deliver
            // ViewSyncMessage to remote clients.
            NetworkingAPI.RegisterMessageType<ViewSyncMessage>();
            // These three handlers are removed again in OnDestroy.
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onStageStartGlobal += OnStageStart;

            try
            {
                PatchVanillaEulogy();
                PatchEulogyRenameLocalization();
                PatchGenericPickupGrant();
                PatchGenericPickupUi();
                PatchGenericPickupViewGetters();
                PatchGenericPickupInteractionBehavior();
                PatchGenericPickupSpawnInitialization();
                PatchGenericPickupCreation();
                PatchWorldInspectInfo();
                PatchPingUi();
                PatchPickerSelection();
                PatchPickerDisplay();
                PatchTerminalLifecycle();
                PatchInheritanceSources();
                PatchDropletCreation();
                PatchDynamicVanillaSources();
                PatchMonsterItemGrants();
                PatchPlayerDirectItemGrants();
                Logger.LogInfo("Personal Eulogy loaded.");
                Logger.LogInfo("Player-facing Eulogy results are personalized; one Lunar candidate is shared by all players who proc on the same source.");
                Logger.LogInfo("All players should run this mod. Vanilla team-wide player-facing Eulogy replacement is disabled.");
                Logger.LogInfo("Chance per stack: " + (ChancePerStack.Value * 100f).ToString("0.##") + "%.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Personal Eulogy initialization failed:\n" + ex);
            }
        }

        /// <summary>
        /// These optional compatibility patches run here instead of in Awake, later in the plugin's
        /// lifetime. Each returns quietly when its optional type is absent and only warns on
        /// failure.
        /// </summary>
        private void Start()
        {
            PatchAutoItemPickupCompatibility();
            PatchLookingGlassPingCompatibility();
        }

        /// <summary>
        /// Tears down in reverse: hooks off, every patch installed under PluginGuid removed, then
        /// all shared state cleared.
        /// </summary>
        private void OnDestroy()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Stage.onStageStartGlobal -= OnStageStart;
            HarmonyInstance?.UnpatchSelf();
            ClearState();
            Instance = null;
        }

        /// <summary>
        /// Clears stale records, then seeds PersonalRng from the run seed XORed with a fixed
        /// constant. If reading the seed throws, a fallback seed from FallbackSeedCounter is used
        /// instead.
        /// </summary>
        private static void OnRunStart(Run run)
        {
            ClearState();
            try { PersonalRng = new Xoroshiro128Plus(run.seed ^ 0x9E3779B97F4A7C15UL); }
            catch { PersonalRng = new Xoroshiro128Plus(++FallbackSeedCounter); }
        }

        /// <summary>
        /// Nulling the generator makes the next run seed a fresh one; a roll between runs would go
        /// through EnsureRng's fallback seeding.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            ClearState();
            PersonalRng = null;
        }

        /// <summary>
        /// Same reset as ClearState plus the sweep deadlines. Records, views and candidate groups
        /// from the previous stage refer to objects that are gone.
        /// </summary>
        private static void OnStageStart(Stage stage)
        {
            ServerRecords.Clear();
            ClientViews.Clear();
            ClientPickerOriginals.Clear();
            PendingDrops.Clear();
            BossRewardWindows.Clear();
            OpenPickerCandidateGroups.Clear();
            PickerCandidateGroupByInstance.Clear();
            InheritanceStack.Clear();
            DirectGrantStack.Clear();
            DynamicDropContextDepth = 0;
            DropletHookDepth = 0;
            LookingGlassPingNotificationDepth = 0;
            LookingGlassPingNotificationOverride = PickupIndex.none;
            nextServerSweep = 0f;
            nextClientSweep = 0f;
        }

        /// <summary>
        /// Empties every collection and resets the depth counters and notification override; it
        /// leaves PersonalRng and the sweep deadlines as they are.
        /// </summary>
        private static void ClearState()
        {
            ServerRecords.Clear();
            ClientViews.Clear();
            ClientPickerOriginals.Clear();
            PendingDrops.Clear();
            BossRewardWindows.Clear();
            OpenPickerCandidateGroups.Clear();
            PickerCandidateGroupByInstance.Clear();
            InheritanceStack.Clear();
            DirectGrantStack.Clear();
            DynamicDropContextDepth = 0;
            DropletHookDepth = 0;
            LookingGlassPingNotificationDepth = 0;
            LookingGlassPingNotificationOverride = PickupIndex.none;
        }

        /// <summary>
        /// Finds Language methods named GetString or GetLocalizedStringByToken that take one string
        /// and return a string, and postfixes each so the Eulogy Zero name token resolves to a
        /// different name. When none exist it only warns and the item keeps its name.
        /// </summary>
        private void PatchEulogyRenameLocalization()
        {
            MethodInfo[] methods = typeof(Language)
                .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m =>
                {
                    if (m.ReturnType != typeof(string))
                        return false;
                    ParameterInfo[] ps = m.GetParameters();
                    return ps.Length == 1 && ps[0].ParameterType == typeof(string) &&
                           (m.Name == "GetString" || m.Name == "GetLocalizedStringByToken");
                })
                .ToArray();

            if (methods.Length == 0)
            {
                Logger.LogWarning("Could not find a Language token lookup method; Eulogy Zero will keep its original display name.");
                return;
            }

            var postfix = new HarmonyMethod(typeof(EulogyNamePatch), nameof(EulogyNamePatch.Postfix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, postfix: postfix);
        }

        /// <summary>
        /// A host runs both sweeps. The server sweep runs every 0.30 s of fixed time, keeps records
        /// and sends views; the client sweep runs every 0.25 s and re-applies received views. A
        /// peer without a local user skips the client sweep.
        /// </summary>
        private void FixedUpdate()
        {
            if (Run.instance == null)
                return;
            if (NetworkServer.active && Time.fixedTime >= nextServerSweep)
            {
                nextServerSweep = Time.fixedTime + 0.30f;
                ServerSweep();
            }
            if (LocalUserManager.GetFirstLocalUser() != null && Time.fixedTime >= nextClientSweep)
            {
                nextClientSweep = Time.fixedTime + 0.25f;
                ClientSweep();
            }
        }

        // ------------------------------------------------------------------
        // Patch installation
        // ------------------------------------------------------------------

        private void PatchVanillaEulogy()
        {
            // Looks up RandomlyLunarUtils by name and prefixes every bool-returning CanReplace
            // overload. A missing type or method throws, which ends Awake's patch list early.
            Type lunarUtils = typeof(Inventory).Assembly.GetType("RoR2.Items.RandomlyLunarUtils");
            if (lunarUtils == null) throw new TypeLoadException("RoR2.Items.RandomlyLunarUtils was not found.");

            MethodInfo[] methods = lunarUtils.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "CanReplace" && m.ReturnType == typeof(bool)).ToArray();
            if (methods.Length == 0) throw new MissingMethodException(lunarUtils.FullName, "CanReplace");

            var prefix = new HarmonyMethod(typeof(VanillaCanReplacePatch), nameof(VanillaCanReplacePatch.Prefix));
            foreach (MethodInfo mi in methods) HarmonyInstance.Patch(mi, prefix: prefix);
        }

        /// <summary>
        /// Only the AttemptGrant overload taking a single CharacterBody is patched, and a missing
        /// one throws. The prefix and finalizer pair swaps the pickup for the duration of the grant
        /// and then restores or rebases it.
        /// </summary>
        private void PatchGenericPickupGrant()
        {
            MethodInfo[] methods = typeof(GenericPickupController).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m =>
                {
                    ParameterInfo[] ps = m.GetParameters();
                    return m.Name == "AttemptGrant" && ps.Length == 1 && ps[0].ParameterType == typeof(CharacterBody);
                })
                .ToArray();
            if (methods.Length == 0) throw new MissingMethodException(typeof(GenericPickupController).FullName, "AttemptGrant(CharacterBody)");

            var prefix = new HarmonyMethod(typeof(GenericGrantPatch), nameof(GenericGrantPatch.Prefix));
            var finalizer = new HarmonyMethod(typeof(GenericGrantPatch), nameof(GenericGrantPatch.Finalizer));
            foreach (MethodInfo mi in methods) HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// GetDisplayName and GetContextString both run with the pickup's state swapped to the
        /// local view and restored by the finalizer, so the prompt text names what this player
        /// sees. Each missing name only warns.
        /// </summary>
        private void PatchGenericPickupUi()
        {
            var prefix = new HarmonyMethod(typeof(GenericPickupUiPatch), nameof(GenericPickupUiPatch.Prefix));
            var finalizer = new HarmonyMethod(typeof(GenericPickupUiPatch), nameof(GenericPickupUiPatch.Finalizer));

            foreach (string methodName in new[] { "GetDisplayName", "GetContextString" })
            {
                MethodInfo[] methods = typeof(GenericPickupController).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == methodName && m.ReturnType == typeof(string))
                    .ToArray();
                if (methods.Length == 0)
                {
                    Logger.LogWarning("GenericPickupController." + methodName + " was not found; personalized pickup UI text may show the underlying item.");
                    continue;
                }
                foreach (MethodInfo mi in methods) HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
            }
        }

        /// <summary>
        /// Postfixes the pickupIndex getter so readers outside the patched UI methods can see the
        /// personal view. The pickup getter is patched only when it returns UniquePickup, because
        /// that postfix assigns a UniquePickup result.
        /// </summary>
        private void PatchGenericPickupViewGetters()
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(GenericPickupController), "pickupIndex");
            if (getter != null)
            {
                HarmonyInstance.Patch(getter, postfix: new HarmonyMethod(typeof(GenericPickupIndexGetterPatch), nameof(GenericPickupIndexGetterPatch.Postfix)));
            }
            else
            {
                Logger.LogWarning("GenericPickupController.pickupIndex getter was not found; some ping/UI mods may show the underlying item.");
            }

            MethodInfo pickupGetter = AccessTools.PropertyGetter(typeof(GenericPickupController), "pickup");
            if (pickupGetter != null && pickupGetter.ReturnType == typeof(UniquePickup))
            {
                HarmonyInstance.Patch(pickupGetter, postfix: new HarmonyMethod(typeof(GenericPickupGetterPatch), nameof(GenericPickupGetterPatch.Postfix)));
            }
        }

        /// <summary>
        /// DeclaredOnly limits the search to GenericPickupController's own parameterless Start and
        /// OnStartServer. The postfix creates the ground record as soon as the pickup exists,
        /// before the next server sweep.
        /// </summary>
        private void PatchGenericPickupSpawnInitialization()
        {
            MethodInfo[] methods = typeof(GenericPickupController)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => (m.Name == "OnStartServer" || m.Name == "Start") && m.GetParameters().Length == 0)
                .ToArray();

            if (methods.Length == 0)
            {
                Logger.LogWarning("GenericPickupController Start/OnStartServer was not found; fresh printer/chest drops may briefly show the underlying pickup.");
                return;
            }

            var postfix = new HarmonyMethod(typeof(GroundPickupSpawnPatch), nameof(GroundPickupSpawnPatch.Postfix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, postfix: postfix);
        }

        /// <summary>
        /// Every static CreatePickup returning a controller gets a postfix that copies the open
        /// direct-grant record onto pickups created while that context is active.
        /// </summary>
        private void PatchGenericPickupCreation()
        {
            MethodInfo[] methods = typeof(GenericPickupController)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "CreatePickup" && m.ReturnType == typeof(GenericPickupController))
                .ToArray();

            if (methods.Length == 0)
            {
                Logger.LogWarning("GenericPickupController.CreatePickup was not found; picker rewards created directly may lose their personalized source record.");
                return;
            }

            var postfix = new HarmonyMethod(typeof(GenericPickupCreatePatch), nameof(GenericPickupCreatePatch.Postfix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, postfix: postfix);
        }

        /// <summary>
        /// Searches the game assembly for concrete Component types implementing
        /// IInspectInfoProvider and patches their parameterless, non-void GetInfo methods,
        /// including explicit interface implementations whose names end in ".GetInfo". When some
        /// types fail to load, the ones that loaded are still scanned; any other failure only
        /// warns.
        /// </summary>
        private void PatchWorldInspectInfo()
        {
            try
            {
                Type providerInterface = AccessTools.TypeByName("RoR2.IInspectInfoProvider");
                if (providerInterface == null)
                {
                    Logger.LogWarning("IInspectInfoProvider was not found; hold-TAB world inspection may show underlying pickups.");
                    return;
                }

                Type[] assemblyTypes;
                try { assemblyTypes = typeof(GenericPickupController).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { assemblyTypes = rtle.Types.Where(t => t != null).ToArray(); }

                MethodInfo[] methods = assemblyTypes
                    .Where(t => t != null && !t.IsAbstract && providerInterface.IsAssignableFrom(t) && typeof(Component).IsAssignableFrom(t))
                    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    .Where(m => !m.IsAbstract && m.GetParameters().Length == 0 &&
                                (m.Name == "GetInfo" || m.Name.EndsWith(".GetInfo", StringComparison.Ordinal)) &&
                                m.ReturnType != typeof(void))
                    .Distinct().ToArray();

                HarmonyMethod prefix = new HarmonyMethod(typeof(WorldInspectInfoPatch), nameof(WorldInspectInfoPatch.Prefix));
                HarmonyMethod finalizer = new HarmonyMethod(typeof(WorldInspectInfoPatch), nameof(WorldInspectInfoPatch.Finalizer));
                foreach (MethodInfo mi in methods)
                    HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);

                Logger.LogInfo("Patched " + methods.Length + " world inspect provider(s) for personalized hold-TAB descriptions.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not patch hold-TAB world inspection: " + ex.Message);
            }
        }

        /// <summary>
        /// PingIndicator.RebuildPing and PingerController's SetCurrentPing and RebuildPing each run
        /// with the ping target's pickup or terminal swapped to the local view. Missing
        /// PingerController methods are skipped without a warning.
        /// </summary>
        private void PatchPingUi()
        {
            MethodInfo[] pingIndicatorMethods = typeof(PingIndicator)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "RebuildPing")
                .ToArray();
            if (pingIndicatorMethods.Length == 0)
            {
                Logger.LogWarning("PingIndicator.RebuildPing was not found; personalized ping text/chat may show the underlying item.");
            }
            else
            {
                var prefix = new HarmonyMethod(typeof(PingIndicatorUiPatch), nameof(PingIndicatorUiPatch.Prefix));
                var finalizer = new HarmonyMethod(typeof(PingIndicatorUiPatch), nameof(PingIndicatorUiPatch.Finalizer));
                foreach (MethodInfo mi in pingIndicatorMethods)
                    HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
            }

            MethodInfo[] methods = typeof(PingerController)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "SetCurrentPing" || m.Name == "RebuildPing")
                .ToArray();
            if (methods.Length == 0)
            {
                return;
            }

            var pingPrefix = new HarmonyMethod(typeof(PingUiPatch), nameof(PingUiPatch.Prefix));
            var pingFinalizer = new HarmonyMethod(typeof(PingUiPatch), nameof(PingUiPatch.Finalizer));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: pingPrefix, finalizer: pingFinalizer);
        }

        /// <summary>
        /// The OnTriggerStay(Collider) prefix stops contact collection for a player who sees a
        /// Lunar, and the GetInteractability(Interactor) postfix keeps such a pickup manually
        /// usable. Each missing target only warns.
        /// </summary>
        private void PatchGenericPickupInteractionBehavior()
        {
            MethodInfo[] triggerMethods = typeof(GenericPickupController)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "OnTriggerStay" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Collider))
                .ToArray();
            foreach (MethodInfo mi in triggerMethods)
                HarmonyInstance.Patch(mi, prefix: new HarmonyMethod(typeof(PickupTriggerPatch), nameof(PickupTriggerPatch.Prefix)));

            MethodInfo[] interactabilityMethods = typeof(GenericPickupController)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "GetInteractability"
                            && m.ReturnType == typeof(Interactability)
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType == typeof(Interactor))
                .ToArray();
            foreach (MethodInfo mi in interactabilityMethods)
                HarmonyInstance.Patch(mi, postfix: new HarmonyMethod(typeof(PickupInteractabilityPatch), nameof(PickupInteractabilityPatch.Postfix)));

            if (triggerMethods.Length == 0) Logger.LogWarning("GenericPickupController.OnTriggerStay was not found; personalized Lunar pickups may still auto-collect on contact.");
            if (interactabilityMethods.Length == 0) Logger.LogWarning("GenericPickupController.GetInteractability was not found; personalized Lunar pickups may not be manually interactable.");
        }

        /// <summary>
        /// Scans every loaded assembly for the optional auto-pickup mod's type and prefixes its
        /// static GrantItem(GenericPickupController, CharacterMaster), so a personal Lunar can be
        /// handed to another player. If the type is absent it returns silently; if only the method
        /// is absent it warns.
        /// </summary>
        private void PatchAutoItemPickupCompatibility()
        {
            try
            {
                Type autoItemPickup = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("AutoItemPickup.AutoItemPickup", false))
                    .FirstOrDefault(t => t != null);
                if (autoItemPickup == null) return;
                MethodInfo target = autoItemPickup.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "GrantItem") return false;
                        ParameterInfo[] p = m.GetParameters();
                        return p.Length == 2 && p[0].ParameterType == typeof(GenericPickupController) && p[1].ParameterType == typeof(CharacterMaster);
                    });
                if (target == null)
                {
                    Logger.LogWarning("AutoItemPickup was found, but its GrantItem(GenericPickupController, CharacterMaster) method was not. Personalized Lunars may be swept at stage end.");
                    return;
                }
                var prefix = new HarmonyMethod(typeof(AutoItemPickupGrantPatch), nameof(AutoItemPickupGrantPatch.Prefix));
                HarmonyInstance.Patch(target, prefix: prefix);
                Logger.LogInfo("AutoItemPickup compatibility active: personalized Lunars are reassigned to another player who sees the original item when possible.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not patch optional AutoItemPickup compatibility: " + ex.Message);
            }
        }

        /// <summary>
        /// Proceeds only when the optional item-stats mod's ItemStats type is loaded. It prefixes
        /// PushPickupNotification so that mod's ping notifications carry the local view, and it
        /// guards PutLastNotificationFirst so the original runs only for a master this peer has
        /// authority over.
        /// </summary>
        private void PatchLookingGlassPingCompatibility()
        {
            try
            {
                Type lookingGlassStats = AccessTools.TypeByName("LookingGlass.ItemStatsNameSpace.ItemStats");
                if (lookingGlassStats == null)
                    return;

                // The exact four-parameter overload is tried first. Otherwise any
                // PushPickupNotification whose first two parameters are CharacterMaster and
                // PickupIndex is used, since the prefix reads them as __0 and __1.
                MethodInfo notification = typeof(CharacterMasterNotificationQueue).GetMethod(
                    "PushPickupNotification",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(CharacterMaster), typeof(PickupIndex), typeof(bool), typeof(int) },
                    null);

                if (notification == null)
                {
                    notification = typeof(CharacterMasterNotificationQueue)
                        .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m =>
                        {
                            if (m.Name != "PushPickupNotification")
                                return false;
                            ParameterInfo[] ps = m.GetParameters();
                            return ps.Length >= 2
                                && ps[0].ParameterType == typeof(CharacterMaster)
                                && ps[1].ParameterType == typeof(PickupIndex);
                        });
                }

                if (notification != null)
                {
                    HarmonyInstance.Patch(notification,
                        prefix: new HarmonyMethod(typeof(LookingGlassNotificationPatch), nameof(LookingGlassNotificationPatch.Prefix)));
                    Logger.LogInfo("LookingGlass compatibility active: world-item descriptions resolve the current personalized ping target at notification time.");
                }
                else
                {
                    Logger.LogWarning("LookingGlass was found, but CharacterMasterNotificationQueue.PushPickupNotification could not be patched. World-item descriptions may still show the original pickup.");
                }

                // Any PutLastNotificationFirst taking a CharacterMaster gets the authority guard;
                // when none exists, nothing is logged.
                MethodInfo reorder = lookingGlassStats
                    .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "PutLastNotificationFirst"
                        && m.GetParameters().Any(p => p.ParameterType == typeof(CharacterMaster)));
                if (reorder != null)
                {
                    HarmonyInstance.Patch(reorder,
                        prefix: new HarmonyMethod(typeof(LookingGlassNotificationReorderGuardPatch), nameof(LookingGlassNotificationReorderGuardPatch.Prefix)));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not patch optional LookingGlass ping compatibility: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers HandlePickupSelected and falls back to SubmitChoice, matching names
        /// case-insensitively. Each match needs an int parameter, which the prefix reads as the
        /// chosen option index.
        /// </summary>
        private void PatchPickerSelection()
        {
            MethodInfo[] methods = typeof(PickupPickerController)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => string.Equals(m.Name, "HandlePickupSelected", StringComparison.OrdinalIgnoreCase) &&
                            m.GetParameters().Any(p => p.ParameterType == typeof(int)))
                .Distinct()
                .ToArray();
            if (methods.Length == 0)
            {
                methods = typeof(PickupPickerController)
                    .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Where(m => string.Equals(m.Name, "SubmitChoice", StringComparison.OrdinalIgnoreCase) &&
                                m.GetParameters().Any(p => p.ParameterType == typeof(int)))
                    .Distinct()
                    .ToArray();
            }
            if (methods.Length == 0)
            {
                Logger.LogWarning("No PickupPickerController selection method was found; personalized Void/Blessing potentials may display correctly but grant the original pickup.");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(typeof(PickerGrantPatch), nameof(PickerGrantPatch.Prefix));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(PickerGrantPatch), nameof(PickerGrantPatch.Finalizer));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// OnDisplayBegin runs with the picker's options rewritten to the local views, and the
        /// finalizer restores them.
        /// </summary>
        private void PatchPickerDisplay()
        {
            MethodInfo[] methods = typeof(PickupPickerController)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => string.Equals(m.Name, "OnDisplayBegin", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (methods.Length == 0)
            {
                Logger.LogWarning("PickupPickerController.OnDisplayBegin was not found; picker displays may show original options.");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(typeof(PickerDisplayPatch), nameof(PickerDisplayPatch.Prefix));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(PickerDisplayPatch), nameof(PickerDisplayPatch.Finalizer));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// The SetNoPickup postfix drops the terminal's server record and clears its client view
        /// and display.
        /// </summary>
        private void PatchTerminalLifecycle()
        {
            MethodInfo[] methods = typeof(ShopTerminalBehavior)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "SetNoPickup")
                .ToArray();
            if (methods.Length == 0)
            {
                Logger.LogWarning("ShopTerminalBehavior.SetNoPickup was not found; spent multishop displays may retain a personalized model.");
                return;
            }
            var postfix = new HarmonyMethod(typeof(TerminalNoPickupPatch), nameof(TerminalNoPickupPatch.Postfix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, postfix: postfix);
        }

        /// <summary>
        /// Chest ItemDrop and terminal DropPickup push their record while they run, so droplets
        /// they create inherit that record's decisions.
        /// </summary>
        private void PatchInheritanceSources()
        {
            PatchNamedMethods(typeof(ChestBehavior), "ItemDrop", typeof(ChestDropPatch));
            PatchNamedMethods(typeof(ShopTerminalBehavior), "DropPickup", typeof(TerminalDropPatch));
        }

        /// <summary>
        /// Accepts any CreatePickupDroplet overload with both a pickup-bearing parameter
        /// (CreatePickupInfo, PickupIndex or UniquePickup) and a Vector3, the two values
        /// DropletPatch reads.
        /// </summary>
        private void PatchDropletCreation()
        {
            MethodInfo[] methods = typeof(PickupDropletController)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m =>
                {
                    if (m.Name != "CreatePickupDroplet")
                        return false;

                    ParameterInfo[] ps = m.GetParameters();
                    bool hasInfo = ps.Any(p => p.ParameterType == typeof(GenericPickupController.CreatePickupInfo) ||
                                               p.ParameterType == typeof(PickupIndex) ||
                                               p.ParameterType == typeof(UniquePickup));
                    bool hasPos = ps.Any(p => p.ParameterType == typeof(Vector3));
                    return hasInfo && hasPos;
                })
                .ToArray();

            if (methods.Length == 0)
            {
                Logger.LogWarning("No supported PickupDropletController.CreatePickupDroplet overload was found; terminal/chest/teleporter inheritance may miss some drops.");
                return;
            }

            var prefix = new HarmonyMethod(typeof(DropletPatch), nameof(DropletPatch.Prefix));
            var finalizer = new HarmonyMethod(typeof(DropletPatch), nameof(DropletPatch.Finalizer));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
            Logger.LogInfo("Patched " + methods.Length + " CreatePickupDroplet overload(s) for source inheritance.");
        }

        private void PatchDynamicVanillaSources()
        {
            // Wrap these server callbacks in a temporary context so the droplets they
            // create receive fresh personalized records.
            PatchDynamicMethods(typeof(ShrineChanceBehavior), "AddShrineStack", "Shrine of Chance");
            PatchDynamicMethods(typeof(RoR2.Artifacts.SacrificeArtifactManager), "OnServerCharacterDeath", "Artifact of Sacrifice");
            PatchDynamicMethods(typeof(EquipmentSlot), "FireBossHunter", "Trophy Hunter's Tricorn");
            // Boss rewards use their own patch, which also opens a BossRewardWindow before
            // entering the dynamic context. A missing DropRewards only warns.
            MethodInfo[] bossRewardMethods = typeof(BossGroup)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => m.Name == "DropRewards")
                .ToArray();
            if (bossRewardMethods.Length == 0)
            {
                Logger.LogWarning("Could not find BossGroup.DropRewards; teleporter boss rewards may not be personalized.");
                return;
            }

            HarmonyMethod bossPrefix = new HarmonyMethod(typeof(TeleporterBossDropPatch), nameof(TeleporterBossDropPatch.Prefix));
            HarmonyMethod bossFinalizer = new HarmonyMethod(typeof(TeleporterBossDropPatch), nameof(TeleporterBossDropPatch.Finalizer));
            foreach (MethodInfo mi in bossRewardMethods)
                HarmonyInstance.Patch(mi, prefix: bossPrefix, finalizer: bossFinalizer);
        }

        /// <summary>
        /// Patches every overload of the named method, static or instance, with the counter-only
        /// DynamicVanillaDropPatch; label appears only in the warning.
        /// </summary>
        private void PatchDynamicMethods(Type type, string methodName, string label)
        {
            MethodInfo[] methods = type
                .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == methodName)
                .ToArray();

            if (methods.Length == 0)
            {
                Logger.LogWarning("Could not find " + type.Name + "." + methodName + "; " + label + " may not be personalized.");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(typeof(DynamicVanillaDropPatch), nameof(DynamicVanillaDropPatch.Prefix));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(DynamicVanillaDropPatch), nameof(DynamicVanillaDropPatch.Finalizer));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// GiveItemPermanent overloads with an ItemIndex parameter get the monster prefix, which
        /// leaves player masters alone. PlayerDirectGiveItemPatch is installed on the same methods
        /// and leaves non-player masters alone, so at most one of them rewrites a given call.
        /// </summary>
        private void PatchMonsterItemGrants()
        {
            MethodInfo[] methods = typeof(Inventory)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "GiveItemPermanent" && m.GetParameters().Any(p => p.ParameterType == typeof(ItemIndex)))
                .ToArray();
            if (methods.Length == 0)
            {
                Logger.LogWarning("Inventory.GiveItemPermanent(ItemIndex, ...) was not found; monster-inventory Eulogy behavior will remain disabled in this build.");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(typeof(MonsterGiveItemPatch), nameof(MonsterGiveItemPatch.Prefix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix);
        }

        private void PatchPlayerDirectItemGrants()
        {
            // Grants are only rewritten while a direct-grant context is active;
            // ordinary acquisition outside that scope is untouched.
            MethodInfo[] methods = typeof(Inventory)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => (m.Name == "GiveItem" || m.Name == "GiveItemPermanent")
                    && m.GetParameters().Any(p => p.ParameterType == typeof(ItemIndex)))
                .Distinct()
                .ToArray();
            if (methods.Length == 0)
            {
                Logger.LogWarning("No Inventory.GiveItem/GiveItemPermanent(ItemIndex, ...) methods were found; direct picker/printer grants may still give the original item.");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(typeof(PlayerDirectGiveItemPatch), nameof(PlayerDirectGiveItemPatch.Prefix));
            foreach (MethodInfo mi in methods)
                HarmonyInstance.Patch(mi, prefix: prefix);
            Logger.LogInfo("Patched " + methods.Length + " Inventory direct-item grant overload(s) for scoped personalized grants.");
        }

        /// <summary>
        /// The patch type must declare methods named Prefix and Finalizer. They are found by name,
        /// so private static methods in private classes work.
        /// </summary>
        private void PatchNamedMethods(Type targetType, string methodName, Type patchType)
        {
            MethodInfo[] methods = targetType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == methodName)
                .ToArray();
            if (methods.Length == 0)
            {
                Logger.LogWarning(targetType.Name + "." + methodName + " was not found.");
                return;
            }
            HarmonyMethod prefix = new HarmonyMethod(patchType, "Prefix");
            HarmonyMethod finalizer = new HarmonyMethod(patchType, "Finalizer");
            foreach (MethodInfo mi in methods) HarmonyInstance.Patch(mi, prefix: prefix, finalizer: finalizer);
        }

        // ------------------------------------------------------------------
        // Ground pickup helpers
        // ------------------------------------------------------------------

        private static CharacterMaster FindAutoPickupAlternate(GenericPickupController pickup, CharacterMaster rejectedMaster)
        {
            // Picks another connected player whose server view of this pickup is not Lunar.
            // Eligible players are walked in player order, starting after the rejected master and
            // wrapping around. For example, with players A, B, C, B rejected, and A and C
            // eligible, C is returned. If the rejected master is not in the list or is the only
            // player, the first eligible master is returned; if nobody is eligible, the result is
            // null.
            if (pickup == null)
                return null;

            List<CharacterMaster> eligible = new List<CharacterMaster>();
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                if (master == null || master == rejectedMaster || master.inventory == null)
                    continue;
                if (pcmc.networkUser == null)
                    continue;
                // ServerPlayerSeesLunar can roll this master for the first time through
                // GetPlayerView.
                if (!ServerPlayerSeesLunar(pickup, master))
                    eligible.Add(master);
            }
            if (eligible.Count == 0)
                return null;

            List<CharacterMaster> playerOrder = new List<CharacterMaster>();
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc != null && pcmc.master != null && pcmc.networkUser != null)
                    playerOrder.Add(pcmc.master);
            }

            int rejectedPosition = playerOrder.IndexOf(rejectedMaster);
            if (rejectedPosition >= 0 && playerOrder.Count > 1)
            {
                for (int step = 1; step < playerOrder.Count; step++)
                {
                    CharacterMaster next = playerOrder[(rejectedPosition + step) % playerOrder.Count];
                    if (eligible.Contains(next))
                        return next;
                }
            }
            return eligible[0];
        }

        private static GenericPickupController FindPingPickup(PingerController controller, object[] args)
        {
            try
            {
                if (args != null)
                {
                    foreach (object arg in args)
                    {
                        if (arg == null)
                            continue;
                        Type argType = arg.GetType();
                        if (argType.Name != "PingInfo")
                            continue;

                        GameObject target = null;
                        FieldInfo targetField = AccessTools.Field(argType, "targetGameObject");
                        PropertyInfo targetProperty = AccessTools.Property(argType, "targetGameObject");
                        if (targetField != null)
                            target = targetField.GetValue(arg) as GameObject;
                        else if (targetProperty != null && targetProperty.CanRead)
                            target = targetProperty.GetValue(arg, null) as GameObject;

                        if (target == null)
                        {
                            object identityObject = null;
                            FieldInfo identityField = AccessTools.Field(argType, "targetNetworkIdentity");
                            PropertyInfo identityProperty = AccessTools.Property(argType, "targetNetworkIdentity");
                            if (identityField != null)
                                identityObject = identityField.GetValue(arg);
                            else if (identityProperty != null && identityProperty.CanRead)
                                identityObject = identityProperty.GetValue(arg, null);
                            NetworkIdentity identity = identityObject as NetworkIdentity;
                            if (identity != null)
                                target = identity.gameObject;
                        }

                        if (target != null)
                        {
                            GenericPickupController found = target.GetComponent<GenericPickupController>();
                            if (found == null)
                                found = target.GetComponentInChildren<GenericPickupController>();
                            if (found != null)
                                return found;
                        }
                    }
                }

                if (controller != null)
                {
                    FieldInfo indicatorField = AccessTools.Field(typeof(PingerController), "pingIndicator");
                    PropertyInfo indicatorProperty = AccessTools.Property(typeof(PingerController), "pingIndicator");
                    PingIndicator indicator = indicatorField != null ? indicatorField.GetValue(controller) as PingIndicator
                        : indicatorProperty != null && indicatorProperty.CanRead ? indicatorProperty.GetValue(controller, null) as PingIndicator
                        : null;
                    GameObject pingTarget = indicator != null ? indicator.pingTarget : null;
                    if (pingTarget != null)
                    {
                        GenericPickupController found = pingTarget.GetComponent<GenericPickupController>();
                        if (found == null)
                            found = pingTarget.GetComponentInChildren<GenericPickupController>();
                        return found;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Server only: finds or creates the ground record, then returns this master's view. A
        /// pickup without a record, because it is excluded, ineligible or untracked, yields
        /// PickupIndex.none.
        /// </summary>
        private static PickupIndex GetServerGroundView(GenericPickupController pickup, CharacterMaster master)
        {
            if (!NetworkServer.active || pickup == null || master == null)
                return PickupIndex.none;
            ServerRecord record = GetServerRecord(pickup, KindGround, 0) ?? EnsureGroundRecord(pickup);
            return record != null ? GetPlayerView(record, master) : PickupIndex.none;
        }

        /// <summary>
        /// Originals are never Lunar because IsEligibleForReplacement rejects them, so a Lunar view
        /// here means this master procced on the pickup.
        /// </summary>
        private static bool ServerPlayerSeesLunar(GenericPickupController pickup, CharacterMaster master)
        {
            PickupIndex view = GetServerGroundView(pickup, master);
            PickupDef def = view != PickupIndex.none ? PickupCatalog.GetPickupDef(view) : null;
            return def != null && def.isLunar;
        }

        /// <summary>
        /// Client counterpart, based only on the received view, so it is false until a view message
        /// for this pickup arrives.
        /// </summary>
        private static bool LocalPlayerSeesLunar(GenericPickupController pickup)
        {
            PickupIndex view = GetLocalGroundReplacement(pickup);
            PickupDef def = view != PickupIndex.none ? PickupCatalog.GetPickupDef(view) : null;
            return def != null && def.isLunar;
        }

        /// <summary>
        /// After an equipment grant, the pickup holds a different pickup, so the record is reset
        /// onto it with Eligible false. Each player is marked as not procced and sent the new view
        /// at once; the cleared send history keeps the 3-second throttle from suppressing that
        /// send. The record keeps its key, so later lookups still find it.
        /// </summary>
        private static void RebaseGroundRecordAfterEquipmentSwap(GenericPickupController pickup, PickupIndex actualPickup)
        {
            if (!NetworkServer.active || pickup == null || actualPickup == PickupIndex.none)
                return;
            ServerRecord record = GetServerRecord(pickup, KindGround, 0);
            if (record == null)
                return;

            record.Original = actualPickup;
            record.Candidate = PickupIndex.none;
            record.Eligible = false;
            record.ProcByMaster.Clear();
            record.SentViewByMaster.Clear();
            record.LastSentAtByMaster.Clear();

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                if (master == null)
                    continue;
                uint masterId = GetMasterNetId(master);
                if (masterId == 0)
                    continue;
                record.ProcByMaster[masterId] = false;
                SendRecordToPlayer(record, pcmc, masterId);
            }
        }

        /// <summary>
        /// Writes back the saved value through the path TryTemporarilySetGenericPickup used: the
        /// property when UsedProperty is set, otherwise the backing field. It does nothing unless
        /// the swap succeeded, and write errors are swallowed.
        /// </summary>
        private static void RestoreGenericPickup(GenericPickupController controller, GenericGrantState state)
        {
            if (state == null || !state.Changed || controller == null)
                return;
            try
            {
                if (state.UsedProperty && GenericPickupProperty != null && GenericPickupProperty.CanWrite)
                    GenericPickupProperty.SetValue(controller, state.OriginalProperty, null);
                else if (GenericPickupStateField != null)
                    GenericPickupStateField.SetValue(controller, state.OriginalState);
            }
            catch
            {
            }
        }

        private static bool TrySetGenericPickupBackingStateOnly(GenericPickupController controller, PickupIndex replacement)
        {
            if (controller == null || replacement == PickupIndex.none || GenericPickupStateField == null)
                return false;
            try
            {
                object current = GenericPickupStateField.GetValue(controller);
                Type stateType = GenericPickupStateField.FieldType;
                if (stateType == typeof(UniquePickup))
                {
                    GenericPickupStateField.SetValue(controller, new UniquePickup(replacement));
                    return true;
                }
                if (stateType == typeof(PickupIndex))
                {
                    GenericPickupStateField.SetValue(controller, replacement);
                    return true;
                }
                if (current != null && stateType.IsValueType)
                {
                    object boxed = current;
                    FieldInfo uniqueField = stateType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(UniquePickup));
                    if (uniqueField != null)
                    {
                        uniqueField.SetValue(boxed, new UniquePickup(replacement));
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                    FieldInfo indexField = stateType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(PickupIndex));
                    if (indexField != null)
                    {
                        indexField.SetValue(boxed, replacement);
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                    PropertyInfo uniqueProperty = stateType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(p => p.PropertyType == typeof(UniquePickup) && p.CanWrite);
                    if (uniqueProperty != null)
                    {
                        uniqueProperty.SetValue(boxed, new UniquePickup(replacement), null);
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Saves the current state into state and writes the replacement, preferring the backing
        /// field over the pickup property. Handled field types are UniquePickup, PickupIndex, or a
        /// struct holding a UniquePickup field, a PickupIndex field or a writable UniquePickup
        /// property. Otherwise a readable and writable pickup property of UniquePickup or
        /// PickupIndex type is used. A false result means nothing was written; callers then leave
        /// Changed false, so restoring does nothing.
        /// </summary>
        private static bool TryTemporarilySetGenericPickup(GenericPickupController controller, PickupIndex replacement, GenericGrantState state)
        {
            if (controller == null || replacement == PickupIndex.none || state == null)
                return false;

            // Recorded before any write; GenericGrantPatch's finalizer compares the post-grant
            // pickup against it to detect that an equipment grant changed the pickup.
            state.TemporaryReplacement = replacement;

            if (GenericPickupStateField != null)
            {
                object original = GenericPickupStateField.GetValue(controller);
                Type stateType = GenericPickupStateField.FieldType;
                state.OriginalState = original;
                state.UsedProperty = false;
                if (stateType == typeof(UniquePickup))
                {
                    GenericPickupStateField.SetValue(controller, new UniquePickup(replacement));
                    return true;
                }
                if (stateType == typeof(PickupIndex))
                {
                    GenericPickupStateField.SetValue(controller, replacement);
                    return true;
                }
                if (original != null && stateType.IsValueType)
                {
                    // GetObjectValue returns a copy of a boxed value type, so editing the copy
                    // leaves the saved OriginalState untouched for the later restore.
                    object boxed = RuntimeHelpers.GetObjectValue(original);
                    FieldInfo uniqueField = stateType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(UniquePickup));
                    if (uniqueField != null)
                    {
                        // FieldInfo.SetValue on the boxed copy edits the box itself, which is then
                        // written back into the controller.
                        uniqueField.SetValue(boxed, new UniquePickup(replacement));
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                    FieldInfo indexField = stateType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(PickupIndex));
                    if (indexField != null)
                    {
                        indexField.SetValue(boxed, replacement);
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                    PropertyInfo uniqueProperty = stateType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(p => p.PropertyType == typeof(UniquePickup) && p.CanWrite);
                    if (uniqueProperty != null)
                    {
                        uniqueProperty.SetValue(boxed, new UniquePickup(replacement), null);
                        GenericPickupStateField.SetValue(controller, boxed);
                        return true;
                    }
                }
            }

            // Property fallback, reached only when the backing field is missing or of an unhandled
            // shape.
            if (GenericPickupProperty != null && GenericPickupProperty.CanRead && GenericPickupProperty.CanWrite)
            {
                object originalProperty = GenericPickupProperty.GetValue(controller, null);
                Type propertyType = GenericPickupProperty.PropertyType;
                if (propertyType == typeof(UniquePickup))
                {
                    state.OriginalProperty = originalProperty;
                    state.UsedProperty = true;
                    GenericPickupProperty.SetValue(controller, new UniquePickup(replacement), null);
                    return true;
                }
                if (propertyType == typeof(PickupIndex))
                {
                    state.OriginalProperty = originalProperty;
                    state.UsedProperty = true;
                    GenericPickupProperty.SetValue(controller, replacement, null);
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Generic UI/context reconciliation
        // ------------------------------------------------------------------

        public static class EulogyNamePatch
        {
            /// <summary>
            /// Both patched lookups take the token as their only argument. Only the Eulogy Zero
            /// name token is remapped, to a fixed display name; every other result passes through.
            /// </summary>
            public static void Postfix(object[] __args, ref string __result)
            {
                string token = __args != null && __args.Length != 0 ? __args[0] as string : null;
                if (token == null)
                    return;
                ItemDef eulogy = DLC1Content.Items.RandomlyLunar;
                if (eulogy != null && token == eulogy.nameToken)
                    __result = "Schizophrenia";
            }
        }

        /// <summary>
        /// Skips the original and returns false, so the game's own CanReplace never allows a
        /// replacement; every Lunar swap comes from this plugin's records.
        /// </summary>
        public static class VanillaCanReplacePatch
        {
            public static bool Prefix(ref bool __result)
            {
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Per-call scratch for pickup swaps, passed through Harmony's __state. It holds the saved
        /// field or property value and which one was used, the replacement written, whether a write
        /// happened, whether an equipment-grant result should be kept, and whether a direct-grant
        /// context must be popped.
        /// </summary>
        public sealed class GenericGrantState
        {
            public object OriginalState;
            public object OriginalProperty;
            public PickupIndex TemporaryReplacement;
            public bool UsedProperty;
            public bool Changed;
            public bool PreserveEquipmentSwapMutation;
            public bool DirectGrantContextPushed;
        }

        /// <summary>
        /// Per-call scratch for ping and inspect swaps on either a pickup or a terminal, with flags
        /// so EndLocalWorldView undoes each change and the UI depth increment exactly once.
        /// </summary>
        public sealed class PingCompatState
        {
            public GenericPickupController Pickup;
            public GenericGrantState GrantState;
            public ShopTerminalBehavior Terminal;
            public object TerminalOriginalValue;
            public bool TerminalUsedProperty;
            public bool TerminalChanged;
            public bool IncreasedDepth;
            public bool NotificationOverrideApplied;
            public int PreviousNotificationDepth;
            public PickupIndex PreviousNotificationOverride;
        }

        /// <summary>
        /// Swaps only when a local view exists and differs from what the pickup getter returns. The
        /// depth increment also lets the host's getter postfixes return the view during the call.
        /// </summary>
        public static class GenericPickupUiPatch
        {
            public static void Prefix(GenericPickupController __instance, out GenericGrantState __state)
            {
                __state = null;
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;

                PickupIndex replacement = GetLocalGroundReplacement(__instance);
                PickupIndex actual = GetGenericPickupIndex(__instance);
                if (replacement == PickupIndex.none || replacement == actual)
                    return;

                LocalPickupUiReadDepth++;
                GenericGrantState state = new GenericGrantState();
                __state = state;

                try
                {
                    if (TryTemporarilySetGenericPickup(__instance, replacement, state))
                        state.Changed = true;
                }
                catch (Exception ex)
                {
                    if (LogDecisions != null && LogDecisions.Value)
                        Instance?.Logger.LogWarning("Could not temporarily apply personalized pickup UI state: " + ex.Message);
                }
            }

            /// <summary>
            /// Restores first, then decrements the depth only when the prefix created state, which
            /// is exactly when it incremented.
            /// </summary>
            public static Exception Finalizer(GenericPickupController __instance, GenericGrantState __state, Exception __exception)
            {
                RestoreGenericPickup(__instance, __state);
                if (__state != null && LocalPickupUiReadDepth > 0)
                    LocalPickupUiReadDepth--;
                return __exception;
            }
        }

        /// <summary>
        /// On a pure client, every read of pickupIndex returns the received view when one exists.
        /// On a host, only reads inside a wrapped UI call do, so the server's own logic still sees
        /// the real pickup.
        /// </summary>
        public static class GenericPickupIndexGetterPatch
        {
            public static void Postfix(GenericPickupController __instance, ref PickupIndex __result)
            {
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;

                if (NetworkServer.active && LocalPickupUiReadDepth <= 0)
                    return;

                PickupIndex replacement = GetLocalGroundReplacement(__instance);
                if (replacement != PickupIndex.none)
                    __result = replacement;
            }
        }

        /// <summary>
        /// Same rule for the pickup getter, returning a UniquePickup built from the view.
        /// </summary>
        public static class GenericPickupGetterPatch
        {
            public static void Postfix(GenericPickupController __instance, ref UniquePickup __result)
            {
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;

                if (NetworkServer.active && LocalPickupUiReadDepth <= 0)
                    return;

                PickupIndex replacement = GetLocalGroundReplacement(__instance);
                if (replacement != PickupIndex.none)
                    __result = new UniquePickup(replacement);
            }
        }


        /// <summary>
        /// Swaps the pinged object's pickup or terminal to the local view while the indicator
        /// rebuilds, and undoes it in the finalizer even when the rebuild throws.
        /// </summary>
        public static class PingIndicatorUiPatch
        {
            public static void Prefix(PingIndicator __instance, out PingCompatState __state)
            {
                __state = null;
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;
                __state = BeginLocalWorldView(__instance.pingTarget);
            }

            public static Exception Finalizer(PingCompatState __state, Exception __exception)
            {
                EndLocalWorldView(__state);
                return __exception;
            }
        }

        /// <summary>
        /// The target comes from the call's arguments when one of them is a GameObject or carries a
        /// targetGameObject member; otherwise it comes from the controller's current indicator.
        /// </summary>
        public static class PingUiPatch
        {
            public static void Prefix(PingerController __instance, object[] __args, out PingCompatState __state)
            {
                __state = null;
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;

                GameObject target = FindPingTarget(__instance, __args);
                if (target == null)
                    target = GetCurrentPingTargetFromController(__instance);
                __state = BeginLocalWorldView(target);
            }

            public static Exception Finalizer(PingCompatState __state, Exception __exception)
            {
                EndLocalWorldView(__state);
                return __exception;
            }
        }

        /// <summary>
        /// Works for every patched inspect provider: the swap uses the provider component's
        /// GameObject and searches pickups and terminals on it, its children and its parents.
        /// </summary>
        public static class WorldInspectInfoPatch
        {
            public static void Prefix(object __instance, out PingCompatState __state)
            {
                __state = null;
                if (LocalUserManager.GetFirstLocalUser() == null)
                    return;
                Component component = __instance as Component;
                if (component != null)
                    __state = BeginLocalWorldView(component.gameObject);
            }

            public static Exception Finalizer(PingCompatState __state, Exception __exception)
            {
                EndLocalWorldView(__state);
                return __exception;
            }
        }


        /// <summary>
        /// Server only. Creating the record right after spawn lets a pending drop or boss window
        /// claim the pickup while it is still within their time limits.
        /// </summary>
        public static class GroundPickupSpawnPatch
        {
            public static void Postfix(GenericPickupController __instance)
            {
                if (!NetworkServer.active || __instance == null)
                    return;
                EnsureGroundRecord(__instance);
            }
        }

        public static class LookingGlassPingCompatPatch
        {
            public static void Prefix(object[] __args, out PingCompatState __state)
            {
                __state = null;
                if (LocalUserManager.GetFirstLocalUser() == null)
                    return;

                PingerController pinger = (__args ?? new object[0]).OfType<PingerController>().FirstOrDefault();
                GameObject target = FindPingTarget(pinger, __args);
                if (target == null)
                    return;

                PingCompatState state = new PingCompatState();

                GenericPickupController pickup = target.GetComponent<GenericPickupController>();
                if (pickup == null)
                    pickup = target.GetComponentInChildren<GenericPickupController>();
                if (pickup == null)
                    pickup = target.GetComponentInParent<GenericPickupController>();
                if (pickup != null)
                {
                    PickupIndex replacement = GetLocalGroundReplacement(pickup);
                    PickupIndex actual = GetGenericPickupIndex(pickup);
                    if (replacement != PickupIndex.none && replacement != actual)
                    {
                        ApplyLookingGlassNotificationOverride(state, replacement);
                        state.Pickup = pickup;
                        LocalPickupUiReadDepth++;
                        state.IncreasedDepth = true;
                        GenericGrantState grantState = new GenericGrantState();
                        if (TryTemporarilySetGenericPickup(pickup, replacement, grantState))
                        {
                            grantState.Changed = true;
                            state.GrantState = grantState;
                        }
                    }
                }

                ShopTerminalBehavior terminal = target.GetComponent<ShopTerminalBehavior>();
                if (terminal == null)
                    terminal = target.GetComponentInChildren<ShopTerminalBehavior>();
                if (terminal == null)
                    terminal = target.GetComponentInParent<ShopTerminalBehavior>();
                if (terminal != null)
                {
                    PickupIndex replacement = GetLocalTerminalReplacement(terminal);
                    PickupIndex actual = GetTerminalPickupIndex(terminal);
                    if (replacement != PickupIndex.none && replacement != actual)
                    {
                        ApplyLookingGlassNotificationOverride(state, replacement);
                        if (TryTemporarilySetTerminalPickup(terminal, replacement, state))
                            state.Terminal = terminal;
                    }
                }

                if (state.Pickup != null || state.TerminalChanged || state.NotificationOverrideApplied)
                    __state = state;
            }

            public static Exception Finalizer(PingCompatState __state, Exception __exception)
            {
                if (__state != null)
                {
                    RestoreGenericPickup(__state.Pickup, __state.GrantState);
                    RestoreTerminalPickup(__state);
                    RestoreLookingGlassNotificationOverride(__state);
                    if (__state.IncreasedDepth && LocalPickupUiReadDepth > 0)
                        LocalPickupUiReadDepth--;
                }
                return __exception;
            }
        }

        /// <summary>
        /// Acts only when the call stack contains the optional item-stats mod's ItemPinged. For a
        /// master this peer lacks authority over, returning false skips the notification. Otherwise
        /// the pickup argument is replaced with the local view of that master's current ping
        /// target, if one exists. An exception from the authority check is ignored and processing
        /// continues.
        /// </summary>
        public static class LookingGlassNotificationPatch
        {
            public static bool Prefix(CharacterMaster __0, ref PickupIndex __1)
            {
                if (__0 == null || !IsLookingGlassItemPingCall())
                    return true;

                try
                {
                    if (!__0.hasAuthority)
                        return false;
                }
                catch
                {
                }

                GameObject target = GetCurrentPingTarget(__0);
                PickupIndex replacement = GetLocalReplacementForPingTarget(target);
                if (replacement != PickupIndex.none)
                    __1 = replacement;
                return true;
            }
        }

        /// <summary>
        /// Runs the original only when the first CharacterMaster argument has authority on this
        /// peer; with no master argument, or when the check throws, the original runs.
        /// </summary>
        public static class LookingGlassNotificationReorderGuardPatch
        {
            public static bool Prefix(object[] __args)
            {
                if (__args == null)
                    return true;

                foreach (object arg in __args)
                {
                    CharacterMaster master = arg as CharacterMaster;
                    if (master == null)
                        continue;

                    try
                    {
                        return master.hasAuthority;
                    }
                    catch
                    {
                        return true;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returning false skips OnTriggerStay, so a player whose server view is Lunar does not
        /// collect the pickup by touching it. Colliders without a body or master are left to the
        /// original.
        /// </summary>
        public static class PickupTriggerPatch
        {
            public static bool Prefix(GenericPickupController __instance, Collider other)
            {
                if (!NetworkServer.active || __instance == null || other == null)
                    return true;

                CharacterBody body = other.GetComponent<CharacterBody>();
                if (body == null)
                    body = other.GetComponentInParent<CharacterBody>();
                if (body == null || body.master == null)
                    return true;

                return !ServerPlayerSeesLunar(__instance, body.master);
            }
        }

        /// <summary>
        /// Forces Available only for a Lunar view and otherwise keeps the game's result. The server
        /// decides from the record for the activator's master; a client can only consult its own
        /// received view.
        /// </summary>
        public static class PickupInteractabilityPatch
        {
            public static void Postfix(GenericPickupController __instance, Interactor activator, ref Interactability __result)
            {
                if (__instance == null || activator == null)
                    return;

                CharacterBody body = activator.GetComponent<CharacterBody>();
                if (body == null)
                    body = activator.GetComponentInParent<CharacterBody>();
                CharacterMaster master = body != null ? body.master : null;

                bool seesLunar = NetworkServer.active
                    ? master != null && ServerPlayerSeesLunar(__instance, master)
                    : LocalPlayerSeesLunar(__instance);

                // A personalized Lunar is not collected on contact, so keep it manually interactable.
                if (seesLunar)
                    __result = Interactability.Available;
            }
        }

        /// <summary>
        /// When the chosen master sees a Lunar, the grant is redirected by rewriting the master
        /// argument to FindAutoPickupAlternate's choice. If nobody else qualifies, returning false
        /// skips the grant and the pickup stays on the ground.
        /// </summary>
        public static class AutoItemPickupGrantPatch
        {
            public static bool Prefix(GenericPickupController __0, ref CharacterMaster __1)
            {
                if (!NetworkServer.active || __0 == null || __1 == null)
                    return true;

                GenericPickupController pickup = __0;
                CharacterMaster activator = __1;
                if (!ServerPlayerSeesLunar(pickup, activator))
                    return true;

                CharacterMaster alternate = FindAutoPickupAlternate(pickup, activator);
                if (alternate != null)
                {
                    __1 = alternate;
                    if (LogDecisions != null && LogDecisions.Value)
                    {
                        Instance?.Logger.LogInfo("AutoItemPickup reassigned personalized Lunar from " +
                            GetPlayerName(activator) + " to " + GetPlayerName(alternate) + ".");
                    }
                    return true;
                }

                if (LogDecisions != null && LogDecisions.Value)
                    Instance?.Logger.LogInfo("AutoItemPickup left personalized Lunar on the ground because every connected player sees it as Lunar.");
                return false;
            }
        }

        public static class GenericGrantPatch
        {
            /// <summary>
            /// Server only. When the grabbing master's view differs from Original, a direct-grant
            /// context is pushed and the pickup is swapped to the view, so the game grants the view
            /// itself. If the swap fails, the context alone still rewrites item grants.
            /// </summary>
            public static void Prefix(GenericPickupController __instance, object[] __args, out GenericGrantState __state)
            {
                __state = null;
                if (!NetworkServer.active || __instance == null)
                    return;

                CharacterBody body = (__args ?? new object[0]).OfType<CharacterBody>().FirstOrDefault();
                CharacterMaster master = body != null ? body.master : null;
                if (master == null)
                    return;

                // Falls back to creating the record. That can return null for excluded, ineligible
                // or untracked pickups, which are then granted unchanged.
                ServerRecord record = GetServerRecord(__instance, KindGround, 0) ?? EnsureGroundRecord(__instance);
                if (record == null)
                    return;

                PickupIndex replacement = GetPlayerView(record, master);
                // A view equal to Original means there is nothing to swap, so neither a context
                // nor a state is created and the grant runs unchanged.
                if (replacement == PickupIndex.none || replacement == record.Original)
                    return;

                GenericGrantState state = new GenericGrantState();
                __state = state;

                // Pushed before the swap so any Inventory grant inside AttemptGrant is rewritten
                // too; the flag tells the finalizer to pop it.
                DirectGrantStack.Push(new DirectGrantContext(record, master));
                state.DirectGrantContextPushed = true;

                try
                {
                    if (TryTemporarilySetGenericPickup(__instance, replacement, state))
                    {
                        state.Changed = true;
                        PickupDef replacementDef = PickupCatalog.GetPickupDef(replacement);
                        // An equipment grant can leave a different pickup behind; this flag lets
                        // the finalizer keep that result instead of restoring.
                        state.PreserveEquipmentSwapMutation = replacementDef != null && replacementDef.equipmentIndex != EquipmentIndex.None;
                    }
                    else
                    {
                        Instance?.Logger.LogWarning("Could not temporarily substitute GenericPickupController pickup state; direct ItemIndex grant fallback remains active for this interaction.");
                    }
                }
                catch (Exception ex)
                {
                    Instance?.Logger.LogWarning("Could not temporarily apply personalized pickup grant: " + ex.Message);
                }
            }

            public static Exception Finalizer(GenericPickupController __instance, GenericGrantState __state, Exception __exception)
            {
                // When the replacement was equipment and the pickup now holds something other than
                // none or the replacement, the grant changed it, so the record is rebased instead
                // of restored. Example: Lunar equipment X is swapped in; if the pickup afterwards
                // holds Z, the record moves to Z rather than writing the old original back. The
                // finally block pops the context on every path, including the early return.
                try
                {
                    if (__state != null && __state.Changed && __state.PreserveEquipmentSwapMutation && __instance != null)
                    {
                        PickupIndex actualAfter = GetRawGenericPickupIndex(__instance);
                        if (actualAfter != PickupIndex.none && actualAfter != __state.TemporaryReplacement)
                        {
                            // An equipment swap changed the pickup; rebase the record onto
                            // what remains instead of restoring the consumed state.
                            RebaseGroundRecordAfterEquipmentSwap(__instance, actualAfter);
                            return __exception;
                        }
                    }

                    RestoreGenericPickup(__instance, __state);
                    return __exception;
                }
                finally
                {
                    if (__state != null && __state.DirectGrantContextPushed && DirectGrantStack.Count > 0)
                        DirectGrantStack.Pop();
                }
            }
        }


        /// <summary>
        /// Flags telling PickerGrantPatch's finalizer which stacks to pop.
        /// </summary>
        public sealed class PickerGrantState
        {
            public bool DirectGrantContextPushed;
            public bool InheritancePushed;
        }

        public static class PickerGrantPatch
        {
            /// <summary>
            /// Server only, for supported pickers. The choice index is the first int argument, and
            /// the master is the prompt's current participant. An existing record's Original wins
            /// over the option's current value; otherwise a record is created from the option. Both
            /// stacks are pushed, so Inventory grants and droplets made by the selection both use
            /// this slot's decision.
            /// </summary>
            public static void Prefix(PickupPickerController __instance, object[] __args, out PickerGrantState __state)
            {
                __state = null;
                if (!NetworkServer.active || __instance == null || !IsSupportedPicker(__instance))
                    return;

                int choiceIndex = ExtractChoiceIndex(__args);
                Array options = GetPickerOptions(__instance);
                if (choiceIndex < 0 || options == null || choiceIndex >= options.Length)
                    return;

                CharacterMaster master = GetPickerParticipant(__instance);
                if (master == null)
                    return;

                object option = options.GetValue(choiceIndex);
                if (option == null || !TryReadPickerOptionPickup(option, out PickupIndex optionPickup, out bool _, out MemberInfo _))
                    return;
                ServerRecord record = GetServerRecord(__instance, KindPicker, choiceIndex);
                PickupIndex original = record != null ? record.Original : optionPickup;
                if (record == null)
                    record = EnsurePickerRecord(__instance, choiceIndex, original);
                if (record == null)
                    return;

                DirectGrantStack.Push(new DirectGrantContext(record, master));
                InheritanceStack.Push(record);
                __state = new PickerGrantState { DirectGrantContextPushed = true, InheritancePushed = true };
            }

            public static Exception Finalizer(PickerGrantState __state, Exception __exception)
            {
                // Pops in reverse order of the pushes; a null state means nothing was pushed.
                if (__state != null && __state.InheritancePushed && InheritanceStack.Count > 0)
                    InheritanceStack.Pop();
                if (__state != null && __state.DirectGrantContextPushed && DirectGrantStack.Count > 0)
                    DirectGrantStack.Pop();
                return __exception;
            }
        }


        /// <summary>
        /// Holds the untouched copy of the options that PickerDisplayPatch's finalizer writes back.
        /// </summary>
        public sealed class PickerDisplayState
        {
            public PickupPickerController Picker;
            public Array OriginalOptions;
            public bool Changed;
        }

        public static class PickerDisplayPatch
        {
            /// <summary>
            /// Rewrites each option to the local view for the duration of OnDisplayBegin, so the
            /// picker panel shows personal pickups. A client takes the view from ClientViews; a
            /// host without a synced view computes it from the server record for the participant.
            /// The options are saved first and written back by the finalizer, so later selection
            /// logic sees the real options.
            /// </summary>
            public static void Prefix(PickupPickerController __instance, out PickerDisplayState __state)
            {
                __state = null;
                if (__instance == null || LocalUserManager.GetFirstLocalUser() == null)
                    return;
                if (!IsSupportedPicker(__instance))
                    return;

                Array options = GetPickerOptions(__instance);
                if (options == null || options.Length == 0)
                    return;

                NetworkInstanceId netId = GetSourceNetId(__instance);
                if (netId == NetworkInstanceId.Invalid || netId.Value == 0)
                    return;

                // For an array of struct options, Array.Clone copies each element, so the saved
                // array keeps the real pickups while options is edited.
                Array original = (Array)options.Clone();
                bool changed = false;
                CharacterMaster participant = GetPickerParticipant(__instance);
                for (int i = 0; i < options.Length; i++)
                {
                    object raw = options.GetValue(i);
                    if (raw == null || !TryReadPickerOptionPickup(raw, out PickupIndex actual, out bool usesUnique, out MemberInfo member))
                        continue;

                    PickupIndex replacement = PickupIndex.none;
                    ClientKey key = new ClientKey(KindPicker, netId.Value, i);
                    if (!ClientViews.TryGetValue(key, out replacement))
                        replacement = PickupIndex.none;

                    // On the server, resolve the participant's view from the same record
                    // when no synced client view is available yet.
                    if (replacement == PickupIndex.none
                        && NetworkServer.active
                        && participant != null)
                    {
                        ServerRecord optionRecord = GetServerRecord(__instance, KindPicker, i);
                        if (optionRecord == null)
                            optionRecord = EnsurePickerRecord(__instance, i, actual);
                        if (optionRecord != null)
                        {
                            PickupIndex candidate = GetPlayerView(optionRecord, participant);
                            if (candidate != optionRecord.Original)
                                replacement = candidate;
                        }
                    }
                    // Slots with no view, or with a view equal to the actual pickup, stay as they
                    // are.
                    if (replacement == PickupIndex.none || actual == replacement)
                        continue;

                    // raw is the boxed element from GetValue; writing into the box and storing it
                    // back with SetValue replaces the array element.
                    object clone = raw;
                    if (TryWritePickerOptionPickup(ref clone, replacement, usesUnique, member))
                    {
                        options.SetValue(clone, i);
                        changed = true;
                    }
                }

                if (!changed)
                    return;

                // Writes the edited array back through the same field or property it was read
                // from.
                SetPickerOptions(__instance, options);
                __state = new PickerDisplayState { Picker = __instance, OriginalOptions = original, Changed = true };
            }

            public static Exception Finalizer(PickerDisplayState __state, Exception __exception)
            {
                if (__state != null && __state.Changed && __state.Picker != null && __state.OriginalOptions != null)
                    SetPickerOptions(__state.Picker, __state.OriginalOptions);
                return __exception;
            }
        }

        public static class GenericPickupCreatePatch
        {
            /// <summary>
            /// When a pickup is created while a direct-grant context is open and it holds that
            /// record's Original, the new pickup gets a clone of the record, keeping every player's
            /// roll and the candidate. A pickup holding anything else, or already recorded, is left
            /// alone.
            /// </summary>
            public static void Postfix(GenericPickupController __result)
            {
                if (!NetworkServer.active || __result == null || DirectGrantStack.Count == 0)
                    return;

                DirectGrantContext context = DirectGrantStack.Peek();
                if (context == null || context.Record == null)
                    return;

                PickupIndex actual = GetGenericPickupIndex(__result);
                if (actual == PickupIndex.none || actual != context.Record.Original)
                    return;

                if (GetServerRecord(__result, KindGround, 0) == null)
                    CloneRecord(__result, KindGround, 0, actual, context.Record);
            }
        }

        // ------------------------------------------------------------------
        // Inheritance patches
        // ------------------------------------------------------------------

        private static class ChestDropPatch
        {
            /// <summary>
            /// Pushes the chest's record for the duration of ItemDrop so droplets it creates clone
            /// it; __state records whether the finalizer must pop.
            /// </summary>
            static void Prefix(ChestBehavior __instance, out bool __state)
            {
                __state = false;
                if (!NetworkServer.active || __instance == null)
                    return;
                ServerRecord record = GetOrCreateChestRecord(__instance);
                if (record == null)
                    return;
                InheritanceStack.Push(record);
                __state = true;
            }

            static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state && NetworkServer.active && InheritanceStack.Count > 0)
                    InheritanceStack.Pop();
                return __exception;
            }
        }

        /// <summary>
        /// Records which of the two stacks TerminalDropPatch's prefix pushed.
        /// </summary>
        private sealed class TerminalDropState
        {
            public bool InheritancePushed;
            public bool DirectGrantContextPushed;
        }

        private static class TerminalDropPatch
        {
            /// <summary>
            /// The record is keyed on the terminal and its current pickup, and is created or
            /// reused. It is pushed for droplet inheritance and as a direct-grant context with no
            /// expected master, so any player master granted the item during DropPickup gets their
            /// own view.
            /// </summary>
            static void Prefix(ShopTerminalBehavior __instance, out TerminalDropState __state)
            {
                __state = null;
                if (!NetworkServer.active || __instance == null)
                    return;
                PickupIndex original = GetTerminalPickupIndex(__instance);
                ServerRecord record = EnsureRecord(__instance, KindTerminal, 0, original);
                if (record == null)
                    return;

                TerminalDropState state = new TerminalDropState();

                InheritanceStack.Push(record);
                state.InheritancePushed = true;

                DirectGrantStack.Push(new DirectGrantContext(record, null));
                state.DirectGrantContextPushed = true;
                __state = state;
            }

            static Exception Finalizer(Exception __exception, TerminalDropState __state)
            {
                // Pops in reverse push order, each only when the prefix pushed it.
                if (__state != null && __state.DirectGrantContextPushed && DirectGrantStack.Count > 0)
                    DirectGrantStack.Pop();
                if (__state != null && __state.InheritancePushed && NetworkServer.active && InheritanceStack.Count > 0)
                    InheritanceStack.Pop();
                return __exception;
            }
        }

        public static class DropletPatch
        {
            /// <summary>
            /// Records a pending drop for the outermost CreatePickupDroplet call only. The source
            /// is the top of InheritanceStack. Ineligible pickups, and calls missing a pickup or a
            /// position, are ignored.
            /// </summary>
            public static void Prefix(object[] __args, out bool __state)
            {
                __state = false;
                if (!NetworkServer.active || __args == null)
                    return;
                // Outermost detection happens before the increment; nested calls still increment,
                // so every finalizer balances the count.
                bool outermost = DropletHookDepth == 0;
                DropletHookDepth++;
                __state = true;
                if (!outermost)
                    return;
                ServerRecord source = InheritanceStack.Count > 0 ? InheritanceStack.Peek() : null;
                // An inherited source always takes precedence; a fresh record is allowed only when
                // there is no source and a dynamic context is active, and otherwise nothing is
                // recorded.
                bool allowFresh = source == null && DynamicDropContextDepth > 0;
                if (source == null && !allowFresh)
                    return;

                PickupIndex original = PickupIndex.none;
                Vector3 position = Vector3.zero;
                bool foundPosition = false;

                // Every pickup-bearing argument overwrites original, so the last one wins; only
                // the first Vector3 is taken as the position.
                foreach (object arg in __args)
                {
                    if (arg is GenericPickupController.CreatePickupInfo info)
                    {
                        original = GetCreatePickupInfoIndex(info);
                    }
                    else if (arg is UniquePickup uniquePickup)
                    {
                        original = uniquePickup.pickupIndex;
                    }
                    else if (arg is PickupIndex pickupIndex)
                    {
                        original = pickupIndex;
                    }
                    else if (!foundPosition && arg is Vector3 pos)
                    {
                        position = pos;
                        foundPosition = true;
                    }
                }

                if (original == PickupIndex.none || !foundPosition)
                    return;
                if (!IsEligibleForReplacement(original))
                    return;

                // EnsureGroundRecord consumes this entry when the resulting ground pickup spawns
                // nearby.
                PendingDrops.Add(new PendingDrop
                {
                    Original = original,
                    Position = position,
                    Source = source,
                    AllowFresh = allowFresh,
                    CreatedAt = Time.fixedTime
                });
            }

            public static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state && DropletHookDepth > 0) DropletHookDepth--;
                return __exception;
            }
        }

        public static class TerminalNoPickupPatch
        {
            /// <summary>
            /// Runs on every peer: the server drops the record so sweeps stop resending it, and
            /// each peer removes its view and clears the terminal's display.
            /// </summary>
            public static void Postfix(ShopTerminalBehavior __instance)
            {
                if (__instance == null)
                    return;
                if (NetworkServer.active)
                    RemoveServerRecord(__instance, KindTerminal, 0);
                ClearTerminalClientState(__instance);
            }
        }


        public static class TeleporterBossDropPatch
        {
            /// <summary>
            /// Server only and outside bazaar, meridian and solusweb scenes: opens or extends a
            /// boss reward window and enters a dynamic context, so reward droplets may get fresh
            /// records.
            /// </summary>
            public static void Prefix(BossGroup __instance, out bool __state)
            {
                __state = NetworkServer.active && __instance != null && !IsBazaarScene() && !IsPrimeMeridianScene() && !IsSolusHeartScene();
                if (__state)
                {
                    OpenBossRewardWindow(__instance);
                    DynamicDropContextDepth++;
                }
            }

            public static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                    DynamicDropContextDepth = Math.Max(0, DynamicDropContextDepth - 1);
                return __exception;
            }
        }

        public static class DynamicVanillaDropPatch
        {
            /// <summary>
            /// Outside bazaar scenes, marks a dynamic context for the duration of the wrapped
            /// callback; __state tells the finalizer whether to undo it.
            /// </summary>
            public static void Prefix(out bool __state)
            {
                __state = NetworkServer.active && !IsBazaarScene();
                if (__state)
                    DynamicDropContextDepth++;
            }

            public static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                    DynamicDropContextDepth = Math.Max(0, DynamicDropContextDepth - 1);
                return __exception;
            }
        }

        public static class PlayerDirectGiveItemPatch
        {
            /// <summary>
            /// Rewrites the first ItemIndex argument equal to the context record's original item to
            /// this master's view. It applies only to player masters, to the context's expected
            /// master when one is set, and only when both original and view are items; an equipment
            /// view leaves the grant as it is. GetPlayerView may roll the master first.
            /// </summary>
            public static void Prefix(Inventory __instance, object[] __args)
            {
                if (!NetworkServer.active || __instance == null || __args == null || DirectGrantStack.Count == 0)
                    return;

                CharacterMaster master = __instance.GetComponent<CharacterMaster>();
                if (master == null) master = __instance.GetComponentInParent<CharacterMaster>();
                if (master == null || master.playerCharacterMasterController == null)
                    return;

                DirectGrantContext context = DirectGrantStack.Peek();
                if (context == null || context.Record == null)
                    return;
                // A context with an expected master ignores grants to anyone else, such as an ally
                // receiving items in the same call.
                if (context.ExpectedMaster != null && !ReferenceEquals(context.ExpectedMaster, master))
                    return;

                PickupIndex replacement = GetPlayerView(context.Record, master);
                if (replacement == PickupIndex.none || replacement == context.Record.Original)
                    return;

                PickupDef origDef = PickupCatalog.GetPickupDef(context.Record.Original);
                PickupDef replDef = PickupCatalog.GetPickupDef(replacement);
                if (origDef == null || replDef == null || origDef.itemIndex == ItemIndex.None || replDef.itemIndex == ItemIndex.None)
                    return;

                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is ItemIndex item && item == origDef.itemIndex)
                    {
                        __args[i] = replDef.itemIndex;
                        if (LogDecisions != null && LogDecisions.Value)
                            Instance?.Logger.LogInfo("Direct player grant Eulogy: " + origDef.itemIndex + " -> " + replDef.itemIndex + " for " + GetPlayerName(master));
                        return;
                    }
                }
            }
        }

        public static class MonsterGiveItemPatch
        {
            /// <summary>
            /// Server only, for non-player masters. Only the first ItemIndex argument is tested,
            /// and the roll uses all players' Eulogy stacks plus the monster's own. Example:
            /// players with 1 and 2 stacks and a monster with 0 give 3 stacks, so at 0.05 per stack
            /// the chance is 15%, and a success swaps in a random Lunar item.
            /// </summary>
            public static void Prefix(Inventory __instance, object[] __args)
            {
                if (!NetworkServer.active || __instance == null || __args == null)
                    return;

                CharacterMaster master = __instance.GetComponent<CharacterMaster>();
                if (master == null)
                    master = __instance.GetComponentInParent<CharacterMaster>();
                if (master == null || master.playerCharacterMasterController != null)
                    return;

                int itemArgIndex = -1;
                ItemIndex original = ItemIndex.None;
                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is ItemIndex index)
                    {
                        itemArgIndex = i;
                        original = index;
                        break;
                    }
                }
                if (itemArgIndex < 0 || original == ItemIndex.None)
                    return;

                PickupIndex pickup = PickupCatalog.FindPickupIndex(original);
                if (!IsEligibleForReplacement(pickup))
                    return;

                int stacks = CountAllPlayerEulogyStacks();
                if (master.inventory != null)
                    stacks += master.inventory.GetItemCountEffective(DLC1Content.Items.RandomlyLunar.itemIndex);
                if (stacks <= 0 || !RollChance(stacks))
                    return;

                PickupIndex candidate = PickLunarCandidate(itemsOnly: true);
                PickupDef candDef = PickupCatalog.GetPickupDef(candidate);
                if (candDef == null || candDef.itemIndex == ItemIndex.None)
                    return;

                // Harmony passes the edited __args array on to the original, so this changes the
                // item actually given.
                __args[itemArgIndex] = candDef.itemIndex;
                if (LogDecisions != null && LogDecisions.Value)
                    Instance?.Logger.LogInfo("Monster inventory Eulogy: " + original + " -> " + candDef.itemIndex);
            }
        }

        // ------------------------------------------------------------------
        // Server reconciliation
        // ------------------------------------------------------------------

        private static void ServerSweep()
        {
            // Bazaar scenes clear server records, pending drops, both stacks and the dynamic
            // depth. Elsewhere, expired entries are pruned first. Records are then ensured for
            // chests, available terminals, available supported picker options and ground pickups.
            // Finally, every record rolls new players and resends views, subject to the 3-second
            // throttle.
            if (!NetworkServer.active)
                return;

            if (IsBazaarScene())
            {
                ServerRecords.Clear();
                PendingDrops.Clear();
                InheritanceStack.Clear();
                DirectGrantStack.Clear();
                DynamicDropContextDepth = 0;
                return;
            }

            CleanupPendingDrops();
            CleanupBossRewardWindows();
            CleanupOpenPickerCandidateGroups();

            foreach (ChestBehavior chest in FindObjectsOfType<ChestBehavior>())
            {
                if (chest != null)
                    GetOrCreateChestRecord(chest);
            }

            foreach (ShopTerminalBehavior terminal in FindObjectsOfType<ShopTerminalBehavior>())
            {
                if (terminal == null)
                    continue;
                // A spent or unavailable terminal loses its record, so its old view is not resent.
                if (!IsTerminalAvailable(terminal))
                {
                    RemoveServerRecord(terminal, KindTerminal, 0);
                    continue;
                }
                PickupIndex current = GetTerminalPickupIndex(terminal);
                // A terminal whose pickup reads as none loses its record too.
                if (current != PickupIndex.none)
                    EnsureRecord(terminal, KindTerminal, 0, current);
                else
                    RemoveServerRecord(terminal, KindTerminal, 0);
            }

            foreach (PickupPickerController picker in FindObjectsOfType<PickupPickerController>())
            {
                if (picker == null || !IsSupportedPicker(picker))
                    continue;
                Array options = GetPickerOptions(picker);
                if (options == null)
                    continue;
                for (int slot = 0; slot < options.Length; slot++)
                {
                    object option = options.GetValue(slot);
                    if (option == null || !IsPickerOptionAvailable(option))
                        continue;
                    if (TryReadPickerOptionPickup(option, out PickupIndex optionPickup, out bool _, out MemberInfo _) && optionPickup != PickupIndex.none)
                        EnsurePickerRecord(picker, slot, optionPickup);
                }
            }

            foreach (GenericPickupController pickup in FindObjectsOfType<GenericPickupController>())
            {
                if (pickup == null)
                    continue;
                EnsureGroundRecord(pickup);
            }

            // Values are copied first, so the loop does not enumerate the dictionary while records
            // are processed.
            foreach (ServerRecord record in ServerRecords.Values.ToArray())
                EnsureAllPlayers(record);
        }

        private static ServerRecord GetOrCreateChestRecord(ChestBehavior chest)
        {
            // Returns null for excluded sources and for chests whose pickup cannot be read.
            if (chest == null || IsExcludedLootSource(chest))
                return null;
            PickupIndex original = GetChestPickupIndex(chest);
            if (original == PickupIndex.none)
                return null;
            return EnsureRecord(chest, KindChest, 0, original);
        }

        private static ServerRecord EnsureGroundRecord(GenericPickupController pickup)
        {
            // Order matters. An existing record wins, and excluded or ineligible pickups get none.
            // A matching pending drop is consumed and either cloned from its source or, in a
            // dynamic context, started fresh. Otherwise a boss window may claim the pickup with
            // its shared candidate. Any other pickup gets no record and is never personalized.
            ServerRecord existing = GetServerRecord(pickup, KindGround, 0);
            if (existing != null)
            {
                EnsureAllPlayers(existing);
                return existing;
            }
            if (IsExcludedLootSource(pickup))
                return null;
            PickupIndex original = GetGenericPickupIndex(pickup);
            if (original == PickupIndex.none || !IsEligibleForReplacement(original))
                return null;

            PendingDrop pending = FindPendingDrop(pickup, original);
            if (pending != null)
            {
                // Removed so one droplet seeds only one ground pickup.
                PendingDrops.Remove(pending);
                if (pending.Source != null)
                    return CloneRecord(pickup, KindGround, 0, original, pending.Source);
                if (pending.AllowFresh)
                    return EnsureRecord(pickup, KindGround, 0, original);
            }

            BossRewardWindow bossWindow = TryClaimBossRewardPickup(pickup);
            if (bossWindow != null)
            {
                PickupIndex candidate = GetOrCreateGroupedCandidate(bossWindow.SharedCandidates, original);
                return EnsureRecord(pickup, KindGround, 0, original, candidate);
            }
            return null;
        }

        private static ServerRecord CloneRecord(Component source, byte kind, int slot, PickupIndex original, ServerRecord parent)
        {
            // Copies Candidate, Eligible and every roll but not the send history, so
            // EnsureAllPlayers sends the new source's view to each player at once. Players absent
            // from the parent are rolled fresh. Any record already at the key is replaced.
            if (source == null || parent == null)
                return null;
            ServerKey key = MakeServerKey(source, kind, slot);
            ServerRecord clone = new ServerRecord
            {
                Key = key,
                Source = source,
                Kind = kind,
                Slot = slot,
                Original = original,
                Candidate = parent.Candidate,
                Eligible = parent.Eligible
            };
            foreach (KeyValuePair<uint, bool> kvp in parent.ProcByMaster)
                clone.ProcByMaster[kvp.Key] = kvp.Value;
            ServerRecords[key] = clone;
            EnsureAllPlayers(clone);
            return clone;
        }

        private static ServerRecord EnsureRecord(Component source, byte kind, int slot, PickupIndex original)
        {
            return EnsureRecord(source, kind, slot, original, PickupIndex.none);
        }

        private static ServerRecord EnsureRecord(Component source, byte kind, int slot, PickupIndex original, PickupIndex presetCandidate)
        {
            // An existing record is reused only while its Original matches. A changed Original,
            // such as a terminal offering a different pickup, replaces the record and rerolls
            // every player. presetCandidate only fills an empty Candidate and never overrides one.
            if (source == null || original == PickupIndex.none || IsExcludedLootSource(source))
                return null;
            ServerKey key = MakeServerKey(source, kind, slot);
            if (ServerRecords.TryGetValue(key, out ServerRecord existing) && existing.Original == original)
            {
                if (existing.Candidate == PickupIndex.none && presetCandidate != PickupIndex.none)
                    existing.Candidate = presetCandidate;
                EnsureAllPlayers(existing);
                return existing;
            }
            ServerRecord record = new ServerRecord
            {
                Key = key,
                Source = source,
                Kind = kind,
                Slot = slot,
                Original = original,
                Candidate = presetCandidate,
                Eligible = IsEligibleForReplacement(original)
            };
            ServerRecords[key] = record;
            EnsureAllPlayers(record);
            return record;
        }

        private static ServerRecord EnsurePickerRecord(PickupPickerController picker, int slot, PickupIndex original)
        {
            // Looks up the picker's candidate group first, so grouped pickers give the same Lunar
            // for the same original option.
            if (picker == null)
                return null;

            CandidateGroup group = GetOrAssignPickerCandidateGroup(picker);
            PickupIndex groupedCandidate = group != null
                ? GetOrCreateGroupedCandidate(group.Candidates, original)
                : PickupIndex.none;

            return EnsureRecord(picker, KindPicker, slot, original, groupedCandidate);
        }

        private static void EnsureAllPlayers(ServerRecord record)
        {
            // The Candidate is picked lazily, only once some player procs, from Lunars of the same
            // kind as Original. Players without an inventory or a network id are skipped. Every
            // call sends the current view to every player and leaves throttling to
            // SendRecordToPlayer.
            if (record == null || record.Source == null)
                return;
            // Covers records that already hold procs but no candidate, such as a clone of a parent
            // that had none.
            if (record.Candidate == PickupIndex.none && record.ProcByMaster.Values.Any(v => v))
                record.Candidate = PickLunarCandidateForOriginal(record.Original);

            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                if (master == null || master.inventory == null)
                    continue;
                uint masterId = GetMasterNetId(master);
                if (masterId == 0)
                    continue;

                if (!record.ProcByMaster.ContainsKey(masterId))
                {
                    int eulogyStacks = master.inventory.GetItemCountEffective(DLC1Content.Items.RandomlyLunar.itemIndex);
                    // Each player rolls with their own effective Eulogy stack count; a record that
                    // is not Eligible never procs.
                    bool proc = record.Eligible && eulogyStacks > 0 && RollChance(eulogyStacks);
                    record.ProcByMaster[masterId] = proc;
                    // The first proc picks the candidate, and later procs reuse it.
                    if (proc && record.Candidate == PickupIndex.none)
                        record.Candidate = PickLunarCandidateForOriginal(record.Original);
                    if (LogDecisions != null && LogDecisions.Value)
                        Instance?.Logger.LogInfo("Decision " + record.Kind + "/" + record.Slot + " for " + GetPlayerName(master) + ": " + (proc ? "LUNAR" : "original"));
                }
                SendRecordToPlayer(record, pcmc, masterId);
            }
        }

        private static void SendRecordToPlayer(ServerRecord record, PlayerCharacterMasterController pcmc, uint masterId)
        {
            // Sends none when the player did not proc or there is no candidate. The send history
            // is updated only after a delivery, so a player without a connection is retried on the
            // next sweep.
            if (record == null || pcmc == null || record.Source == null)
                return;
            NetworkInstanceId netId = GetSourceNetId(record.Source);
            if (netId.Value == 0)
                return;
            bool proc;
            if (!(record.ProcByMaster.TryGetValue(masterId, out proc) && proc))
                proc = false;
            PickupIndex view = proc && record.Candidate != PickupIndex.none ? record.Candidate : PickupIndex.none;
            PickupWireRef wire = PickupWireRef.FromPickup(view);
            string viewSignature = wire.Type.ToString() + ":" + wire.CatalogIndex;
            string previousView;
            float previousSend;
            // Throttle: an identical signature sent less than 3 seconds ago is skipped. With
            // sweeps every 0.30 s, an unchanged view is resent roughly every tenth sweep, while a
            // changed view goes out at once.
            if (record.SentViewByMaster.TryGetValue(masterId, out previousView) && string.Equals(previousView, viewSignature, StringComparison.Ordinal) &&
                record.LastSentAtByMaster.TryGetValue(masterId, out previousSend) && Time.fixedTime - previousSend < 3.00f)
                return;
            NetworkUser user = pcmc.networkUser;
            if (user == null)
                return;

            ViewSyncMessage msg = new ViewSyncMessage(record.Kind, netId, record.Slot, wire.Type, wire.CatalogIndex);

            // A master with local authority belongs to this instance's own player;
            // apply the view directly. Remote clients receive it over the network.
            if (pcmc.master != null && pcmc.master.hasAuthority)
            {
                ReceiveViewSync(record.Kind, netId, record.Slot, wire.Type, wire.CatalogIndex);
            }
            else
            {
                NetworkConnection conn = user.connectionToClient;
                if (conn == null)
                    return;
                msg.Send(conn);
            }
            record.SentViewByMaster[masterId] = viewSignature;
            record.LastSentAtByMaster[masterId] = Time.fixedTime;
        }

        private static PickupIndex GetPlayerView(ServerRecord record, CharacterMaster master)
        {
            // Rolls an unseen master through EnsureAllPlayers, then returns Candidate only for a
            // proc with a candidate and Original otherwise; a non-player master never gets a key
            // and sees Original. PickupIndex.none comes back only for a null record or master, or
            // a master without a network id.
            if (record == null || master == null)
                return PickupIndex.none;
            uint masterId = GetMasterNetId(master);
            if (masterId == 0)
                return PickupIndex.none;
            if (!record.ProcByMaster.ContainsKey(masterId))
                EnsureAllPlayers(record);
            bool proc;
            if (record.ProcByMaster.TryGetValue(masterId, out proc) && proc && record.Candidate != PickupIndex.none)
                return record.Candidate;
            return record.Original;
        }

        private static PendingDrop FindPendingDrop(GenericPickupController pickup, PickupIndex original)
        {
            // Returns the nearest pending drop with the same Original, no older than 3 s and
            // within 8 units, comparing squared distances against 64. Example: pending drops at 5
            // and 7 units give 25 and 49, so the first wins; one at 9 units (81) is never chosen.
            Vector3 position = pickup.transform.position;
            PendingDrop best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < PendingDrops.Count; i++)
            {
                PendingDrop candidate = PendingDrops[i];
                if (candidate == null || candidate.Original != original)
                    continue;
                if (Time.fixedTime - candidate.CreatedAt > 3f)
                    continue;
                float distance = (candidate.Position - position).sqrMagnitude;
                if (distance < bestDistance && distance <= 8f * 8f)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static void CleanupPendingDrops()
        {
            // Backward loop, so RemoveAt does not skip the element after a removed one.
            for (int i = PendingDrops.Count - 1; i >= 0; i--)
            {
                if (PendingDrops[i] == null || Time.fixedTime - PendingDrops[i].CreatedAt > 3f)
                    PendingDrops.RemoveAt(i);
            }
        }

        private static void OpenBossRewardWindow(BossGroup group)
        {
            // A live window for the same boss group is extended to 6 seconds from now instead of
            // opening a second one.
            if (!NetworkServer.active || group == null || IsBazaarScene() || IsPrimeMeridianScene() || IsSolusHeartScene())
                return;
            int groupId = group.GetInstanceID();
            float now = Time.fixedTime;
            for (int i = BossRewardWindows.Count - 1; i >= 0; i--)
            {
                BossRewardWindow existingWindow = BossRewardWindows[i];
                if (existingWindow == null || now > existingWindow.ExpiresAt)
                    continue;
                if (existingWindow.BossGroupInstanceId == groupId)
                {
                    // A repeated reward from the same boss group extends its open window.
                    existingWindow.ExpiresAt = now + 6f;
                    return;
                }
            }

            BossRewardWindow window = new BossRewardWindow
            {
                BossGroupInstanceId = groupId,
                ExpiresAt = now + 6f
            };
            // The snapshot of current pickup ids means only pickups spawned after this call can be
            // claimed by the window.
            foreach (GenericPickupController pickup in FindObjectsOfType<GenericPickupController>())
            {
                if (pickup != null)
                    window.ExistingPickupIds.Add(pickup.GetInstanceID());
            }
            // Pickups near the boss group or the active teleporter count as boss rewards.
            window.Centers.Add(group.transform.position);
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (teleporter != null)
                window.Centers.Add(teleporter.transform.position);
            BossRewardWindows.Add(window);
        }

        private static BossRewardWindow TryClaimBossRewardPickup(GenericPickupController pickup)
        {
            // Windows are checked newest first, after expired ones are pruned. A pickup qualifies
            // when it was not present at opening, is not yet claimed, and lies within 150 units
            // (22500 squared) of a center. The first matching window claims it.
            if (!NetworkServer.active || pickup == null)
                return null;
            CleanupBossRewardWindows();
            int id = pickup.GetInstanceID();
            Vector3 position = pickup.transform.position;
            for (int i = BossRewardWindows.Count - 1; i >= 0; i--)
            {
                BossRewardWindow window = BossRewardWindows[i];
                if (window == null || window.ExistingPickupIds.Contains(id) || window.ClaimedPickupIds.Contains(id))
                    continue;
                bool inWindow = window.Centers.Count == 0;
                foreach (Vector3 center in window.Centers)
                {
                    if ((center - position).sqrMagnitude <= 150f * 150f)
                    {
                        inWindow = true;
                        break;
                    }
                }
                if (!inWindow)
                    continue;

                // Marking the claim keeps a second EnsureGroundRecord call for the same pickup
                // from claiming it again.
                window.ClaimedPickupIds.Add(id);
                return window;
            }
            return null;
        }

        private static void CleanupBossRewardWindows()
        {
            // Backward loop removing windows past ExpiresAt.
            for (int i = BossRewardWindows.Count - 1; i >= 0; i--)
            {
                if (BossRewardWindows[i] == null || Time.fixedTime > BossRewardWindows[i].ExpiresAt)
                    BossRewardWindows.RemoveAt(i);
            }
        }

        private static void CleanupOpenPickerCandidateGroups()
        {
            // Closes candidate groups to new pickers once OpenUntil passes; pickers already
            // assigned keep their group through PickerCandidateGroupByInstance.
            for (int i = OpenPickerCandidateGroups.Count - 1; i >= 0; i--)
            {
                if (OpenPickerCandidateGroups[i] == null || Time.fixedTime > OpenPickerCandidateGroups[i].OpenUntil)
                    OpenPickerCandidateGroups.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------------
        // Client UI reconciliation
        // ------------------------------------------------------------------

        private static PickupIndex GetLocalGroundReplacement(GenericPickupController pickup)
        {
            // Returns the received view for this pickup's network id, or none when no message
            // arrived or the message said to show the original.
            if (pickup == null)
                return PickupIndex.none;
            NetworkInstanceId netId = GetSourceNetId(pickup);
            if (netId == NetworkInstanceId.Invalid)
                return PickupIndex.none;
            PickupIndex value;
            if (!ClientViews.TryGetValue(new ClientKey(KindGround, netId.Value, 0), out value))
                return PickupIndex.none;
            return value;
        }

        private static PickupIndex GetLocalTerminalReplacement(ShopTerminalBehavior terminal)
        {
            // Terminal counterpart, keyed with slot 0.
            if (terminal == null)
                return PickupIndex.none;
            NetworkInstanceId netId = GetSourceNetId(terminal);
            if (netId == NetworkInstanceId.Invalid)
                return PickupIndex.none;
            PickupIndex value;
            if (!ClientViews.TryGetValue(new ClientKey(KindTerminal, netId.Value, 0), out value))
                return PickupIndex.none;
            return value;
        }


        private static GameObject FindPingTarget(PingerController controller, object[] args)
        {
            // Returns the first argument that is a GameObject, or the first whose targetGameObject
            // field or property holds a non-null object; otherwise null.
            if (args != null)
            {
                foreach (object arg in args)
                {
                    GameObject gameObject = arg as GameObject;
                    if (gameObject != null)
                        return gameObject;

                    if (arg != null)
                    {
                        Type argType = arg.GetType();
                        FieldInfo field = AccessTools.Field(argType, "targetGameObject");
                        if (field != null && field.GetValue(arg) is GameObject fObj && fObj != null)
                            return fObj;

                        PropertyInfo prop = AccessTools.Property(argType, "targetGameObject");
                        if (prop != null && prop.CanRead && prop.GetValue(arg, null) is GameObject pObj && pObj != null)
                            return pObj;
                    }
                }
            }

            return null;
        }

        private static GameObject GetCurrentPingTargetFromController(PingerController controller)
        {
            // Reads the pingIndicator member by reflection and returns its target; any failure
            // yields null.
            if (controller == null)
                return null;
            try
            {
                FieldInfo indicatorField = AccessTools.Field(typeof(PingerController), "pingIndicator");
                PropertyInfo indicatorProperty = AccessTools.Property(typeof(PingerController), "pingIndicator");
                PingIndicator indicator = indicatorField != null ? indicatorField.GetValue(controller) as PingIndicator
                    : indicatorProperty != null && indicatorProperty.CanRead ? indicatorProperty.GetValue(controller, null) as PingIndicator
                    : null;
                return indicator != null ? indicator.pingTarget : null;
            }
            catch
            {
                return null;
            }
        }

        private static PingCompatState BeginLocalWorldView(GameObject target)
        {
            // Searches the target, its children and then its parents for a pickup with a local
            // view, and tries a terminal the same way only when no such pickup is found. A pickup
            // match always raises the UI depth, even if the state swap fails, so the host's getter
            // postfixes still return the view. EndLocalWorldView undoes both.
            if (target == null || LocalUserManager.GetFirstLocalUser() == null)
                return null;

            GenericPickupController pickup = target.GetComponent<GenericPickupController>();
            if (pickup == null)
                pickup = target.GetComponentInChildren<GenericPickupController>();
            if (pickup == null)
                pickup = target.GetComponentInParent<GenericPickupController>();
            if (pickup != null)
            {
                PickupIndex replacement = GetLocalGroundReplacement(pickup);
                if (replacement != PickupIndex.none)
                {
                    PingCompatState state = new PingCompatState { Pickup = pickup };
                    LocalPickupUiReadDepth++;
                    state.IncreasedDepth = true;

                    GenericGrantState grantState = new GenericGrantState();
                    if (TryTemporarilySetGenericPickup(pickup, replacement, grantState))
                    {
                        grantState.Changed = true;
                        state.GrantState = grantState;
                    }
                    return state;
                }
            }

            ShopTerminalBehavior terminal = target.GetComponent<ShopTerminalBehavior>();
            if (terminal == null)
                terminal = target.GetComponentInChildren<ShopTerminalBehavior>();
            if (terminal == null)
                terminal = target.GetComponentInParent<ShopTerminalBehavior>();
            if (terminal != null)
            {
                PickupIndex replacement = GetLocalTerminalReplacement(terminal);
                if (replacement != PickupIndex.none)
                {
                    PingCompatState state = new PingCompatState { Terminal = terminal };
                    TryTemporarilySetTerminalPickup(terminal, replacement, state);
                    return state;
                }
            }

            return null;
        }

        private static void EndLocalWorldView(PingCompatState state)
        {
            // Undoes what BeginLocalWorldView did, each part only if it was done.
            if (state == null)
                return;
            if (state.Pickup != null)
                RestoreGenericPickup(state.Pickup, state.GrantState);
            RestoreTerminalPickup(state);
            if (state.IncreasedDepth && LocalPickupUiReadDepth > 0)
                LocalPickupUiReadDepth--;
        }


        private static bool IsLookingGlassItemPingCall()
        {
            // Walks the current stack trace and reports whether any frame is ItemStats.ItemPinged
            // in the optional item-stats mod; errors while walking count as no.
            try
            {
                foreach (StackFrame frame in new StackTrace().GetFrames())
                {
                    MethodBase method = frame != null ? frame.GetMethod() : null;
                    Type declaringType = method != null ? method.DeclaringType : null;
                    if (declaringType == null)
                        continue;
                    if (string.Equals(declaringType.FullName, "LookingGlass.ItemStatsNameSpace.ItemStats", StringComparison.Ordinal) &&
                        string.Equals(method.Name, "ItemPinged", StringComparison.Ordinal))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static GameObject GetCurrentPingTarget(CharacterMaster characterMaster)
        {
            // Finds the master's PingerController and returns the indicator's target. Failing
            // that, it reads currentPing and tries its targetGameObject, then its network
            // identity's GameObject. Errors yield null.
            if (characterMaster == null)
                return null;

            try
            {
                PingerController controller = characterMaster.GetComponent<PingerController>();
                if (controller == null)
                    controller = characterMaster.GetComponentInChildren<PingerController>();
                if (controller == null)
                    return null;

                FieldInfo indicatorField = AccessTools.Field(typeof(PingerController), "pingIndicator");
                PropertyInfo indicatorProperty = AccessTools.Property(typeof(PingerController), "pingIndicator");
                PingIndicator indicator = indicatorField != null ? indicatorField.GetValue(controller) as PingIndicator
                    : indicatorProperty != null && indicatorProperty.CanRead ? indicatorProperty.GetValue(controller, null) as PingIndicator
                    : null;
                if (indicator != null && indicator.pingTarget != null)
                    return indicator.pingTarget;

                FieldInfo pingField = AccessTools.Field(typeof(PingerController), "currentPing");
                PropertyInfo pingProperty = AccessTools.Property(typeof(PingerController), "currentPing");
                object ping = pingField != null ? pingField.GetValue(controller)
                    : pingProperty != null && pingProperty.CanRead ? pingProperty.GetValue(controller, null)
                    : null;
                if (ping != null)
                {
                    Type pingType = ping.GetType();
                    FieldInfo targetField = AccessTools.Field(pingType, "targetGameObject");
                    PropertyInfo targetProperty = AccessTools.Property(pingType, "targetGameObject");
                    GameObject target = targetField != null ? targetField.GetValue(ping) as GameObject
                        : targetProperty != null && targetProperty.CanRead ? targetProperty.GetValue(ping, null) as GameObject
                        : null;
                    if (target != null)
                        return target;

                    object identityObject = null;
                    FieldInfo identityField = AccessTools.Field(pingType, "targetNetworkIdentity");
                    PropertyInfo identityProperty = AccessTools.Property(pingType, "targetNetworkIdentity");
                    if (identityField != null)
                        identityObject = identityField.GetValue(ping);
                    else if (identityProperty != null && identityProperty.CanRead)
                        identityObject = identityProperty.GetValue(ping, null);
                    NetworkIdentity identity = identityObject as NetworkIdentity;
                    if (identity != null)
                        return identity.gameObject;
                }
            }
            catch
            {
            }

            return null;
        }

        private static PickupIndex GetLocalReplacementForPingTarget(GameObject target)
        {
            // Ground pickup view first, then terminal view, each searched on the target, its
            // children and its parents.
            if (target == null)
                return PickupIndex.none;

            GenericPickupController pickup = target.GetComponent<GenericPickupController>();
            if (pickup == null)
                pickup = target.GetComponentInChildren<GenericPickupController>();
            if (pickup == null)
                pickup = target.GetComponentInParent<GenericPickupController>();
            if (pickup != null)
            {
                PickupIndex replacement = GetLocalGroundReplacement(pickup);
                if (replacement != PickupIndex.none)
                    return replacement;
            }

            ShopTerminalBehavior terminal = target.GetComponent<ShopTerminalBehavior>();
            if (terminal == null)
                terminal = target.GetComponentInChildren<ShopTerminalBehavior>();
            if (terminal == null)
                terminal = target.GetComponentInParent<ShopTerminalBehavior>();
            if (terminal != null)
            {
                PickupIndex replacement = GetLocalTerminalReplacement(terminal);
                if (replacement != PickupIndex.none)
                    return replacement;
            }

            return PickupIndex.none;
        }

        private static void ApplyLookingGlassNotificationOverride(PingCompatState state, PickupIndex replacement)
        {
            if (state == null || replacement == PickupIndex.none)
                return;

            if (!state.NotificationOverrideApplied)
            {
                state.PreviousNotificationDepth = LookingGlassPingNotificationDepth;
                state.PreviousNotificationOverride = LookingGlassPingNotificationOverride;
                state.NotificationOverrideApplied = true;
            }

            LookingGlassPingNotificationDepth = state.PreviousNotificationDepth + 1;
            LookingGlassPingNotificationOverride = replacement;
        }

        private static void RestoreLookingGlassNotificationOverride(PingCompatState state)
        {
            if (state == null || !state.NotificationOverrideApplied)
                return;

            LookingGlassPingNotificationDepth = state.PreviousNotificationDepth;
            LookingGlassPingNotificationOverride = state.PreviousNotificationOverride;
        }

        private static bool TryTemporarilySetTerminalPickup(ShopTerminalBehavior terminal, PickupIndex replacement, PingCompatState state)
        {
            // Saves the terminal's current pickup and writes the replacement, through a
            // UniquePickup or PickupIndex field first, then through a readable and writable
            // property. TerminalChanged is set only after a write, and RestoreTerminalPickup
            // checks it; errors return false.
            if (terminal == null || replacement == PickupIndex.none || state == null)
                return false;
            try
            {
                if (ShopTerminalPickupField != null)
                {
                    object original = ShopTerminalPickupField.GetValue(terminal);
                    Type t = ShopTerminalPickupField.FieldType;
                    if (t == typeof(UniquePickup))
                    {
                        state.TerminalOriginalValue = original;
                        state.TerminalUsedProperty = false;
                        ShopTerminalPickupField.SetValue(terminal, new UniquePickup(replacement));
                        state.TerminalChanged = true;
                        return true;
                    }
                    if (t == typeof(PickupIndex))
                    {
                        state.TerminalOriginalValue = original;
                        state.TerminalUsedProperty = false;
                        ShopTerminalPickupField.SetValue(terminal, replacement);
                        state.TerminalChanged = true;
                        return true;
                    }
                }

                if (ShopTerminalPickupProperty != null && ShopTerminalPickupProperty.CanRead && ShopTerminalPickupProperty.CanWrite)
                {
                    object original = ShopTerminalPickupProperty.GetValue(terminal, null);
                    Type propertyType = ShopTerminalPickupProperty.PropertyType;
                    state.TerminalOriginalValue = original;
                    state.TerminalUsedProperty = true;
                    if (propertyType == typeof(UniquePickup))
                        ShopTerminalPickupProperty.SetValue(terminal, new UniquePickup(replacement), null);
                    else if (propertyType == typeof(PickupIndex))
                        ShopTerminalPickupProperty.SetValue(terminal, replacement, null);
                    else
                        return false;
                    state.TerminalChanged = true;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static void RestoreTerminalPickup(PingCompatState state)
        {
            // Writes the saved value back through the same path the swap used, and does nothing
            // when no write happened.
            if (state == null || !state.TerminalChanged || state.Terminal == null)
                return;
            try
            {
                if (state.TerminalUsedProperty && ShopTerminalPickupProperty != null && ShopTerminalPickupProperty.CanWrite)
                    ShopTerminalPickupProperty.SetValue(state.Terminal, state.TerminalOriginalValue, null);
                else if (ShopTerminalPickupField != null)
                    ShopTerminalPickupField.SetValue(state.Terminal, state.TerminalOriginalValue);
            }
            catch
            {
            }
        }

        internal static void ReceiveViewSync(byte kind, NetworkInstanceId netId, int slot, byte pickupType, int catalogIndex)
        {
            // Stores the view, including none, then applies it right away; ClientSweep re-applies
            // it later. Views arriving in a bazaar scene are dropped.
            if (IsBazaarScene())
                return;

            PickupIndex replacement = PickupWireRef.ToPickup(pickupType, catalogIndex);
            ClientKey key = new ClientKey(kind, netId.Value, slot);
            ClientViews[key] = replacement;
            ApplyClientKey(key, replacement);
        }

        private static void ClientSweep()
        {
            // Re-applies every stored view so displays keep showing the personal pickup; the
            // snapshot is needed because ApplyClientKey can remove keys.
            if (IsBazaarScene())
            {
                ClientViews.Clear();
                ClientPickerOriginals.Clear();
                return;
            }

            foreach (KeyValuePair<ClientKey, PickupIndex> kvp in ClientViews.ToArray())
                ApplyClientKey(kvp.Key, kvp.Value);
        }

        private static void ApplyClientKey(ClientKey key, PickupIndex replacement)
        {
            // A missing network object keeps the key for a later sweep. Ground and terminal views
            // repaint the display with the view, or with the actual pickup when the view is none.
            // Keys whose source became ineligible, excluded or unsupported are removed, and
            // unavailable or empty terminals also get their display cleared.
            NetworkInstanceId netId = new NetworkInstanceId(key.NetId);
            GameObject go = Util.FindNetworkObject(netId);
            if (go == null)
                return;

            if (key.Kind == KindGround)
            {
                GenericPickupController pickup = go.GetComponent<GenericPickupController>();
                if (pickup == null)
                    pickup = go.GetComponentInChildren<GenericPickupController>();
                if (pickup == null || pickup.pickupDisplay == null)
                    return;
                // Reads the backing state, because on a client the patched pickup getter would
                // return the view instead of the real pickup.
                PickupIndex actual = GetRawGenericPickupIndex(pickup);
                if (actual == PickupIndex.none || IsExcludedLootSource(pickup) || !IsEligibleForReplacement(actual))
                {
                    ClientViews.Remove(key);
                    return;
                }
                PickupIndex shown = replacement != PickupIndex.none ? replacement : actual;
                SetPickupDisplay(pickup.pickupDisplay, shown);
            }
            else if (key.Kind == KindTerminal)
            {
                ShopTerminalBehavior terminal = go.GetComponent<ShopTerminalBehavior>();
                if (terminal == null)
                    terminal = go.GetComponentInChildren<ShopTerminalBehavior>();
                if (terminal == null)
                    terminal = go.GetComponentInParent<ShopTerminalBehavior>();
                if (terminal == null || terminal.pickupDisplay == null)
                    return;
                if (IsBazaarScene() || IsExcludedLootSource(terminal))
                {
                    ClientViews.Remove(key);
                    return;
                }
                if (!IsTerminalAvailable(terminal))
                {
                    ClientViews.Remove(key);
                    ClearPickupDisplay(terminal.pickupDisplay);
                    return;
                }
                PickupIndex actual = GetTerminalPickupIndex(terminal);
                if (actual == PickupIndex.none)
                {
                    ClientViews.Remove(key);
                    ClearPickupDisplay(terminal.pickupDisplay);
                    return;
                }
                if (!IsEligibleForReplacement(actual))
                {
                    ClientViews.Remove(key);
                    return;
                }
                PickupIndex shown = replacement != PickupIndex.none ? replacement : actual;
                SetPickupDisplay(terminal.pickupDisplay, shown);
            }
            else if (key.Kind == KindPicker)
            {
                PickupPickerController picker = go.GetComponent<PickupPickerController>();
                if (picker == null) picker = go.GetComponentInChildren<PickupPickerController>();
                if (picker == null)
                    return;
                if (!IsSupportedPicker(picker))
                {
                    ClientViews.Remove(key);
                    return;
                }
                ApplyPickerClientView(picker, key, replacement);
            }
        }

        private static void SetPickupDisplay(PickupDisplay display, PickupIndex pickupIndex)
        {
            // Ignores none, so an empty display only comes from ClearPickupDisplay.
            if (display == null || pickupIndex == PickupIndex.none)
                return;
            try
            {
                UniquePickup uniquePickup = new UniquePickup(pickupIndex);
                display.SetPickup(ref uniquePickup, false);
            }
            catch (Exception ex)
            {
                if (LogDecisions != null && LogDecisions.Value)
                    Instance?.Logger.LogWarning("Could not set personalized PickupDisplay: " + ex.Message);
            }
        }

        private static void ClearPickupDisplay(PickupDisplay display)
        {
            // Sets an empty pickup on the display; errors are ignored.
            if (display == null)
                return;
            try
            {
                UniquePickup empty = new UniquePickup(PickupIndex.none);
                display.SetPickup(ref empty, false);
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------
        // Picker client UI sync
        // ------------------------------------------------------------------

        private static void ApplyPickerClientView(PickupPickerController picker, ClientKey key, PickupIndex replacement)
        {
            // Records the first option pickup seen for this key in ClientPickerOriginals; options
            // are rewritten only during OnDisplayBegin by PickerDisplayPatch.
            Array options = GetPickerOptions(picker);
            if (options == null || key.Slot < 0 || key.Slot >= options.Length)
                return;

            object option = options.GetValue(key.Slot);
            if (option == null || !TryReadPickerOptionPickup(option, out PickupIndex actual, out bool _, out MemberInfo _))
                return;

            if (!ClientPickerOriginals.TryGetValue(key, out PickupIndex original))
            {
                original = actual;
                ClientPickerOriginals[key] = original;
            }
        }

        private static bool IsSupportedPicker(PickupPickerController picker)
        {
            // Bazaar and meridian scenes are never supported, and neither is any picker with a
            // FalseSon, PrimeMeridian or MeridianReward ancestor. Otherwise, a picker on or under
            // an OptionChestBehavior is supported, as is one whose own or ancestor name contains
            // one of the listed words; everything else is skipped.
            if (picker == null || IsBazaarScene()) return false;
            if (IsPrimeMeridianScene()) return false;

            Transform transform = picker.transform;
            while (transform != null)
            {
                string objectName = transform.name ?? string.Empty;
                if (objectName.IndexOf("FalseSon", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("PrimeMeridian", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("MeridianReward", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
                transform = transform.parent;
            }

            // Optional red/Void chests use this concrete component.
            if (picker.GetComponent<OptionChestBehavior>() != null || picker.GetComponentInParent<OptionChestBehavior>() != null)
                return true;

            // Otherwise limit this to known item-choice displays.
            Transform t = picker.transform;
            while (t != null)
            {
                string name = t.name ?? string.Empty;
                if (name.IndexOf("OptionPickup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("VoidPotential", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("FragmentPotentialPickup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Blessing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Fragment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Halcyon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Aurelionite", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                t = t.parent;
            }
            return false;
        }

        private static Array GetPickerOptions(PickupPickerController picker)
        {
            // Field first, then property; the field path returns the picker's own array, so
            // editing its elements edits the picker.
            try
            {
                if (PickerOptionsField != null)
                    return PickerOptionsField.GetValue(picker) as Array;
                if (PickerOptionsProperty != null && PickerOptionsProperty.CanRead)
                    return PickerOptionsProperty.GetValue(picker, null) as Array;
            }
            catch
            {
            }
            return null;
        }

        private static void SetPickerOptions(PickupPickerController picker, Array options)
        {
            try
            {
                if (PickerOptionsField != null)
                    PickerOptionsField.SetValue(picker, options);
                else if (PickerOptionsProperty != null && PickerOptionsProperty.CanWrite)
                    PickerOptionsProperty.SetValue(picker, options, null);
            }
            catch
            {
            }
        }

        private static bool IsPickerOptionAvailable(object option)
        {
            // Options without a bool available member count as available.
            if (option == null)
                return false;
            Type t = option.GetType();
            FieldInfo availableField = AccessTools.Field(t, "available");
            if (availableField != null && availableField.FieldType == typeof(bool))
                return (bool)availableField.GetValue(option);
            PropertyInfo availableProperty = AccessTools.Property(t, "available");
            if (availableProperty != null && availableProperty.PropertyType == typeof(bool) && availableProperty.CanRead)
                return (bool)availableProperty.GetValue(option, null);
            return true;
        }

        private static bool TryReadPickerOptionPickup(object option, out PickupIndex pickupIndex, out bool usesUniquePickup, out MemberInfo member)
        {
            // Looks for a member whose name contains "pickup", in this order: UniquePickup field,
            // readable UniquePickup property, PickupIndex field, readable PickupIndex property.
            // The member found, and whether it is a UniquePickup, let TryWritePickerOptionPickup
            // write the same member back. A none pickup returns false.
            pickupIndex = PickupIndex.none;
            usesUniquePickup = false;
            member = null;
            if (option == null)
                return false;
            Type t = option.GetType();

            FieldInfo uniqueField = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(f => f.FieldType == typeof(UniquePickup) && f.Name.IndexOf("pickup", StringComparison.OrdinalIgnoreCase) >= 0);
            if (uniqueField != null)
            {
                UniquePickup unique = (UniquePickup)uniqueField.GetValue(option);
                pickupIndex = unique.pickupIndex;
                usesUniquePickup = true;
                member = uniqueField;
                return pickupIndex != PickupIndex.none;
            }

            PropertyInfo uniqueProperty = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.PropertyType == typeof(UniquePickup) && p.Name.IndexOf("pickup", StringComparison.OrdinalIgnoreCase) >= 0 && p.CanRead);
            if (uniqueProperty != null)
            {
                UniquePickup unique = (UniquePickup)uniqueProperty.GetValue(option, null);
                pickupIndex = unique.pickupIndex;
                usesUniquePickup = true;
                member = uniqueProperty;
                return pickupIndex != PickupIndex.none;
            }

            FieldInfo indexField = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(f => f.FieldType == typeof(PickupIndex) && f.Name.IndexOf("pickup", StringComparison.OrdinalIgnoreCase) >= 0);
            if (indexField != null)
            {
                pickupIndex = (PickupIndex)indexField.GetValue(option);
                member = indexField;
                return pickupIndex != PickupIndex.none;
            }

            PropertyInfo indexProperty = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.PropertyType == typeof(PickupIndex) && p.Name.IndexOf("pickup", StringComparison.OrdinalIgnoreCase) >= 0 && p.CanRead);
            if (indexProperty != null)
            {
                pickupIndex = (PickupIndex)indexProperty.GetValue(option, null);
                member = indexProperty;
                return pickupIndex != PickupIndex.none;
            }

            return false;
        }

        private static bool TryWritePickerOptionPickup(ref object option, PickupIndex replacement, bool usesUniquePickup, MemberInfo member)
        {
            // option must be the boxed struct; SetValue edits that box, which the caller then
            // stores into the array. A read-only property or any error returns false.
            try
            {
                object value = usesUniquePickup ? (object)new UniquePickup(replacement) : replacement;
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(option, value);
                    return true;
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null && property.CanWrite)
                {
                    property.SetValue(option, value, null);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }


        private static int ExtractChoiceIndex(object[] args)
        {
            // First int argument, or -1, which callers reject as out of range.
            if (args == null) return -1;
            foreach (object arg in args)
                if (arg is int i) return i;
            return -1;
        }

        private static CharacterMaster GetPickerParticipant(PickupPickerController picker)
        {
            // The participant of the picker's NetworkUIPromptController, or null when the picker
            // has none.
            NetworkUIPromptController prompt = picker.GetComponent<NetworkUIPromptController>();
            return prompt != null ? prompt.currentParticipantMaster : null;
        }

        private static PickupIndex GetCreatePickupInfoIndex(GenericPickupController.CreatePickupInfo info)
        {
            // Boxes the struct once and tries pickupState, pickup and pickupIndex, field before
            // property, returning the first that holds a pickup other than none.
            object boxed = info;
            Type t = boxed.GetType();
            string[] names = { "pickupState", "pickup", "pickupIndex" };
            foreach (string name in names)
            {
                try
                {
                    FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    PickupIndex result;
                    if (field != null && TryExtractPickupIndex(field.GetValue(boxed), out result))
                        return result;
                    PropertyInfo prop = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    PickupIndex propResult;
                    if (prop != null && prop.CanRead && TryExtractPickupIndex(prop.GetValue(boxed, null), out propResult))
                        return propResult;
                }
                catch
                {
                }
            }
            return PickupIndex.none;
        }

        private static PickupIndex GetGenericPickupIndex(GenericPickupController gpc)
        {
            // Goes through the pickup property, whose getter postfix may return the local view on
            // clients or inside a wrapped UI read; exceptions give none.
            try { return gpc.pickup.pickupIndex; }
            catch { return PickupIndex.none; }
        }

        private static PickupIndex GetRawGenericPickupIndex(GenericPickupController gpc)
        {
            // Real pickup from the backing field, falling back to the property read when the field
            // is missing or holds none.
            try
            {
                PickupIndex raw;
                if (GenericPickupStateField != null && TryExtractPickupIndex(GenericPickupStateField.GetValue(gpc), out raw))
                    return raw;
            }
            catch
            {
            }
            return GetGenericPickupIndex(gpc);
        }

        private static PickupIndex GetTerminalPickupIndex(ShopTerminalBehavior terminal)
        {
            // Exceptions give none, which callers treat as no pickup.
            try { return terminal.CurrentPickup().pickupIndex; }
            catch { return PickupIndex.none; }
        }

        // ------------------------------------------------------------------
        // Chest and extraction helpers
        // ------------------------------------------------------------------

        private static PickupIndex GetChestPickupIndex(ChestBehavior chest)
        {
            // Tries currentPickup, dropPickup and their Network-prefixed names, field then
            // property, returning the first non-none pickup.
            if (chest == null)
                return PickupIndex.none;
            Type t = typeof(ChestBehavior);
            string[] names = { "currentPickup", "dropPickup", "NetworkcurrentPickup", "NetworkdropPickup" };
            foreach (string name in names)
            {
                try
                {
                    FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    PickupIndex fromField;
                    if (field != null && TryExtractPickupIndex(field.GetValue(chest), out fromField))
                        return fromField;
                    PropertyInfo prop = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    PickupIndex fromProp;
                    if (prop != null && prop.CanRead && TryExtractPickupIndex(prop.GetValue(chest, null), out fromProp))
                        return fromProp;
                }
                catch
                {
                }
            }
            return PickupIndex.none;
        }

        private static bool TryExtractPickupIndex(object value, out PickupIndex pickupIndex)
        {
            // Accepts a PickupIndex, a UniquePickup, or any object with a pickupIndex field or
            // property of type PickupIndex; none counts as failure.
            pickupIndex = PickupIndex.none;
            if (value == null)
                return false;
            if (value is PickupIndex direct)
            {
                pickupIndex = direct;
                return direct != PickupIndex.none;
            }
            if (value is UniquePickup unique)
            {
                pickupIndex = unique.pickupIndex;
                return pickupIndex != PickupIndex.none;
            }
            try
            {
                Type t = value.GetType();
                FieldInfo field = t.GetField("pickupIndex", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(PickupIndex))
                {
                    pickupIndex = (PickupIndex)field.GetValue(value);
                    return pickupIndex != PickupIndex.none;
                }
                PropertyInfo prop = t.GetProperty("pickupIndex", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (prop != null && prop.CanRead && prop.PropertyType == typeof(PickupIndex))
                {
                    pickupIndex = (PickupIndex)prop.GetValue(value, null);
                    return pickupIndex != PickupIndex.none;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool IsBazaarScene()
        {
            // Case-insensitive substring test on the base scene name; without SceneInfo the name
            // is empty and the result is false.
            try
            {
                SceneDef def = SceneInfo.instance != null ? SceneInfo.instance.sceneDef : null;
                string baseName = def != null ? def.baseSceneName : string.Empty;
                return string.Equals(baseName, "bazaar", StringComparison.OrdinalIgnoreCase)
                    || baseName.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPrimeMeridianScene()
        {
            // Same substring test for meridian.
            try
            {
                SceneDef def = SceneInfo.instance != null ? SceneInfo.instance.sceneDef : null;
                string baseName = def != null ? def.baseSceneName : string.Empty;
                return string.Equals(baseName, "meridian", StringComparison.OrdinalIgnoreCase)
                    || baseName.IndexOf("meridian", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static bool IsSolusHeartScene()
        {
            // Same substring test for solusweb.
            try
            {
                SceneDef def = SceneInfo.instance != null ? SceneInfo.instance.sceneDef : null;
                string baseName = def != null ? def.baseSceneName : string.Empty;
                return string.Equals(baseName, "solusweb", StringComparison.OrdinalIgnoreCase)
                    || baseName.IndexOf("solusweb", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static BossGroup GetActiveTeleporterBossGroup()
        {
            try
            {
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                if (teleporter == null)
                    return null;
                FieldInfo field = AccessTools.Field(typeof(TeleporterInteraction), "bossGroup");
                if (field != null)
                    return field.GetValue(teleporter) as BossGroup;
                PropertyInfo property = AccessTools.Property(typeof(TeleporterInteraction), "bossGroup");
                if (property != null && property.CanRead)
                    return property.GetValue(teleporter, null) as BossGroup;
            }
            catch
            {
            }
            return null;
        }

        private static bool IsTeleporterBossGroup(BossGroup group)
        {
            if (group == null || IsPrimeMeridianScene() || IsBazaarScene())
                return false;
            BossGroup active = GetActiveTeleporterBossGroup();
            if (active != null && ReferenceEquals(active, group))
                return true;
            // Defensive fallback for boss groups attached below their teleporter controller.
            if (group.GetComponentInParent<TeleporterInteraction>() != null)
                return true;
            for (Transform t = group.transform; t != null; t = t.parent)
            {
                string name = t.name ?? string.Empty;
                if (name.IndexOf("Teleporter", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }


        private static PickupIndex GetOrCreateGroupedCandidate(Dictionary<PickupIndex, PickupIndex> candidates, PickupIndex original)
        {
            // One candidate per original per dictionary, and ineligible originals get none. A
            // failed pick is not stored, so the next call tries again.
            if (candidates == null || original == PickupIndex.none || !IsEligibleForReplacement(original))
                return PickupIndex.none;
            PickupIndex existing;
            if (candidates.TryGetValue(original, out existing) && existing != PickupIndex.none)
                return existing;
            PickupIndex created = PickLunarCandidateForOriginal(original);
            if (created != PickupIndex.none)
                candidates[original] = created;
            return created;
        }

        private static CandidateGroup GetOrAssignPickerCandidateGroup(PickupPickerController picker)
        {
            // Share only authoritative server picker instances.
            if (!NetworkServer.active || picker == null)
                return null;

            int pickerId = picker.GetInstanceID();
            CandidateGroup existing;
            if (PickerCandidateGroupByInstance.TryGetValue(pickerId, out existing))
                return existing;

            Array options = GetPickerOptions(picker);
            string signature = BuildPickerSignature(options);
            if (string.IsNullOrEmpty(signature))
                return null;

            float now = Time.fixedTime;
            Vector3 center = picker.transform.position;
            for (int i = OpenPickerCandidateGroups.Count - 1; i >= 0; i--)
            {
                CandidateGroup group = OpenPickerCandidateGroups[i];
                if (group == null || now > group.OpenUntil)
                {
                    OpenPickerCandidateGroups.RemoveAt(i);
                    continue;
                }
                if (!string.Equals(group.Signature, signature, StringComparison.Ordinal))
                    continue;
                if ((group.Center - center).sqrMagnitude > 50f * 50f)
                    continue;

                group.PickerInstanceIds.Add(pickerId);
                PickerCandidateGroupByInstance[pickerId] = group;
                return group;
            }

            CandidateGroup created = new CandidateGroup { Signature = signature, Center = center, OpenUntil = now + 1.5f };
            created.PickerInstanceIds.Add(pickerId);
            OpenPickerCandidateGroups.Add(created);
            PickerCandidateGroupByInstance[pickerId] = created;
            return created;
        }

        private static string BuildPickerSignature(Array options)
        {
            // Each option becomes its wire "type:index" string, and sorting makes option order
            // irrelevant. Example: equipment 3 and item 7 give "1:7|2:3". Any unreadable option
            // returns an empty signature.
            if (options == null || options.Length == 0)
                return string.Empty;
            List<string> parts = new List<string>(options.Length);
            for (int i = 0; i < options.Length; i++)
            {
                object option = options.GetValue(i);
                PickupIndex actual;
                if (option == null || !TryReadPickerOptionPickup(option, out actual, out bool _, out MemberInfo _))
                    return string.Empty;
                PickupWireRef wire = PickupWireRef.FromPickup(actual);
                parts.Add(wire.Type.ToString() + ":" + wire.CatalogIndex);
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join("|", parts.ToArray());
        }

        private static bool IsTerminalAvailable(ShopTerminalBehavior terminal)
        {
            // Unavailable when its PurchaseInteraction, on itself or a parent, is not available,
            // or when it holds no pickup; errors from the purchase check are ignored.
            if (terminal == null)
                return false;
            try
            {
                PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                if (purchase == null)
                    purchase = terminal.GetComponentInParent<PurchaseInteraction>();
                if (purchase != null && !purchase.available)
                    return false;
            }
            catch
            {
            }

            return GetTerminalPickupIndex(terminal) != PickupIndex.none;
        }

        private static void RemoveServerRecord(Component source, byte kind, int slot)
        {
            // Removes by key; a missing record is simply left missing.
            if (source == null)
                return;
            ServerRecords.Remove(MakeServerKey(source, kind, slot));
        }

        private static void ClearTerminalClientState(ShopTerminalBehavior terminal)
        {
            // Client-side cleanup: forgets the terminal's view and empties its display.
            if (terminal == null)
                return;
            NetworkInstanceId netId = GetSourceNetId(terminal);
            if (netId != NetworkInstanceId.Invalid)
                ClientViews.Remove(new ClientKey(KindTerminal, netId.Value, 0));
            if (terminal.pickupDisplay != null)
                ClearPickupDisplay(terminal.pickupDisplay);
        }

        private static bool IsExcludedLootSource(Component source)
        {
            // Every source is excluded in a bazaar scene, and a null source otherwise is not.
            // Otherwise the source and its ancestors are checked by name and by a
            // PurchaseInteraction carrying the SCAVBACKPACK_NAME token.
            if (IsBazaarScene())
                return true;
            if (source == null)
                return false;
            // Scav Backpack / Scav Sack are teleporter monster loot, not player pickups.
            Transform t = source.transform;
            while (t != null)
            {
                string objectName = t.name ?? string.Empty;
                if (objectName.IndexOf("ScavBackpack", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("ScavengerBackpack", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("ScavSack", StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("ScavengerSack", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                PurchaseInteraction purchase = t.GetComponent<PurchaseInteraction>();
                if (purchase != null && string.Equals(purchase.displayNameToken, "SCAVBACKPACK_NAME", StringComparison.OrdinalIgnoreCase))
                    return true;
                t = t.parent;
            }
            return false;
        }

        private static bool IsEligibleForReplacement(PickupIndex pickupIndex)
        {
            // Only non-Lunar items and equipment qualify. Items are rejected for Lunar tier,
            // BrotherBlacklist, WorldUnique or PowerCube. Equipment is rejected when Lunar, an
            // elite's equipment, or named like an affix or elite. Anything with neither index is
            // rejected.
            if (pickupIndex == PickupIndex.none)
                return false;
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null || def.isLunar)
                return false;
            if (def.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item == null || item.tier == ItemTier.Lunar)
                    return false;
                if (item.tags != null && Array.IndexOf(item.tags, ItemTag.BrotherBlacklist) >= 0)
                    return false;
                if (item.ContainsTag(ItemTag.WorldUnique))
                    return false;
                string itemName = item.name ?? string.Empty;
                string token = item.nameToken ?? string.Empty;
                if (string.Equals(itemName, "PowerCube", StringComparison.OrdinalIgnoreCase) ||
                    token.IndexOf("ITEM_POWERCUBE", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
                return true;
            }
            if (def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef eq = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (eq == null || eq.isLunar)
                    return false;
                if (IsEliteEquipment(eq))
                    return false;
                string eqName = eq.name ?? string.Empty;
                string token = eq.nameToken ?? string.Empty;
                if (eqName.IndexOf("Affix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    token.IndexOf("AFFIX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    eqName.StartsWith("Elite", StringComparison.OrdinalIgnoreCase) ||
                    token.IndexOf("EQUIPMENT_ELITE", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
                return true;
            }
            return false;
        }

        private static bool IsEliteEquipment(EquipmentDef equipment)
        {
            // Looks for an EliteDef whose eliteEquipmentDef is this exact equipment: first in an
            // eliteDefs field or property, then in eliteList, converting non-EliteDef entries
            // through a one-argument GetEliteDef. Reflection errors mean not elite.
            if (equipment == null)
                return false;
            try
            {
                Type catalog = typeof(EliteCatalog);

                FieldInfo defField = catalog.GetField("eliteDefs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (defField != null && ContainsEliteEquipment(defField.GetValue(null) as IEnumerable, equipment))
                    return true;
                PropertyInfo defProperty = catalog.GetProperty("eliteDefs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (defProperty != null && defProperty.CanRead &&
                    ContainsEliteEquipment(defProperty.GetValue(null, null) as IEnumerable, equipment))
                    return true;

                object values = null;
                FieldInfo listField = catalog.GetField("eliteList", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (listField != null)
                    values = listField.GetValue(null);
                else
                {
                    PropertyInfo listProperty = catalog.GetProperty("eliteList", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (listProperty != null && listProperty.CanRead)
                        values = listProperty.GetValue(null, null);
                }
                IEnumerable enumerable = values as IEnumerable;
                if (enumerable != null)
                {
                    MethodInfo getter = catalog.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == "GetEliteDef" && m.GetParameters().Length == 1);
                    foreach (object raw in enumerable)
                    {
                        EliteDef def = raw as EliteDef;
                        if (def == null && getter != null)
                        {
                            try { def = getter.Invoke(null, new object[] { raw }) as EliteDef; }
                            catch { }
                        }
                        if (def != null && ReferenceEquals(def.eliteEquipmentDef, equipment))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool ContainsEliteEquipment(IEnumerable values, EquipmentDef equipment)
        {
            // Reference comparison against each EliteDef's equipment; entries that are not
            // EliteDef are skipped.
            if (values == null || equipment == null)
                return false;
            foreach (object raw in values)
            {
                EliteDef def = raw as EliteDef;
                if (def != null && ReferenceEquals(def.eliteEquipmentDef, equipment))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Random selection
        // ------------------------------------------------------------------

        private static PickupIndex PickLunarCandidateForOriginal(PickupIndex original)
        {
            // Keeps the kind: an item original draws only Lunar items and an equipment original
            // only Lunar equipment, from the run's available Lunar list. Example: an item original
            // with a filtered pool of 12 Lunar items draws its index with RangeInt(0, 12). An
            // empty list or pool gives none.
            PickupDef originalDef = PickupCatalog.GetPickupDef(original);
            if (originalDef == null)
                return PickupIndex.none;

            bool requireItem = originalDef.itemIndex != ItemIndex.None;
            bool requireEquipment = originalDef.equipmentIndex != EquipmentIndex.None;
            if (!requireItem && !requireEquipment)
                return PickupIndex.none;
            if (Run.instance == null || Run.instance.availableLunarCombinedDropList == null || Run.instance.availableLunarCombinedDropList.Count == 0)
                return PickupIndex.none;

            List<PickupIndex> pool = Run.instance.availableLunarCombinedDropList
                .Where(candidate =>
                {
                    PickupDef def = PickupCatalog.GetPickupDef(candidate);
                    if (def == null || !def.isLunar)
                        return false;
                    if (requireItem)
                        return def.itemIndex != ItemIndex.None;
                    return requireEquipment && def.equipmentIndex != EquipmentIndex.None;
                })
                .ToList();
            if (pool.Count == 0)
                return PickupIndex.none;

            EnsureRng();
            return pool[PersonalRng.RangeInt(0, pool.Count)];
        }

        private static PickupIndex PickLunarCandidate(bool itemsOnly)
        {
            // Draws from the whole list until a match, up to max(16, twice the list size)
            // attempts; with 10 entries that is 20 attempts, after which none is returned.
            if (Run.instance == null || Run.instance.availableLunarCombinedDropList == null || Run.instance.availableLunarCombinedDropList.Count == 0)
                return PickupIndex.none;

            EnsureRng();
            List<PickupIndex> pool = Run.instance.availableLunarCombinedDropList;
            for (int attempt = 0; attempt < Math.Max(16, pool.Count * 2); attempt++)
            {
                PickupIndex candidate = pool[PersonalRng.RangeInt(0, pool.Count)];
                PickupDef def = PickupCatalog.GetPickupDef(candidate);
                if (def == null || !def.isLunar)
                    continue;
                if (itemsOnly && def.itemIndex == ItemIndex.None)
                    continue;
                return candidate;
            }
            return PickupIndex.none;
        }

        private static bool RollChance(int stacks)
        {
            // The chance is stacks times the per-stack value, clamped to 1. Example: 3 stacks at
            // 0.05 give 0.15, so the roll succeeds when the normalized draw is below 0.15. Zero or
            // negative stacks fail without drawing.
            if (stacks <= 0) return false;
            EnsureRng();
            float chance = Mathf.Clamp01(ChancePerStack.Value * stacks);
            return PersonalRng.nextNormalizedFloat < chance;
        }

        private static void EnsureRng()
        {
            // Lazy fallback seeding for rolls made before any run has seeded the generator.
            if (PersonalRng == null)
                PersonalRng = new Xoroshiro128Plus(++FallbackSeedCounter);
        }

        private static int CountAllPlayerEulogyStacks()
        {
            // Sums effective Eulogy Zero counts over all player masters that have an inventory.
            int total = 0;
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc != null && pcmc.master != null && pcmc.master.inventory != null)
                    total += pcmc.master.inventory.GetItemCountEffective(DLC1Content.Items.RandomlyLunar.itemIndex);
            }
            return total;
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------

        private static uint GetMasterNetId(CharacterMaster master)
        {
            // 0 means no usable id; callers skip such masters.
            if (master == null)
                return 0;
            try
            {
                return master.netId.Value;
            }
            catch
            {
                return 0;
            }
        }

        private static NetworkInstanceId GetSourceNetId(Component source)
        {
            // Uses the NetworkIdentity on the component or on a parent; Invalid when neither has
            // one.
            if (source == null)
                return NetworkInstanceId.Invalid;
            NetworkIdentity identity = source.GetComponent<NetworkIdentity>();
            if (identity == null)
                identity = source.GetComponentInParent<NetworkIdentity>();
            return identity != null ? identity.netId : NetworkInstanceId.Invalid;
        }

        private static string GetPlayerName(CharacterMaster master)
        {
            // Falls back to "player" when there is no network user or on error; used only in log
            // text.
            try
            {
                NetworkUser user = master.playerCharacterMasterController != null ? master.playerCharacterMasterController.networkUser : null;
                return user != null ? user.userName : "player";
            }
            catch
            {
                return "player";
            }
        }

        private static ServerKey MakeServerKey(Component source, byte kind, int slot)
        {
            // Slot 0 is used for every kind except pickers.
            return new ServerKey(kind, source != null ? source.GetInstanceID() : 0, slot);
        }

        private static ServerRecord GetServerRecord(Component source, byte kind, int slot)
        {
            // Lookup only; this never creates a record.
            if (source == null)
                return null;
            ServerRecords.TryGetValue(MakeServerKey(source, kind, slot), out ServerRecord record);
            return record;
        }
    }
}
