// A stand-in for the host, not the host: interaction (interactor, interactables, purchases, costs) and the world's interactables. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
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
        public float maxInteractionDistance = 1f; public float interactableCooldown;
        public event Action<Interactor, IInteractable, GameObject> onInteraction;
        public GameObject lastInteracted { get; private set; }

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
        public void AttemptInteraction(GameObject interactableObject) { if (NetworkServer.active) PerformInteraction(interactableObject); }

        /// <summary>Begins the interaction on every available interactable of the object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformInteraction(GameObject interactableObject)
        {
            if (!interactableObject || interactableCooldown > 0f) return;
            bool any = false;
            foreach (var interactable in interactableObject.GetComponents<Component>().OfType<IInteractable>().ToArray())
            {
                if (interactable.GetInteractability(this) != Interactability.Available) continue;
                interactable.OnInteractionBegin(this);
                onInteraction?.Invoke(this, interactable, interactableObject);
                GlobalEventManager.RaiseInteraction(this, interactable, interactableObject);
                any = true;
            }
            if (any) { lastInteracted = interactableObject; interactableCooldown = .25f; }
        }
        void FixedUpdate() { if (interactableCooldown > 0f) interactableCooldown = Math.Max(0f, interactableCooldown - Time.fixedDeltaTime); }
    }

    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery, LunarItemOrEquipment, BossItem, ArtifactShellKillerItem, TreasureCacheItem, TreasureCacheVoidItem, VoidCoin, SoulCost, Count }

    /// <summary>How a cost is checked and paid (money, health, items of a tier, equipment).</summary>
    public class CostTypeDef
    {
        public struct TakenItemStack { public ItemIndex itemIndex; public int count; }
        public class PayCostContext
        {
            public Interactor activator; public CharacterBody activatorBody; public CharacterMaster activatorMaster; public GameObject purchasedObject;
            public PurchaseInteraction purchaseInteraction; public int cost; public CostTypeDef costTypeDef; public Xoroshiro128Plus rng; public ItemIndex avoidedItemIndex = ItemIndex.None;
        }
        public class PayCostResults
        {
            public List<ItemIndex> itemsTaken = new List<ItemIndex>(); public List<TakenItemStack> itemStacksTaken = new List<TakenItemStack>(); public List<EquipmentIndex> equipmentTaken = new List<EquipmentIndex>();
        }
        public CostTypeIndex index; public ItemTier itemTier = ItemTier.NoTier; public string costStringFormatToken = "";

        public bool IsAffordable(int cost, Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var master = body ? body.master : null; var inv = master ? master.inventory : null;
            switch (index)
            {
                case CostTypeIndex.None: return true;
                case CostTypeIndex.Money: return master && master.money >= (uint)Math.Max(0, cost);
                case CostTypeIndex.PercentHealth: return body && body.healthComponent && body.healthComponent.health / Math.Max(1f, body.healthComponent.fullHealth) * 100f > cost;
                case CostTypeIndex.Equipment: return inv && inv.currentEquipmentIndex != EquipmentIndex.None;
                case CostTypeIndex.WhiteItem: case CostTypeIndex.GreenItem: case CostTypeIndex.RedItem: case CostTypeIndex.BossItem:
                    return inv && inv.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i)?.tier == itemTier && ItemCatalog.GetItemDef(i).canRemove).Sum(inv.GetItemCountPermanent) >= cost;
                default: return true;
            }
        }
        public PayCostResults PayCost(PayCostContext context)
        {
            var results = new PayCostResults();
            var master = context.activatorMaster; var inv = master ? master.inventory : null; var body = context.activatorBody;
            switch (index)
            {
                case CostTypeIndex.Money: if (master) master.money -= Math.Min(master.money, (uint)Math.Max(0, context.cost)); break;
                case CostTypeIndex.PercentHealth:
                    if (body && body.healthComponent) body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullCombinedHealth * context.cost / 100f, position = body.corePosition, procCoefficient = 0f, damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.BypassBlock });
                    break;
                case CostTypeIndex.Equipment:
                    if (inv && inv.currentEquipmentIndex != EquipmentIndex.None) { results.equipmentTaken.Add(inv.currentEquipmentIndex); inv.SetEquipmentIndex(EquipmentIndex.None); }
                    break;
                case CostTypeIndex.WhiteItem: case CostTypeIndex.GreenItem: case CostTypeIndex.RedItem: case CostTypeIndex.BossItem:
                    if (!inv) break;
                    int left = context.cost;
                    // Scrap first, then the others in acquisition order.
                    var candidates = inv.itemAcquisitionOrder.Where(i => { var d = ItemCatalog.GetItemDef(i); return d && d.tier == itemTier && d.canRemove && i != context.avoidedItemIndex; })
                        .OrderBy(i => ItemCatalog.GetItemDef(i).ContainsTag(ItemTag.Scrap) ? 0 : 1).ToList();
                    foreach (var item in candidates)
                    {
                        if (left <= 0) break;
                        int take = Math.Min(left, inv.GetItemCountPermanent(item)); if (take <= 0) continue;
                        inv.RemoveItemPermanent(item, take); left -= take;
                        for (int k = 0; k < take; k++) results.itemsTaken.Add(item);
                        results.itemStacksTaken.Add(new TakenItemStack { itemIndex = item, count = take });
                    }
                    break;
            }
            return results;
        }
    }

    public static class CostTypeCatalog
    {
        static readonly CostTypeDef[] s_Defs = Enumerable.Range(0, (int)CostTypeIndex.Count).Select(i => new CostTypeDef
        {
            index = (CostTypeIndex)i, costStringFormatToken = "COST_" + ((CostTypeIndex)i).ToString().ToUpperInvariant() + "_FORMAT",
            itemTier = (CostTypeIndex)i switch { CostTypeIndex.WhiteItem => ItemTier.Tier1, CostTypeIndex.GreenItem => ItemTier.Tier2, CostTypeIndex.RedItem => ItemTier.Tier3, CostTypeIndex.BossItem => ItemTier.Boss, _ => ItemTier.NoTier },
        }).ToArray();
        public static CostTypeDef GetCostTypeDef(CostTypeIndex index) => index >= 0 && index < CostTypeIndex.Count ? s_Defs[(int)index] : null;
    }

    /// <summary>Anything bought: checks and pays its cost, raises onPurchaseGlobalServer, then its own onPurchase listeners (chest, shrine, shop, ...).</summary>
    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        [Serializable] public class PurchaseEvent : UnityEvent<Interactor> { }
        static readonly List<PurchaseInteraction> s_Instances = new List<PurchaseInteraction>();
        public static readonly ReadOnlyCollection<PurchaseInteraction> readOnlyInstancesList = new ReadOnlyCollection<PurchaseInteraction>(s_Instances);
        public static event Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> onPurchaseGlobalServer;
        public static event Action<PurchaseInteraction, Interactor> onItemSpentOnPurchase;

        public string displayNameToken = ""; public string contextToken = ""; public CostTypeIndex costType; public int cost; public bool available = true;
        public bool automaticallyScaleCostWithDifficulty; public bool requireUnlockable; public UnlockableDef requiredUnlockable; public bool ignoreSpherecastForInteractability;
        public bool isShrine; public bool setUnavailableOnTeleporterActivated; public GameObject lockGameObject;
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public int purchaseCount { get; private set; }

        public string NetworkdisplayNameToken { get => displayNameToken; set => displayNameToken = value; }
        public string NetworkcontextToken { get => contextToken; set => contextToken = value; }
        public int Networkcost { get => cost; set => cost = value; }
        public bool Networkavailable { get => available; set => available = value; }
        public CostTypeDef costTypeDef => CostTypeCatalog.GetCostTypeDef(costType);

        public void SetAvailable(bool newAvailable) => Networkavailable = newAvailable;
        public bool CanBeAffordedByInteractor(Interactor activator) => costTypeDef?.IsAffordable(cost, activator) ?? true;
        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator)
        {
            if (!available || lockGameObject) return Interactability.Disabled;
            if (requireUnlockable && requiredUnlockable)
            {
                var body = activator ? activator.GetComponent<CharacterBody>() : null;
                var user = body && body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
                if (!user || !user.HasUnlockable(requiredUnlockable)) return Interactability.Disabled;
            }
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !available || !CanBeAffordedByInteractor(activator)) return;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var context = new CostTypeDef.PayCostContext
            {
                activator = activator, activatorBody = body, activatorMaster = body ? body.master : null, purchasedObject = gameObject, purchaseInteraction = this,
                cost = cost, costTypeDef = costTypeDef, rng = Run.instance ? Run.instance.treasureRng : new Xoroshiro128Plus(0UL),
            };
            var results = costTypeDef != null ? costTypeDef.PayCost(context) : new CostTypeDef.PayCostResults();
            purchaseCount++;
            if (results.itemsTaken.Count > 0) onItemSpentOnPurchase?.Invoke(this, activator);
            onPurchaseGlobalServer?.Invoke(context, results);
            onPurchase.Invoke(activator);
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => ignoreSpherecastForInteractability;
        public bool ShouldShowOnScanner() => available;
        public bool ShouldProximityHighlight() => true;

        void OnEnable() { if (!s_Instances.Contains(this)) s_Instances.Add(this); }
        void OnDisable() { s_Instances.Remove(this); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (NetworkServer.active && automaticallyScaleCostWithDifficulty && Run.instance && costType == CostTypeIndex.Money) Networkcost = Run.instance.GetDifficultyScaledCost(cost);
        }
    }

    /// <summary>Drops its pickup when bought (opened through PurchaseInteraction.onPurchase).</summary>
    public class ChestBehavior : NetworkBehaviour
    {
        public UniquePickup dropPickup = UniquePickup.none; public float tier1Chance = .8f, tier2Chance = .2f, tier3Chance = .01f; public int dropCount = 1;
        public Transform dropTransform; public float dropUpVelocityStrength = 20f; public bool isChestOpened { get; private set; }
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(_ => Open()); }
        public void Roll()
        {
            var run = Run.instance; if (!run) return;
            float total = tier1Chance + tier2Chance + tier3Chance, roll = run.treasureRng.nextNormalizedFloat * total;
            var list = roll < tier1Chance ? run.availableTier1DropList : roll < tier1Chance + tier2Chance ? run.availableTier2DropList : run.availableTier3DropList;
            if (list.Count > 0) dropPickup = new UniquePickup(run.treasureRng.NextElementUniform(list));
        }
        public void Open()
        {
            if (!NetworkServer.active || isChestOpened) return;
            isChestOpened = true;
            if (!dropPickup.isValid) Roll();
            if (!dropPickup.isValid) return;
            var at = dropTransform ? dropTransform.position : transform.position + Vector3.up * 1.5f;
            for (int i = 0; i < Math.Max(1, dropCount); i++)
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = dropPickup, chest = this, rotation = Quaternion.identity }, at, Vector3.up * dropUpVelocityStrength);
        }
    }

    /// <summary>A barrel: opening it gives money and experience once.</summary>
    public class BarrelInteraction : NetworkBehaviour, IInteractable
    {
        public int goldReward = 8; public uint expReward = 2; public string contextToken = "BARREL1_CONTEXT";
        private bool opened;
        public bool Networkopened { get => opened; set => opened = value; }
        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator) => opened ? Interactability.Disabled : Interactability.Available;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || opened) return;
            Networkopened = true;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (body && body.master) body.master.GiveMoney((uint)(Run.instance ? Run.instance.GetDifficultyScaledCost(goldReward) : goldReward));
            if (body && body.teamComponent) TeamManager.instance.GiveTeamExperience(body.teamComponent.teamIndex, expReward);
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => !opened;
        public bool ShouldProximityHighlight() => true;
    }

    /// <summary>A shop terminal (multishop, printer): shows one pickup and drops it when bought.</summary>
    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = UniquePickup.none; public bool hidden; public bool hasBeenPurchased; public Transform dropTransform; public Vector3 dropVelocity = Vector3.up * 10f;
        public ItemTier itemTier = ItemTier.Tier1;
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(_ => { if (!hasBeenPurchased) { SetHasBeenPurchased(true); DropPickup(false); } }); }
        void Start() { if (NetworkServer.active && !pickup.isValid) GenerateNewPickupServer(); }
        public UniquePickup CurrentPickup() => pickup;
        public void SetPickup(UniquePickup newPickup, bool newHidden = false) { pickup = newPickup; hidden = newHidden; }
        public void SetHasBeenPurchased(bool value) => hasBeenPurchased = value;
        public void GenerateNewPickupServer()
        {
            var run = Run.instance; if (!run) return;
            var list = itemTier == ItemTier.Tier3 ? run.availableTier3DropList : itemTier == ItemTier.Tier2 ? run.availableTier2DropList : run.availableTier1DropList;
            if (list.Count > 0) SetPickup(new UniquePickup(run.treasureRng.NextElementUniform(list)));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropPickup(bool isDuplicated)
        {
            if (!NetworkServer.active || !pickup.isValid) return;
            var at = dropTransform ? dropTransform.position : transform.position + Vector3.up * 1.5f;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, rotation = Quaternion.identity, duplicated = isDuplicated }, at, transform.TransformVector(dropVelocity));
        }
    }

    /// <summary>Turns an item into scrap of its tier.</summary>
    public class ScrapperController : NetworkBehaviour
    {
        public static event Action<ItemTier, Interactor> onItemScrapped;
    }

    /// <summary>A drone or turret to buy: summons its master for the buyer.</summary>
    public class SummonMasterBehavior : NetworkBehaviour
    {
        public GameObject masterPrefab; public bool destroyAfterSummoning = true;
        void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) p.onPurchase.AddListener(OpenSummon); }
        public void OpenSummon(Interactor activator) { if (NetworkServer.active) OpenSummonReturnMaster(activator); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster OpenSummonReturnMaster(Interactor activator)
        {
            if (!NetworkServer.active || !masterPrefab) return null;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var master = new MasterSummon { masterPrefab = masterPrefab, position = transform.position + Vector3.up * 2f, rotation = transform.rotation, summonerBodyObject = activator ? activator.gameObject : null, ignoreTeamMemberLimit = true, teamIndexOverride = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player }.Perform();
            if (destroyAfterSummoning) Destroy(gameObject);
            return master;
        }
    }

    /// <summary>Which team an object (a ward, a projectile) acts for.</summary>
    public class TeamFilter : NetworkBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    /// <summary>Heals its team's bodies within its radius every interval.</summary>
    public class HealingWard : NetworkBehaviour
    {
        public float radius = 10f; public float interval = 1f; public float healFraction; public float healPoints;
        public TeamIndex teamIndex => GetComponent<TeamFilter>() ? GetComponent<TeamFilter>().teamIndex : TeamIndex.Player;
        public float Networkradius { get => radius; set => radius = value; }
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
            foreach (var member in TeamComponent.GetTeamMembers(teamIndex).ToArray())
            {
                var body = member ? member.body : null; var health = body ? body.healthComponent : null;
                if (!health || !health.alive || (body.corePosition - transform.position).sqrMagnitude > r2) continue;
                float amount = healPoints + healFraction * health.fullHealth;
                if (amount > 0f) health.Heal(amount, default, true);
            }
        }
    }

    public abstract class ShrineBehavior : NetworkBehaviour
    {
        public int maxPurchaseCount = 1; public float costMultiplierPerPurchase = 2f; public int purchaseCount { get; protected set; }
        protected PurchaseInteraction purchaseInteraction => GetComponent<PurchaseInteraction>();
        protected virtual void Awake() { var p = GetComponent<PurchaseInteraction>(); if (p) { p.isShrine = true; p.onPurchase.AddListener(OnPurchased); } }
        protected abstract void OnPurchased(Interactor activator);
        protected void AfterPurchase(bool countsTowardMax = true)
        {
            var p = purchaseInteraction; if (!p) return;
            if (countsTowardMax) purchaseCount++;
            p.Networkcost = (int)(p.cost * costMultiplierPerPurchase);
            if (purchaseCount >= maxPurchaseCount) p.SetAvailable(false);
        }
    }

    /// <summary>Chance shrine: each purchase succeeds (drops an item) or fails by chance; successes count toward its maximum.</summary>
    public class ShrineChanceBehavior : ShrineBehavior
    {
        public float failureChance = .45f; public float tier1Weight = .8f, tier2Weight = .2f, tier3Weight = .01f; public Transform dropletOrigin;
        private int successfulPurchaseCount;
        public static event Action<bool, Interactor> onShrineChancePurchaseGlobal;
        protected override void Awake() { base.Awake(); maxPurchaseCount = 2; costMultiplierPerPurchase = 1.4f; }
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddShrineStack(Interactor activator)
        {
            if (!NetworkServer.active) return;
            var run = Run.instance; var rng = run ? run.treasureRng : new Xoroshiro128Plus(0UL);
            bool success = rng.nextNormalizedFloat > failureChance;
            if (success && run)
            {
                float total = tier1Weight + tier2Weight + tier3Weight, roll = rng.nextNormalizedFloat * total;
                var list = roll < tier1Weight ? run.availableTier1DropList : roll < tier1Weight + tier2Weight ? run.availableTier2DropList : run.availableTier3DropList;
                if (list.Count > 0) PickupDropletController.CreatePickupDroplet(new UniquePickup(rng.NextElementUniform(list)), (dropletOrigin ? dropletOrigin : transform).position + Vector3.up * 1.5f, Vector3.up * 20f);
                successfulPurchaseCount++;
            }
            var p = purchaseInteraction; if (p) p.Networkcost = (int)(p.cost * costMultiplierPerPurchase);
            purchaseCount++;
            if (successfulPurchaseCount >= maxPurchaseCount && p) p.SetAvailable(false);
            onShrineChancePurchaseGlobal?.Invoke(!success, activator);
        }
    }

    /// <summary>Combat shrine: summons a combat wave; with the director doing nothing here, an empty wave counts as defeated at the next step.</summary>
    public class ShrineCombatBehavior : ShrineBehavior
    {
        public static event Action<ShrineCombatBehavior> onDefeatedServerGlobal;
        public readonly List<CharacterMaster> combatSquad = new List<CharacterMaster>();
        bool waveActive;
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        public void AddShrineStack(Interactor interactor) { if (!NetworkServer.active) return; waveActive = true; AfterPurchase(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !waveActive) return;
            combatSquad.RemoveAll(m => !m || m.IsDeadAndOutOfLivesServer());
            if (combatSquad.Count == 0) { waveActive = false; onDefeatedServerGlobal?.Invoke(this); }
        }
    }

    /// <summary>Healing shrine: each purchase grows its healing ward.</summary>
    public class ShrineHealingBehavior : ShrineBehavior
    {
        public float baseRadius = 8f; public float radiusBonusPerPurchase = 5f; public GameObject wardPrefab; public HealingWard healingWard;
        public static event Action<ShrineHealingBehavior, Interactor> onActivated;
        protected override void Awake() { base.Awake(); maxPurchaseCount = 2; costMultiplierPerPurchase = 2f; }
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        public void AddShrineStack(Interactor activator)
        {
            if (!NetworkServer.active) return;
            if (!healingWard)
            {
                var go = wardPrefab ? Instantiate(wardPrefab, transform.position, transform.rotation) : new GameObject("ShrineHealingWard");
                go.transform.position = transform.position;
                healingWard = go.GetComponent<HealingWard>() ?? go.AddComponent<HealingWard>();
                var filter = go.GetComponent<TeamFilter>() ?? go.AddComponent<TeamFilter>(); filter.teamIndex = TeamIndex.Player;
                healingWard.healFraction = .05f; healingWard.interval = .5f;
            }
            AfterPurchase();
            healingWard.Networkradius = baseRadius + radiusBonusPerPurchase * (purchaseCount - 1);
            onActivated?.Invoke(this, activator);
        }
    }

    /// <summary>Mountain shrine: each purchase adds a boss to the teleporter event.</summary>
    public class ShrineBossBehavior : ShrineBehavior
    {
        protected override void Awake() { base.Awake(); maxPurchaseCount = int.MaxValue; costMultiplierPerPurchase = 1f; }
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        public void AddShrineStack(Interactor interactor) { if (!NetworkServer.active) return; if (TeleporterInteraction.instance) TeleporterInteraction.instance.AddShrineStack(); AfterPurchase(); var p = purchaseInteraction; if (p) p.SetAvailable(false); }
    }

    /// <summary>Blood shrine: pays health for money.</summary>
    public class ShrineBloodBehavior : ShrineBehavior
    {
        public float goldToPaidHpRatio = .5f;
        protected override void Awake() { base.Awake(); maxPurchaseCount = 3; costMultiplierPerPurchase = 1f; }
        protected override void OnPurchased(Interactor activator) => AddShrineStack(activator);
        public void AddShrineStack(Interactor interactor)
        {
            if (!NetworkServer.active) return;
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null; var p = purchaseInteraction;
            if (body && body.master && body.healthComponent && p) body.master.GiveMoney((uint)(body.healthComponent.fullCombinedHealth * p.cost / 100f * goldToPaidHpRatio));
            AfterPurchase();
        }
    }

    /// <summary>Gives the killer's team money and experience when the body dies.</summary>
    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward; public uint expReward;
        void OnEnable() { GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
        void OnDisable() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; }
        void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active || report?.victim == null || report.victim.gameObject != gameObject) return;
            if (report.attackerMaster) report.attackerMaster.GiveMoney(goldReward);
            if (report.attackerTeamIndex != TeamIndex.None) TeamManager.instance.GiveTeamExperience(report.attackerTeamIndex, expReward);
        }
    }

    /// <summary>Charges while a living player stands inside; done at charge 1.</summary>
    public class HoldoutZoneController : NetworkBehaviour
    {
        public float baseRadius = 60f; public float baseChargeDuration = 90f; public float charge; public bool isAnyoneCharging { get; private set; }
        public event Action<HoldoutZoneController> onCharged;
        void FixedUpdate()
        {
            if (!NetworkServer.active || charge >= 1f) return;
            float r2 = baseRadius * baseRadius;
            isAnyoneCharging = PlayerCharacterMasterController.instances.Any(p => p && p.body && p.body.healthComponent && p.body.healthComponent.alive && (p.body.corePosition - transform.position).sqrMagnitude <= r2);
            if (!isAnyoneCharging) return;
            charge = Math.Min(1f, charge + Time.fixedDeltaTime / Math.Max(.01f, baseChargeDuration));
            if (charge >= 1f) onCharged?.Invoke(this);
        }
    }

    /// <summary>The stage's teleporter: interacting starts the charge (a HoldoutZoneController); at full charge it is charged.</summary>
    public class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;
        public ActivationState activationState = ActivationState.Idle; public int shrineBonusStacks; public bool locked;
        public bool isIdle => activationState == ActivationState.Idle;
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
        public void AddShrineStack() => shrineBonusStacks++;
        public string GetContextString(Interactor activator) => Language.GetString(isIdle ? "TELEPORTER_BEGIN_CONTEXT" : "TELEPORTER_END_CONTEXT");
        public Interactability GetInteractability(Interactor activator) => locked ? Interactability.ConditionsNotMet : isIdle || activationState == ActivationState.Charged ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active) return;
            if (isIdle)
            {
                activationState = ActivationState.Charging;
                var zone = holdoutZoneController ?? gameObject.AddComponent<HoldoutZoneController>();
                zone.enabled = true;
                foreach (var p in PurchaseInteraction.readOnlyInstancesList.Where(p => p && p.setUnavailableOnTeleporterActivated).ToArray()) p.SetAvailable(false);
                onTeleporterBeginChargingGlobal?.Invoke(this);
            }
            else if (activationState == ActivationState.Charged) { activationState = ActivationState.Finished; onTeleporterFinishGlobal?.Invoke(this); }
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
        static readonly List<Highlight> s_List = new List<Highlight>();
        public Renderer targetRenderer; public float strength = 1f; public HighlightColor highlightColor; public Color CustomColor = Color.white; public bool isOn;
        void OnEnable() => s_List.Add(this);
        void OnDisable() => s_List.Remove(this);
    }

    /// <summary>A player's ping: what it points at is kept as the current ping.</summary>
    public class PingerController : NetworkBehaviour
    {
        public struct PingInfo
        {
            public bool active; public Vector3 normal; public NetworkIdentity targetNetworkIdentity;
        }
        public PingInfo currentPing;
        public static event Action<PingerController, PingInfo> onPingSet;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCurrentPing(PingInfo newPingInfo) { currentPing = newPingInfo; onPingSet?.Invoke(this, newPingInfo); }
    }
}
