using Activity;

namespace AgentPipeClient
{
	/// <summary>
	/// The per-viewer link estimate fed by transport feedback: loss sustained over two seconds cuts
	/// it and holds it until the link has been clean for five; a rising delay gradient with no loss
	/// caps it at the measured throughput; a clean report lets it grow toward the quality cap.
	/// </summary>
	internal sealed partial class BitrateController
	{
		public const double LossCutThreshold = 0.02;
		public const long LossWindowMs = 2000L;
		public const long CleanHoldMs = 5000L;
		public const double GrowthStep = 1.08;
		public const int MinEstimateKbps = 150;

		private readonly global::System.Func<long> _clock;
		private readonly global::System.Collections.Generic.Queue<(long Tick, int Sent, int Lost)> _lossWindow = new();
		private int _estimateKbps;
		private int _requestedKbps;
		private int _receivedKbps;
		private int _measuredFloorKbps;
		private int _preCutKbps;
		private double _reportLoss;
		private double _smoothedLoss;
		private double _windowLoss;
		private long _lastReportTick;
		private long _holdUntil;
		private int _holdGeneration;
		private int _declinedCuts;
		private bool _preLossBackoff;
		private bool _measured;
		private long _sentCount;
		private long _receivedCount;

		public BitrateController(global::System.Func<long>? clock = null)
		{
			_clock = clock ?? (() => global::System.Environment.TickCount64);
		}

		/// <summary>
		/// Takes one feedback report; false when it carries no packets. The quality cap (kbps, 0 for
		/// none) bounds growth.
		/// </summary>
		public bool Apply(FrameSample evidence, int qualityCapKbps, TransportGradient gradient)
		{
			if (evidence.PacketsReported <= 0) return false;
			long now = _clock();
			int lost = global::System.Math.Clamp(evidence.PacketsLost, 0, evidence.PacketsReported);
			_lastReportTick = now;
			_sentCount += evidence.PacketsReported;
			_receivedCount += evidence.PacketsReported - lost;
			_reportLoss = (double)lost / evidence.PacketsReported;
			_smoothedLoss = _smoothedLoss * 0.75 + _reportLoss * 0.25;
			_lossWindow.Enqueue((now, evidence.PacketsReported, lost));
			while (now - _lossWindow.Peek().Tick > LossWindowMs) _lossWindow.Dequeue();
			int sent = 0, lostInWindow = 0;
			foreach (var (_, s, l) in _lossWindow) { sent += s; lostInWindow += l; }
			_windowLoss = sent == 0 ? 0 : (double)lostInWindow / sent;

			int real = gradient.GetRealThroughputKbps();
			if (real > 0) _receivedKbps = real;
			else if (evidence.ArrivalSpanMicros > 0)
				_receivedKbps = (int)((long)(evidence.PacketsReported - lost) * evidence.AverageBytesPerPacket * 8000L / evidence.ArrivalSpanMicros);

			_preLossBackoff = false;
			_measuredFloorKbps = 0;
			if (_estimateKbps <= 0)
				_estimateKbps = _receivedKbps > 0 ? _receivedKbps : qualityCapKbps;

			if (_reportLoss > 0 && now < _holdUntil)
				_holdUntil = now + CleanHoldMs;
			if (_reportLoss >= LossCutThreshold && _windowLoss < LossCutThreshold)
			{
				_declinedCuts++;
			}
			else if (_windowLoss >= LossCutThreshold)
			{
				if (now >= _holdUntil)
				{
					_preCutKbps = _estimateKbps;
					_estimateKbps = global::System.Math.Max(MinEstimateKbps, (int)(_estimateKbps * (1 - _windowLoss / 2)));
					_holdGeneration++;
					// Loss said cut, but what arrived shows the link carried more: floor at that.
					if (real > _estimateKbps && gradient.GetMatchedPackets() > 0)
						_estimateKbps = _measuredFloorKbps = global::System.Math.Min(real, _preCutKbps);
				}
				_holdUntil = now + CleanHoldMs;
				_measured = true;
			}
			else if (_reportLoss == 0 && real > 0 && gradient.GetMeanGradientMicros() > TuningDefaults.GradientBackoffMicros)
			{
				_preLossBackoff = true;
				_measured = true;
				_estimateKbps = global::System.Math.Min(_estimateKbps, real);
			}
			else if (_reportLoss == 0 && now >= _holdUntil)
			{
				int grown = (int)(_estimateKbps * GrowthStep) + 10;
				_estimateKbps = qualityCapKbps > 0 ? global::System.Math.Max(_estimateKbps, global::System.Math.Min(grown, qualityCapKbps)) : grown;
			}
			return true;
		}

		public int EstimateKbps() => _estimateKbps;

		public bool HasEstimate() => _estimateKbps > 0;

		public bool HasStats() => _lastReportTick != 0;

		public bool HasMeasurement() => _receivedKbps > 0;

		public bool IsMeasured() => _measured;

		public int HoldGeneration() => _holdGeneration;

		public int DeclinedCutCount() => _declinedCuts;

		public bool PreLossBackoff() => _preLossBackoff;

		public int MeasuredFloorKbps() => _measuredFloorKbps;

		public double ReportLoss() => _reportLoss;

		public double SmoothedLoss() => _smoothedLoss;

		public double LossOverWindow() => _windowLoss;

		public long LastReportTick() => _lastReportTick;

		public int ReceivedKbps() => _receivedKbps;

		public long GetSentCount() => _sentCount;

		public long GetReceivedCount() => _receivedCount;

		public int RequestedKbps() => _requestedKbps;

		/// <summary>1 while this viewer asks for a rate, else 0, for counting the viewers that do.</summary>
		public int RequestCount() => _requestedKbps > 0 ? 1 : 0;

		/// <summary>The round trip the link reports; transport feedback carries none, so 0 (unknown).</summary>
		public double RoundTripMs() => 0d;

		/// <summary>Held after a loss cut until the link has been clean for five seconds.</summary>
		public bool IsLossLimited() => _clock() < _holdUntil;

		public bool IsClean() => !IsLossLimited() && _smoothedLoss < LossCutThreshold / 2;

		/// <summary>Released from a hold but still below the rate before the cut.</summary>
		public bool IsRecovering() => _holdGeneration > 0 && !IsLossLimited() && _estimateKbps < _preCutKbps;

		public int CapToTarget(int kbps) => global::System.Math.Min(kbps, global::System.Math.Max(_estimateKbps, MinEstimateKbps));

		/// <summary>The rate this link gives a viewer asking for the given rate.</summary>
		public int TargetKbps(int requestedKbps)
		{
			_requestedKbps = requestedKbps;
			return LinkRateFor(requestedKbps);
		}

		public int LinkRateFor(int budgetKbps) => HasEstimate() ? global::System.Math.Min(budgetKbps, _estimateKbps) : budgetKbps;

		public string Phase() => !HasEstimate() ? "start" : IsLossLimited() ? "held" : _preLossBackoff ? "delay" : IsRecovering() ? "recovering" : "growing";
	}
}
