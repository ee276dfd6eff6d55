/*
 * A callback contract for sequenced byte payloads, flushes, and text signals.
 */
namespace Diagnostics;

internal interface IChannelSink
{
    void Deliver(long sequence, byte[] payload);

    void Flush();

    void Reject(string reason);

    void Accept(string value);

    void Notify(string message);
}
