/*
 * Runs a one-off stage encounter in which a stranger lies sick, stands, thanks the helper and
 * vanishes in smoke, and grants a profile unlock to a player who has not yet earned it.
 * GartatiaArrivalService rolls once per stage, searches the ground graph near an eligible player
 * and spawns the networked GartatiaArrivalInteraction. That component advances its phase on the
 * server, syncs the phase to clients, and awards at Smoke. Clients report their saved unlock
 * status to the server with ArrivalMessage. The server resends each award every second until the
 * client reports it saved.
 */
using RoR2;
using RoR2.Navigation;
using Sysavan.Gartatia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// A networked interactable whose phase is set only on the server, through Change. Clients receive
/// it through OnDeserialize and show it through Present.
/// </summary>
public sealed class GartatiaArrivalInteraction : NetworkBehaviour, IInteractable
{
    [SerializeField] internal GameObject Prone;
    [SerializeField] internal GameObject Standing;
    [SerializeField] internal BoxCollider Target;
    internal bool Replay;
    /// <summary>
    /// The sequence is replaced with a fresh instance when the scene resets, so the next helper
    /// starts its timing from the beginning.
    /// </summary>
    ArrivalSequence sequence = new();
    ArrivalPhase phase;
    NetworkUser helper;
    /// <summary>
    /// True only while a Locked helper is still owed the award, so the award is made at most once
    /// per encounter.
    /// </summary>
    bool rewardPending;

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // Writes nothing on a non-initial update unless Change has set a dirty bit. The initial
        // state always carries both fields.
        if (!initialState && syncVarDirtyBits == 0) return false;
        writer.Write((byte)phase);
        writer.Write(Replay);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        // The read order, a byte and then a bool, must match the write order in OnSerialize.
        var received = (ArrivalPhase)reader.ReadByte();
        Replay = reader.ReadBoolean();
        Present(received);
    }

    /// <summary>
    /// Called on a client when its award arrives, so the smoke can show before the synced phase
    /// does. Present then ignores any earlier phase that arrives late.
    /// </summary>
    internal void ShowDepartureOnAward()
    {
        if (phase < ArrivalPhase.Smoke) Present(ArrivalPhase.Smoke);
    }

    public string GetContextString(Interactor activator) => "Check on the stranger";
    public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
    /// <summary>
    /// The stranger shows on the scanner only before anyone has started the sequence.
    /// </summary>
    public bool ShouldShowOnScanner() => phase == ArrivalPhase.Inactive;
    public bool ShouldProximityHighlight() => true;
    public int GetInteractablePriority(Interactor activator) => 0;
    public bool ShouldSpawnLesserInteractionRewards(Interactor activator) => false;

    /// <summary>
    /// Returns a NetworkUser only when the activator has a living body with a master controlled by
    /// a player. Otherwise it returns null, so dead or AI interactors cannot interact.
    /// </summary>
    static NetworkUser Player(Interactor activator)
    {
        var body = activator ? activator.GetComponent<CharacterBody>() : null;
        return body && body.healthComponent && body.healthComponent.alive && body.master
            ? body.master.playerCharacterMasterController?.networkUser
            : null;
    }

    public Interactability GetInteractability(Interactor activator)
    {
        if (phase != ArrivalPhase.Inactive) return Interactability.Disabled;
        var player = Player(activator); if (!player) return Interactability.Disabled;
        var status = GartatiaArrivalService.Status(player);
        // Locked players can always start the encounter. RememberedUnlocked players can start it
        // only on a replay spawn. JustLearned players never can.
        return status == UnlockKnowledge.Locked || (Replay && status == UnlockKnowledge.RememberedUnlocked)
            ? Interactability.Available : Interactability.Disabled;
    }

    public void OnInteractionBegin(Interactor activator)
    {
        if (!NetworkServer.active) return;
        if (GetInteractability(activator) != Interactability.Available) return;
        // Compares squared distance, so the interactor must be within 6 units (6² = 36) of the
        // encounter's origin.
        if ((activator.transform.position - transform.position).sqrMagnitude > 36) return;
        if (!sequence.Begin(Time.time)) return;
        helper = Player(activator);
        // The helper is owed the unlock only when still Locked. A replay started by a
        // RememberedUnlocked player runs the scene without awarding.
        rewardPending = GartatiaArrivalService.Status(helper) == UnlockKnowledge.Locked;
        Change(sequence.Phase);
    }

    void Update()
    {
        if (!NetworkServer.active || phase == ArrivalPhase.Inactive) return;
        // If the helper leaves before Smoke, the scene resets so someone else can start it.
        // From Smoke on, it finishes.
        if (!helper && phase < ArrivalPhase.Smoke)
        {
            helper = null; rewardPending = false; sequence = new(); Change(ArrivalPhase.Inactive); return;
        }
        // The phase is applied and synced only when Advance returns true.
        if (!sequence.Advance(Time.time)) return;
        Change(sequence.Phase);
        // The award needs a helper who still exists. If the helper has left by Smoke, the scene
        // still finishes but nothing is granted.
        if (phase == ArrivalPhase.Smoke && helper && rewardPending)
        {
            rewardPending = false;
            // Passes this object's network id so the client can find the encounter and show its
            // departure.
            GartatiaArrivalService.Award(helper, netId.Value);
        }
        // Destroying the object through NetworkServer removes it on every client as well.
        if (phase == ArrivalPhase.Finished) NetworkServer.Destroy(gameObject);
    }

    void Change(ArrivalPhase next)
    {
        Present(next);
        // Marks the state dirty so OnSerialize sends the new phase to clients.
        SetDirtyBit(1);
    }

    void Present(ArrivalPhase next)
    {
        // Once the phase reaches Smoke, earlier phases are ignored, so a late sync or an early
        // departure from ShowDepartureOnAward is never rolled back.
        if (phase == next || (phase >= ArrivalPhase.Smoke && next < phase)) return;
        phase = next;
        // The interaction trigger is active only while Inactive, so the encounter cannot be
        // targeted once it has started.
        Target.enabled = phase == ArrivalPhase.Inactive;
        Prone.SetActive(phase == ArrivalPhase.Inactive || phase == ArrivalPhase.Sick);
        Standing.SetActive(phase == ArrivalPhase.Standing);
        // Headless servers update only the colliders and models. Sound, chat and smoke are
        // skipped.
        if (Application.isBatchMode) return;
        if (phase == ArrivalPhase.Sick)
            Speak("Ugh. I think I’m going to be sick.", GartatiaArrivalFigure.Sick);
        if (phase == ArrivalPhase.Standing)
        {
            // Flattens the forward vector onto the horizontal plane, so the standing model stays
            // upright even when the encounter was placed on a slope.
            var facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            Standing.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
            Speak("thanks bloke", GartatiaArrivalFigure.Thanks);
        }
        if (phase == ArrivalPhase.Smoke) GartatiaArrivalFigure.Puff(transform.position);
    }

    /// <summary>
    /// Each call plays the clip. The chat line is added once, and only if some local player's body
    /// is within 35 units (35² = 1225). The return stops split-screen players from getting
    /// duplicate lines.
    /// </summary>
    void Speak(string text, AudioClip clip)
    {
        GetComponent<AudioSource>().PlayOneShot(clip);
        foreach (var user in LocalUserManager.readOnlyLocalUsersList)
        {
            var body = user.cachedBody;
            if (!body || (body.corePosition - transform.position).sqrMagnitude > 1225f) continue;
            Chat.AddMessage("<color=#dbbf9a>Gartatia:</color> " + text);
            return;
        }
    }
}

