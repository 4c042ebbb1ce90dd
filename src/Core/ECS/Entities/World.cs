/*
 * Holds the simulation state of one match tick and its bookkeeping. The constructor lays out
 * bases, starting hellmets and towers from WorldParams; spawns get prediction ids, and the id
 * providers must call AssignPendingIds after spawns and RemoveDespawned after queued despawns,
 * both of which rebuild each base's slot table. Terrain queries turn the byte height map into
 * world heights, normals and a steepness test. CopyFrom turns an existing world into a deep copy
 * at a chosen tick, and TryGetMatchResult with BuildScores reads the end of the match.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// The whole simulation state of one tick. Entity arrays are compact: live entities are
    /// [0, count). Spawns are appended with _id 0 and despawns queued by prediction id; the id
    /// provider settles both (AssignPendingIds, RemoveDespawned). The height maps are shared
    /// between copies.
    /// </summary>
    public sealed partial class World
    {
        /// <summary>
        /// Height map bytes times this give world height: a byte of 16 is 2 units.
        /// </summary>
        public const float HeightScale = 0.125f;
        // A cell is too steep to walk when its corners differ by more than this (world units).
        public const float MaxCellRelief = 0.75f;

        /// <summary>
        /// _tick is -1 only while the constructor spawns, then 0 onward; _spawnSequence feeds
        /// NextPredictionId and is reset to 0 by the constructor after its own spawns.
        /// </summary>
        public int _tick, _width, _height, _maxTicks, _maxElbevoPerPlayer;
        public byte[,] _heightMap, _visualHeightMap;
        public WeaponSetId _weaponSet;
        public bool _friendlyFire;
        public Vector2[] _boxSpawner;
        public int _boxSpawnTimer;
        public ushort _spawnSequence;
        /// <summary>
        /// The last id handed out per category; AssignIds steps on from it.
        /// </summary>
        public byte _nextHellmetId, _nextBoxId, _nextItemId, _nextProjectileId, _nextVehicleId;

        /// <summary>
        /// Each array has a fixed capacity set in the constructor; the count beside it marks the
        /// live prefix.
        /// </summary>
        public BaseState[] _bases; public int _baseCount;
        public ElbeVotate[] _elbevo; public int _hellmetCount;
        public BoxState[] _boxes; public int _boxCount;
        public ItemState[] _items; public int _itemCount;
        public ProjectileState[] _projectiles; public int _projectileCount;
        public VehicleState[] _vehicles; public int _vehicleCount;
        public TowerState[] _towers; public int _towerCount;

        // Events of this tick only.
        public List<HitScanEvent> _hitScanEvents = new List<HitScanEvent>();
        public List<MeleeEvent> _meleeEvents = new List<MeleeEvent>();
        public List<PredictionId> _despawns = new List<PredictionId>();

        public World(WorldParams p)
        {
            _width = p._width;
            _height = p._height;
            _heightMap = p._heightMap;
            // Without a separate visual height map the simulation map serves as both.
            _visualHeightMap = p._visualHeightMap ?? p._heightMap;
            _maxTicks = p._maxTicks;
            _maxElbevoPerPlayer = p._maxElbevoPerPlayer;
            _weaponSet = p._weaponSet;
            _friendlyFire = p._friendlyFire;
            _boxSpawner = p._boxSpawner ?? Array.Empty<Vector2>();
            _tick = -1; // spawns made here get prediction ids of tick -1

            // Capacities come from the params: one base per player base position,
            // maxElbevoPerPlayer hellmets per player, one tower per tower position.
            // _playerBaseHousePositions and _towerOwners are indexed alongside and need at least
            // as many entries.
            int players = p._playerBasePositions?.Length ?? 0;
            _bases = new BaseState[players];
            _elbevo = new ElbeVotate[players * p._maxElbevoPerPlayer];
            _boxes = new BoxState[p._maxBoxes];
            _items = new ItemState[p._maxItems];
            _projectiles = new ProjectileState[p._maxProjectiles];
            _vehicles = new VehicleState[p._maxVehicles];
            _towers = new TowerState[p._towerPositions?.Length ?? 0];

            for (int i = 0; i < players; i++)
            {
                // Base ids are index plus one, which SpawnHellmet relies on when it reads
                // _bases[baseId - 1]. A base without a team entry gets its own id as team, so all
                // bases are opponents by default.
                _bases[_baseCount++] = new BaseState
                {
                    _id = (byte)(i + 1),
                    _predictionId = NextPredictionId(),
                    _constructionSurface = p._playerBasePositions[i],
                    _baseHousePosition = p._playerBaseHousePositions[i],
                    _baseHealth = BaseState.MaxHealth,
                    _team = p._baseTeams != null && i < p._baseTeams.Length ? p._baseTeams[i] : (byte)(i + 1),
                    _isBot = p._botBases != null && i < p._botBases.Length && p._botBases[i],
                    _activeHellmetIndex = -1,
                    _hellmetIds = new byte[p._maxElbevoPerPlayer]
                };
                // Starting hellmets fill slots from 0 upward, capped by the per-player maximum.
                for (int s = 0; s < p._startElbevo && s < p._maxElbevoPerPlayer; s++)
                    SpawnHellmet((byte)(i + 1), (byte)s, false);
            }
            for (int i = 0; i < _towers.Length; i++)
            {
                var pos = p._towerPositions[i];
                // Towers stand on the terrain height at their grid position and get their ids at
                // once.
                _towers[_towerCount++] = new TowerState
                {
                    _id = (byte)(i + 1), _predictionId = NextPredictionId(), _ownerId = p._towerOwners[i],
                    _position = new Vector3(pos._x, GetMapHeight(pos._x, pos._y), pos._y)
                };
            }
            // Gives the starting hellmets their ids and builds the slot tables before the tick
            // becomes 0 and the spawn sequence restarts.
            AssignPendingIds();
            _tick = 0;
            _spawnSequence = 0;
        }

        /// <summary>
        /// Pairing the tick with a running sequence keeps two spawns in one tick apart.
        /// </summary>
        public PredictionId NextPredictionId() => new PredictionId(_tick, _spawnSequence++);

        /// <summary>
        /// Appends a hellmet (unconfirmed, _id 0) to a base's slot, standing on its construction surface.
        /// </summary>
        public bool SpawnHellmet(byte baseId, byte slot, bool isSuper)
        {
            // The capacity check covers all bases together, not one base's share.
            if (_hellmetCount >= _elbevo.Length) return false;
            var surface = _bases[baseId - 1]._constructionSurface;
            // Slots form a grid two wide with 1.5 spacing around the surface point: slot 0 at
            // (-0.75, -0.75), slot 1 at (+0.75, -0.75), slot 2 at (-0.75, +0.75), slot 3 at
            // (+0.75, +0.75), slot 4 a row further at z +2.25.
            float x = surface._x + (slot % 2) * 1.5f - 0.75f, z = surface._y + (slot / 2) * 1.5f - 0.75f;
            // _id stays 0 until AssignPendingIds; until then GetHellmetById cannot find it and its
            // slot reads empty.
            _elbevo[_hellmetCount++] = new ElbeVotate
            {
                _predictionId = NextPredictionId(), _baseId = baseId, _slot = slot, _health = 100, _isSuper = isSuper,
                _weaponType = WeaponType.Pistole, _ammo = 30, _isGrounded = true,
                _position = new Vector3(x, GetMapHeight(x, z), z)
            };
            return true;
        }

        public bool GetBaseById(byte id, out BaseState s)
        {
            // On a miss the out value is default and the result false.
            int i = IndexOf(_bases, _baseCount, id);
            s = i >= 0 ? _bases[i] : default;
            return i >= 0;
        }

        public bool GetHellmetById(byte id, out ElbeVotate s)
        {
            int i = IndexOf(_elbevo, _hellmetCount, id);
            s = i >= 0 ? _elbevo[i] : default;
            return i >= 0;
        }

        /// <summary>Index of the confirmed entity with this id, -1 if there is none.</summary>
        public static int IndexOf<T>(T[] entities, int count, byte id) where T : struct, IEntity
        {
            // Id 0 marks an unconfirmed entity, so it never matches.
            if (id == 0) return -1;
            for (int i = 0; i < count; i++)
                if (entities[i]._id == id) return i;
            return -1;
        }

        // ---- terrain ----

        /// <summary>
        /// World height at a grid position, on the triangles of the terrain mesh (clamped at the edges).
        /// </summary>
        public float GetMapHeight(float gridX, float gridZ)
        {
            // The cell is clamped so x+1 and z+1 stay inside the map and the fraction is clamped
            // to [0, 1], so points outside the map take the edge height; the map must be at least
            // 2 by 2.
            int x = Math.Clamp((int)gridX, 0, _width - 2);
            int z = Math.Clamp((int)gridZ, 0, _height - 2);
            float lx = Math.Clamp(gridX - x, 0f, 1f), lz = Math.Clamp(gridZ - z, 0f, 1f);
            float h00 = _heightMap[x, z], h10 = _heightMap[x + 1, z], h01 = _heightMap[x, z + 1], h11 = _heightMap[x + 1, z + 1];
            float h;
            // Each cell is split into two triangles along the diagonal whose ends differ less.
            // Example: h00 0, h10 8, h01 8, h11 16 compares 0 with 16, so the split runs from
            // (1,0) to (0,1); at lx 0.5, lz 0.25 the point is in the lower triangle and h = 0 +
            // 8·0.5 + 8·0.25 = 6, world height 0.75.
            if (Math.Abs(h10 - h01) <= Math.Abs(h00 - h11))
                h = lx + lz <= 1 ? h00 + (h10 - h00) * lx + (h01 - h00) * lz : h11 + (h01 - h11) * (1 - lx) + (h10 - h11) * (1 - lz);
            else if (lz >= lx)
                h = h00 + (h11 - h01) * lx + (h01 - h00) * lz;
            else
                h = h00 + (h10 - h00) * lx + (h11 - h10) * lz;
            return h * HeightScale;
        }

        /// <summary>Y-up surface normal from central differences.</summary>
        public Vector3 GetNormal(float gridX, float gridZ)
        {
            // Differences span one grid unit, half a unit each side, so the slope is world units
            // per grid unit.
            float dx = GetMapHeight(gridX + 0.5f, gridZ) - GetMapHeight(gridX - 0.5f, gridZ);
            float dz = GetMapHeight(gridX, gridZ + 0.5f) - GetMapHeight(gridX, gridZ - 0.5f);
            return Vector3.Normalize(new Vector3(-dx, 1f, -dz));
        }

        public bool GetIsTooSteep(int cellX, int cellZ)
        {
            int x = Math.Clamp(cellX, 0, _width - 2), z = Math.Clamp(cellZ, 0, _height - 2);
            int a = _heightMap[x, z], b = _heightMap[x + 1, z], c = _heightMap[x, z + 1], d = _heightMap[x + 1, z + 1];
            // Relief is the spread of the four corners in world units: a spread of 6 bytes (0.75)
            // still walks, 7 bytes (0.875) is too steep.
            return (Math.Max(Math.Max(a, b), Math.Max(c, d)) - Math.Min(Math.Min(a, b), Math.Min(c, d))) * HeightScale > MaxCellRelief;
        }

        // ---- spawn and despawn bookkeeping (for the id providers) ----

        /// <summary>Gives every unconfirmed entity the next free id of its category.</summary>
        public void AssignPendingIds()
        {
            // Bases and towers are not in this list; they get their ids when created.
            AssignIds(_elbevo, _hellmetCount, ref _nextHellmetId);
            AssignIds(_boxes, _boxCount, ref _nextBoxId);
            AssignIds(_items, _itemCount, ref _nextItemId);
            AssignIds(_projectiles, _projectileCount, ref _nextProjectileId);
            AssignIds(_vehicles, _vehicleCount, ref _nextVehicleId);
            // The slot tables store ids, so they are rebuilt once the new ids exist.
            RefreshHellmetSlots();
        }

        /// <summary>Removes the queued despawns, keeping the arrays compact and in order.</summary>
        public void RemoveDespawned()
        {
            foreach (var pid in _despawns)
            {
                // Each prediction id removes at most one entity: the categories are tried in order
                // and the first match ends the search. Bases and towers are never removed here.
                if (Remove(_elbevo, ref _hellmetCount, pid) || Remove(_boxes, ref _boxCount, pid) || Remove(_items, ref _itemCount, pid)
                    || Remove(_projectiles, ref _projectileCount, pid)) continue;
                Remove(_vehicles, ref _vehicleCount, pid);
            }
            _despawns.Clear();
            RefreshHellmetSlots();
        }

        private static void AssignIds<T>(T[] entities, int count, ref byte next) where T : struct, IEntity
        {
            for (int i = 0; i < count; i++)
            {
                if (entities[i]._id != 0) continue;
                // Ids roll on (skipping 0 and live ids), so a freed id is not reused at once.
                do { next = (byte)(next == byte.MaxValue ? 1 : next + 1); } while (IndexOf(entities, count, next) >= 0);
                entities[i]._id = next;
            }
        }

        private static bool Remove<T>(T[] entities, ref int count, PredictionId pid) where T : struct, IEntity
        {
            for (int i = 0; i < count; i++)
            {
                if (entities[i]._predictionId != pid) continue;
                // Shifting the tail left keeps order, and the freed last slot is cleared to
                // default.
                Array.Copy(entities, i + 1, entities, i, count - i - 1);
                entities[--count] = default;
                return true;
            }
            return false;
        }

        private void RefreshHellmetSlots()
        {
            // Only hellmets with health above 0 fill a slot. The active index keeps its slot while
            // that slot is filled, else moves to the first filled slot, or -1 when none is.
            for (int b = 0; b < _baseCount; b++)
            {
                Array.Clear(_bases[b]._hellmetIds, 0, _bases[b]._hellmetIds.Length);
                for (int i = 0; i < _hellmetCount; i++)
                    if (_elbevo[i]._baseId == _bases[b]._id && _elbevo[i]._health > 0) _bases[b]._hellmetIds[_elbevo[i]._slot] = _elbevo[i]._id;
                ref var active = ref _bases[b]._activeHellmetIndex;
                if (active >= 0 && _bases[b]._hellmetIds[active] != 0) continue;
                active = (sbyte)Array.FindIndex(_bases[b]._hellmetIds, id => id != 0);
            }
        }

        // ---- copies, result, scores ----

        /// <summary>
        /// Makes this world a deep copy of source at the given tick. The height maps stay shared.
        /// </summary>
        public void CopyFrom(World source, int tick)
        {
            // Settings and counters are taken over as plain values; the height maps and box
            // spawner array stay shared references.
            _width = source._width; _height = source._height; _maxTicks = source._maxTicks;
            _maxElbevoPerPlayer = source._maxElbevoPerPlayer;
            _heightMap = source._heightMap; _visualHeightMap = source._visualHeightMap;
            _weaponSet = source._weaponSet; _friendlyFire = source._friendlyFire; _boxSpawner = source._boxSpawner;
            _boxSpawnTimer = source._boxSpawnTimer; _spawnSequence = source._spawnSequence;
            _nextHellmetId = source._nextHellmetId; _nextBoxId = source._nextBoxId; _nextItemId = source._nextItemId;
            _nextProjectileId = source._nextProjectileId; _nextVehicleId = source._nextVehicleId;

            // Copy reuses this world's arrays when lengths match, so a recycled world copies
            // without allocating.
            _bases = Copy(source._bases, _bases); _baseCount = source._baseCount;
            // Each base gets its own slot array; sharing it would tie the copies together.
            for (int i = 0; i < _bases.Length; i++) _bases[i]._hellmetIds = (byte[])source._bases[i]._hellmetIds.Clone();
            _elbevo = Copy(source._elbevo, _elbevo); _hellmetCount = source._hellmetCount;
            _boxes = Copy(source._boxes, _boxes); _boxCount = source._boxCount;
            _items = Copy(source._items, _items); _itemCount = source._itemCount;
            _projectiles = Copy(source._projectiles, _projectiles); _projectileCount = source._projectileCount;
            _vehicles = Copy(source._vehicles, _vehicles); _vehicleCount = source._vehicleCount;
            _towers = Copy(source._towers, _towers); _towerCount = source._towerCount;
            // Event lists are refilled, not shared.
            _hitScanEvents.Clear(); _hitScanEvents.AddRange(source._hitScanEvents);
            _meleeEvents.Clear(); _meleeEvents.AddRange(source._meleeEvents);
            _despawns.Clear(); _despawns.AddRange(source._despawns);
            // The tick comes from the argument, not from source.
            _tick = tick;
        }

        private static T[] Copy<T>(T[] source, T[] target)
        {
            // A null source gives null; a target of another length is replaced by a new array.
            if (source == null) return null;
            if (target == null || target.Length != source.Length) target = new T[source.Length];
            Array.Copy(source, target, source.Length);
            return target;
        }

        /// <summary>
        /// The match is over when one team is left (LastSurvivor), nobody is (MutualElimination,
        /// a draw), there are no players (NoPlayers) or the tick limit is reached (TimeUp: most
        /// kills wins, a tie is a draw). Winner 0 means a draw.
        /// </summary>
        public bool TryGetMatchResult(out byte winnerId, out EndGameReason reason)
        {
            winnerId = 0;
            reason = EndGameReason.None;
            // A world with no bases ends at once.
            if (_baseCount == 0)
            {
                reason = EndGameReason.NoPlayers;
                return true;
            }

            int alive = 0, firstAlive = -1;
            bool oneTeam = true;
            // Team 0 counts as no team: a live team-0 base after the first live base breaks
            // oneTeam, as does any team differing from the first's.
            for (int i = 0; i < _baseCount; i++)
            {
                if (_bases[i]._isOut) continue;
                alive++;
                if (firstAlive < 0) firstAlive = i;
                else if (_bases[i]._team == 0 || _bases[i]._team != _bases[firstAlive]._team) oneTeam = false;
            }
            if (alive == 0)
            {
                reason = EndGameReason.MutualElimination;
                return true;
            }
            // With a single base the match never ends by LastSurvivor.
            if (oneTeam && _baseCount > 1)
            {
                winnerId = _bases[firstAlive]._id;
                reason = EndGameReason.LastSurvivor;
                return true;
            }
            if (_tick < _maxTicks) return false;

            reason = EndGameReason.TimeUp;
            // Bases already out are counted too. Kills 3, 5, 5 pick base 1, then base 2, then
            // reset to 0 on the tie; kills 5, 5, 7 reset to 0 and then pick base 3.
            int best = -1;
            for (int i = 0; i < _baseCount; i++)
            {
                if (_bases[i]._kills > best) { best = _bases[i]._kills; winnerId = _bases[i]._id; }
                else if (_bases[i]._kills == best) winnerId = 0; // Gleichstand bei den Abschuessen
            }
            return true;
        }

        public PlayerScore[] BuildScores()
        {
            // One score per base in array order, out bases included.
            var scores = new PlayerScore[_baseCount];
            for (int i = 0; i < _baseCount; i++)
                scores[i] = new PlayerScore { _baseId = _bases[i]._id, _kills = _bases[i]._kills, _deaths = _bases[i]._deaths };
            return scores;
        }
    }
}
