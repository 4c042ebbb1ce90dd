/*
 * Mirrors a box from its state. Scale is doubled on each axis that the state flags, the box spins
 * while rising and stops on landing, and it is held or released according to the carrying hellmet
 * id. A box held by a hellmet is parented to that hellmet's visual object and no longer takes the
 * state position. A released box is unparented and follows the state position again, with a
 * pickup/drop sound on each change. Reset plays one of two destroy sounds, chosen by the current
 * scale, and then clears the box for the pool.
 */
using Elbevo.Game.Utils;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game.Gameplay
{
    public class BoxScript : MonoBehaviour, IPoolObject<Core.ECS.Entities.BoxState>
    {
        [Inject] private IAudioManager _audioManager;
        
        [SerializeField] private PositionSmoother visualObject;
        public PositionSmoother VisualObject => visualObject;
        [SerializeField] private BoxRotator boxRotator;

        [SerializeField] private AudioClip boxDestroySound;
        [SerializeField] private AudioClip boxDestroyPlateSound;
        
        [SerializeField] private AudioResource pickupDropBoxSound;

        public void Reset()
        {
            // Any non-unit scale, meaning a box enlarged on at least one axis, gets the plate
            // sound. This test has to run before the scale is reset to one below.
            if (transform.localScale != Vector3.one)
                _audioManager.PlaySFX(
                    boxDestroyPlateSound,
                    transform.position, 1f);
            else 
                _audioManager.PlaySFX(
                    boxDestroySound,
                    transform.position, 1f);
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            // Detaching before deactivation makes sure a pooled box is no longer carried by a
            // hellmet when it is reused.
            transform.SetParent(null);
            gameObject.SetActive(false);
            VisualObject.SetSmoothPosition(false);
        }

        public void Init(Core.ECS.Entities.BoxState state, Core.ECS.Entities.World world)
        {
            transform.position = state._position.FromVec3();
        }

        public void SetState(Core.ECS.Entities.BoxState state)
        {
            var id = state._hellmetId;
            // Example: only _sizeX set gives a scale of (2,1,1).
            transform.localScale = new Vector3(state._sizeX ? 2 : 1, state._sizeY ? 2 : 1, state._sizeZ ? 2 : 1);
            // The spin starts only while airborne with upward Y velocity and no spin already
            // running; the next check stops it once the box is grounded.
            if (!boxRotator.IsRotating && !state._isGrounded && state._linearVelocity.Y > 0)
                boxRotator.Rotate(180f, 360f);

            if (boxRotator.IsRotating && state._isGrounded)
                boxRotator.StopRotation(true);

            // A non-zero id means a hellmet with that id holds the box. Attaching is tried only
            // while the box has no parent, and the return skips the state position for that
            // update. A box that is already parented falls through, but the check at the end also
            // skips the state position for it.
            if (id != 0 && transform.parent == false)
            {
                ObjectPool.Instance.HellmetPool.TryGetById(id, out var hellmet);
                if (hellmet && transform.parent != hellmet.transform)
                {
                    _audioManager.PlaySFX(
                        pickupDropBoxSound,
                        transform.position, 1f);
                    
                    // worldPositionStays is false, so the box is placed by the local offset that
                    // follows: 1.5 up and 1 forward on the hellmet's visual object.
                    transform.SetParent(hellmet.VisualObject.transform, false);
                    transform.localPosition = new Vector3(0f, 1.5f, 1f);
                    transform.localRotation = Quaternion.identity;
                    // Position smoothing is switched off so the box's visual sits exactly on the
                    // carry point.
                    VisualObject.SetSmoothPosition(false);
                }
                return;
            }
            else if (id == 0 && transform.parent)
            {
                _audioManager.PlaySFX(
                    pickupDropBoxSound,
                    transform.position, 1f);
                // Passing true keeps the current world position when detaching. In the same call
                // the unparented box then snaps to the state position.
                transform.SetParent(null, true);
                transform.localRotation = Quaternion.identity;
            }

            if (!transform.parent)
                transform.position = state._position.FromVec3();
        }
    }
}
