/*
 * Keeps a fixed row of jobs (five solo, three party), fills empty slots, advances jobs from
 * recorded events, travel, timers and contract updates, and pays out or replaces them. A finished
 * job pays through Finish and Claim, which clear its slot, and the public entry point then calls
 * Fill. Expired or unreachable jobs go through Rotate, which replaces the job in the same slot.
 * The recent action and contract queues and the shared random stream bias every new pick. The seen
 * set dedupes event IDs until SetStage clears it. In solo play slot 0 carries the ability-stone
 * reward, and a stone finished past ProgressionLimit waits in PendingStone until the next
 * SetStage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sysavan.Gartatia.Core;

/// <summary>Keeps five solo or three party jobs on the board and hands out their rewards.</summary>
public sealed class MissionBoard
{
    public const int MeleeGoal = 100, KillGoal = 20, ChestGoal = 3, ShrineGoal = 2;
    private readonly EssenceProgression state;
    private readonly Mission[] slots;
    public bool IsParty { get; }
    public int ReserveStones => 0;
    public MissionReward PendingStone { get; private set; }
    public IReadOnlyList<Mission> Slots => Array.AsReadOnly(slots);
    public int AvailableChests { get; private set; }
    public int AvailableShrines { get; private set; }
    public int AvailableElites { get; private set; }
    /// <summary>
    /// Stages are 1-based: zero cleared stages means stage 1.
    /// </summary>
    public int StageNumber => stageClearCount + 1;
    public int ProgressionRewards => progressionRewards;
    /// <summary>
    /// Cap on stones that may be awakened so far, for example 7 at stage 1, 14 at stage 2 and 19
    /// from stage 3 on (21 is capped).
    /// </summary>
    public int ProgressionLimit => Math.Min(19, 7 * StageNumber);
    /// <summary>
    /// Event IDs already consumed; it is shared by RecordAny and UpdateChallenge and emptied on
    /// each stage advance.
    /// </summary>
    private readonly HashSet<ulong> seen = new();
    /// <summary>
    /// Last four actions that left the board, used to score fresh picks lower.
    /// </summary>
    private readonly Queue<MissionAction> recent = new();
    private readonly HashSet<int> availableContracts = new();
    /// <summary>
    /// Last ten contract IDs that left the board, used the same way as recent.
    /// </summary>
    private readonly Queue<int> recentContracts = new();
    private readonly Random random;
    private int stageClearCount, progressionRewards;
    /// <summary>
    /// Fill treats IDs 1 and 2 specially to force the opening pair of jobs.
    /// </summary>
    private ulong nextId = 1;

    /// <param name="progression">Current run state; must not be null.</param>
    /// <param name="seed">Optional board stream seed; defaults to the run ID's hash.</param>
    public MissionBoard(EssenceProgression progression, int? seed = null, bool party = false)
    {
        IsParty = party;
        // The slot array must exist before Fill runs, and its length fixes the board size for
        // life.
        slots = new Mission[party ? 3 : 5];
        state = progression ?? throw new ArgumentNullException(nameof(progression));
        random = new Random(seed ?? progression.RunId.GetHashCode());
        Fill();
    }

    /// <summary>Advances to the completed stage count, claiming a pending stone and finished jobs, then refilling vacancies.</summary>
    public IReadOnlyList<MissionReward> SetStage(int cleared)
    {
        // Non-increasing stage counts return nothing, so a repeated or stale report cannot pay
        // twice.
        if (cleared < 0) throw new ArgumentOutOfRangeException(nameof(cleared)); if (cleared <= stageClearCount) return Array.Empty<MissionReward>();
        stageClearCount = cleared;
        var rewards = new List<MissionReward>();
        // The parked stone is tried first. It is counted and returned only if Awaken accepts it,
        // and otherwise it is dropped.
        if (PendingStone != null) { var pending = PendingStone; PendingStone = null; if (state.Awaken(pending.Ability)) { progressionRewards++; rewards.Add(pending); } }
        // ToArray snapshots the finished jobs because Finish nulls their slots while the loop
        // runs; a stone still over the new limit is parked again.
        foreach (var m in slots.Where(m => m != null && m.Progress >= m.Goal).ToArray()) Finish(m, rewards);
        seen.Clear(); Fill(); return rewards;
    }

    /// <summary>Records stage availability and replaces jobs whose remaining goal it can no longer meet.</summary>
    public void StageAvailability(int chests, int shrines, int elites = 0)
    {
        if (chests < 0 || shrines < 0 || elites < 0) throw new ArgumentOutOfRangeException(nameof(chests));
        AvailableChests=chests; AvailableShrines=shrines; AvailableElites=elites;
        // A job is swapped out when the stage cannot supply what remains. For example, a chest job
        // at 1/3 needs 2, so chests = 1 rotates it.
        for (var i=0;i<slots.Length;i++) { var m=slots[i]; if (m!=null && m.Progress<m.Goal && ((m.Action==MissionAction.Chest&&chests<m.Goal-m.Progress)||(m.Action==MissionAction.Shrine&&shrines<m.Goal-m.Progress)||(m.Action==MissionAction.EliteKill&&elites<m.Goal-m.Progress))) Rotate(i); }
        Fill();
    }

    public void Tick(float elapsed)
    {
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed < 0) throw new ArgumentOutOfRangeException(nameof(elapsed));
        // Only jobs with no required stage count down. Remaining is clamped at zero, and the job
        // is rotated in place once it runs out.
        for (var i = 0; i < slots.Length; i++) { var m = slots[i]; if (m != null && m.RequiredStage == 0) { m.Remaining = Math.Max(0, m.Remaining - elapsed); if (m.Remaining <= 0) Rotate(i); } }
    }

    public void Damaged()
    {
        // Any hit taken wipes progress on unfinished flawless-kill jobs, so their kill streak must
        // restart.
        foreach (var m in slots)
            if (m != null && m.Action == MissionAction.FlawlessKill && m.Progress < m.Goal) m.Progress = 0;
    }

    /// <summary>Advances the oldest matching short job, ignoring repeated event IDs within the stage.</summary>
    public IReadOnlyList<MissionReward> Record(MissionAction action, ulong eventId) => RecordAny(new[] { action }, eventId);

    /// <summary>Advances the oldest matching job among a declared set of alternate observations.</summary>
    public IReadOnlyList<MissionReward> RecordAny(IReadOnlyCollection<MissionAction> actions, ulong eventId)
    {
        if (actions == null || actions.Count == 0 || actions.Any(a => !Enum.IsDefined(typeof(MissionAction), a)) || eventId == 0) throw new ArgumentOutOfRangeException(nameof(eventId));
        // The event ID is consumed even when no job matches, so a retry with the same ID later in
        // the stage does nothing.
        var rewards = new List<MissionReward>(); if (!seen.Add(eventId)) return rewards;
        // Only ordinary jobs (DefinitionId 0) are eligible. The lowest Id, meaning the oldest job,
        // takes the single point of progress.
        var m = slots.Where(m => m != null && m.DefinitionId == 0 && actions.Contains(m.Action) && m.Progress < m.Goal).OrderBy(m => m.Id).FirstOrDefault();
        if (m == null) return rewards;
        m.Progress++; if (m.Progress >= m.Goal) Finish(m, rewards);
        Fill(); return rewards;
    }

    /// <summary>Advances the oldest travel jobs by the observed distance, carrying any excess to the next one.</summary>
    public IReadOnlyList<MissionReward> RecordTravel(int meters)
    {
        if (meters <= 0) return Array.Empty<MissionReward>();
        // Only ordinary, stage-free travel jobs take distance; there is no event dedup here.
        var travel = slots.Where(m => m != null && m.DefinitionId == 0 && m.RequiredStage == 0 && m.Action == MissionAction.TravelMeters && m.Progress < m.Goal).OrderBy(m => m.Id).ToArray();
        if (travel.Length == 0) return Array.Empty<MissionReward>();
        var rewards = new List<MissionReward>();
        foreach (var m in travel)
        {
            // Distance spills over in Id order. For example, 300 m with jobs at 200/250 and 0/250
            // finishes the first with 50 and the second with 250. Distance left after the last job
            // is discarded.
            var step = Math.Min(meters, m.Goal - m.Progress);
            m.Progress += step; meters -= step;
            if (m.Progress == m.Goal) Finish(m, rewards);
            if (meters == 0) break;
        }
        Fill(); return rewards;
    }

    public void SetContracts(IEnumerable<int> available)
    {
        // Party boards skip GartatiaOnly contracts. Every chosen ID is looked up before the
        // board changes.
        var chosen = new HashSet<int>(available.Where(id => !IsParty || ContractAudience.For(id) != Audience.GartatiaOnly)); foreach (var id in chosen) _ = ContractCatalog.Get(id);
        // An unchanged contract set leaves the board alone.
        if (availableContracts.SetEquals(chosen)) return;
        availableContracts.Clear(); availableContracts.UnionWith(chosen);
        // A stage-free slot rotates if its contract is no longer offered, or if it is an ordinary
        // job without a stone reward while contracts exist.
        for (var i = 0; i < slots.Length; i++) if (slots[i] is { RequiredStage: 0 } item && ((item.DefinitionId > 0 && !availableContracts.Contains(item.DefinitionId)) || (item.DefinitionId == 0 && !item.Reward.IsProgression && availableContracts.Count > 0))) Rotate(i);
    }

    public IReadOnlyList<MissionReward> UpdateChallenge(ulong id, float current, float target, bool completed, string status, ulong eventId)
    {
        // Contract state arrives from outside the board. Calls for unknown, ordinary or
        // stage-bound jobs, or with a non-finite target or one outside 1 to 100000, are ignored.
        var rewards = new List<MissionReward>(); var m = slots.FirstOrDefault(x => x != null && x.Id == id);
        if (m == null || m.DefinitionId == 0 || m.RequiredStage > 0 || float.IsNaN(current) || float.IsInfinity(current) || float.IsNaN(target) || float.IsInfinity(target) || target < 1 || target > 100000) return rewards;
        // The goal rounds up and progress is truncated and clamped, so target 2.3 with current 2.9
        // gives 2/3.
        m.Goal = (int)Math.Ceiling(target); m.Progress = (int)Math.Min(m.Goal, Math.Max(0, current)); m.ObjectiveStatus = status ?? "";
        // Completion pays only once per nonzero event ID, which shares the seen set with
        // RecordAny.
        if (completed && eventId != 0 && seen.Add(eventId)) { m.Progress = m.Goal; Finish(m, rewards); Fill(); }
        return rewards;
    }

    public void ReplaceChallenge(ulong id)
    {
        // Replaces the first stage-free slot with this Id, whatever kind of job it holds.
        for (var i=0;i<slots.Length;i++) if (slots[i]?.Id == id && slots[i].RequiredStage == 0) { Rotate(i); return; }
    }

    private void Finish(Mission m, List<MissionReward> rewards)
    {
        // A held stone remains pending; an already obtained stone cannot occupy a board slot.
        RefreshStoredStones();
        // At the cap, the stone is parked instead of paid, and the slot is freed for the caller's
        // Fill.
        if (m.Reward.Kind == MissionRewardKind.Awakening && progressionRewards >= ProgressionLimit) { PendingStone = m.Reward; Remember(m.Action); RememberContract(m.DefinitionId); slots[Array.IndexOf(slots, m)] = null; return; }
        Claim(m, rewards);
    }

    private void Claim(Mission m, List<MissionReward> rewards)
    {
        // The stone count rises only if Awaken accepts it, but the reward is returned either way.
        if (m.Reward.Kind == MissionRewardKind.Awakening && state.Awaken(m.Reward.Ability)) progressionRewards++;
        rewards.Add(m.Reward); Remember(m.Action); RememberContract(m.DefinitionId); slots[Array.IndexOf(slots, m)] = null;
    }

    private void Remember(MissionAction a)
    {
        recent.Enqueue(a);
        while (recent.Count > 4) recent.Dequeue();
    }

    private void RememberContract(int id)
    {
        // Ordinary jobs carry ID 0 and are not tracked.
        if (id <= 0) return;
        recentContracts.Enqueue(id);
        while (recentContracts.Count > 10) recentContracts.Dequeue();
    }

    private int ChooseContract(int exclude = 0)
    {
        var occupied = slots.Where(m => m != null && m.DefinitionId > 0).Select(m => m.DefinitionId).ToArray();
        // Only one encounter contract may sit on the board at a time.
        var encounter = occupied.Any(id => ContractCatalog.Get(id).Encounter);
        var available = availableContracts.Where(id => id != exclude && !occupied.Contains(id) && (!encounter || !ContractCatalog.Get(id).Encounter)).ToArray();
        if (available.Length == 0) return 0;
        // random.Next(10) > 0 holds for 1 to 9, so nine times in ten encounters are dropped
        // whenever a non-encounter option exists.
        if (random.Next(10) > 0 && available.Any(id => !ContractCatalog.Get(id).Encounter)) available = available.Where(id => !ContractCatalog.Get(id).Encounter).ToArray();
        // A contract scores 4 if not recently used, plus 2 if its category is absent from the
        // board. Ties among the top score are broken at random.
        int score(int id) => (recentContracts.Contains(id) ? 0 : 4) + (occupied.Any(other => ContractCatalog.Get(other).Category == ContractCatalog.Get(id).Category) ? 0 : 2);
        var best = available.Max(score); var wanted = available.Where(id => score(id) == best).ToArray();
        return wanted[random.Next(wanted.Length)];
    }

    private void Rotate(int i)
    {
        RefreshStoredStones();
        // The old job goes into the recent queues before the pick, so it scores low. Nulling its
        // slot keeps it from counting as occupied.
        var old = slots[i]; Remember(old.Action); RememberContract(old.DefinitionId); slots[i] = null;
        var contractId = ChooseContract(old.DefinitionId); var reward = old.Reward;
        // Stone rewards carry over. Otherwise solo slot 0 takes a fresh stone if one is left. A
        // contract gets a newly rolled Ordinary reward, and an ordinary job reuses the old reward.
        if (!reward.IsProgression) { reward = (!IsParty && i == 0) ? ProgressionReward() : null; reward ??= contractId > 0 ? Ordinary() : old.Reward; }
        slots[i] = contractId > 0 ? Challenge(contractId, reward) : New(Choose(old.Action), reward);
    }

    /// <summary>
    /// Jobs in one family count as duplicates when Choose avoids repeating work already on the
    /// board.
    /// </summary>
    private static int Family(MissionAction a) => a is MissionAction.Kill or MissionAction.AirKill ? 1 : a is MissionAction.MeleeHit or MissionAction.AirMeleeHit ? 0 : a is MissionAction.AfflictionKill ? 1 : (int)a;
    private static int Category(MissionAction a) => a is MissionAction.MeleeHit or MissionAction.AirMeleeHit ? 0 : a is MissionAction.Kill or MissionAction.AirKill or MissionAction.AfflictionKill or MissionAction.EliteKill ? 1 : a is MissionAction.CombatSeconds or MissionAction.FlawlessKill ? 2 : a is MissionAction.TravelMeters ? 3 : a is MissionAction.Chest ? 4 : 5;
    private MissionAction Choose(MissionAction? exclude = null)
    {
        var occupied = slots.Where(m => m != null).Select(m => m.Action).ToArray();
        var actions = new List<MissionAction> { MissionAction.MeleeHit, MissionAction.Kill, MissionAction.AirMeleeHit, MissionAction.AirKill, MissionAction.AfflictionKill, MissionAction.FlawlessKill, MissionAction.TravelMeters, MissionAction.CombatSeconds };
        // Chest, shrine and elite jobs are offered only when the stage reported enough to finish
        // them.
        if (AvailableChests >= ChestGoal) actions.Add(MissionAction.Chest);
        if (AvailableShrines >= ShrineGoal) actions.Add(MissionAction.Shrine);
        if (AvailableElites >= 2) actions.Add(MissionAction.EliteKill);
        // Party boards swap melee and combat-time jobs for Hit and AirHit.
        if (IsParty) { actions.Remove(MissionAction.MeleeHit); actions.Remove(MissionAction.AirMeleeHit); actions.Remove(MissionAction.CombatSeconds); actions.Add(MissionAction.Hit); actions.Add(MissionAction.AirHit); }
        // The first choice is actions from families not on the board. Failing that, any action not
        // already present is used, and last of all anything but the excluded one.
        var action = actions.Where(a => a != exclude && !occupied.Any(x => Family(x) == Family(a))).ToArray();
        if (action.Length == 0) action = actions.Where(a => !occupied.Contains(a) && a != exclude).ToArray();
        if (action.Length == 0) action = actions.Where(a => a != exclude).ToArray();
        // Scoring matches ChooseContract: 4 for not recent plus 2 for a new category.
        var best = action.Max(a => (recent.Contains(a) ? 0 : 4) + (occupied.Any(x => Category(x) == Category(a)) ? 0 : 2));
        var wanted = action.Where(a => (recent.Contains(a) ? 0 : 4) + (occupied.Any(x => Category(x) == Category(a)) ? 0 : 2) == best).ToArray();
        return wanted[random.Next(wanted.Length)];
    }

    /// <summary>
    /// Party-wide contracts get a stage-scaled goal. The others start at goal 1 until
    /// UpdateChallenge sets the real target.
    /// </summary>
    private Mission Challenge(int id, MissionReward reward) { var party = IsParty && ContractAudience.For(id) == Audience.Generalized; return new(nextId++, MissionAction.Contract, party ? ContractAudience.Goal(id, StageNumber) : 1, reward, id) { Variant=party }; }

    private Mission New(MissionAction a, MissionReward reward)
    {
        var goal = a switch { MissionAction.MeleeHit => MeleeGoal, MissionAction.Kill => KillGoal, MissionAction.CombatSeconds => 45, MissionAction.TravelMeters => 250, MissionAction.Chest => ChestGoal, MissionAction.Shrine => ShrineGoal, MissionAction.FlawlessKill => 8, MissionAction.AirMeleeHit => 24, MissionAction.AfflictionKill => 8, MissionAction.EliteKill => 2, _ => 8 };
        // Party goals grow with the stage except for chest, shrine and elite. For example, Kill at
        // stage 3 gives 20 + 2 × 4 = 28, and AirHit gives 8 + 2 × 1 = 10.
        if (IsParty) { if (a == MissionAction.Hit) goal = 30; if (a == MissionAction.AirHit) goal = 8; if (a != MissionAction.Chest && a != MissionAction.Shrine && a != MissionAction.EliteKill) goal += (StageNumber - 1) * Math.Max(1, goal / 5); }
        return new(nextId++, a, goal, reward, 0);
    }

    /// <summary>Drops stones whose ability is already awakened from the pending slot and the first board slot.</summary>
    public void RefreshStoredStones()
    {
        // A stone counts as stored when its ability bit is already set in the awakened mask.
        bool Stored(MissionReward stone) => (state.Awakened & AbilityCatalog.Bit(stone.Ability)) != 0;
        if (IsParty) return;
        // A stale slot-0 stone becomes the next stone, or an Ordinary reward if none is left or
        // one is already pending.
        if (PendingStone != null && Stored(PendingStone)) PendingStone = null; var occupant=slots[0]; if (occupant?.Reward.Kind == MissionRewardKind.Awakening && Stored(occupant.Reward)) occupant.Reward = ProgressionReward() ?? Ordinary();
    }

    private MissionReward ProgressionReward()
    {
        // No new stone is offered while one is parked.
        if (PendingStone != null) return null;
        // Takes the first unawakened, non-initial ability. Ones whose essence is owned come first,
        // since true sorts ahead under descending order.
        var snapshot=state.Snapshot(); var next=AbilityCatalog.All.Where(a=>!a.InitialGift && (snapshot.Awakened & AbilityCatalog.Bit(a.Id))==0).OrderByDescending(a=>snapshot.Owns(a.Essence)).FirstOrDefault();
        return next==null ? null : new MissionReward(next.Id);
    }
    /// <summary>
    /// Solo rolls 0–3 give Gold, 4–6 TemporaryItem and 7–9 Item; party rewards are always Item.
    /// Rarity is drawn from 0 to 99.
    /// </summary>
    private MissionReward Ordinary() { var roll = random.Next(10); return new(IsParty ? MissionRewardKind.Item : roll < 4 ? MissionRewardKind.Gold : roll < 7 ? MissionRewardKind.TemporaryItem : MissionRewardKind.Item, ContractAudience.Rarity(random.Next(MeleeGoal))); }

    private void Fill()
    {
        for (var i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null)
            {
                // The stone is decided before the contract, and the very first job can never be a
                // contract.
                var reward = (!IsParty && i == 0) ? ProgressionReward() : null; var contractId = nextId == 1 ? 0 : ChooseContract();
                // The first two jobs ever made are a hit job, then a kill job, unless a contract
                // takes the second.
                var a = nextId == 1 ? (IsParty ? MissionAction.Hit : MissionAction.MeleeHit) : nextId == 2 ? MissionAction.Kill : Choose(); reward ??= Ordinary();
                slots[i] = contractId > 0 ? Challenge(contractId, reward) : New(a, reward);
            }
        }
    }
}