/// <summary>
/// One message type carries three things: client status reports, server acknowledgements (Knowledge
/// nonzero) and awards (Knowledge zero, with Encounter set).
/// </summary>
internal sealed class ArrivalMessage : MessageBase
{
    internal uint User, Encounter;
    internal byte Knowledge;
    /// <summary>
    /// Writes User, Knowledge, Encounter in that order. Deserialize must read them in the same
    /// order.
    /// </summary>
    public override void Serialize(NetworkWriter writer) { writer.Write(User); writer.Write(Knowledge); writer.Write(Encounter); }
    public override void Deserialize(NetworkReader reader) { User = reader.ReadUInt32(); Knowledge = reader.ReadByte(); Encounter = reader.ReadUInt32(); }
}

public sealed class GartatiaArrivalService : MonoBehaviour
{
    /// <summary>
    /// Custom message ids. Report travels from client to server, and Grant from server to client.
    /// </summary>
    const short Report = 29479;
    const short Grant = 29480;
    /// <summary>
    /// The static instance lets the static network handlers and the console command reach the live
    /// service's state.
    /// </summary>
    static GartatiaArrivalService service;
    RoR2.Stage stage;
    bool rolled, chosen, spawned;
    GameObject encounter;
    float nextUpdate, nextPlacement;
    /// <summary>
    /// Server-side cache of the status each remote client reported for its users.
    /// </summary>
    readonly Dictionary<NetworkUser, UnlockKnowledge> remote = new();
    /// <summary>
    /// Users still owed an award, each keyed to the id of the encounter that granted it.
    /// </summary>
    readonly Dictionary<NetworkUser, uint> pending = new();
    /// <summary>
    /// Client-side record of the statuses the server has confirmed, so reports stop once they
    /// match.
    /// </summary>
    readonly Dictionary<NetworkUser, UnlockKnowledge> acknowledged = new();
    readonly HashSet<NetworkClient> clients = new();
    ArrivalSpawnGate gate = new();

