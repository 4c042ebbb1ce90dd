using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Dreht ein Objekt mit konstanter Geschwindigkeit um eine feste lokale Achse.
    /// Fuer Dekorationen wie den zentralen Lava-Block.
    /// </summary>
    public class ConstantRotator : MonoBehaviour
    {
        [SerializeField]
        private Vector3 axis = Vector3.up;

        [Tooltip("Grad pro Sekunde.")]
        [SerializeField]
        private float speedDegreesPerSecond = 90f;

        private void Update()
        {
            // The axis is in local space and is not normalized, so its length scales the rotation.
            transform.Rotate(axis, speedDegreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
