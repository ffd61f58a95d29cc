// A stand-in for the host, not the host: the game's own buffs, items, equipment and elites (plain definitions, no art). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Content
    {
        static T Def<T>(string name) where T : ScriptableObject { var d = ScriptableObject.CreateInstance<T>(); d.name = name; return d; }
        static BuffDef Buff(string name, bool debuff, bool stack) { var b = Def<BuffDef>(name); b.isDebuff = debuff; b.canStack = stack; return b; }
        /// <summary>
        /// Only scrap gets a tag in this stub. The game's items also carry tags such as Damage or
        /// Utility, so code that filters items by tag finds fewer matches here.
        /// </summary>
        static ItemDef Item(string name, ItemTier tier, bool hidden = false) { var i = Def<ItemDef>(name); i.deprecatedTier = tier; i.hidden = hidden; i.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; if (name.StartsWith("Scrap", StringComparison.Ordinal)) i.tags = new[] { ItemTag.Scrap }; return i; }

        public static class Buffs
        {
            // Debuffs that stack, debuffs that do not, and the rest.
            public static readonly BuffDef Bleeding = Buff("bdBleeding", true, true), SuperBleed = Buff("bdSuperBleed", true, true), OnFire = Buff("bdOnFire", true, true),
                Poisoned = Buff("bdPoisoned", true, true), Blight = Buff("bdBlight", true, true), Fracture = Buff("bdFracture", true, true);
            public static readonly BuffDef Slow60 = Buff("bdSlow60", true, false), Cripple = Buff("bdCripple", true, false);
            public static readonly BuffDef Cloak = Buff("bdCloak", false, false), HiddenInvincibility = Buff("bdHiddenInvincibility", false, false), Immune = Buff("bdImmune", false, false),
                ImmuneToPhysicsForces = Buff("bdImmuneToPhysicsForces", false, false), AffixRed = Buff("bdEliteFire", false, false);
            static Buffs() { AffixRed.eliteDef = Elites.Fire; }
            internal static IEnumerable<BuffDef> All => new[] { Bleeding, SuperBleed, OnFire, Poisoned, Blight, Fracture, Slow60, Cripple, Cloak, HiddenInvincibility, Immune, ImmuneToPhysicsForces, AffixRed };
        }

        public static class Elites
        {
            public static readonly EliteDef Fire = Def<EliteDef>("edFire");
        }

        public static class Items
        {
            public static readonly ItemDef BoostHp = Item("BoostHp", ItemTier.NoTier, true);
            public static readonly ItemDef BoostDamage = Item("BoostDamage", ItemTier.NoTier, true);
            public static readonly ItemDef BleedOnHit = Item("BleedOnHit", ItemTier.Tier1);
            public static readonly ItemDef Missile = Item("Missile", ItemTier.Tier2);
            public static readonly ItemDef ChainLightning = Item("ChainLightning", ItemTier.Tier2);
            public static readonly ItemDef SlowOnHit = Item("SlowOnHit", ItemTier.Tier2);
            public static readonly ItemDef ExplodeOnDeath = Item("ExplodeOnDeath", ItemTier.Tier2);
            public static readonly ItemDef Dagger = Item("Dagger", ItemTier.Tier2);
            public static readonly ItemDef Behemoth = Item("Behemoth", ItemTier.Tier3);
            public static readonly ItemDef BounceNearby = Item("BounceNearby", ItemTier.Tier3);
            public static readonly ItemDef ScrapWhite = Item("ScrapWhite", ItemTier.Tier1);
            public static readonly ItemDef ScrapGreen = Item("ScrapGreen", ItemTier.Tier2);
            public static readonly ItemDef ScrapRed = Item("ScrapRed", ItemTier.Tier3);
            public static readonly ItemDef ScrapYellow = Item("ScrapYellow", ItemTier.Boss);
            internal static IEnumerable<ItemDef> All => new[] { BoostHp, BoostDamage, BleedOnHit, Missile, ChainLightning, SlowOnHit, ExplodeOnDeath, Dagger, Behemoth, BounceNearby, ScrapWhite, ScrapGreen, ScrapRed, ScrapYellow };
        }

        public static class Equipment
        {
            public static readonly EquipmentDef AffixRed = Def<EquipmentDef>("EliteFireEquipment");
            public static readonly EquipmentDef Fruit = Def<EquipmentDef>("Fruit");
            static Equipment() { AffixRed.passiveBuffDef = Buffs.AffixRed; AffixRed.canDrop = false; }
            internal static IEnumerable<EquipmentDef> All => new[] { AffixRed, Fruit };
        }
    }
}