    void Awake()
    {
        service = this;
        // Drops a departing user from all three dictionaries so stale entries are not kept.
        NetworkUser.onNetworkUserLost += Forget;
    }
    void Forget(NetworkUser user)
    {
        remote.Remove(user);
        acknowledged.Remove(user);
        pending.Remove(user);
    }

    /// <summary>
    /// Local users are read from their own profile. Remote users come from the server's cache of
    /// reported status. Anything unknown or unsavable is JustLearned.
    /// </summary>
    internal static UnlockKnowledge Status(NetworkUser user)
    {
        if (!user) return UnlockKnowledge.JustLearned;
        var local = user.localUser?.userProfile;
        if (local != null)
        {
            if (!local.canSave || LobbyProfiles.Definitions == null) return UnlockKnowledge.JustLearned;
            return local.HasUnlockable(LobbyProfiles.Definitions.Resolve("Sysavan.Gartatia.Otherworlder"))
                ? UnlockKnowledge.RememberedUnlocked : UnlockKnowledge.Locked;
        }
        // Only the server keeps reported statuses. A client asking about another machine's user
        // always gets JustLearned.
        return NetworkServer.active && service && service.remote.TryGetValue(user, out var value)
            ? value : UnlockKnowledge.JustLearned;
    }

    /// <summary>
    /// Yields a fresh snapshot of participation and status for each existing user, for the
    /// eligibility and spawn checks.
    /// </summary>
    IEnumerable<PlayerUnlockStatus> Players()
    {
        foreach (var user in NetworkUser.readOnlyInstancesList)
            if (user) yield return new(user.isParticipating, Status(user));
    }

