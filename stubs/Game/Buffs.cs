// A stand-in for the host, not the host: buff and elite definitions and their catalog. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum EliteIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white; public bool canStack; public bool isDebuff; public bool isHidden;
        public Sprite iconSprite; public EliteDef eliteDef; public BuffIndex buffIndex = BuffIndex.None;
        public bool isElite => eliteDef != null;
    }

    public class EliteDef : ScriptableObject
    {
        public string modifierToken; public EquipmentDef eliteEquipmentDef; public Color32 color; public float healthBoostCoefficient = 1f; public float damageBoostCoefficient = 1f;
        public EliteIndex eliteIndex = EliteIndex.None;
    }

    /// <summary>All buffs known after the game loads: the game's own and those given to ContentAddition. Index = position.</summary>
    public static class BuffCatalog
    {
        static BuffDef[] s_Defs = Array.Empty<BuffDef>();
        public static int buffCount => s_Defs.Length;
        public static BuffIndex[] eliteBuffIndices { get; private set; } = Array.Empty<BuffIndex>();
        public static BuffIndex[] debuffBuffIndices { get; private set; } = Array.Empty<BuffIndex>();
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < s_Defs.Length ? s_Defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) { for (int i = 0; i < s_Defs.Length; i++) if (s_Defs[i] && s_Defs[i].name == name) return (BuffIndex)i; return BuffIndex.None; }
        internal static void Init(IEnumerable<BuffDef> defs)
        {
            s_Defs = defs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < s_Defs.Length; i++) s_Defs[i].buffIndex = (BuffIndex)i;
            eliteBuffIndices = s_Defs.Where(d => d.isElite).Select(d => d.buffIndex).ToArray();
            debuffBuffIndices = s_Defs.Where(d => d.isDebuff).Select(d => d.buffIndex).ToArray();
        }
    }

    public static class EliteCatalog
    {
        static EliteDef[] s_Defs = Array.Empty<EliteDef>();
        internal static void Init(IEnumerable<EliteDef> defs) { s_Defs = defs.Where(d => d).Distinct().ToArray(); for (int i = 0; i < s_Defs.Length; i++) s_Defs[i].eliteIndex = (EliteIndex)i; }
    }
}
