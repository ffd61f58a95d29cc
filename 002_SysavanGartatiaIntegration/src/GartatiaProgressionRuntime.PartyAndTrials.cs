/*
 * Manages the server-side party, invitation and trial flow for Gartatia players, with Players
 * holding Gartatia owners and Members holding invited non-Gartatia allies, all keyed by master
 * netId. Action packages a client's choice into a ProgressionRequest, which is sent to the host or
 * handled locally by Social. Social changes the roster, the invited tickets and Members, then
 * publishes the owner's state. Health, healing and affliction hooks feed trial progress through
 * Advance, and FillExtra copies the party, trial and beacon state into the outgoing packet.
 * PruneParty and ResetExpansion clear this shared state when players leave or the expansion
 * resets.
 */
using Sysavan.Gartatia.Core;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace Sysavan.Gartatia.Integration;
partial class GartatiaProgressionRuntime
{
    /// <summary>
    /// Yields every Gartatia player first, then every party member, so quest code sees one combined
    /// set.
    /// </summary>
    internal IEnumerable<PlayerState> QuestPlayers => Players.Values.Concat(Members.Values);
    /// <summary>
    /// Returns a controller only while it has a networkUser. Callers treat a null result as
    /// disconnected.
    /// </summary>
    internal static PlayerCharacterMasterController Connected(uint id) => PlayerCharacterMasterController.instances.FirstOrDefault(pc => pc && pc.master && pc.master.netId.Value == id && pc.networkUser);
    private PlayerState DirectQuestOwner(CharacterBody body)
    { if (!body || !body.master) return null; return Members.TryGetValue(body.master.netId.Value, out var member) ? member : Find(body); }
    private PlayerState MasterOwner(CharacterMaster master)
    { if (!master) return null; uint id = master.netId.Value; return Players.TryGetValue(id, out var player) || Members.TryGetValue(id, out player) ? player : null; }
    /// <summary>
    /// Resolves the player credited for a body. It tries a direct owner first, then each player's
    /// Shade, Gordon and Colin, then the master BossRegistry records as the body's owner. It
    /// returns null when none match.
    /// </summary>
    private PlayerState QuestOwner(CharacterBody source)
    {
        var owner = DirectQuestOwner(source);
        if (owner != null || !source) return owner;
        foreach (var player in Players.Values)
            if (player.Shade.Contains(source) || player.Gordon.Contains(source) || player.Colin.Contains(source)) return player;
        return MasterOwner(BossRegistry.Owner(source));
    }
    /// <summary>
    /// Disposes arenas and clears member contracts before dropping the collections, so nothing
    /// outlives the reset. Restarting nextInvitation at 0 makes the next ticket 1.
    /// </summary>
    private void ResetExpansion() { foreach (var player in Players.Values) player.Arena?.Dispose(); foreach (var member in Members.Values) member.Contracts.Clear(); Members.Clear(); invited.Clear(); nextInvitation = 0; roster = new(); BossRegistry.Invalidate(); }
    private void PruneParty()
    {
        // Keys are copied to arrays because entries are removed while looping.
        foreach (uint id in Players.Keys.ToArray())
        {
            var connected = Connected(id);
            // A tracked player is dropped when disconnected or when alive in a non-Gartatia body. A
            // dead body keeps its state.
            if (!connected || ContractEvents.Live(connected.master.GetBody()) && !IsGartatia(connected.master.GetBody()))
            {
                roster.Disconnect(id);
                // Tears down the arena, contracts, Shade, Colin and Gordon before the entry and
                // its view go, so no companion is left attached to a removed player.
                var p = Players[id]; p.Arena?.Dispose(); p.Contracts.Clear(); p.Shade.Despawn(false); p.Colin.Dispose(); GordonOrbit.Clear(p); p.Gordon.Despawn(false); Players.Remove(id); Views.Remove(id);
            }
        }
        foreach (uint id in Members.Keys.ToArray())
        {
            var connected = Connected(id);
            // Members are dropped when disconnected, leaderless, or now playing Gartatia.
            if (!connected || roster.Leader(id) == 0 || IsGartatia(connected.master.GetBody())) { roster.Disconnect(id); Members[id].Contracts.Clear(); Members.Remove(id); Views.Remove(id); }
        }
        // An invitation is dropped when its invitee disconnects or when the roster no longer
        // records it.
        foreach (uint id in invited.Keys.ToArray()) if (!Connected(id) || roster.Invitation(id) == 0) { roster.Remove(roster.Invitation(id), id); invited.Remove(id); }
    }
    /// <summary>
    /// When either side of a pending invitation dies, the invitation is declined through the roster
    /// and the leader's state is republished so its list updates.
    /// </summary>
    private void CancelInvitationsOnDeath(CharacterMaster master) { if (!master || invited.Count == 0) return; uint id = master.netId.Value; foreach (uint invitee in invited.Keys.ToArray()) { uint leader = roster.Invitation(invitee); if (leader != 0 && (invitee == id || leader == id)) { roster.Reply(invitee, leader, false); invited.Remove(invitee); if (Players.TryGetValue(leader, out var state)) Publish(state); } } }
    internal void Action(CharacterMaster actor, uint leader, byte kind, uint target = 0, byte choice = 0, bool confirm = false)
    {
        // The run id comes from the leader's last view. A request built from a view of an earlier
        // run is ignored by the server check below.
        if (!actor || !Views.TryGetValue(leader, out var packet)) return;
        var request = new ProgressionRequest { Master = actor.netId.Value, Run = packet.Run, ContractOwner = leader, Target = target, Kind = kind, Ability = choice, Command = confirm ? (byte)1 : (byte)0 };
        // The host handles the request directly, but only when the run id matches the current run
        // in "N" format. Clients forward it instead.
        if (NetworkServer.active) { if (request.Run == runId.ToString("N")) Social(actor, request); }
        else SendToHost(request);
    }
    private void Social(CharacterMaster actor, ProgressionRequest r)
    {
        // Every request needs a connected Gartatia owner with a live master in Players, whichever
        // kind it is.
        if (!NetworkServer.active || !actor || !Players.TryGetValue(r.ContractOwner, out var owner) || !owner.Master || !Connected(r.ContractOwner)) return;
        uint actorId = actor.netId.Value;
        // Kind 5 accepts and 6 declines, and either needs the ticket that was issued. Accepting
        // also needs both bodies alive and a non-Gartatia actor. The member's board seed is
        // unchecked, so the multiply may overflow.
        if (r.Kind is 5 or 6) { if (!invited.TryGetValue(actorId, out uint ticket) || ticket != r.Target) return; if (r.Kind == 5 && (!ContractEvents.Live(actor.GetBody()) || !ContractEvents.Live(owner.Master.GetBody()) || IsGartatia(actor.GetBody())) || !roster.Reply(actorId, r.ContractOwner, r.Kind == 5)) return; invited.Remove(actorId); if (r.Kind == 5) { var progress = new EssenceProgression(runId, new(true, Essence.None), Essence.None); var member = new PlayerState { Master = actor, Progress = progress, Board = new(progress, unchecked((int)actorId * 397 ^ runId.GetHashCode()), true) }; Members[actorId] = member; member.Board.SetStage(Run.instance.stageClearCount); Publish(member); } }
        else
        {
            // Only the owning Gartatia player, outside Phoenix, may invite, remove members or start
            // trials.
            if (owner.Gear.InPhoenix || !ReferenceEquals(actor, owner.Master) || !IsGartatia(actor.GetBody())) return;
            // Invitation needs both bodies alive and a non-Gartatia target. The ticket counter
            // skips zero, so after wrapping, for example from uint.MaxValue, the next ticket is 1,
            // and a ticket is never 0.
            if (r.Kind == 4) { var target = Connected(r.Target); if (ContractEvents.Live(actor.GetBody()) && target && ContractEvents.Live(target.master.GetBody()) && !IsGartatia(target.master.GetBody()) && roster.Invite(actorId, r.Target)) invited[r.Target] = ++nextInvitation == 0 ? ++nextInvitation : nextInvitation; }
            else if (r.Kind == 7) { if (roster.Remove(actorId, r.Target)) { invited.Remove(r.Target); if (Members.TryGetValue(r.Target, out var member)) { member.Contracts.Clear(); Members.Remove(r.Target); Views.Remove(r.Target); } } }
            else if (r.Kind == 8 && r.Ability < 5 && ContractEvents.Live(actor.GetBody()))
            {
                // Ability carries the trial index, limited to 0 through 4 by the check above.
                var trial = (TrialKind)r.Ability;
                if (trial == TrialKind.Verdict && !owner.Progress.Snapshot().Has(AbilityId.Verdict)) { owner.Notice = "Awaken Verdict before activating execution mastery."; return; }
                if (!owner.Milestones.Start(trial, r.Command == 1)) return;
                // Waves and Endurance replace any existing arena with a fresh one.
                if (trial is TrialKind.Waves or TrialKind.Endurance) { owner.Arena?.Dispose(); owner.Arena = new(owner, trial); owner.Arena.Begin(); }
            }
        }
        // Reached by every request that passes validation, including declined invitations, so the
        // owner's view stays current.
        Publish(owner);
    }
    internal void ActualHealth(HealthComponent health)
    {
        if (!NetworkServer.active || !health || !health.body || !health.body.master) return; var master = health.body.master;
        // Only the master's current body counts, and only while Endurance is the active trial.
        if (ReferenceEquals(master.GetBody(), health.body) && Players.TryGetValue(master.netId.Value, out var player) && player.Milestones.Active is TrialKind.Endurance)
        {
            // CheckHealth may end the trial. A null Active afterwards means it failed, so the
            // arena is failed with a message.
            player.Milestones.CheckHealth(health.health, health.fullHealth); if (player.Milestones.Active is null) player.Arena?.Fail("Elite Endurance failed: health fell below 50%.");
        }
    }
    internal void Healed(HealthComponent health, float amount)
    {
        // Non-finite, zero or negative heals are ignored.
        if (!NetworkServer.active || !float.IsFinite(amount) || !(amount > 0) || !health || !ContractEvents.Live(health.body)) return;
        var player = MasterOwner(health.body.master); if (player == null || !ReferenceEquals(player.Master.GetBody(), health.body)) return;
        // Party-member boards do not advance the Healing trial.
        if (!player.Board.IsParty) Advance(player, TrialKind.Healing, amount);
        // Contracts receive the heal as a fraction of full health, so 50 healed on 200 full health
        // gives 0.25. Mathf.Max keeps the divisor at least 1.
        if (!ContractEvents.Faulted) try { player.Contracts.Healed(player, amount / Mathf.Max(1, health.fullHealth)); } catch (Exception exception) when (EffectFailure.Recoverable(exception)) { EffectFailure.Reject("healing quest observation", exception); }
    }
    internal void Applied(CharacterBody source, int amount)
    {
        // Only Gartatia players in Players count. Members never advance Afflictions.
        if (amount <= 0 || !NetworkServer.active || !source || !source.master || !Players.TryGetValue(source.master.netId.Value, out var player)) return;
        // The ward earns only when the amulet is worn and the source is the master's current body.
        // The trial advances whatever the body is.
        if (player.Gear.Amulet && ReferenceEquals(player.Master.GetBody(), source)) GuardianWard.For(source).Earn(amount);
        Advance(player, TrialKind.Afflictions, amount);
    }
    internal void Advance(PlayerState p, TrialKind trial, double amount)
    {
        // Continues only when this advance completes the milestone.
        if (!NetworkServer.active || p.Milestones is null || !p.Milestones.Advance(trial, amount, p.Progress)) return;
        p.Notice = "Verdict mastery completed";
        if (trial != TrialKind.Verdict)
        {
            var order = p.Milestones.Order;
            // Finds the tier whose trial just finished and the tier after it in this player's
            // order.
            Essence completed = order.Tiers.First(e => MilestoneRun.Trial(e) == trial), next = order.Next(completed);
            p.Notice = EssenceOrder.Name(completed) + " mastery completed";
            // For example, finishing the tier just before Doom produces "Name mastery completed ·
            // Elite Endurance is now available".
            if (next == Essence.Doom) p.Notice += " · Elite Endurance is now available";
            if (completed == Essence.Doom) p.Notice += " · Doom unlocked for this run and Loadout · Ranking unlocked";
            if (next is not (Essence.None or Essence.Doom)) p.Notice += " · " + EssenceOrder.Name(next) + " unlocked for this run and Loadout";
        }
        GartatiaPlugin.Log("Milestone " + trial + " completed for master " + p.Master.netId.Value + ": " + p.Notice);
        Publish(p);
    }
    private void FillExtra(ProgressionPacket packet, PlayerState p)
    {
        // Leader and reserve stones are sent to everyone. Party-member boards stop here and get
        // none of the solo fields below.
        uint id = p.Master.netId.Value; packet.Leader = roster.Leader(id); packet.Reserve = p.Board.ReserveStones;
        if (p.Board.IsParty) return;
        packet.PhoenixReady = p.Gear.Charge; packet.Amulet = p.Gear.Amulet;
        CharacterBody body = p.Master.GetBody(); packet.Blessings = body ? body.GetBuffCount(GartatiaGear.Blessing) : 0;
        // The guardian marker is shown only while the amulet is missing. It is put first, and the
        // list is capped at 16.
        if (!p.Gear.Amulet && Guardian.Marker is { } marker) packet.Beacons = new[] { new ContractBeacon { Owner = id, Mission = marker.Mission, Position = marker.Position, Radius = marker.Radius, Label = marker.Label } }.Concat(packet.Beacons).Take(16).ToArray();
        packet.Ranking = p.Progress.RankingAvailable;
        // Test powers or a solo preview report zero new grants.
        packet.Permanent = (byte)(GartatiaPlugin.Instance.TestPowersAtRunStart || p.SoloPreview ? 0 : p.Milestones.NewGrants);
        for (int i = 0; i < 5; i++) packet.Status[i] = (byte)p.Milestones.Status((TrialKind)i);
        // Status 1 at index 4 is sent as 0 while Verdict is not awakened.
        if (!p.Progress.Snapshot().Has(AbilityId.Verdict) && packet.Status[4] == 1) packet.Status[4] = 0;
        packet.Order = p.Milestones.Order.Tiers.Select(x => (byte)x).ToArray(); packet.Amount = (int)p.Milestones.Amount;
        // The arena beacon is put after the guardian marker, so it comes first, and the list is
        // still capped at 16.
        if (p.Arena?.Beacon is { } arenaBeacon) packet.Beacons = new[] { arenaBeacon }.Concat(packet.Beacons).Take(16).ToArray();
        packet.Invitations = invited.Keys.Where(k => roster.Invitation(k) == id).Take(200).ToArray();
        // Tickets follow the same order as Invitations, so the client pairs them by index.
        packet.InvitationTickets = packet.Invitations.Select(target => invited[target]).ToArray();
        packet.Membership = Members.Keys.Where(k => roster.Leader(k) == id).Take(200).ToArray();
    }
}
