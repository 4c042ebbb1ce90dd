using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Drives the hellmet's Animator from the simulation: run/idle blend from the velocity, the
    /// melee swing, and idle while sitting in a vehicle.
    /// </summary>
    public class HellmetAnimator : MonoBehaviour
    {
        private static readonly string SpeedParameter = "Speed";
        private static readonly string MeleeTrigger = "Melee";

        [SerializeField] private Animator animator;

        public void SetVelocity(Vector3 velocity)
        {
            // Only the ground speed counts; jumping and falling do not run the legs.
            animator.SetFloat(SpeedParameter, new Vector3(velocity.x, 0f, velocity.z).magnitude);
        }

        public void StopAnimation() => animator.SetFloat(SpeedParameter, 0f);

        public void DoMeleeHit() => animator.SetTrigger(MeleeTrigger);
    }
}
