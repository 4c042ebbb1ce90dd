using System.Numerics;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// What a World is built from. _baseTeams null: every player is its own team; team 0: no team, nobody's ally.
    /// </summary>
    public struct WorldParams
    {
        public int _width, _height;
        public int _maxElbevoPerPlayer, _maxBoxes, _maxItems, _maxProjectiles, _maxVehicles, _maxTicks;
        public ShortVector2[] _playerBasePositions;
        public ShortVector2[] _playerBaseHousePositions;
        public byte _startElbevo;
        public Vector2[] _boxSpawner;
        public byte[,] _heightMap, _visualHeightMap;
        public WeaponSetId _weaponSet;
        public ShortVector2[] _towerPositions;
        public byte[] _towerOwners;
        public byte[] _baseTeams;
        public bool _friendlyFire;
        public bool[] _botBases;
    }
}
