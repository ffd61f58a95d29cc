// A stand-in for the host, not the host: items, equipment, inventories and their catalogs. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the host's item data. ItemCatalog and EquipmentCatalog number their defs by
    /// position when Init runs. PickupCatalog.Init builds one pickup for each item and then for
    /// each equipment from those lists, so it must run after both. Inventory keeps permanent and
    /// channeled counts, whose sum is the effective count, and records the order in which items
    /// were first acquired. A drop travels as a PickupDropletController, which becomes a
    /// GenericPickupController at the next physics step, and that controller grants the item or
    /// swaps the equipment when a body interacts with it.
    /// </summary>
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    /// <summary>
    /// This stub lists only these tiers, while the real enum has more, including the void tiers.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    public enum ItemTag { Scrap }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None; public ItemTier deprecatedTier = ItemTier.NoTier;
        public string nameToken;
        public bool hidden; public ItemTag[] tags = Array.Empty<ItemTag>();
        public ItemTier tier => deprecatedTier;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None; public string nameToken;
        public float cooldown; public bool canDrop = true; public bool isLunar; public BuffDef passiveBuffDef;
    }

    public static class ItemCatalog
    {
        static ItemDef[] s_Defs = Array.Empty<ItemDef>();
        public static ItemDef[] allItemDefs => s_Defs;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < s_Defs.Length ? s_Defs[(int)index] : null;
        internal static IEnumerable<ItemIndex> ByTier(ItemTier tier) => s_Defs.Where(d => d && d.tier == tier && !d.hidden).Select(d => d.itemIndex);
        internal static void Init(IEnumerable<ItemDef> defs) { s_Defs = defs.Where(d => d).Distinct().ToArray(); for (int i = 0; i < s_Defs.Length; i++) s_Defs[i].itemIndex = (ItemIndex)i; }
    }

    public static class EquipmentCatalog
    {
        static EquipmentDef[] s_Defs = Array.Empty<EquipmentDef>();
        public static EquipmentDef[] equipmentDefs => s_Defs;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < s_Defs.Length ? s_Defs[(int)index] : null;
        internal static void Init(IEnumerable<EquipmentDef> defs) { s_Defs = defs.Where(d => d).Distinct().ToArray(); for (int i = 0; i < s_Defs.Length; i++) s_Defs[i].equipmentIndex = (EquipmentIndex)i; }
    }

    /// <summary>Item stacks of a master: permanent stacks, channeled (temporary) stacks, the order they came in, and the equipment held.</summary>
    public class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        readonly Dictionary<ItemIndex, int> channeled = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        EquipmentIndex equipment = EquipmentIndex.None;

        static int Get(Dictionary<ItemIndex, int> d, ItemIndex i) => d.TryGetValue(i, out var n) ? n : 0;
        void Change(Dictionary<ItemIndex, int> d, ItemIndex index, int delta)
        {
            if (index == ItemIndex.None || delta == 0) return;
            int before = GetItemCountEffective(index);
            int now = Math.Max(0, Get(d, index) + delta);
            if (now == 0) d.Remove(index); else d[index] = now;
            int after = GetItemCountEffective(index);
            if (before == 0 && after > 0 && !itemAcquisitionOrder.Contains(index)) itemAcquisitionOrder.Add(index);
            if (after == 0) itemAcquisitionOrder.Remove(index);
            Changed();
        }
        void Changed() { var m = GetComponent<CharacterMaster>(); if (m) m.OnInventoryChanged(); }

        public void GiveItem(ItemIndex index, int count = 1) => Change(permanent, index, count);
        public void GiveItem(ItemDef def, int count = 1) { if (def) GiveItem(def.itemIndex, count); }
        public void GiveItemPermanent(ItemIndex index, int count = 1) => Change(permanent, index, count);
        public void GiveItemPermanent(ItemDef def, int count = 1) { if (def) GiveItemPermanent(def.itemIndex, count); }
        public void GiveItemChanneled(ItemIndex index, int count = 1) => Change(channeled, index, count);
        public void RemoveItemChanneled(ItemIndex index, int count = 1) => Change(channeled, index, -Math.Min(count, Get(channeled, index)));
        public int GetItemCountPermanent(ItemIndex index) => Get(permanent, index);
        public int GetItemCountChanneled(ItemIndex index) => Get(channeled, index);
        public int GetItemCountEffective(ItemIndex index) => Get(permanent, index) + Get(channeled, index);
        public int GetItemCountEffective(ItemDef def) => def ? GetItemCountEffective(def.itemIndex) : 0;
        public void CopyItemsFrom(Inventory other)
        {
            if (!other) return;
            permanent.Clear(); channeled.Clear(); itemAcquisitionOrder.Clear();
            foreach (var kv in other.permanent) permanent[kv.Key] = kv.Value;
            foreach (var kv in other.channeled) channeled[kv.Key] = kv.Value;
            itemAcquisitionOrder.AddRange(other.itemAcquisitionOrder);
            Changed();
        }
        public void CopyEquipmentFrom(Inventory other) { if (other) SetEquipmentIndex(other.equipment); }
        public EquipmentIndex currentEquipmentIndex => equipment;
        public void SetEquipmentIndex(EquipmentIndex index) { if (equipment == index) return; equipment = index; Changed(); }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);
        public bool Equals(PickupIndex o) => value == o.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => pickupDef?.internalName ?? "PickupIndex.none";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex = PickupIndex.none; public string internalName; public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None; public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static class PickupCatalog
    {
        static PickupDef[] s_Defs = Array.Empty<PickupDef>();
        public static int pickupCount => s_Defs.Length;
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < s_Defs.Length ? s_Defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex item) { foreach (var d in s_Defs) if (item != ItemIndex.None && d.itemIndex == item) return d.pickupIndex; return PickupIndex.none; }
        public static PickupIndex FindPickupIndex(EquipmentIndex equipment) { foreach (var d in s_Defs) if (equipment != EquipmentIndex.None && d.equipmentIndex == equipment) return d.pickupIndex; return PickupIndex.none; }
        internal static void Init()
        {
            var list = new List<PickupDef>();
            foreach (var item in ItemCatalog.allItemDefs)
                list.Add(new PickupDef { pickupIndex = new PickupIndex(list.Count), internalName = "ItemIndex." + item.name, nameToken = item.nameToken, itemIndex = item.itemIndex });
            foreach (var eq in EquipmentCatalog.equipmentDefs)
                list.Add(new PickupDef { pickupIndex = new PickupIndex(list.Count), internalName = "EquipmentIndex." + eq.name, nameToken = eq.nameToken, equipmentIndex = eq.equipmentIndex });
            s_Defs = list.ToArray();
        }
    }

    /// <summary>A pickup as it travels from a drop to the one who takes it.</summary>
    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public bool isValid => pickupIndex.isValid;
        public bool Equals(UniquePickup o) => pickupIndex == o.pickupIndex;
        public override bool Equals(object o) => o is UniquePickup u && Equals(u);
        public override int GetHashCode() => pickupIndex.GetHashCode();
    }

    /// <summary>A pickup lying in the world; a body that interacts with it is granted its item or equipment.</summary>
    public class GenericPickupController : NetworkBehaviour, IInteractable
    {
        public struct CreatePickupInfo
        {
            public Vector3 position; public Quaternion rotation; public UniquePickup pickup; public ChestBehavior chest; public bool duplicated; public bool recycled;
        }
        public static event Action<CharacterBody, UniquePickup> onPickupConsumed;
        public UniquePickup pickup; public ChestBehavior chestGeneratedFrom; public bool Recycled; public bool Duplicated; public bool consumed;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position; go.transform.rotation = createPickupInfo.rotation;
            var controller = go.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup; controller.chestGeneratedFrom = createPickupInfo.chest;
            controller.Duplicated = createPickupInfo.duplicated; controller.Recycled = createPickupInfo.recycled;
            StandInNet.Spawn(go);
            return controller;
        }

        /// <summary>Gives the pickup to the body's inventory (or equipment slot), raises onPickupConsumed and removes the pickup.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AttemptGrant(CharacterBody body)
        {
            if (!NetworkServer.active || consumed || !body) return;
            var inventory = body.inventory; var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (!inventory || def == null) return;
            if (def.itemIndex != ItemIndex.None) inventory.GiveItemPermanent(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                var old = inventory.currentEquipmentIndex;
                inventory.SetEquipmentIndex(def.equipmentIndex);
                if (old != EquipmentIndex.None) CreatePickup(new CreatePickupInfo { position = transform.position, rotation = transform.rotation, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(old)) });
            }
            else return;
            consumed = true;
            onPickupConsumed?.Invoke(body, pickup);
            Destroy(gameObject);
        }
        public string GetContextString(Interactor activator) => Language.GetString(PickupCatalog.GetPickupDef(pickup.pickupIndex)?.nameToken ?? "");
        public Interactability GetInteractability(Interactor activator) => consumed ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) { if (activator) AttemptGrant(activator.GetComponent<CharacterBody>()); }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
    }

    /// <summary>A pickup in flight. It lands at the next physics step and becomes a GenericPickupController there.</summary>
    public class PickupDropletController : NetworkBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo; public bool alive = true;

        public static GameObject CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isDuplicated = false, bool isRecycled = false)
            => CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, rotation = Quaternion.identity, duplicated = isDuplicated, recycled = isRecycled }, position, velocity);
        public static GameObject CreatePickupDroplet(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.createPickupInfo = info;
            StandInNet.Spawn(go);
            return go;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnEnable() { }
        void FixedUpdate() { if (NetworkServer.active && alive) CreatePickup(); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void CreatePickup()
        {
            alive = false;
            var info = createPickupInfo; info.position = new Vector3(transform.position.x, Math.Max(0f, transform.position.y), transform.position.z);
            GenericPickupController.CreatePickup(info);
            Destroy(gameObject);
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        /// <summary>
        /// This stub always returns the empty group, whatever the item, unlike the real rule set,
        /// which returns the display rules configured for that item.
        /// </summary>
        public DisplayRuleGroup GetItemDisplayRuleGroup(ItemIndex index) => DisplayRuleGroup.empty;
    }
    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; public static readonly DisplayRuleGroup empty = new DisplayRuleGroup { rules = Array.Empty<ItemDisplayRule>() }; }
    public enum ItemDisplayRuleType { ParentedPrefab }
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType; public GameObject followerPrefab; public UnityEngine.AddressableAssets.AssetReferenceGameObject followerPrefabAddress; public string childName;
        public Vector3 localAngles; public Vector3 localScale;
    }
}
