/*
 * Finds the processes that used the most CPU over an interval by comparing two CPU-time snapshots.
 * RequestReport throttles callers and runs Report on the thread pool. Report swaps the new
 * snapshot with the stored one under the lock and builds a line only when the stored one is 1 to
 * MaxSampleAgeMs milliseconds old, so a first request only records a baseline. Snapshots come from
 * the kernel process list when ReadNativeSnapshot succeeds, and from Process.GetProcesses
 * otherwise; _nativeSnapshot selects the matching visibility wording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VeldeVia.Shared.Helpers;

namespace AgentPipeClient;

/// <summary>
/// Reports which processes used the most CPU between two snapshots, for a
/// machine whose CPU load has reached the alarm level.
/// </summary>
internal sealed class CpuSpikeReporter
{
    internal const int CpuAlarmPercent = 90;
    internal const int TopProcessCount = 3;
    internal const int MinReportIntervalMs = 4000;
    internal const int MaxSampleAgeMs = 20000;

    private const int SystemProcessInformation = 5;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    /// <summary>
    /// One shared instance, so the throttle and the stored snapshot apply to every caller.
    /// </summary>
    private static readonly CpuSpikeReporter _instance = new();

    private readonly object _sync = new();
    /// <summary>
    /// Last snapshot keyed by process ID, with its Environment.TickCount64 time in
    /// _lastSnapshotTicks; both are read and written only under _sync.
    /// </summary>
    private Dictionary<int, (string Name, TimeSpan Cpu)>? _lastSnapshot;
    private long _lastSnapshotTicks;
    /// <summary>
    /// 1 while a report is queued or running, 0 otherwise; RequestReport sets it and the work item
    /// clears it when it finishes.
    /// </summary>
    private int _running;
    private volatile bool _nativeSnapshot;

    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(int infoClass, nint buffer, int length, out int returnLength);

    public static CpuSpikeReporter Instance => _instance;

    /// <summary>
    /// Takes a snapshot on the thread pool and passes a report line to
    /// <paramref name="sink"/> when an earlier snapshot is recent enough to
    /// compare against. Requests closer together than
    /// <see cref="MinReportIntervalMs"/>, or while one is running, are ignored.
    /// </summary>
    public void RequestReport(Action<string> sink)
    {
        var now = Environment.TickCount64;
        lock (_sync)
        {
            // A request less than 4000 ms after the last snapshot is dropped. With a snapshot at
            // t=0, a request at t=3 s returns here, while one at t=5 s goes on and reports over 5
            // s.
            if (_lastSnapshot != null && now - _lastSnapshotTicks < MinReportIntervalMs)
            {
                return;
            }
        }

        // Only the caller that flips the flag from 0 to 1 queues work, so at most one report runs
        // at a time.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return;
        }

        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            // Any exception from the report is swallowed, and the finally block clears the flag so
            // later requests can run again.
            try
            {
                Report(sink);
            }
            catch
            {
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        }, null);
    }

    private void Report(Action<string> sink)
    {
        var current = TakeSnapshot();
        var now = Environment.TickCount64;

        Dictionary<int, (string Name, TimeSpan Cpu)>? previous;
        long elapsedMs;
        lock (_sync)
        {
            previous = _lastSnapshot;
            elapsedMs = now - _lastSnapshotTicks;
            // The new snapshot replaces the stored one even when no report follows, so it becomes
            // the baseline for the next request.
            _lastSnapshot = current;
            _lastSnapshotTicks = now;
        }

        // More than 20000 ms between snapshots is treated as too old to describe the current load.
        if (previous == null || elapsedMs <= 0 || elapsedMs > MaxSampleAgeMs)
        {
            return;
        }

        var top = TopConsumers(previous, current, elapsedMs, Environment.ProcessorCount, Environment.ProcessId, TopProcessCount);
        if (top.Count == 0)
        {
            return;
        }

        var total = ProcessCpuPercent(previous, current, elapsedMs, Environment.ProcessorCount);
        sink(DescribeTop(top, elapsedMs) + DescribeVisibility(total, _nativeSnapshot) + AppendNote(CpuClock.Describe()));
    }

    private Dictionary<int, (string Name, TimeSpan Cpu)> TakeSnapshot()
    {
        var native = ReadNativeSnapshot();
        // Set before Report passes it to DescribeVisibility, so the wording matches the source of
        // the current snapshot.
        _nativeSnapshot = native != null;
        return native ?? ReadManagedSnapshot();
    }

    /// <summary>
    /// Reads every process's name and CPU time from the kernel's process list,
    /// which also covers processes this account cannot open. Returns
    /// <c>null</c> when that is not possible.
    /// </summary>
    internal static Dictionary<int, (string Name, TimeSpan Cpu)>? ReadNativeSnapshot()
    {
        // The fixed entry offsets read below assume 64-bit pointers, so other processes return
        // null and fall back to the managed snapshot.
        if (!Environment.Is64BitProcess)
        {
            return null;
        }

        var size = 1024 * 1024;
        // Up to four calls. On a length-mismatch status the buffer grows to the larger of double
        // its size and the reported need plus 64 KiB, so 1 MiB with 1.5 MiB needed becomes 2 MiB.
        // The finally block frees each buffer, also on continue.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQuerySystemInformation(SystemProcessInformation, buffer, size, out var needed);
                if (status == StatusInfoLengthMismatch)
                {
                    size = Math.Max(size * 2, needed + 65536);
                    continue;
                }

                if (status != 0)
                {
                    return null;
                }

                var result = new Dictionary<int, (string Name, TimeSpan Cpu)>();
                long offset = 0;
                // Entries are chained: the first field is the byte offset to the next entry, and
                // zero or less ends the walk.
                while (offset >= 0 && offset < size)
                {
                    var entry = IntPtr.Add(buffer, (int)offset);
                    var next = Marshal.ReadInt32(entry, 0);
                    var userTime = Marshal.ReadInt64(entry, 40);
                    var kernelTime = Marshal.ReadInt64(entry, 48);
                    int nameBytes = (ushort)Marshal.ReadInt16(entry, 56);
                    var namePtr = Marshal.ReadIntPtr(entry, 64);
                    var pid = (int)(long)Marshal.ReadIntPtr(entry, 80);

                    // Process ID 0 is skipped, as in ReadManagedSnapshot, and an entry without a
                    // name is called System.
                    if (pid != 0)
                    {
                        var name = namePtr != IntPtr.Zero && nameBytes > 0
                            ? Marshal.PtrToStringUni(namePtr, nameBytes / 2)
                            : "System";
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // The .exe suffix is removed so names take the same form as
                            // Process.ProcessName in the managed snapshot.
                            name = name[..^4];
                        }

                        // User plus kernel time, interpreted as TimeSpan ticks of 100 ns.
                        result[pid] = (name, TimeSpan.FromTicks(userTime + kernelTime));
                    }

                    if (next <= 0)
                    {
                        break;
                    }

                    offset += next;
                }

                // An empty result counts as failure, so the caller falls back to the managed
                // snapshot.
                return result.Count > 0 ? result : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return null;
    }

    private static Dictionary<int, (string Name, TimeSpan Cpu)> ReadManagedSnapshot()
    {
        var result = new Dictionary<int, (string Name, TimeSpan Cpu)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == 0)
                    {
                        continue;
                    }

                    result[process.Id] = (process.ProcessName, process.TotalProcessorTime);
                }
                catch
                {
                    // Processes this account cannot read are skipped.
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The processes that used the most CPU between the two snapshots, as a
    /// percentage of the whole machine.
    /// </summary>
    internal static List<(string Name, int Pid, double Percent, bool IsOwn)> TopConsumers(
        IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> before,
        IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> after,
        long elapsedMs,
        int processorCount,
        int ownProcessId,
        int count)
    {
        // Capacity is elapsed time across all processors: 5000 ms on 8 processors is 40000 ms, so
        // a process that used 10000 ms of CPU scores 25%.
        var capacityMs = (double)elapsedMs * Math.Max(1, processorCount);
        var result = new List<(string Name, int Pid, double Percent, bool IsOwn)>();
        foreach (var (pid, sample) in after)
        {
            // A process present only in the later snapshot, or whose name changed under the same
            // ID, is left out, since its delta would not describe one process.
            if (!before.TryGetValue(pid, out var earlier) || earlier.Name != sample.Name)
            {
                continue;
            }

            var usedMs = (sample.Cpu - earlier.Cpu).TotalMilliseconds;
            if (usedMs <= 0)
            {
                continue;
            }

            result.Add((sample.Name, pid, Math.Min(100d, 100d * usedMs / capacityMs), pid == ownProcessId));
        }

        return result.OrderByDescending(entry => entry.Percent).Take(count).ToList();
    }

    /// <summary>
    /// The CPU used by all processes seen in both snapshots, as a percentage of
    /// the whole machine.
    /// </summary>
    internal static double ProcessCpuPercent(
        IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> before,
        IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> after,
        long elapsedMs,
        int processorCount)
    {
        var capacityMs = (double)elapsedMs * Math.Max(1, processorCount);
        var usedMs = 0d;
        foreach (var (pid, sample) in after)
        {
            if (before.TryGetValue(pid, out var earlier) && earlier.Name == sample.Name)
            {
                // Negative deltas count as zero, and the sum is clamped to 100%.
                usedMs += Math.Max(0d, (sample.Cpu - earlier.Cpu).TotalMilliseconds);
            }
        }

        return Math.Min(100d, 100d * usedMs / capacityMs);
    }

    internal static string DescribeVisibility(double percent, bool native)
    {
        if (!native)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $", the processes this account can read together {percent:F0}% - the rest may be ones it cannot (3.6.3)");
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $", every process together {percent:F0}% - the rest of the machine figure is interrupt or DPC time, not a process (3.6.3)");
    }

    internal static string AppendNote(string note)
    {
        if (note.Length != 0)
        {
            // A non-empty note gets a separator and a fixed suffix; an empty note adds nothing.
            return "; " + note + " (3.6.6)";
        }

        return "";
    }

    internal static string DescribeTop(IReadOnlyList<(string Name, int Pid, double Percent, bool IsOwn)> top, long elapsedMs)
    {
        // Elapsed time is shown in seconds with one decimal, so 5000 ms appears as 5.0s, and the
        // calling process is marked ours.
        return string.Create(
                   CultureInfo.InvariantCulture,
                   $"machine CPU at {CpuAlarmPercent}%+: busiest over the last {elapsedMs / 1000d:F1}s - ")
               + string.Join(", ", top.Select(entry => string.Create(
                   CultureInfo.InvariantCulture,
                   $"{entry.Name}({entry.Pid}{(entry.IsOwn ? ", ours" : "")}) {entry.Percent:F0}%")))
               + " of the machine (3.5.37)";
    }
}
