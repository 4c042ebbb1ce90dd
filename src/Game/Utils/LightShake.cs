/*
 * Jitters a transform around a rest local position using Perlin noise while it is switched on. The
 * rest position is taken from the target in Awake. Each Update while active places the target at
 * that rest position plus an offset, so the jitter never drifts. Switching off, or disabling the
 * component, puts the target back at rest.
 */
using UnityEngine;

namespace Elbevo.Game.Utils
{
    public class LightShake : MonoBehaviour
    {
        [Tooltip("Der bewegte Transform. Leer = dieses GameObject selbst.")]
        [SerializeField] private Transform target;

        [Tooltip("Bewegungsausschlag in lokalen Einheiten.")]
        [SerializeField] private float positionAmplitude = 0.01f;

        [Tooltip("Wie schnell das Rauschen durchlaeuft. Hoeher = hektischer, niedriger = traeger.")]
        [SerializeField] private float frequency = 18f;

        // Drei beliebige Konstanten, damit die drei Achsen an Perlin-Stellen abgetastet
        // werden, die nicht auf derselben Kurve liegen.
        private static readonly Vector3 NoiseSeedOffset = new(0f, 91.7f, 183.4f);

        private Vector3 _restPosition;
        private bool _hasRestPosition;
        private bool _active;

        private void Awake()
        {
            if (!target)
                target = transform;

            CaptureRestPosition();
        }

        private void CaptureRestPosition()
        {
            // The rest position is taken once; later moves of the target by other code are not
            // picked up and are overwritten while shaking.
            _restPosition = target.localPosition;
            _hasRestPosition = true;
        }

        public void SetActive(bool active)
        {
            // Calls with the current value are ignored, so a repeated off call does not snap the
            // target back again.
            if (active == _active)
                return;

            _active = active;
            if (!active && _hasRestPosition)
                target.localPosition = _restPosition;
        }

        // Perlin-Noise statt Random.insideUnitSphere: liefert eine glatte, ruhige Kurve
        // statt weissen Rauschens.
        private void Update()
        {
            if (!_active || !target)
                return;

            // Absicherungszweig: normalerweise greift ohnehin Awake() vor dem ersten
            // Update()-Aufruf.
            if (!_hasRestPosition)
                CaptureRestPosition();

            // The noise coordinate moves forward by frequency units per second.
            var t = Time.time * frequency;
            // PerlinNoise returns values around 0 to 1, and *2-1 shifts them to around -1 to 1.
            // With amplitude 0.01, each axis moves up to about ±0.01 local units.
            var offset = new Vector3(
                          Mathf.PerlinNoise(t + NoiseSeedOffset.x, 0f) * 2f - 1f,
                          Mathf.PerlinNoise(t + NoiseSeedOffset.y, 0f) * 2f - 1f,
                          Mathf.PerlinNoise(t + NoiseSeedOffset.z, 0f) * 2f - 1f)
                     * positionAmplitude;

            // The offset is applied to the stored rest position rather than added to the current
            // position, so it never accumulates.
            target.localPosition = _restPosition + offset;
        }

        private void OnDisable()
        {
            if (_hasRestPosition && target)
                target.localPosition = _restPosition;

            // Disabling also switches the shake off, so after re-enabling SetActive(true) is
            // needed again.
            _active = false;
        }
    }
}
