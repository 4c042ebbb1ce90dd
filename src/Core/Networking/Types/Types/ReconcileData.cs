using System.Collections.Generic;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.Networking.Types.Types
{
    /// <summary>
    /// A server snapshot: the server's world after a tick (without the height maps, which every
    /// side has from the map) and that tick's hit-scan and melee events. Snapshots go out every
    /// tick, so these are all events since the previous one. The values a client does not
    /// predict (the other players' hellmets) are read from _world by World.ApplyUnpredicted.
    /// </summary>
    public class ReconcileData
    {
        public World _world;
        public List<HitScanEvent> _hitScanEvents = new List<HitScanEvent>();
        public List<MeleeEvent> _meleeEvents = new List<MeleeEvent>();
    }
}
