/*
 * Prebuilds fixed numbers of gameplay objects at startup and hands them out by byte entity id or
 * by prediction id, so nothing is instantiated at runtime. The MonoBehaviour keeps a static
 * Instance, and its Awake clones each prefab the configured number of times, runs dependency
 * injection over each clone's hierarchy and registers the clone in its typed pool. The generic
 * ObjectPool moves objects between a free queue and two maps, one keyed by server id and one by
 * local prediction id. TryConfirmPredictedObject moves a predicted object to its server id, and
 * Release or ReleasePredicted resets it and queues it as free again.
 */
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services.Interfaces;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;

namespace Elbevo.Game
{
    public class ObjectPool : MonoBehaviour
    {
        [SerializeField] private int numBoxes = 100;
        [SerializeField] [UnityEngine.Serialization.FormerlySerializedAs("numBuddies")] private int numElbevo = 16;
        [SerializeField] private int numItems = 50;
        [SerializeField] private int numProjectiles = 20;
        [SerializeField] private int numHitScans = 64;
        [SerializeField] private int numVehicles = 16;
        /// <summary>
        /// Sets how many BaseManager and BaseHouse instances are built, one pair per player.
        /// </summary>
        [SerializeField] private int maxPlayers = 4;
        [SerializeField] private int numTowers = 16;
        
        public ObjectPool<HellmetController, Core.ECS.Entities.ElbeVotate> HellmetPool { get; set; } = new();
        public ObjectPool<BoxScript, Core.ECS.Entities.BoxState> BoxPool { get; set; } = new();
        public ObjectPool<BaseManager, Core.ECS.Entities.BaseState> BasePool { get; set; } = new();
        public ObjectPool<Item, Core.ECS.Entities.ItemState> ItemPool { get; set; } = new();
        public ObjectPool<ProjectileScript, Core.ECS.Entities.ProjectileState> ProjectilePool { get; set; } = new();
        public ObjectPool<VehicleScript, Core.ECS.Entities.VehicleState> VehiclePool { get; set; } = new();
        public ObjectPool<BaseHouse, Core.ECS.Entities.BaseState> BaseHousePool { get; set; } = new();
        public ObjectPool<TowerScript, Core.ECS.Entities.TowerState> TowerPool { get; set; } = new();
        public EventPool<HitScanScript, HitScanEvent> HitScanPool { get; set; } = new();
        
        /// <summary>
        /// Awake passes this container to the injection of every clone.
        /// </summary>
        [Reflex.Attributes.Inject] private Container container;
        

        // Prefab references
        [SerializeField] private BoxScript boxScript;
        [SerializeField] [UnityEngine.Serialization.FormerlySerializedAs("buddyController")] private HellmetController hellmetController;
        [SerializeField] private Item itemPrefab;
        [SerializeField] private ProjectileScript projectile;
        [SerializeField] private HitScanScript hitScan;
        [SerializeField] private VehicleScript vehicle;
        [SerializeField] private BaseManager baseManager;
        [SerializeField] private BaseHouse baseHouse;
        [SerializeField] private TowerScript towerPrefab;
        
        public static ObjectPool Instance;

        public void Awake()
        {
            // A second ObjectPool destroys its own GameObject and builds nothing, so the first one
            // stays Instance.
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
                // Empties the pools before filling them, so Awake starts from empty queues.
                Cleanup();
                for(var i = 0; i < maxPlayers; ++i)
                {
                    var basePrefab = Instantiate(baseManager);
                    InjectPooledObject(basePrefab.gameObject);
                    // Register deactivates the clone, so every pooled object starts hidden.
                    BasePool.Register(basePrefab);
                    
                    var houseBase = Instantiate(baseHouse);
                    InjectPooledObject(houseBase.gameObject);
                    BaseHousePool.Register(houseBase);
                }
                
                for(var i = 0; i < numElbevo; ++i)
                {
                    var buddy = Instantiate(hellmetController);
                    InjectPooledObject(buddy.gameObject);
                    HellmetPool.Register(buddy);
                }
                for(var i = 0; i < numBoxes; ++i)
                {
                    var box = Instantiate(boxScript);
                    InjectPooledObject(box.gameObject);
                    BoxPool.Register(box);
                }
                for(var i = 0; i < numItems; ++i)
                {
                    var item = Instantiate(itemPrefab);
                    InjectPooledObject(item.gameObject);
                    ItemPool.Register(item);
                }
                for(var i = 0; i < numProjectiles; ++i)
                {
                    var item = Instantiate(projectile);
                    InjectPooledObject(item.gameObject);
                    ProjectilePool.Register(item);
                }
                for(var i = 0; i < numHitScans; ++i)
                {
                    var hitScan = Instantiate(this.hitScan);
                    InjectPooledObject(hitScan.gameObject);
                    HitScanPool.Register(hitScan);
                }
                for (var i = 0; i < numVehicles; ++i)
                {
                    var vehicle = Instantiate(this.vehicle);
                    InjectPooledObject(vehicle.gameObject);
                    VehiclePool.Register(vehicle);
                }
                for(var i = 0; i < numTowers; ++i)
                {
                    var injectedTowerObject = Instantiate(towerPrefab);
                    InjectPooledObject(injectedTowerObject.gameObject);
                    TowerPool.Register(injectedTowerObject);
                }
            }
        }

