/* Stand-ins for small game classes the mod only checks for or reads: Ship (a boat, as a type), Fish (a fish item's
   component, as a type) and CookingStation (what a cooking station turns into what). */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour { }

public partial class Fish : MonoBehaviour { }

public partial class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
