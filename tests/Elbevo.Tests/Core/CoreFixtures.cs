/*
 * Builds worlds for the core tests. UseShippedMaps points the map catalog at the maps folder
 * beside the test binaries, and the map-based tests call it before building "Prototype". FlatWorld
 * builds a small World directly from WorldParams, with no map file, so rule tests can place
 * entities by hand.
 */
using System;
using System.IO;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;

namespace Elbevo.Tests.Core
{
    internal static class CoreFixtures
    {
        /// <summary>Points the catalog at the maps shipped next to the built program.</summary>
        public static void UseShippedMaps() =>
            MapCatalog.UseSource(new DirectoryMapSource(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "maps")));

        /// <summary>A flat 24 x 24 world, bases in a row along x.</summary>
        public static World FlatWorld(int players, byte startElbevo = 2, byte[] teams = null, bool friendlyFire = true, bool[] bots = null)
        {
            // One base and one house per player. The base for player index i sits at x = 4 + 8i, z
            // = 8, and its house sits at the same x with z = 4. For three players that gives x =
            // 4, 12 and 20.
            var bases = new ShortVector2[players];
            var houses = new ShortVector2[players];
            for (int i = 0; i < players; i++)
            {
                bases[i] = new ShortVector2((short)(4 + 8 * i), 8);
                houses[i] = new ShortVector2((short)(4 + 8 * i), 4);
            }
            // A new byte array is all zeros, so the terrain is flat. The same array serves as both
            // the gameplay and the visual height map.
            var heights = new byte[24, 24];
            // The teams and bots arrays are passed on unchanged, null included. Every world gets
            // one box spawner at (12, 16) and no towers.
            return new World(new WorldParams
            {
                _width = 24, _height = 24, _maxElbevoPerPlayer = 4, _maxBoxes = 20, _maxItems = 50, _maxProjectiles = 20,
                _maxVehicles = 10, _maxTicks = 1000, _playerBasePositions = bases, _playerBaseHousePositions = houses,
                _startElbevo = startElbevo, _boxSpawner = new[] { new Vector2(12, 16) }, _heightMap = heights, _visualHeightMap = heights,
                _towerPositions = Array.Empty<ShortVector2>(), _towerOwners = Array.Empty<byte>(), _baseTeams = teams,
                _friendlyFire = friendlyFire, _botBases = bots
            });
        }
    }
}
