/*
 * Defines small value records: a capture rectangle that maps absolute pixel points into fractions
 * of its own area, and a signaling-resume cause with a network-change flag.
 */
using VeldeVia.Shared;

namespace VeldeVia.Engine.Abstractions
{
    public readonly record struct CaptureRect(int X, int Y, int Width, int Height, string DeviceName, string Source)
    {
        /// <summary>
        /// Offsets by the origin, then divides as double: X=100, Width=200, px=150 gives 0.25; zero
        /// Width or Height gives infinity or NaN rather than throwing.
        /// </summary>
        public (double x, double y) Normalize(int px, int py) =>
            ((double)(px - X) / Width, (double)(py - Y) / Height);
    }

    public sealed record SignalingResumeInfo(string Cause, bool NetworkChanged);
}
