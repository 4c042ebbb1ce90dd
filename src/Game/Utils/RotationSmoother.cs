/*
 * Does for rotation what PositionSmoother does for position. Each frame the child is
 * counter-rotated by the parent's change in rotation, and that offset is then slerped back toward
 * identity. The reset on a large jump is triggered by a position jump beyond teleportThreshold,
 * not by the size of the turn. SetSmoothRotation switches this on or off, clears the offset, and
 * when switching on takes the parent's current rotation as the baseline.
 */
using UnityEngine;

namespace Elbevo.Game.Utils
{
    public class RotationSmoother : MonoBehaviour
    {
        [SerializeField] private float rotationSmoothSpeed = 15f;
        [SerializeField] private float teleportThreshold = 5f;

        private Quaternion _visualRotationOffset = Quaternion.identity; 
    
        private Transform _parentTransform;
        private Vector3 _lastParentPosition;
        private Quaternion _lastParentRotation;

        [Header("Smoothing")]
        [SerializeField] private bool smoothRotation;
        private bool _isSmoothingRotation;

        private void Awake()
        {
            _parentTransform = transform.parent;
        }
    
        public void SetSmoothRotation(bool value)
        {
            _isSmoothingRotation = value;
            // Like PositionSmoother: each switch drops the offset, so switching off leaves the child aligned.
            _visualRotationOffset = Quaternion.identity;
            transform.localRotation = Quaternion.identity;
        
            if (_isSmoothingRotation)
                _lastParentRotation = _parentTransform.rotation;
        }

        public bool IsSmoothingRotation => _isSmoothingRotation;
    
        private void Update()
        {
            // Off until SetSmoothRotation(true), which also takes the parent's first rotation.
            if (!_isSmoothingRotation)
                return;

            var positionDelta = _parentTransform.position - _lastParentPosition;
            // The parent's change in world rotation since the last frame.
            var rotationDelta = _parentTransform.rotation * Quaternion.Inverse(_lastParentRotation);

            if (positionDelta.magnitude > teleportThreshold)
                _visualRotationOffset = Quaternion.identity;
            else
                _visualRotationOffset = Quaternion.Inverse(rotationDelta) * _visualRotationOffset;

            // t is deltaTime*speed, about 0.25 per frame at 60 fps and speed 15. Slerp clamps t,
            // so from about 1/15 s per frame the offset is gone in one frame.
            _visualRotationOffset = Quaternion.Slerp(
                _visualRotationOffset, 
                Quaternion.identity, 
                Time.deltaTime * rotationSmoothSpeed);

            transform.localRotation = _visualRotationOffset;
        
            _lastParentRotation = _parentTransform.rotation;
            _lastParentPosition = _parentTransform.position;
        }
    }
}