    void Update()
    {
        // All polling runs at most once per unscaled second. The award retries and status reports
        // also run at this rate.
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + 1;
        // Prunes clients that have disconnected, so OnDestroy only unregisters handlers on live
        // clients.
        clients.RemoveWhere(c => !NetworkClient.allClients.Contains(c));
        // Handlers are registered lazily each tick because the server and the clients may start
        // after this service.
        if (NetworkServer.active && !NetworkServer.handlers.ContainsKey(Report))
            NetworkServer.RegisterHandler(Report, ReceiveReport);
        foreach (var client in NetworkClient.allClients)
        {
            if (!client.isConnected) continue;
            if (!client.handlers.ContainsKey(Grant)) { client.RegisterHandler(Grant, ReceiveGrant); clients.Add(client); }
            // Only a pure client sends reports, and only while the Grant handler is this
            // service's, so the server's acknowledgement can be received.
            if (NetworkServer.active || !client.handlers.TryGetValue(Grant, out var grant) || grant != ReceiveGrant) continue;
            foreach (var local in LocalUserManager.readOnlyLocalUsersList)
            {
                var user = local.currentNetworkUser;
                if (!user) continue;
                var status = Status(user);
                // A status is reported again each second until the server's acknowledgement
                // matches it. A later change in status triggers a new report.
                if (status != 0 && (!acknowledged.TryGetValue(user, out var already) || already != status))
                    client.Send(Report, new ArrivalMessage { User = user.netId.Value, Knowledge = (byte)status });
            }
        }
        if (!NetworkServer.active) return;
        if (pending.Count != 0)
        {
            // Keys are copied first because Deliver and the null check both remove entries during
            // the loop.
            foreach (var user in pending.Keys.ToArray())
            {
                if (!user) { pending.Remove(user); continue; }
                Deliver(user);
            }
        }
        // A new stage clears the leftover encounter and every per-stage flag, so each stage gets
        // its own roll.
        if (stage != RoR2.Stage.instance)
        {
            if (encounter) NetworkServer.Destroy(encounter);
            encounter = null;
            stage = RoR2.Stage.instance;
            nextPlacement = 0; chosen = false; spawned = false; rolled = false; gate = new();
        }
        // A stage whose roll failed, or whose encounter has already spawned, does no more work.
        if (!Run.instance || !stage || spawned || !ClassicStageInfo.instance || rolled && !chosen) return;
        var scene = SceneCatalog.GetSceneDefForCurrentScene();
        if (!scene || scene.sceneType != SceneType.Stage
            || ArrivalEligibility.Evaluate(true, Players()) != ArrivalDecision.Eligible) return;
        if (!rolled)
        {
            rolled = true;
            // The seed combines the run seed with the stage clear count, so the one-in-three roll
            // is repeatable for a given run and stage.
            chosen = new Xoroshiro128Plus(Run.instance.seed + 5904153UL + (ulong)Run.instance.stageClearCount).nextNormalizedFloat < 1f / 3f;
        }
        if (chosen && Time.time >= nextPlacement)
        {
            // Placement is retried every 8 seconds until the gate reports that an encounter was
            // created.
            nextPlacement = Time.time + 8;
            spawned = gate.TryCreate(true, Players, SpawnNatural);
        }
    }

