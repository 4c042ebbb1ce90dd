/*
 * Shows more flames on a house as its health fraction drops. UpdateHealth maps the fraction to a
 * flame count using three thresholds. Flame objects are instantiated the first time a slot is
 * needed and are later only switched on and off. _activeCount remembers the last count applied, so
 * calls that stay in the same band do nothing. ResetFire destroys every spawned flame and clears
 * the cache, so the next UpdateHealth builds them again.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    // Feuer fuer ein Haus, das Treffer bekommt: ein kleines, abschaltbares Kind-Objekt
    // pro Flamme.
    public class DamageFireEffects : MonoBehaviour
    {
        // AA/AB/AC sind drei verschiedene, vorhandene Feuer-Looks. Slot i nimmt dafuer
        // Prefab i % fireEffectPrefabs.Length.
        [Tooltip("Die drei FX_Fire-Varianten (AA/AB/AC). Slot i verwendet " +
                 "fireEffectPrefabs[i % Length] -- bei 3 Prefabs und 4 Slots " +
                 "wiederholt sich also die erste Variante im vierten Slot.")]
        [SerializeField] private GameObject[] fireEffectPrefabs;

        [Tooltip("Anker fuer die einzelnen Flammen, der Reihe nach befuellt. " +
                 "Positionen werden von Hand am Prefab gesetzt -- der Code aendert " +
                 "nur, ob und wie viele davon brennen.")]
        [SerializeField] private Transform[] fireSpawnPoints;

        [Tooltip("Ab dieser Lebens-Fraktion beginnt es zu brennen (1 Flamme).")]
        [SerializeField] private float lightThreshold = 0.6f;
        [Tooltip("Ab hier brennen 2 Flammen.")]
        [SerializeField] private float heavyThreshold = 0.45f;
        [Tooltip("Ab hier brennen alle Flammen (siehe fireSpawnPoints.Length).")]
        [SerializeField] private float criticalThreshold = 0.15f;

        private GameObject[] _spawnedEffects;
        /// <summary>
        /// -1 means no count has been applied yet, so the first UpdateHealth always runs the loop,
        /// even when the target count is 0.
        /// </summary>
        private int _activeCount = -1;

        // Unter lightThreshold brennt eine Flamme, unter heavyThreshold zwei, unter
        // criticalThreshold alle Spawn-Punkte.
        public void UpdateHealth(float currentHealth, float maxHealth)
        {
            // Without spawn points there is nothing to light. Without a positive maxHealth the
            // fraction below would divide by zero or go negative.
            if (fireSpawnPoints == null || fireSpawnPoints.Length == 0 || maxHealth <= 0f)
                return;

            // Example: 40 of 100 gives 0.4. That is below heavyThreshold (0.45) but not below
            // criticalThreshold (0.15), so the target is 2 flames, capped by the number of spawn
            // points. The comparisons are strict, so exactly 0.6 lights nothing.
            var fraction = Mathf.Clamp01(currentHealth / maxHealth);

            var targetCount = 0;
            if (fraction < criticalThreshold)
                targetCount = fireSpawnPoints.Length;
            else if (fraction < heavyThreshold)
                targetCount = Mathf.Min(2, fireSpawnPoints.Length);
            else if (fraction < lightThreshold)
                targetCount = Mathf.Min(1, fireSpawnPoints.Length);

            if (targetCount == _activeCount)
                return;
            _activeCount = targetCount;

            // The slot array is allocated once, with one entry per spawn point, and is reused
            // until ResetFire clears it.
            if (_spawnedEffects == null)
                _spawnedEffects = new GameObject[fireSpawnPoints.Length];

            for (var i = 0; i < fireSpawnPoints.Length; i++)
            {
                // Slots beyond the target count are only deactivated, not destroyed, so they can
                // be switched on again when health falls further.
                if (i >= targetCount)
                {
                    if (_spawnedEffects[i])
                        _spawnedEffects[i].SetActive(false);
                    continue;
                }

                if (_spawnedEffects[i])
                {
                    _spawnedEffects[i].SetActive(true);
                    continue;
                }

                var spawnPoint = fireSpawnPoints[i];
                // A missing anchor or empty prefab list leaves the slot empty. Because
                // _activeCount has already been updated, the slot is tried again only when the
                // count changes.
                if (!spawnPoint ||
                    fireEffectPrefabs == null ||
                    fireEffectPrefabs.Length == 0)
                    continue;

                var prefab = fireEffectPrefabs[i % fireEffectPrefabs.Length];
                if (!prefab)
                    continue;

                // The flame becomes a child of its anchor at the anchor's pose, so it moves with
                // the house.
                _spawnedEffects[i] = Instantiate(prefab, spawnPoint.position, spawnPoint.rotation, spawnPoint);
            }
        }

        // Feuer gehoert zur Gebaeude-Instanz, nicht zur Pool-Identitaet -- beim
        // Zuruecksetzen werden alle Flammen entfernt.
        public void ResetFire()
        {
            _activeCount = -1;

            if (_spawnedEffects == null)
                return;

            foreach (var effect in _spawnedEffects)
                if (effect)
                    Destroy(effect);

            // Clearing the array together with setting _activeCount to -1 makes the next
            // UpdateHealth allocate a new array and instantiate fresh flames.
            _spawnedEffects = null;
        }
    }
}
