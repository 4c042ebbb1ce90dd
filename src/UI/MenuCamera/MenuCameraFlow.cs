/*
 * Moves the menu camera, which is this object, to the point configured for a MenuStation. MoveTo
 * records the start pose and resets _progress, and Update then interpolates towards the target
 * over travelSeconds. A reserved route overrides requested stations until it is requested itself
 * or cleared, and ClearRoute then returns to the last requested station.
 */
using System;
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Faehrt die Menuekamera (dieses Objekt) zu der Station, die zum gerade gezeigten Bildschirm
    /// gehoert. Eine reservierte Route geht vor: bis ihr Ziel selbst angefordert oder die Route
    /// zurueckgenommen wird, faehrt die Kamera dorthin statt zu den Zwischenstationen.
    /// </summary>
    public class MenuCameraFlow : MonoBehaviour
    {
        [Serializable]
        public struct StationPoint
        {
            public MenuStation station;
            public Transform point;
        }

        [Tooltip("Je Station der Punkt, an dem die Kamera steht. Stationen ohne Punkt lassen die Kamera, wo sie ist.")]
        [SerializeField] private StationPoint[] stations = new StationPoint[0];
        /// <summary>
        /// At zero or below, Update jumps straight to the target in one frame.
        /// </summary>
        [SerializeField] private float travelSeconds = 0.8f;

        /// <summary>
        /// The last station requested, kept so ClearRoute can return to it. Before any request it
        /// holds the enum's default value.
        /// </summary>
        private MenuStation _requested;
        private MenuStation? _reserved;
        private Transform _target;
        private Vector3 _fromPosition;
        private Quaternion _fromRotation;
        /// <summary>
        /// Starts at 1, meaning no trip is running.
        /// </summary>
        private float _progress = 1f;

        public void RequestStation(MenuStation station)
        {
            _requested = station;
            // Example: after ReserveRoute(B), RequestStation(A) still heads for B.
            // RequestStation(B) then clears the reservation and heads for B.
            if (_reserved == station) _reserved = null;
            MoveTo(_reserved ?? station);
        }

        public void ReserveRoute(MenuStation destination)
        {
            _reserved = destination;
            MoveTo(destination);
        }

        public void ClearRoute()
        {
            _reserved = null;
            MoveTo(_requested);
        }

        private void MoveTo(MenuStation station)
        {
            // With no entry for the station, Array.Find returns a default StationPoint whose point
            // is null. Duplicate entries resolve to the first one.
            var point = Array.Find(stations, s => s.station == station).point;
            // Asking again for the current target does not restart the trip.
            if (!point || point == _target) return;
            _target = point;
            // The trip starts from the current pose, so switching target mid-trip carries on from
            // where the camera is.
            _fromPosition = transform.position;
            _fromRotation = transform.rotation;
            _progress = 0f;
        }

        private void Update()
        {
            if (!_target || _progress >= 1f) return;
            // Progress grows linearly with time. With travelSeconds 0.8 and a 0.016 s frame, each
            // frame adds 0.02, so the trip takes about 50 frames.
            _progress = travelSeconds > 0f ? Mathf.Min(1f, _progress + Time.deltaTime / travelSeconds) : 1f;
            transform.SetPositionAndRotation(Vector3.Lerp(_fromPosition, _target.position, _progress),
                Quaternion.Slerp(_fromRotation, _target.rotation, _progress));
        }
    }
}
