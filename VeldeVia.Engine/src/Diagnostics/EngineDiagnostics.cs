/*
 * Formats wire-level packet counters into one readable line, sorts packets by their first byte,
 * and derives retry thresholds from observed timings.
 */
using System;

namespace Diagnostics;

internal readonly record struct WireSnapshot(long StunIn,long StunOut,long StunInAgeMs,long DtlsIn,long DtlsInBytes,int DtlsInMax,long DtlsInAgeMs,string? DtlsSource,bool DtlsSourceChanged,long DtlsOut,long DtlsOutBytes,int DtlsOutMax,long DtlsOutAgeMs,bool DtlsOutCounted,long RtpIn,long OtherIn);

internal static class WireFormatter{

/// <summary>
/// Null or empty data gives Value2. A first byte of 20–63 gives Value0, and 128–191 gives Value1.
/// </summary>
internal static ChannelPhase ClassifyPacket(byte[] data){if(data==null||data.Length==0){return ChannelPhase.Value2;}byte b=data[0];if(b>=20&&b<64){return ChannelPhase.Value0;}if(b>=128&&b<192){return ChannelPhase.Value1;}return ChannelPhase.Value2;}

internal static string FormatSnapshot(WireSnapshot s){string dtls;if(s.DtlsIn!=0L){dtls="dtls in "+s.DtlsIn+"/"+s.DtlsInBytes+"B max "+s.DtlsInMax+" ("+Age(s.DtlsInAgeMs)+", from "+(s.DtlsSource??"?")+(s.DtlsSourceChanged?" and others":"")+")";}else{dtls="dtls in 0";}string outCounted;if(s.DtlsOutCounted){outCounted=(s.DtlsOut==0L)?"out 0":("out "+s.DtlsOut+"/"+s.DtlsOutBytes+"B max "+s.DtlsOutMax+" ("+Age(s.DtlsOutAgeMs)+")");}else{outCounted="out not counted";}string other=(s.OtherIn>0)?("; other in "+s.OtherIn):"";return "wire: stun in "+s.StunIn+" ("+Age(s.StunInAgeMs)+") out "+s.StunOut+"; "+dtls+" "+outCounted+"; "+"rtp in "+s.RtpIn+other;}

private static string Age(long ageMs)
{
// A negative age means no packet was seen.
return (ageMs >= 0) ? $"last {ageMs} ms ago" : "never";
}
}
internal static class ThresholdMath
{
public const double RetryMultiplier=3d;

public const double MinimumRate=1d;

public const int SignificantChange=10;

/// <summary>
/// A current value below the floor, or an observed time under 1 ms, yields the floor. Otherwise
/// three times the observed time, rounded up, is clamped to the floor and current values: 40.2 ms
/// with floor 100 and current 500 gives 121.
/// </summary>
public static int ComputeRetryCount(double observedMs,int floorMs,int currentMs){if(currentMs<floorMs){return floorMs;}if(observedMs<MinimumRate){return floorMs;}return System.Math.Clamp((int)System.Math.Ceiling(observedMs*RetryMultiplier),floorMs,currentMs);}

/// <summary>
/// A difference of 10 or more counts, so 100 to 110 is significant and 100 to 109 is not.
/// </summary>
public static bool IsSignificantChange(int previousMs,int next){return System.Math.Abs(next-previousMs)>=SignificantChange;}
}
