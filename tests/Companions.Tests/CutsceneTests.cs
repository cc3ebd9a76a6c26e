/*
 * Drives CutsceneDirector directly, with three companions at x 100, 500 and 900 and fixed sizes,
 * and feeds Sequencer hand-picked tick lengths; no window or timer is involved. Start's present
 * flags say which companions may take part. Run steps 0.05 s until the given elapsed time or the
 * scene's end.
 */
using System;
using System.Linq;
using Xunit;

namespace Companions.Tests
{
    /// <summary>The adventure rules of CutsceneDirector and Sequencer, on a 1280 × 1024 area.</summary>
    public class CutsceneTests
    {
        static readonly double[] Xs = { 100, 500, 900 }, Ys = { 880, 880, 880 }, Sizes = { 160, 168, 180 };

        static bool Start(CutsceneDirector director, int scene, params bool[] present) { return director.Start(scene, 1280, 1024, Xs, Ys, Sizes, present); }

        static void Run(CutsceneDirector director, double until) { while (director.Playing && director.Elapsed < until) director.Update(0.05); }

        [Fact]
        public void StartRefusesAScenesMissingLeadOrNobodyAndKeepsTheRunningScene()
        {
            var director = new CutsceneDirector();
            Assert.True(Start(director, 5, true, true, true));
            Run(director, 1);
            double elapsed = director.Elapsed;
            // Each refused Start leaves scene 5 playing with its elapsed time untouched. Scene 0
            // refuses without companion 1, scene 1 without companion 0, scene 2 without companion
            // 2, and scene 6 with nobody. Scene 0 then starts with companion 1 alone, replacing
            // scene 5.
            Assert.False(Start(director, 0, true, false, true));
            Assert.False(Start(director, 1, false, true, true));
            Assert.False(Start(director, 2, true, true, false));
            Assert.False(Start(director, 6, false, false, false));
            Assert.Equal(new object[] { 5, true, elapsed }, new object[] { director.Scene, director.Playing, director.Elapsed });
            Assert.True(Start(director, 0, false, true, false));
        }

        [Fact]
        public void SceneEndsAtItsDurationWithStepsCappedAt50Milliseconds()
        {
            var director = new CutsceneDirector();
            Start(director, 4, true, true, true);
            // A 10 s update advances the scene only 0.05 s, so the scene ends within one capped
            // step after SceneDuration(4).
            director.Update(10);
            Assert.Equal(0.05, director.Elapsed, 9);
            Run(director, 100);
            Assert.False(director.Playing);
            Assert.InRange(director.Elapsed, CutsceneDirector.SceneDuration(4), CutsceneDirector.SceneDuration(4) + 0.05);
        }

        [Fact]
        public void VanTakesTheNormalExitFirstAndTheAlternateOneSecond()
        {
            var director = new CutsceneDirector();
            // The same director plays scene 3 twice, so the first run takes the normal exit and
            // the second the alternate one.
            foreach (bool alternate in new[] { false, true })
            {
                Start(director, 3, true, true, true);
                Assert.Equal(alternate, director.IsAlternate);
                Run(director, 26);
                // The alternate exit drops the riders from the roof at 23 s; the normal one waits for the park at 39 s.
                Assert.Equal(alternate ? 1 : 0, director.Actors[0].Alpha);
            }
        }

        [Fact]
        public void InVanOnlyWhileRidingInIt()
        {
            var director = new CutsceneDirector();
            Start(director, 3, true, false, true);
            Run(director, 2);
            // At 2 s nobody is aboard yet. By 10 s companions 0 and 2 ride, while absent companion
            // 1 never does, and by 45 s the normal exit has let everyone out. Scene 4 never puts
            // anyone in the van.
            Assert.False(director.IsInVan(0));
            Run(director, 10);
            Assert.Equal(new[] { true, false, true }, new[] { director.IsInVan(0), director.IsInVan(1), director.IsInVan(2) });
            Run(director, 45);
            Assert.False(director.IsInVan(0));
            Start(director, 4, true, true, true);
            Run(director, 10);
            Assert.False(director.IsInVan(0));
        }

        [Fact]
        public void SequencerIsDueAfterThreeSecondsThenEveryEightAndWaitsAtMostSixteenMore()
        {
            var sequencer = new Sequencer();
            // The sequencer is due first at 3 s (2.5 + 0.5), then at 11. Busy ticks hold it at 19
            // and 26.5, yet at 27, sixteen seconds after 11, it is due regardless. At 35 busy
            // holds it again, and the free tick at 35.5 lets it through.
            Assert.False(sequencer.Tick(2.5, false));
            Assert.True(sequencer.Tick(0.5, false));
            Assert.False(sequencer.Tick(7.5, false));
            Assert.True(sequencer.Tick(0.5, false));
            Assert.False(sequencer.Tick(8, true));
            Assert.False(sequencer.Tick(7.5, true));
            Assert.True(sequencer.Tick(0.5, true));
            Assert.False(sequencer.Tick(8, true));
            Assert.True(sequencer.Tick(0.5, false));
        }

        [Fact]
        public void SequencerNextCyclesThroughTheSequence()
        {
            var sequencer = new Sequencer();
            int[] picked = new int[Sequencer.Sequence.Length + 1];
            // One pick past the sequence's length shows that Next wraps to the first entry.
            for (int i = 0; i < picked.Length; i++) picked[i] = sequencer.Next();
            Assert.Equal(Sequencer.Sequence, picked.Take(Sequencer.Sequence.Length));
            Assert.Equal(Sequencer.Sequence[0], picked[Sequencer.Sequence.Length]);
        }
    }
}
