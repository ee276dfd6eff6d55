namespace AgentPipeClient
{
	/// <summary>
	/// Small decisions on how long to wait before the next encode or step.
	/// </summary>
	internal static class BackoffCalculator
	{
		/// <summary>
		/// Turns a raw profile value into a window size: zero or less means off (null), anything
		/// else is used as is.
		/// </summary>
		public static int? ComputeWindowSize(int raw)
		{
			return raw > 0 ? raw : null;
		}

		/// <summary>
		/// True when both the last encode and the last local input are at least one frame interval
		/// of the given rate behind. Elapsed times of long.MaxValue (never) always meet it.
		/// </summary>
		public static bool IsThresholdMet(long sinceEncodeMs, long sinceInputMs, int fps)
		{
			long intervalMs = 1000 / Math.Max(1, fps);
			return sinceEncodeMs >= intervalMs && sinceInputMs >= intervalMs;
		}
	}
}
