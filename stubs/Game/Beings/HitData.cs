/* Stand-in for the game's HitData class: one hit (damage by type, attacker, point, direction, push), with the
   damage maths the game applies (armour, multiplier, resistances) done plainly on the stored numbers. */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256,
        Spirit = 512, Physical = Blunt | Slash | Pierce | Chop | Pickaxe, Elemental = Fire | Frost | Lightning,
    }

    /// <summary>How a creature takes a damage type: the factor each one applies is in <see cref="DamageModifiers.Factor"/>.</summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost,
            DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal,
        };

        /// <summary>Sets the modifier of every type named in the pair's flags.</summary>
        public void Set(DamageType type, DamageModifier mod)
        {
            if ((type & DamageType.Blunt) != 0) m_blunt = mod;
            if ((type & DamageType.Slash) != 0) m_slash = mod;
            if ((type & DamageType.Pierce) != 0) m_pierce = mod;
            if ((type & DamageType.Chop) != 0) m_chop = mod;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe = mod;
            if ((type & DamageType.Fire) != 0) m_fire = mod;
            if ((type & DamageType.Frost) != 0) m_frost = mod;
            if ((type & DamageType.Lightning) != 0) m_lightning = mod;
            if ((type & DamageType.Poison) != 0) m_poison = mod;
            if ((type & DamageType.Spirit) != 0) m_spirit = mod;
        }

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            // Each pair overwrites the modifiers of the types it names, so a later pair in the
            // list always replaces an earlier one. The game instead keeps the existing modifier
            // unless the new one counts as better.
            foreach (var pair in modifiers) Set(pair.m_type, pair.m_modifier);
        }

        public static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f,
        };
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Multiplies every damage type.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier;
            m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>The damage that hurts a creature (chop and pickaxe hit only trees and rocks).</summary>
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;

        /// <summary>The armour rule: armour under half the damage takes off its value; above that the damage falls off as damage²/(4·armour).</summary>
        public static float ApplyArmor(float dmg, float ac)
        {
            float result = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            if (ac < dmg / 2f) result = dmg - ac;
            return result;
        }

        /// <summary>Spreads the armour over the damage types in proportion to each.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit + m_damage;
            if (total <= 0f) return;
            float factor = ApplyArmor(total, ac) / total;
            m_damage *= factor; m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_chop *= factor; m_pickaxe *= factor;
            m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
        }

        /// <summary>Applies a creature's damage modifiers type by type.</summary>
        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= DamageModifiers.Factor(mods.m_blunt); m_slash *= DamageModifiers.Factor(mods.m_slash);
            m_pierce *= DamageModifiers.Factor(mods.m_pierce); m_chop *= DamageModifiers.Factor(mods.m_chop);
            m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe); m_fire *= DamageModifiers.Factor(mods.m_fire);
            m_frost *= DamageModifiers.Factor(mods.m_frost); m_lightning *= DamageModifiers.Factor(mods.m_lightning);
            m_poison *= DamageModifiers.Factor(mods.m_poison); m_spirit *= DamageModifiers.Factor(mods.m_spirit);
        }

        public override string ToString() =>
            $"damage {m_damage} blunt {m_blunt} slash {m_slash} pierce {m_pierce} chop {m_chop} pickaxe {m_pickaxe} fire {m_fire} frost {m_frost} lightning {m_lightning} poison {m_poison} spirit {m_spirit}";
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public string m_statusEffect = "";
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_healthReturn;
    public Collider m_hitCollider;
    public HitType m_hitType;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales every damage type of the hit.</summary>
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    public void ApplyResistance(DamageModifiers modifiers) => m_damage.ApplyResistance(modifiers);

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>The live character whose ZDO is the attacker, or null.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public override string ToString() => $"hit {m_hitType} by {m_attacker}: {m_damage}";
}
