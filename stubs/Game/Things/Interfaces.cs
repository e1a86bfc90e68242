/* Stand-in for the game's Hoverable, Interactable and IDestructible interfaces: what a thing under the crosshair
   shows, what pressing use on it does, and what takes damage. Only the members the mod and the stand-ins call. */

/// <summary>Something that shows a name and a hover text when looked at.</summary>
public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use or hand an item to.</summary>
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something that takes damage from a hit.</summary>
public partial interface IDestructible
{
    void Damage(HitData hit);
}
