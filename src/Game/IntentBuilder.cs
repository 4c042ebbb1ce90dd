using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Utils;
using Elbevo.UI.Screens;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Elbevo.Game
{
    /// <summary>
    /// Turns the player's input into one Intent per tick; button presses are latched between ticks
    /// and cleared after each collection.
    /// </summary>
    public class IntentBuilder
    {
        // Mindestweg des Mauszeigers (Pixel) seit Öffnen des Baurads, bevor eine Richtung zählt.
        private const float WheelMouseDeadZone = 40f;
        
        // Totzone des Sticks für die Baurad-Richtung; filtert das Mittelstellungsrauschen.
        private const float WheelStickDeadZone = 0.5f;

        private PlayerInput _input;
        private int _localPlayerId;
        private IBuildWheel _buildWheel;
        private Vector2 _wheelAnchor;

        public event System.Action SwitchHellmetPressed;

        // One-Shot-Flanken bis zum nächsten Intent
        private bool _switchHellmetPerformed;
        private bool _carryPerformed;
        private bool _destroyPerformed;
        private bool _actionPerformed;
        private bool _switchTaskPerformed;
        private BoxBuildType _selectedBuildOrder;
        
        // Menü-Taste gedrückt.
        public event System.Action MenuPressed;
        
        // --- Input Lock ------------------------------------------------------------------------------------
        /// <summary>
        /// Sperrt den Input des Spielers, z.B. während Countdown oder Missionsanalyse.
        /// False → normaler Input + Edge-Trigger-Weitergabe.
        /// True  → Intent ist ein leerer Tick, Kamera-Rotation wird ignoriert, das Baurad wird geschlossen
        ///         und One-Shots werden verworfen.
        /// </summary>
        public bool InputLocked { get; set; }

        public void Init(PlayerInput input, int localPlayerId, IBuildWheel buildWheel)
        {
            _input = input;
            _localPlayerId = localPlayerId;
            _buildWheel = buildWheel;
            // The action map must be enabled before the lookups below, or the actions never fire.
            _input.actions.FindActionMap("Player").Enable();
                
            _input.actions["Destroy"].performed += DestroyPerformed;
            _input.actions["Carry"].performed += CarryPerformed;
            _input.actions["SwitchHellmet"].performed += SwitchHellmetPerformed;
            _input.actions["Action"].performed += ActionPerformed;
            // The wheel opens on press (started) and picks on release (canceled), so both phases
            // are needed.
            _input.actions["SwitchTask"].started += SwitchTaskStarted;
            _input.actions["SwitchTask"].canceled += SwitchTaskReleased;
            _input.actions["RotateCamRight"].performed += RotateCamRight;
            _input.actions["RotateCamLeft"].performed += RotateCamLeft;
            _input.actions["Menu"].performed += MenuPerformed;
        }

        public void UnregisterEvents()
        {
            // Guards against a call before Init, when there is no input to detach from.
            if(!_input) return;
            
            _input.actions["Destroy"].performed -= DestroyPerformed;
            _input.actions["Carry"].performed -= CarryPerformed;
            _input.actions["SwitchHellmet"].performed -= SwitchHellmetPerformed;
            _input.actions["Action"].performed -= ActionPerformed;
            _input.actions["SwitchTask"].started -= SwitchTaskStarted;
            _input.actions["SwitchTask"].canceled -= SwitchTaskReleased;
            _input.actions["RotateCamRight"].performed -= RotateCamRight;
            _input.actions["RotateCamLeft"].performed -= RotateCamLeft;
            _input.actions["Menu"].performed -= MenuPerformed;
        }

        // --- Eingabe verarbeiten ----------------------------------------------------------------------
        /// <summary>
        /// Liest alle Eingaben (Move/ Look/ Attack etc.) und baut daraus den Intent für den aktuellen Tick.
        /// </summary>
        /// <returns>Intent für den aktuellen Tick.</returns>
        public Intent CollectInput(World world, Camera cam)
        {
            // Bei gesperrtem Input werden alle One-Shots verworfen und das Baurad geschlossen,
            // sonst landen alte Events im ersten freien Tick.
            if (InputLocked)
            {
                if (_buildWheel != null && _buildWheel.IsOpen)
                {
                    // The selection is discarded, so a wheel open at lock time never becomes a
                    // build order.
                    _buildWheel.Close(out _);
                }
                ClearOneShots();
                // The tick stays the world tick, so locked ticks still advance in sequence with no
                // actions.
                return new Intent(world._tick, System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero, false, false, false, false, false, false, false, BoxBuildType.None);
            }
            
            // Offenes Baurad: aktuelle Richtung weitergeben
            if (_buildWheel != null && _buildWheel.IsOpen)
            {
                // The direction is passed on every tick while the wheel is open, so the highlight
                // follows the pointer.
                _buildWheel.Aim(ReadWheelDirection());
            }
            
            Vector2 move = _input.actions["Move"].ReadValue<Vector2>();
            world.GetBaseById((byte)_localPlayerId, out BaseState localPlayer);
            System.Numerics.Vector2 look = System.Numerics.Vector2.Zero;
            bool inVehicle = false;

            // An index of -1 means no active hellmet; look then stays zero and the vehicle check
            // is skipped.
            if (localPlayer._activeHellmetIndex != -1)
            {
                byte hellmetid = localPlayer._hellmetIds[localPlayer._activeHellmetIndex];
                world.GetHellmetById(hellmetid, out ElbeVotate hellmet);
                look = GetLook(world, hellmet, cam);
                inVehicle = hellmet._vehicleId != 0;
            }

            // Tiny stick noise becomes exactly zero, so the simulation sees a clean stop.
            if (move.sqrMagnitude < 1e-12f)
            {
                move = Vector2.zero;
            }
            
            // Im Fahrzeug: WASD arbeitet chassisrelativ -> W fährt geradeaus, auch nach einem
            // Kamera-Schwenk.
            System.Numerics.Vector2 controllerInput;
            if (inVehicle)
            {
                controllerInput = new System.Numerics.Vector2(move.x, move.y);
            }
            else
            {
                // Sonst: Bewegung relativ zur Kamera
                Vector3 moveWorld = Quaternion.Euler(0, cam.transform.eulerAngles.y, 0) * new Vector3(move.x, 0, move.y);
                // Only the camera yaw is used, so camera pitch does not shorten the movement
                // vector; a diagonal is clamped to length 1.
                controllerInput = new System.Numerics.Vector2(moveWorld.x, moveWorld.z).ClampMagnitude(1);
            }

            // Analog triggers count as pressed only past half travel.
            bool isAttacking = _input.actions["Attack"].ReadValue<float>() > 0.5f;
                
            bool isJumping = _input.actions["Jump"].ReadValue<float>() > 0.5f;
            // Fahrzeug-Aufbau: beide Achsen werden gelesen und weitergereicht.
            System.Numerics.Vector2 rotateVehicleTop = new System.Numerics.Vector2(
                _input.actions["RotateVehicleTop"].ReadValue<float>(),
                _input.actions["AimVehicleTop"].ReadValue<float>());

            Intent intent = new Intent(world._tick, controllerInput, look, rotateVehicleTop, isJumping, _carryPerformed,
                                       isAttacking, _switchHellmetPerformed, _destroyPerformed, _actionPerformed,
                                       _switchTaskPerformed, _selectedBuildOrder);
                
            // Latches are cleared only after the Intent is built, so each press reaches exactly
            // one tick.
            ClearOneShots();
            return intent;
        }
        
        private void ClearOneShots()
        {
            _switchHellmetPerformed = false;
            _carryPerformed = false;
            _destroyPerformed = false;
            _actionPerformed = false;
            _switchTaskPerformed = false;
            _selectedBuildOrder = BoxBuildType.None;
        }

        private System.Numerics.Vector2 GetLook(World world, ElbeVotate hellmet, Camera cam)
        {
            if (_input.currentControlScheme == "Keyboard&Mouse")

            {
                // Mausposition -> Ray -> Schnittpunkt mit der Bodenebene, danach die Heightmap abtasten.
                // Dorthin, wo der Cursor trifft, schaut der Helm.
                Vector2 mousePos = Mouse.current.position.ReadValue();
                Ray ray = cam.ScreenPointToRay(mousePos);
                // boden-ebene auf Y=0, für ersten Schnittpunkt
                Plane floorPlane = new Plane(Vector3.up, Vector3.zero);
                
                // A ray parallel to or pointing away from the floor plane misses, and look falls
                // back to zero.
                if (floorPlane.Raycast(ray, out float hitDistance))
                {
                    Vector3 floorPoint = ray.GetPoint(hitDistance);

                    // 1) Maus außerhalb der Karte -> Boden-Punkt als Richtung.
                    if (floorPoint.x < 0 || floorPoint.x >= world._width - 1 || floorPoint.z < 0 || floorPoint.z >= world._height - 1)
                    {
                        Vector3 lookDir = floorPoint - hellmet._position.FromVec3();
                        return new System.Numerics.Vector2(lookDir.x, lookDir.z).Normalized();
                    }
                    
                    // 2) Strahl gegen die Heightmap laufen lassen.
                    System.Numerics.Vector3? hitPos = RaycastHeightmap(ray, world);

                    if (hitPos != null)
                    {
                        // Richtung vom Kopf zum Auftreffpunkt im Boden
                        System.Numerics.Vector3 lookdir = hitPos.Value - hellmet._position;
                        return new System.Numerics.Vector2(lookdir.X, lookdir.Z).Normalized();
                    }
                }
                // Zero look means no new direction this tick.
                return System.Numerics.Vector2.Zero;
            }
            else
            {
                // Controller: Look-Stick relativ zur Kamera
                Vector2 lookInput = _input.actions["Look"].ReadValue<Vector2>();
                
                if (lookInput.sqrMagnitude < 1e-12f)
                {
                    return System.Numerics.Vector2.Zero;
                }
                Vector3 lookWorld = Quaternion.Euler(0, cam.transform.eulerAngles.y, 0) * new Vector3(lookInput.x, 0, lookInput.y);
                // The controller look is not normalized, so stick deflection carries on as
                // magnitude.
                return new System.Numerics.Vector2(lookWorld.x, lookWorld.z);
            }

        }
        
        private void DestroyPerformed(InputAction.CallbackContext context)
        {
            _destroyPerformed = true;
        }
        
        
        private void CarryPerformed(InputAction.CallbackContext context)
        {
            _carryPerformed = true;
        }

        private void SwitchHellmetPerformed(InputAction.CallbackContext context)
        {
            _switchHellmetPerformed = true;
          
            // Bei gesperrtem Input kein Event nach außen.
            if (InputLocked) return;
            
            SwitchHellmetPressed?.Invoke();
        }
        
        private void ActionPerformed(InputAction.CallbackContext context)
        {
            _actionPerformed = true;
        }

        /// Öffnet das Baurad; bei Maus am Mauszeiger verankert.
        private void SwitchTaskStarted(InputAction.CallbackContext context)
        {
            // While locked the wheel does not open, so its release finds it closed and selects
            // nothing.
            if (InputLocked || _buildWheel == null) return;
            // Maus: Anker am Mauszeiger, die Richtung wird ab hier gemessen. Gamepad: ohne Anker.
            if (UsesMouse && Mouse.current != null)
            {
                // The anchor is stored so ReadWheelDirection measures the offset from the point
                // where the wheel opened.
                _wheelAnchor = Mouse.current.position.ReadValue();
                _buildWheel.Open(_wheelAnchor);
            }
            else
            {
                _buildWheel.Open(null);
            }
        }

        private bool UsesMouse => _input.currentControlScheme == "Keyboard&Mouse";

        /// Schließt das Baurad und übernimmt die Auswahl für den nächsten Intent.
        private void SwitchTaskReleased(InputAction.CallbackContext context)
        {
            if (_buildWheel == null || !_buildWheel.IsOpen) return;
            // A false result from Close means no choice was made, so no order or switch flag is
            // set.
            if (!_buildWheel.Close(out BoxBuildType selected)) return;
            
            _selectedBuildOrder = selected;
            _switchTaskPerformed = true;
        }

        /// <summary>
        /// Richtung fürs Baurad: bei Maus der Weg seit dem Öffnen, beim Gamepad der Look-Stick.
        /// Ausschläge innerhalb der Totzone zählen nicht.
        /// </summary>
        private Vector2 ReadWheelDirection()
        {
            if (UsesMouse)
            {
                if (Mouse.current == null) return Vector2.zero;
                Vector2 offset = Mouse.current.position.ReadValue() - _wheelAnchor;
                // Example: a 30 px offset stays inside the 40 px dead zone and selects nothing;
                // the offset is returned unnormalized.
                return offset.magnitude < WheelMouseDeadZone ? Vector2.zero : offset;
            }
            Vector2 stick = _input.actions["Look"].ReadValue<Vector2>();
            return stick.magnitude < WheelStickDeadZone ? Vector2.zero : stick;
        }

        private void MenuPerformed(InputAction.CallbackContext context)
        {
            MenuPressed?.Invoke();
        }
        
        // --- Kamera-Rotation ---------------------------------------------------------------------------------
        private void RotateCamRight(InputAction.CallbackContext context)
        {
            if (InputLocked) return;
            
            CameraManager.Instance.RotateRight();
        }

        private void RotateCamLeft(InputAction.CallbackContext context)
        {
            if (InputLocked) return;
            
            CameraManager.Instance.RotateLeft();
        }
        
        // Raymarching in festen Schritten gegen die Heightmap
        private System.Numerics.Vector3? RaycastHeightmap(Ray ray, World world)
        {
            // Schrittweite (in Metern)
            float stepsize = 0.5f;
            float maxDistance = 30f;
            float t = 0f;

            // At most 60 steps of 0.5 m; a slope thinner than a step can be stepped over.
            while (t < maxDistance)
            {
                // Aktueller Schritt im Raum
                Vector3 currentPoint = ray.origin + ray.direction * t;

                // Samples outside the map are skipped, not ended, so a ray that enters the map
                // from outside still hits it.
                if (currentPoint.x < 0 || currentPoint.x >= world._width - 1 || currentPoint.z < 0 || currentPoint.z >= world._height - 1)
                {
                    t += stepsize;
                    continue;
                }

                // Höhe abfragen
                float mapHeight = world.GetMapHeight(currentPoint.x, currentPoint.z);
                if (currentPoint.y > mapHeight)
                {
                    t += stepsize; // Noch über dem Boden -> einen Schritt weiter
                }
                else
                {
                    // Treffer
                    return new System.Numerics.Vector3(currentPoint.x, mapHeight, currentPoint.z);
                }
            }

            return null; // Kein Boden getroffen
        }
    }
}
