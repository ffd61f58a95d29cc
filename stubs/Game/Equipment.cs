// A stand-in for the host, not the host: a body's equipment slot. Only the members the plug-in calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>The equipment of the body's inventory. Nothing in the stand-in uses it: no equipment acts, so the activation event is never raised.</summary>
    public class EquipmentSlot : NetworkBehaviour
    {
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;

        /// <summary>What the equipment does: none acts in the stand-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;
    }
}
