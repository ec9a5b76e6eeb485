/*
 * Tracks one preview request through Idle, Pending, Computing, Succeeded and Failed. Schedule
 * freezes the settings and holds them for a short quiet period. The host polls TryTake with the
 * same clock, runs the preview, then reports back through Complete or Fail; BeginImmediate skips
 * the wait. Each Schedule, BeginImmediate or Cancel replaces the tracked request, so results for
 * an older request are refused by reference identity.
 */
using System;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Preview
{
    public sealed class PreviewRequests
    {
        /// <summary>
        /// Same units as the now argument: scheduling at now = 10.0 makes the request takeable at
        /// 10.25.
        /// </summary>
        private const double QuietSeconds = 0.25;

        private PreviewRequest _latest;

        public PreviewStatus Status { get; private set; }
        public string Error { get; private set; }
        public GalaxyPreview Result { get; private set; }

        public void Schedule(NewGameSettings settings, double now)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // Clearing first means a freeze failure leaves no earlier request, result or error
            // behind.
            Cancel();
            try
            {
                _latest = new PreviewRequest(settings.Freeze(), now + QuietSeconds);
                Status = PreviewStatus.Pending;
            }
            catch (TitanWorldsGenerationException generationError)
            {
                Error = generationError.Reason;
                Status = PreviewStatus.Failed;
            }
        }

        public bool TryTake(double now, out PreviewRequest request)
        {
            request = null;
            // Pending is only set after _latest is assigned, so _latest is non-null when read
            // here. Every edit calls Schedule again and pushes ReadyAt forward, so the request is
            // taken only once edits pause.
            if (Status != PreviewStatus.Pending || now < _latest.ReadyAt)
                return false;

            request = _latest;
            Status = PreviewStatus.Computing;
            return true;
        }

        internal PreviewRequest BeginImmediate(FrozenNewGameSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            Cancel();
            _latest = new PreviewRequest(settings, 0d);
            Status = PreviewStatus.Computing;
            return _latest;
        }

        public bool Complete(PreviewRequest request, GalaxyPreview preview)
        {
            // Identity is checked before the null test, so a late result for a replaced request
            // returns false even when preview is null.
            if (!IsComputing(request))
                return false;

            if (preview == null)
                throw new ArgumentNullException(nameof(preview));

            Result = preview;
            Status = PreviewStatus.Succeeded;
            return true;
        }

        public bool Fail(PreviewRequest request, string error)
        {
            if (!IsComputing(request))
                return false;

            Error = string.IsNullOrWhiteSpace(error)
                ? "Preview failed. Change a setting and try again."
                : error;
            Status = PreviewStatus.Failed;
            return true;
        }

        public bool TryGetStart(out FrozenNewGameSettings settings)
        {
            // Succeeded implies Result is non-null, because Complete rejects a null preview.
            settings = Status == PreviewStatus.Succeeded
                && Result.MasterStartBlockReason == null
                ? _latest.Settings
                : null;
            return settings != null;
        }

        public void Cancel()
        {
            _latest = null;
            Error = null;
            Result = null;
            Status = PreviewStatus.Idle;
        }

        private bool IsComputing(PreviewRequest request)
        {
            return request != null && ReferenceEquals(_latest, request)
                && Status == PreviewStatus.Computing;
        }
    }
}
