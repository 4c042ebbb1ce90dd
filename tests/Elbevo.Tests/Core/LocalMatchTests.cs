/*
 * Plays a whole local match against a bot, from session start to game over. The session reports
 * its world through WorldInitialized and its end through GameOver. The loop then feeds the world
 * into Script each tick, runs DoStep and PostTick, and records whether base 1's active hellmet
 * ever carried a box, held a rifle and fired one. The rifle flag goes back into Script, which
 * moves the hellmet from fetching boxes to attacking.
 */
using System.Linq;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.Types;
using Elbevo.Game;
using Elbevo.Networking.Sessions;
using GameObject = UnityEngine.GameObject;
using Xunit;

namespace Elbevo.Tests.Core
{
    public class LocalMatchTests
    {
        [Fact]
        public void LocalMatch_ScriptedPlayerCarriesBuildsShoots_AndBotsEndIt()
        {
            CoreFixtures.UseShippedMaps();
            // The MatchData instance is assigned before Begin.
            MatchData.Instance = new GameObject("MatchData").AddComponent<MatchData>();
            var session = new LocalGameSession("Prototype", WeaponSetId.Standard, 1);
            World world = null;
            MatchResult? result = null;
            // world stays null until Begin raises this event, and the loop dereferences it on the
            // first tick.
            session.WorldInitialized += (w, _) => world = w;
            session.GameOver += r => result = r;
            session.Begin();

            bool carried = false, gotRifle = false, shot = false;
            // The loop stops at the first GameOver or after 19200 ticks, whichever comes first.
            for (int tick = 0; tick < 19200 && result == null; tick++)
            {
                // gotRifle comes from earlier ticks, so the script reacts one tick after the rifle
                // is picked up.
                session.DoStep(world, Script(world, gotRifle));
                session.PostTick(world._tick);
                // A negative active index means the base has no living hellmet. The checks are
                // skipped then instead of indexing a slot.
                if (world.GetBaseById(1, out var b) && b._activeHellmetIndex >= 0 && world.GetHellmetById(b._hellmetIds[b._activeHellmetIndex], out var h))
                {
                    carried |= h._carryingBoxId != 0;
                    gotRifle |= h._weaponType == WeaponType.Rifle;
                }
                // Only rifle shots owned by base 1 count, so pistol fire and bot fire do not
                // satisfy the check.
                shot |= world._hitScanEvents.Any(e => e._ownerId == 1 && e._weaponType == WeaponType.Rifle);
            }

            Assert.True(carried && gotRifle && shot);
            Assert.NotNull(result);
            // The result must carry exactly the scores the final world computes, so GameOver
            // cannot report stale scores.
            Assert.Equal(world.BuildScores(), result.Value.Scores);
            Assert.True(result.Value.Scores.Sum(s => s._kills) > 0);
        }

        /// <summary>
        /// Orders rifles, fetches the nearest free box, builds it at home (picking up the rifle
        /// there), then walks at the enemy house shooting.
        /// </summary>
        private static Intent Script(World w, bool armed)
        {
            // Task switching is requested only on tick 0, with the build order set to Rifle. Every
            // branch returns this same switch flag and order.
            var idle = new Intent { _tick = w._tick, _switchTask = w._tick == 0, _buildOrder = BoxBuildType.Rifle };
            if (!w.GetBaseById(1, out var b) || b._activeHellmetIndex < 0 || !w.GetHellmetById(b._hellmetIds[b._activeHellmetIndex], out var h))
                return idle;
            var me = new Vector2(h._position.X, h._position.Z);
            var home = new Vector2(b._constructionSurface._x, b._constructionSurface._y);
            // The default target is the house of the second base, which is where an armed hellmet
            // walks.
            Vector2 target = new Vector2(w._bases[1]._baseHousePosition._x, w._bases[1]._baseHousePosition._y);
            bool carry = false;
            // A carried box goes home and is released only within one unit of the construction
            // surface.
            if (h._carryingBoxId != 0)
            {
                target = home;
                carry = Vector2.Distance(me, home) < 1f;
            }
            else if (!armed && w._itemCount > 0 && Vector2.Distance(me, home) < 4f)
                target = home;
            else if (!armed)
            {
                // Only the live boxes (the first _boxCount slots) that no hellmet holds are
                // searched, nearest first by ground distance on x and z.
                var box = w._boxes.Take(w._boxCount).Where(x => x._hellmetId == 0).OrderBy(x => Vector2.Distance(me, new Vector2(x._position.X, x._position.Z))).FirstOrDefault();
                target = new Vector2(box._position.X, box._position.Z);
                // Carry is pressed only while the hellmet reports a box in range. Walking alone
                // does not pick one up.
                carry = h._boxInRangeId != 0;
            }
            Vector2 dir = (target - me).Normalized();
            // The normalized direction fills both leading vector arguments. carry and armed fill
            // their flags, and the switch flag and build order are copied from idle.
            return new Intent(w._tick, dir, dir, Vector2.Zero, false, carry, armed, false, false, false, idle._switchTask, idle._buildOrder);
        }
    }
}
