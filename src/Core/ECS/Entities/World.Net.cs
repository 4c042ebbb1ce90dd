using System.Numerics;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>What made a predicted world differ from the server's snapshot (the resim log counts them).</summary>
    public enum DivergenceReason { None, EntityCount, Position, Health, Ammo, Weapon, Carry, Base, Box, Item, Projectile, Vehicle }

    // Reconciliation against server snapshots (ReconcileData._world). Spawns are matched by
    // their prediction id, which client and server give alike (NextPredictionId: tick and
    // sequence number), everything else by its place in the compact arrays.
    public sealed partial class World
    {
        private const float PositionTolerance = 0.01f;

        /// <summary>Gives each predicted spawn (_id 0) the id the server gave the same spawn.</summary>
        public void ConfirmPredictedSpawns(ReconcileData d)
        {
            var s = d._world;
            Confirm(_elbevo, _hellmetCount, s._elbevo, s._hellmetCount);
            Confirm(_boxes, _boxCount, s._boxes, s._boxCount);
            Confirm(_items, _itemCount, s._items, s._itemCount);
            Confirm(_projectiles, _projectileCount, s._projectiles, s._projectileCount);
            Confirm(_vehicles, _vehicleCount, s._vehicles, s._vehicleCount);
            RefreshHellmetSlots();
        }

        /// <summary>
        /// Writes what this client does not predict, the other players' hellmets, the boxes they carry
        /// and their build orders (decided by the server on inputs this client never sees), from the snapshot into this frame.
        /// </summary>
        public void ApplyUnpredicted(ReconcileData d, byte localPlayerId)
        {
            var s = d._world;
            for (int i = 0; i < _baseCount && i < s._baseCount; i++)
                if (_bases[i]._id != localPlayerId) _bases[i]._buildOrder = s._bases[i]._buildOrder;
            for (int i = 0; i < s._hellmetCount; i++)
            {
                if (s._elbevo[i]._baseId == localPlayerId) continue;
                int own = IndexOf(_elbevo, _hellmetCount, s._elbevo[i]._id);
                if (own >= 0) _elbevo[own] = s._elbevo[i];
            }
            // The boxes those hellmets carry move with them.
            for (int i = 0; i < s._boxCount; i++)
            {
                int carrier = IndexOf(s._elbevo, s._hellmetCount, s._boxes[i]._hellmetId);
                if (carrier < 0 || s._elbevo[carrier]._baseId == localPlayerId) continue;
                int own = IndexOf(_boxes, _boxCount, s._boxes[i]._id);
                if (own >= 0) _boxes[own] = s._boxes[i];
            }
        }

        /// <summary>Compares this predicted frame with the server's frame of the same tick.</summary>
        public bool IsDifferent(ReconcileData d, out DivergenceReason reason)
        {
            var s = d._world;
            reason = DivergenceReason.EntityCount;
            if (_baseCount != s._baseCount || _hellmetCount != s._hellmetCount || _boxCount != s._boxCount || _itemCount != s._itemCount
                || _projectileCount != s._projectileCount || _vehicleCount != s._vehicleCount) return true;
            for (int i = 0; i < _baseCount; i++)
            {
                BaseState a = _bases[i], b = s._bases[i];
                reason = DivergenceReason.Base;
                if (a._baseHealth != b._baseHealth || a._isOut != b._isOut || a._activeHellmetIndex != b._activeHellmetIndex
                    || a._buildOrder != b._buildOrder || a._kills != b._kills || a._deaths != b._deaths) return true;
            }
            for (int i = 0; i < _hellmetCount; i++)
            {
                ElbeVotate a = _elbevo[i], b = s._elbevo[i];
                if (Differs(ref reason, a._id != b._id || Far(a._position, b._position), DivergenceReason.Position)
                    || Differs(ref reason, a._health != b._health || a._isSuper != b._isSuper, DivergenceReason.Health)
                    || Differs(ref reason, a._ammo != b._ammo, DivergenceReason.Ammo)
                    || Differs(ref reason, a._weaponType != b._weaponType, DivergenceReason.Weapon)
                    || Differs(ref reason, a._carryingBoxId != b._carryingBoxId || a._vehicleId != b._vehicleId, DivergenceReason.Carry))
                    return true;
            }
            for (int i = 0; i < _boxCount; i++)
                if (Differs(ref reason, _boxes[i]._id != s._boxes[i]._id || _boxes[i]._hellmetId != s._boxes[i]._hellmetId
                                        || Far(_boxes[i]._position, s._boxes[i]._position), DivergenceReason.Box)) return true;
            for (int i = 0; i < _itemCount; i++)
                if (Differs(ref reason, _items[i]._id != s._items[i]._id || _items[i]._itemType != s._items[i]._itemType,
                        DivergenceReason.Item)) return true;
            for (int i = 0; i < _projectileCount; i++)
                if (Differs(ref reason, _projectiles[i]._id != s._projectiles[i]._id || Far(_projectiles[i]._position, s._projectiles[i]._position),
                        DivergenceReason.Projectile)) return true;
            for (int i = 0; i < _vehicleCount; i++)
                if (Differs(ref reason, _vehicles[i]._id != s._vehicles[i]._id || _vehicles[i]._health != s._vehicles[i]._health
                                        || Far(_vehicles[i]._position, s._vehicles[i]._position), DivergenceReason.Vehicle)) return true;
            reason = DivergenceReason.None;
            return false;
        }

        /// <summary>Makes this frame the server's frame; the tick and the height maps stay this world's.</summary>
        public void ApplyDeltaSnapshot(ReconcileData d)
        {
            byte[,] heightMap = _heightMap, visualHeightMap = _visualHeightMap;
            CopyFrom(d._world, _tick);
            _heightMap = heightMap;
            _visualHeightMap = visualHeightMap;
        }

        private static bool Differs(ref DivergenceReason reason, bool differs, DivergenceReason what)
        {
            if (differs) reason = what;
            return differs;
        }

        private static bool Far(Vector3 a, Vector3 b) => Vector3.DistanceSquared(a, b) > PositionTolerance * PositionTolerance;

        private static void Confirm<T>(T[] own, int count, T[] server, int serverCount) where T : struct, IEntity
        {
            for (int i = 0; i < count; i++)
            {
                if (own[i]._id != 0) continue;
                for (int j = 0; j < serverCount; j++)
                    if (server[j]._predictionId == own[i]._predictionId) { own[i]._id = server[j]._id; break; }
            }
        }
    }
}
