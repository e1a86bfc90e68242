/* Stand-in for Jotunn's PieceConfig: the name and description tokens of a custom piece, the piece table it is built
   from (by the tool's item name, e.g. "Hammer", or the table's own name), its category, crafting station and
   requirements. */
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Writes name, description and category into the prefab's Piece.</summary>
        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (!string.IsNullOrEmpty(Category))
            {
                if (Enum.TryParse(Category.Replace(" ", ""), true, out Piece.PieceCategory category)) piece.m_category = category;
                else Logger.LogWarning($"Piece category {Category} doesn't exist; {prefab.name} keeps its category.");
            }
        }
    }
}