    /// <summary>
    /// Returns true after placing one encounter near the first participating, living, Locked player
    /// for whom a grounded spot is found.
    /// </summary>
    bool SpawnNatural()
    {
        var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
        if (!graph) return false;
        foreach (var user in NetworkUser.readOnlyInstancesList)
        {
            if (!user || !user.isParticipating || Status(user) != UnlockKnowledge.Locked) continue;
            var body = user.GetCurrentBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            var origin = body.footPosition;
            // Finds the closest human-hull ground node to the player's feet, with a search limit
            // of 18.
            var start = graph.FindClosestNode(origin, HullClassification.Human, 18);
            if (!start.isValid) continue;
            var seen = new HashSet<NodeGraph.NodeIndex> { start };
            var frontier = new Queue<NodeGraph.NodeIndex>(); frontier.Enqueue(start);
            var nodes = new List<Vector3>();
            // Breadth-first search, capped at 192 discovered nodes. Nodes beyond 65 units are not
            // expanded. Nodes between 20 and 65 units become candidates, so the stranger appears
            // out of reach but nearby.
            while (frontier.Count > 0 && seen.Count < 192)
            {
                var node = frontier.Dequeue();
                if (graph.GetNodePosition(node, out var point))
                {
                    float distance = (point - origin).sqrMagnitude;
                    if (distance > 65f * 65f) continue;
                    if (distance >= 20f * 20f) nodes.Add(point);
                }
                foreach (var link in graph.GetActiveNodeLinks(node))
                {
                    if (!graph.IsLinkSuitableForHull(link, HullClassification.Human)) continue;
                    var next = graph.GetLinkEndNode(link);
                    if (next.isValid && seen.Add(next)) frontier.Enqueue(next);
                }
            }
            // Starts at a random candidate. For example, with 40 nodes and an offset of 30, it
            // tries nodes 30 to 39 and then 0 to 13: at most 24 attempts. With no nodes the loop
            // does not run, so the modulo never divides by zero.
            int offset = UnityEngine.Random.Range(0, Math.Max(1, nodes.Count));
            for (int i = 0; i < Math.Min(nodes.Count, 24); i++)
            {
                var node = nodes[(offset + i) % nodes.Count];
                // Passes the direction from the node back to the player, so the figure is placed
                // facing the player.
                if (!GartatiaArrivalFigure.Ground(node, origin - node, out var ground, out var rotation)) continue;
                Spawn(ground, rotation, false);
                return true;
            }
        }
        return false;
    }

    void Spawn(Vector3 p, Quaternion rotation, bool replay)
    {
        encounter = UnityEngine.Object.Instantiate(GartatiaArrivalFigure.Prefab, p, rotation);
        // Replay is set before NetworkServer.Spawn, so clients receive it in the initial state.
        encounter.GetComponent<GartatiaArrivalInteraction>().Replay = replay;
        NetworkServer.Spawn(encounter);
        GartatiaPlugin.Log("Otherworlder spawned (" + (replay ? "solo command" : "stage encounter") + ").");
    }

    static void ReceiveReport(NetworkMessage message)
    {
        if (!NetworkServer.active || message.conn == null) return;
        var packet = message.ReadMessage<ArrivalMessage>();
        // Only Locked and RememberedUnlocked are accepted as reports. Zero is reserved for awards.
        if (packet.Knowledge != (byte)UnlockKnowledge.Locked && packet.Knowledge != (byte)UnlockKnowledge.RememberedUnlocked) return;
        // The user must belong to the sending connection, so a client can only report status for
        // its own users.
        var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(n =>
            n && n.netId.Value == packet.User && n.connectionToClient == message.conn);
        if (!user) return;
        service.remote[user] = (UnlockKnowledge)packet.Knowledge;
        // Echoes the status back as an acknowledgement. The client then stores it and stops
        // reporting.
        message.conn.Send(Grant, new ArrivalMessage { User = packet.User, Knowledge = packet.Knowledge });
        // RememberedUnlocked means the client saved the unlock, so the award no longer needs to be retried.
        if (packet.Knowledge == (byte)UnlockKnowledge.RememberedUnlocked) service.pending.Remove(user);
    }

    internal static void Award(NetworkUser user, uint encounterId)
    {
        // The award is recorded before delivery is attempted, so Update retries it each second if
        // this attempt fails.
        service.pending[user] = encounterId;
        service.Deliver(user);
    }

    void Deliver(NetworkUser user)
    {
        if (user.localUser != null)
        {
            // A host-local user saves directly, and the award stays pending until the save
            // succeeds.
            if (Save(user)) pending.Remove(user);
            return;
        }
        // Sends only while this service's Report handler is registered, so the client's RememberedUnlocked
        // reply can be received.
        if (!NetworkServer.handlers.TryGetValue(Report, out var report) || report != ReceiveReport) return;
        // Knowledge is left at 0, which marks this Grant as an award. It is resent every second
        // until the client reports RememberedUnlocked.
        user.connectionToClient?.Send(Grant, new ArrivalMessage { User = user.netId.Value, Encounter = pending[user] });
    }

