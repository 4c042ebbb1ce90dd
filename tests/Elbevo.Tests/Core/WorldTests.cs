/*
 * Tests world construction and end-of-match evaluation. The first test builds "Prototype" from the
 * shipped map files through WorldFactory and checks the base, hellmet, tower and height-map
 * layout. The second sets ticks, kills and elimination flags by hand on flat worlds and reads
 * TryGetMatchResult after each change, so every end reason is reached in sequence on the same
 * world.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Networking.Sessions;
using Xunit;

namespace Elbevo.Tests.Core
{
    public class WorldTests
    {
        [Fact]
        public void WorldFactory_BuildsPrototypeAsTheRenderersExpect()
        {
            CoreFixtures.UseShippedMaps();
            World world = WorldFactory.Build("Prototype", 2, 2, WeaponSetId.Standard, 19200);

            Assert.Equal(2, world._baseCount);
            Assert.Equal(2, world._bases.Length);
            Assert.All(world._bases, b => Assert.Equal(BaseState.MaxHealth, b._baseHealth));
            Assert.Equal(4, world._hellmetCount);
            // Base 1 has four hellmet slots. The first two hold the hellmets at indices 0 and 1,
            // and the zeros mark empty slots.
            Assert.Equal(new byte[] { world._elbevo[0]._id, world._elbevo[1]._id, 0, 0 }, world._bases[0]._hellmetIds);
            Assert.Equal(0, world._bases[0]._activeHellmetIndex);
            Assert.Equal(2, world._towerCount); // only the towers of players 1 and 2
            Assert.Equal(new byte[] { 1, 2 }, new[] { world._towers[0]._ownerId, world._towers[1]._ownerId });
            Assert.Equal(world._heightMap.GetLength(0), world._width);
            // The point (19.5, 19.5) on the hill must sample higher than (8, 8).
            Assert.True(world.GetMapHeight(19.5f, 19.5f) > world.GetMapHeight(8, 8)); // the hill in the middle
            Assert.NotSame(world._heightMap, world._visualHeightMap); // colliders are baked into the gameplay map only
            // An unknown map name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => WorldFactory.Build("NoSuchMap", 2, 2, WeaponSetId.Standard, 19200));
        }

        [Fact]
        public void TryGetMatchResult_GivesEachReason()
        {
            World world = CoreFixtures.FlatWorld(3);
            // A fresh world at tick 0 with no base out has no result.
            Assert.False(world.TryGetMatchResult(out _, out _));

            // At the tick limit, the base with the most kills wins. Base ids start at 1, so kills
            // on index 1 make base 2 the winner.
            world._tick = world._maxTicks;
            world._bases[1]._kills = 2;
            AssertResult(world, 2, EndGameReason.TimeUp);
            // Two bases tied at two kills report winner 0 with reason TimeUp.
            world._bases[2]._kills = 2;
            AssertResult(world, 0, EndGameReason.TimeUp);

            // The tick goes back to 0 so the time limit no longer decides, and elimination is
            // checked instead.
            world._tick = 0;
            world._bases[0]._isOut = world._bases[2]._isOut = true;
            AssertResult(world, 2, EndGameReason.LastSurvivor);
            world._bases[1]._isOut = true;
            AssertResult(world, 0, EndGameReason.MutualElimination);

            // Bases 1 and 3 share team 1. With base 2 out, a single team remains, and the winner
            // is reported as 1.
            World allied = CoreFixtures.FlatWorld(3, teams: new byte[] { 1, 2, 1 });
            allied._bases[1]._isOut = true;
            AssertResult(allied, 1, EndGameReason.LastSurvivor);

            AssertResult(CoreFixtures.FlatWorld(0), 0, EndGameReason.NoPlayers);
        }

        private static void AssertResult(World world, byte winner, EndGameReason reason)
        {
            Assert.True(world.TryGetMatchResult(out byte winnerId, out var r));
            // Comparing both values as one tuple makes a failure show the winner and the reason
            // together.
            Assert.Equal((winner, reason), (winnerId, r));
        }
    }
}
