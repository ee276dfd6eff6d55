/*
 * Adjusts a stream's bitrate ceiling level from a sliding window of per-frame samples and reports
 * each level change as a BitrateChange record. Evaluate runs once per frame: it queues the sample
 * and trims old ones. It then either drops the level at once when it exceeds what viewers, picture
 * width and the minimum permit, or, once enough samples exist, moves it by one from the share of
 * frames at the ceiling and the measured send rate. MakeChange commits every change from Evaluate
 * and CalmAtMotionExit, and empties the window so later decisions start from fresh samples.
 */
namespace AgentPipeClient
{
	internal sealed partial class BitrateController
	{
		/// <summary>
		/// Immutable record of one level change. Raises and lowers fill SentKbps and AtCeilingPct
		/// from the window; forced drops pass 0 for both.
		/// </summary>
		public readonly struct BitrateChange : global::System.IEquatable<BitrateChange>
		{
			private readonly int _fromCeiling;

			private readonly int _toCeiling;

			private readonly int _frames;

			private readonly double _atCeilingPct;

			private readonly int _sentKbps;

			private readonly int _targetKbps;

			private readonly int _viewers;

			private readonly string _reason;

			public BitrateChange(int fromCeiling, int toCeiling, int frames, double atCeilingPct, int sentKbps, int targetKbps, int viewers, string reason)
			{
				_fromCeiling = fromCeiling;
				_toCeiling = toCeiling;
				_frames = frames;
				_atCeilingPct = atCeilingPct;
				_sentKbps = sentKbps;
				_targetKbps = targetKbps;
				_viewers = viewers;
				_reason = reason;
			}

			public int FromCeiling
			{
				get { return _fromCeiling; }
				init { _fromCeiling = value; }
			}

			public int ToCeiling
			{
				get { return _toCeiling; }
				init { _toCeiling = value; }
			}

			public int Frames
			{
				get { return _frames; }
				init { _frames = value; }
			}

			public double AtCeilingPct
			{
				get { return _atCeilingPct; }
				init { _atCeilingPct = value; }
			}

			public int SentKbps
			{
				get { return _sentKbps; }
				init { _sentKbps = value; }
			}

			public int TargetKbps
			{
				get { return _targetKbps; }
				init { _targetKbps = value; }
			}

			public int Viewers
			{
				get { return _viewers; }
				init { _viewers = value; }
			}

			public string Reason
			{
				get { return _reason; }
				init { _reason = value; }
			}

			public override string ToString()
			{
				global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
				stringBuilder.Append("Change");
				stringBuilder.Append(" { ");
				if (PrintMembers(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool PrintMembers(global::System.Text.StringBuilder stringBuilder)
			{
				stringBuilder.Append("FromCeiling = ");
				stringBuilder.Append((object?)FromCeiling);
				stringBuilder.Append(", ToCeiling = ");
				stringBuilder.Append((object?)ToCeiling);
				stringBuilder.Append(", Frames = ");
				stringBuilder.Append((object?)Frames);
				stringBuilder.Append(", AtCeilingPct = ");
				stringBuilder.Append((object?)AtCeilingPct);
				stringBuilder.Append(", SentKbps = ");
				stringBuilder.Append((object?)SentKbps);
				stringBuilder.Append(", TargetKbps = ");
				stringBuilder.Append((object?)TargetKbps);
				stringBuilder.Append(", Viewers = ");
				stringBuilder.Append((object?)Viewers);
				stringBuilder.Append(", Reason = ");
				stringBuilder.Append((object?)Reason);
				return true;
			}

			public static bool operator !=(BitrateChange left, BitrateChange right)
			{
				return !(left == right);
			}

			public static bool operator ==(BitrateChange left, BitrateChange right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				return ((((((global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_fromCeiling) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_toCeiling)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_frames)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(_atCeilingPct)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_sentKbps)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_targetKbps)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_viewers)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_reason);
			}

			public override bool Equals(object? obj)
			{
				if (obj is BitrateChange other)
				{
					return Equals(other);
				}
				return false;
			}

			public bool Equals(BitrateChange other)
			{
				if (global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_fromCeiling, other._fromCeiling) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_toCeiling, other._toCeiling) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_frames, other._frames) && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(_atCeilingPct, other._atCeilingPct) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_sentKbps, other._sentKbps) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_targetKbps, other._targetKbps) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_viewers, other._viewers))
				{
					return global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_reason, other._reason);
				}
				return false;
			}

			public void Deconstruct(out int fromCeiling, out int toCeiling, out int frames, out double atCeilingPct, out int sentKbps, out int targetKbps, out int viewers, out string? reason)
			{
				fromCeiling = FromCeiling;
				toCeiling = ToCeiling;
				frames = Frames;
				atCeilingPct = AtCeilingPct;
				sentKbps = SentKbps;
				targetKbps = TargetKbps;
				viewers = Viewers;
				reason = Reason;
			}
		}

		public const int MinViewers = 3;

		public const long SampleWindowMs = 3000L;

		public const int MinSamples = 8;

		public const long MinSpanMs = 1500L;

		public const double MinViewerShare = 0.5;

		public const double GrowthFactor = 1.1;

		public const long CeilingHoldMs = 10000L;

		public const double UnusedRatio = 0.1;

		public const int LowLevelLimit = 2;

		public const int SmallScreenLimit = 2000;

		public const int LargeScreenLimit = 3000;

		public const int MaxBoostLevel = 4;

		public const long RecentWindowMs = 3000L;

		public const double CeilingGrowthFactor = 1.25;

		public const int MaxExtraLevel = 4;

		public const int MaxCeilingDepth = 2;

		private readonly global::System.Collections.Generic.Queue<(long MediaMs, int Bytes, int TargetKbps)> _frames = new global::System.Collections.Generic.Queue<(long, int, int)>();

		private long _windowBytes;

		/// <summary>
		/// Media time of the last committed change; null means no hold applies, which both calm
		/// drops set.
		/// </summary>
		private long? _lastChangeMs;

		private int _maxSteps = 48;

		private int _lastTargetKbps;

		private int _lastViewers;

		/// <summary>
		/// Picks one ceiling from parallel arrays, ignoring entries of zero or less: the highest by
		/// default, or the lowest flagged entry when useFlaggedMinimum is set and one exists.
		/// Example: ceilings [0, 4000, 2500, 3000] with flags [true, false, true, true] give 2500
		/// with the option and 4000 without. flags must be at least as long as ceilings.
		/// </summary>
		public static int ComputeCeiling(global::System.ReadOnlySpan<int> ceilings, global::System.ReadOnlySpan<bool> flags, bool useFlaggedMinimum)
		{
			int highest = 0;
			int lowestFlagged = 0;
			for (int i = 0; i < ceilings.Length; i++)
			{
				if (ceilings[i] > 0)
				{
					if (ceilings[i] > highest)
					{
						highest = ceilings[i];
					}
					if (flags[i] && (lowestFlagged == 0 || ceilings[i] < lowestFlagged))
					{
						lowestFlagged = ceilings[i];
					}
				}
			}
			if (!useFlaggedMinimum || lowestFlagged <= 0)
			{
				return highest;
			}
			return lowestFlagged;
		}

		public int SuppressedCount { get; private set; }

		private int CeilingFor(int baseCeiling, int level)
		{
			return global::Diagnostics.SizeSteps.GrowTo(baseCeiling, level, _maxSteps);
		}

		public int Level { get; private set; }

		public int ScaleToLevel(int baseCeiling)
		{
			if (Level <= 0)
			{
				return 0;
			}
			return CeilingFor(baseCeiling, Level);
		}

		public BitrateController.BitrateChange? Evaluate(long mediaMs, int bytes, int frameTargetKbps, int baseCeiling, int targetKbps, int viewers, int viewerLevel, bool inMotion = true, int widthLevel = 0, int requestedSteps = 0, int minimumLevel = 0, bool pushAtCeiling = false)
		{
			viewerLevel = global::System.Math.Clamp(viewerLevel, 0, 2);
			widthLevel = global::System.Math.Clamp(widthLevel, 0, 4);
			minimumLevel = global::System.Math.Clamp(minimumLevel, 0, 4);
			_lastTargetKbps = targetKbps;
			_lastViewers = viewers;
			_frames.Enqueue((mediaMs, bytes, frameTargetKbps));
			_windowBytes += bytes;
			// Drops samples more than 3000 ms older than the current one; one exactly 3000 ms old
			// stays. Only the head is inspected, so trimming relies on media times arriving in
			// order.
			while (_frames.Count > 0 && mediaMs - _frames.Peek().MediaMs > 3000)
			{
				_windowBytes -= _frames.Dequeue().Bytes;
			}
			int ceiling = ((Level > 0) ? CeilingFor(baseCeiling, Level) : baseCeiling);
			// The step limit exceeds 48 only at width level 4 with a request over 48, capped at
			// 63; requestedSteps 70 gives 63.
			int maxSteps = ((widthLevel >= 4 && requestedSteps > 48) ? global::System.Math.Min(requestedSteps, 63) : 48);
			int extraSteps = global::Diagnostics.SizeSteps.StepsFor(maxSteps);
			bool manyViewers = viewers >= 3;
			// Narrow means a width level is given and the target is positive and at most 2000 kbps
			// at level 0, or 3000 kbps once boosted.
			bool narrowPicture = widthLevel > 0 && targetKbps > 0 && targetKbps <= ((Level <= 0) ? 2000 : 3000);
			// Wanted level is the larger of the viewer demand (at least 3 viewers) and the width
			// demand plus extra steps; minimumLevel only lifts the permitted maximum and never
			// counts toward atWantedLevel.
			int wantedLevel = global::System.Math.Max(manyViewers ? viewerLevel : 0, narrowPicture ? widthLevel + extraSteps : 0);
			int maxLevel = global::System.Math.Max(wantedLevel, minimumLevel);
			// Above the permitted level the drop is immediate, with no sample or hold check: to
			// maxLevel while narrow-picture demand remains, otherwise to 0.
			if (Level > maxLevel)
			{
				BitrateController.BitrateChange change;
				if (narrowPicture && maxLevel > 0)
				{
					change = MakeChange(mediaMs, baseCeiling, maxLevel, targetKbps, viewers, "picture above its width floor", 0, 0.0);
				}
				else
				{
					// The reason names the viewer count when neither demand is active but a width
					// level was given or Level is at most viewerLevel. Example: 2 viewers,
					// viewerLevel 1, widthLevel 0, Level 1 gives "2 viewers".
					string text = ((!manyViewers && !narrowPicture && (widthLevel != 0 || (viewerLevel != 0 && Level <= viewerLevel))) ? ((widthLevel <= 0) ? $"{viewers} viewers" : $"{viewers} viewers at {targetKbps}kbps") : "switched off");
					string reason = text;
					change = MakeChange(mediaMs, baseCeiling, 0, targetKbps, viewers, reason, 0, 0.0);
				}
				// Set only after MakeChange, so the record's ceilings use the previous step limit.
				_maxSteps = maxSteps;
				return change;
			}
			// Any boost drops to 0 as soon as motion stops; clearing _lastChangeMs lets the next
			// raise proceed without a hold.
			if (Level > 0 && !inMotion)
			{
				BitrateController.BitrateChange calmChange = MakeChange(mediaMs, baseCeiling, 0, targetKbps, viewers, "screen calm", 0, 0.0);
				_lastChangeMs = null;
				_maxSteps = maxSteps;
				return calmChange;
			}
			_maxSteps = maxSteps;
			if (_frames.Count < 8)
			{
				return null;
			}
			long span = mediaMs - _frames.Peek().MediaMs;
			if (span < 1500L)
			{
				return null;
			}
			// The oldest sample's bytes are left out because span covers only the intervals after
			// it; bytes times 8 over milliseconds gives kbps. Example: 9 frames of 30000 bytes
			// over 2000 ms give 240000 * 8 / 2000 = 960 kbps.
			int sentKbps = (int)((_windowBytes - _frames.Peek().Bytes) * 8 / span);
			int atCeilingCount = 0;
			int lowerCeiling = ((Level > 0) ? CeilingFor(baseCeiling, Level - 1) : 0);
			int aboveLowerCount = 0;
			foreach (var (_, _, frameTarget) in _frames)
			{
				if (frameTarget >= ceiling)
				{
					atCeilingCount++;
				}
				if (Level > 0 && frameTarget > lowerCeiling)
				{
					aboveLowerCount++;
				}
			}
			double atCeilingShare = (double)atCeilingCount / (double)_frames.Count;
			// Lowering waits 10000 ms after the last change; raising waits only 3000 ms when at
			// the wanted level or starved, otherwise the same 10000 ms.
			bool mayLower = !_lastChangeMs.HasValue || mediaMs - _lastChangeMs.Value >= 10000;
			bool atWantedLevel = Level >= wantedLevel;
			bool starved = !atWantedLevel && narrowPicture && (!manyViewers || Level >= viewerLevel);
			bool mayRaise = (atWantedLevel || starved) ? (!_lastChangeMs.HasValue || mediaMs - _lastChangeMs.Value >= 3000) : mayLower;
			double growth = atWantedLevel ? 1.25 : 1.1;
			// A raise needs room under maxLevel and the step limit, at least half the window at
			// the ceiling and a positive target. With target 2000 kbps and growth 1.1 the rate
			// must reach 2200 kbps, unless pushAtCeiling forces it at levels 0 and 1.
			if (Level < maxLevel && mayRaise && ceiling < _maxSteps && atCeilingShare >= 0.5 && targetKbps > 0)
			{
				if ((double)sentKbps >= (double)targetKbps * growth || (atWantedLevel && pushAtCeiling && Level < 2))
				{
					// Only reachable at level 0, since a positive level without motion already
					// returned above.
					if (!inMotion)
					{
						SuppressedCount++;
						return null;
					}
					return MakeChange(mediaMs, baseCeiling, Level + 1, targetKbps, viewers, atWantedLevel ? "over its target at the ceiling, 3.8.7" : (starved ? "starved link" : "over the share at the ceiling"), sentKbps, atCeilingShare);
				}
			}
			// The level falls by one when fewer than 10% of frame targets exceed the next lower
			// ceiling; 1 of 20 frames is 5%.
			if (Level > 0 && mayLower && (double)aboveLowerCount / (double)_frames.Count < 0.1)
			{
				return MakeChange(mediaMs, baseCeiling, Level - 1, targetKbps, viewers, "room unused", sentKbps, atCeilingShare);
			}
			return null;
		}

		/// <summary>
		/// Reads the old ceiling and window size before changing Level, then empties the window so
		/// the next decision needs 8 new samples. The share is stored as a rounded percent: 5 of 9
		/// frames becomes 56.
		/// </summary>
		private BitrateController.BitrateChange MakeChange(long mediaMs, int baseCeiling, int level, int targetKbps, int viewers, string reason, int sentKbps, double atCeilingShare)
		{
			int fromCeiling = ((Level > 0) ? CeilingFor(baseCeiling, Level) : baseCeiling);
			int frames = _frames.Count;
			Level = level;
			_lastChangeMs = mediaMs;
			_frames.Clear();
			_windowBytes = 0L;
			int toCeiling = ((level > 0) ? CeilingFor(baseCeiling, level) : baseCeiling);
			return new BitrateController.BitrateChange(fromCeiling, toCeiling, frames, global::System.Math.Round(atCeilingShare * 100.0, 0), sentKbps, targetKbps, viewers, reason);
		}

		/// <summary>
		/// Drops any boost to 0 using the target and viewer count from the last Evaluate call;
		/// returns null when no boost is active.
		/// </summary>
		public BitrateController.BitrateChange? CalmAtMotionExit(long mediaMs, int baseCeiling)
		{
			if (Level == 0)
			{
				return null;
			}
			BitrateController.BitrateChange change = MakeChange(mediaMs, baseCeiling, 0, _lastTargetKbps, _lastViewers, "screen calm at the motion exit", 0, 0.0);
			_lastChangeMs = null;
			return change;
		}

		/// <summary>
		/// SuppressedCount and the last target and viewer values are kept.
		/// </summary>
		public void Reset()
		{
			_frames.Clear();
			_windowBytes = 0L;
			Level = 0;
			_lastChangeMs = null;
			_maxSteps = 48;
		}
	}
}
