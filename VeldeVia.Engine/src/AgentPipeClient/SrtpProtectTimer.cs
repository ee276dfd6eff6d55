using System;
using System.Diagnostics;
using System.Reflection;
using SIPSorcery.Net;

namespace AgentPipeClient;

/// <summary>
/// Measures, per thread, the time spent inside a secure context's RTP
/// protect call by wrapping that call.
/// </summary>
internal static class SrtpProtectTimer
{
    [ThreadStatic]
    private static long _protectTicks;

    /// <summary>
    /// The property is looked up once by name; a null here makes every install report false.
    /// </summary>
    private static readonly PropertyInfo? ProtectRtpPacketProperty = typeof(SecureContext).GetProperty("ProtectRtpPacket");

    /// <summary>
    /// Stopwatch ticks this thread has spent in protect calls so far.
    /// </summary>
    public static long GetProtectTicks => _protectTicks;

    /// <summary>
    /// Milliseconds this thread has spent in protect calls since
    /// <paramref name="since"/> was read from <see cref="GetProtectTicks"/>.
    /// </summary>
    public static double ElapsedMs(long since)
    {
        // The difference is only meaningful on the thread that read since, because the counter is
        // per thread.
        return (_protectTicks - since) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Replaces the context's protect call with a timed wrapper. Returns
    /// whether the wrapper is now in place.
    /// </summary>
    public static bool InstallProtectHook(SecureContext context)
    {
        var hook = new ProtectHook();
        // The current delegate is captured before replacing it, so the wrapper calls the original
        // function and not itself.
        hook.protectFunc = context.ProtectRtpPacket;
        if (hook.protectFunc == null || ProtectRtpPacketProperty?.SetMethod == null)
        {
            return false;
        }

        var wrapped = new ProtectRtpPacket(hook.InvokeTimed);
        ProtectRtpPacketProperty.SetValue(context, wrapped);
        // Reading the property back confirms the setter really stored the wrapper.
        return ReferenceEquals(context.ProtectRtpPacket, wrapped);
    }

    private sealed class ProtectHook
    {
        public ProtectRtpPacket? protectFunc;

        internal int InvokeTimed(byte[] payload, int length, out int outputBufferLength)
        {
            var start = Stopwatch.GetTimestamp();
            try
            {
                return protectFunc!(payload, length, out outputBufferLength);
            }
            finally
            {
                // The time is added in finally, so calls that throw are still counted; the total
                // is per thread because of ThreadStatic.
                _protectTicks += Stopwatch.GetTimestamp() - start;
            }
        }
    }
}
