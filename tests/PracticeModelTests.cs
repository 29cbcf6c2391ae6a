/*
 * Tests PracticeModel: the marker's back-and-forth sweep at a given speed, the placing of one or
 * two target blocks per round, and which positions Inside counts as hits.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace TimingClicker.Tests {
    public class PracticeModelTests {
        [Fact]
        public void The_cursor_sweeps_the_bar_out_and_back_at_the_set_speed() {
            var model = new PracticeModel(7) { Speed = 1.5 };
            model.NewRound(100, true);
            for (double t = 100; t < 3000; t += 37) {
                double x = model.Cursor(t);
                Assert.InRange(x, 0, 1);
                // At speed 1.5, a full sweep out and back takes 2000 / 1.5 ≈ 1333 ms, and half of
                // that mirrors the position to 1 - x.
                Assert.Equal(x, model.Cursor(t + 2000 / 1.5), 9);
                Assert.Equal(1 - x, model.Cursor(t + 1000 / 1.5), 9);
            }
        }

        [Fact]
        public void Rounds_place_one_or_two_targets_apart_and_clear_of_the_ends_and_only_targets_count() {
            var model = new PracticeModel(3);
            for (int round = 0; round < 50; round++) {
                model.NewRound(0, true);
                Assert.InRange(model.Blocks.Count, 1, 2);
                // Blocks stay within 0.08 to 0.92, and two blocks keep a gap of at least 0.05.
                Assert.All(model.Blocks, b => Assert.True(b.Left >= 0.08f && b.Right <= 0.92f));
                if (model.Blocks.Count == 2) Assert.True(model.Blocks[1].Left >= model.Blocks[0].Right + 0.05f || model.Blocks[0].Left >= model.Blocks[1].Right + 0.05f);
            }
            model.NewRound(0, false);
            Assert.Empty(model.Blocks);
            model.Blocks.Add(new RectangleF(0.25f, 0, 0.125f, 1));
            model.Target.Add(true);
            model.Blocks.Add(new RectangleF(0.5f, 0, 0.125f, 1));
            model.Target.Add(false);
            // The blocks are 0.25 to 0.375 (a target) and 0.5 to 0.625 (not one). Both edges of
            // the target count, 0.55 lies in the non-target, and 0.4 falls in the gap.
            Assert.Equal(new[] { true, true, false, false }, new[] { 0.25, 0.375, 0.55, 0.4 }.Select(model.Inside));
        }
    }
}
