using System;
using System.Collections.Generic;
using VeldeVia.Engine.Services;

namespace VeldeVia.Engine.Services
{
    /// <summary>
    /// A viewer's viewport size and whether it accepts a stretched picture.
    /// </summary>
    public sealed record ViewportRequest(int Width, int Height, bool AllowStretch);
}

namespace IceCandidates
{
    /// <summary>
    /// Pure geometry for screen capture: the capture size the viewports warrant, and when
    /// a change is due. Decisions are unit-testable without a GPU.
    /// </summary>
    internal static class ResolutionRules
    {
        private const double FitTolerance = 0.998;

        private const double RelaxedFitTolerance = 0.95;

        internal const double StretchRatio = 0.9;

        internal const double StretchKeyRatio = 0.85;

        public const long MinIntervalMs = 2_000;

        public const int FrameWaitMs = 5_000;

        public static bool IsDue(bool force, long elapsedMs, bool allowTimed = true)
            => force || (allowTimed && elapsedMs >= MinIntervalMs);

        /// <summary>
        /// The capture size that covers every viewport, always trimmed to even dimensions.
        /// Returns (0, 0) when there is nothing to decide: no usable viewport, or a fit that
        /// is already close enough to the natural size.
        /// </summary>
        public static (int Width, int Height) ComputeCaptureSize(
            IReadOnlyList<ViewportRequest> viewports,
            int naturalWidth,
            int naturalHeight,
            bool relaxed = false,
            bool reduced = false)
        {
            var width = 0;
            var height = 0;
            // An empty list starts false, so an empty set never counts as all stretching.
            var allStretch = viewports.Count > 0;
            foreach (var viewport in viewports)
            {
                // One non-stretching viewport forces aspect preservation.
                if (!viewport.AllowStretch)
                {
                    allStretch = false;
                }

                // An unusable viewport (a minimized window) yields no decision.
                if (viewport.Width <= 0 || viewport.Height <= 0)
                {
                    // Any unusable viewport makes the whole call return no decision, not just skip
                    // that viewport.
                    return (0, 0);
                }

                width = Math.Max(width, viewport.Width);
                height = Math.Max(height, viewport.Height);
            }

            if (width <= 0 || height <= 0)
            {
                return (0, 0);
            }

            // A viewport never warrants more than the natural size.
            width = Math.Min(width, naturalWidth);
            height = Math.Min(height, naturalHeight);

            if (!allStretch && naturalWidth > 0 && naturalHeight > 0)
            {
                // Uses the smaller axis ratio so the aspect-kept size fits within the bounding
                // box, e.g. natural 1920x1080 and box 1280x1000 give scale 0.667 and 1280x720.
                var scale = Math.Min((double)width / naturalWidth, (double)height / naturalHeight);
                width = (int)Math.Round(naturalWidth * scale);
                height = (int)Math.Round(naturalHeight * scale);
            }

            // Clears the low bit, rounding odd sizes down to even, e.g. 1281 becomes 1280.
            width &= ~1;
            height &= ~1;

            // reduced picks the stretch ratios (0.9, or 0.85 relaxed); otherwise the fit
            // tolerances (0.998, or 0.95 relaxed). A lower ratio lets more sizes count as natural.
            var tolerance = reduced ? relaxed ? StretchKeyRatio : StretchRatio : relaxed ? RelaxedFitTolerance : FitTolerance;
            if (width >= naturalWidth * tolerance && height >= naturalHeight * tolerance)
            {
                // No new decision: the fit is at the natural size.
                return (0, 0);
            }

            return (width, height);
        }

        /// <summary>
        /// Whether <paramref name="intervalMs"/> has passed since <paramref name="since"/>;
        /// a non-positive interval is always elapsed, an unset start never.
        /// </summary>
        public static bool IsIntervalElapsed(long since, long now, int intervalMs)
            => intervalMs <= 0 || (since != 0 && now - since >= intervalMs);

        /// <summary>
        /// Whether going from the current size to the larger next size would push the rate,
        /// scaled by the pixel ratio, below the given percentage of the limit.
        /// </summary>
        public static bool ShouldDownscale(
            double rate,
            int currentWidth,
            int currentHeight,
            int nextWidth,
            int nextHeight,
            int limit,
            int percent)
        {
            if (percent <= 0 || rate <= 0 || limit <= 0)
            {
                return false;
            }

            if (currentWidth <= 0 || currentHeight <= 0 || nextWidth <= 0 || nextHeight <= 0)
            {
                return false;
            }

            // Only growth is judged; e.g. 1280x720 to 1920x1080 gives scale 2.25, and the rate is
            // raised by that much before the percentage test.
            var scale = (double)nextWidth * nextHeight / ((double)currentWidth * currentHeight);
            if (scale <= 1)
            {
                return false;
            }

            return ResizeRules.IsBelowPercent(global::Activity.ThrottleMath.ComputeTargetFps(rate * scale, limit), limit, percent);
        }
    }
}
