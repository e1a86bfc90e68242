/* Stand-in for the game's Tameable: taming progress (time left, last feeding) lives in the ZDO as in the game.
   Every 3 s (from its own Update, as the game's InvokeRepeating) TamingUpdate takes 3 s off the time left while the
   creature is fed and calm, and tames it at zero. Eating (MonsterAI's m_onConsumedItem) resets the feeding time.
   Interacting with a tame pets it; a saddle item put on a tame makes its saddle appear. */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingUpdateInterval = 3f;
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public string m_tameText = "$hud_tamelove";
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;

    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public float m_lastPetTime;
    public float m_tamingTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>(true);
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        SetSaddle(HaveSaddle());
    }

    /// <summary>Runs TamingUpdate every m_tamingUpdateInterval seconds.</summary>
    public void Update()
    {
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer < m_tamingUpdateInterval) return;
        m_tamingTimer -= m_tamingUpdateInterval;
        TamingUpdate();
    }

    /// <summary>Fed and calm, the creature comes 3 s closer to tame; at zero time left it is tamed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry() || m_monsterAI == null || m_monsterAI.IsAlerted()) return;
        m_monsterAI.SetDespawnInDay(false);
        m_monsterAI.SetEventCreature(false);
        DecreaseRemainingTime(m_tamingUpdateInterval);
        if (GetRemainingTime() <= 0f) Tame();
        else m_sootheEffect.Create(transform.position, transform.rotation);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    /// <summary>Hungry once m_fedDuration seconds have passed since the last feeding (a never-fed creature is hungry).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        var fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer() => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);

    /// <summary>The creature ate (the item, or null when fed by hand): the feeding time starts again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (IsHungry()) m_sootheEffect.Create(transform.position, Quaternion.identity);
        ResetFeedingTimer();
    }

    public float GetRemainingTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time));
    }

    /// <summary>Taming progress, 0 to 100.</summary>
    public int GetTameness() => (int)(100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)));

    /// <summary>Makes the creature tame and tells a player within 30 m.</summary>
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || m_monsterAI == null) return;
        m_monsterAI.MakeTame();
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player player = Player.m_localPlayer;
        if (player != null && Vector3.Distance(player.transform.position, transform.position) <= 30f)
            player.Message(MessageHud.MessageType.Center, Localize(m_character.m_name + " $hud_tamedone"));
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        if (IsTamed())
            return text + Localize(" ( $hud_tame, " + GetStatusString() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        int tameness = GetTameness();
        return text + (tameness <= 0
            ? Localize(" ( $hud_wild, " + GetStatusString() + " )")
            : Localize(" ( $hud_tameness  " + tameness + "%, " + GetStatusString() + " )"));
    }

    public string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        if (IsHungry()) return "$hud_tamehungry";
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    /// <summary>The name given to a tame, else the creature's own.</summary>
    public string GetHoverName()
    {
        string own = m_character != null ? Localize(m_character.m_name) : name;
        if (!IsTamed()) return own;
        string given = GetText();
        return given.Length > 0 ? given : own;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);
    }

    /// <summary>Petting a tame (once a second); nothing for a wild one or a held key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || hold || !IsTamed()) return false;
        if (Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + Localize(m_tameText));
        return true;
    }

    /// <summary>A saddle item on a tame that has a saddle slot: it is put on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || !IsTamed()
            || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + Localize("$hud_saddle_already"));
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + Localize("$hud_saddle_ready"));
        return true;
    }

    public void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC("SetSaddle", true);
    }

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

    /// <summary>Shows or hides the saddle object.</summary>
    public void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }
}
