using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// The visible vehicle: turret and barrel, the seat a hellmet is parented to, and the shot
    /// (muzzle flash and a short recoil of the barrel).
    /// </summary>
    public class VehicleVisual : MonoBehaviour
    {
        [SerializeField] private Transform hellmetAttachPoint;
        public Transform HellmetAttachPoint => hellmetAttachPoint;

        [SerializeField] private Transform turret;
        [SerializeField] private Transform barrel;
        [SerializeField] private GameObject muzzleFlash;
        [Tooltip("Wie weit das Rohr beim Schuss zurueckfaehrt, in Metern.")]
        [SerializeField] private float recoilDistance = 0.3f;
        [SerializeField] private float recoilDuration = 0.2f;

        private float _recoilTimer;

        public void SetTurret(float yaw, float pitch)
        {
            turret.localRotation = Quaternion.Euler(0f, yaw, 0f);
            barrel.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
        }

        public void DoFire()
        {
            _recoilTimer = recoilDuration;
            muzzleFlash.SetActive(true);
        }

        private void Update()
        {
            if (_recoilTimer <= 0f)
                return;

            _recoilTimer = Mathf.Max(0f, _recoilTimer - Time.deltaTime);
            // The barrel jumps back at once and slides forward again over recoilDuration.
            barrel.localPosition = Vector3.back * (recoilDistance * _recoilTimer / recoilDuration);
            if (_recoilTimer == 0f)
                muzzleFlash.SetActive(false);
        }
    }
}
