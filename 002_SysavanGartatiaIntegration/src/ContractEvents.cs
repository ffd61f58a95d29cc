/*
 * Turns game events into quest contract signals: Harmony patches and game events around damage,
 * healing, pickups, shrines, pings, grapples and similar actions build a ContractSignal and hand
 * it to each quest player's Contracts, either through Publish or directly. Install applies the
 * patches and records in Hooks which capabilities actually took hold; Dispose undoes them and
 * calls Reset. Prefix methods open a Scope that sets the thread-static Origin, actor and flags,
 * and the matching finalizers close it, so code running inside a patched call can tell which
 * ability or item caused it. Identities for objects, terrain points and signal ids all draw from
 * one shared serial counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Sysavan.Gartatia.Core;
using Object = UnityEngine.Object;

namespace Sysavan.Gartatia.Integration {
    internal static class ContractEvents {
        /// <summary>
        /// Once set, Protect skips all work and Publish stops delivering. Only Install clears it
        /// again, and only when no patches are present.
        /// </summary>
        static bool adapterFaulted;
        /// <summary>
        /// Starts at 1, so Next never hands out 0, which callers use to mean "no actor" or "no
        /// target".
        /// </summary>
        static ulong serial = 1UL;
        /// <summary>
        /// The weak table gives each Unity object a stable id without keeping the object alive.
        /// </summary>
        static readonly ConditionalWeakTable<Object, Identity> identities = new ConditionalWeakTable<Object, Identity>();
        /// <summary>
        /// Maps rounded integer coordinates to a serial id, so grapples to nearby points share one
        /// target id until Reset clears the map.
        /// </summary>
        static readonly Dictionary<(int, int, int), ulong> terrainPoints = new Dictionary<(int, int, int), ulong>();
        static Harmony patches;
        /// <summary>
        /// Capability flags for the hooks that installed successfully. Contract code can read this
        /// to learn which objectives can be tracked.
        /// </summary>
        internal static ContractCapability Hooks;
        internal static bool WardPulsesAvailable;
        /// <summary>
        /// Reflected getter for EntityState.characterBody. It is null when the property is missing
        /// or of an unexpected type, and then combo and grapple hooks are not installed.
        /// </summary>
        static PropertyInfo stateBody;
        /// <summary>
        /// The ambient source label, actor and flags are set and restored only by Scope. Being
        /// thread-static, each thread has its own nested scope chain.
        /// </summary>
        [ThreadStatic] internal static string Origin;
        [ThreadStatic] static ulong originActor;
        [ThreadStatic] static ContractFlags originFlags;
        /// <summary>
        /// Set by PickupBefore and restored by PickupFinally. They describe the pickup that
        /// AttemptGrant is currently granting on this thread.
        /// </summary>
        [ThreadStatic] static string pickupSource, pickupCategory;
        [ThreadStatic] static bool pickupFresh;
        internal static bool Faulted => adapterFaulted;

        /// <summary>
        /// Runs work unless tracking is faulted. A recoverable exception is logged with "quest "
        /// plus the calling member's name and then swallowed, so a contract failure never escapes
        /// into the patched game method. Other exceptions still propagate.
        /// </summary>
        internal static void Protect(Action work, [CallerMemberName] string operation = "") {
            if (adapterFaulted) return;
            try { work(); }
            catch (Exception e) when (EffectFailure.Recoverable(e)) { EffectFailure.Reject("quest " + operation, e); }
        }
        /// <summary>
        /// Switches contract tracking off for good by setting the fault flag and clearing Hooks.
        /// After this, Protect and Publish become no-ops while the game code itself keeps running.
        /// </summary>
        internal static void DisableTracking(Exception e) {
            adapterFaulted = true;
            Hooks = ContractCapability.None;
            GartatiaPlugin.Error("Contract tracking disabled after adapter failure; movement and combat preserved: " + e);
        }

        /// <summary>
        /// Delivers one signal to every quest player, and only on the server during a run. The
        /// signal gets one id and timestamp for all recipients, while CreditOwner is rewritten
        /// before each Observe, so each player sees its own master netId there. The player list is
        /// copied with ToArray, and a failure for one recipient is logged and the loop continues.
        /// </summary>
        internal static void Publish(ContractSignal signal) {
            var runtime = GartatiaProgressionRuntime.Instance;
            if (Faulted || !NetworkServer.active || !Run.instance || !runtime) return;
            signal.Id = Next();
            signal.Time = Time.time;
            foreach (var p in runtime.QuestPlayers.ToArray()) {
                try {
                    if (!p.Master) continue;
                    signal.CreditOwner = Owner(p);
                    p.Contracts.Observe(p, signal);
                }
                catch (Exception e) when (EffectFailure.Recoverable(e)) { EffectFailure.Reject("quest event for one recipient", e); }
            }
        }
        /// <summary>
        /// Returns null when the reflected accessor is unavailable or the state has no
        /// CharacterBody.
        /// </summary>
        internal static CharacterBody StateBody(EntityState state) => stateBody?.GetValue(state, null) as CharacterBody;
        internal static ulong SourceActor => originActor;
        internal static ContractFlags SourceFamily => originFlags;
        internal static ulong Next() => serial++;
        /// <summary>
        /// A destroyed or null Unity object yields 0. Otherwise the first call creates an Identity
        /// and later calls return the same value for as long as the object lives.
        /// </summary>
        internal static ulong Id(Object obj) =>
            obj ? identities.GetValue(obj, _ => new Identity()).Value : 0UL;
        internal static ulong Owner(GartatiaProgressionRuntime.PlayerState p) => p.Master.netId.Value;
        /// <summary>
        /// Player-controlled bodies map to their master's netId, the same value Owner returns, so a
        /// player's own actions match their credit owner. Any other body gets an object Identity,
        /// and a null body gets 0.
        /// </summary>
        internal static ulong Actor(CharacterBody body) =>
            body
                ? body.master && body.master.playerCharacterMasterController
                    ? body.master.netId.Value : Id(body)
                : 0UL;
        internal static T Read<T>(object o, string key) => OptionalMember.Read<T>(o, key);
        internal static ContractPoint Point(Vector3 v) => new ContractPoint(v.x, v.y, v.z);
        internal static bool Live(CharacterBody b) =>
            b && b.healthComponent && b.healthComponent.alive;
        /// <summary>
        /// Counts live bodies hostile to b whose core lies strictly within range. Example: with the
        /// default 20, enemies at 5 and 19.9 units count and one at 20 does not, giving 2.
        /// </summary>
        internal static int Nearby(CharacterBody b, float range = 20) =>
            CharacterBody.readOnlyInstancesList.Count(t =>
                Live(t) && GartatiaProgressionRuntime.Hostile(b, t) && Vector3.Distance(b.corePosition, t.corePosition) < range);
        /// <summary>
        /// Maps an interactable to a contract category label. Order matters: the shrine components
        /// are checked first, then name substrings, so an object whose name contains "Duplicator"
        /// reports "Printer" even if it also carries a ShopTerminalBehavior. A null object gives an
        /// empty string, and anything unmatched falls back to "Other shrine" or "Interactable".
        /// </summary>
        internal static string Category(GameObject o) {
            if (!o) return "";
            if (o.GetComponent<ShrineChanceBehavior>()) return "Chance";
            if (o.GetComponent<ShrineCombatBehavior>()) return "Combat";
            if (o.GetComponent<ShrineBossBehavior>()) return "Mountain";
            if (o.GetComponent<ShrineHealingBehavior>()) return "Woods";
            if (o.GetComponent<ShrineBloodBehavior>()) return "Blood";
            var n = o.name;
            if (n.IndexOf("VoidChest", StringComparison.OrdinalIgnoreCase) >= 0) return "VoidCradle";
            if (n.IndexOf("ShrineCleanse", StringComparison.OrdinalIgnoreCase) >= 0) return "Offering";
            if (n.IndexOf("Duplicator", StringComparison.OrdinalIgnoreCase) >= 0) return "Printer";
            if (o.GetComponent<ShopTerminalBehavior>()) return "Multishop";
            if (o.GetComponent<ChestBehavior>()) return "Chest";
            if (o.GetComponent<BarrelInteraction>()) return "Barrel";
            if (o.GetComponent<ScrapperController>()) return "Scrapper";
            if (o.GetComponent<SummonMasterBehavior>()) return "Drone";
            if (o.GetComponent<TeleporterInteraction>()) return "Teleporter";
            if (o.GetComponent<CharacterBody>()) return "Enemy";
            return o.GetComponent<PurchaseInteraction>()?.isShrine == true ? "Other shrine" : "Interactable";
        }
        /// <summary>
        /// Sends a signal to player p alone, bypassing Publish. Actor and CreditOwner are both set
        /// to p's master netId and the Owner flag is added. It does nothing off the server or
        /// outside a run.
        /// </summary>
        internal static void Owned(GartatiaProgressionRuntime.PlayerState p, ContractSignal e) {
            if (!NetworkServer.active || !Run.instance) return;
            e.Id = Next(); e.Time = Time.time; e.Actor = Owner(p); e.CreditOwner = e.Actor;
            e.Flags |= ContractFlags.Owner; p.Contracts.Observe(p, e);
        }
        /// <summary>
        /// Idempotent while patches exist; after Dispose it can run again. Each Hook call reports
        /// success, and a capability flag is added only for hooks that patched, so a game update
        /// that removes one method disables just the objectives tied to it.
        /// </summary>
        internal static void Install() {
            if (patches != null) return;
            adapterFaulted = false;
            patches = new Harmony("sysavan.gartatia.contracts");
            Hooks = ContractCapability.None;
            stateBody = AccessTools.Property(typeof(EntityState), "characterBody");
            if (stateBody?.PropertyType != typeof(CharacterBody) || stateBody.GetGetMethod(true) == null) {
                stateBody = null; GartatiaPlugin.Warning("Contract state-body accessor unavailable; combo/grapple objectives disabled.");
            }
            // Combat, doom growth and afflictions are all derived from the damage prefix and
            // postfix pair, so they share this one hook.
            if (Hook(typeof(HealthComponent), "TakeDamageProcess",
                    nameof(DamageBefore), nameof(DamageAfter)))
                Hooks |= ContractCapability.Combat | ContractCapability.DoomGrowth | ContractCapability.Afflictions;
            Hook(typeof(HealthComponent), "set_Networkhealth", null, nameof(HealthWritten), new[] { typeof(float) });
            if (Hook(typeof(HealthComponent), "Heal", nameof(HealBefore),
                    nameof(HealAfter), new[] { typeof(float), typeof(ProcChainMask), typeof(bool) }))
                Hooks |= ContractCapability.Health;
            if (Hook(typeof(OverlapAttack), "Fire", null, nameof(MissedOverlap), new[] { typeof(List<HurtBox>) }))
                Hooks |= ContractCapability.Misses;
            // Combo tracking needs the state-body accessor and both the enter and exit hooks. The
            // && stops at the first failure, so a failed OnEnter leaves OnExit unpatched.
            if (stateBody != null &&
                Hook(typeof(TakaMeleeState), "OnEnter", null, nameof(ComboStart)) &&
                Hook(typeof(TakaMeleeState), "OnExit", nameof(ComboEnd), null)) Hooks |= ContractCapability.Combo;
            // The pickup event handler relies on the thread-static values PickupBefore sets, so
            // the event subscription and the Pickups flag are only added when the AttemptGrant
            // patch succeeds.
            if (Hook(typeof(GenericPickupController), "AttemptGrant", nameof(PickupBefore),
                    null, new[] { typeof(CharacterBody) }, nameof(PickupFinally))) {
                GenericPickupController.onPickupConsumed += Pickup;
                Hooks |= ContractCapability.Pickups;
            }
            if (Hook(typeof(ShrineChanceBehavior), "AddShrineStack", nameof(ChanceBefore),
                    nameof(ChanceAfter), null, nameof(ChanceFinally))) Hooks |= ContractCapability.Shrines;
            if (Hook(typeof(PingerController), "SetCurrentPing", null, nameof(Ping))) Hooks |= ContractCapability.Ping;
            if (Hook(typeof(BarrelInteraction), "OnInteractionBegin", nameof(BarrelBefore), nameof(BarrelAfter)))
                Hooks |= ContractCapability.Interactions;
            Hook(typeof(HealthComponent), "AddBarrier", nameof(BarrierBefore), nameof(BarrierAfter), new[] { typeof(float) });
            Hook(typeof(NecroticAffliction), "ApplyOne", nameof(NecroticBefore), nameof(NecroticAfter));
            Hook(typeof(DotController), "OnDotStackAddedServer", null, nameof(DotAdded));
            InstallSources();
            Hook(typeof(PurchaseInteraction), "Start", null, nameof(PurchaseStarted));
            // The finalizer closes the ward pulse even if HealOccupants throws.
            WardPulsesAvailable = Hook(typeof(HealingWard), "HealOccupants", nameof(WardBefore), null, null, nameof(WardFinally));
            // Each of these methods is wrapped in a source Scope, so damage, afflictions and drops
            // triggered inside them carry a source label computed by SourceBefore.
            foreach ((Type type, string method) in new[] {(typeof(NecroticAffliction), "Tick"),
                (typeof(SinVictimEffects), "Tick"), (typeof(DoomVictimEffects), "Tick"),
                (typeof(LeechToxinEffect), "FixedUpdate"), (typeof(GordonOrbit), "UpdateOwner"), (typeof(DoomEffects), "Activate"),
                (typeof(SinEffects), "Activate"), (typeof(GartatiaProgressionRuntime), "Activate")})
                Hook(type, method, nameof(SourceBefore), null, null, nameof(SourceFinally));
            EquipmentSlot.onServerEquipmentActivated += Equipment;
            ScrapperController.onItemScrapped += Scrapped;
            ShrineCombatBehavior.onDefeatedServerGlobal += CombatFinished;
            // These capabilities come from game events rather than patches, so they are claimed
            // without a success check.
            Hooks |= ContractCapability.Gold | ContractCapability.Shrines | ContractCapability.Blood
                | ContractCapability.Equipment | ContractCapability.Inventory;
            RecalculateStatsAPI.GetStatCoefficients += ContractActor.Stats;
        }
        /// <summary>
        /// Resolves the target by name, or by exact parameter types when args is given, and
        /// attaches whichever prefix, postfix and finalizer names are non-null. A missing method or
        /// a patching error is logged as a warning and reported as false instead of being thrown.
        /// </summary>
        static bool Hook(Type type, string method, string before, string after, Type[] args = null, string final = null)
        {
            try {
                var original = args == null ? AccessTools.Method(type, method)
                    : AccessTools.Method(type, method, args);
                if (original == null) throw new MissingMethodException(type.Name, method);
                _ = patches.Patch(original, prefix: Handler(before), postfix: Handler(after), finalizer: Handler(final));
                return true;
            }
            catch (Exception e) {
                GartatiaPlugin.Warning("Contract adapter unavailable: " + type.Name + "." + method + ": " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Returning null for a null name tells Harmony to leave that patch slot empty.
        /// </summary>
        internal static HarmonyMethod Handler(string name) =>
            name != null ? new HarmonyMethod(typeof(ContractEvents), name) : null;
        /// <summary>
        /// Unsubscribes every event handler that Install and InstallSources add and removes all
        /// patches under this Harmony id. It then nulls patches so a later Install runs again, and
        /// clears per-stage and per-run state.
        /// </summary>
        internal static void Dispose() {
            TeleporterInteraction.onTeleporterChargedGlobal -= TeleporterCharged;
            RecalculateStatsAPI.GetStatCoefficients -= ContractActor.Stats;
            EquipmentSlot.onServerEquipmentActivated -= Equipment;
            ScrapperController.onItemScrapped -= Scrapped;
            ShrineCombatBehavior.onDefeatedServerGlobal -= CombatFinished;
            GenericPickupController.onPickupConsumed -= Pickup;
            patches?.UnpatchAll(patches.Id); patches = null; Hooks = ContractCapability.None; WardPulsesAvailable = false;
            StagePurchases.Clear();
            Reset();
        }
        /// <summary>
        /// Clears per-run tracking data. The thread-static fields are cleared only on the calling
        /// thread.
        /// </summary>
        internal static void Reset() {
            identities.Clear(); ContractProvenance.Clear(); ContractDefense.Clear(); terrainPoints.Clear();
            Origin = null; originActor = 0; originFlags = ContractFlags.None;
            pickupCategory = null; pickupSource = null;
        }
        /// <summary>
        /// Prefix for the source-tagged methods. It picks a label from the declaring type's name.
        /// For Activate methods the label comes from the ability instead: the runtime's Activate
        /// passes it as a byte in its second argument, and an undefined ability gives an empty
        /// label. Gordon sources get actor 0x1_0000_0000 plus the owner's netId, for example
        /// 0x1_0000_0005 for netId 5, which keeps them apart from plain player ids.
        /// </summary>
        static void SourceBefore(System.Reflection.MethodBase __originalMethod, object[] __args, out Scope __state) {
            var type = __originalMethod.DeclaringType;
            var source = type.Name == "NecroticAffliction" ? "Dark" : type.Name == "LeechToxinEffect" ? "Blood"
                : type.Name == "GordonOrbit" ? "Gordon" : type.Name.StartsWith("Sin") ? "Sin" : "Doom";
            var ability = __args.OfType<AbilityId>().FirstOrDefault();
            if (__originalMethod.Name == "Activate") {
                if (__originalMethod.DeclaringType == typeof(GartatiaProgressionRuntime) && __args.Length > 1 && __args[1] is byte command)
                    ability = (AbilityId)command;
                source = Enum.IsDefined(typeof(AbilityId), ability) ? ability switch {
                    AbilityId.Punition => "Punition", AbilityId.Verdict => "Verdict", _ => AbilityCatalog.Get(ability).Essence.ToString()
                } : "";
            }
            var player = __args.OfType<GartatiaProgressionRuntime.PlayerState>().FirstOrDefault();
            __state = new Scope(source, source == "Gordon" && player != null ? 0x1_0000_0000UL + Owner(player) : 0UL,
                source == "Gordon" ? ContractFlags.Gordon : ContractFlags.None);
        }
        /// <summary>
        /// Restores the previous source scope whether or not the patched method threw, and returns
        /// the exception unchanged so it still propagates.
        /// </summary>
        static Exception SourceFinally(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        /// <summary>
        /// Captures health, combined health, barrier, the attacker body and the ambient source
        /// before the damage is applied, so the postfix can compute losses. A null state makes
        /// DamageAfter return early.
        /// </summary>
        static void DamageBefore(HealthComponent __instance, DamageInfo __0, out DamageSnapshot __state) {
            __state = null;
            if (!__instance || __0 == null) return;
            __state = new DamageSnapshot {
                Health = __instance.health, Combined = __instance.combinedHealth, Barrier = __instance.barrier,
                Attacker = __0.attacker ? __0.attacker.GetComponent<CharacterBody>() : null, Source = Origin ?? "", Actor = originActor, Family = originFlags
            };
        }
        static void DamageAfter(HealthComponent __instance, DamageInfo __0, DamageSnapshot __state) => Protect(() => {
            // Rejected hits and hits with no snapshot or body are ignored. ActualHealth runs
            // before the losses are computed.
            if (!NetworkServer.active || __state == null || __0 == null || __0.rejected || !__instance || !__instance.body) return;
            GartatiaProgressionRuntime.Instance?.ActualHealth(__instance);
            var healthLost = Mathf.Max(0f, __state.Health - __instance.health);
            var barrierLost = Mathf.Max(0f, __state.Barrier - __instance.barrier);
            // Combined health includes barrier, so total counts the barrier lost once. Example:
            // health going from 100 to 70 with shield and barrier unchanged gives
            // healthLost 30, barrierLost 0, total 30 and Count 30. A total of 12.3 gives Count 13.
            var total = Mathf.Max(0f, __state.Combined - __instance.combinedHealth);
            // Non-finite values or a hit that removed nothing produce no signal.
            if (!float.IsFinite(total) || !float.IsFinite(healthLost) || !float.IsFinite(barrierLost) || total <= 0f) return;
            var attacker = __state.Attacker; var victim = __instance.body;
            var signal = new ContractSignal {
                Kind = ContractSignalKind.Damage, Actor = Actor(attacker), Target = Actor(victim),
                Value = healthLost, Value2 = barrierLost, Source = __state.Source, Flags = __state.Family,
                Position = Point(victim.corePosition), Count = (int)Math.Ceiling(total)
            };
            // Attack is filled only when a source Scope supplied an actor, such as a Gordon.
            if (__state.Actor != 0) signal.Attack = __state.Actor;
            // Either a DoT index or the DoT damage-type bit marks the hit as an affliction.
            if (__0.dotIndex != DotController.DotIndex.None || (__0.damageType.damageType & DamageType.DoT) != 0)
                signal.Flags |= ContractFlags.Affliction;
            if (attacker && GartatiaProgressionRuntime.Hostile(attacker, victim))
                signal.Flags |= ContractFlags.GenuineEnemyDamage;
            // Example: with fullHealth 300, a hit removing 30 or more health is Significant.
            if (healthLost >= __instance.fullHealth * 0.1f) signal.Flags |= ContractFlags.Significant;
            // Defense bookkeeping runs once per hit, before the per-player loop. Absorbed returns
            // the barrier amount used below to credit players.
            if (attacker) ContractDefense.AllyArmor(attacker, victim, __0, total);
            var barrier = ContractDefense.Absorbed(__instance, __state.Barrier, barrierLost);
            // Damage goes to each player's contracts directly rather than through Publish. A
            // player whose own body or one of whose Gordons was hit also gets a Barrier signal
            // when barrier absorbed part of the hit.
            foreach (var p in GartatiaProgressionRuntime.Instance?.QuestPlayers.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>()) {
                try {
                    if (!p.Master) continue;
                    p.Contracts.Damage(p, attacker, victim, __0, signal, healthLost, barrierLost, total);
                    if (barrier > 0) {
                        var body = p.Master.GetBody();
                        if (body == victim || p.Gordon.Contains(victim)) Owned(p, new ContractSignal {
                            Kind = ContractSignalKind.Barrier, Value = barrier, Flags = ContractFlags.Gordon });
                    }
                }
                catch (Exception e) when (EffectFailure.Recoverable(e)) { EffectFailure.Reject("damage quest for one recipient", e); }
            }
        });
        /// <summary>
        /// Any increase in barrier across AddBarrier is reported as granted. A decrease is clamped
        /// to 0.
        /// </summary>
        static void BarrierBefore(HealthComponent __instance, out float __state) => __state = __instance.barrier;
        static void BarrierAfter(HealthComponent __instance, float __state) => Protect(() =>
            ContractDefense.Granted(__instance, Mathf.Max(0f, __instance.barrier - __state)));
        /// <summary>
        /// Counts the stacks attacker __1 already owns on the victim before ApplyOne, so the
        /// postfix can compare against it. A victim without the component counts as 0 stacks.
        /// </summary>
        static void NecroticBefore(HealthComponent __0, CharacterBody __1, out int __state) =>
            __state = __0 && __0.GetComponent<NecroticAffliction>() is { } n ? n.OwnedStacks(__1) : 0;
        /// <summary>
        /// Passes the before-count, the result and the ambient source actor and flags to
        /// provenance. Only a successful application counts one affliction toward the runtime.
        /// </summary>
        static void NecroticAfter(HealthComponent __0, CharacterBody __1, int __state, bool __result) => Protect(() => {
            ContractProvenance.Applied(__0, __1, __state, __result, originActor, originFlags);
            if (__result) GartatiaProgressionRuntime.Instance?.Applied(__1, 1);
        });
        /// <summary>
        /// Counts one affliction for the attacker, only when the DoT's attacker is hostile to the
        /// victim.
        /// </summary>
        static void DotAdded(DotController __instance, DotController.DotStack __0) {
            if (!NetworkServer.active || __0 == null || !__0.attackerObject || !__instance.victimBody) return;
            var attacker = __0.attackerObject.GetComponent<CharacterBody>();
            if (attacker && GartatiaProgressionRuntime.Hostile(attacker, __instance.victimBody))
                GartatiaProgressionRuntime.Instance?.Applied(attacker, 1);
        }
        /// <summary>
        /// Postfix on the network health setter, so every server-side health write refreshes the
        /// runtime's view of that body's health.
        /// </summary>
        static void HealthWritten(HealthComponent __instance) {
            if (NetworkServer.active && __instance.body) GartatiaProgressionRuntime.Instance?.ActualHealth(__instance);
        }
        /// <summary>
        /// Remembers health before healing so HealAfter can compute the healed amount.
        /// </summary>
        static void HealBefore(HealthComponent __instance, out float __state) {
            __state = __instance.health;
            if (NetworkServer.active) GartatiaProgressionRuntime.Instance?.ActualHealth(__instance);
        }

        /// <summary>
        /// Registers each purchase interaction as it starts, on the server only, so StagePurchases
        /// knows the stage's purchasables.
        /// </summary>
        static void PurchaseStarted(PurchaseInteraction __instance) {
            if (NetworkServer.active) StagePurchases.Register(__instance);
        }
        /// <summary>
        /// The ward passed out through __state lets the finalizer end exactly the pulse that began.
        /// </summary>
        static void WardBefore(HealingWard __instance, out HealingWard __state) => SacredGroundWatch.BeginPulse(__instance, out __state);
        static Exception WardFinally(Exception __exception, HealingWard __state) {
            SacredGroundWatch.EndPulse(__state); return __exception;
        }
        /// <summary>
        /// Starts combo tracking for the quest player whose current body owns this melee state.
        /// </summary>
        static void ComboStart(TakaMeleeState __instance) => Protect(() => {
            foreach (var p in GartatiaProgressionRuntime.Instance?.QuestPlayers.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>())
                if (p.Master.GetBody() == StateBody(__instance)) p.Contracts.BeginCombo(__instance);
        });
        /// <summary>
        /// Runs as a prefix on OnExit, so the state still holds its data when the combo ends.
        /// </summary>
        static void ComboEnd(TakaMeleeState __instance) => Protect(() => {
            foreach (var p in GartatiaProgressionRuntime.Instance?.QuestPlayers.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>())
                if (p.Master.GetBody() == StateBody(__instance)) p.Contracts.EndCombo(p, __instance);
        });
        /// <summary>
        /// Fire returning false is treated as a miss. Only AI attackers are considered, and only
        /// when their current enemy is alive within 10 units, so swings at distant or absent
        /// targets produce nothing.
        /// </summary>
        static void MissedOverlap(OverlapAttack __instance, bool __result) {
            if (__result || !NetworkServer.active || !Run.instance || __instance == null || !__instance.attacker) return;
            Protect(() => {
                var attacker = __instance.attacker.GetComponent<CharacterBody>();
                if (!Live(attacker) || !attacker.master) return;
                var ai = attacker.master.GetComponent<RoR2.CharacterAI.BaseAI>();
                if (!ai || ai.currentEnemy == null) return;
                CharacterBody target;
                // The current enemy's game object may already be destroyed; either exception means
                // there is no target to report.
                try {
                    var o = ai.currentEnemy.gameObject;
                    if (!o) return; target = o.GetComponent<CharacterBody>();
                }
                catch (MissingReferenceException) { return; }
                catch (NullReferenceException) { return; }
                if (Live(target) && Vector3.Distance(attacker.corePosition, target.corePosition) < 10)
                    Publish(new ContractSignal { Kind = ContractSignalKind.AttackMiss,
                        Actor = Actor(attacker), Target = Actor(target), Flags = ContractFlags.Enemy });
            });
        }
        /// <summary>
        /// Restores the outer pickup context after AttemptGrant ends, even on exception, so nested
        /// grants do not leak their values.
        /// </summary>
        static Exception PickupFinally(Exception __exception, PickupState __state) {
            pickupSource = __state.Source; pickupCategory = __state.Category;
            pickupFresh = __state.Fresh; return __exception;
        }
        /// <summary>
        /// Saves the current thread-static pickup context for the finalizer, then describes this
        /// pickup. A chest-generated pickup is "Chest" with the chest's object name as category.
        /// Otherwise the ContractPickupOrigin marker's source is used, or "Ground". Recycled or
        /// duplicated pickups are not fresh.
        /// </summary>
        static void PickupBefore(GenericPickupController __instance, out PickupState __state) {
            __state = new PickupState { Source = pickupSource, Category = pickupCategory, Fresh = pickupFresh };
            var chest = __instance.chestGeneratedFrom;
            pickupSource = chest ? "Chest" : __instance.GetComponent<ContractPickupOrigin>()?.Source ?? "Ground";
            pickupCategory = chest ? chest.gameObject.name : "";
            pickupFresh = !__instance.Recycled && !__instance.Duplicated;
        }
        /// <summary>
        /// Only item pickups produce signals; equipment and other pickups with no item index return
        /// early. Source, category and freshness come from the thread-static values set by
        /// PickupBefore, so they describe this pickup only while AttemptGrant is in progress.
        /// </summary>
        static void Pickup(CharacterBody body, UniquePickup pickup) => Protect(() => {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return;
            var item = ItemCatalog.GetItemDef(def.itemIndex);
            if (!item) return;
            // Only a "Chest" source sets FromContainer.
            var flags = ContractFlags.Owner | (pickupSource == "Chest" ? ContractFlags.FromContainer : ContractFlags.None)
                | (pickupFresh ? ContractFlags.Fresh : ContractFlags.None);
            var signal = new ContractSignal {
                Kind = ContractSignalKind.Item, Actor = Actor(body), Flags = flags,
                ItemTier = Tier(item.tier), Source = pickupSource ?? "Ground",
                Category = pickupSource == "Multishop" ? item.name : pickupCategory ?? ""
            };
            Publish(signal);
        });
        /// <summary>
        /// Ranks tiers from 0 to 3: Tier1 gives 0, Tier2 gives 1, Tier3 gives 2 and Boss gives 3.
        /// Every other tier, such as lunar or untiered, gives -1.
        /// </summary>
        internal static int Tier(ItemTier t) => t switch {
            ItemTier.Boss => 3, ItemTier.Tier3 => 2, ItemTier.Tier2 => 1,
            ItemTier.Tier1 => 0, _ => -1 };
        /// <summary>
        /// Records the success count before the shrine roll and opens a "Chance" scope, so droplets
        /// spawned by the roll are tagged with that source.
        /// </summary>
        static void ChanceBefore(ShrineChanceBehavior __instance, out ChanceState __state) =>
            __state = new ChanceState { Count = Read<int>(__instance, "successfulPurchaseCount"), Scope = new Scope("Chance") };
        /// <summary>
        /// Closes the "Chance" scope even when AddShrineStack throws.
        /// </summary>
        static Exception ChanceFinally(Exception __exception, ChanceState __state) { __state.Scope.Dispose(); return __exception; }
        /// <summary>
        /// A roll counts as Successful only if successfulPurchaseCount rose during the call.
        /// Example: from 2 before to 3 after sets the flag; staying at 2 does not.
        /// </summary>
        static void ChanceAfter(ShrineChanceBehavior __instance, Interactor __0, ChanceState __state) => Protect(() => {
            var who = __0 ? __0.GetComponent<CharacterBody>() : null;
            Publish(new ContractSignal { Kind = ContractSignalKind.ShrineResult, Actor = Actor(who), Target = Id(__instance.gameObject),
                Category = "Chance", Flags = ContractFlags.Owner | (Read<int>(__instance, "successfulPurchaseCount") > __state.Count ? ContractFlags.Successful : ContractFlags.None) });
        });
        /// <summary>
        /// Count is the number of live hostiles within 20 units of the user when the equipment
        /// fired.
        /// </summary>
        static void Equipment(EquipmentSlot slot, EquipmentIndex equipment) => Protect(() => {
            if (slot && slot.characterBody) Publish(new ContractSignal { Kind = ContractSignalKind.Equipment,
                Actor = Actor(slot.characterBody), Flags = ContractFlags.Successful | ContractFlags.Owner,
                Count = Nearby(slot.characterBody) });
        });
        /// <summary>
        /// The scrapped tier's enum name becomes the category.
        /// </summary>
        static void Scrapped(ItemTier tier, Interactor interactor) => Protect(() => {
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            Publish(new ContractSignal { Kind = ContractSignalKind.Scrap, Actor = Actor(body),
                Flags = ContractFlags.Successful | ContractFlags.Owner, Category = tier.ToString() });
        });
        /// <summary>
        /// Sent without an actor, so every quest player receives it with only their own credit
        /// owner.
        /// </summary>
        static void CombatFinished(ShrineCombatBehavior shrine) => Protect(() => {
            Publish(new ContractSignal { Kind = ContractSignalKind.Encounter, Target = Id(shrine.gameObject),
                Flags = ContractFlags.AllSurvived | ContractFlags.Successful, Category = "Combat" });
        });
        /// <summary>
        /// Inactive pings and pings without a networked target are ignored. The body comes from the
        /// master when the pinger has one, otherwise from a CharacterBody on the same object.
        /// </summary>
        static void Ping(PingerController __instance, PingerController.PingInfo __0) => Protect(() => {
            if (!__0.active || !__0.targetNetworkIdentity) return;
            var master = __instance.GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : __instance.GetComponent<CharacterBody>();
            Publish(new ContractSignal { Kind = ContractSignalKind.Ping, Actor = Actor(body),
                Target = Id(__0.targetNetworkIdentity.gameObject), Category = Category(__0.targetNetworkIdentity.gameObject), Flags = ContractFlags.Owner });
        });
        /// <summary>
        /// Captures whether the barrel was already open, so reopening an open barrel is not
        /// reported.
        /// </summary>
        static void BarrelBefore(BarrelInteraction __instance, out bool __state) => __state = Read<bool>(__instance, "opened");
        /// <summary>
        /// Reports only the transition from closed to opened during this interaction.
        /// </summary>
        static void BarrelAfter(BarrelInteraction __instance, Interactor __0, bool __state) => Protect(() => {
            if (__state || !Read<bool>(__instance, "opened")) return;
            Publish(new ContractSignal { Kind = ContractSignalKind.Interact, Actor = Actor(__0 ? __0.GetComponent<CharacterBody>() : null), Target = Id(__instance.gameObject), Category = "Barrel", Flags = ContractFlags.Successful | ContractFlags.Owner });
        });
        /// <summary>
        /// Heal amount is the rise in health alone; barrier is not included. Example: 50 before and
        /// 80 after reports 30, and no rise reports nothing.
        /// </summary>
        static void HealAfter(HealthComponent __instance, float __state) {
            if (!NetworkServer.active || !Run.instance || !__instance.body) return;
            var amount = __instance.health - __state;
            if (amount > 0) GartatiaProgressionRuntime.Instance?.Healed(__instance, amount);
        }
        /// <summary>
        /// Rounds each coordinate to the nearest integer and gives every rounded cell one lasting
        /// id. Example: (1.4, 2.6, 3.2) keys as (1, 3, 3), so a later grapple to (0.9, 3.1, 2.8)
        /// gets the same id.
        /// </summary>
        static ulong PointIdentity(Vector3 point) {
            var key = (Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y), Mathf.RoundToInt(point.z));
            if (!terrainPoints.TryGetValue(key, out var id)) terrainPoints[key] = id = Next();
            return id;
        }
        static void InstallSources() {
            // The non-short-circuiting & makes all four hooks get attempted even if one fails.
            // ItemEffects is claimed only when all of them are in place, because the chain from
            // shop to droplet to pickup needs every link.
            if (Hook(typeof(ShopTerminalBehavior), "DropPickup", nameof(ShopBefore), null, new[] { typeof(bool) }, nameof(SourceFinally))
                & Hook(typeof(PickupDropletController), "OnEnable", null, nameof(DropletEnabled))
                & Hook(typeof(PickupDropletController), "CreatePickup", nameof(DropletBefore), null, null, nameof(SourceFinally))
                & Hook(typeof(GenericPickupController), "CreatePickup", null, nameof(CreatedPickup))) Hooks |= ContractCapability.ItemEffects;
            // Drone tracking depends on this postfix receiving the summoned master as the result.
            if (Hook(typeof(SummonMasterBehavior), "OpenSummonReturnMaster", null, nameof(DroneSummoned)))
                Hooks |= ContractCapability.Drones;
            // Grapple tracking needs the state-body accessor and both exit hooks. Both hooks are
            // prefixes, so state fields are read before OnExit runs.
            if (stateBody != null && Hook(typeof(HandOfReaperState), "OnExit", nameof(GrappleMissed), null, null, null) &&
                    Hook(typeof(ReaperTravelState), "OnExit", nameof(GrappleExited), null, null, null))
                Hooks |= ContractCapability.Grapple;
            TeleporterInteraction.onTeleporterChargedGlobal += TeleporterCharged;
        }
        /// <summary>
        /// Collapses an Origin label to a pickup source. "Printer", "Multishop" and "Chance" are
        /// kept, null, empty or "Ground" become "Ground", and anything else, such as "Dark" or
        /// "Doom", becomes "Enemy". Applying it twice gives the same result, which the
        /// droplet-to-pickup chain relies on.
        /// </summary>
        static string PickupSource(string source) => source is "Printer" or "Multishop" or "Chance" ? source
            : string.IsNullOrEmpty(source) || source == "Ground" ? "Ground" : "Enemy";
        /// <summary>
        /// Opens a source scope for the shop's drop, labelled "Printer" by name substring and
        /// otherwise "Multishop".
        /// </summary>
        static void ShopBefore(ShopTerminalBehavior __instance, out Scope __state) =>
            __state = new Scope(__instance.name.IndexOf("Duplicator", StringComparison.OrdinalIgnoreCase) >= 0 ? "Printer" : "Multishop");
        /// <summary>
        /// Stamps a droplet with the current Origin as it spawns, reusing an existing marker. With
        /// no Origin the droplet is left unmarked.
        /// </summary>
        static void DropletEnabled(PickupDropletController __instance) {
            if (!NetworkServer.active || string.IsNullOrEmpty(Origin)) return;
            var marker = __instance.GetComponent<ContractPickupOrigin>() ?? __instance.gameObject.AddComponent<ContractPickupOrigin>();
            marker.Source = PickupSource(Origin);
        }
        /// <summary>
        /// Re-establishes the droplet's stamped source as Origin while it creates its pickup, so
        /// CreatedPickup can copy it onto the pickup object.
        /// </summary>
        static void DropletBefore(PickupDropletController __instance, out Scope __state) =>
            __state = new Scope(__instance.GetComponent<ContractPickupOrigin>()?.Source ?? "Ground");
        /// <summary>
        /// Always marks the created pickup. When no scope is open, Origin is null and the pickup is
        /// marked "Ground".
        /// </summary>
        static void CreatedPickup(GenericPickupController __result) {
            if (!NetworkServer.active || !__result) return;
            var marker = __result.GetComponent<ContractPickupOrigin>() ?? __result.gameObject.AddComponent<ContractPickupOrigin>();
            marker.Source = PickupSource(Origin);
        }
        /// <summary>
        /// The target id is the summoned master's object identity.
        /// </summary>
        static void DroneSummoned(Interactor __0, CharacterMaster __result) => Protect(() => {
            if (!NetworkServer.active || !__result || !__0) return;
            var body = __0.GetComponent<CharacterBody>();
            Publish(new ContractSignal { Kind = ContractSignalKind.Drone, Actor = Actor(body), Target = Id(__result), Flags = ContractFlags.Successful | ContractFlags.Owner });
        });
        /// <summary>
        /// Reports a grapple with no target and no success when the hand exits without handing off.
        /// This loop goes over all players rather than just quest players.
        /// </summary>
        static void GrappleMissed(HandOfReaperState __instance) => Protect(() => {
            if (!NetworkServer.active || !Live(StateBody(__instance)) || Read<bool>(__instance, "handedOff")) return;
            foreach (var p in GartatiaProgressionRuntime.Instance?.Players.Values.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>())
                if (p.Master.GetBody() == StateBody(__instance)) p.Contracts.Grappled(p, 0, false);
        });
        static void GrappleExited(ReaperTravelState __instance) => Protect(() => {
            if (!NetworkServer.active || !Live(StateBody(__instance))) return;
            var anchor = __instance.anchor; var body = StateBody(__instance);
            // Exit alone is not arrival: success needs the anchor to be reachable and the body to end up close to it.
            // Without a target HurtBox the anchor point itself identifies the grapple target.
            var success = anchor.Reachable(body, followEnemy: true)
                && Vector3.Distance(body.corePosition, anchor.Point) <= Mathf.Max(3f, body.radius + 2f);
            // The target is the hit body's actor when a HurtBox was anchored, or a per-point id
            // otherwise.
            foreach (var p in GartatiaProgressionRuntime.Instance?.Players.Values.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>())
                if (p.Master.GetBody() == body) p.Contracts.Grappled(p, anchor.HurtBox ? Actor(anchor.HurtBox.healthComponent.body) : PointIdentity(anchor.Point), success);
        });
        /// <summary>
        /// A charged teleporter tells every quest player's contracts the Mountain encounter
        /// finished.
        /// </summary>
        static void TeleporterCharged(TeleporterInteraction teleporter) => Protect(() => {
            if (!NetworkServer.active) return;
            foreach (var p in GartatiaProgressionRuntime.Instance?.QuestPlayers.ToArray() ?? Array.Empty<GartatiaProgressionRuntime.PlayerState>())
                p.Contracts.MountainFinished(p);
        });
        /// <summary>
        /// Maps a proc chain to an item damage label by the first matching proc, in the order
        /// listed here. Rings maps to "ExplodeOnDeath". A hit with none of them gives an empty
        /// string.
        /// </summary>
        internal static string ItemDamage(DamageInfo damage) {
            if (damage.procChainMask.HasProc(ProcType.Missile)) return "Missile";
            if (damage.procChainMask.HasProc(ProcType.ChainLightning)) return "ChainLightning";
            if (damage.procChainMask.HasProc(ProcType.Behemoth)) return "Behemoth";
            if (damage.procChainMask.HasProc(ProcType.BounceNearby)) return "BounceNearby";
            if (damage.procChainMask.HasProc(ProcType.Rings)) return "ExplodeOnDeath";
            return "";
        }
        /// <summary>
        /// An item is supported when its definition's name equals one of the five labels ItemDamage
        /// can return.
        /// </summary>
        internal static bool SupportedItem(ItemIndex item) => ItemCatalog.GetItemDef(item) is var def && def &&
            new[] { "Missile", "ChainLightning", "Behemoth", "BounceNearby", "ExplodeOnDeath" }.Contains(def.name);

        /// <summary>
        /// Setting the top bit keeps object identities apart from player netIds and from
        /// 0x1_0000_0000-based Gordon actor ids.
        /// </summary>
        sealed class Identity {
            internal readonly ulong Value = 0x8000_0000_0000_0000UL | Next();
        }

        /// <summary>
        /// Sets the thread-static source, actor and flags and remembers the previous values.
        /// Dispose puts them back, so scopes nest like a stack and must be disposed in reverse
        /// order on the thread that created them.
        /// </summary>
        internal sealed class Scope : IDisposable {
            readonly string previous;
            readonly ulong actor;
            readonly ContractFlags flags;
            internal Scope(string source, ulong who = 0UL, ContractFlags family = ContractFlags.None) {
                previous = Origin;
                actor = originActor;
                flags = originFlags;
                Origin = source;
                originActor = who;
                originFlags = family;
            }
            public void Dispose() {
                Origin = previous;
                originActor = actor;
                originFlags = flags;
            }
        }

        /// <summary>
        /// Pre-damage values captured by DamageBefore and compared by DamageAfter.
        /// </summary>
        sealed class DamageSnapshot {
            internal float Health;
            internal float Combined;
            internal float Barrier;
            internal CharacterBody Attacker;
            internal ulong Actor;
            internal ContractFlags Family;
            internal string Source = "";
        }

        /// <summary>
        /// Outer pickup context saved by PickupBefore and restored by PickupFinally.
        /// </summary>
        sealed class PickupState {
            internal string Source;
            internal string Category;
            internal bool Fresh;
        }

        /// <summary>
        /// The shrine's success count before the roll, plus the scope ChanceFinally must dispose.
        /// </summary>
        sealed class ChanceState {
            internal int Count;
            internal Scope Scope;
        }
    }
}
