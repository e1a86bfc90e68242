/* Stand-in for the game's SEMan (a character's running status effects: added from ObjectDB by name hash or from an
   effect, each a copy; updated each physics frame; removed when their time is up), StatusEffect (name, icon, time to
   live, elapsed time), SE_Stats (the stat changes an effect carries: regeneration multipliers, armour, speed, carry
   weight, stamina up front) and SE_Rested (the comfort level of a place, counted from the comfort pieces around). */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>Adds a copy of ObjectDB's effect with that name hash (or renews the running one).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab == null ? null : AddStatusEffect(prefab, resetTime, itemLevel, skillLevel);
    }

    /// <summary>Adds a copy of the effect (or renews the running one of that name).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>
    /// The quiet flag is ignored in this stub, so the effect's stop message is still shown. In the
    /// game, quiet clears the stop message before Stop is called.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.Stop();
        m_statusEffects.Clear();
    }

    /// <summary>Advances every effect by dt and drops those whose time is up.</summary>
    public void Update(float dt)
    {
        m_removeStatusEffects.Clear();
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_removeStatusEffects.Add(effect);
        }
        foreach (StatusEffect effect in m_removeStatusEffects)
        {
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }

    /// <summary>Lets every running effect change an attack the character makes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyArmorMods(ref armor);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    /// <summary>Multiplies a movement speed factor by 1 + each effect's speed modifier.</summary>
    public void ApplySpeedModifiers(ref float factor)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(ref factor);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.OnDamaged(hit, attacker);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    public float m_time;
    public Character m_character;
    public int m_nameHash;

    /// <summary>The stable hash of the effect's (prefab) name, by which effects are found.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy that keeps the prefab's name (so its hash).</summary>
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        copy.m_time = 0f;
        copy.m_character = null;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null)
            character.Message(m_startMessageType, Localization.instance != null ? Localization.instance.Localize(m_startMessage) : m_startMessage);
    }

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null)
            m_character.Message(m_stopMessageType, Localization.instance != null ? Localization.instance.Localize(m_stopMessage) : m_stopMessage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetDuration() => m_time;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(ref float speed) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_staminaUpFront;
    public float m_healthUpFront;
    public float m_addArmor;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only the health up front is given here. m_staminaUpFront still appears in the tooltip,
        // but this stub never adds it, unlike the game, where Setup also adds that stamina to a
        // player.
        if (m_healthUpFront > 0f && character != null) character.Heal(m_healthUpFront, false);
    }

    /// <summary>The effect's tooltip with a line for each stat it changes.</summary>
    public override string GetTooltipString()
    {
        string text = m_tooltip.Length > 0 ? m_tooltip + "\n" : "";
        if (m_healthRegenMultiplier != 1f) text += $"$se_healthregen: <color=orange>{Percent(m_healthRegenMultiplier - 1f)}</color>\n";
        if (m_staminaRegenMultiplier != 1f) text += $"$se_staminaregen: <color=orange>{Percent(m_staminaRegenMultiplier - 1f)}</color>\n";
        if (m_staminaUpFront > 0f) text += $"$se_stamina: <color=orange>+{m_staminaUpFront:0}</color>\n";
        if (m_addArmor != 0f) text += $"$item_armor: <color=orange>{Signed(m_addArmor)}</color>\n";
        if (m_addMaxCarryWeight != 0f) text += $"$se_max_carryweight: <color=orange>{Signed(m_addMaxCarryWeight)}</color>\n";
        if (m_speedModifier != 0f) text += $"$item_movement_modifier: <color=orange>{Percent(m_speedModifier)}</color>\n";
        if (m_damageModifier != 1f) text += $"$se_damage: <color=orange>{Percent(m_damageModifier - 1f)}</color>\n";
        return text;
    }

    private static string Percent(float v) => (v >= 0f ? "+" : "") + Mathf.RoundToInt(v * 100f) + "%";
    private static string Signed(float v) => (v >= 0f ? "+" : "") + v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyArmorMods(ref float armor) => armor += m_addArmor;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifySpeed(ref float speed) => speed *= 1f + m_speedModifier;
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_damageModifier != 1f) hitData.m_damage.Modify(m_damageModifier);
    }
}

public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public const float c_ComfortRadius = 10f;

    /// <summary>1, plus 1 in a shelter, plus the comfort of the pieces within 10 m (the best one of each comfort group).</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, c_ComfortRadius, pieces);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (Piece piece in pieces)
        {
            if (piece == null || piece.m_comfort <= 0) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) comfort += piece.m_comfort;
            else if (!best.TryGetValue(piece.m_comfortGroup, out int have) || piece.m_comfort > have) best[piece.m_comfortGroup] = piece.m_comfort;
        }
        foreach (int value in best.Values) comfort += value;
        return comfort;
    }
}
