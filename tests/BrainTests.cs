/*
 * Drives Brain with made-up readings: a 1000 px bar with one block from 400 to 440 and a 14 px
 * marker around x. Decide returns the time to press, or -1, and Why gives the reason. Pressed
 * starts the 350 ms cooldown that the following calls test.
 */
using Xunit;

namespace TimingClicker.Tests {
    public class BrainTests {
        static readonly int[] Block = { 400, 440 };

        static BarInfo Reading(double x) {
            var info = new BarInfo { Width = 1000, Height = 76, Cover = new float[1000], CursorX = x,
                                     CursorStart = (int)x - 7, CursorEnd = (int)x + 7 };
            info.Zones.Add(Block);
            return info;
        }

        static Brain BarBrain(int margin, int warmup) {
            // Lead 25 ms and cooldown 350 ms for every bar case; only margin and warm-up vary.
            return new Brain(new Settings { Trigger = Settings.TriggerBar, LeadMs = 25, CooldownMs = 350, Margin = margin, WarmupMs = warmup });
        }

        [Fact]
        public void Aims_the_lead_before_the_marker_reaches_the_block_centre_then_cools_down() {
            Brain brain = BarBrain(20, 0);
            double fire = -1, t = 0;
            // The marker starts at 100 and moves 0.5 px per ms, sampled every 16 ms.
            for (; t < 1000 && fire < 0; t += 16) fire = brain.Decide(t, Reading(100 + 0.5 * t), false, false);
            // The centre, 420, is reached at 640 ms; 25 ms ahead of that is 615.
            Assert.Equal(615, fire, 6);
            Assert.Equal("Aiming at a block", brain.Why);
            brain.Pressed(fire);
            // 340 ms after the press is still inside the 350 ms cooldown.
            Assert.Equal(-1, brain.Decide(fire + 340, Reading(100 + 0.5 * (fire + 340)), false, false));
            Assert.Equal("Waiting after the last press", brain.Why);
        }

        [Fact]
        public void A_marker_past_the_centre_is_pressed_only_while_its_lead_point_is_inside_the_trimmed_block_and_after_the_warm_up() {
            // From 380 at 0.5 px/ms, the marker is at 412 at 64 ms; its lead point, 25 ms ahead,
            // is at 424.5, past the centre 420. Margin 45 or an unfinished 150 ms warm-up stops
            // the press.
            foreach (var c in new[] { new { Margin = 20, Warmup = 0, Fires = true }, new { Margin = 45, Warmup = 0, Fires = false },
                                      new { Margin = 20, Warmup = 150, Fires = false } }) {
                Brain brain = BarBrain(c.Margin, c.Warmup);
                double fire = -1;
                for (double t = 0; t <= 300 && fire < 0; t += 16) fire = brain.Decide(t, Reading(380 + 0.5 * t), false, false);
                Assert.Equal(c.Fires ? 64 : -1, fire);
            }
        }

        [Fact]
        public void Waits_while_the_marker_is_still_or_the_speed_is_unknown() {
            Brain brain = BarBrain(20, 0);
            // The first reading gives no speed yet; the second, 8 px in 16 ms, is used.
            Assert.Equal(-1, brain.Decide(0, Reading(410), false, false));
            Assert.Equal(-1, brain.Decide(16, Reading(418), false, false));
            Assert.Equal("Measuring the marker speed", brain.Why);
            // A marker that stays at 420 has zero speed, so Brain never aims.
            for (double t = 32; t < 300; t += 16) Assert.Equal(-1, brain.Decide(t, Reading(420), false, false));
            Assert.Equal("Marker is not moving", brain.Why);
        }

        [Fact]
        public void The_BID_light_gives_one_press_each_time_it_lights_after_the_cooldown() {
            // In light mode no reading is passed, only the two flags.
            var brain = new Brain(new Settings { Trigger = Settings.TriggerButton, CooldownMs = 350 });
            Assert.Equal(-1, brain.Decide(0, null, false, true));
            Assert.Equal("No BID button picked", brain.Why);
            Assert.Equal(10, brain.Decide(10, null, true, true));
            brain.Pressed(10);
            Assert.Equal(-1, brain.Decide(100, null, true, true));
            // 400 ms is past the cooldown, but the light has stayed lit since the press at 10, so
            // it gives no new press.
            Assert.Equal(-1, brain.Decide(400, null, true, true));
            Assert.Equal("Watching the BID button", brain.Why);
            Assert.Equal(-1, brain.Decide(420, null, true, false));
            // The light went dark at 420 and lit again at 440, which is pressed.
            Assert.Equal(440, brain.Decide(440, null, true, true));
        }
    }
}
