/*
 * Drives the preview request queue and the seed hunt session by hand, with explicit timestamps and
 * outcomes and no game loaded.
 */
using TitanWorlds.Models;
using TitanWorlds.Preview;
using Xunit;

namespace TitanWorlds.Tests
{
    public class PreviewTests
    {
        [Fact]
        public void PreviewRequestsWaitForTheQuietPeriodAndDropReplacedResults()
        {
            var requests = new PreviewRequests();
            NewGameSettings settings = NewGameSettings.CreateNewGeneration();

            // Scheduling again restarts the quiet period. 10.2 is 0.2 s after 10.0 and too early,
            // while 10.45 is 0.25 s after the reschedule and is taken, so the wait is above 0.2 s
            // and at most 0.25 s.
            requests.Schedule(settings, 10.0);
            Assert.False(requests.TryTake(10.2, out _));
            requests.Schedule(settings, 10.2);
            Assert.False(requests.TryTake(10.3, out _));
            Assert.True(requests.TryTake(10.45, out PreviewRequest first));
            Assert.Equal(PreviewStatus.Computing, requests.Status);

            // A new schedule while the first request computes replaces it. Failing the replaced
            // request therefore reports false and leaves the state Pending.
            requests.Schedule(settings, 11.0);
            Assert.False(requests.Fail(first, "late"));
            Assert.Equal(PreviewStatus.Pending, requests.Status);
            Assert.True(requests.TryTake(11.25, out PreviewRequest second));
            // A blank reason still counts as a failure and yields the generic message, and after
            // it no start is offered.
            Assert.True(requests.Fail(second, " "));
            Assert.Equal("Preview failed. Change a setting and try again.", requests.Error);
            Assert.False(requests.TryGetStart(out _));
        }

        [Fact]
        public void SeedHuntStepsFromTheSeedAfterTheStartWrapsAndExhausts()
        {
            var session = new SeedHuntSession();
            var criteria = new SeedHuntCriteria { MaxAttempts = 10 };
            session.Start(99999998, criteria);

            // The first seed is the one after the start seed, and only one seed is handed out
            // until its outcome is recorded.
            Assert.True(session.TryDequeueNextSeed(out int seed));
            Assert.Equal(99999999, seed);
            Assert.False(session.TryDequeueNextSeed(out _));
            session.RecordOutcome(seed, null, true);
            // After 99999999 the seed wraps to 0.
            Assert.True(session.TryDequeueNextSeed(out seed));
            Assert.Equal(0, seed);

            // Nine more outcomes make ten against MaxAttempts of 10. Each is passed true, and all
            // ten count as skipped failures.
            for (int attempt = 1; attempt < 10; attempt++)
            {
                session.RecordOutcome(seed, null, true);
                session.TryDequeueNextSeed(out seed);
            }

            Assert.True(session.Exhausted);
            Assert.False(session.IsRunning);
            Assert.Equal(10, session.SkippedFailures);
        }
    }
}