    static void ReceiveGrant(NetworkMessage message)
    {
        // The host's awards go through Deliver's local path, so it ignores Grant messages.
        if (NetworkServer.active) return;
        var packet = message.ReadMessage<ArrivalMessage>();
        foreach (var local in LocalUserManager.readOnlyLocalUsersList)
        {
            var user = local.currentNetworkUser;
            if (!user || user.netId.Value != packet.User) continue;
            if (packet.Knowledge != 0)
            {
                // An acknowledgement is stored only if it still matches the current status.
                // Otherwise the report repeats.
                if ((byte)Status(user) == packet.Knowledge) service.acknowledged[user] = (UnlockKnowledge)packet.Knowledge;
                return;
            }
            var target = ClientScene.FindLocalObject(new NetworkInstanceId(packet.Encounter));
            if (target) target.GetComponent<GartatiaArrivalInteraction>()?.ShowDepartureOnAward();
            // Reporting RememberedUnlocked makes the server drop this pending award.
            if (Save(user)) message.conn.Send(Report, new ArrivalMessage { User = user.netId.Value, Knowledge = (byte)UnlockKnowledge.RememberedUnlocked });
        }
    }

    static bool Save(NetworkUser user)
    {
        // A user who cannot save, or whose status is unknown, gets false. The award stays pending
        // and is retried.
        if (Status(user) == UnlockKnowledge.JustLearned) return false;
        try
        {
            var store = new NativeProfileUnlockStore(user.localUser.userProfile, LobbyProfiles.Definitions,
                () => GartatiaPlugin.RegisteredSurvivor);
            var result = ProfileUnlocks.GrantOtherworlder(store);
            // Sends the profile's unlockables to the server after the grant is written.
            user.SendServerUnlockables();
            // The unlock message is shown only when the grant reports Added.
            if (result == UnlockGrantResult.Added)
                Chat.AddMessage("<color=#eccb80>Survivor unlocked: Gartatia Asano (Otherworlder)</color>");
            return true;
        }
        catch (Exception e)
        {
            // Any exception leaves the award pending, so the next Update retries the save.
            GartatiaPlugin.Warning("Arrival profile save will retry: " + e.Message);
        }
        return false;
    }

