/*
 * Sorts a client's activity, its RTC connection state and how long it has been pending into one of
 * four TaskStatus values, with no shared state.
 */
namespace AgentPipeClient
{
    internal static class ReconnectDecision
    {
        // How long a connection may stay New/Connecting before it counts as stalled.
        internal const long ConnectingTimeoutMs = 3000L;

        internal static TaskStatus Decide(bool isActive, global::VeldeVia.Engine.Abstractions.RtcConnectionState? connectionState, long? elapsedMs = null)
        {
            if (!isActive)
            {
                // Inactive wins over every connection state, including Failed.
                return TaskStatus.Value0;
            }
            // New and Connecting give Value2 only once elapsedMs reaches 3000; a null elapsedMs
            // never passes the guard, so Connecting at 2999 ms or with no time falls through to
            // Value3.
            return connectionState switch
            {
                global::VeldeVia.Engine.Abstractions.RtcConnectionState.Failed => TaskStatus.Value1,
                global::VeldeVia.Engine.Abstractions.RtcConnectionState.Disconnected => TaskStatus.Value1,
                global::VeldeVia.Engine.Abstractions.RtcConnectionState.Closed => TaskStatus.Value1,
                global::VeldeVia.Engine.Abstractions.RtcConnectionState.New or global::VeldeVia.Engine.Abstractions.RtcConnectionState.Connecting when elapsedMs >= ConnectingTimeoutMs => TaskStatus.Value2,
                _ => TaskStatus.Value3,
            };
        }
    }
}
