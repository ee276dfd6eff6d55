/*
 * Exposes chunks pushed in from a remote channel as a read-only COM IStream that a consumer reads
 * from. Deliver passes each chunk in with its byte offset. A chunk that starts at the next
 * expected offset joins a FIFO queue. A chunk that starts further ahead waits in a sorted map
 * until the gap before it is filled. Read and CopyTo pull from the queue and block on the sync
 * monitor until data, end of data, a pause change, cancellation, failure or a timeout. The first
 * read calls StartTransfer, and a Seek to a new position resets the buffers so the next read
 * starts again there. The outcome is recorded by the first terminal event, and Finished is raised
 * at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Codec;
using Diagnostics;
using VeldeVia.Engine.Services;

namespace Diagnostics
{
    /// <summary>
    /// Holds the owner's hooks. StartTransfer gets the stream and the read position and returns a
    /// transfer id. ReleaseTransfer gets that id and a reason. ProgressReported is optional and
    /// gets the expected offset, the chunks received and the out-of-order count.
    /// </summary>
    internal sealed class TransferCallbacks
    {
        public required Func<IChannelSink, long, int> StartTransfer { get; init; }

        public Action<long, int, int> ProgressReported { get; init; }

        public required Action<int, string> ReleaseTransfer { get; init; }
    }
}

namespace Streaming.Host
{
    /// <summary>
    /// Every field that changes is guarded by sync, and each state change calls Monitor.PulseAll so
    /// that a blocked reader wakes and checks again.
    /// </summary>
    internal sealed class TransferStream : FreeThreadedMarshalerBase, IStream, IChannelSink, IDisposable
    {
        private const int StreamSeekSet = 0x00000000;

        private const int StreamSeekCur = 0x00000001;

        private const int StreamSeekEnd = 0x00000002;

        private const int EAbort = unchecked((int)0x80004004);

        private const int EFail = unchecked((int)0x80004005);

        private readonly object sync = new();

        private readonly Queue<byte[]> chunkQueue = new();

        /// <summary>
        /// The chunk ReadCore is copying from, with currentChunkOffset marking how much of it has
        /// already been handed out.
        /// </summary>
        private byte[] currentChunk;

        private int currentChunkOffset;

        private readonly long totalLength;

        private readonly string itemName;

        private TransferCallbacks callbacks;

        /// <summary>
        /// Bytes handed to the reader so far; only ReadCore and Seek change it.
        /// </summary>
        private long readPosition;

        private long bufferedBytes;

        /// <summary>
        /// Stream offset where the next in-order chunk must begin; AppendInOrder advances it and
        /// Seek resets it.
        /// </summary>
        private long expectedOffset;

        /// <summary>
        /// Keyed by start offset, so Keys.First() is always the lowest waiting offset.
        /// </summary>
        private readonly SortedDictionary<long, byte[]> outOfOrderChunks = new();

        private int outOfOrderCount;

        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 bytes may wait out of order before the transfer fails.
        /// </summary>
        private const long MaxOutOfOrderBytes = 32L * 1024 * 1024;

        private long outOfOrderBytes;

        /// <summary>
        /// Id returned by StartTransfer, replaced by ApplyResumeId and passed to ReleaseTransfer.
        /// </summary>
        private int transferId;

        private bool started;

        private bool endOfData;

        private bool failed;

        private string failureReason;

        private bool canceled;

        private bool paused;

        private bool disposed;

        private bool suspended;

        /// <summary>
        /// Tick count when TrySuspend ran; ReadCore measures the resume timeout from it.
        /// </summary>
        private long suspendedAt;

        /// <summary>
        /// Refreshed on each in-order chunk, on resume and on seek; ReadCore measures stall time
        /// from it.
        /// </summary>
        private long lastChunkAt = Environment.TickCount64;

        private int chunksReceived;

        private long lastProgressAt;

        internal const int ResumeTimeoutMs = 45000;

        internal const int StallTimeoutMs = 30000;

        private const int ProgressIntervalMs = 2000;

        public event Action<long> BytesRead;

        public event Action<TransferOutcome, string> Finished;

        private bool wasOpened;

        /// <summary>
        /// Written only through SetOutcome, so the first recorded result sticks.
        /// </summary>
        private TransferOutcome? outcome;

        private string outcomeReason;

        public TransferOutcome? Outcome
        {
            get
            {
                lock (sync) return outcome;
            }
        }

        public bool WasOpened
        {
            get
            {
                lock (sync) return wasOpened;
            }
        }

        public string ItemName => itemName;

        public long TotalLength => totalLength;

        public TransferStream(string itemName, long totalLength, TransferCallbacks callbacks)
        {
            this.itemName = itemName;
            this.totalLength = totalLength;
            this.callbacks = callbacks;
        }

        public void Pause()
        {
            lock (sync) paused = true;
        }

        public void Resume()
        {
            lock (sync)
            {
                paused = false;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Only the first cancel has any effect. The remote transfer is released only if it was
        /// started, and that call runs outside the lock with its exceptions swallowed.
        /// </summary>
        public void CancelLocally(string reason = "UserHere")
        {
            bool shouldRelease;
            int id;
            lock (sync)
            {
                if (canceled || disposed) return;
                canceled = true;
                SetOutcome(TransferOutcome.CanceledHere, reason);
                shouldRelease = started;
                id = transferId;
                Monitor.PulseAll(sync);
            }
            try
            {
                if (shouldRelease) callbacks.ReleaseTransfer(id, reason);
            }
            catch
            {
            }

            RaiseFinished();
        }

        /// <summary>
        /// Records a cancellation that came from the remote side; unlike CancelLocally it makes no
        /// ReleaseTransfer call.
        /// </summary>
        public void Notify(string reason)
        {
            lock (sync)
            {
                if (canceled || disposed) return;
                canceled = true;
                SetOutcome(TransferOutcome.CanceledByRemote, reason);
                Monitor.PulseAll(sync);
            }

            RaiseFinished();
        }

        /// <summary>
        /// Caller must hold sync. The first result wins, so a Completed recorded after Failed is
        /// ignored.
        /// </summary>
        private void SetOutcome(TransferOutcome result, string reason)
        {
            if (outcome.HasValue) return;
            outcome = result;
            outcomeReason = reason;
        }

        /// <summary>
        /// Finished is raised here only when StoreChunk reports that this chunk made the transfer
        /// fail.
        /// </summary>
        public void Deliver(long offset, byte[] data)
        {
            if (StoreChunk(offset, data)) RaiseFinished();
        }

        /// <summary>
        /// Returns true only when this chunk caused a failure. Ordinary stores, drops and ignored
        /// chunks return false.
        /// </summary>
        private bool StoreChunk(long offset, byte[] data)
        {
            (long, int, int)? progress = null;
            lock (sync)
            {
                if (disposed || canceled || failed) return false;
                // A chunk that fails the declared-length check fails the whole transfer rather
                // than just being dropped.
                if (!ClipboardTransferLimits.IsWithinDeclaredLength(totalLength, offset, data.Length, out string error))
                {
                    failed = true;
                    failureReason = error;
                    SetOutcome(TransferOutcome.Failed, error);
                    Monitor.PulseAll(sync);
                    return true;
                }

                // Data before the expected offset is already covered, such as a repeat, and is
                // dropped.
                if (offset < expectedOffset) return false;
                if (offset > expectedOffset)
                {
                    // A second chunk at an already waiting offset is dropped, and the first one is
                    // kept.
                    if (outOfOrderChunks.ContainsKey(offset)) return false;
                    // Example: with 31 MiB waiting, a 2 MiB chunk would make 33 MiB, which is over
                    // 32 MiB, so the transfer fails.
                    if (outOfOrderBytes + data.Length > MaxOutOfOrderBytes)
                    {
                        failed = true;
                        failureReason =
                            $"transfer out of order: {FormatSize(outOfOrderBytes)} of chunks are " +
                            $"waiting on the bytes at offset {expectedOffset}, which never arrived";
                        SetOutcome(TransferOutcome.Failed, failureReason);
                        Monitor.PulseAll(sync);
                        return true;
                    }

                    outOfOrderChunks[offset] = data;
                    outOfOrderBytes += data.Length;
                    outOfOrderCount++;
                    return false;
                }

                // After appending, waiting chunks are drained in offset order. Example: expected
                // 0, and 100-byte chunks wait at 100 and 200. A chunk at 0 moves the offset to
                // 100, then to 200, then to 300.
                lastChunkAt = Environment.TickCount64;
                chunksReceived++;
                AppendInOrder(data);
                while (outOfOrderChunks.Count > 0)
                {
                    long nextOffset = outOfOrderChunks.Keys.First();
                    if (nextOffset != expectedOffset) break;
                    byte[] pending = outOfOrderChunks[nextOffset];
                    outOfOrderChunks.Remove(nextOffset);
                    outOfOrderBytes -= pending.Length;
                    AppendInOrder(pending);
                }

                Monitor.PulseAll(sync);
                // Progress is reported at most every 2000 ms. The values are captured under the
                // lock, but the callback runs after the lock is released.
                long now = Environment.TickCount64;
                if (callbacks.ProgressReported is not null && now - lastProgressAt >= ProgressIntervalMs)
                {
                    lastProgressAt = now;
                    progress = (expectedOffset, chunksReceived, outOfOrderCount);
                }
            }

            if (progress.HasValue) callbacks.ProgressReported?.Invoke(progress.Value.Item1, progress.Value.Item2, progress.Value.Item3);
            return false;
        }

        /// <summary>
        /// Caller must hold sync; this is the only place the expected offset moves forward.
        /// </summary>
        private void AppendInOrder(byte[] data)
        {
            chunkQueue.Enqueue(data);
            bufferedBytes += data.Length;
            expectedOffset += data.Length;
        }

        /// <summary>
        /// Example: 512 gives "512 bytes", 1536 gives "1.5 KB", and 33554432 gives "32.0 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024L * 1024) return bytes < 1024 ? $"{bytes} bytes" : $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024):F1} MB";
        }

        /// <summary>
        /// Marks the end of data; once the queue is empty, readers return what they have instead of
        /// waiting.
        /// </summary>
        public void Flush()
        {
            lock (sync)
            {
                endOfData = true;
                Monitor.PulseAll(sync);
            }
        }

        public long ExpectedOffset
        {
            get
            {
                lock (sync) return expectedOffset;
            }
        }

        public int ChunksReceived
        {
            get
            {
                lock (sync) return chunksReceived;
            }
        }

        private int finishedFlag;

        /// <summary>
        /// Set once by the Interlocked exchange in RaiseFinished.
        /// </summary>
        public bool IsFinished => Volatile.Read(ref finishedFlag) != 0;

        public bool IsSuspended
        {
            get
            {
                lock (sync) return suspended;
            }
        }

        /// <summary>
        /// Only a started transfer that is still active and has not reached end of data can be
        /// suspended. Queued in-order chunks are kept, but out-of-order chunks are discarded. While
        /// suspended, ReadCore applies the resume timeout instead of the stall timeout.
        /// </summary>
        public bool TrySuspend()
        {
            lock (sync)
            {
                if (disposed || canceled || failed || endOfData) return false;
                if (!started) return false;
                suspended = true;
                suspendedAt = Environment.TickCount64;
                outOfOrderChunks.Clear();
                outOfOrderBytes = 0;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// Does nothing unless suspended. Resuming restarts the stall clock so the wait for the new
        /// id does not count as a stall.
        /// </summary>
        public void ApplyResumeId(int newTransferId)
        {
            lock (sync)
            {
                if (!suspended) return;
                transferId = newTransferId;
                suspended = false;
                lastChunkAt = Environment.TickCount64;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Has no effect after cancel, failure or dispose; otherwise it fails the stream with
        /// outcome Failed and wakes readers.
        /// </summary>
        public void Reject(string reason)
        {
            lock (sync)
            {
                if (disposed || canceled || failed) return;
                failed = true;
                failureReason = reason;
                SetOutcome(TransferOutcome.Failed, reason);
                Monitor.PulseAll(sync);
            }

            RaiseFinished();
        }

        /// <summary>
        /// Takes the same path as Reject, marking the stream failed, but records the outcome
        /// Aborted.
        /// </summary>
        public void Accept(string reason)
        {
            lock (sync)
            {
                if (disposed || canceled || failed) return;
                failed = true;
                failureReason = reason;
                SetOutcome(TransferOutcome.Aborted, reason);
                Monitor.PulseAll(sync);
            }

            RaiseFinished();
        }

        /// <summary>
        /// Writes the byte count to pcbRead when that pointer is non-null. A result of 0 records
        /// Completed, and so does a request for zero bytes. A COMException from ReadCore records
        /// Failed if no outcome exists yet, raises Finished and is rethrown.
        /// </summary>
        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = ReadCore(pv, cb);
            }
            catch (COMException ex)
            {
                if (pcbRead != nint.Zero) Marshal.WriteInt32(pcbRead, 0);
                lock (sync) SetOutcome(TransferOutcome.Failed, failureReason ?? ex.Message);
                RaiseFinished();
                throw;
            }

            if (pcbRead != nint.Zero) Marshal.WriteInt32(pcbRead, bytesRead);
            if (bytesRead == 0)
            {
                lock (sync) SetOutcome(TransferOutcome.Completed, null);
                RaiseFinished();
            }
            else
            {
                BytesRead?.Invoke(Volatile.Read(ref readPosition));
            }
        }

        /// <summary>
        /// Blocks until count bytes are copied. It returns fewer bytes only when end of data is
        /// reached with the queue empty.
        /// </summary>
        private int ReadCore(byte[] buffer, int count)
        {
            if (count <= 0) return 0;
            // Called before taking the lock, because starting the transfer invokes the owner's
            // callback.
            EnsureStarted();
            int copied = 0;
            lock (sync)
            {
                while (copied < count)
                {
                    // Checked on every loop turn, so a reader woken by a cancel or failure pulse
                    // throws instead of waiting again.
                    if (canceled) throw new COMException("canceled", EAbort);
                    if (failed) throw new COMException(failureReason ?? "failed", EFail);
                    // The current chunk still has bytes, so control falls through to the copy
                    // below.
                    if (currentChunk is not null && currentChunkOffset < currentChunk.Length)
                    {
                    }
                    else if (chunkQueue.Count > 0)
                    {
                        currentChunk = chunkQueue.Dequeue();
                        currentChunkOffset = 0;
                    }
                    else
                    {
                        if (endOfData) break;
                        // Paused with nothing queued: waits with no timeout until Resume or
                        // another pulse.
                        if (paused)
                        {
                            Monitor.Wait(sync);
                            continue;
                        }

                        // The one-second timeout lets the stall and resume deadlines be checked
                        // even if no pulse arrives.
                        Monitor.Wait(sync, 1000);
                        if (chunkQueue.Count == 0 && !endOfData && !failed && !canceled && !paused)
                        {
                            long now = Environment.TickCount64;
                            // While suspended, the limit is 45 s from the suspend. Otherwise it is
                            // 30 s since the last in-order chunk.
                            if (suspended)
                            {
                                if (now - suspendedAt >= 45000)
                                {
                                    SetOutcome(TransferOutcome.Aborted,
                                        "the connection did not come back in time to resume the transfer");
                                    throw new COMException(
                                        "the connection did not come back in time to resume the transfer", EFail);
                                }
                            }
                            else if (now - lastChunkAt >= 30000)
                            {
                                SetOutcome(TransferOutcome.Aborted, $"transfer stalled: nothing received for {30}s");
                                throw new COMException("transfer stalled", EFail);
                            }
                        }

                        continue;
                    }

                    while (paused && !canceled && !failed) Monitor.Wait(sync);
                    // Example: a 100-byte chunk read up to 60 with 25 bytes still wanted copies
                    // min(40, 25) = 25.
                    int length = Math.Min(currentChunk.Length - currentChunkOffset, count - copied);
                    Buffer.BlockCopy(currentChunk, currentChunkOffset, buffer, copied, length);
                    currentChunkOffset += length;
                    copied += length;
                    readPosition += length;
                    bufferedBytes -= length;
                }
            }

            return copied;
        }

        /// <summary>
        /// The flags are set under the lock so only the first caller starts the transfer.
        /// StartTransfer then runs outside the lock, starting at the current read position.
        /// </summary>
        private void EnsureStarted()
        {
            lock (sync)
            {
                if (started || canceled || disposed) return;
                started = true;
                wasOpened = true;
            }

            transferId = callbacks.StartTransfer(this, readPosition);
        }

        /// <summary>
        /// An unknown origin keeps the current position, and the target is not clamped: End with
        /// -10 on 1000 bytes gives 990. Seeking to the current position changes nothing. Any other
        /// target drops all buffered data, so the next read starts a new transfer there.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            long newPosition;
            lock (sync)
            {
                long target = dwOrigin switch { StreamSeekSet => dlibMove, StreamSeekCur => readPosition + dlibMove, StreamSeekEnd => totalLength + dlibMove, _ => readPosition };
                newPosition = target;
                if (newPosition != readPosition)
                {
                    if (started)
                    {
                        if (!endOfData)
                        {
                            try
                            {
                                // Unlike the other release calls, this one runs while sync is
                                // held. It is skipped once end of data has been reached.
                                callbacks.ReleaseTransfer(transferId, "Seek");
                            }
                            catch
                            {
                            }
                        }

                        // Clearing started makes the next ReadCore call StartTransfer again from
                        // the new position.
                        started = false;
                    }

                    chunkQueue.Clear();
                    currentChunk = null;
                    currentChunkOffset = 0;
                    bufferedBytes = 0;
                    endOfData = false;
                    readPosition = newPosition;
                    expectedOffset = newPosition;
                    outOfOrderChunks.Clear();
                    outOfOrderBytes = 0;
                    suspended = false;
                    lastChunkAt = Environment.TickCount64;
                }
            }

            if (plibNewPosition != nint.Zero) Marshal.WriteInt64(plibNewPosition, newPosition);
        }

        /// <summary>
        /// Type 2 is a stream in STATSTG terms. Bit 1 of grfStatFlag asks for no name, so pwcsName
        /// is left null.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG
            {
                type = 2, cbSize = totalLength, grfMode = 0, pwcsName = (grfStatFlag & 1) == 0 ? itemName : null
            };
        }

        /// <summary>
        /// Moves data to the target stream in 64 KiB pieces through ReadCore. Unlike Read, it
        /// records no outcome and raises no BytesRead. The finally block reports the counts even
        /// when a read or write throws.
        /// </summary>
        public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
        {
            byte[] buffer = new byte[65536];
            long totalRead = 0, totalWritten = 0;
            long remaining = cb;
            try
            {
                while (remaining > 0)
                {
                    int toRead = (int)Math.Min(buffer.Length, remaining);
                    int read = ReadCore(buffer, toRead);
                    if (read == 0) break;
                    totalRead += read;
                    pstm.Write(buffer, read, nint.Zero);
                    totalWritten += read;
                    remaining -= read;
                }
            }
            finally
            {
                if (pcbRead != nint.Zero) Marshal.WriteInt64(pcbRead, totalRead);
                if (pcbWritten != nint.Zero) Marshal.WriteInt64(pcbWritten, totalWritten);
            }
        }

        /// <summary>
        /// Clone, Write, SetSize and the region locks throw E_FAIL; Commit and Revert below do
        /// nothing.
        /// </summary>
        public void Clone(out IStream ppstm)
        {
            throw new COMException("Clone not supported", EFail);
        }

        public void Write(byte[] pv, int cb, nint pcbWritten)
        {
            throw new COMException("read-only", EFail);
        }

        public void SetSize(long libNewSize)
        {
            throw new COMException("read-only", EFail);
        }

        public void Commit(int grfCommitFlags)
        {
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new COMException("not supported", EFail);
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new COMException("not supported", EFail);
        }

        public int OutOfOrderCount
        {
            get
            {
                lock (sync) return outOfOrderCount;
            }
        }

        /// <summary>
        /// Snapshots the outcome under the lock, falling back to Failed with the failure reason.
        /// The Interlocked exchange lets only the first call invoke Finished.
        /// </summary>
        private void RaiseFinished()
        {
            TransferOutcome result;
            string reason;
            lock (sync)
            {
                result = outcome ?? TransferOutcome.Failed;
                reason = outcome.HasValue ? outcomeReason : failureReason ?? "transfer failed";
            }

            if (Interlocked.Exchange(ref finishedFlag, 1) != 0) return;
            Finished?.Invoke(result, reason);
        }

        /// <summary>
        /// Records an outcome if none exists. If all data arrived and was read, it is Completed;
        /// anything else counts as CanceledHere. The transfer is released only if it was started,
        /// has not reached end of data and was not canceled. That call and Finished both run
        /// outside the lock.
        /// </summary>
        public void Dispose()
        {
            bool shouldRelease, shouldFinish;
            int id;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                shouldRelease = started && !endOfData && !canceled;
                shouldFinish = shouldRelease && !outcome.HasValue;
                if (shouldFinish) SetOutcome(TransferOutcome.CanceledHere, "ShellReleased");
                // Drained means nothing is queued and the current chunk, if any, is fully read.
                bool drained = chunkQueue.Count == 0 && (currentChunk is null || currentChunkOffset >= currentChunk.Length);
                if (started && endOfData && drained && !outcome.HasValue)
                {
                    SetOutcome(TransferOutcome.Completed, null);
                    shouldFinish = true;
                }

                if (!outcome.HasValue)
                {
                    SetOutcome(TransferOutcome.CanceledHere, "ShellReleased");
                    shouldFinish = true;
                }

                id = transferId;
                Monitor.PulseAll(sync);
            }

            GC.SuppressFinalize(this);
            try
            {
                if (shouldRelease) callbacks.ReleaseTransfer(id, "ShellReleased");
            }
            catch
            {
            }

            if (shouldFinish) RaiseFinished();
        }

        /// <summary>
        /// Disposes the stream if it was never disposed, swallowing any exception.
        /// </summary>
        ~TransferStream()
        {
            try
            {
                Dispose();
            }
            catch
            {
            }
        }
    }
}
