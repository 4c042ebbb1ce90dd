/*
 * Shows one team's base house from the base state it is given. Init places it on the map surface
 * and tints it in the team colour. Each SetState after that compares health to the last value: a
 * drop starts a short colour flash, and the health also sets how many fire effects burn. Once the
 * state reports no standing house, the house hides itself once, spawns an explosion and plays its
 * sound. Reset clears the flash and the fire, then hides the object so the pool can reuse it.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class BaseHouse : MonoBehaviour, IPoolObject<BaseState>
    {
        /// <summary>
        /// Injected dependency, used only for the explosion sound in SetState.
        /// </summary>
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private MeshRenderer surface;
        [SerializeField] private DamageFireEffects fireEffects;

        [Header("Treffer-Blitz")]
        [SerializeField] private Color flashColor = Color.white;
        [Tooltip("Wie lange ein Treffer nachleuchtet, in Sekunden.")]
        [SerializeField] private float flashDuration = 0.12f;

        private Color _teamColor;

        // _hasState merkt sich, ob je ein Zustand kam -- der allererste SetState zaehlt
        // nicht als Treffer, sonst blitzte jede gerade gespawnte Basis auf.
        private short _health;
        private bool _hasState;
        private float _flashTimer;

        [SerializeField] private AudioClip explosionSound;
        [SerializeField]
        public GameObject explosion;

        public void Reset()
        {
            _flashTimer = 0f;
            _hasState = false;

            if (fireEffects)
                fireEffects.ResetFire();

            gameObject.SetActive(false);
        }
        
        public void Init(BaseState baseState, Core.ECS.Entities.World world)
        {
            // The state's 2D position is used as x and z, and the height is sampled from the world
            // map at the same point so the house sits on the terrain.
            var height = world.GetMapHeight(baseState._baseHousePosition._x, baseState._baseHousePosition._y);
            transform.position = new Vector3(
                baseState._baseHousePosition._x,
                height,
                baseState._baseHousePosition._y);

            // Base ids start at 1, so id 1 takes colors[0]; _id must be at least 1 for this index
            // to be valid.
            _teamColor = MatchData.Instance.colors[baseState._id - 1];
            // Init records the spawn health as the baseline, so the first SetState after it
            // flashes only if health is already below that value.
            _health = baseState._baseHealth;
            _hasState = true;
            _flashTimer = 0f;
            surface.material.color = _teamColor;
        }

        public void SetState(BaseState state)
        {
            // Strikt weniger Lebenspunkte = ein Treffer auf dieses Haus -> kurz aufblitzen.
            if (_hasState && state._baseHealth < _health)
                _flashTimer = flashDuration;

            // Example: stored health 100 and a state with 80 starts a flash of flashDuration; 80
            // is then stored, so a repeated 80 does not flash again.
            _health = state._baseHealth;
            _hasState = true;

            // The activeSelf check keeps explosion, sound and fire reset to a single pass, because
            // the object is inactive after the first time.
            if (!state.HasStandingHouse && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
                // The explosion is instantiated without a parent at the house position, so it
                // stays visible after the house is hidden.
                Instantiate(explosion, transform.position, Quaternion.identity);
                _audioManager.PlaySFX(
                    explosionSound,
                    transform.position, 1f);
                if (fireEffects)
                    fireEffects.ResetFire();
            }
            else if (fireEffects)
                fireEffects.UpdateHealth(_health, BaseState.MaxHealth);
        }

        private void OnDrawGizmos()
        {
            // The gizmo box spans 2 units to each side and 2 up from the pivot: min is pos-(2,0,2)
            // and max is pos+(2,2,2), which gives center pos+(0,1,0) and size (4,2,4).
            var halfExtents = new Vector3(2f, 0f, 2f);
            var min = transform.position - halfExtents;
            var max = transform.position + halfExtents + new Vector3(0, 2, 0);

            var center = (min + max) * 0.5f;
            var size = max - min;

            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(center, size);
        }

        private void Update()
        {
            if (_flashTimer <= 0f)
                return;

            _flashTimer -= Time.deltaTime;
            // t drops from 1 to 0 as the timer runs out, blending from flashColor back to the team
            // colour. With 0.06 s left of 0.12, the colour is halfway. A negative timer clamps to
            // 0, which writes the exact team colour before the early return takes over.
            var t = Mathf.Clamp01(_flashTimer / flashDuration);
            surface.material.color = Color.Lerp(_teamColor, flashColor, t);
        }
    }
}
