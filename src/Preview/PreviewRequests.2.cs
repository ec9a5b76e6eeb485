/*
 * Debounces galaxy-preview requests and tracks each one through Idle, Pending, Computing, then
 * Succeeded or Failed. Schedule freezes the settings and marks the request ready 0.25 s later. The
 * caller polls TryTake with the current time to claim it, computes the preview, and reports back
 * through Complete or Fail with that same request object. A newer Schedule or a Cancel replaces
 * _latest, so results from an older request are ignored. TryGetStart gives out the frozen settings
 * only after a success that has no start block.
 */
using System;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Preview
{
    public sealed class PreviewRequest
    {
        internal PreviewRequest(FrozenNewGameSettings settings, double readyAt)
        {
            Settings = settings;
            ReadyAt = readyAt;
        }

        public FrozenNewGameSettings Settings { get; }
        internal double ReadyAt { get; }
    }

    public sealed class PreviewRequests
    {
        private const double QuietSeconds = 0.25;
        private PreviewRequest _latest;

        public PreviewStatus Status { get; private set; }
        public string Error { get; private set; }
        public GalaxyPreview Result { get; private set; }

        public void Schedule(NewGameSettings settings, double now)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Clearing first turns any request still being computed into a stale one, and drops
            // the old Result and Error.
            Cancel();
            // If Freeze rejects the settings, the request stays null and the status goes straight
            // to Failed with the rejection reason, so TryTake has nothing to hand out.
            try { _latest = new PreviewRequest(settings.Freeze(), now + QuietSeconds); Status = PreviewStatus.Pending; }
            catch (TitanWorldsGenerationException rejected) { Error = rejected.Reason; Status = PreviewStatus.Failed; }
        }

        public bool TryTake(double now, out PreviewRequest request)
        {
            request = null;
            // While Pending, _latest is never null. A request scheduled at 10.0 cannot be taken
            // before 10.25.
            if (Status != PreviewStatus.Pending || now < _latest.ReadyAt) return false;
            request = _latest; Status = PreviewStatus.Computing; return true;
        }

        public bool Complete(PreviewRequest request, GalaxyPreview preview)
        {
            if (!IsComputing(request)) return false;
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            Result = preview; Status = PreviewStatus.Succeeded; return true;
        }

        public bool Fail(PreviewRequest request, string error)
        {
            if (!IsComputing(request)) return false;
            // A blank or whitespace error is replaced with a generic message, so the UI always has
            // text to show.
            Error = string.IsNullOrWhiteSpace(error) ? "Preview failed. Change a setting and try again." : error;
            Status = PreviewStatus.Failed; return true;
        }

        public bool TryGetStart(out FrozenNewGameSettings settings)
        {
            // Result is never null here, because Complete rejects a null preview before it sets
            // Succeeded.
            settings = Status == PreviewStatus.Succeeded && Result.MasterStartBlockReason == null ? _latest.Settings : null;
            return settings != null;
        }

        public void Cancel() { _latest = null; Error = null; Result = null; Status = PreviewStatus.Idle; }
        /// <summary>
        /// A reference comparison, so a request object from an earlier Schedule never matches even
        /// if its settings are equal.
        /// </summary>
        private bool IsComputing(PreviewRequest request) { return request != null && ReferenceEquals(_latest, request) && Status == PreviewStatus.Computing; }
    }
}
