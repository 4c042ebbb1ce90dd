using UnityEngine;

namespace Elbevo.Game
{
    public class BoxRotator : MonoBehaviour
    {
        private Vector3 _angularVelocity = Vector3.zero;

        private void Update()
        {
            // Wenn eine Drehung aktiv ist, rotiere kontinuierlich
            if (_angularVelocity != Vector3.zero)
            {
                transform.Rotate(_angularVelocity * Time.deltaTime, Space.World);
            }
        }

        /// <summary>
        /// Lässt die Box in zufällige 3D-Richtungen drehen.
        /// </summary>
        /// <param name="minSpeed">Minimale Drehgeschwindigkeit in Grad pro Sekunde.</param>
        /// <param name="maxSpeed">Maximale Drehgeschwindigkeit in Grad pro Sekunde.</param>
        public void Rotate(float minSpeed = 180f, float maxSpeed = 360f)
        {
            // Zufällige Drehachse
            Vector3 randomAxis = Random.onUnitSphere;

            // Zufällige Geschwindigkeit im Intervall [minSpeed, maxSpeed]
            float randomSpeed = Random.Range(minSpeed, maxSpeed);

            // A speed of 0, or a zero vector, leaves IsRotating false and Update does nothing.
            _angularVelocity = randomAxis * randomSpeed;
        }

        /// <summary>
        /// Stoppt die Rotation.
        /// </summary>
        /// <param name="resetToLocalZero">Optional: setzt localRotation auf (0,0,0) zurück.</param>
        public void StopRotation(bool resetToLocalZero = false)
        {
            _angularVelocity = Vector3.zero;

            if (resetToLocalZero)
            {
                // Resets to the parent's orientation, not to the world axes.
                transform.localRotation = Quaternion.identity;
            }
        }

        public bool IsRotating => _angularVelocity != Vector3.zero;
    }
}
