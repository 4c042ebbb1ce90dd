/*
 * Turns each tick's player input and AI choices into velocities, facing and action flags on the
 * world's hellmets, vehicles and bases. Decide first clears the tick's event lists and spawn
 * counter, then applies the local human's base-level choices. It then walks every hellmet: the one
 * the local human steers goes through Control, and the others that are decided locally go through
 * Think. Last, the bot bases pick their build order. Think picks one goal in a fixed priority and
 * turns it into a flat velocity towards a target point with a stop distance. The nearest-thing
 * helpers scan the world arrays one by one, and Yaw and Forward use the same angle convention, so
 * a facing computed from a direction maps back to that direction.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS
{
    /// <summary>
    /// The rules of play. One tick: Decide (player intent and AI), BuildSensors, System (rules;
    /// spawns and despawns are queued for the id provider), Simulate (movement, then _tick++).
    /// Networked, only the local player's base is decided here; the server decides the rest.
    /// </summary>
    public sealed partial class Simulation
    {
        /// <summary>
        /// Speeds are world units per second; the turn and turret rates are radians per second and
        /// are scaled by _dt each tick.
        /// </summary>
        private const float HellmetSpeed = 5f, JumpSpeed = 6f, TankSpeed = 6f, TankTurnRate = 2f, TurretRate = 2f;
        /// <summary>
        /// Distances in world units.
        /// </summary>
        private const float AggroRange = 9f, CarryRange = 1.5f, BuildRange = 2f, PickupRange = 1.5f, BoardRange = 2.5f;

        private readonly Action<string> _log;
        private readonly bool _isNetworked;
        private readonly float _dt;

        public Simulation(Action<string> log, bool isNetworked, int tickRate)
        {
            _log = log;
            _isNetworked = isNetworked;
            // _dt is the seconds one tick covers; for example, a tickRate of 20 gives 0.05.
            _dt = 1f / tickRate;
        }

        public void Decide(World w, byte localPlayerId, Intent input)
        {
            // Events belong to the tick that makes them.
            w._hitScanEvents.Clear();
            w._meleeEvents.Clear();
            w._spawnSequence = 0;

            // Player ids are 1-based and index bases at id - 1, so an id of 0 gives -1 and is
            // skipped, as is a bot base.
            int local = localPlayerId - 1;
            if (local >= 0 && local < w._baseCount && !w._bases[local]._isBot)
            {
                ref var b = ref w._bases[local];
                if (input._switchHellmet) SwitchHellmet(ref b);
                if (input._switchTask) b._buildOrder = input._buildOrder;
            }

            for (int i = 0; i < w._hellmetCount; i++)
            {
                ref var h = ref w._elbevo[i];
                if (_isNetworked && h._baseId != localPlayerId) continue; // other players' hellmets are decided elsewhere
                // The flags are cleared every tick, so an action lasts one tick unless Control or
                // Think sets it again; a dead hellmet keeps them false and its velocity is left
                // untouched.
                h._attack = h._carry = h._action = h._destroy = false;
                if (h._health <= 0) continue;
                ref var b = ref w._bases[h._baseId - 1];
                // Only the hellmet a human base has selected counts as steered; a bot base never
                // has a steered hellmet.
                bool steered = !b._isBot && b._activeHellmetIndex == h._slot;
                if (h._baseId == localPlayerId && steered) Control(w, ref h, input);
                else if (!_isNetworked || h._baseId == localPlayerId)
                {
                    if (steered) h._linearVelocity = new Vector3(0, h._linearVelocity.Y, 0); // a player without input stands
                    else Think(w, ref h, ref b);
                }
            }

            // Bots build hellmets until their slots are full, then rifles.
            for (int i = 0; i < w._baseCount; i++)
                if (w._bases[i]._isBot && (!_isNetworked || w._bases[i]._id == localPlayerId))
                    w._bases[i]._buildOrder = Array.IndexOf(w._bases[i]._hellmetIds, (byte)0) >= 0 ? BoxBuildType.BuildWall : BoxBuildType.Rifle;
        }

        /// <summary>
        /// Steps round-robin from the slot after the active one and takes the first occupied slot.
        /// With 4 slots and active slot 3 it tries 0, 1 and 2, and tries 3 itself last; if every
        /// slot is empty the index stays as it was.
        /// </summary>
        private static void SwitchHellmet(ref BaseState b)
        {
            for (int k = 1; k <= b._hellmetIds.Length; k++)
            {
                int slot = (b._activeHellmetIndex + k) % b._hellmetIds.Length;
                if (b._hellmetIds[slot] == 0) continue;
                b._activeHellmetIndex = (sbyte)slot;
                return;
            }
        }

        private void Control(World w, ref ElbeVotate h, Intent input)
        {
            // The action flags are copied even in a vehicle; only movement differs between the two
            // branches below.
            h._attack = input._attack;
            h._carry = input._carry;
            h._action = input._action;
            h._destroy = input._destroy;
            // IndexOf returns -1 when no vehicle has the hellmet's _vehicleId, which means the
            // hellmet is on foot.
            int v = World.IndexOf(w._vehicles, w._vehicleCount, h._vehicleId);
            if (v >= 0)
            {
                // Chassis-relative: x steers, y drives; the turret turns on its own axes.
                ref var car = ref w._vehicles[v];
                car._yaw += input._move.X * TankTurnRate * _dt;
                Vector2 f = Forward(car._yaw) * input._move.Y * TankSpeed;
                // The chassis gets no vertical velocity, and the hellmet's own velocity is left as
                // it was while it sits in the vehicle.
                car._linearVelocity = new Vector3(f.X, 0, f.Y);
                car._turretYaw += input._rotateVehicleTop.X * TurretRate * _dt;
                // Pitch is kept between -0.2 and 0.6 radians.
                car._turretPitch = Math.Clamp(car._turretPitch + input._rotateVehicleTop.Y * TurretRate * _dt, -0.2f, 0.6f);
                return;
            }
            Vector2 move = input._move.ClampMagnitude(1) * HellmetSpeed;
            // A jump starts only on the ground; otherwise the current vertical velocity is kept,
            // so stick input never cancels a rise or fall already under way.
            float vy = input._jump && h._isGrounded ? JumpSpeed : h._linearVelocity.Y;
            h._linearVelocity = new Vector3(move.X, vy, move.Y);
            // A zero look vector keeps the old facing instead of snapping it to Atan2(0, 0) = 0.
            if (input._look != Vector2.Zero) h._yaw = Yaw(input._look);
        }

        /// <summary>
        /// The hellmet AI: fight an enemy in range, pick up a nearby item, bring a carried box
        /// home and build it, fetch a free box; bots without a box attack the nearest enemy house.
        /// </summary>
        private void Think(World w, ref ElbeVotate h, ref BaseState b)
        {
            ref var ai = ref h._hellmetAi;
            Vector2 me = Flat(h._position);
            var weapon = WeaponStats.Of(h._weaponType);
            // _enemyInRangeId is set outside this method; if no hellmet has that id, enemy is -1
            // and the combat state is None.
            int enemy = World.IndexOf(w._elbevo, w._hellmetCount, h._enemyInRangeId);
            ai._playerInAggroRange = enemy >= 0;
            ai._combatState = enemy >= 0 ? CombatState.Engaging : CombatState.None;
            Vector2 target;
            bool attack = false;
            float stopAt = 0.5f;

            if (h._vehicleId != 0)
            {
                // This returns before the velocity code runs, so the hellmet does not move on its
                // own this tick and its attack flag stays false.
                h._action = true; // the AI does not drive: it leaves the vehicle
                return;
            }
            // A hellmet carrying a box ignores enemies and keeps going home with the box.
            if (enemy >= 0 && h._carryingBoxId == 0)
            {
                target = Flat(w._elbevo[enemy]._position);
                // It closes to 70% of range and fires from full range: with the rifle's 18 it
                // stops at 12.6 and attacks from 18 inward.
                stopAt = weapon.Range * 0.7f;
                attack = Vector2.Distance(me, target) <= weapon.Range;
            }
            else if (h._carryingBoxId != 0)
            {
                ai._baseStep = BaseMoveStep.Home;
                ai._buildStep = BuildStep.Carrying;
                target = Cell(b._constructionSurface);
                stopAt = BuildRange * 0.6f;
                // Home reached (or no house to build for any more): build or drop the box.
                h._carry = Vector2.Distance(me, target) <= BuildRange * 0.75f || !b.HasStandingHouse;
            }
            else if (NearestItem(w, me, 6f, out Vector2 item))
            {
                target = item;
                stopAt = 0.2f;
            }
            else if (b.HasStandingHouse && (!b._isBot || h._slot % 2 == 0) && NearestFreeBox(w, me, out Vector2 box))
            {
                ai._baseStep = BaseMoveStep.ToBox;
                ai._buildStep = BuildStep.None;
                target = box;
                stopAt = 0.3f;
                // Carry is pressed as soon as a box is in range, even before the hellmet reaches
                // the box position.
                h._carry = h._boxInRangeId != 0;
            }
            else if (b._isBot && NearestEnemyHouse(w, h._baseId, me, out Vector2 house))
            {
                ai._baseStep = BaseMoveStep.Attack;
                target = house;
                stopAt = Math.Max(1f, weapon.Range * 0.6f);
                // With melee range 1.6, it stops at Max(1, 0.96) = 1 and attacks from Max(1.8,
                // 1.28) = 1.8.
                attack = Vector2.Distance(me, target) <= Math.Max(1.8f, weapon.Range * 0.8f);
            }
            else
            {
                ai._baseStep = BaseMoveStep.Idle;
                target = Cell(b._constructionSurface) + new Vector2(2, 2);
                stopAt = 1f;
            }

            ai._targetNode = target;
            Vector2 to = target - me;
            Vector2 dir = to.Normalized();
            // Full speed until within stopAt, then a dead stop; vertical velocity is kept for
            // jumping and falling.
            Vector2 velocity = to.Length() > stopAt ? dir * HellmetSpeed : Vector2.Zero;
            h._linearVelocity = new Vector3(velocity.X, h._linearVelocity.Y, velocity.Y);
            if (dir != Vector2.Zero) h._yaw = Yaw(dir);
            ai._look = dir;
            h._attack = attack;
        }

        /// <summary>
        /// best starts at range and the comparison is strict, so an item exactly at range does not
        /// count, and the method returns true only when some item was closer.
        /// </summary>
        private static bool NearestItem(World w, Vector2 from, float range, out Vector2 at)
        {
            at = default;
            float best = range;
            for (int i = 0; i < w._itemCount; i++)
            {
                float d = Vector2.Distance(from, Flat(w._items[i]._position));
                if (d < best) { best = d; at = Flat(w._items[i]._position); }
            }
            return best < range;
        }

        private static bool NearestFreeBox(World w, Vector2 from, out Vector2 at)
        {
            at = default;
            float best = float.MaxValue;
            for (int i = 0; i < w._boxCount; i++)
            {
                // Boxes that a hellmet already holds are not free.
                if (w._boxes[i]._hellmetId != 0) continue;
                float d = Vector2.Distance(from, Flat(w._boxes[i]._position));
                if (d < best) { best = d; at = Flat(w._boxes[i]._position); }
            }
            return best < float.MaxValue;
        }

        private static bool NearestEnemyHouse(World w, byte baseId, Vector2 from, out Vector2 at)
        {
            at = default;
            float best = float.MaxValue;
            for (int i = 0; i < w._baseCount; i++)
            {
                // Only standing houses of bases that CanDamage allows for this base are
                // candidates; if there are none, the method returns false.
                if (!w._bases[i].HasStandingHouse || !CanDamage(w, baseId, w._bases[i]._id)) continue;
                float d = Vector2.Distance(from, Cell(w._bases[i]._baseHousePosition));
                if (d < best) { best = d; at = Cell(w._bases[i]._baseHousePosition); }
            }
            return best < float.MaxValue;
        }

        // Yaw in radians, 0 = +z, clockwise seen from above (Unity's rotation about y).
        private static float Yaw(Vector2 dir) => MathF.Atan2(dir.X, dir.Y);
        /// <summary>
        /// Forward(Yaw(d)) points along d: yaw 0 gives (0, 1), which is +z.
        /// </summary>
        private static Vector2 Forward(float yaw) => new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        /// <summary>
        /// Drops the height: world x and z become the 2D x and y.
        /// </summary>
        private static Vector2 Flat(Vector3 v) => new Vector2(v.X, v.Z);
        private static Vector2 Cell(MathTypes.ShortVector2 p) => new Vector2(p._x, p._y);
    }
}
