// A stand-in for the host, not the host: interaction (interactor, interactables, purchases, costs) and the world's interactables. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the host's interaction flow. An Interactor looks for an interactable, first along a
    /// ray and then within a sphere. On the server it calls OnInteractionBegin on every available
    /// IInteractable of that object. A PurchaseInteraction checks affordability through
    /// CostTypeCatalog, pays the cost, and raises onPurchaseGlobalServer and then onPurchase. The
    /// listeners added to onPurchase in Awake (chest, shop terminal, drone summon, shrines) carry
    /// out the effect, most of them by dropping a pickup from the run's tier-1 list. The teleporter
    /// goes from Idle to Charging to Charged as its holdout zone fills.
    /// </summary>
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
    }

    /// <summary>Points a collider's object at the object that stands for it (its interactable or body).</summary>
    public class EntityLocator : MonoBehaviour { public GameObject entity; }

    /// <summary>What a body uses to interact: finds the best interactable in front of it and begins the interaction.</summary>
    public class Interactor : NetworkBehaviour
    {
        public float maxInteractionDistance = 1f;

        static GameObject Resolve(Collider c)
        {
            if (!c) return null;
            var locator = c.GetComponent<EntityLocator>();
            var go = locator && locator.entity ? locator.entity : c.gameObject;
            var interactable = go.GetComponentInParent(typeof(IInteractable));
            return interactable ? interactable.gameObject : null;
        }
        bool Usable(GameObject go) => go && go.GetComponents<Component>().OfType<IInteractable>().Any(i => i.GetInteractability(this) != Interactability.Disabled && !i.ShouldIgnoreSpherecastForInteractibility(this));

        /// <summary>Along the ray first (triggers included), then the nearest in a sphere around the overlap position.</summary>
        public GameObject FindBestInteractableObject(Ray raycastRay, float maxRaycastDistance, Vector3 overlapPosition, float overlapRadius)
        {
            int mask = LayerIndex.CommonMasks.interactable;
            var hits = Physics.RaycastAll(raycastRay, maxRaycastDistance, mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance);
            foreach (var hit in hits) { var go = Resolve(hit.collider); if (Usable(go)) return go; }
            GameObject best = null; float bestDistance = float.PositiveInfinity;
            foreach (var c in Physics.OverlapSphere(overlapPosition, overlapRadius, mask, QueryTriggerInteraction.Collide))
            {
                var go = Resolve(c); if (!Usable(go)) continue;
                float d = (go.transform.position - overlapPosition).sqrMagnitude;
                if (d < bestDistance) { best = go; bestDistance = d; }
            }
            return best;
        }
        /// <summary>
        /// Here the interaction runs only on the server, and a call on a client does nothing; the
        /// real interactor sends the request to the server instead.
        /// </summary>
        public void AttemptInteraction(GameObject interactableObject) { if (NetworkServer.active) PerformInteraction(interactableObject); }

        /// <summary>Begins the interaction on every available interactable of the object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (var interactable in interactableObject.GetComponents<Component>().OfType<IInteractable>().ToArray())
                if (interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    public enum CostTypeIndex { None, Money, Count }

    /// <summary>How a cost is checked and paid (money).</summary>
    public class CostTypeDef
    {
        public struct TakenItemStack { public ItemIndex itemIndex; }
        public class PayCostContext
        {
            public CharacterBody activatorBody; public CharacterMaster activatorMaster; public PurchaseInteraction purchaseInteraction; public int cost; public CostTypeDef costTypeDef;
        }
        public class PayCostResults
        {
            public List<TakenItemStack> itemStacksTaken = new List<TakenItemStack>();
        }
        public CostTypeIndex index; public ItemTier itemTier = ItemTier.NoTier;

        /// <summary>
        /// In this stub every cost type other than money counts as affordable, unlike the real cost
        /// types, which also check items, health and other costs.
        /// </summary>
        public bool IsAffordable(int cost, Interactor activator)
        {
            if (index != CostTypeIndex.Money) return true;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var master = body ? body.master : null;
            return master && master.money >= (uint)Math.Max(0, cost);
        }
        /// <summary>
        /// This stub only ever takes money and always returns an empty itemStacksTaken, whereas
        /// real item costs remove items and list the stacks taken.
        /// </summary>
        public PayCostResults PayCost(PayCostContext context)
        {
            var master = context.activatorMaster;
            if (index == CostTypeIndex.Money && master) master.money -= Math.Min(master.money, (uint)Math.Max(0, context.cost));
            return new PayCostResults();
        }
    }

    public static class CostTypeCatalog
    {
        static readonly CostTypeDef[] s_Defs = Enumerable.Range(0, (int)CostTypeIndex.Count).Select(i => new CostTypeDef { index = (CostTypeIndex)i }).ToArray();
        public static CostTypeDef GetCostTypeDef(CostTypeIndex index) => index >= 0 && index < CostTypeIndex.Count ? s_Defs[(int)index] : null;
    }

    /// <summary>Anything bought: checks and pays its cost, raises onPurchaseGlobalServer, then its own onPurchase listeners (chest, shrine, shop, ...).</summary>
    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        [Serializable] public class PurchaseEvent : UnityEvent<Interactor> { }
        public static event Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> onPurchaseGlobalServer;

        public string displayNameToken = ""; public string contextToken = ""; public CostTypeIndex costType; public int cost; public bool available = true;
        public bool isShrine;
        public PurchaseEvent onPurchase = new PurchaseEvent();

        public string NetworkdisplayNameToken { get => displayNameToken; set => displayNameToken = value; }
        public string NetworkcontextToken { get => contextToken; set => contextToken = value; }
        public CostTypeDef costTypeDef => CostTypeCatalog.GetCostTypeDef(costType);

        public void SetAvailable(bool newAvailable) => available = newAvailable;
        public bool CanBeAffordedByInteractor(Interactor activator) => costTypeDef?.IsAffordable(cost, activator) ?? true;
        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !available || !CanBeAffordedByInteractor(activator)) return;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var context = new CostTypeDef.PayCostContext { activatorBody = body, activatorMaster = body ? body.master : null, purchaseInteraction = this, cost = cost, costTypeDef = costTypeDef };
            var results = costTypeDef != null ? costTypeDef.PayCost(context) : new CostTypeDef.PayCostResults();
            onPurchaseGlobalServer?.Invoke(context, results);
            onPurchase.Invoke(activator);
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => available;
        public bool ShouldProximityHighlight() => true;

        /// <summary>Nothing to set up here; the plug-in hooks it to see each purchase that starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start() { }
    }

    /// <summary>Drops a pickup from the run's tier-1 list when bought (opened through PurchaseInteraction.onPurchase).</summary>
    public class ChestBehavior : NetworkBehaviour
    {
        bool isChestOpened;
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(_ => Open()); }
        /// <summary>
        /// This stub always draws from the run's tier-1 list, while the real chest rolls from its
        /// own drop table.
        /// </summary>
        public void Open()
        {
            var run = Run.instance;
            if (!NetworkServer.active || isChestOpened || !run) return;
            isChestOpened = true;
            var list = run.availableTier1DropList;
            if (list.Count > 0) PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(run.treasureRng.NextElementUniform(list)), chest = this, rotation = Quaternion.identity }, transform.position, Vector3.zero);
        }
    }

    /// <summary>A barrel: opened once.</summary>
    public class BarrelInteraction : NetworkBehaviour, IInteractable
    {
        private bool opened;
        public string GetContextString(Interactor activator) => "";
        public Interactability GetInteractability(Interactor activator) => opened ? Interactability.Disabled : Interactability.Available;
        /// <summary>
        /// This stub only marks the barrel as opened, whereas the real barrel also grants money and
        /// experience to the one who opens it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator) { if (NetworkServer.active) opened = true; }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => !opened;
        public bool ShouldProximityHighlight() => true;
    }

    /// <summary>A shop terminal (multishop, printer): shows one pickup from the run's tier-1 list and drops it when bought.</summary>
    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = UniquePickup.none; public bool hasBeenPurchased;
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(_ => { if (!hasBeenPurchased) { hasBeenPurchased = true; DropPickup(false); } }); }
        void Start()
        {
            var run = Run.instance;
            if (NetworkServer.active && !pickup.isValid && run && run.availableTier1DropList.Count > 0) pickup = new UniquePickup(run.treasureRng.NextElementUniform(run.availableTier1DropList));
        }
        public UniquePickup CurrentPickup() => pickup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropPickup(bool isDuplicated)
        {
            if (!NetworkServer.active || !pickup.isValid) return;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, rotation = Quaternion.identity, duplicated = isDuplicated }, transform.position, Vector3.zero);
        }
    }

    /// <summary>Turns an item into scrap of its tier.</summary>
    public class ScrapperController : NetworkBehaviour
    {
        public static event Action<ItemTier, Interactor> onItemScrapped;
    }

    /// <summary>A drone or turret to buy: summons its master for the buyer, then goes.</summary>
    public class SummonMasterBehavior : NetworkBehaviour
    {
        public GameObject masterPrefab;
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(activator => OpenSummonReturnMaster(activator)); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster OpenSummonReturnMaster(Interactor activator)
        {
            if (!NetworkServer.active || !masterPrefab) return null;
            var master = new MasterSummon { masterPrefab = masterPrefab, position = transform.position, rotation = transform.rotation, summonerBodyObject = activator ? activator.gameObject : null }.Perform();
            Destroy(gameObject);
            return master;
        }
    }

    /// <summary>Heals the player team's bodies within its radius every interval.</summary>
    public class HealingWard : NetworkBehaviour
    {
        public float radius = 10f; public float interval = 1f;
        float timer;
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            timer -= Time.fixedDeltaTime;
            if (timer > 0f) return;
            timer = interval;
            HealOccupants();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HealOccupants()
        {
            float r2 = radius * radius;
            foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Player).ToArray())
            {
                var body = member ? member.body : null; var health = body ? body.healthComponent : null;
                if (!health || !health.alive || (body.corePosition - transform.position).sqrMagnitude > r2) continue;
                // Each pulse here heals a body's full health, unlike the real ward, which heals
                // only a fraction per interval.
                health.Heal(health.fullHealth, default, true);
            }
        }
    }

    /// <summary>A shrine: bought once, then unavailable.</summary>
    public abstract class ShrineBehavior : NetworkBehaviour
    {
        protected PurchaseInteraction purchaseInteraction => GetComponent<PurchaseInteraction>();
        protected virtual void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) { p.isShrine = true; p.onPurchase.AddListener(OnPurchased); } }
        protected abstract void OnPurchased(Interactor activator);
        protected void AfterPurchase() { var p = purchaseInteraction; if (p) p.SetAvailable(false); }
    }

    /// <summary>Chance shrine: each purchase succeeds or fails on an even draw; a success drops a pickup from the run's tier-1 list and closes the shrine.</summary>
    public class ShrineChanceBehavior : ShrineBehavior
    {
        private int successfulPurchaseCount;
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddShrineStack(Interactor activator)
        {
            var run = Run.instance;
            if (!NetworkServer.active || !run || run.treasureRng.nextNormalizedFloat < .5f) return;
            successfulPurchaseCount++;
            var list = run.availableTier1DropList;
            if (list.Count > 0) PickupDropletController.CreatePickupDroplet(new UniquePickup(run.treasureRng.NextElementUniform(list)), transform.position, Vector3.zero);
            AfterPurchase();
        }
    }

    /// <summary>Combat shrine: summons a combat wave; with the director doing nothing here, the wave counts as defeated at the next step.</summary>
    public class ShrineCombatBehavior : ShrineBehavior
    {
        public static event Action<ShrineCombatBehavior> onDefeatedServerGlobal;
        bool waveActive;
        protected override void OnPurchased(Interactor activator) { if (!NetworkServer.active) return; waveActive = true; AfterPurchase(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !waveActive) return;
            waveActive = false; onDefeatedServerGlobal?.Invoke(this);
        }
    }

    /// <summary>Healing shrine: a purchase puts up its healing ward.</summary>
    public class ShrineHealingBehavior : ShrineBehavior
    {
        public HealingWard healingWard;
        protected override void OnPurchased(Interactor activator)
        {
            if (!NetworkServer.active) return;
            var go = new GameObject("ShrineHealingWard"); go.transform.position = transform.position;
            healingWard = go.AddComponent<HealingWard>();
            AfterPurchase();
        }
    }

    /// <summary>Mountain shrine (the teleporter here has no boss event to add to).</summary>
    public class ShrineBossBehavior : ShrineBehavior
    {
        protected override void OnPurchased(Interactor activator) { if (NetworkServer.active) AfterPurchase(); }
    }

    /// <summary>Blood shrine (its price is its cost).</summary>
    public class ShrineBloodBehavior : ShrineBehavior
    {
        protected override void OnPurchased(Interactor activator) { if (NetworkServer.active) AfterPurchase(); }
    }

    /// <summary>A body's death rewards: the plug-in removes them from its alternate forms; no stand-in body carries any.</summary>
    public class DeathRewards : MonoBehaviour { }

    /// <summary>Charged once a living player stands inside.</summary>
    public class HoldoutZoneController : NetworkBehaviour
    {
        public float baseRadius = 60f; public float charge;
        /// <summary>
        /// Here the charge jumps straight to 1 on the first step that a living player is inside the
        /// radius, unlike the real zone, which fills over time while players stay in it.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || charge >= 1f) return;
            float r2 = baseRadius * baseRadius;
            if (PlayerCharacterMasterController.instances.Any(p => p && p.body && p.body.healthComponent && p.body.healthComponent.alive && (p.body.corePosition - transform.position).sqrMagnitude <= r2)) charge = 1f;
        }
    }

    /// <summary>The stage's teleporter: interacting starts the charge (a HoldoutZoneController); at full charge it is charged.</summary>
    public class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public enum ActivationState { Idle, Charging, Charged }
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public ActivationState activationState = ActivationState.Idle;
        public bool isIdle => activationState == ActivationState.Idle;
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
        public string GetContextString(Interactor activator) => "";
        public Interactability GetInteractability(Interactor activator) => isIdle ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !isIdle) return;
            activationState = ActivationState.Charging;
            var zone = holdoutZoneController ?? gameObject.AddComponent<HoldoutZoneController>();
            zone.enabled = true;
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate()
        {
            if (!NetworkServer.active || activationState != ActivationState.Charging) return;
            var zone = holdoutZoneController;
            if (zone && zone.charge >= 1f) { activationState = ActivationState.Charged; onTeleporterChargedGlobal?.Invoke(this); }
        }
    }

    /// <summary>The outline shown on interactables; rendering does nothing, the state is kept.</summary>
    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public Renderer targetRenderer; public float strength = 1f; public HighlightColor highlightColor; public Color CustomColor = Color.white; public bool isOn;
    }

    /// <summary>A player's ping (what it points at).</summary>
    public class PingerController : NetworkBehaviour
    {
        public struct PingInfo
        {
            public bool active; public NetworkIdentity targetNetworkIdentity;
        }
        /// <summary>
        /// The body is empty in this stub, so a ping is neither stored nor shown, unlike the real
        /// controller, which records the ping and displays its indicator.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCurrentPing(PingInfo newPingInfo) { }
    }
}
