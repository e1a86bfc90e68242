/* Stand-in for the game's WearNTear (a built piece's health, lowered by hits and destroying the piece at 0) and
   Destructible (the same for things that aren't built: rocks, stumps...). Health is kept on the ZDO; RPCs are
   delivered on this one machine, so Damage calls RPC_Damage directly. */
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public ZNetView m_nview;
    public Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    /// <summary>Takes the hit's damage, after this piece's resistances, off its health; removes it at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        HitData taken = hit.Clone();
        taken.ApplyResistance(m_damages);
        float health = GetHealth() - taken.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public ZNetView m_nview;
    public bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    /// <summary>Takes the hit's damage, after resistances, off the health; destroys the object at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        HitData taken = hit.Clone();
        taken.ApplyResistance(m_damages);
        float health = GetHealth() - taken.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            m_destroyed = true;
            m_nview.Destroy();
        }
    }
}
