/*
 * Makes a child visual lag behind its parent's movement and then ease back. Each frame the
 * parent's movement is subtracted from a world-space offset, which then decays toward zero
 * independent of frame rate and is applied as the child's local position. A jump larger than
 * teleportThreshold clears the offset, so the visual snaps instead of sliding. SetSmoothPosition
 * turns this on or off and resets the offset and baseline.
 */
using UnityEngine;

namespace Elbevo.Game.Utils
{
    public class PositionSmoother : MonoBehaviour
    {
        [SerializeField] private float positionSmoothSpeed = 15f;
        [SerializeField] private float teleportThreshold = 5f;

        public bool IsSmoothingPosition { get; private set; }
    
        private Transform _parentTransform;
        private Vector3 _lastParentPosition;
        private Vector3 _visualPositionOffset;
    
        public void SetSmoothPosition(bool value)
        {
            IsSmoothingPosition = value;
            _visualPositionOffset = Vector3.zero;
            transform.localPosition = Vector3.zero;
            // Recording the parent's current position keeps the first Update from counting earlier
            // movement. It needs Awake to have run, because _parentTransform is set there.
            _lastParentPosition = _parentTransform.position;
        }

        private void Awake()
        {
            _parentTransform = transform.parent;
        }
    
        private void Update()
        {
            if (!IsSmoothingPosition)
                return;

            var positionDelta = _parentTransform.position - _lastParentPosition;

            // Example: with a threshold of 5, a parent jump of 6 units clears the offset and the
            // visual snaps to the parent.
            if (positionDelta.magnitude > teleportThreshold)
                _visualPositionOffset = Vector3.zero;
            else
                _visualPositionOffset -= positionDelta;

            // 1-exp(-speed*dt) keeps the decay independent of frame rate: at speed 15 and 1/60 s
            // the factor is about 0.22 per frame.
            var lerpFactor = 1f - Mathf.Exp(-positionSmoothSpeed * Time.deltaTime);
            _visualPositionOffset = Vector3.Lerp(_visualPositionOffset, Vector3.zero, lerpFactor);

            // The offset is stored in world space, so it is turned into the parent's local frame
            // before it is used as localPosition.
            transform.localPosition = _parentTransform.InverseTransformDirection(_visualPositionOffset);

            _lastParentPosition = _parentTransform.position;
        }
    }
}
