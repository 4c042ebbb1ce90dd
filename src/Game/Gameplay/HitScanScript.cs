using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Game.Utils;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// A tracer from the shot's origin to its end. Nothing else releases it: when the tracer has
    /// faded, it goes back to the hit-scan pool by itself.
    /// </summary>
    public class HitScanScript : MonoBehaviour, IEventObject<HitScanEvent>
    {
        [Inject] private IAudioManager _audioManager;

        [Tooltip("Der Strahl, entlang seiner z-Achse ein Meter lang; er wird auf die Schusslaenge gestreckt.")]
        [SerializeField] private Transform tracer;
        [SerializeField] private float lifetime = 0.1f;
        [Tooltip("Schussgeraeusch je Waffe, Index = WeaponType.")]
        [SerializeField] private AudioClip[] shotSounds;

        private float _timer;

        public void Reset()
        {
            _timer = 0f;
        }

        public void Init(HitScanEvent state) => Init(state, true);

        /// <summary>
        /// firstPellet is true once per shot, so the shot sound does not repeat for each pellet.
        /// </summary>
        public void Init(HitScanEvent state, bool firstPellet)
        {
            var origin = state._origin.FromVec3();
            var ray = state._end.FromVec3() - origin;
            transform.position = origin;
            if (ray != Vector3.zero)
                transform.rotation = Quaternion.FromToRotation(Vector3.forward, ray);
            tracer.localScale = new Vector3(1f, 1f, ray.magnitude);
            _timer = lifetime;

            var weapon = (int)state._weaponType;
            if (firstPellet && shotSounds != null && weapon < shotSounds.Length && shotSounds[weapon])
                _audioManager.PlaySFX(shotSounds[weapon], origin);
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer <= 0f)
                ObjectPool.Instance.HitScanPool.Release(this);
        }
    }
}
