/*
 * Runs the game camera as a singleton. Two Cinemachine cameras, far and near, track the visual
 * object of one observed hellmet. SetObservingHellmet chooses the target and decides which camera
 * shows by swapping their priorities. The far camera turns in 45-degree steps, which Update eases
 * toward each frame. LateUpdate moves a separate audio listener to the observed hellmet, or to the
 * real camera if there is none, and gives it the camera's rotation. Awake also makes sure an
 * impulse source and per-camera impulse listeners exist, which Shake uses.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace Elbevo.Game.Utils
{
    public class CameraManager : MonoBehaviour
    {
        [SerializeField] private CinemachineCamera farCam;
        [SerializeField] private CinemachineCamera nearCam;

        [Tooltip("Eigenes GameObject mit der AudioListener-Komponente -- ausdruecklich " +
                 "NICHT das Kamera-Objekt. Bleibt das Feld leer, bleibt alles beim Alten.")]
        [SerializeField] private Transform audioListener;

        [Tooltip("Die echte Kamera mit dem CinemachineBrain. Gibt dem Listener die Blickrichtung.")]
        [SerializeField] private Transform brainCamera;

        [SerializeField] private float cameraUpAngle = 70f;
        /// <summary>
        /// Target yaw in degrees. RotateLeft and RotateRight change it and Update eases the far
        /// camera toward it.
        /// </summary>
        private float _cameraAngle;

        [Tooltip("Optional -- fehlt die Referenz, wird beim Start eine mit Standardwerten " +
                 "geholt/angelegt (siehe EnsureImpulseSource). Feineinstellung (Kurvenform, " +
                 "Grunddauer) laeuft ueber ImpulseDefinition am Komponente selbst.")]
        [SerializeField] private CinemachineImpulseSource impulseSource;
        
        public static CameraManager Instance { get; set; }
        
        private const int ActiveCameraPriority = 10;
        private const int IdleCameraPriority = 0;
        /// <summary>
        /// Together with _isClose, this is what SetObservingHellmet compares against to skip
        /// repeated calls; null means nothing is observed.
        /// </summary>
        private byte? _currentId = null;
        private bool _isClose = false;

        private void Update()
        {
            // Pitch stays at cameraUpAngle and yaw follows _cameraAngle. The Slerp factor of
            // deltaTime*5 closes about 8% of the remaining turn per frame at 60 fps.
            farCam.transform.rotation = Quaternion.Slerp(
                farCam.transform.rotation,
                Quaternion.Euler(cameraUpAngle, _cameraAngle, 0),
                Time.deltaTime * 5f);
        }

        // Bewusst transformgenau (SetPositionAndRotation), nicht ueber einen geparenteten
        // Listener: position UND rotation in einem Schritt, ohne zweimaligen Schreibzugriff.
        private void LateUpdate()
        {
            // Both references are required; if either one is missing the listener is not moved at
            // all.
            if (!audioListener || !brainCamera)
                return;

            audioListener.SetPositionAndRotation(
                GetListenerPosition(), brainCamera.rotation);
        }

        // Fehlt das beobachtete Objekt (noch keins gesetzt oder schon weg), sitzt der
        // Listener an der Kamera selbst.
        private Vector3 GetListenerPosition()
        {
            return TryGetObservedPosition(out var pos) ? pos : brainCamera.position;
        }

        public bool TryGetObservedPosition(out Vector3 position)
        {
            position = default;
            // Returns false, with position left at default, when no hellmet is selected, no
            // ObjectPool exists, or the id is no longer in the pool.
            if (_currentId == null || !ObjectPool.Instance)
                return false;

            if (!ObjectPool.Instance.HellmetPool.TryGetById(_currentId.Value, out var hellmet))
                return false;

            position = hellmet.VisualObject.transform.position;
            return true;
        }

        public void RotateRight()
        {
            // Turning is ignored while the near camera is selected. Each step is 45 degrees, so
            // eight steps make a full turn.
            if (!_isClose)
                _cameraAngle += 45f;
        }

        public void RotateLeft()
        {
            if (!_isClose)
                _cameraAngle -= 45f;
        }

        private void Awake()
        {
            // A second instance destroys its own GameObject and keeps the first one as Instance.
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            EnsureImpulseSource();
            EnsureImpulseListener(farCam);
            EnsureImpulseListener(nearCam);
            // Both virtual cameras stay enabled; Priority alone decides which one is shown.
            farCam.enabled = true;
            nearCam.enabled = true;
        }

        // Bereits vorhandene Referenz (im Inspector verdrahtet) gewinnt immer.
        private void EnsureImpulseSource()
        {
            if (impulseSource) return;

            // A component already on this GameObject is reused before a new one is added.
            if (!TryGetComponent(out impulseSource))
                impulseSource = gameObject.AddComponent<CinemachineImpulseSource>();
        }

        // Genau ein CinemachineImpulseListener je virtuelle Kamera, angewendet nach der
        // Noise-Stufe.
        private static void EnsureImpulseListener(CinemachineCamera cam)
        {
            // Skips null cameras and cameras that already have a listener, so listeners are never
            // added twice to the same camera.
            if (!cam || cam.TryGetComponent<CinemachineImpulseListener>(out _)) return;

            var listener = cam.gameObject.AddComponent<CinemachineImpulseListener>();
            listener.ApplyAfter = CinemachineCore.Stage.Noise;
            // Mask 1 picks up only impulses on the first channel, so the impulse source must emit
            // there for Shake to move the cameras.
            listener.ChannelMask = 1;
            listener.Gain = 1f;
            listener.UseCameraSpace = true;
            // In additive mode, overlapping impulses add up instead of replacing each other.
            listener.SignalCombinationMode = CinemachineImpulseListener.SignalCombinationModes.Additive;
            listener.ReactionSettings = new CinemachineImpulseListener.ImpulseReaction
            {
                AmplitudeGain = 1f,
                FrequencyGain = 1f,
                Duration = 1f,
            };
        }

        // amplitude skaliert den Impuls; duration > 0 ersetzt ImpulseDefinition.ImpulseDuration
        // vor dem Aufruf, sonst bleibt die Grunddauer unveraendert.
        public void Shake(float amplitude = 1f, float duration = -1f)
        {
            if (!impulseSource)
                return;

            // The shared definition gets its base duration back after the impulse, so later calls
            // that pass no duration use the configured one.
            float baseDuration = impulseSource.ImpulseDefinition.ImpulseDuration;
            if (duration > 0f)
                impulseSource.ImpulseDefinition.ImpulseDuration = duration;

            // The impulse is generated with the source's default velocity scaled by amplitude.
            impulseSource.GenerateImpulseWithForce(amplitude);
            impulseSource.ImpulseDefinition.ImpulseDuration = baseDuration;
        }

        public void SetObservingHellmet(byte? id, bool isClose = false)
        {
            // A repeated call with the same id and distance changes nothing.
            if (id == _currentId && _isClose == isClose)
                return;

            if (id == null)
            {
                // A null id clears both targets and gives the far camera priority.
                farCam.Target = new CameraTarget { TrackingTarget = null };
                nearCam.Target = new CameraTarget { TrackingTarget = null };
                _currentId = null;
                _isClose = false;
                farCam.Priority = ActiveCameraPriority;
                nearCam.Priority = IdleCameraPriority;
                return;
            }

            // If the id is not in the pool, the call changes nothing, including _currentId, so a
            // later call with the same id tries again.
            if (ObjectPool.Instance.HellmetPool.TryGetById(id.Value, out var hellmet))
            {
                farCam.Target = new CameraTarget { TrackingTarget = hellmet.VisualObject.transform };
                nearCam.Target = new CameraTarget { TrackingTarget = hellmet.VisualObject.transform };
                // Priorities 10 and 0 are swapped according to isClose, and Cinemachine shows the
                // camera with the higher priority.
                farCam.Priority = isClose ? IdleCameraPriority : ActiveCameraPriority;
                nearCam.Priority = isClose ? ActiveCameraPriority : IdleCameraPriority;
                _currentId = id;
                _isClose = isClose;
            }
        }

        // Loest beide virtuellen Kameras vom Ziel. Gleichzeitig wird der Spielerfokus geloest,
        // damit ein spaeteres SetObservingHellmet() desselben IDs kein Early-return ausloest.
        public void ClearObservingObject()
        {
            _currentId = null;
            _isClose = false;
            farCam.Target = new CameraTarget { TrackingTarget = null };
            nearCam.Target = new CameraTarget { TrackingTarget = null };
        }
    }
}
