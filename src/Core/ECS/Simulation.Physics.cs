/*
 * Advances every entity one tick of movement on the height map, in a fixed order: vehicles,
 * hellmets, boxes, projectiles, then the tick counter. Seated hellmets are pinned to their vehicle
 * and carried boxes to their carrier, so each group reads positions that the group before it
 * already moved this tick. Walk clamps horizontal motion to the map and refuses steep climbs. Fall
 * applies gravity and snaps to the ground.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Downward acceleration; lobbed projectiles use half of it.
        /// </summary>
        private const float Gravity = 20f;

        /// <summary>Moves everything one tick on the terrain, then advances the tick.</summary>
        public void Simulate(World w)
        {
            // Vehicles never call Fall: after walking, their height is set straight to the
            // terrain, so they never leave the ground.
            for (int v = 0; v < w._vehicleCount; v++)
            {
                ref var car = ref w._vehicles[v];
                Vector3 p = car._position;
                Walk(w, ref p, car._linearVelocity);
                car._position = new Vector3(p.X, w.GetMapHeight(p.X, p.Z), p.Z);
            }
            for (int i = 0; i < w._hellmetCount; i++)
            {
                ref var h = ref w._elbevo[i];
                int v = World.IndexOf(w._vehicles, w._vehicleCount, h._vehicleId);
                if (v >= 0)
                {
                    // Seated hellmets ride one unit above their vehicle, which the loop above has
                    // already moved.
                    h._position = w._vehicles[v]._position + new Vector3(0, 1, 0);
                    h._yaw = w._vehicles[v]._yaw;
                    continue;
                }
                // A dead hellmet keeps only its vertical speed, so it drops in place but does not
                // slide.
                if (h._health <= 0) h._linearVelocity = new Vector3(0, h._linearVelocity.Y, 0);
                Walk(w, ref h._position, h._linearVelocity);
                Fall(w, ref h._position, ref h._linearVelocity, out h._isGrounded);
            }
            for (int k = 0; k < w._boxCount; k++)
            {
                ref var box = ref w._boxes[k];
                int carrier = World.IndexOf(w._elbevo, w._hellmetCount, box._hellmetId);
                if (carrier >= 0)
                {
                    // Carried: 1.5 up and 1 ahead of the carrier.
                    ref var h = ref w._elbevo[carrier];
                    Vector2 f = Forward(h._yaw);
                    box._position = h._position + new Vector3(f.X, 1.5f, f.Y);
                    // A box dropped without a throw keeps this velocity and drifts until Fall
                    // grounds it.
                    box._linearVelocity = h._linearVelocity;
                    box._isGrounded = false;
                    continue;
                }
                // A loose box moves by its horizontal velocity without Walk's steepness check,
                // then is clamped to the map.
                box._position += new Vector3(box._linearVelocity.X, 0, box._linearVelocity.Z) * _dt;
                box._position = new Vector3(Math.Clamp(box._position.X, 0, w._width - 1), box._position.Y, Math.Clamp(box._position.Z, 0, w._height - 1));
                Fall(w, ref box._position, ref box._linearVelocity, out box._isGrounded);
                if (box._isGrounded) box._linearVelocity = Vector3.Zero;
            }
            for (int p = 0; p < w._projectileCount; p++)
            {
                ref var s = ref w._projectiles[p];
                // Lobbed shots lose speed at half gravity; all others fly in a straight line.
                if (WeaponStats.Of(s._weaponType).Lobbed) s._linearVelocity.Y -= Gravity * 0.5f * _dt;
                s._position += s._linearVelocity * _dt;
            }
            w._tick++;
        }

        /// <summary>
        /// Horizontal move within the map; a step up into a too-steep cell (a slope or a collider) is blocked.
        /// </summary>
        private void Walk(World w, ref Vector3 position, Vector3 velocity)
        {
            // Clamping comes before the check, so a move past the map edge is cut short at the
            // border rather than refused.
            float x = Math.Clamp(position.X + velocity.X * _dt, 0, w._width - 1);
            float z = Math.Clamp(position.Z + velocity.Z * _dt, 0, w._height - 1);
            // Example: standing at height 2, a steep target cell 2.3 high is accepted, but one 2.5
            // high is refused and the position stays unchanged.
            if (w.GetIsTooSteep((int)x, (int)z) && w.GetMapHeight(x, z) > position.Y + 0.4f) return;
            position.X = x;
            position.Z = z;
        }

        private void Fall(World w, ref Vector3 position, ref Vector3 velocity, out bool grounded)
        {
            velocity.Y -= Gravity * _dt;
            position.Y += velocity.Y * _dt;
            float ground = w.GetMapHeight(position.X, position.Z);
            grounded = position.Y <= ground;
            if (!grounded) return;
            // Walking down a slope keeps the feet on the ground instead of falling in steps.
            position.Y = ground;
            velocity.Y = 0;
        }
    }
}
