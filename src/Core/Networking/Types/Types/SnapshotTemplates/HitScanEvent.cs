using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates
{
    /// <summary>
    /// A hit-scan shot of this tick: the shooter's base, the ray (_origin to _end) and its pellets;
    /// _sourceVehicleId is set when a vehicle fired.
    /// </summary>
    public struct HitScanEvent : IEvent
    {
        public byte _ownerId;
        public byte _pelletCount;
        public byte _sourceVehicleId;
        public WeaponType _weaponType;
        public Vector3 _origin;
        public Vector3 _end;
    }
}
