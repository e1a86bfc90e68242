/* Stand-in for the game's Container (a chest, or any object holding an inventory kept on its ZDO) and for Vagon
   (the cart, only as the type a container may belong to). The inventory is saved to the ZDO's items entry as base64
   text whenever it changes, and read back when that entry changes. */
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    /// <summary>The ZNetView whose ZDO holds the items, when it isn't this object's own (a pouch on a creature).</summary>
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;

    private bool m_inUse;
    private bool m_loading;
    private byte[] m_lastBytes;
    private string m_lastText;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_wagon = GetComponentInParent<Vagon>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Update()
    {
        // Someone else wrote the items entry (or the pouch code did): read it again.
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (!ReferenceEquals(zdo.GetByteArray(ZDOVars.s_items, null), m_lastBytes) || zdo.GetString(ZDOVars.s_items, "") != m_lastText) Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    /// <summary>Writes the inventory to the ZDO as base64 text; a byte form there is left as it is.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetBase64());
        m_lastBytes = zdo.GetByteArray(ZDOVars.s_items, null);
        m_lastText = zdo.GetString(ZDOVars.s_items, "");
    }

    /// <summary>Reads the inventory from the ZDO: the base64 text form first, the byte form otherwise.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        ZDO zdo = m_nview.GetZDO();
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        string text = zdo.GetString(ZDOVars.s_items, "");
        m_lastBytes = bytes;
        m_lastText = text;
        ZPackage pkg = text.Length > 0 ? new ZPackage(text) : bytes != null && bytes.Length > 0 ? new ZPackage(bytes) : null;
        m_loading = true;
        try
        {
            if (pkg != null) m_inventory.Load(pkg);
            else m_inventory.RemoveAll();
        }
        finally
        {
            m_loading = false;
        }
    }

    /// <summary>Public chests open for anyone; a private one only for the player who built it.</summary>
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public string GetHoverText()
    {
        string state = m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + state + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    /// <summary>Opens the container in the inventory screen, when the user may open it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Stand-in for the game's cart: only the type a container may sit on.</summary>
public partial class Vagon : MonoBehaviour { }
