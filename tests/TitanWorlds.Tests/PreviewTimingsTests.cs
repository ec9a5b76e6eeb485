/*
 * Checks how PreviewTimings turns tick timestamps into phase durations, how it rejects bad input,
 * and its log text.
 */
using System;
using TitanWorlds.Preview;
using Xunit;

namespace TitanWorlds.Tests
{
    public class PreviewTimingsTests
    {
        [Fact]
        public void MeasureScalesPhasesAndRejectsTimestampsOutOfOrder()
        {
            // Timestamps 0, 2,000 and 3,000 become phases of 200 ms and 100 ms, which is ten ticks
            // per millisecond, and the total comes to 1,000 ms.
            PreviewTimings timings = PreviewTimings.Measure(0, 2_000, 3_000, 500, 250, 250, 100, 10_000, 10_000);

            Assert.Equal(200d, timings.DebounceMilliseconds, 6);
            Assert.Equal(100d, timings.FrameWaitMilliseconds, 6);
            Assert.Equal(50d, timings.ValidationAndDisplayMilliseconds, 6);
            Assert.Equal(700d, timings.SynchronousWorkMilliseconds, 6);
            Assert.Equal(1000d, timings.TotalMilliseconds, 6);
            Assert.Contains("frameMs=unavailable", timings.ToLogFields());
            Assert.Contains("frameMs=16.500", timings.WithUnityFrame(16.5).ToLogFields());
            // A second timestamp of 4 after a first of 5 is out of order and throws, and a NaN
            // frame time is refused.
            Assert.Throws<ArgumentException>(() => PreviewTimings.Measure(5, 4, 6, 0, 0, 0, 0, 7, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => timings.WithUnityFrame(double.NaN));
        }
    }
}
