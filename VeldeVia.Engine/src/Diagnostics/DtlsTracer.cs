/*
 * Keeps a bounded, timestamped trace of DTLS datagrams in each direction and renders it as one
 * line for diagnostics. RecordDatagram appends entries under a lock, times each one from the first
 * datagram seen, and notes when an inbound CCS-before-CertVerify record first appears and when an
 * unseen outbound epoch is first sent. Summarize reads the same state under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Diagnostics
{
internal sealed class DtlsTracer
{
public DtlsTracer(){}
private readonly object gate = new object();

private readonly List<string> firstIn = new List<string>();
private readonly List<string> firstOut = new List<string>();
private long originMs;
private int omittedIn;
private int omittedOut;
internal const int MaxTraceEntries=32;
private long newEpochMs;
private long ccsBeforeCvMs;
private readonly DtlsRecordScanner recordScanner=new DtlsRecordScanner();
private readonly HashSet<long> epochsSeen=new HashSet<long>();
internal long CcsBeforeCertVerifyTime => Volatile.Read(ref ccsBeforeCvMs);
internal long NewRecordTime => Volatile.Read(ref newEpochMs);
internal void RecordDatagram(bool inbound,byte[] datagram,long nowMs)
{
// Any exception from scanning or formatting is discarded, so recording never throws to the caller.
try{
lock(gate){
if(originMs == 0){
originMs=nowMs;
}
// This check runs only until the first hit, so ccsBeforeCvMs stays fixed after that.
if(inbound&&ccsBeforeCvMs==0){foreach(ChannelFlags rec in DtlsDatagramScanner.Scan(datagram)){if(recordScanner.IsCcsBeforeCertVerify(rec)){Volatile.Write(ref ccsBeforeCvMs,nowMs);break;}}}
// Each epoch counts once, so newEpochMs moves only when an unseen epoch is first sent.
if(!inbound)
{foreach(long e in DtlsDatagramScanner.OutboundEpochs(datagram))
{if(epochsSeen.Add(e))
{Volatile.Write(ref newEpochMs,nowMs);}}}
List<string> list = inbound ? firstIn : firstOut;
// Past 32 entries only a count is kept: 40 inbound datagrams give 32 entries and "(+8 more)".
if (list.Count >= 32) {
if (inbound) {
omittedIn++;
} else {
omittedOut++;
}
}else{
list.Add($"+{nowMs - originMs} {DtlsDatagramScanner.Describe(datagram)} {datagram.Length}B");
}
}
}catch{}
}

internal string Summarize(string who,long nowMs){
lock(gate){
if(originMs == 0){
return "DTLS trace (" + who + "): no DTLS datagrams either way";
}
string ccs = ((ccsBeforeCvMs==0) ? "" : $"; deadlock: CCS before CV at +{ccsBeforeCvMs - originMs}");
return $"DTLS trace ({who}, ms from the first DTLS datagram, now +{nowMs - originMs}) " + $"in: {FormatSide(firstIn, omittedIn)}; out: {FormatSide(firstOut, omittedOut)}{ccs}";
}
}

private static string FormatSide(List<string> first, int omitted)
{
if (first.Count <= 0) {
return "none";
}
return string.Join(" | ", first) + ((omitted > 0) ? $" | (+{omitted} more)" : "");
}
}
}
