/*
 * Keeps each player's chosen starting Essence tier in sync across the lobby, and holds the boss
 * and spawn data that progression uses. LobbyProfiles reads config and stores each local profile's
 * choice in PlayerPrefs. Its half-second Update registers network handlers. A client then sends
 * its choice to the host with SetTier, and the host answers with its Essence order string under
 * HostOrder. The host keeps remote choices in a dictionary that Choice reads. ApplyLocal writes
 * permanent milestone unlocks from a progression packet into local profiles. BossRegistry scans
 * director card selections to record boss body indices and to list the current stage's
 * elite-capable spawn cards, cheapest first, with a fixed reserve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    internal static class LobbyProfiles
    {
        /// <summary>
        /// While this is null, Earned(LocalUser) returns 0 for every user.
        /// </summary>
        internal static GartatiaUnlockDefinitions Definitions = null;
        /// <summary>
        /// Starts from Default, and Configure replaces it only when the configured string parses.
        /// </summary>
        internal static EssenceOrder Settings = new EssenceOrder(Default);
        internal static bool AlliedFinishes;
        /// <summary>
        /// Message id a client uses to send its preference to the host.
        /// </summary>
        private const short SetTier = 29473;
        /// <summary>
        /// Message id the host uses to reply with its raw order string.
        /// </summary>
        private const short HostOrder = 29474;
        private const string Default = "Shadow,Blood,Sin,Doom";
        /// <summary>
        /// Raw text of the active order, sent to clients. It changes only together with Settings,
        /// so the two stay consistent.
        /// </summary>
        private static string order = Default;
        internal static int[] Waves = { 3, 5, 7, 9, 12 };
        /// <summary>
        /// Host-side preferences of users, filled by Receive and Send. Destroyed users are purged
        /// by Update outside a run.
        /// </summary>
        private static readonly Dictionary<NetworkUser, Essence> choices = new();
        /// <summary>
        /// Clients on which this class registered the HostOrder handler, so Dispose unregisters
        /// only those.
        /// </summary>
        private static readonly HashSet<NetworkClient> clients = new();
        /// <summary>
        /// Order last received from the host. It is cleared when no client is connected, so
        /// DisplayOrder falls back to Settings.
        /// </summary>
        private static EssenceOrder remoteOrder;
        private static float next;
        /// <summary>
        /// Folds every Essence into a bitmask of the milestone unlocks this profile owns. For
        /// example, owning the Shadow and Sin milestones yields Shadow|Sin.
        /// </summary>
        internal static Essence Earned(LocalUser user) => user?.userProfile == null || Definitions == null ? 0 : EssenceProgression.Essences.Aggregate<Essence, Essence>(0, (Essence mask, Essence e) => user.userProfile.HasUnlockable(Definitions.Resolve(UnlockIds.Milestone(e))) ? mask | e : mask);
        internal static void ApplyLocal(ProgressionPacket packet)
        {
            // Applies only to packets with no leader and some permanent bits, and only to packets
            // stamped with the current run's network id.
            if (packet.Leader != 0 || packet.Permanent == 0 || !Run.instance || packet.RunNetwork != Run.instance.netId.Value) return;
            foreach (LocalUser local in LocalUserManager.readOnlyLocalUsersList)
            {
                if (!local.cachedMaster || local.cachedMaster.netId.Value != packet.Master || local.userProfile == null || !local.userProfile.canSave) continue;
                CharacterBody body = local.cachedMaster.GetBody();
                // A master with no body, such as a dead player, is still granted. A living
                // non-Gartatia body is skipped.
                if (body && !GartatiaProgressionRuntime.IsGartatia(body)) continue;
                // Grants only the bits not yet owned. For example, Permanent Shadow|Blood with
                // Shadow already earned leaves Blood as missing.
                Essence missing = (Essence)(packet.Permanent & ~(int)Earned(local));
                if (missing == 0) continue;
                foreach (Essence essence in EssenceProgression.Essences) if ((missing & essence) != 0) local.userProfile.GrantUnlockable(Definitions.Resolve(UnlockIds.Milestone(essence)));
                local.userProfile.RecordNeedsSave();
                local.userProfile.SaveIfNecessary();
                // Reports the new unlockables to the server, which is where remote players'
                // Earned(CharacterMaster) reads them from.
                if (local.currentNetworkUser) local.currentNetworkUser.SendServerUnlockables();
            }
        }
        /// <summary>
        /// A client shows the host's order once it has been received, and its own Settings until
        /// then.
        /// </summary>
        internal static EssenceOrder DisplayOrder => NetworkServer.active ? Settings : remoteOrder ?? Settings;
        internal static void Configure(ConfigFile cfg)
        {
            string value = cfg.Bind("Progression", "Essence order", Default, "Host order. List each Essence once. Doom requires Elite Endurance in every order. If Doom is first, the second tier supplies the free starter.").Value;
            // order is assigned only after the constructor succeeds, so a bad string leaves both
            // the order text and Settings at Default.
            try { Settings = new EssenceOrder(value); order = value; }
            catch (ArgumentException) { GartatiaPlugin.Warning($"Invalid Essence order. Using {Default}"); }
            AlliedFinishes = cfg.Bind("Progression", "Allow allied milestone finishing blows", false, "Playtest rule. When enabled, allies may finish tracked milestone enemies. Boss ranks still use individual killing credit.").Value;
            // Unparseable entries become 0. A 0 fails either the first-entry check or the
            // strictly-increasing check, so "3,0,7,9,12" is rejected.
            int[] sizes = cfg.Bind("Progression", "Elite wave sizes", "3,5,7,9,12", "Five increasing encounter sizes between 1 and 40. Playtest composition.").Value.Split(',').Select(s => int.TryParse(s, out int n) ? n : 0).ToArray();
            // Requires exactly five strictly increasing values with the first above 0 and the last
            // at most 40, so all values lie in 1..40. "3,5,5,9,12" fails on the repeated 5.
            if (sizes.Length == 5 && sizes[0] > 0 && sizes[4] <= 40 && sizes.Zip(sizes.Skip(1), (a, b) => a < b).All(x => x)) Waves = sizes;
        }
        /// <summary>
        /// Keyed by profile file name, so each profile on this machine keeps its own tier.
        /// </summary>
        private static string Key(LocalUser user) => "Sysavan.Gartatia.StartingTier." + user.userProfile.fileName;
        internal static bool IsSelected(NetworkUser user) => user && GartatiaPlugin.RegisteredSurvivor && user.GetSurvivorPreference() == GartatiaPlugin.RegisteredSurvivor;
        internal static Essence Preference(LocalUser user) => (Essence)PlayerPrefs.GetInt(Key(user), 0);
        internal static void Save(LocalUser user, Essence tier)
        {
            // Ignores the call unless the tier is a single Essence that is a permitted start,
            // given the user's earned mask under DisplayOrder. The choice is then stored and sent
            // at once.
            if (!IsSelected(user.currentNetworkUser) || !EssenceProgression.Essences.Contains(tier) || (DisplayOrder.Starting(Earned(user), 0) & tier) == 0) return;
            PlayerPrefs.SetInt(Key(user), (int)tier); PlayerPrefs.Save(); Send(user);
        }
        internal static Essence Earned(CharacterMaster master)
        {
            NetworkUser user = master.playerCharacterMasterController?.networkUser;
            if (!user) return 0;
            // Local players are read from their profile. Remote players are read from the
            // unlockables their network user reported.
            if (user.localUser != null) return Earned(user.localUser);
            return EssenceProgression.Essences.Aggregate<Essence, Essence>(0, (mask, e) => user.unlockables.Contains(Definitions.Resolve(UnlockIds.Milestone(e))) ? mask | e : mask);
        }
        internal static Essence Choice(CharacterMaster master)
        {
            NetworkUser user = master.playerCharacterMasterController?.networkUser;
            if (!user) return 0;
            if (user.localUser != null) return Preference(user.localUser);
            // Remote preferences exist only on the host, in choices. 0 means none.
            return choices.TryGetValue(user, out Essence tier) ? tier : 0;
        }
        private static void Receive(NetworkMessage message)
        {
            // Accepted only on the host and only in the lobby, before a run exists.
            if (!NetworkServer.active || message.conn == null || Run.instance) return;
            // The user must belong to the sending connection, so a message only sets a preference
            // for one of that connection's own users.
            var m = message.ReadMessage<TierMessage>(); var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId.Value == m.User && u.connectionToClient == message.conn);
            // Preference 0 is accepted and clears the choice. Any other value must be exactly one
            // Essence.
            if (!IsSelected(user) || (m.Preference != 0 && !EssenceProgression.Essences.Contains((Essence)m.Preference))) return;
            // The reply carries the host's order string so the client can display it.
            choices[user] = (Essence)m.Preference; message.conn.Send(HostOrder, new TierMessage { User = m.User, Order = order });
        }
        private static void ReceiveOrder(NetworkMessage message)
        {
            if (NetworkServer.active) return;
            var m = message.ReadMessage<TierMessage>();
            // Order strings over 80 characters are dropped. An unparseable order keeps the
            // previous remoteOrder.
            if (m.Order.Length > 80) return;
            try { remoteOrder = new EssenceOrder(m.Order); } catch (ArgumentException) { }
        }
        private static void Send(LocalUser user)
        {
            NetworkUser network = user.currentNetworkUser;
            if (!IsSelected(network) || user.userProfile == null) return;
            // On the host, the preference goes straight into choices and nothing is sent.
            if (NetworkServer.active) { choices[network] = Preference(user); return; }
            foreach (NetworkClient client in NetworkClient.allClients)
            {
                // Uses only a connected client whose HostOrder handler is this class's
                // ReceiveOrder. The break sends at most one message per call.
                if (!client.isConnected || !client.handlers.TryGetValue(HostOrder, out NetworkMessageDelegate receive) || receive != ReceiveOrder) continue;
                client.Send(SetTier, new TierMessage { User = network.netId.Value, Preference = (byte)Preference(user) }); break;
            }
        }
        internal static void Update()
        {
            // Throttles the body to once every half second of unscaled time.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .5f;
            clients.RemoveWhere(client => !NetworkClient.allClients.Contains(client));
            // Registration is retried on every tick because the server or clients can start after
            // this class is set up.
            if (NetworkServer.active && !NetworkServer.handlers.ContainsKey(SetTier)) NetworkServer.RegisterHandler(SetTier, Receive);
            foreach (NetworkClient client in NetworkClient.allClients) if (client.isConnected && !client.handlers.ContainsKey(HostOrder)) { client.RegisterHandler(HostOrder, ReceiveOrder); clients.Add(client); }
            // Handler upkeep runs during a run, but the preference syncing below happens only in
            // the lobby.
            if (Run.instance) return;
            foreach (NetworkUser stale in choices.Keys.Where(u => !u).ToArray()) choices.Remove(stale);
            if (!NetworkClient.allClients.Any(c => c.isConnected)) remoteOrder = null;
            // Resending each tick also brings the host's order back through the HostOrder reply.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) Send(user);
            // Adds the selection panel once to each character select controller that lacks it.
            foreach (CharacterSelectController controller in UnityEngine.Object.FindObjectsOfType<CharacterSelectController>()) if (!controller.GetComponent<EssenceSelectionPanel>()) controller.gameObject.AddComponent<EssenceSelectionPanel>();
        }
        internal static void Dispose()
        {
            // Unregisters handlers only while they still point at this class's methods.
            if (NetworkServer.handlers.TryGetValue(SetTier, out NetworkMessageDelegate receive) && receive == Receive) NetworkServer.UnregisterHandler(SetTier);
            foreach (NetworkClient client in clients) if (client.handlers.TryGetValue(HostOrder, out NetworkMessageDelegate handler) && handler == ReceiveOrder) client.UnregisterHandler(HostOrder);
            clients.Clear(); choices.Clear(); remoteOrder = null;
        }
    }
    /// <summary>
    /// One message type serves both directions. Serialize and Deserialize must keep the order User,
    /// Preference, Order. Order defaults to empty so writing it never sees null.
    /// </summary>
    internal sealed class TierMessage : MessageBase { internal uint User; internal byte Preference; internal string Order = "";
        public override void Serialize(NetworkWriter w) { w.Write(User); w.Write(Preference); w.Write(Order); }
        public override void Deserialize(NetworkReader r) { User = r.ReadUInt32(); Preference = r.ReadByte(); Order = r.ReadString(); }
    }
    public static class BossRegistry
    {
        /// <summary>
        /// Externally registered boss bodies. Invalidate keeps them.
        /// </summary>
        private static readonly HashSet<BodyIndex> custom = new();
        /// <summary>
        /// Boss body indices found in loaded director selections or reserve cards, rebuilt on each
        /// scene change.
        /// </summary>
        private static readonly HashSet<BodyIndex> catalog = new();
        /// <summary>
        /// Cards from the current stage's selection only, split by boss status. Only cards that
        /// allow elites and are available are kept.
        /// </summary>
        private static readonly List<CharacterSpawnCard> bosses = new(), monsters = new();
        /// <summary>
        /// int.MinValue forces a full catalog scan on the next Refresh.
        /// </summary>
        private static int catalogScene = int.MinValue;
        private static ClassicStageInfo cachedStage;
        private static float nextRefresh;
        private static CharacterSpawnCard[] baseBosses;
        private static CharacterSpawnCard[] baseMonsters;

        public static void Register(BodyIndex body) { if (body != BodyIndex.None) custom.Add(body); }
        /// <summary>
        /// Clears everything except custom, so the next Refresh rescans and the reserve cards
        /// reload.
        /// </summary>
        public static void Invalidate() { catalogScene = int.MinValue; nextRefresh = 0; cachedStage = null; baseMonsters = baseBosses = null; catalog.Clear(); bosses.Clear(); monsters.Clear(); }

        /// <summary>
        /// A card counts as a boss when its category is named Champions or Bosses (any case) or its
        /// body is a champion, unless the card is forbidden as a boss. Boss bodies always enter the
        /// catalog. Only a current selection fills the card lists.
        /// </summary>
        private static void Read(DirectorCardCategorySelection selection, bool current)
        {
            if (!selection || selection.categories == null) return;
            foreach (var category in selection.categories)
            {
                bool champions = string.Equals(category.name, "Champions", StringComparison.OrdinalIgnoreCase) || string.Equals(category.name, "Bosses", StringComparison.OrdinalIgnoreCase);
                foreach (var card in category.cards ?? Array.Empty<DirectorCard>())
                {
                    if (card == null) continue;
                    CharacterSpawnCard source;
                    // A card whose lookup throws is skipped rather than aborting the scan.
                    try { source = card.GetSpawnCard() as CharacterSpawnCard; }
                    catch (Exception) { continue; }
                    if (!source || !source.prefab) continue;
                    CharacterMaster master = source.prefab.GetComponent<CharacterMaster>();
                    if (!master || !master.bodyPrefab) continue;
                    CharacterBody body = master.bodyPrefab.GetComponent<CharacterBody>();
                    if (!body) continue;
                    bool boss = !source.forbiddenAsBoss && (champions || body.isChampion);
                    if (boss) { BodyIndex index = BodyCatalog.FindBodyIndex(master.bodyPrefab); if (index != BodyIndex.None) catalog.Add(index); }
                    if (!current || source.noElites) continue;
                    try { if (!card.IsAvailable()) continue; }
                    catch (Exception) { continue; }
                    var list = boss ? bosses : monsters;
                    if (!list.Contains(source)) list.Add(source);
                }
            }
        }
        internal static void Refresh()
        {
            ClassicStageInfo stage = ClassicStageInfo.instance;
            int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // Skips the rebuild while the scene and stage are unchanged and less than 12 seconds
            // have passed.
            if (scene == catalogScene && stage == cachedStage && Time.unscaledTime < nextRefresh) return;
            cachedStage = stage;
            nextRefresh = Time.unscaledTime + 12f;
            bosses.Clear(); monsters.Clear();
            // The costly scan of every loaded selection runs only when the active scene changes.
            if (scene != catalogScene)
            {
                catalogScene = scene;
                foreach (var selection in Resources.FindObjectsOfTypeAll<DirectorCardCategorySelection>()) Read(selection, false);
            }
            if (!stage) return;
            // The modifiable categories take precedence over the stage's base monster categories.
            DirectorCardCategorySelection current = stage.modifiableMonsterCategories ? stage.modifiableMonsterCategories : stage.monsterCategories;
            if (current) Read(current, true);
            var pool = stage.monsterDccsPool;
            if (!pool || pool.poolCategories == null) return;
            foreach (var category in pool.poolCategories)
            {
                if (category == null) continue;
                // Pool entries are read with current false, so they only extend the boss catalog.
                foreach (var entry in category.alwaysIncluded ?? Array.Empty<DccsPool.PoolEntry>()) if (entry != null) Read(entry.dccs, false);
                foreach (var entry in category.includedIfConditionsMet ?? Array.Empty<DccsPool.ConditionalPoolEntry>()) if (entry != null) Read(entry.dccs, false);
                foreach (var entry in category.includedIfNoConditionsMet ?? Array.Empty<DccsPool.PoolEntry>()) if (entry != null) Read(entry.dccs, false);
            }
        }
        internal static CharacterSpawnCard[] MilestoneCards(bool boss)
        {
            // The reserve is used only when the current stage yields no card of the requested
            // kind. It is cached until Invalidate.
            CharacterSpawnCard[] managed = Cards(boss);
            if (managed.Length != 0) return managed;
            if (boss) return baseBosses ??= BaseCards(true, "cscBeetleQueen", "cscClayBoss");
            return baseMonsters ??= BaseCards(false, "cscBeetle", "cscLemurian");
        }

        // Hardcoded reserve; never enumerates registry, scene or modded assets.
        private static CharacterSpawnCard[] BaseCards(bool boss, params string[] names)
        {
            var found = new List<CharacterSpawnCard>();
            foreach (string name in names)
            {
                CharacterSpawnCard card;
                try { card = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/" + name); }
                catch (Exception exception) { GartatiaPlugin.Warning($"Reserve spawn card {name} unavailable: {exception.Message}"); continue; }
                // Boss reserve cards must also not be forbidden as bosses.
                if (!card || card.noElites || (boss && card.forbiddenAsBoss)) continue;
                if (!card.prefab) continue;
                CharacterMaster master = card.prefab.GetComponent<CharacterMaster>();
                if (!master || !master.bodyPrefab) continue;
                found.Add(card);
                if (!boss) continue;
                BodyIndex index = BodyCatalog.FindBodyIndex(master.bodyPrefab);
                // Boss reserve bodies are catalogued so that Eligible accepts them.
                if (index != BodyIndex.None) catalog.Add(index);
            }
            return found.ToArray();
        }
        /// <summary>
        /// A body is eligible if it was registered or catalogued.
        /// </summary>
        internal static bool Eligible(CharacterBody body) => custom.Contains(body.bodyIndex) || catalog.Contains(body.bodyIndex);
        internal static CharacterMaster Owner(CharacterBody source)
        {
            CharacterMaster master = source.master;
            // Walks up minion ownership, at most 8 masters, to the first player-controlled master.
            // For example, a drone owned by a player returns the player's master. If the chain
            // ends or runs past 8, the result is null.
            for (int i = 0; i < 8 && master; i++)
            {
                if (master.playerCharacterMasterController) return master;
                master = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            }
            return null;
        }

        /// <summary>
        /// Refreshes first, then returns a new array sorted by director credit cost, lowest first.
        /// </summary>
        internal static CharacterSpawnCard[] Cards(bool boss) { Refresh(); return (boss ? bosses : monsters).OrderBy(card => card.directorCreditCost).ToArray(); }
    }
}
