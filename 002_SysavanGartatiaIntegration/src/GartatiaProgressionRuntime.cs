/*
 * Runs the server-side progression for players whose body is the registered Gartatia body, and
 * mirrors it to clients. Global death, damage and purchase events become mission actions on each
 * player's board, which produce rewards and progress notices. On the server, Update ticks gear,
 * familiars, contracts and effects every frame and publishes a snapshot packet per quest player
 * every quarter second. Clients send requests to the host on one message id and keep the host's
 * snapshots in Views on another, dropping stale serials. All per-run state is wiped whenever
 * Run.instance changes; Update, Ensure and the death and damage handlers check for this before
 * doing anything else.
 */
using Sysavan.Gartatia.Core;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace Sysavan.Gartatia.Integration;
internal sealed partial class GartatiaProgressionRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points at this component.
    /// </summary>
    internal static GartatiaProgressionRuntime Instance;
    /// <summary>
    /// A new Guid for each run on the server, and Guid.Empty on clients or when there is no run.
    /// Client requests must echo its "N" string form in their Run field.
    /// </summary>
    private Guid runId;
    private Run activeRun;
    /// <summary>
    /// Reset to zero on every run reset.
    /// </summary>
    internal ulong SnapshotSequence;
    /// <summary>
    /// The Time.time value that the contacts set belongs to. When the frame time moves on, the set
    /// is emptied, so duplicate suppression spans a single frame time.
    /// </summary>
    private float contactTime;
    /// <summary>
    /// Unscaled-time deadlines: the player and corpse scan runs every 0.5s, snapshot publishing
    /// every 0.25s, and the stage purchase rescan every 5s.
    /// </summary>
    private float nextScan;
    private float nextSync;
    private float nextStageScan;
    private bool serverRegistered;
    /// <summary>
    /// Set while a handler-id collision persists, so each warning is logged once. They are cleared
    /// when ownership comes back, so a later collision warns again.
    /// </summary>
    private bool collisionLogged;
    private bool clientCollisionLogged;
    /// <summary>
    /// Keyed by master netId. Ensure adds entries only for player masters with a nonzero netId.
    /// </summary>
    internal readonly Dictionary<uint, PlayerState> Players = new();
    /// <summary>
    /// Latest packet per master netId. The host fills it in Publish and clients fill it in
    /// ReceiveSnapshot; client requests take their Run value from here.
    /// </summary>
    internal readonly Dictionary<uint, ProgressionPacket> Views = new();
    /// <summary>
    /// Together with bossDeaths, makes a boss reward count once per health component and once per
    /// master.
    /// </summary>
    private readonly HashSet<CharacterMaster> bossMasters = [];
    private readonly HashSet<HealthComponent> bossDeaths = [];
    /// <summary>
    /// Health components whose death has already been handled. The half-second scan drops entries
    /// that are alive again, so a revived body can be counted anew.
    /// </summary>
    private readonly HashSet<HealthComponent> deaths = [];
    /// <summary>
    /// Positions of enemy deaths that Blood Harvest can consume. Entries expire 60 seconds after
    /// the death or once used.
    /// </summary>
    private readonly List<Corpse> corpses = [];
    /// <summary>
    /// Clients whose snapshot handler is ours. OnDestroy unregisters only on these.
    /// </summary>
    private readonly HashSet<NetworkClient> clients = [];
    /// <summary>
    /// Starts at 1. Each handled event takes the next value as its id when it is passed to a board.
    /// </summary>
    private ulong eventSerial = 1;
    /// <summary>
    /// (DamageInfo, victim) pairs already handled at the current frame time.
    /// </summary>
    private readonly HashSet<(DamageInfo, HealthComponent)> contacts = [];
    /// <summary>
    /// Cached stage purchase interactions, refreshed on a stage change or every 5 seconds.
    /// </summary>
    private PurchaseInteraction[] purchases = [];
    /// <summary>
    /// -1 never equals a stage clear count, so the first refresh always rescans.
    /// </summary>
    private int stage = -1;
    internal readonly GuardianShrine Guardian = new();
    /// <summary>
    /// Contracts in Members are ticked every server frame, in addition to those in Players.
    /// </summary>
    internal readonly Dictionary<uint, PlayerState> Members = new();
    private PartyRoster roster = new();
    private readonly Dictionary<uint, uint> invited = new();
    /// <summary>
    /// Server record for one player. It bundles essence progress, the mission board, milestones,
    /// gear, contracts and the three familiars.
    /// </summary>
    internal sealed class PlayerState
    {
        internal bool SoloPreview;
        internal float NextShadeFeedback;
        internal MilestoneRun Milestones;
        internal MilestoneArena Arena;
        internal CharacterMaster Master;
        internal EssenceProgression Progress;
        internal MissionBoard Board;
        internal float LastRequest;
        private string notice = "";
        internal ulong NoticeSequence;
        /// <summary>
        /// Every assignment bumps NoticeSequence, even when the text is unchanged, so a reader can
        /// tell a fresh notice from an old one.
        /// </summary>
        internal string Notice { get => notice; set { notice = value; NoticeSequence++; } }
        internal readonly GartatiaGear Gear = new();
        internal readonly ContractRuntime Contracts = new();
        internal readonly ShadeWorld Shade = new();
        internal readonly ColinWorld Colin = new();
        internal readonly GordonWorld Gordon = new();
        /// <summary>
        /// Indexed by the raw ability byte. Activate rejects raw values of 20 or more, which keeps
        /// the index inside this array.
        /// </summary>
        internal readonly float[] ReadyAt = new float[20];
    }
    /// <summary>
    /// A death site left by an enemy, used by Blood Harvest.
    /// </summary>
    private sealed class Corpse
    {
        internal Vector3 Position;
        internal float Expires;
        internal bool Used;
    }
    /// <summary>
    /// A recoverable failure in ContractEvents.Install only disables contract tracking, so the
    /// three event subscriptions below still happen. OnDestroy removes them.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        try { ContractEvents.Install(); }
        catch (Exception exception) when (EffectFailure.Recoverable(exception)) { ContractEvents.DisableTracking(exception); }
        GlobalEventManager.onCharacterDeathServer += HandleDeath;
        GlobalEventManager.onServerDamageDealt += HandleDamage;
        PurchaseInteraction.onPurchaseGlobalServer += HandlePurchase;
    }
    /// <summary>
    /// Despawning familiars and resetting SinEffects happen only on the server. Contract state is
    /// cleared on every peer before Players is emptied, because the loop needs the states that are
    /// about to be dropped.
    /// </summary>
    private void ResetRun(Run run)
    {
        if (NetworkServer.active) SinEffects.Reset();
        foreach (PlayerState player in Players.Values)
        {
            player.Contracts.Clear();
            if (NetworkServer.active) { player.Shade.Despawn(rememberHealth: false); player.Colin.Dispose(); GordonOrbit.Clear(player); player.Gordon.Despawn(rememberHealth: false); }
        }
        EffectFailure.Reset(); Guardian.Reset(); ResetExpansion(); ContractEvents.Reset();
        Players.Clear(); Views.Clear(); bossDeaths.Clear(); bossMasters.Clear(); deaths.Clear(); corpses.Clear();
        stage = -1; nextStageScan = 0; purchases = []; contacts.Clear();
        // Example: on a client, or when run is null, runId becomes Guid.Empty.
        activeRun = run; runId = NetworkServer.active && run ? Guid.NewGuid() : Guid.Empty; eventSerial = 1; SnapshotSequence = 0;
    }
    private void Update()
    {
        // A reference comparison, so both a new run and a run ending (null) trigger a reset.
        if (!ReferenceEquals(activeRun, Run.instance)) ResetRun(Run.instance);
        // Called every frame, so clients that connect later also get the snapshot handler
        // registered.
        RegisterTransport();
        LobbyProfiles.Update();
        if (!Run.instance) return;
        if (NetworkServer.active && Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + .5f;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                if (player && player.master && player.master.netId.Value != 0 && IsGartatia(player.master.GetBody())) Ensure(player.master);
            // Drops corpses that were harvested or are more than 60 seconds old.
            corpses.RemoveAll(c => c.Used || c.Expires < Time.time);
            // Destroyed components are kept here; only live, alive ones are removed.
            deaths.RemoveWhere(h => h && h.alive);
            if (Players.Count > 0) BossRegistry.Refresh();
            PruneParty();
            RefreshStageAvailability();
            Guardian.Observe(this, purchases);
        }
        if (NetworkServer.active)
            foreach (PlayerState player in Players.Values.ToArray())
            {
                // Skips states whose master object has been destroyed.
                if (!player.Master) continue;
                player.Gear.Tick(player);
                player.Shade.Tick(player, Time.deltaTime);
                player.Colin.Tick(player, Time.deltaTime);
                player.Gordon.Tick(player, Time.deltaTime);
                player.Contracts.Tick(this, player, Time.deltaTime);
            }
        if (NetworkServer.active) foreach (PlayerState player in Members.Values) player.Contracts.Tick(this, player, Time.deltaTime);
        // Arena, Sin and Doom ticks run for Players only, not for Members.
        if (NetworkServer.active) { foreach (PlayerState player in Players.Values) player.Arena?.Tick(); SinEffects.Tick(Players.Values, Time.deltaTime); DoomEffects.Tick(Players.Values); }
        if (NetworkServer.active && Time.unscaledTime >= nextSync)
        {
            // Publishing rate: one snapshot per quest player every 0.25 unscaled seconds.
            nextSync = Time.unscaledTime + .25f;
            foreach (PlayerState player in QuestPlayers) Publish(player);
        }
        // Adds the progression HUD to any HUD that lacks it, on host and clients alike.
        foreach (HUD hud in HUD.readOnlyInstanceList)
            if (hud && !hud.GetComponent<GartatiaProgressionHud>()) hud.gameObject.AddComponent<GartatiaProgressionHud>();
    }
    /// <summary>
    /// Requests travel from client to host; snapshots travel from host to clients.
    /// </summary>
    internal const short RequestMessage = 29471, SnapshotMessage = 29472;
    private uint nextInvitation;
    /// <summary>
    /// On the server, registers our request handler if the id is free, then checks whether the
    /// registered handler is ours. If another owner holds the id, serverRegistered stays false and
    /// a warning is logged once. The client side does the same for the snapshot id on every
    /// connected client.
    /// </summary>
    private void RegisterTransport()
    {
        serverRegistered = false;
        if (NetworkServer.active)
        {
            if (!NetworkServer.handlers.ContainsKey(RequestMessage)) NetworkServer.RegisterHandler(RequestMessage, ReceiveRequest);
            serverRegistered = NetworkServer.handlers.TryGetValue(RequestMessage, out var handler) && handler == ReceiveRequest;
            if (!serverRegistered && !collisionLogged) GartatiaPlugin.Warning("Another plugin owns the progression request ID. Gartatia remote progression is unavailable.");
            collisionLogged = !serverRegistered;
        }
        // Forgets clients that no longer exist, so OnDestroy doesn't touch them.
        clients.RemoveWhere(c => !NetworkClient.allClients.Contains(c));
        bool clientCollision = false;
        foreach (NetworkClient client in NetworkClient.allClients)
            if (client.isConnected)
            {
                if (!client.handlers.ContainsKey(SnapshotMessage)) client.RegisterHandler(SnapshotMessage, ReceiveSnapshot);
                // A client joins the set only when the registered handler is ours. Otherwise it
                // marks a collision for this frame.
                if (client.handlers.TryGetValue(SnapshotMessage, out var handler) && handler == ReceiveSnapshot) clients.Add(client); else clientCollision = true;
            }
        if (clientCollision && !clientCollisionLogged) GartatiaPlugin.Warning("Another plugin owns the snapshot ID. Gartatia remote input is unavailable on the affected connection.");
        clientCollisionLogged = clientCollision;
    }
    /// <summary>
    /// Sends through the first connected client whose snapshot handler is ours. Returns false when
    /// no such client exists.
    /// </summary>
    private bool SendToHost(ProgressionRequest request)
    {
        foreach (NetworkClient client in NetworkClient.allClients)
            if (client.isConnected && client.handlers.TryGetValue(SnapshotMessage, out var handler) && handler == ReceiveSnapshot) return client.Send(RequestMessage, request);
        return false;
    }
    /// <summary>
    /// While the registered body is BodyIndex.None, no body matches.
    /// </summary>
    internal static bool IsGartatia(CharacterBody body) => body && GartatiaPlugin.RegisteredBody != BodyIndex.None && body.bodyIndex == GartatiaPlugin.RegisteredBody;
    /// <summary>
    /// Creates a player's state lazily. Starting essences come from the lobby settings, the
    /// master's earned essences and their choice. The profile holds earned and starting essences
    /// together, and ranking access requires Doom among the earned ones.
    /// </summary>
    private PlayerState Ensure(CharacterMaster master)
    {
        if (!ReferenceEquals(activeRun, Run.instance)) ResetRun(Run.instance);
        uint id = master.netId.Value;
        if (Players.TryGetValue(id, out var state)) return state;
        EssenceOrder settings = LobbyProfiles.Settings;
        Essence persistent = LobbyProfiles.Earned(master); Essence starting = settings.Starting(persistent, LobbyProfiles.Choice(master));
        var progress = new EssenceProgression(runId, new ProfileProgress(true, persistent | starting, false), starting);
        progress.SetRankingAccess((persistent & Essence.Doom) != 0);
        state = new PlayerState { Master = master, Progress = progress, Board = new MissionBoard(progress), Milestones = new MilestoneRun(settings, persistent, starting) };
        // The test loadout acquires every essence tier and awakens every non-initial ability of
        // Sin, Doom, Blood or Dark. It then rebuilds the board on the updated progress and gives
        // 6000 money.
        if (GartatiaPlugin.Instance && GartatiaPlugin.Instance.TestPowersAtRunStart)
        {
            foreach (Essence tier in EssenceProgression.Essences) progress.Acquire(tier);
            foreach (AbilityDefinition ability in AbilityCatalog.All)
                if ((ability.Essence is Essence.Sin or Essence.Doom or Essence.Blood or Essence.Dark) && !ability.InitialGift) progress.Awaken(ability.Id);
            state.Board = new MissionBoard(progress);
            master.GiveMoney(6000, true);
            state.Notice = "Test loadout: Dark + Blood + Sin + Doom awakened; $6000. Boss rank unchanged.";
        }
        // The board learns the current stage before the state is stored.
        state.Board.SetStage(Run.instance.stageClearCount); Players.Add(id, state); return state;
    }
    /// <summary>
    /// Returns null for a body that is not Gartatia, has no master, has a master that is not
    /// player-controlled, or has netId 0.
    /// </summary>
    private PlayerState Find(CharacterBody body)
    {
        if (!IsGartatia(body) || !body.master || !body.master.playerCharacterMasterController || body.master.netId.Value == 0) return null;
        return Ensure(body.master);
    }
    /// <summary>
    /// Recoverable exceptions go to EffectFailure.Reject. Any other exception propagates out of the
    /// event.
    /// </summary>
    private void HandleDeath(DamageReport report)
    {
        try { OnDeath(report); }
        catch (Exception exception) when (EffectFailure.Recoverable(exception)) { EffectFailure.Reject("death event", exception); }
    }
    /// <summary>
    /// Handles each death once. It notifies contracts, routes familiar deaths to their owner, fails
    /// arenas, then credits corpses, bosses and kill actions.
    /// </summary>
    private void OnDeath(DamageReport report)
    {
        if (!NetworkServer.active || !Run.instance || report == null || !report.victim || report.victim.alive || !report.victimBody) return;
        if (!ReferenceEquals(activeRun, Run.instance)) ResetRun(Run.instance);
        CharacterBody victim = report.victimBody;
        // A second report for the same health component stops here.
        if (!deaths.Add(report.victim)) return;
        // direct is false when the master already has a different body from the one that died. A
        // stale body's death then cancels no invitations and reports no lost body.
        CharacterBody currentBody = victim.master ? victim.master.GetBody() : null; bool direct = !currentBody || ReferenceEquals(currentBody, victim);
        if (direct)
        {
            CancelInvitationsOnDeath(victim.master);
            foreach (PlayerState state in QuestPlayers.ToArray())
            {
                ContractEvents.Protect(() => state.Contracts.ParticipantDied(victim.master), "OnDeath");
                if (state.Master == victim.master) state.Contracts.BodyLost(state);
            }
        }
        // A familiar's death is handled by its owner and ends processing. It gives no kill credit,
        // corpse or serial.
        foreach (PlayerState state in Players.Values) if (state.Shade.Contains(victim)) { state.Shade.Died(victim); return; }
        foreach (PlayerState state in Players.Values) if (state.Gordon.Contains(victim)) { state.Gordon.Died(victim); return; }
        foreach (PlayerState state in Players.Values) if (state.Colin.Contains(victim)) { state.Colin.Died(victim); return; }
        // Fails only the dead player's own arena.
        if (direct) foreach (PlayerState state in Players.Values) if (ReferenceEquals(state.Master, victim.master)) { state.Arena?.Fail("Arena boundary, health or survival condition failed."); break; }
        foreach (PlayerState state in QuestPlayers.ToArray()) ContractEvents.Protect(() => state.Contracts.Killed(state, report), "OnDeath");
        // Drawn after the familiar returns, so familiar deaths don't use up serials.
        ulong deathId = eventSerial++;
        // Resolves the credited player in order: the quest owner of the attacking body, then the
        // owner master, then the attacker master.
        PlayerState killer = QuestOwner(report.attackerBody) ?? MasterOwner(report.attackerOwnerMaster) ?? MasterOwner(report.attackerMaster);
        bool reward = false;
        Guardian.Died(victim, killer != null || report.attackerBody && report.attackerBody.teamComponent && report.attackerBody.teamComponent.teamIndex == TeamIndex.Player);
        if (victim.teamComponent && TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(victim.teamComponent.teamIndex))
        {
            corpses.Add(new() { Position = victim.corePosition, Expires = Time.time + 60 });
            // Evaluated left to right: eligibility, then a first death of this health component,
            // then a first death of this master if there is one. If the health component is new
            // but the master was already recorded, there is no reward.
            reward = BossRegistry.Eligible(victim) && bossDeaths.Add(report.victim) && (!victim.master || bossMasters.Add(victim.master));
            // Party boards get no boss credit here.
            if (reward && killer != null && !killer.Board.IsParty) { var before = killer.Progress.Snapshot(); killer.Progress.CreditBoss(deathId); NotifyProgress(killer, before); }
            // A player gets arena credit for their own kill. With allied finishes enabled, any
            // player-side kill also counts.
            foreach (PlayerState state in Players.Values) state.Arena?.Died(victim, ReferenceEquals(killer, state) || LobbyProfiles.AlliedFinishes && (killer != null || report.attackerBody && report.attackerBody.teamComponent && report.attackerBody.teamComponent.teamIndex == TeamIndex.Player));
        }
        if (killer != null && victim.teamComponent && TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(victim.teamComponent.teamIndex))
        {
            if (killer.Colin.Contains(report.attackerBody)) killer.Colin.Feed();
            // Every enemy kill by a credited player records Kill and FlawlessKill; the board
            // decides which of them counts.
            List<MissionAction> actions = [MissionAction.Kill, MissionAction.FlawlessKill];
            if (victim.isElite) actions.Add(MissionAction.EliteKill);
            if (reward) actions.Add(MissionAction.BossKill);
            if (report.attackerBody && report.attackerBody.characterMotor && !report.attackerBody.characterMotor.isGrounded) actions.Add(MissionAction.AirKill);
            // A dotIndex of -1 means no damage-over-time index. The kill also counts as an
            // affliction kill when the raw damage type has the tested bit set.
            if (report.damageInfo != null && ((int)report.damageInfo.dotIndex != -1 || ((uint)report.damageInfo.damageType.damageType & 0x4000000u) != 0)) actions.Add(MissionAction.AfflictionKill);
            RecordMany(killer, actions.ToArray(), deathId);
        }
    }
    private void HandleDamage(DamageReport report)
    {
        try { OnDamage(report); }
        catch (Exception exception) when (EffectFailure.Recoverable(exception)) { EffectFailure.Reject("damage event", exception); }
    }
    /// <summary>
    /// Rescans purchases on a stage change or every 5 seconds. It counts the available shrines and
    /// chests, then updates each quest player's board with the stage and its rewards, those counts
    /// and the number of living enemy elites, and prepares their contracts.
    /// </summary>
    private void RefreshStageAvailability()
    {
        // && binds tighter than ||, so this returns when there is no run or when both Players and
        // Members are empty.
        if (!Run.instance || Players.Count == 0 && Members.Count == 0) return;
        if (stage != Run.instance.stageClearCount || Time.unscaledTime >= nextStageScan)
        {
            stage = Run.instance.stageClearCount; nextStageScan = Time.unscaledTime + 5; purchases = StagePurchases.Active();
        }
        // isShrine is checked first, so a shrine that also has ChestBehavior counts only as a
        // shrine.
        int chests = 0, shrines = 0; foreach (PurchaseInteraction purchase in purchases) if (purchase && purchase.available) { if (purchase.isShrine) shrines++; else if (purchase.GetComponent<ChestBehavior>()) chests++; }
        foreach (PlayerState state in QuestPlayers)
        {
            var before = state.Progress.Snapshot();
            Rewards(state, state.Board.SetStage(Run.instance.stageClearCount)); NotifyProgress(state, before);
            state.Board.StageAvailability(chests, shrines, CharacterBody.readOnlyInstancesList.Count(b => b && b.isElite && b.healthComponent && b.healthComponent.alive && b.teamComponent && TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(b.teamComponent.teamIndex)));
            state.Contracts.Prepare(state);
        }
    }
    private void HandlePurchase(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
    {
        try { OnPurchase(context, results); }
        catch (Exception exception) when (EffectFailure.Recoverable(exception)) { EffectFailure.Reject("purchase event", exception); }
    }
    /// <summary>
    /// Only direct quest owners who activate a purchase get contract and mission events. Shrine is
    /// checked before chest, as in the availability count.
    /// </summary>
    private void OnPurchase(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
    {
        if (!NetworkServer.active || !Run.instance || context == null || !context.activatorBody || !context.purchaseInteraction) return;
        PlayerState player = DirectQuestOwner(context.activatorBody);
        if (player == null) return;
        PurchaseInteraction purchase = context.purchaseInteraction;
        ContractEvents.Protect(() => player.Contracts.Purchased(player, context, results), "OnPurchase");
        if (purchase.isShrine) Record(player, MissionAction.Shrine, eventSerial++);
        else if (purchase.GetComponent<ChestBehavior>()) Record(player, MissionAction.Chest, eventSerial++);
    }
    /// <summary>
    /// When the board grants nothing, no rewards are applied and no progress notice is produced.
    /// </summary>
    internal void RecordTravel(PlayerState owner, int meters)
    {
        var before = owner.Progress.Snapshot(); var rewards = owner.Board.RecordTravel(meters);
        if (rewards.Count == 0) return;
        Rewards(owner, rewards); NotifyProgress(owner, before);
    }
    internal void RecordContract(PlayerState p, MissionAction action) => Record(p, action, eventSerial++);
    private void Record(PlayerState p, MissionAction action, ulong id) => RecordMany(p, [action], id);
    /// <summary>
    /// A damage instance counts once per victim. Any hit by a quest owner or its familiar is a Hit
    /// for party boards; Gartatia's own sword or plunge landing is also a melee hit, and it starts
    /// the on-hit powers.
    /// </summary>
    private void OnDamage(DamageReport report)
    {
        // Runs only on the server, for reports that have damage info and a victim with a body.
        if (!NetworkServer.active || !Run.instance || report?.damageInfo == null || !report.victim || !report.victimBody) return;
        if (!ReferenceEquals(activeRun, Run.instance)) ResetRun(Run.instance);
        // Example: the same DamageInfo reported twice for one victim at one frame time counts
        // once; a new frame time clears the set.
        if (contactTime != Time.time) { contactTime = Time.time; contacts.Clear(); }
        if (!contacts.Add((report.damageInfo, report.victim))) return;
        // A quest owner that actually took damage has this reported to its own board.
        if (report.damageDealt > 0) DirectQuestOwner(report.victimBody)?.Board.Damaged();
        SinEffects.OnDamage(report, Players.Values);
        foreach (PlayerState state in Players.Values) if (state.Colin.Contains(report.attackerBody)) state.Colin.Hit(state, report);
        CharacterBody attacker = report.attackerBody; DamageInfo info = report.damageInfo;
        PlayerState owner = QuestOwner(attacker);
        // Anything that is not a hostile hit by a quest owner stops here.
        if (owner == null || !Hostile(attacker, report.victimBody)) return;
        bool air = attacker.characterMotor && !attacker.characterMotor.isGrounded;
        var weapon = EntityStateMachine.FindByCustomName(attacker.gameObject, "Weapon"); var locomotion = EntityStateMachine.FindByCustomName(attacker.gameObject, "Body");
        // A melee hit needs all of these: the owner's own body is the inflictor with a positive
        // proc coefficient; the hit passes the DoomRules direct-hit test; and the Weapon machine
        // is in TakaMeleeState or the Body machine is in DoomPlungeLandState.
        bool melee = ReferenceEquals(owner.Master, attacker.master) && info.inflictor == attacker.gameObject && info.procCoefficient > 0
            && DoomRules.DirectHit(true, !info.rejected, (int)info.dotIndex != -1 || (info.damageType.damageType & DamageType.DoT) != 0, SinEffects.IsGenerated(info))
            && (weapon && weapon.state is TakaMeleeState || locomotion && locomotion.state is DoomPlungeLandState);
        List<MissionAction> actions = [air ? MissionAction.AirHit : MissionAction.Hit];
        if (melee) actions.Add(air ? MissionAction.AirMeleeHit : MissionAction.MeleeHit);
        RecordMany(owner, actions.ToArray(), eventSerial++);
        // On-hit powers fire only for players in Players.
        if (melee && Players.ContainsValue(owner)) PowerEffects.OnHit(owner, report.victim, false, melee: true);
    }
    /// <summary>
    /// Order matters: progress is captured first, contracts are prepared before the board records,
    /// and rewards are applied before the notice diff is taken.
    /// </summary>
    private void RecordMany(PlayerState p, MissionAction[] actions, ulong id)
    {
        var before = p.Progress.Snapshot();
        p.Contracts.Prepare(p);
        var rewards = p.Board.RecordAny(actions, id);
        Rewards(p, rewards);
        NotifyProgress(p, before);
    }
    /// <summary>
    /// Each reward overwrites Notice, so only the last reward's label stays visible, while every
    /// reward is logged.
    /// </summary>
    private void Rewards(PlayerState p, IReadOnlyList<MissionReward> rewards)
    {
        foreach (MissionReward reward in rewards)
        {
            p.Contracts.Grant(p, reward);
            p.Notice = "Quest complete: " + reward.Label;
            Diagnostic(p, "reward=" + reward.Label + "; stage=" + p.Board.StageNumber + "; progression=" + p.Board.ProgressionRewards + "/" + p.Board.ProgressionLimit);
        }
    }
    /// <summary>
    /// Compares before and after snapshots. Changes are joined with " · " into a single notice.
    /// </summary>
    private void NotifyProgress(PlayerState p, EssenceSnapshot before) { var changes = EssenceProgression.Notifications(before, p.Progress.Snapshot()); if (changes.Count > 0) { p.Notice = string.Join(" · ", changes); Diagnostic(p, p.Notice); } }
    /// <summary>
    /// Example line: "Gartatia progression t=12.3 master=5: reward=...". It needs p.Master to
    /// exist.
    /// </summary>
    internal static void Diagnostic(PlayerState p, string detail) => GartatiaPlugin.Log("Gartatia progression t=" + Time.time.ToString("F1") + " master=" + p.Master.netId.Value + ": " + detail);
    /// <summary>
    /// False if either body or either team component is missing.
    /// </summary>
    internal static bool Hostile(CharacterBody source, CharacterBody target) => source && target && source.teamComponent && target.teamComponent && TeamMask.GetEnemyTeams(source.teamComponent.teamIndex).HasTeam(target.teamComponent.teamIndex);
    /// <summary>
    /// Stores the packet in Views on the host. It is sent only while our request handler owns the
    /// id, once to each distinct client connection of a player controller.
    /// </summary>
    private void Publish(PlayerState p)
    {
        if (!p.Master) return;
        var packet = ProgressionPacket.From(p); FillExtra(packet, p); LobbyProfiles.ApplyLocal(packet);
        Views[p.Master.netId.Value] = packet;
        if (!NetworkServer.handlers.TryGetValue(RequestMessage, out var handler) || handler != ReceiveRequest) return;
        foreach (var connection in PlayerCharacterMasterController.instances.Where(pc => pc && pc.networkUser && pc.networkUser.connectionToClient != null).Select(pc => pc.networkUser.connectionToClient).Distinct())
            connection.Send(SnapshotMessage, packet);
    }
    /// <summary>
    /// The host ignores snapshots. A packet is dropped when it belongs to another run network id,
    /// or when it has the same Run as the stored view but a serial that is not newer. Any exception
    /// during reading is logged and the packet is dropped.
    /// </summary>
    private void ReceiveSnapshot(NetworkMessage message)
    {
        if (NetworkServer.active) return;
        try
        {
            var packet = message.ReadMessage<ProgressionPacket>(); packet.Validate();
            if (!Run.instance || packet.RunNetwork != Run.instance.netId.Value) return;
            if (Views.TryGetValue(packet.Master, out var previous) && packet.Run == previous.Run && packet.Serial <= previous.Serial) return;
            packet.ChantReceivedAt = Time.unscaledTime;
            Views[packet.Master] = packet; LobbyProfiles.ApplyLocal(packet);
        }
        catch (Exception exception) { GartatiaPlugin.Warning("Rejected malformed progression snapshot: " + exception.Message); }
    }
    /// <summary>
    /// Every request is accepted only if the sending connection matches the claimed player's
    /// connection and the request's Run matches runId in "N" form. Malformed messages are logged
    /// and dropped.
    /// </summary>
    private void ReceiveRequest(NetworkMessage message)
    {
        if (!NetworkServer.active || !Run.instance || message.conn == null) return;
        try
        {
            var request = message.ReadMessage<ProgressionRequest>();
            // Kinds 4 to 8 go to Social for any connected player, not only Gartatia players.
            if (request.Kind is >= 4 and <= 8)
            {
                var actor = Connected(request.Master);
                if (actor && actor.networkUser && actor.networkUser.connectionToClient == message.conn && request.Run == runId.ToString("N")) Social(actor.master, request);
                return;
            }
            // Kind 3 lets any player's master accept a mission on another player's contract board,
            // chosen by ContractOwner.
            if (request.Kind == 3)
            {
                var actor = PlayerCharacterMasterController.instances.FirstOrDefault(pc => pc && pc.master && pc.master.netId.Value == request.Master);
                if (actor && actor.networkUser && actor.networkUser.connectionToClient == message.conn && request.Run == runId.ToString("N") && Players.TryGetValue(request.ContractOwner, out var owner))
                    ContractEvents.Protect(() => owner.Contracts.Accept(actor.master, request.Target), "ReceiveRequest");
                return;
            }
            // Every other kind requires the sender to have a state in Players.
            if (!Players.TryGetValue(request.Master, out var p) || !p.Master) return;
            var controller = p.Master.playerCharacterMasterController;
            if (!controller || !controller.networkUser || controller.networkUser.connectionToClient != message.conn || request.Run != runId.ToString("N")) return;
            Dispatch(p, request);
        }
        catch (Exception exception) { GartatiaPlugin.Warning("Rejected malformed progression request: " + exception.Message); }
    }
    /// <summary>
    /// The host activates directly. A client sends a request with Kind left unset and Run taken
    /// from its view, and sends nothing until a snapshot for this master has arrived.
    /// </summary>
    internal void Request(CharacterMaster master, AbilityId ability)
    {
        if (!master) return;
        if (NetworkServer.active) { if (Players.TryGetValue(master.netId.Value, out var player)) TryActivate(player, (byte)ability); return; }
        if (!Views.TryGetValue(master.netId.Value, out var packet)) return;
        SendToHost(new ProgressionRequest { Master = master.netId.Value, Run = packet.Run, Ability = (byte)ability });
    }
    /// <summary>
    /// Kind 11 sets the wing pose before the phoenix check and the throttle. The target must be the
    /// requester's own body and Command must be 0 or 1. Opening needs a living body with the Wings
    /// buff and no phoenix state; otherwise WingsSpread is removed.
    /// </summary>
    private void Dispatch(PlayerState p, ProgressionRequest request)
    {
        if (request.Kind == 11)
        {
            var body = p.Master.GetBody();
            if (!body || request.Target == 0 || NetworkServer.FindLocalObject(new(request.Target)) != body.gameObject || request.Command > 1) return;
            bool open = request.Command == 1 && body.healthComponent && body.healthComponent.alive && body.HasBuff(GartatiaGear.Wings) && !p.Gear.InPhoenix;
            if (body.HasBuff(GartatiaGear.WingsSpread) != open) body.SetBuffCount(GartatiaGear.WingsSpread.buffIndex, open ? 1 : 0);
            return;
        }
        // While in phoenix state every other command is ignored.
        if (p.Gear.InPhoenix) return;
        // Kind 0 skips this throttle, because Activate applies its own.
        if (request.Kind == 0) { TryActivate(p, request.Ability); return; }
        // The 0.15s throttle shares LastRequest with Activate. Example: a familiar command at
        // t=1.00 makes an ability request at t=1.10 do nothing.
        if (Time.unscaledTime - p.LastRequest < .15f) return;
        p.LastRequest = Time.unscaledTime;
        // The familiar commands below each need the other two familiars to be out of their ritual.
        // Ability 0 targets Shade, 2 targets Gordon and 1 targets Colin.
        if (request.Kind == 9) GuardianWard.Transfer(p);
        else if (request.Kind == 1 && request.Ability == 0 && p.Gordon.Bond.Mode != FamiliarMode.Ritual && p.Colin.Bond.Mode != FamiliarMode.Ritual && Enum.IsDefined(typeof(FamiliarCommand), request.Command)) p.Shade.Command(p, (FamiliarCommand)request.Command);
        else if (request.Kind == 1 && request.Ability == 2 && p.Shade.Bond.Mode != FamiliarMode.Ritual && p.Colin.Bond.Mode != FamiliarMode.Ritual && Enum.IsDefined(typeof(FamiliarCommand), request.Command)) p.Gordon.Command(p, (FamiliarCommand)request.Command);
        else if (request.Kind == 1 && request.Ability == 1 && Enum.IsDefined(typeof(FamiliarCommand), request.Command) && p.Shade.Bond.Mode != FamiliarMode.Ritual && p.Gordon.Bond.Mode != FamiliarMode.Ritual) p.Colin.Command(p, (FamiliarCommand)request.Command);
        else if (request.Kind == 2) { if (p.Shade.Teleport(p, request.Target)) p.Contracts.Teleported(p, request.Target); else p.Notice = "Path of Shadows: select a clear, living Shade waypoint"; }
        else if (request.Kind == 3 && Players.TryGetValue(request.ContractOwner, out var owner)) owner.Contracts.Accept(p.Master, request.Target);
        // Reached for every throttled command, including an unmatched kind. The client sees the
        // result without waiting for the 0.25s cycle.
        Publish(p);
    }
    /// <summary>
    /// Same host-or-client routing as Request, with the master filled in here.
    /// </summary>
    private void SendRequest(CharacterMaster master, ProgressionRequest request)
    {
        if (!master) return;
        request.Master = master.netId.Value;
        if (NetworkServer.active) { if (Players.TryGetValue(request.Master, out var player)) Dispatch(player, request); return; }
        if (!Views.TryGetValue(request.Master, out var packet)) return;
        request.Run = packet.Run; SendToHost(request);
    }
    /// <summary>
    /// On the host it returns true whenever the player has a state, whether or not the buff
    /// changed.
    /// </summary>
    internal bool SendFlightPose(CharacterMaster master, uint bodyId, bool open)
    {
        if (!master || bodyId == 0) return false;
        uint mId = master.netId.Value;
        var request = new ProgressionRequest { Master = mId, Kind = 11, Target = bodyId, Command = open ? (byte)1 : (byte)0 };
        if (NetworkServer.active) { if (!Players.TryGetValue(mId, out var player)) return false; Dispatch(player, request); return true; }
        if (!Views.TryGetValue(mId, out var packet)) return false;
        request.Run = packet.Run; return SendToHost(request);
    }
    internal void GiveBlessing(CharacterMaster master) => SendRequest(master, new ProgressionRequest { Kind = 9 });
    internal void RequestFamiliar(CharacterMaster master, FamiliarKind kind, FamiliarCommand command) => SendRequest(master, new ProgressionRequest { Kind = 1, Ability = (byte)kind, Command = (byte)command });
    internal void RequestTeleport(CharacterMaster master, uint target) => SendRequest(master, new ProgressionRequest { Kind = 2, Target = target });
    /// <summary>
    /// The mission id travels in Target and the board owner in ContractOwner.
    /// </summary>
    internal void RequestContract(CharacterMaster master, uint contractOwner, uint mission)
    {
        if (!master) return;
        if (NetworkServer.active) { if (Players.TryGetValue(contractOwner, out var host)) ContractEvents.Protect(() => host.Contracts.Accept(master, mission), "RequestContract"); return; }
        if (!Views.TryGetValue(contractOwner, out var packet)) return;
        SendToHost(new ProgressionRequest { Kind = 3, Master = master.netId.Value, Run = packet.Run, ContractOwner = contractOwner, Target = mission });
    }
    /// <summary>
    /// A recoverable failure leaves the notice "Ability interrupted". Other exceptions propagate.
    /// </summary>
    private void TryActivate(PlayerState player, byte ability)
    {
        try { Activate(player, ability); }
        catch (Exception exception) when (EffectFailure.Recoverable(exception)) { EffectFailure.Reject("ability activation", exception); player.Notice = "Ability interrupted"; }
    }
    /// <summary>
    /// Checks run in this order: phoenix state, range and throttle; contract seal; living Gartatia
    /// body; unlock; recharge. Each check that reports failure sets a notice and returns without
    /// publishing.
    /// </summary>
    private void Activate(PlayerState p, byte raw)
    {
        if (p.Gear.InPhoenix || raw >= 20 || Time.unscaledTime - p.LastRequest < .15f) return;
        p.LastRequest = Time.unscaledTime;
        var ability = (AbilityId)raw;
        if (p.Contracts.Blocks(ability)) { p.Notice = "This skill is sealed by the active contract"; return; }
        var body = p.Master.GetBody();
        if (!IsGartatia(body) || !body.healthComponent || !body.healthComponent.alive) return;
        var snapshot = p.Progress.Snapshot();
        if (!snapshot.Has(ability)) { p.Notice = "Not unlocked: " + AbilityCatalog.Get(ability).Name; return; }
        // Recharge uses scaled Time.time, while the throttle uses unscaled time.
        if (Time.time < p.ReadyAt[raw]) { p.Notice = "Ability is recharging"; return; }
        // Example: a tier Value of 2 gives tier 3, so Blood Harvest reaches 20 + 5·3 = 35m.
        int tier = Math.Max(0, (int)snapshot.Tier(AbilityCatalog.Get(ability).Essence).Value + 1);
        bool triggered = false; float cooldown = 8; string result = "";
        if (ability == AbilityId.BloodHarvest)
        {
            // Each fresh corpse in range is consumed and heals 10% of full health. Example: 3
            // corpses at 500 full health request 150 healing. EssenceRecovery receives both the
            // requested and the actual healing.
            float radius = 20 + 5 * tier; int count = 0;
            foreach (Corpse corpse in corpses)
                if (!corpse.Used && corpse.Expires >= Time.time && Vector3.Distance(corpse.Position, body.corePosition) <= radius) { corpse.Used = true; count++; }
            if (count > 0)
            {
                p.Contracts.Harvested(p, count);
                float before = body.healthComponent.health; float healAmount = body.healthComponent.fullHealth * .1f * count; body.healthComponent.Heal(healAmount, default, true); SinEffects.EssenceRecovery(p, healAmount, Mathf.Max(0, body.healthComponent.health - before));
                triggered = true; cooldown = 12; result = "Blood Harvest: " + count + " corpses · +" + Mathf.Max(0, body.healthComponent.health - before).ToString("F0") + " health";
            }
            else p.Notice = "Blood Harvest: no fresh corpses in range";
        }
        else if (ability == AbilityId.Haemorrhage)
        {
            if (!body.inputBank) { p.Notice = "Haemorrhage: aim unavailable"; return; }
            // Casts a 60m ray from the aim against world and precise entity layers, triggers
            // included.
            if (Physics.Raycast(body.inputBank.GetAimRay(), out var hit, 60, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurt = hit.collider.GetComponent<HurtBox>();
                if (hurt && hurt.healthComponent && hurt.healthComponent.alive && Hostile(body, hurt.healthComponent.body))
                {
                    var victim = hurt.healthComponent; float before = victim.health;
                    // Deals body damage × (2 + 0.4·tier) with proc coefficient 0. Example: tier 3
                    // gives 3.2×.
                    hurt.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = body.damage * (2 + .4f * tier), position = hit.point, procCoefficient = 0, crit = false });
                    // If the target died or changed, the 6s cooldown still applies and the method
                    // returns before logging and publishing.
                    if (!hurt || !victim || !victim.alive || !victim.body || hurt.healthComponent != victim) { p.ReadyAt[raw] = Time.time + 6; p.Notice = "Haemorrhage: target lost after impact"; return; }
                    DotController.InflictDot(victim.gameObject, body.gameObject, hurt, default, DotController.DotIndex.Bleed, 8, 1); if (victim && victim.alive && hurt && hurt.healthComponent == victim) PowerEffects.OnHit(p, victim, false, false); triggered = true; cooldown = 6;
                    result = "Haemorrhage: " + (victim ? Mathf.Max(0, before - victim.health) : 0).ToString("F0") + " health damage · bleed applied";
                }
            }
            if (!triggered) p.Notice = "Haemorrhage: aim at an enemy within 60m";
        }
        else if (ability == AbilityId.FeastOfBlood)
        {
            float radius = 20 + 5 * tier; int fed = 0;
            // Works on a copy of the body list, because the damage here can kill bodies. Each
            // bleeding hostile in range takes body damage × (1 + 0.2·tier) and heals the caster 5%
            // of full health.
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList.ToArray())
                if (other && other.healthComponent && other.healthComponent.alive && Hostile(body, other) && other.HasBuff(RoR2Content.Buffs.Bleeding) && Vector3.Distance(other.corePosition, body.corePosition) <= radius)
                { other.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = body.damage * (1 + .2f * tier), position = other.corePosition, procCoefficient = 0 }); PowerEffects.OnHit(p, other.healthComponent, false, false); fed++; }
            if (fed > 0)
            {
                float before = body.healthComponent.health; float healAmount = body.healthComponent.fullHealth * .05f * fed; body.healthComponent.Heal(healAmount, default, true); SinEffects.EssenceRecovery(p, healAmount, Mathf.Max(0, body.healthComponent.health - before));
                triggered = true; cooldown = 15; result = "Feast of Blood: " + fed + " enemies · +" + Mathf.Max(0, body.healthComponent.health - before).ToString("F0") + " health";
            }
            else p.Notice = "Feast of Blood: no bleeding enemies in range";
        }
        else if (DoomEffects.IsActive(ability))
        {
            // Doom and Sin abilities provide their own result text and cooldown through out
            // parameters. On failure the result text becomes the notice.
            triggered = DoomEffects.Activate(p, ability, out result, out cooldown);
            if (!triggered) p.Notice = result;
        }
        else if (SinEffects.IsActive(ability))
        {
            triggered = SinEffects.Activate(p, ability, out result, out cooldown);
            if (!triggered) p.Notice = result;
        }
        else p.Notice = AbilityCatalog.Get(ability).Name + ": effect not yet implemented";
        // Blood abilities set their own cooldown; 8 is the default for any other branch. Only a
        // triggered cast starts the recharge.
        if (triggered) { p.ReadyAt[raw] = Time.time + cooldown; p.Notice = result; }
        Diagnostic(p, p.Notice + (triggered ? "; cooldown=" + cooldown.ToString("F0") + "s" : "; no cast"));
        Publish(p);
    }
    /// <summary>
    /// Undoes Awake and the transport registration, then releases all player state.
    /// </summary>
    private void OnDestroy()
    {
        if (NetworkServer.active) SinEffects.Reset();
        GlobalEventManager.onCharacterDeathServer -= HandleDeath;
        GlobalEventManager.onServerDamageDealt -= HandleDamage;
        PurchaseInteraction.onPurchaseGlobalServer -= HandlePurchase;
        // Unregisters only when this component registered the handler and still owns the id.
        if (serverRegistered && NetworkServer.handlers.TryGetValue(RequestMessage, out var handler) && handler == ReceiveRequest) NetworkServer.UnregisterHandler(RequestMessage);
        foreach (NetworkClient client in clients)
            if (client.handlers.TryGetValue(SnapshotMessage, out var clientHandler) && clientHandler == ReceiveSnapshot) client.UnregisterHandler(SnapshotMessage);
        foreach (PlayerState player in Players.Values) { player.Contracts.Clear(); if (NetworkServer.active) { player.Shade.Despawn(rememberHealth: false); player.Colin.Dispose(); GordonOrbit.Clear(player); player.Gordon.Despawn(rememberHealth: false); } }
        EffectFailure.Reset(); Guardian.Reset(); ResetExpansion(); LobbyProfiles.Dispose(); ContractEvents.Dispose();
        Players.Clear(); Views.Clear(); if (ReferenceEquals(Instance, this)) Instance = null;
    }
}
