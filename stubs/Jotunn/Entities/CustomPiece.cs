/* Stand-in for Jotunn's CustomPiece: a copy of a vanilla piece prefab (found in ZNetScene) under a new name, kept
   inactive in Jotunn's prefab container, with the PieceConfig's name, description, category, station, requirements
   and piece table. */
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Logger.LogError($"CustomPiece {name}: {baseName} has no Piece.");
                return;
            }
            Config = pieceConfig ?? new PieceConfig();
            Config.Apply(PiecePrefab);
            PieceTable = Config.PieceTable;
        }

        public GameObject PiecePrefab { get; set; }
        public Piece Piece { get; set; }
        /// <summary>The name of the piece table the piece is built from, e.g. "Hammer".</summary>
        public string PieceTable { get; set; }
        internal PieceConfig Config { get; }
        /// <summary>The ZNetScene the piece was last put into.</summary>
        internal ZNetScene RegisteredIn;

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : base.ToString();
    }
}
