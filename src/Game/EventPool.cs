using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Eine Pool-Klasse zur Wiederverwendung von Event-Objekten.
    /// </summary>
    public class EventPool<T, State> where T : MonoBehaviour, IEventObject<State> where State : IEvent
    {
        private readonly Queue<T> _freeObjects = new();

        private readonly List<T> _eventObjects = new();

        /// <summary>
        /// Nimmt ein Event-Objekt in den Pool auf und deaktiviert es.
        /// </summary>
        public void Register(T obj)
        {
            // The object starts inactive and only counts as active after AllocateFreeObject.
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
        }

        public void Clear()
        {
            _eventObjects.Clear();
            _freeObjects.Clear();
        }

        /// <summary>
        /// Holt ein freies Event-Objekt aus dem Pool.
        /// </summary>
        public T AllocateFreeObject()
        {
            // An empty pool throws here; there is no growth, so enough objects must be registered
            // in advance.
            T obj = _freeObjects.Dequeue();
            obj.gameObject.SetActive(true);
            _eventObjects.Add(obj);
            return obj;
        }

        /// <summary>
        /// Das übergebene Event-Objekt an den Pool zurückgeben
        /// </summary>
        /// <param name="obj">Das Event-Objekt.</param>
        public void Release(T obj)
        {
            // Releasing the same object twice enqueues it twice, and it could then be handed out
            // twice.
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            // Remove is a linear search over the active list.
            _eventObjects.Remove(obj);
        }

        /// <summary>
        /// Returns a copy, so callers may release objects while iterating over the result.
        /// </summary>
        public List<T> GetAllActive() => _eventObjects.ToList();
    }
}
