/*
 * Checks single simulation steps on hand-built flat worlds. Step runs one SimulationStep on the
 * given world with one intent. BuildOnce gives base 1's hellmet a carried box and sends a build
 * intent, so each test reads the reward from the world. Other tests place hellmets and set health
 * or flags directly, then check damage by team, elimination of a base and the match result.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Networking;
using Elbevo.Networking.Sessions;
using Xunit;

namespace Elbevo.Tests.Core
{
    public class RuleTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own Simulation.
        /// </summary>
        private readonly Simulation _simulation = new Simulation(null, false, 64);

        /// <summary>
        /// Each call advances the world by exactly one step with a new LocalIdProvider.
        /// </summary>
        private void Step(World w, Intent input) => SimulationStep.Run(_simulation, new LocalIdProvider(), 1, w, input);

        /// <summary>Base 1's hellmet builds one box it carries on its construction surface.</summary>
        private World BuildOnce(BoxBuildType order, byte startElbevo = 1, World w = null)
        {
            // By default the world has two bases with one hellmet each. _elbevo[0] is then the
            // hellmet of base 1.
            w ??= CoreFixtures.FlatWorld(2, startElbevo);
            ref var h = ref w._elbevo[0];
            // The box is linked to the hellmet from both sides, the box's _hellmetId and the
            // hellmet's _carryingBoxId, before the build is requested.
            w._boxes[w._boxCount++] = new BoxState { _id = 200, _predictionId = new PredictionId(-5, (ushort)w._boxCount), _hellmetId = h._id };
            h._carryingBoxId = 200;
            // Carry, switch task and the build order are given together in one intent, and a
            // single step performs the build.
            Step(w, new Intent { _tick = w._tick, _carry = true, _switchTask = true, _buildOrder = order });
            return w;
        }

        /// <summary>
        /// Returns None for a world with no items, so the assertions compare an enum instead of
        /// indexing an empty array.
        /// </summary>
        private static ItemType LastItem(World w) => w._itemCount == 0 ? ItemType.None : w._items[w._itemCount - 1]._itemType;

        [Fact]
        public void Building_GivesTheMappedReward()
        {
            Assert.Equal(ItemType.Rifle, LastItem(BuildOnce(BoxBuildType.Rifle)));
            Assert.Equal(1, BuildOnce(BoxBuildType.BuildElevator)._vehicleCount);

            // With one hellmet per base, the two starting ones take indices 0 and 1, so the
            // hellmet Dominator adds lands at index 2 and fills base 1's second slot.
            World w = BuildOnce(BoxBuildType.Dominator);
            Assert.Equal(3, w._hellmetCount);
            Assert.True(w._elbevo[2]._isSuper && w._elbevo[2]._id != 0 && w._bases[0]._hellmetIds[1] == w._elbevo[2]._id);

            w = BuildOnce(BoxBuildType.BattleRifle);
            Assert.Equal(ItemType.Bazooka, LastItem(w));
            // Building BattleRifle again on the same world gives Mortar instead of Bazooka, so
            // this reward depends on the base's earlier builds.
            Assert.Equal(ItemType.Mortar, LastItem(BuildOnce(BoxBuildType.BattleRifle, w: w)));

            // A base with all its hellmets gets the replacement item.
            Assert.Equal(ItemType.SimpleHealth, LastItem(BuildOnce(BoxBuildType.BuildWall, startElbevo: 4)));
        }

        [Theory]
        [InlineData(false, 2, false)] // ally, no friendly fire
        [InlineData(true, 2, true)]   // ally, friendly fire
        [InlineData(false, 3, true)]  // enemy
        public void Damage_RespectsTeamsAndFriendlyFire(bool friendlyFire, byte targetBase, bool hurt)
        {
            // Bases 1 and 2 share team 1, and base 3 is on team 2. With one hellmet per base, the
            // target hellmet sits at index targetBase - 1.
            World w = CoreFixtures.FlatWorld(3, 1, new byte[] { 1, 1, 2 }, friendlyFire);
            w._elbevo[0]._position = new Vector3(5, 0, 12);
            // The shooter at x = 5 looks along +X at a target four units away on the same z.
            w._elbevo[targetBase - 1]._position = new Vector3(9, 0, 12);
            w._elbevo[targetBase - 1]._health = 15; // one pistol shot
            Step(w, new Intent { _tick = w._tick, _attack = true, _look = Vector2.UnitX });

            Assert.Equal(hurt ? 0 : 15, w._elbevo[targetBase - 1]._health);
            Assert.Equal(hurt ? 1 : 0, w._bases[0]._kills);
            // A hit-scan event is recorded even when an ally takes no damage.
            Assert.Single(w._hitScanEvents);
        }

        [Fact]
        public void UnassignedBases_AreNobodysAllies()
        {
            // Bases 1 and 2 have team 0, and friendly fire is off.
            World w = CoreFixtures.FlatWorld(3, 1, new byte[] { 0, 0, 2 }, friendlyFire: false);
            w._elbevo[0]._position = new Vector3(5, 0, 12);
            w._elbevo[1]._position = new Vector3(9, 0, 12);
            w._elbevo[1]._health = 15; // one pistol shot
            Step(w, new Intent { _tick = w._tick, _attack = true, _look = Vector2.UnitX });
            Assert.Equal(0, w._elbevo[1]._health); // hurt without friendly fire

            // Only bases 1 and 2 remain, and both are unassigned.
            w._bases[2]._isOut = true;
            Assert.False(w.TryGetMatchResult(out _, out _)); // two unassigned bases are not one last team
        }

        [Fact]
        public void Base_IsOutOnceHouseAndHellmetsAreGone()
        {
            World w = CoreFixtures.FlatWorld(2, 1);
            // Only the house is destroyed here. Base 2's hellmet still lives.
            w._bases[1]._baseHealth = 0;
            Step(w, new Intent { _tick = w._tick });
            Assert.True(w._bases[1]._constructionSurfaceDestroyed);
            Assert.False(w._bases[1]._isOut);

            // The index is 1 because each base holds one hellmet, and index 1 belongs to base 2.
            w._elbevo[1]._health = 0;
            Step(w, new Intent { _tick = w._tick });
            Assert.True(w._bases[1]._isOut);
            Assert.True(w.TryGetMatchResult(out byte winner, out _));
            Assert.Equal(1, winner);
        }
    }
}
