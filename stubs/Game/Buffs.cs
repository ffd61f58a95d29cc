// A stand-in for the host, not the host: buff and elite definitions and their catalog. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white; public bool canStack; public bool isDebuff; public bool isHidden;
        public Sprite iconSprite; public EliteDef eliteDef; public BuffIndex buffIndex = BuffIndex.None;
        public bool isElite => eliteDef != null;
    }

    public class EliteDef : ScriptableObject
    {
        public string modifierToken; public EquipmentDef eliteEquipmentDef; public float healthBoostCoefficient; public float damageBoostCoefficient;
    }

    /// <summary>All buffs known after the game loads: the game's own and those given to ContentAddition. Index = position.</summary>
    public static class BuffCatalog
    {
        static BuffDef[] s_Defs = Array.Empty<BuffDef>();
        public static int buffCount => s_Defs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < s_Defs.Length ? s_Defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) { for (int i = 0; i < s_Defs.Length; i++) if (s_Defs[i] && s_Defs[i].name == name) return (BuffIndex)i; return BuffIndex.None; }
        internal static void Init(IEnumerable<BuffDef> defs)
        {
            s_Defs = defs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < s_Defs.Length; i++) s_Defs[i].buffIndex = (BuffIndex)i;
        }
    }
}
