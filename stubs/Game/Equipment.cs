// A stand-in for the host, not the host: a body's equipment slot (activation, stock, cooldown). Only the members the plug-in calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Uses the equipment of the body's inventory: ExecuteIfReady spends a charge when the equipment acts, then it recharges.</summary>
    public class EquipmentSlot : NetworkBehaviour
    {
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;
        public int stock = 1; public float cooldownTimer;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
        public int maxStock => equipmentIndex == EquipmentIndex.None ? 0 : 1;

        public bool ExecuteIfReady()
        {
            if (!NetworkServer.active || equipmentIndex == EquipmentIndex.None || stock <= 0) return false;
            var index = equipmentIndex; var def = EquipmentCatalog.GetEquipmentDef(index);
            if (!PerformEquipmentAction(def)) return false;
            stock--; if (cooldownTimer <= 0f) cooldownTimer = def ? def.cooldown : 0f;
            onServerEquipmentActivated?.Invoke(this, index);
            return true;
        }

        /// <summary>What the equipment does (the few the stand-in knows); false when it does nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            if (!equipmentDef) return false;
            var body = characterBody;
            if (equipmentDef == RoR2Content.Equipment.Fruit) { if (body && body.healthComponent) body.healthComponent.HealFraction(.5f, default); return true; }
            return !equipmentDef.passiveBuffDef;
        }

        void FixedUpdate()
        {
            if (stock >= maxStock) { cooldownTimer = 0f; stock = Math.Min(stock, Math.Max(maxStock, stock)); return; }
            cooldownTimer -= Time.fixedDeltaTime;
            if (cooldownTimer <= 0f) { stock++; var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex); cooldownTimer = stock < maxStock && def ? def.cooldown : 0f; }
        }
    }
}
