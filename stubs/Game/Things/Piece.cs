/* Stand-in for the game's Piece (something built: name, icon, cost, category, comfort, and the player who placed
   it, kept on its ZDO) with Piece.Requirement (one material of a cost), and for PieceTable (what a building tool
   builds), CraftingStation (a workbench or forge, by name) and PrivateArea (a ward that keeps out other players). */
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7,
        Max = 8, All = 100
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    /// <summary>Every piece in the world.</summary>
    public static List<Piece> s_allPieces = new List<Piece>();

    private static readonly int CreatorKey = "creator".GetStableHashCode();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    private long m_creator;

    static Piece() { EngineLoop.OnReset += () => s_allPieces.Clear(); }

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(CreatorKey, 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    /// <summary>Records the player who placed the piece (on its ZDO too).</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(CreatorKey, uid);
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetLong(CreatorKey, m_creator);
        return m_creator;
    }

    /// <summary>Placed by a player: it has a creator.</summary>
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>Adds every piece whose position lies within radius of p.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    /// <summary>One material of a cost: which item, how many for the first level, how many per level above it,
    /// and whether it is given back when the piece or item is taken apart.</summary>
    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount at a quality level: m_amount for level 1, m_amountPerLevel per level above it.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

/// <summary>The pieces a building tool builds.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A crafting station (workbench, forge...), known by its name token.</summary>
public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

/// <summary>A ward: inside its radius, only its builder and the players it permits have access.</summary>
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    static PrivateArea() { EngineLoop.OnReset += () => m_allAreas.Clear(); }

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabledByDefault;

    /// <summary>Whether the player is the ward's builder or permitted by it.</summary>
    public bool HaveAccess(long playerID) => m_piece != null && m_piece.GetCreator() == playerID || m_permitted.Contains(playerID);

    /// <summary>Whether the local player has access at the point: true unless an enabled ward covering it
    /// (its radius plus the given one) keeps them out.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.HaveAccess(player))
                return false;
        return true;
    }
}
