using Elbevo.Core.ECS.Entities;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using UnityEngine;

namespace Elbevo.Game
{
    // Platzhalter, bis die Ansichten der GameScene (Item, Projektil, Turm, Fahrzeug, Hitscan) kommen:
    // ObjectPool und HellmetController brauchen die Typen schon fuers Hauptmenue.
    public class Item : MonoBehaviour, IPoolObject<ItemState>
    {
        public void Reset() { }
        public void Init(ItemState state, World world) { }
        public void SetState(ItemState state) { }
    }

    public class ProjectileScript : MonoBehaviour, IPoolObject<ProjectileState>
    {
        public void Reset() { }
        public void Init(ProjectileState state, World world) { }
        public void SetState(ProjectileState state) { }
    }

    public class TowerScript : MonoBehaviour, IPoolObject<TowerState>
    {
        public void Reset() { }
        public void Init(TowerState state, World world) { }
        public void SetState(TowerState state) { }
    }

    public class VehicleVisual : MonoBehaviour
    {
        public Transform HellmetAttachPoint;
        public void DoFire() { }
    }

    public class VehicleScript : MonoBehaviour, IPoolObject<VehicleState>
    {
        public VehicleVisual VisualObject;
        public void Reset() { }
        public void Init(VehicleState state, World world) { }
        public void SetState(VehicleState state) { }
    }

    public class HitScanScript : MonoBehaviour, IEventObject<HitScanEvent>
    {
        public void Reset() { }
        public void Init(HitScanEvent state) { }
        public void Init(HitScanEvent state, bool firstPellet) { }
    }
}