        private void InjectPooledObject(GameObject instance)
        {
            // Injects into the clone and all of its children, so nested components also receive
            // their dependencies.
            GameObjectInjector.InjectRecursive(instance, container);
        }

        public void Cleanup()
        {
            HellmetPool.Clear();
            BaseHousePool.Clear();
            BoxPool.Clear();
            BasePool.Clear();
            ItemPool.Clear();
            ProjectilePool.Clear();
            HitScanPool.Clear();
            VehiclePool.Clear();
            TowerPool.Clear();
        }

        private void OnDestroy()
        {
            // On the generic pools Cleanup only drops references; it destroys no GameObjects.
            Cleanup();
        }
    }

    /// <summary>
    /// An object sits in the free queue, the id map or the prediction map; allocating takes it from
    /// the queue and activates it, and releasing resets it, deactivates it and queues it again.
    /// </summary>
    public class ObjectPool<T, State> where T : MonoBehaviour, IPoolObject<State> where State : Core.ECS.Entities.IEntity
    {
        /// <summary>
        /// Keyed by byte, so a pool holds at most 256 server ids.
        /// </summary>
        private readonly Dictionary<byte, T> _entityObjects = new();
        private readonly Queue<T> _freeObjects = new();
        private readonly Dictionary<Core.ECS.Types.PredictionId, T> _predictedObjects = new();
        public void Clear()
        {
            // Forgets every object without resetting or deactivating it.
            _entityObjects.Clear();
            _freeObjects.Clear();
            _predictedObjects.Clear();
        }

        public void Register(T obj)
        {
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
        }

        public bool TryConfirmPredictedObject(Core.ECS.Types.PredictionId predictionId, byte id)
        {
            // Fails when the prediction is unknown or the server id is already taken; on success
            // the object stays active and is found by id instead of by prediction.
            if (!_predictedObjects.TryGetValue(predictionId, out var obj) || _entityObjects.ContainsKey(id))
            {
                return false;
            }
            _predictedObjects.Remove(predictionId);
            _entityObjects[id] = obj;
            return true;
        }

        public T GetById(byte id)
        {
            // Throws KeyNotFoundException for an id that is not allocated; TryGetById is the
            // non-throwing form.
            return _entityObjects[id];
        }

        public bool TryGetById(byte id, out T obj)
        {
            return _entityObjects.TryGetValue(id, out obj);
        }
        
        public T PeekFreeObject()
        {
            // Peek and both Allocate methods throw InvalidOperationException on an empty free
            // queue, because only Register adds objects and the pool never grows.
            return _freeObjects.Peek();
        }

        public T AllocateFreePredictedObject(Core.ECS.Types.PredictionId key)
        {
            // The returned object is active and tracked only by its prediction key until it is
            // confirmed or released.
            var freeObj = _freeObjects.Dequeue();
            freeObj.gameObject.SetActive(true);
            _predictedObjects[key] = freeObj;
            return freeObj;
        }

        public bool TryGetByPredictionId(Core.ECS.Types.PredictionId key, out T result)
        {
            return _predictedObjects.TryGetValue(key, out result);
        }

        public T AllocateFreeObject(byte id)
        {
            // An id already in use first returns its previous object to the free queue.
            if (_entityObjects.ContainsKey(id)) Release(id);
            var freeObj = _freeObjects.Dequeue();
            freeObj.gameObject.SetActive(true);
            _entityObjects[id] = freeObj;
            return freeObj;
        }

        public void Release(byte id)
        {
            // An unknown id throws; Reset runs before the object is deactivated and queued again.
            var obj = _entityObjects[id];
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            _entityObjects.Remove(id);
        }

        public void ReleasePredicted(Core.ECS.Types.PredictionId key)
        {
            var obj = _predictedObjects[key];
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            _predictedObjects.Remove(key);
        }

        public List<(byte, T)> GetAllActive()
        {
            // Returns a copied list, so callers can release entries while iterating it.
            return _entityObjects.Select(m => (m.Key, m.Value)).ToList();
        }

        public List<(Core.ECS.Types.PredictionId, T)> GetAllLocalActive()
        {
            return _predictedObjects.Select(m => (m.Key, m.Value)).ToList();
        }
    }
}
