/*
 * Loads the hex mod: it registers network messages, hooks the game events that HexRunState
 * handles, and runs the per-stage pick flow. When the teleporter boss group is defeated on the
 * server, a choice is marked pending; the next attempt to leave the stage is held back while every
 * player who can still gain a hex gets a picker. Remote players are sent a message, a local player
 * gets the on-screen UI, and in batch mode the first rolled option is taken. Each valid selection
 * removes that player from the pending set, and once it is empty the departure is replayed on the
 * next frame with the pending flag cleared, so it goes through.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexedRisk;

/// <summary>
/// Both R2API modules are hard dependencies because messages and stat hooks are registered in
/// Awake.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID identifies the plugin to BepInEx and must stay the same for configs and dependents
    /// to match.
    /// </summary>
    public const string PluginGuid = "com.cyrarix.hexedrisk";
    public const string PluginName = "HexedRisk";
    public const string PluginVersion = "1.0.1";

    internal static ManualLogSource Log { get; private set; }
    internal static Plugin Instance { get; private set; }

    private ConfigEntry<int> _rerollsPerStage;
    /// <summary>
    /// Instance id of the last teleporter boss group already handled; int.MinValue means none this
    /// stage.
    /// </summary>
    private int _lastBossGroupId = int.MinValue;
    private HexPickerUI _picker;
    private ConfigEntry<bool> _showActiveHexes;
    /// <summary>
    /// Set by a teleporter boss defeat and consumed when the stage is left.
    /// </summary>
    private bool _hexChoicePending;
    private bool _waitingForSelection;
    /// <summary>
    /// Stops ContinueToNextStage from being started twice when both FixedUpdate and SelectHex find
    /// the pending set empty.
    /// </summary>
    private bool _continuationScheduled;
    /// <summary>
    /// Masters that still owe a pick before the held stage advance can go ahead.
    /// </summary>
    private readonly HashSet<CharacterMaster> _pendingPlayers = new();
    private Stage _pendingStage;
    private SceneDef _pendingDestination;

    /// <summary>
    /// Messages and hooks are registered once here and removed in OnDestroy.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Instance = this;
        // The reroll count is clamped to between 0 and 99 when it is used.
        _rerollsPerStage = Config.Bind("General", "RerollsPerStage", 3,
            "每次击败传送器 Boss 后可刷新的次数。范围 0-99。");
        _showActiveHexes = Config.Bind("UI", "ShowActiveHexes", true,
            "在屏幕左上角显示本局已选海克斯；游戏内按 F7 临时隐藏。");
        _picker = new HexPickerUI(SubmitHex, _showActiveHexes);
        NetworkingAPI.RegisterMessageType<HexStateMessage>();
        NetworkingAPI.RegisterMessageType<OpenHexPickerMessage>();
        NetworkingAPI.RegisterMessageType<SelectHexMessage>();
        NetworkingAPI.RegisterMessageType<GetExcitedMessage>();
        NetworkingAPI.RegisterMessageType<TapDancerMessage>();
        NetworkingAPI.RegisterMessageType<ShrinkEngineMessage>();
        NetworkingAPI.RegisterMessageType<TankEngineMessage>();

        Run.onRunStartGlobal += OnRunStart;
        Run.onRunDestroyGlobal += OnRunDestroy;
        Stage.onServerStageBegin += OnServerStageBegin;
        BossGroup.onBossGroupDefeatedServer += OnBossGroupDefeatedServer;
        NetworkUser.onNetworkUserDiscovered += OnNetworkUserDiscovered;
        R2API.RecalculateStatsAPI.GetStatCoefficients += HexRunState.ApplyStats;
        GlobalEventManager.onCharacterDeathGlobal += HexRunState.OnCharacterDeath;
        GlobalEventManager.onServerDamageDealt += HexRunState.OnServerDamageDealt;
        CharacterBody.onBodyStartGlobal += HexRunState.OnBodyStart;
        On.RoR2.GenericSkill.ExecuteIfReady += HexRunState.OnSkillExecute;
        On.RoR2.HealthComponent.Heal += HexRunState.OnHeal;
        On.RoR2.HealthComponent.TakeDamageProcess += HexRunState.OnTakeDamageProcess;
        On.RoR2.Stage.BeginAdvanceStage += OnBeginAdvanceStage;

        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        Run.onRunStartGlobal -= OnRunStart;
        Run.onRunDestroyGlobal -= OnRunDestroy;
        Stage.onServerStageBegin -= OnServerStageBegin;
        BossGroup.onBossGroupDefeatedServer -= OnBossGroupDefeatedServer;
        NetworkUser.onNetworkUserDiscovered -= OnNetworkUserDiscovered;
        R2API.RecalculateStatsAPI.GetStatCoefficients -= HexRunState.ApplyStats;
        GlobalEventManager.onCharacterDeathGlobal -= HexRunState.OnCharacterDeath;
        GlobalEventManager.onServerDamageDealt -= HexRunState.OnServerDamageDealt;
        CharacterBody.onBodyStartGlobal -= HexRunState.OnBodyStart;
        On.RoR2.GenericSkill.ExecuteIfReady -= HexRunState.OnSkillExecute;
        On.RoR2.HealthComponent.Heal -= HexRunState.OnHeal;
        On.RoR2.HealthComponent.TakeDamageProcess -= HexRunState.OnTakeDamageProcess;
        On.RoR2.Stage.BeginAdvanceStage -= OnBeginAdvanceStage;
        _picker?.Close();
    }

    private void Update()
    {
        _picker.Update();
    }

    private void FixedUpdate()
    {
        HexRunState.FixedUpdate();
        // Pending-player upkeep runs only on the server while a stage advance is held.
        if (!_waitingForSelection || !NetworkServer.active)
            return;
        // Masters destroyed mid-choice (for example, after a disconnect) are dropped so the
        // advance is not held forever.
        _pendingPlayers.RemoveWhere(master => master == null);
        if (_pendingPlayers.Count == 0)
            ScheduleContinueToNextStage();
    }

    private void OnGUI()
    {
        _picker.Draw();
    }

    private void OnRunStart(Run run)
    {
        _lastBossGroupId = int.MinValue;
        ClearPendingChoice();
        _picker.Close();
        HexRunState.Reset();
    }

    private void OnRunDestroy(Run run)
    {
        ClearPendingChoice();
        _picker.Close();
        HexRunState.Reset();
    }

    /// <summary>
    /// A new stage clears any unfinished choice and per-stage state, then resends every player's
    /// hex set to clients.
    /// </summary>
    private void OnServerStageBegin(Stage stage)
    {
        _lastBossGroupId = int.MinValue;
        ClearPendingChoice();
        HexRunState.OnStageBegin();
        foreach (var player in HexRunState.EnumeratePlayers())
            BroadcastState(player.Key);
    }

    /// <summary>
    /// Sends a joining client every player's current hexes directly over its own connection.
    /// </summary>
    private void OnNetworkUserDiscovered(NetworkUser networkUser)
    {
        if (!NetworkServer.active || networkUser == null || networkUser.connectionToClient == null)
            return;
        foreach (var player in HexRunState.EnumeratePlayers())
            new HexStateMessage(player.Key.gameObject, player.Value).Send(networkUser.connectionToClient);
    }

    /// <summary>
    /// Only the teleporter's own boss group counts, and the instance id check ignores repeat events
    /// for the same group.
    /// </summary>
    private void OnBossGroupDefeatedServer(BossGroup bossGroup)
    {
        if (!NetworkServer.active || bossGroup == null)
            return;
        var teleporter = TeleporterInteraction.instance;
        if (teleporter == null || teleporter.bossGroup != bossGroup)
            return;
        var id = bossGroup.GetInstanceID();
        if (_lastBossGroupId == id)
            return;
        _lastBossGroupId = id;
        _hexChoicePending = true;
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = "<style=cIsUtility>海克斯已就绪：</style>使用已充能的传送器离开时进行选择。"
        });
    }

    /// <summary>
    /// Holds back leaving the stage while a hex choice is pending. Calls that arrive while waiting
    /// are swallowed without calling orig, and if nobody can pick, the advance goes ahead at once.
    /// </summary>
    private void OnBeginAdvanceStage(On.RoR2.Stage.orig_BeginAdvanceStage orig, Stage self, SceneDef destinationScene)
    {
        if (!NetworkServer.active || !_hexChoicePending)
        {
            orig(self, destinationScene);
            return;
        }

        if (_waitingForSelection || _continuationScheduled)
            return;

        _waitingForSelection = true;
        _pendingStage = self;
        _pendingDestination = destinationScene;
        _pendingPlayers.Clear();

        foreach (var networkUser in NetworkUser.readOnlyInstancesList)
        {
            var master = networkUser?.master;
            if (master != null && HexCatalog.HasAvailable(master))
                _pendingPlayers.Add(master);
        }

        if (_pendingPlayers.Count == 0)
        {
            ClearPendingChoice();
            orig(self, destinationScene);
            return;
        }

        // Every picker opened for this choice gets the same clamped reroll count.
        var rerolls = Mathf.Clamp(_rerollsPerStage.Value, 0, 99);
        foreach (var networkUser in NetworkUser.readOnlyInstancesList)
        {
            var master = networkUser?.master;
            if (master == null || !_pendingPlayers.Contains(master))
                continue;
            // Remote clients get a message; the host's own player gets the local UI, and in batch
            // mode, where no UI can be shown, the first rolled option is picked automatically.
            if (networkUser.connectionToClient != null)
                new OpenHexPickerMessage(master.gameObject, rerolls).Send(networkUser.connectionToClient);
            else if (!Application.isBatchMode)
                OpenPicker(master, rerolls);
            else
                SelectHex(master, HexCatalog.RollThree(master, new System.Random())[0].Id);
        }
    }

    internal void OpenPicker(CharacterMaster master, int rerolls)
    {
        _picker.Open(master, rerolls);
    }

    /// <summary>
    /// Clients cannot change state themselves, so their pick is sent to the server to be checked
    /// there.
    /// </summary>
    private void SubmitHex(CharacterMaster master, HexId id)
    {
        if (NetworkServer.active)
            SelectHex(master, id);
        else
            new SelectHexMessage(master.gameObject, id).Send(NetworkDestination.Server);
    }

    /// <summary>
    /// Accepts a pick only from a player still pending, for a defined id that the player does not
    /// already own; anything else is ignored.
    /// </summary>
    internal void SelectHex(CharacterMaster master, HexId id)
    {
        if (!NetworkServer.active || master == null || !_pendingPlayers.Contains(master)
            || !System.Enum.IsDefined(typeof(HexId), id) || HexRunState.GetStacks(master, id) > 0)
            return;

        HexRunState.Add(master, id);
        BroadcastState(master);
        var definition = HexCatalog.Get(id);
        // One-shot hexes do not store themselves, so their count reads 0 and chat reports them as
        // triggered rather than gained.
        var newStacks = HexRunState.GetStacks(master, id);
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = newStacks > 0
                ? $"<style=cIsUtility>一名玩家获得海克斯：</style><style=cIsDamage>{definition.Name}</style> ×{newStacks}"
                : $"<style=cIsUtility>一名玩家触发海克斯：</style><style=cIsDamage>{definition.Name}</style>"
        });
        Log.LogInfo($"Player {master.netId} selected hex {id}; stacks={newStacks}.");
        _pendingPlayers.Remove(master);
        if (_waitingForSelection && _pendingPlayers.Count == 0)
            ScheduleContinueToNextStage();
    }

    /// <summary>
    /// Starting the continuation is made idempotent by the flag.
    /// </summary>
    private void ScheduleContinueToNextStage()
    {
        if (_continuationScheduled)
            return;
        _continuationScheduled = true;
        StartCoroutine(ContinueToNextStage());
    }

    /// <summary>
    /// Waits one frame, clears all choice state, then calls BeginAdvanceStage again; with
    /// _hexChoicePending now false, the hook passes straight through to the original.
    /// </summary>
    private IEnumerator ContinueToNextStage()
    {
        yield return null;
        var stage = _pendingStage;
        var destination = _pendingDestination;
        _waitingForSelection = false;
        _continuationScheduled = false;
        _hexChoicePending = false;
        _pendingStage = null;
        _pendingDestination = null;
        if (stage != null && destination != null)
            stage.BeginAdvanceStage(destination);
    }

    internal Coroutine StartManagedCoroutine(IEnumerator routine)
    {
        return StartCoroutine(routine);
    }

    /// <summary>
    /// Resets the whole choice flow without advancing; any held destination is discarded.
    /// </summary>
    private void ClearPendingChoice()
    {
        _hexChoicePending = false;
        _waitingForSelection = false;
        _continuationScheduled = false;
        _pendingPlayers.Clear();
        _pendingStage = null;
        _pendingDestination = null;
    }

    /// <summary>
    /// Sends the master's full hex set to all clients; this is a no-op off the server.
    /// </summary>
    private static void BroadcastState(CharacterMaster master)
    {
        if (NetworkServer.active)
            new HexStateMessage(master.gameObject, HexRunState.Enumerate(master)).Send(NetworkDestination.Clients);
    }
}
