/*
 * Builds a World for a named map and player count. The map comes from MapCatalog, the towers and
 * per-base arrays are cut down to the players present, and fixed capacities fill the remaining
 * parameters. Both session types call it.
 */
using System;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Builds the simulation world for a map.
    /// </summary>
    public static class WorldFactory
    {
        /// <summary>
        /// <paramref name="baseTeams"/> is null for local play and comes from
        /// the init players' teams in networked play.
        /// </summary>
        public static World Build(string mapName, int players, byte startElbevo, WeaponSetId weaponSet,
            int maxTicks, byte[] baseTeams = null, bool friendlyFire = true, bool[] botBases = null)
        {
            Debug.Log("Should build map: " + mapName);
            // An unknown map name throws ArgumentException instead of producing a world.
            if (!MapCatalog.TryBuild(mapName, out var map))
                throw new ArgumentException($"Unbekannte Karte '{mapName}'.", nameof(mapName));

            // Keeps only towers owned by players 1 to players; with 2 players, owners 0 and 3 are
            // dropped. Tower positions and owners below both come from this one array, so they
            // stay index-aligned.
            var towers = map.Towers.Where(t => t.OwnerId >= 1 && t.OwnerId <= players).ToArray();

            // Width and height are the height map's two dimensions. Spawn points, base houses,
            // teams and bot flags take only the first players entries, or fewer if an array is
            // shorter.
            return new World(new WorldParams
            {
                _width = map.HeightMap.GetLength(0),
                _height = map.HeightMap.GetLength(1),
                _maxElbevoPerPlayer = 4,
                _maxBoxes = 20,
                _maxItems = 50,
                _maxProjectiles = 20,
                _maxVehicles = 10,
                _playerBasePositions = map.SpawnPoints.Take(players).ToArray(),
                _playerBaseHousePositions = map.BaseHouses.Take(players).ToArray(),
                _startElbevo = startElbevo,
                _boxSpawner = map.BoxSpawner,
                _heightMap = map.HeightMap,
                _visualHeightMap = map.VisualHeightMap,
                _maxTicks = maxTicks,
                _weaponSet = weaponSet,
                _towerPositions = towers.Select(t => t.Position).ToArray(),
                _towerOwners = towers.Select(t => t.OwnerId).ToArray(),
                _baseTeams = baseTeams?.Take(players).ToArray(),
                _friendlyFire = friendlyFire,
                _botBases = botBases?.Take(players).ToArray()
            });
        }
    }
}
