// A stand-in for the host, not the host: the game's own buffs, items, equipment and elites (plain definitions, no art). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Content
    {
        static T Def<T>(string name) where T : ScriptableObject { var d = ScriptableObject.CreateInstance<T>(); d.name = name; return d; }
        static BuffDef Buff(string name, bool debuff, bool stack, Color color) { var b = Def<BuffDef>(name); b.isDebuff = debuff; b.canStack = stack; b.buffColor = color; return b; }
        static ItemDef Item(string name, ItemTier tier, bool hidden = false) { var i = Def<ItemDef>(name); i.deprecatedTier = tier; i.hidden = hidden; i.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; if (name.StartsWith("Scrap", StringComparison.Ordinal)) i.tags = new[] { ItemTag.Scrap }; return i; }

        public static class Buffs
        {
            public static readonly BuffDef Bleeding = Buff("bdBleeding", true, true, Color.red);
            public static readonly BuffDef SuperBleed = Buff("bdSuperBleed", true, true, Color.red);
            public static readonly BuffDef OnFire = Buff("bdOnFire", true, true, new Color(1f, .5f, 0f));
            public static readonly BuffDef Poisoned = Buff("bdPoisoned", true, true, Color.green);
            public static readonly BuffDef Blight = Buff("bdBlight", true, true, Color.green);
            public static readonly BuffDef Fracture = Buff("bdFracture", true, true, Color.magenta);
            public static readonly BuffDef Slow60 = Buff("bdSlow60", true, false, Color.blue);
            public static readonly BuffDef Cripple = Buff("bdCripple", true, false, Color.blue);
            public static readonly BuffDef Cloak = Buff("bdCloak", false, false, Color.gray);
            public static readonly BuffDef CloakSpeed = Buff("bdCloakSpeed", false, false, Color.gray);
            public static readonly BuffDef HiddenInvincibility = Buff("bdHiddenInvincibility", false, false, Color.white);
            public static readonly BuffDef Immune = Buff("bdImmune", false, false, Color.white);
            public static readonly BuffDef ImmuneToPhysicsForces = Buff("bdImmuneToPhysicsForces", false, false, Color.white);
            public static readonly BuffDef AffixRed = Buff("bdEliteFire", false, false, new Color(1f, .3f, .1f));
            static Buffs() { HiddenInvincibility.isHidden = true; ImmuneToPhysicsForces.isHidden = true; AffixRed.eliteDef = Elites.Fire; }
            internal static IEnumerable<BuffDef> All => new[] { Bleeding, SuperBleed, OnFire, Poisoned, Blight, Fracture, Slow60, Cripple, Cloak, CloakSpeed, HiddenInvincibility, Immune, ImmuneToPhysicsForces, AffixRed };
        }

        public static class Elites
        {
            public static readonly EliteDef Fire = Def<EliteDef>("edFire");
            static Elites() { Fire.modifierToken = "ELITE_MODIFIER_FIRE"; Fire.healthBoostCoefficient = 4f; Fire.damageBoostCoefficient = 2f; }
            internal static IEnumerable<EliteDef> All => new[] { Fire };
        }

        public static class Items
        {
            public static readonly ItemDef BoostHp = Item("BoostHp", ItemTier.NoTier, true);
            public static readonly ItemDef BoostDamage = Item("BoostDamage", ItemTier.NoTier, true);
            public static readonly ItemDef Syringe = Item("Syringe", ItemTier.Tier1);
            public static readonly ItemDef Hoof = Item("Hoof", ItemTier.Tier1);
            public static readonly ItemDef BleedOnHit = Item("BleedOnHit", ItemTier.Tier1);
            public static readonly ItemDef Missile = Item("Missile", ItemTier.Tier2);
            public static readonly ItemDef ChainLightning = Item("ChainLightning", ItemTier.Tier2);
            public static readonly ItemDef SlowOnHit = Item("SlowOnHit", ItemTier.Tier2);
            public static readonly ItemDef ExplodeOnDeath = Item("ExplodeOnDeath", ItemTier.Tier2);
            public static readonly ItemDef Dagger = Item("Dagger", ItemTier.Tier2);
            public static readonly ItemDef Behemoth = Item("Behemoth", ItemTier.Tier3);
            public static readonly ItemDef BounceNearby = Item("BounceNearby", ItemTier.Tier3);
            public static readonly ItemDef Knurl = Item("Knurl", ItemTier.Boss);
            public static readonly ItemDef ScrapWhite = Item("ScrapWhite", ItemTier.Tier1);
            public static readonly ItemDef ScrapGreen = Item("ScrapGreen", ItemTier.Tier2);
            public static readonly ItemDef ScrapRed = Item("ScrapRed", ItemTier.Tier3);
            public static readonly ItemDef ScrapYellow = Item("ScrapYellow", ItemTier.Boss);
            internal static IEnumerable<ItemDef> All => new[] { BoostHp, BoostDamage, Syringe, Hoof, BleedOnHit, Missile, ChainLightning, SlowOnHit, ExplodeOnDeath, Dagger, Behemoth, BounceNearby, Knurl, ScrapWhite, ScrapGreen, ScrapRed, ScrapYellow };
        }

        public static class Equipment
        {
            public static readonly EquipmentDef AffixRed = Def<EquipmentDef>("EliteFireEquipment");
            public static readonly EquipmentDef Fruit = Def<EquipmentDef>("Fruit");
            static Equipment() { AffixRed.passiveBuffDef = Buffs.AffixRed; AffixRed.canDrop = false; Elites.Fire.eliteEquipmentDef = AffixRed; Fruit.cooldown = 45f; }
            internal static IEnumerable<EquipmentDef> All => new[] { AffixRed, Fruit };
        }
    }
}
