/*
 * Converts raw timestamps and tick counts for one preview into milliseconds and formats them as a
 * log line. Measure checks that the four timestamps are in order and that the phase tick counts
 * are non-negative. It then scales everything by 1000 / frequency into an immutable
 * PreviewTimings, and WithUnityFrame copies that with a frame time attached. PreviewWork holds
 * phase tick counts taken from Stopwatch.GetTimestamp while work runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TitanWorlds.Preview
{
    public sealed class PreviewTimings
    {
        /// <summary>
        /// Private, so instances come only from Measure or WithUnityFrame, and both validate their
        /// input.
        /// </summary>
        private PreviewTimings(
            double debounceMilliseconds,
            double frameWaitMilliseconds,
            double topologyMilliseconds,
            double validationMilliseconds,
            double displayModelMilliseconds,
            double controlsRefreshMilliseconds,
            double synchronousWorkMilliseconds,
            double totalMilliseconds,
            double? unityFrameMilliseconds)
        {
            DebounceMilliseconds = debounceMilliseconds;
            FrameWaitMilliseconds = frameWaitMilliseconds;
            TopologyMilliseconds = topologyMilliseconds;
            ValidationMilliseconds = validationMilliseconds;
            DisplayModelMilliseconds = displayModelMilliseconds;
            ControlsRefreshMilliseconds = controlsRefreshMilliseconds;
            SynchronousWorkMilliseconds = synchronousWorkMilliseconds;
            TotalMilliseconds = totalMilliseconds;
            UnityFrameMilliseconds = unityFrameMilliseconds;
        }

        /// <summary>
        /// Time from scheduledAt to dequeuedAt. FrameWaitMilliseconds below runs from dequeuedAt to
        /// startedAt.
        /// </summary>
        public double DebounceMilliseconds { get; }
        public double FrameWaitMilliseconds { get; }

        public double TopologyMilliseconds { get; }

        public double ValidationMilliseconds { get; }
        public double DisplayModelMilliseconds { get; }
        public double ValidationAndDisplayMilliseconds
        {
            get { return ValidationMilliseconds + DisplayModelMilliseconds; }
        }

        public double ControlsRefreshMilliseconds { get; }
        /// <summary>
        /// Wall time from startedAt to finishedAt. The phase values are passed in separately and
        /// are not checked to add up to it.
        /// </summary>
        public double SynchronousWorkMilliseconds { get; }
        /// <summary>
        /// Spans scheduledAt to finishedAt, so it includes debounce and frame wait as well as the
        /// work.
        /// </summary>
        public double TotalMilliseconds { get; }
        public double? UnityFrameMilliseconds { get; }

        public static PreviewTimings Measure(
            long scheduledAt,
            long dequeuedAt,
            long startedAt,
            long topologyTicks,
            long validationTicks,
            long displayModelTicks,
            long controlsTicks,
            long finishedAt,
            long frequency,
            double? unityFrameMilliseconds = null)
        {
            // Frequency is ticks per second and divides 1000 below, so zero or a negative value is
            // rejected.
            if (frequency <= 0L)
                throw new ArgumentOutOfRangeException(nameof(frequency));
            // Non-decreasing order keeps every span passed to Elapsed non-negative.
            if (scheduledAt > dequeuedAt || dequeuedAt > startedAt || startedAt > finishedAt)
                throw new ArgumentException("Preview timestamps must be in chronological order.");
            if (topologyTicks < 0L)
                throw new ArgumentOutOfRangeException(nameof(topologyTicks));
            if (validationTicks < 0L)
                throw new ArgumentOutOfRangeException(nameof(validationTicks));
            if (displayModelTicks < 0L)
                throw new ArgumentOutOfRangeException(nameof(displayModelTicks));
            if (controlsTicks < 0L)
                throw new ArgumentOutOfRangeException(nameof(controlsTicks));
            ValidateFrame(unityFrameMilliseconds);

            // Example: a frequency of 1,000,000 gives 0.001 ms per tick, so 250,000 ticks from
            // scheduledAt to dequeuedAt become a debounce of 250 ms.
            double millisecondsPerTick = 1000d / frequency;
            return new PreviewTimings(
                Elapsed(scheduledAt, dequeuedAt) * millisecondsPerTick,
                Elapsed(dequeuedAt, startedAt) * millisecondsPerTick,
                topologyTicks * millisecondsPerTick,
                validationTicks * millisecondsPerTick,
                displayModelTicks * millisecondsPerTick,
                controlsTicks * millisecondsPerTick,
                Elapsed(startedAt, finishedAt) * millisecondsPerTick,
                Elapsed(scheduledAt, finishedAt) * millisecondsPerTick,
                unityFrameMilliseconds);
        }

        public PreviewTimings WithUnityFrame(double? unityFrameMilliseconds)
        {
            ValidateFrame(unityFrameMilliseconds);
            return new PreviewTimings(
                DebounceMilliseconds,
                FrameWaitMilliseconds,
                TopologyMilliseconds,
                ValidationMilliseconds,
                DisplayModelMilliseconds,
                ControlsRefreshMilliseconds,
                SynchronousWorkMilliseconds,
                TotalMilliseconds,
                unityFrameMilliseconds);
        }

        internal string ToLogFields()
        {
            // Invariant culture with F3 gives a '.' decimal separator and three decimals, so the
            // log text does not vary with locale.
            string unityFrame = UnityFrameMilliseconds == null
                ? "unavailable"
                : UnityFrameMilliseconds.Value.ToString(
                    "F3", CultureInfo.InvariantCulture);
            // Produces one line of space-separated key=value pairs.
            return FormattableString.Invariant(
                $"debounceMs={DebounceMilliseconds:F3} frameWaitMs={FrameWaitMilliseconds:F3} topologyMs={TopologyMilliseconds:F3} validationMs={ValidationMilliseconds:F3} displayModelMs={DisplayModelMilliseconds:F3} controlsMs={ControlsRefreshMilliseconds:F3} syncMs={SynchronousWorkMilliseconds:F3} totalMs={TotalMilliseconds:F3} frameMs={unityFrame}");
        }

        private static double Elapsed(long start, long end)
        {
            // Measure guarantees end >= start, so the true difference lies between 0 and 2^64 - 1.
            // Reading the wrapped long result as ulong recovers it exactly even past
            // long.MaxValue, as with start = long.MinValue and end = 1.
            return unchecked((ulong)(end - start));
        }

        private static void ValidateFrame(double? milliseconds)
        {
            // Null passes. A present value must be finite and non-negative.
            if (milliseconds != null &&
                (milliseconds.Value < 0d ||
                 double.IsNaN(milliseconds.Value) ||
                 double.IsInfinity(milliseconds.Value)))
                throw new ArgumentOutOfRangeException(nameof(milliseconds));
        }
    }

    internal sealed class PreviewWork
    {
        /// <summary>
        /// Null when no topology measurement is open.
        /// </summary>
        private long? _topologyStarted;

        internal long TopologyTicks { get; private set; }
        /// <summary>
        /// Set directly by callers rather than through a begin/end pair.
        /// </summary>
        internal long ValidationTicks { get; set; }

        internal void BeginTopology()
        {
            // Calling this again before EndTopology restarts the measurement from now.
            _topologyStarted = Stopwatch.GetTimestamp();
        }

        internal void EndTopology()
        {
            // EndTopology without a matching BeginTopology leaves TopologyTicks unchanged.
            if (_topologyStarted == null)
                return;
            // Overwrites rather than adds, so a second Begin/End pair replaces the earlier
            // duration.
            TopologyTicks = Stopwatch.GetTimestamp() - _topologyStarted.Value;
            _topologyStarted = null;
        }
    }
}