    [ConCommand(commandName = "gartatia_test_arrival", flags = ConVarFlags.None,
        helpText = "Solo: bring the real arrival encounter to clear ground ahead. Interact to finish it.")]
    static void Test(ConCommandArgs args)
    {
        if (args.Count != 0 || !service || !NetworkServer.active || !RoR2Application.isInSinglePlayer
            || !Run.instance || !RoR2.Stage.instance || LocalUserManager.readOnlyLocalUsersList.Count != 1) return;
        var local = LocalUserManager.readOnlyLocalUsersList[0];
        var user = local.currentNetworkUser;
        var body = local.cachedBody;
        if (!body || !body.healthComponent || !body.healthComponent.alive || !user
            || Status(user) == UnlockKnowledge.JustLearned) return;
        var facing = Vector3.ProjectOnPlane(body.inputBank ? body.inputBank.aimDirection : body.transform.forward, Vector3.up).normalized;
        if (facing.sqrMagnitude < 0.1f) facing = Vector3.forward;
        var side = Vector3.Cross(Vector3.up, facing);
        for (int i = 0; i < 6; i++)
        {
            // Six spots are tried, three at 3 units ahead and then three at 5 units ahead, each
            // centred, then 1.2 units to the side, then 1.2 units to the other side.
            var origin = body.footPosition + facing * (i < 3 ? 3 : 5) + side * ((i % 3 == 1 ? 1 : i % 3 == 2 ? -1 : 0) * 1.2f);
            // Skips a spot when no ground is found, or when world geometry blocks the line from
            // the body to just above the ground.
            if (!GartatiaArrivalFigure.Ground(origin, facing, out var ground, out var rotation)
                || Physics.Linecast(body.corePosition, ground + Vector3.up * .3f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) continue;
            if (service.encounter)
            {
                // An encounter that is not Available to this player is treated as still running
                // and left in place.
                if (service.encounter.GetComponent<GartatiaArrivalInteraction>().GetInteractability(body.GetComponent<Interactor>())
                    != Interactability.Available)
                {
                    Chat.AddMessage("An arrival is already in progress.");
                    return;
                }
                NetworkServer.Destroy(service.encounter);
            }
            // Claims the current stage, so natural placement will not add a second encounter.
            service.stage = RoR2.Stage.instance;
            service.spawned = true;
            service.Spawn(ground, rotation, true);
            var activator = body.GetComponent<Interactor>();
            if (activator && service.encounter)
            {
                // Syncs transforms first, so the newly spawned trigger has its current position
                // when the interactor query below is run.
                Physics.SyncTransforms();
                var interaction = service.encounter.GetComponent<GartatiaArrivalInteraction>();
                var toCenter = interaction.Target.bounds.center - body.corePosition;
                var ray = new Ray(body.corePosition, toCenter.normalized);
                // The result is only logged, to diagnose whether the player can target the new
                // encounter.
                var selected = activator.FindBestInteractableObject(ray, toCenter.magnitude + .6f,
                    body.corePosition, activator.maxInteractionDistance);
                GartatiaPlugin.Log("Otherworlder test targeting: body=" + body.name
                    + ", selected=" + (selected ? selected.name : "none")
                    + ", eligibility=" + interaction.GetInteractability(activator)
                    + ", trigger=" + interaction.Target.enabled + ".");
            }
            Chat.AddMessage("Check on the stranger ahead.");
            return;
        }
        Chat.AddMessage("Face a clear patch of ground and try again.");
    }

    void OnDestroy()
    {
        // Unregisters only handlers that still point at this service's methods, leaving any others
        // in place.
        if (NetworkServer.handlers.TryGetValue(Report, out var report) && report == ReceiveReport) NetworkServer.UnregisterHandler(Report);
        foreach (var client in clients)
            if (client.handlers.TryGetValue(Grant, out var grant) && grant == ReceiveGrant) client.UnregisterHandler(Grant);
        NetworkUser.onNetworkUserLost -= Forget;
        // Clears the static instance only if it still refers to this service.
        if (service == this) service = null;
    }
}

internal static class GartatiaArrivalTarget
{
    /// <summary>
    /// Builds a child trigger collider on an interactable layer. Its EntityLocator points back to
    /// root, so the interactor resolves the root's components. An outline highlight is added on the
    /// given renderer.
    /// </summary>
    internal static BoxCollider Attach(GameObject root, Renderer body)
    {
        var child = new GameObject("CheckOnGartatia");
        child.transform.SetParent(root.transform, false);
        child.layer = InteractionLayer();
        var collider = child.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(0, .4f, -.06f);
        collider.size = new Vector3(1.3f, .85f, 2.2f);
        child.AddComponent<EntityLocator>().entity = root;
        var highlight = root.AddComponent<Highlight>();
        highlight.targetRenderer = body;
        highlight.highlightColor = Highlight.HighlightColor.interactive;
        highlight.strength = 1;
        return collider;
    }

    static int InteractionLayer()
    {
        // Chooses a layer in both interactable masks. It prefers pickups, then default, then the
        // lowest bit set in the mask, and falls back to default if none is set.
        int mask = LayerIndex.CommonMasks.interactableNoWorld.value & LayerIndex.CommonMasks.interactable.value;
        if ((mask & LayerIndex.pickups.mask.value) != 0) return LayerIndex.pickups.intVal;
        if ((mask & LayerIndex.defaultLayer.mask.value) != 0) return LayerIndex.defaultLayer.intVal;
        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
        return LayerIndex.defaultLayer.intVal;
    }
}
