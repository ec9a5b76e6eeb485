/*
 * Turns Stopwatch tick readings from one preview's lifecycle into millisecond phases and formats
 * them as a single log line. Measure takes four timestamps that must run scheduled ≤ dequeued ≤
 * started ≤ finished. Debounce is dequeued minus scheduled, frame wait is started minus dequeued,
 * synchronous work is finished minus started, and total is finished minus scheduled. The per-phase
 * tick counts are only scaled, not checked against those spans. Instances are immutable, so a
 * Unity frame time measured later is attached through WithUnityFrame, which returns a copy.
 * PreviewWork collects the topology and validation tick counts that are fed into Measure.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace TitanWorlds.Preview
{
    public sealed class PreviewTimings
    {
        private PreviewTimings(double debounceMilliseconds, double frameWaitMilliseconds, double topologyMilliseconds, double validationMilliseconds, double displayModelMilliseconds, double controlsRefreshMilliseconds, double synchronousWorkMilliseconds, double totalMilliseconds, double? unityFrameMilliseconds)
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

        public double DebounceMilliseconds { get; }
        public double FrameWaitMilliseconds { get; }
        public double TopologyMilliseconds { get; }
        public double ValidationMilliseconds { get; }
        public double DisplayModelMilliseconds { get; }
        /// <summary>
        /// Derived rather than stored, so it always equals the sum of the two stored phases.
        /// </summary>
        public double ValidationAndDisplayMilliseconds { get { return ValidationMilliseconds + DisplayModelMilliseconds; } }
        public double ControlsRefreshMilliseconds { get; }
        public double SynchronousWorkMilliseconds { get; }
        public double TotalMilliseconds { get; }
        public double? UnityFrameMilliseconds { get; }

        public static PreviewTimings Measure(long scheduledAt, long dequeuedAt, long startedAt, long topologyTicks, long validationTicks, long displayModelTicks, long controlsTicks, long finishedAt, long frequency, double? unityFrameMilliseconds = null)
        {
            // A zero or negative frequency would divide by zero or flip signs in the scale below.
            if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
            // Only the four timestamps are ordered; the phase tick counts are checked separately,
            // for sign only.
            if (scheduledAt > dequeuedAt || dequeuedAt > startedAt || startedAt > finishedAt) throw new ArgumentException("Preview timestamps must be in chronological order.");
            if (topologyTicks < 0) throw new ArgumentOutOfRangeException(nameof(topologyTicks));
            if (validationTicks < 0) throw new ArgumentOutOfRangeException(nameof(validationTicks));
            if (displayModelTicks < 0) throw new ArgumentOutOfRangeException(nameof(displayModelTicks));
            if (controlsTicks < 0) throw new ArgumentOutOfRangeException(nameof(controlsTicks));
            ValidateFrame(unityFrameMilliseconds);
            // Milliseconds per tick. At 10,000,000 ticks per second the scale is 0.0001, so
            // 2,500,000 ticks becomes 250 ms.
            double scale = 1000.0 / frequency;
            return new PreviewTimings(Elapsed(scheduledAt, dequeuedAt) * scale, Elapsed(dequeuedAt, startedAt) * scale, topologyTicks * scale, validationTicks * scale, displayModelTicks * scale, controlsTicks * scale, Elapsed(startedAt, finishedAt) * scale, Elapsed(scheduledAt, finishedAt) * scale, unityFrameMilliseconds);
        }

        public PreviewTimings WithUnityFrame(double? unityFrameMilliseconds)
        {
            ValidateFrame(unityFrameMilliseconds);
            return new PreviewTimings(DebounceMilliseconds, FrameWaitMilliseconds, TopologyMilliseconds, ValidationMilliseconds, DisplayModelMilliseconds, ControlsRefreshMilliseconds, SynchronousWorkMilliseconds, TotalMilliseconds, unityFrameMilliseconds);
        }

        internal string ToLogFields()
        {
            // A missing frame time is written as "unavailable" instead of an empty field.
            string frame = UnityFrameMilliseconds?.ToString("F3", CultureInfo.InvariantCulture) ?? "unavailable";
            // Invariant formatting keeps '.' as the decimal separator whatever the player's
            // locale, so log lines parse the same everywhere.
            return FormattableString.Invariant($"debounceMs={DebounceMilliseconds:F3} frameWaitMs={FrameWaitMilliseconds:F3} topologyMs={TopologyMilliseconds:F3} validationMs={ValidationMilliseconds:F3} displayModelMs={DisplayModelMilliseconds:F3} controlsMs={ControlsRefreshMilliseconds:F3} syncMs={SynchronousWorkMilliseconds:F3} totalMs={TotalMilliseconds:F3} frameMs={frame}");
        }

        /// <summary>
        /// The subtraction and the cast are unchecked, so a difference that wraps past long's range
        /// is read as a large unsigned count rather than a negative one.
        /// </summary>
        private static double Elapsed(long start, long end) { return unchecked((ulong)(end - start)); }

        private static void ValidateFrame(double? milliseconds)
        {
            // Null means no frame time and is allowed; negative, NaN and infinite values are
            // rejected.
            if (milliseconds.HasValue && (milliseconds.Value < 0 || double.IsNaN(milliseconds.Value) || double.IsInfinity(milliseconds.Value))) throw new ArgumentOutOfRangeException(nameof(milliseconds));
        }
    }

    /// <summary>
    /// Stopwatch-based collector for one preview run: topology time is measured between
    /// BeginTopology and EndTopology, while the caller sets ValidationTicks directly.
    /// </summary>
    internal sealed class PreviewWork
    {
        private long? _topologyStarted;
        internal long TopologyTicks { get; private set; }
        internal long ValidationTicks { get; set; }
        internal void BeginTopology() { _topologyStarted = Stopwatch.GetTimestamp(); }
        internal void EndTopology()
        {
            // EndTopology without a matching Begin is ignored and keeps the previous
            // TopologyTicks. Clearing the start afterwards means a second End cannot overwrite the
            // measurement.
            if (!_topologyStarted.HasValue) return;
            TopologyTicks = Stopwatch.GetTimestamp() - _topologyStarted.Value; _topologyStarted = null;
        }
    }
}
