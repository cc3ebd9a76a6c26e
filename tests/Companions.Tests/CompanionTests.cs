/*
 * Checks Companion.Update one 0.05 s step at a time. Make places a companion and sets its state.
 * Update gets a list of Platform ledges, given as left, right, top and handle. RunWhile repeats
 * the step, so a chain of states and how long each lasts can be checked in one test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace Companions.Tests
{
    /// <summary>The roaming rules of Companion.Update, in a 1000 × 800 area with a 100 × 80 companion.</summary>
    public class CompanionTests
    {
        /// <summary>
        /// Handle zero marks the floor, which spans the full 1000 px at the area's bottom, y 800.
        /// </summary>
        static readonly Platform Floor = new Platform(0, 1000, 800, IntPtr.Zero);

        static Companion Make(double x, double y, CompanionState state, double duration = 100)
        {
            // With a height of 80 the feet sit at positionY + 80, so standing on a ledge with top
            // T means positionY = T − 80.
            var companion = new Companion(1, 100, 80, new Rectangle(0, 0, 1000, 800)) { positionX = x, positionY = y, velocityX = 0 };
            companion.SetState(state, duration);
            return companion;
        }

        static double RunWhile(Companion companion, CompanionState state, IList<Platform> platforms)
        {
            double time = 0;
            // The tick that changes the state is counted, so eight ticks give 0.4. The 60 s cap
            // stops the loop if the state never changes, and callers compare the summed time with
            // a precision.
            for (; companion.State == state && time < 60; time += 0.05) companion.Update(0.05, platforms);
            return time;
        }

        [Fact]
        public void FallLandsOnTheHighestLedgeCrossedThenLandsSitsAndWalks()
        {
            var crossedLow = new Platform(400, 500, 200, (IntPtr)1);
            var crossedHigh = new Platform(400, 500, 195, (IntPtr)2);
            var above = new Platform(400, 500, 150, (IntPtr)3);
            Companion companion = Make(400, 100, CompanionState.Fall);
            // Feet start at 180 and this step moves them at least 30 px (600 × 0.05), crossing the
            // tops at 195 and 200 but not the one at 150, which is above the feet. The highest
            // ledge crossed wins even though it is listed later, so positionY = 195 − 80 = 115.
            companion.velocityY = 600;
            var platforms = new[] { above, crossedLow, crossedHigh, Floor };
            companion.Update(0.05, platforms);
            Assert.Same(crossedHigh, companion.CurrentPlatform);
            Assert.Equal(115, companion.positionY);
            Assert.Equal(CompanionState.Land, companion.State);
            Assert.Equal(0.4, RunWhile(companion, CompanionState.Land, platforms), 6);
            Assert.Equal(CompanionState.Sit, companion.State);
            RunWhile(companion, CompanionState.Sit, platforms);
            Assert.Equal(CompanionState.Walk, companion.State);
        }

        [Fact]
        public void RisingFeetDoNotLand()
        {
            var ledge = new Platform(400, 500, 200, (IntPtr)1);
            Companion companion = Make(400, 122, CompanionState.Fall);
            // Feet begin at 202, just under the ledge's top at 200, and the upward velocity keeps
            // the companion from landing on it.
            companion.velocityY = -30;
            companion.Update(0.05, new[] { ledge, Floor });
            Assert.Equal(CompanionState.Fall, companion.State);
            Assert.Null(companion.CurrentPlatform);
        }

        [Fact]
        public void WalkingPastTheLedgesEndDrops()
        {
            var ledge = new Platform(400, 500, 200, (IntPtr)1);
            // The companion spans 449 to 549 on a ledge ending at 500. One walking tick takes it
            // off, and it falls keeping a sideways velocity of 22.
            Companion companion = Make(449, 120, CompanionState.Walk);
            companion.CurrentPlatform = ledge;
            companion.Update(0.05, new[] { ledge, Floor });
            Assert.Equal(CompanionState.Fall, companion.State);
            Assert.Null(companion.CurrentPlatform);
            Assert.Equal(22, companion.velocityX);
        }

        [Fact]
        public void LedgeIsFoundAgainByItsHandleOrDropsWhenGone()
        {
            Companion companion = Make(400, 120, CompanionState.Sit);
            companion.CurrentPlatform = new Platform(400, 500, 200, (IntPtr)7);
            // The ledge is matched by handle, not by geometry. Handle 8 sits exactly where the old
            // ledge was, yet the companion follows handle 7 down to top 300, giving positionY =
            // 300 − 80 = 220.
            var moved = new Platform(380, 520, 300, (IntPtr)7);
            companion.Update(0.05, new[] { new Platform(400, 500, 200, (IntPtr)8), moved, Floor });
            Assert.Same(moved, companion.CurrentPlatform);
            Assert.Equal(220, companion.positionY);
            companion.Update(0.05, new[] { Floor });
            Assert.Equal(CompanionState.Fall, companion.State);
            Assert.Null(companion.CurrentPlatform);
        }

        [Fact]
        public void ReachingASideClimbsHangsThenRunsAwayAndDropsAtTheFarSide()
        {
            // Its right side at 999.5 is half a pixel from the area's edge at 1000, so one step
            // reaches the wall and positionX settles at 1000 − 100 = 900.
            Companion companion = Make(899.5, 720, CompanionState.Walk);
            companion.CurrentPlatform = Floor; companion.Direction = 1;
            var platforms = new[] { Floor };
            companion.Update(0.05, platforms);
            Assert.Equal(CompanionState.Climb, companion.State);
            Assert.Equal(900, companion.positionX);
            RunWhile(companion, CompanionState.Climb, platforms);
            Assert.Equal(CompanionState.Hang, companion.State);
            Assert.Equal(3, companion.positionY);
            Assert.Equal(1.8, RunWhile(companion, CompanionState.Hang, platforms), 6);
            Assert.Equal(CompanionState.Run, companion.State);
            Assert.Equal(-1, companion.Direction);
            RunWhile(companion, CompanionState.Run, platforms);
            Assert.Equal(CompanionState.Fall, companion.State);
            Assert.Equal(0, companion.positionX);
            Assert.True(companion.velocityX > 0);
        }

        [Fact]
        public void FallingPastTheBottomWrapsAboveTheTop()
        {
            // Feet at 959 are already below the bottom at 800, and the empty list leaves nothing,
            // not even a floor, to catch them. The wrap puts the companion wholly above the top at
            // 0 − 80 = −80 and clears its vertical speed.
            Companion companion = Make(400, 879, CompanionState.Fall);
            companion.velocityY = 100;
            companion.Update(0.05, new Platform[0]);
            Assert.Equal(-80, companion.positionY);
            Assert.Equal(0, companion.velocityY);
        }

        [Fact]
        public void JumpNeedsALedgeAndAVisibleCompanion()
        {
            Companion falling = Make(400, 100, CompanionState.Fall), hidden = Make(400, 720, CompanionState.Hidden), standing = Make(400, 720, CompanionState.Sit);
            hidden.CurrentPlatform = standing.CurrentPlatform = Floor;
            foreach (Companion companion in new[] { falling, hidden, standing }) companion.Jump();
            Assert.Equal(new[] { CompanionState.Fall, CompanionState.Hidden, CompanionState.Jump }, new[] { falling.State, hidden.State, standing.State });
        }
    }
}
