/* Stand-in for Jotunn's PieceManager: keeps the custom pieces that mods add and puts each into ZNetScene and into its
   piece table (the table of the tool item named by PieceConfig.PieceTable, e.g. the Hammer's m_buildPieces), with
   its crafting station and requirements looked up by name, at once when ZNetScene is awake and again whenever the
   vanilla prefabs become available. */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;

        static PieceManager() { EngineLoop.OnReset += () => _instance = null; }

        public static PieceManager Instance => _instance ??= new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Logger.LogError($"Custom piece {customPiece} has no prefab or no Piece; it is not added.");
                return false;
            }
            if (Pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning($"Custom piece {customPiece} was already added.");
                return false;
            }
            Pieces.Add(customPiece);
            if (ZNetScene.instance != null && !PrefabManager.Raising) Register();
            return true;
        }

        /// <summary>Puts the pieces not yet in the live ZNetScene into it and their piece tables, and fills station and
        /// requirements.</summary>
        internal void Register()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (CustomPiece custom in Pieces)
            {
                if (custom.RegisteredIn == scene) continue;
                custom.RegisteredIn = scene;
                PrefabManager.AddToZNetScene(custom.PiecePrefab);
                custom.Piece.m_craftingStation = PrefabManager.GetCraftingStation(custom.Config.CraftingStation);
                custom.Piece.m_resources = Configs.RequirementConfig.GetRequirements(custom.Config.Requirements);
                PieceTable table = GetPieceTable(custom.PieceTable);
                if (table == null)
                    Logger.LogWarning($"Piece table {custom.PieceTable} not found; {custom} can't be built.");
                else if (!table.m_pieces.Contains(custom.PiecePrefab))
                    table.m_pieces.Add(custom.PiecePrefab);
            }
        }

        /// <summary>The piece table of the tool item with that name, or the table itself with that name.</summary>
        private static PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null && item.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }
    }
}
