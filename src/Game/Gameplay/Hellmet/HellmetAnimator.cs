/*
 * Tilts a Unity figure from values pushed in by other code. SetVelocity stores the horizontal
 * speed and DoMeleeHit starts a swing timer. Each frame, Update combines a capped forward lean
 * with a sine-shaped swing into the body's local x rotation.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Bewegt die sichtbare Figur aus der simulierten Geschwindigkeit: Vorneigung beim Laufen,
    /// ein kurzer Schwung beim Nahkampf. Ohne body bleibt alles stehen.
    /// </summary>
    public class HellmetAnimator : MonoBehaviour
    {
        [SerializeField] private Transform body;
        [Tooltip("Grad Vorneigung je Meter pro Sekunde.")]
        [SerializeField] private float leanPerSpeed = 2f;
        [SerializeField] private float maxLean = 15f;
        [SerializeField] private float meleeDuration = 0.25f;
        [SerializeField] private float meleeAngle = 30f;

        private float _speed;
        private float _meleeTimer;

        public void SetVelocity(Vector3 velocity)
        {
            // The vertical speed is left out, so jumping and falling add no lean.
            _speed = new Vector2(velocity.x, velocity.z).magnitude;
        }

        public void StopAnimation()
        {
            _speed = 0f;
            _meleeTimer = 0f;
        }

        public void DoMeleeHit()
        {
            _meleeTimer = meleeDuration;
        }

        private void Update()
        {
            if (!body) return;
            _meleeTimer = Mathf.Max(0f, _meleeTimer - Time.deltaTime);
            // The sine over 0 to π rises and falls: with 0.25 s and 30°, the swing reaches the
            // full 30° at timer 0.125 and is 0 at the end. The guard avoids dividing by zero.
            var swing = meleeDuration > 0f ? Mathf.Sin(_meleeTimer / meleeDuration * Mathf.PI) * meleeAngle : 0f;
            // The lean grows with speed up to the cap: speed 5 × 2 gives 10°, below the 15°
            // maximum.
            body.localRotation = Quaternion.Euler(Mathf.Min(_speed * leanPerSpeed, maxLean) + swing, 0f, 0f);
        }
    }
}
