/*
 * Tests BarReader on made-up frames from VisionTests.Band, read 200 px wide and 100 tall with 75%
 * cover and times in ms. The tests check three things: the vote-based lock onto the band's rows,
 * the OffScreen state when the frame around the band is covered, and the rule that a block counts
 * only after standing for the steady time.
 */
using Xunit;

namespace TimingClicker.Tests {
    public class BarReaderTests {
        /// <summary>
        /// Every read uses the same 200 by 100 size and a cover of 0.75.
        /// </summary>
        static BarInfo Read(BarReader reader, int[] frame, double now) { return reader.Read(frame, 200, 100, 0.75, now); }

        [Fact]
        public void Locks_onto_the_band_after_six_votes_of_a_moving_marker_and_none_from_a_still_one() {
            var reader = new BarReader(100, 6, 0);
            // The marker stands at the same place in all eight frames, so it casts no votes and
            // the rows stay unfound.
            for (int i = 0; i < 8; i++) Assert.Equal(BarInfo.FindingRows, Read(reader, VisionTests.Band(200, 100), i * 20).State);
            // Five frames with the marker moving 3 px each give five votes, one short of the six
            // this reader needs.
            for (int i = 0; i < 5; i++) Read(reader, VisionTests.Band(200, 60 + i * 3), 200 + i * 20);
            Assert.False(reader.Locked);
            BarInfo info = Read(reader, VisionTests.Band(200, 75), 300);
            Assert.True(reader.Locked);
            Assert.Equal(new[] { 29, 42 }, new[] { reader.Top, reader.Rows });
            Assert.Equal(BarInfo.Ready, info.State);
            Assert.Equal(77.5, info.CursorX);
        }

        [Fact]
        public void Says_OffScreen_while_the_frame_around_the_band_is_covered() {
            var reader = new BarReader(100, 1, 0);
            Assert.Equal(BarInfo.Ready, Read(reader, VisionTests.Band(200, 100), 0).State);
            int[] covered = VisionTests.Band(200, 100);
            // Grey over rows 0 to 27 and 72 to 99 leaves only the band's rows showing.
            VisionTests.Fill(covered, 200, 0, 0, 199, 27, 0xC0C0C0);
            VisionTests.Fill(covered, 200, 0, 72, 199, 99, 0xC0C0C0);
            Assert.Equal(BarInfo.OffScreen, Read(reader, covered, 20).State);
            Assert.Equal(BarInfo.Ready, Read(reader, VisionTests.Band(200, 100), 40).State);

            // The bar moves 20 rows down onto another background; once the lock follows, it reads again.
            var moved = new int[200 * 100];
            VisionTests.Fill(moved, 200, 0, 0, 199, 99, 0x505058);
            // The 40 rows from row 30 are copied to row 50 on a dark fill, moving the band 20 rows
            // down. After 20 frames, Top has followed from 29 to 49.
            System.Array.Copy(VisionTests.Band(200, 100), 30 * 200, moved, 50 * 200, 40 * 200);
            BarInfo info = null;
            for (int i = 0; i < 20; i++) info = Read(reader, moved, 60 + i * 20);
            Assert.Equal(49, reader.Top);
            Assert.Equal(BarInfo.Ready, info.State);
        }

        [Fact]
        public void A_block_counts_once_it_has_stood_the_steady_time_and_a_wide_one_at_a_round_start_sooner() {
            // A steady time of 250 ms.
            var reader = new BarReader(100, 1, 250);
            for (int t = 0; t < 500; t += 20) Read(reader, VisionTests.Band(200, 150), t);
            BarInfo info = null;
            // The block appears at 500 ms. At 740 ms it has stood 240 ms, so it is only seen; at
            // 760 ms it has stood 260 ms and becomes a zone.
            for (int t = 500; t <= 740; t += 20) {
                info = Read(reader, VisionTests.Band(200, 150, 40, 69), t);
                Assert.Empty(info.Zones);
            }
            Assert.Single(info.Seen);
            Assert.Equal(new[] { new[] { 40, 69 } }, Read(reader, VisionTests.Band(200, 150, 40, 69), 760).Zones);

            foreach (bool quick in new[] { true, false }) {
                // With QuickStart, a block present from the very first frame already counts 40 ms
                // later; without it, it does not.
                var fresh = new BarReader(100, 1, 250) { QuickStart = quick };
                Read(fresh, VisionTests.Band(200, 150, 40, 69), 0);
                Assert.Equal(quick ? 1 : 0, Read(fresh, VisionTests.Band(200, 150, 40, 69), 40).Zones.Count);
            }
        }
    }
}
