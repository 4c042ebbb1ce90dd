/*
 * Applies the game rules for one tick on top of the movement step. BuildSensors fills each
 * hellmet's nearest free box, item, free own-base vehicle and damageable enemy. System then uses
 * those ids to carry, destroy, board, pick up and fire, and afterwards runs vehicles, projectiles,
 * towers, bases and box spawners in turn. All damage passes through CanDamage and the Damage
 * methods, which also count deaths and kills. Removal is never done in place: Despawn queues
 * prediction ids, and its false return keeps an entity from being consumed or rewarded twice in
 * one tick.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;

namespace Elbevo.Core.ECS
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// CrushDamage equals full health, so it kills a non-super hellmet in one blow, while a
        /// super one takes half.
        /// </summary>
        private const short DeathTicks = 64, TowerCooldown = 48, TowerDamage = 8, TankDamage = 25, TankCooldown = 32, CrushDamage = 100;
        /// <summary>
        /// Distances are in map units on the flat X-Z plane; the radii are target sizes for rays,
        /// proximity checks and explosions.
        /// </summary>
        private const float TowerRange = 10f, TankRange = 16f, CrushRange = 1.2f, HouseRadius = 1.5f, HellmetRadius = 0.6f, VehicleRadius = 1.2f;
        private const int BoxSpawnTicks = 320;

        /// <summary>What each living hellmet has in range this tick, and whether it stands on the ground.</summary>
        public void BuildSensors(World w)
        {
            for (int i = 0; i < w._hellmetCount; i++)
            {
                ref var h = ref w._elbevo[i];
                Vector2 me = Flat(h._position);
                // Grounded is worked out again here with a small tolerance, so a hellmet resting
                // on the terrain still counts after float rounding.
                h._isGrounded = h._position.Y <= w.GetMapHeight(h._position.X, h._position.Z) + 0.01f;
                // All four ids are cleared every tick, so a dead or seated hellmet ends up with no
                // targets.
                h._boxInRangeId = h._itemInRangeId = h._vehicleInRangeId = h._enemyInRangeId = 0;
                if (h._health <= 0 || h._vehicleId != 0) continue;
                // Each search starts at its range limit and shrinks as Closer finds nearer
                // candidates, so each id ends as the nearest match within range, or 0.
                float box = CarryRange, item = PickupRange, car = BoardRange, enemy = AggroRange;
                for (int k = 0; k < w._boxCount; k++)
                    if (w._boxes[k]._hellmetId == 0 && Closer(me, w._boxes[k]._position, ref box)) h._boxInRangeId = w._boxes[k]._id;
                for (int k = 0; k < w._itemCount; k++)
                    if (Closer(me, w._items[k]._position, ref item)) h._itemInRangeId = w._items[k]._id;
                for (int k = 0; k < w._vehicleCount; k++)
                    if (w._vehicles[k]._driverId == 0 && w._vehicles[k]._baseId == h._baseId && Closer(me, w._vehicles[k]._position, ref car))
                        h._vehicleInRangeId = w._vehicles[k]._id;
                for (int k = 0; k < w._hellmetCount; k++)
                {
                    ref var o = ref w._elbevo[k];
                    // A hellmet never targets itself or its own base, because CanDamage rejects
                    // equal bases.
                    if (o._health > 0 && o._vehicleId == 0 && CanDamage(w, h._baseId, o._baseId) && Closer(me, o._position, ref enemy))
                        h._enemyInRangeId = o._id;
                }
            }
        }

        private static bool Closer(Vector2 from, Vector3 to, ref float best)
        {
            // Only a strictly nearer entity wins, so on a tie the earlier one in the array stays
            // chosen.
            float d = Vector2.Distance(from, Flat(to));
            if (d >= best) return false;
            best = d;
            return true;
        }

        /// <summary>
        /// Damage goes to other bases only: to enemies always, to allies only with friendly fire.
        /// </summary>
        public static bool CanDamage(World w, byte attackerBase, byte targetBase) =>
            attackerBase != targetBase && (w._friendlyFire || w._bases[attackerBase - 1]._team == 0 || w._bases[attackerBase - 1]._team != w._bases[targetBase - 1]._team);

        /// <summary>
        /// BuildSensors must run first in the tick, because most actions here read its in-range
        /// ids. Hellmets act in array order, so an earlier hellmet wins a contested box or item.
        /// </summary>
        public void System(World w)
        {
            for (int i = 0; i < w._hellmetCount; i++)
            {
                ref var h = ref w._elbevo[i];
                if (h._health <= 0)
                {
                    // Dead hellmets only count down the timer set at death; at zero they are
                    // queued for removal, and they never act.
                    if (--h._deathTimer <= 0) Despawn(w, h._predictionId);
                    continue;
                }
                if (h._cooldown > 0) h._cooldown--;
                // A seated hellmet only gives vehicle orders; carrying, boarding, pickups and hand
                // weapons are skipped.
                if (h._vehicleId != 0) { VehicleOrders(w, ref h); continue; }
                if (h._carry) Carry(w, ref h);
                if (h._destroy) DestroyBox(w, ref h);
                if (h._action) Board(w, ref h);
                if (h._itemInRangeId != 0) PickUp(w, ref h);
                // Firing needs free hands: a carried box blocks every weapon, melee included.
                if (h._attack && h._cooldown == 0 && h._carryingBoxId == 0) Fire(w, ref h);
            }
            // The world-wide steps run after all hellmets have acted, so a projectile fired this
            // tick is already checked for hits in Projectiles.
            Vehicles(w);
            Projectiles(w);
            Towers(w);
            Bases(w);
            SpawnBoxes(w);
        }

        private void Carry(World w, ref ElbeVotate h)
        {
            // Carry is a toggle: with a box in hand it releases that box, otherwise it grabs the
            // nearest free box from the sensors.
            int k = World.IndexOf(w._boxes, w._boxCount, h._carryingBoxId);
            if (k >= 0)
            {
                ref var b = ref w._bases[h._baseId - 1];
                h._carryingBoxId = 0;
                w._boxes[k]._hellmetId = 0;
                // A release within BuildRange of the base's construction surface, while the house
                // stands, turns the box into a build.
                if (b.HasStandingHouse && Vector2.Distance(Flat(h._position), Cell(b._constructionSurface)) <= BuildRange)
                {
                    // Despawn guards the build: a box already queued this tick gives no second
                    // reward, though it is still released.
                    if (Despawn(w, w._boxes[k]._predictionId)) Build(w, ref b);
                    return;
                }
                // Anywhere else the box is thrown ahead.
                Vector2 f = Forward(h._yaw) * 4f;
                w._boxes[k]._linearVelocity = new Vector3(f.X, 3f, f.Y);
                w._boxes[k]._isGrounded = false;
                return;
            }
            k = World.IndexOf(w._boxes, w._boxCount, h._boxInRangeId);
            // A box that someone else picked up earlier this tick is not taken.
            if (k < 0 || w._boxes[k]._hellmetId != 0) return;
            w._boxes[k]._hellmetId = h._id;
            h._carryingBoxId = h._boxInRangeId;
        }

        private static void DestroyBox(World w, ref ElbeVotate h)
        {
            // Destroys the carried box, or, when none is carried, the nearest free box in range.
            int k = World.IndexOf(w._boxes, w._boxCount, h._carryingBoxId != 0 ? h._carryingBoxId : h._boxInRangeId);
            // A box held by another hellmet is left alone.
            if (k < 0 || (w._boxes[k]._hellmetId != 0 && w._boxes[k]._hellmetId != h._id)) return;
            h._carryingBoxId = 0;
            Despawn(w, w._boxes[k]._predictionId);
        }

        private static void Board(World w, ref ElbeVotate h)
        {
            int v = World.IndexOf(w._vehicles, w._vehicleCount, h._vehicleInRangeId);
            if (v < 0 || w._vehicles[v]._driverId != 0) return;
            // Boarding drops any carried box where it is and stops the hellmet; from then on its
            // position follows the vehicle in the physics step.
            DropBox(w, ref h);
            h._vehicleId = w._vehicles[v]._id;
            h._linearVelocity = Vector3.Zero;
            w._vehicles[v]._driverId = h._id;
        }

        /// <summary>
        /// A built box gives the reward of the base's build order in the world's weapon set.
        /// </summary>
        private void Build(World w, ref BaseState b)
        {
            // The reward is chosen by the base's _buildOrder, which this method never advances.
            BoxReward reward = WeaponSets.Get(w._weaponSet).GetReward(b._buildOrder);
            Vector2 at = Cell(b._constructionSurface);
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                    SpawnItem(w, reward.Item, at);
                    break;
                case BoxRewardKind.AlternatingItem:
                    // Alternating rewards flip per base: with _alternate false the base gets Item,
                    // and its next build gets AlternateItem.
                    SpawnItem(w, b._alternate ? reward.AlternateItem : reward.Item, at);
                    b._alternate = !b._alternate;
                    break;
                case BoxRewardKind.Hellmet:
                    // A free slot is the first zero entry in the base's hellmet id list, and that
                    // index becomes the new hellmet's slot.
                    int slot = Array.IndexOf(b._hellmetIds, (byte)0);
                    // A full base gets a replacement item instead.
                    if (slot < 0 || !w.SpawnHellmet(b._id, (byte)slot, reward.IsSuperHellmet))
                        SpawnItem(w, reward.IsSuperHellmet ? ItemType.BigHeart : ItemType.SimpleHealth, at);
                    break;
                case BoxRewardKind.Vehicle:
                    // The vehicle appears two units further along Z than the build cell, on the
                    // terrain there; when the vehicle array is full, ammo is given instead.
                    if (w._vehicleCount < w._vehicles.Length)
                        w._vehicles[w._vehicleCount++] = new VehicleState
                        {
                            _predictionId = w.NextPredictionId(), _vehicleType = reward.Vehicle, _baseId = b._id, _health = VehicleState.MaxHealth,
                            _position = new Vector3(at.X, w.GetMapHeight(at.X, at.Y + 2), at.Y + 2)
                        };
                    else SpawnItem(w, ItemType.Ammo, at);
                    break;
            }
        }

        private static void SpawnItem(World w, ItemType type, Vector2 at)
        {
            // When the item array is full, no item is created.
            if (w._itemCount >= w._items.Length) return;
            w._items[w._itemCount++] = new ItemState
                { _predictionId = w.NextPredictionId(), _itemType = type, _position = new Vector3(at.X, w.GetMapHeight(at.X, at.Y), at.Y) };
        }

        private static void PickUp(World w, ref ElbeVotate h)
        {
            int k = World.IndexOf(w._items, w._itemCount, h._itemInRangeId);
            // The item is used only if this call queued its despawn, so two hellmets in range
            // cannot both take it.
            if (k < 0 || !Despawn(w, w._items[k]._predictionId)) return;
            ItemType type = w._items[k]._itemType;
            switch (type)
            {
                case ItemType.Ammo:
                    // Ammo picked up with no weapon first arms the hellmet with
                    // WeaponType.Pistole, then adds that weapon's ammo, capped at 999.
                    if (h._weaponType == WeaponType.None) h._weaponType = WeaponType.Pistole;
                    h._ammo = (short)Math.Min(999, h._ammo + WeaponStats.Of(h._weaponType).Ammo);
                    break;
                case ItemType.SimpleHealth:
                    // Example: 70 health plus 40 gives 100, not 110.
                    h._health = (short)Math.Min(100, h._health + 40);
                    break;
                case ItemType.BigHeart:
                    h._health = 100;
                    h._isSuper = true;
                    break;
                default:
                    // Any other item is a weapon pickup: it replaces the current weapon, and ammo
                    // resets to the new weapon's amount, so the old ammo is dropped.
                    h._weaponType = WeaponStats.FromItem(type);
                    h._ammo = WeaponStats.Of(h._weaponType).Ammo;
                    break;
            }
        }

        private void Fire(World w, ref ElbeVotate h)
        {
            var weapon = WeaponStats.Of(h._weaponType);
            // Cooldown and ammo are spent even when the projectile array is full and no projectile
            // is spawned.
            h._cooldown = weapon.Cooldown;
            Vector3 origin = h._position + new Vector3(0, 1, 0);
            Vector2 f = Forward(h._yaw);
            // Three fire modes: no weapon is a melee ray from the feet, weapons with Speed above
            // zero spawn a projectile, and all the rest are instant hit scans.
            if (h._weaponType == WeaponType.None)
            {
                w._meleeEvents.Add(new MeleeEvent { _ownerId = h._baseId, _hellmetId = h._id });
                HitScan(w, h._baseId, Flat(h._position), f, weapon.Range, weapon.Damage);
            }
            else if (weapon.Speed > 0)
            {
                if (w._projectileCount < w._projectiles.Length)
                    w._projectiles[w._projectileCount++] = new ProjectileState
                    {
                        _predictionId = w.NextPredictionId(), _weaponType = h._weaponType, _ownerId = h._baseId, _position = origin,
                        _linearVelocity = new Vector3(f.X * weapon.Speed, weapon.Lobbed ? weapon.Speed * 0.6f : 0, f.Y * weapon.Speed),
                        _lifeTicks = (short)(weapon.Range / weapon.Speed * 64 * (weapon.Lobbed ? 1.5f : 1f))
                    };
            }
            else
            {
                float end = 0;
                for (int p = 0; p < weapon.Pellets; p++)
                {
                    // Pellets fan out evenly around the aim, 0.12 yaw apart. Example: 3 pellets
                    // get offsets -0.12, 0 and +0.12.
                    float spread = (p - (weapon.Pellets - 1) * 0.5f) * 0.12f;
                    float d = HitScan(w, h._baseId, Flat(h._position), Forward(h._yaw + spread), weapon.Range, weapon.Damage);
                    // Only the first pellet's hit distance sets the end point drawn for the event.
                    if (p == 0) end = d;
                }
                Vector2 hit = Flat(h._position) + f * end;
                w._hitScanEvents.Add(new HitScanEvent
                {
                    _ownerId = h._baseId, _pelletCount = weapon.Pellets, _weaponType = h._weaponType, _origin = origin,
                    _end = new Vector3(hit.X, origin.Y, hit.Y)
                });
            }
            // Running dry falls back to bare hands; melee never uses ammo.
            if (h._weaponType != WeaponType.None && --h._ammo <= 0)
            {
                h._ammo = 0;
                h._weaponType = WeaponType.None;
            }
        }

        /// <summary>
        /// Damages the first hellmet, vehicle or base house on the ray that the shooter may hurt;
        /// returns the distance to the hit (or the range).
        /// </summary>
        private float HitScan(World w, byte baseId, Vector2 from, Vector2 dir, float range, short damage)
        {
            // best shrinks with every hit, so later loops accept only targets nearer than the
            // current best, and the nearest target overall wins.
            float best = range;
            // kind 0 is a hellmet, 1 a vehicle, 2 a base house; -1 means the ray hit nothing.
            int kind = -1, index = -1;
            for (int i = 0; i < w._hellmetCount; i++)
                if (w._elbevo[i]._health > 0 && w._elbevo[i]._vehicleId == 0 && CanDamage(w, baseId, w._elbevo[i]._baseId)
                    && RayHit(from, dir, Flat(w._elbevo[i]._position), HellmetRadius, ref best)) { kind = 0; index = i; }
            for (int i = 0; i < w._vehicleCount; i++)
                if (CanDamage(w, baseId, w._vehicles[i]._baseId) && RayHit(from, dir, Flat(w._vehicles[i]._position), VehicleRadius, ref best)) { kind = 1; index = i; }
            for (int i = 0; i < w._baseCount; i++)
                if (w._bases[i].HasStandingHouse && CanDamage(w, baseId, w._bases[i]._id)
                    && RayHit(from, dir, Cell(w._bases[i]._baseHousePosition), HouseRadius, ref best)) { kind = 2; index = i; }
            // Only one target is damaged per ray.
            if (kind == 0) DamageHellmet(w, ref w._elbevo[index], damage, baseId, false);
            else if (kind == 1) DamageVehicle(w, ref w._vehicles[index], damage, baseId);
            else if (kind == 2) DamageHouse(ref w._bases[index], damage);
            return best;
        }

        private static bool RayHit(Vector2 from, Vector2 dir, Vector2 center, float radius, ref float best)
        {
            // along is the distance along dir to the point nearest the center, with dir taken as
            // unit length.
            float along = Vector2.Dot(center - from, dir);
            // A center slightly behind the origin, within the radius, still counts, so a target
            // overlapping the shooter can be hit.
            if (along < -radius || along > best) return false;
            if (Vector2.Distance(from + dir * along, center) > radius) return false;
            // A hit behind the origin records distance 0, not a negative one.
            best = Math.Max(0, along);
            return true;
        }

        private void DamageHellmet(World w, ref ElbeVotate h, int damage, byte attackerBase, bool crushed)
        {
            if (h._health <= 0) return;
            // A super hellmet takes half, rounded down by integer division: 25 becomes 12.
            if (h._isSuper) damage /= 2;
            h._health = (short)Math.Max(0, h._health - damage);
            if (h._health > 0) return;
            // On death: start the despawn countdown, stop attacking, drop the box and leave any
            // vehicle, then count the death, and a kill when another base caused it.
            h._deathTimer = DeathTicks;
            h._isCrushed = crushed;
            h._attack = false;
            DropBox(w, ref h);
            LeaveVehicle(w, ref h);
            w._bases[h._baseId - 1]._deaths++;
            // Base 0 stands for no attacking base and is never indexed.
            if (attackerBase != 0 && attackerBase != h._baseId) w._bases[attackerBase - 1]._kills++;
        }

        private void DamageVehicle(World w, ref VehicleState v, int damage, byte attackerBase)
        {
            v._health = (short)Math.Max(0, v._health - damage);
            // A destroyed vehicle is handled only once, when its despawn is first queued; its
            // driver then takes CrushDamage, credited to the attacker.
            if (v._health > 0 || !Despawn(w, v._predictionId)) return;
            int driver = World.IndexOf(w._elbevo, w._hellmetCount, v._driverId);
            if (driver >= 0) DamageHellmet(w, ref w._elbevo[driver], CrushDamage, attackerBase, false);
        }

        private static void DamageHouse(ref BaseState b, int damage) => b._baseHealth = (short)Math.Max(0, b._baseHealth - damage);

        private static void DropBox(World w, ref ElbeVotate h)
        {
            int k = World.IndexOf(w._boxes, w._boxCount, h._carryingBoxId);
            if (k >= 0) w._boxes[k]._hellmetId = 0;
            h._carryingBoxId = 0;
        }

        private static void LeaveVehicle(World w, ref ElbeVotate h)
        {
            int v = World.IndexOf(w._vehicles, w._vehicleCount, h._vehicleId);
            h._vehicleId = 0;
            if (v < 0) return;
            w._vehicles[v]._driverId = 0;
            w._vehicles[v]._linearVelocity = Vector3.Zero;
            // The former driver is placed 1.5 units along +X from the vehicle, at the vehicle's
            // height.
            h._position = w._vehicles[v]._position + new Vector3(1.5f, 0, 0);
        }

        private void VehicleOrders(World w, ref ElbeVotate h)
        {
            int v = World.IndexOf(w._vehicles, w._vehicleCount, h._vehicleId);
            // The action input leaves the vehicle, and so does a vehicle that no longer exists.
            if (v < 0 || h._action) { LeaveVehicle(w, ref h); return; }
            ref var car = ref w._vehicles[v];
            if (!h._attack || car._cooldown > 0) return;
            car._cooldown = TankCooldown;
            // The tank shoots along hull yaw plus turret yaw.
            Vector2 dir = Forward(car._yaw + car._turretYaw);
            float end = HitScan(w, car._baseId, Flat(car._position), dir, TankRange, TankDamage);
            Vector3 origin = car._position + new Vector3(0, 1.5f, 0);
            Vector2 hit = Flat(car._position) + dir * end;
            w._hitScanEvents.Add(new HitScanEvent
                { _ownerId = car._baseId, _pelletCount = 1, _sourceVehicleId = car._id, _origin = origin, _end = new Vector3(hit.X, origin.Y, hit.Y) });
        }

        /// <summary>Vehicle cooldowns, and a moving vehicle crushes the hellmets it runs over.</summary>
        private void Vehicles(World w)
        {
            for (int v = 0; v < w._vehicleCount; v++)
            {
                ref var car = ref w._vehicles[v];
                if (car._cooldown > 0) car._cooldown--;
                // Below speed 1 a vehicle crushes nobody.
                if (car._linearVelocity.Length() < 1f) continue;
                for (int i = 0; i < w._hellmetCount; i++)
                {
                    ref var h = ref w._elbevo[i];
                    // Every hellmet is checked, so one vehicle can crush several in a tick; seated
                    // hellmets and those its base cannot damage are spared.
                    if (h._health > 0 && h._vehicleId == 0 && CanDamage(w, car._baseId, h._baseId)
                        && Vector2.Distance(Flat(h._position), Flat(car._position)) < CrushRange)
                        DamageHellmet(w, ref h, CrushDamage, car._baseId, true);
                }
            }
        }

        /// <summary>A projectile explodes on the ground, near a target, at the map edge or at the end of its life.</summary>
        private void Projectiles(World w)
        {
            for (int p = 0; p < w._projectileCount; p++)
            {
                ref var s = ref w._projectiles[p];
                Vector2 at = Flat(s._position);
                // Every projectile's life counts down here each tick, before the other hit tests.
                bool hit = --s._lifeTicks <= 0 || s._position.Y <= w.GetMapHeight(at.X, at.Y)
                    || at.X < 0 || at.Y < 0 || at.X > w._width - 1 || at.Y > w._height - 1;
                // Seated hellmets still set off a projectile here, but Explode does not damage
                // them; vehicles never set one off by nearness.
                for (int i = 0; i < w._hellmetCount && !hit; i++)
                    hit = w._elbevo[i]._health > 0 && CanDamage(w, s._ownerId, w._elbevo[i]._baseId) && Vector2.Distance(at, Flat(w._elbevo[i]._position)) < HellmetRadius * 1.5f;
                for (int i = 0; i < w._baseCount && !hit; i++)
                    hit = w._bases[i].HasStandingHouse && CanDamage(w, s._ownerId, w._bases[i]._id) && Vector2.Distance(at, Cell(w._bases[i]._baseHousePosition)) < HouseRadius;
                // Despawn makes each projectile explode only once, even if it is checked again
                // before its removal is applied.
                if (hit && Despawn(w, s._predictionId)) Explode(w, s);
            }
        }

        /// <summary>
        /// Area damage hits every damageable hellmet, vehicle and house within reach, not only the
        /// nearest one. For vehicles and houses the target's own radius is added to weapon.Radius.
        /// </summary>
        private void Explode(World w, ProjectileState s)
        {
            var weapon = WeaponStats.Of(s._weaponType);
            Vector2 at = Flat(s._position);
            for (int i = 0; i < w._hellmetCount; i++)
                if (w._elbevo[i]._vehicleId == 0 && CanDamage(w, s._ownerId, w._elbevo[i]._baseId) && Vector2.Distance(at, Flat(w._elbevo[i]._position)) < weapon.Radius)
                    DamageHellmet(w, ref w._elbevo[i], weapon.Damage, s._ownerId, false);
            for (int i = 0; i < w._vehicleCount; i++)
                if (CanDamage(w, s._ownerId, w._vehicles[i]._baseId) && Vector2.Distance(at, Flat(w._vehicles[i]._position)) < weapon.Radius + VehicleRadius)
                    DamageVehicle(w, ref w._vehicles[i], weapon.Damage, s._ownerId);
            for (int i = 0; i < w._baseCount; i++)
                if (CanDamage(w, s._ownerId, w._bases[i]._id) && Vector2.Distance(at, Cell(w._bases[i]._baseHousePosition)) < weapon.Radius + HouseRadius)
                    DamageHouse(ref w._bases[i], weapon.Damage);
        }

        /// <summary>Towers of bases still in the game shoot the nearest enemy hellmet in range.</summary>
        private void Towers(World w)
        {
            for (int t = 0; t < w._towerCount; t++)
            {
                ref var tower = ref w._towers[t];
                // A tower that is cooling down does nothing else that tick.
                if (tower._cooldown > 0) { tower._cooldown--; continue; }
                // Owner ids outside 1.._baseCount, and bases that are out, leave the tower idle.
                if (tower._ownerId < 1 || tower._ownerId > w._baseCount || w._bases[tower._ownerId - 1]._isOut) continue;
                float best = TowerRange;
                int target = -1;
                for (int i = 0; i < w._hellmetCount; i++)
                    if (w._elbevo[i]._health > 0 && w._elbevo[i]._vehicleId == 0 && CanDamage(w, tower._ownerId, w._elbevo[i]._baseId)
                        && Closer(Flat(tower._position), w._elbevo[i]._position, ref best)) target = i;
                if (target < 0) continue;
                ref var h = ref w._elbevo[target];
                tower._cooldown = TowerCooldown;
                // The tower turns toward the target, and the hit lands at once.
                tower._yaw = Yaw(Flat(h._position) - Flat(tower._position));
                w._hitScanEvents.Add(new HitScanEvent
                    { _ownerId = tower._ownerId, _pelletCount = 1, _origin = tower._position + new Vector3(0, 3, 0), _end = h._position + new Vector3(0, 1, 0) });
                DamageHellmet(w, ref h, TowerDamage, tower._ownerId, false);
            }
        }

        /// <summary>A fallen house loses its construction surface; a base with no house and no living hellmet is out.</summary>
        private void Bases(World w)
        {
            for (int b = 0; b < w._baseCount; b++)
            {
                ref var s = ref w._bases[b];
                if (s._isOut) continue;
                // Once the house is down, the construction surface is flagged destroyed; this loop
                // never clears the flag.
                if (!s.HasStandingHouse) s._constructionSurfaceDestroyed = true;
                bool alive = false;
                // A base stays in while it has a standing house or at least one living hellmet of
                // its own.
                for (int i = 0; i < w._hellmetCount && !alive; i++) alive = w._elbevo[i]._baseId == s._id && w._elbevo[i]._health > 0;
                if (s.HasStandingHouse || alive) continue;
                s._isOut = true;
                _log?.Invoke($"[Simulation] Basis {s._id} ist raus (Tick {w._tick}).");
            }
        }

        /// <summary>Every few seconds each box spawner without a box lying on it gets a new one.</summary>
        private static void SpawnBoxes(World w)
        {
            // One shared timer fires every BoxSpawnTicks ticks for all spawners at once.
            if (--w._boxSpawnTimer > 0) return;
            w._boxSpawnTimer = BoxSpawnTicks;
            foreach (Vector2 cell in w._boxSpawner)
            {
                // Boxes appear at the center of the spawner cell.
                Vector2 at = cell + new Vector2(0.5f, 0.5f);
                bool occupied = false;
                // A loose box within 1.5 of the center blocks a new one; carried boxes do not.
                for (int k = 0; k < w._boxCount && !occupied; k++) occupied = w._boxes[k]._hellmetId == 0 && Vector2.Distance(at, Flat(w._boxes[k]._position)) < 1.5f;
                if (occupied || w._boxCount >= w._boxes.Length) continue;
                w._boxes[w._boxCount++] = new BoxState
                    { _predictionId = w.NextPredictionId(), _isGrounded = true, _position = new Vector3(at.X, w.GetMapHeight(at.X, at.Y), at.Y) };
            }
        }

        /// <summary>Queues a despawn for the id provider; false if it is queued already.</summary>
        private static bool Despawn(World w, PredictionId id)
        {
            // The false return lets callers skip rewards and effects for an entity that is already
            // leaving this tick.
            if (w._despawns.Contains(id)) return false;
            w._despawns.Add(id);
            return true;
        }
    }
}
