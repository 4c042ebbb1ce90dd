using System.Collections.Generic;
using Elbevo.Core.Networking.Types.Types;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Singleton-Container fuer die Daten der laufenden Partie.
    /// </summary>
    public class MatchData : MonoBehaviour
    {
        /// <summary>
        /// The public setter allows Instance to be overwritten or cleared from outside.
        /// </summary>
        public static MatchData Instance { get; set; }
        
        /// <summary>
        /// The first instance wins. Every later one destroys its whole GameObject, not just this
        /// component.
        /// </summary>
        public void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        /// <summary>
        /// Indexed by BaseId minus 1, so BaseId 1 is entry 0. Null until someone sets it.
        /// </summary>
        public List<PlayerData> PlayerData { get; set; }

        // Farben pro Slot.
        public Color[] colors = new[] { Color.red, Color.blue, Color.green, Color.yellow };

        /// <summary>
        /// BaseId des LOKALEN Spielers.
        /// </summary>
        public byte LocalBaseId { get; set; }

        /// <summary>
        /// Gehoeren beide Spieler zu demselben Team (PlayerData.Team)? Dieselbe BaseId gilt immer
        /// als verbuendet; ein Spieler ohne Team (0) ist mit keinem anderen verbuendet.
        /// </summary>
        public bool IsAlly(byte baseIdA, byte baseIdB)
        {
            // Checked before the team lookup, so a player counts as allied with themselves even
            // without a team or PlayerData.
            if (baseIdA == baseIdB) return true;
            if (!TryGetTeam(baseIdA, out byte teamA) || !TryGetTeam(baseIdB, out byte teamB))
                return false;
            return teamA == teamB;
        }

        private bool TryGetTeam(byte baseId, out byte team)
        {
            team = 0;
            // BaseId 0 and ids beyond the list count as "no team". A list of 4 accepts ids 1 to 4.
            if (PlayerData == null || baseId < 1 || baseId > PlayerData.Count)
                return false;
            team = PlayerData[baseId - 1].Team;
            // Team 0 returns false, so two unassigned players are never allies, even though both
            // teams are 0.
            return team != 0; // unzugewiesen -> wie Free-For-All
        }
    }
}
