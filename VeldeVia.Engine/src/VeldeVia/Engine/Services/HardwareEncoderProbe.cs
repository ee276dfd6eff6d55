/*
 * Times the video encoders this machine offers on a synthetic 1920x1080 text page and renders the
 * results as a plain-text report. Run drives the sequence: a MediaFoundation hardware-encoder
 * inventory through raw mfplat calls, an ffmpeg encoder inventory, then three encode stages (vp8,
 * h264_mf in hardware and software) that share one lazily built set of 60 I420 frames. Each encode
 * stage records per-frame timings, packet sizes and packets, then hands them to Compare. Compare
 * decodes those packets with DecoderSession and measures luma PSNR per content phase and leftover
 * error on the held page. Failures become EncoderProbeResult entries rather than exceptions, so
 * the report is always produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using IceCandidates;
using FFmpeg.AutoGen;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Prices the video encoders this machine offers on a synthetic desktop page:
/// - what MediaFoundation offers in hardware (h264 / hevc / vp9 / av1);
/// - ffmpeg's encoder and h264 decoder inventory;
/// - per encoder: open result or the option it refused, encode time, packets, bytes per frame in each
///   content phase, decode result, PSNR per phase and the residue left on a still page.
/// </summary>
public static partial class HardwareEncoderProbe
{
	public const int Width = 1920;
	public const int Height = 1080;
	public const int Frames = 60;
	public const int Fps = 30;
	public const int TargetKbps = 4000;
	/// <summary>
	/// Frame indices split the clip into three phases: typing on 0-19, scrolling on 20-39 and a
	/// switched page held still on 40-59.
	/// </summary>
	private const int ScrollStart = 20;
	private const int HoldStart = 40;
	/// <summary>
	/// Rows the scroll page moves per frame; the scroll phase offsets 4 to 80 rows into a 1192-row
	/// page, which always leaves a full 1080-row window.
	/// </summary>
	private const int ScrollStep = 4;
	/// <summary>
	/// A decoded luma sample counts as residue when it differs from the source by more than this;
	/// small coding noise stays below it.
	/// </summary>
	public const int ResidueLumaDelta = 48;
	/// <summary>
	/// Compared by value in BuildSummary to tell a skipped stage from a failed one, so stage
	/// results must carry exactly this string.
	/// </summary>
	public const string SkippedText = "skipped: it crashed this machine's probe in an earlier version (3.7.0 B156)";
	/// <summary>
	/// MFTEnumEx flags, combined with OR: hardware encoders only, sorted and filtered by the
	/// platform.
	/// </summary>
	private const uint MftEnumHardware = 4u;
	private const uint MftEnumSortAndFilter = 64u;
	private const uint MfVersion = 0x00020070;
	private const uint MfStartupLite = 1u;
	/// <summary>
	/// Page layout in pixels: a text line every 24 rows, glyphs 14 rows tall, a 40-pixel margin on
	/// every side.
	/// </summary>
	private const int LineStep = 24;
	private const int GlyphHeight = 14;
	private const int PageMargin = 40;

	/// <summary>Which stages to run. Null or empty means all - the normal case.</summary>
	public static string Run(Action<string>? starting = null, IReadOnlyCollection<string>? skip = null)
	{
		// Built on first use and then shared by all three encode stages; when every encode stage
		// is skipped, the frames are never built.
		byte[][]? testFrames = null;
		bool IsSkipped(string stage) => skip != null && skip.Contains(stage);
		// A stage in the skip set is reported and never entered.
		bool ReportStage(string stage)
		{
			// The callback fires even for a skipped stage, so the caller sees every stage name in
			// order.
			starting?.Invoke(stage);
			return !IsSkipped(stage);
		}
		byte[][] GetTestFrames() => testFrames ??= CreateTestFrames();
		// A skipped stage yields a failed result whose message is SkippedText; a stage that runs
		// has its exceptions turned into a result by Guarded.
		EncoderProbeResult RunStage(string stage, Func<EncoderProbeResult> probe) =>
			ReportStage(stage) ? Guarded(probe) : EncoderProbeResult.Create(stage, SkippedText);

		var builder = new StringBuilder();
		// The timestamp is formatted with the invariant culture so the header reads the same on
		// every locale.
		builder.AppendLine("VeldeVia encoder probe, " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + ", machine "
			+ Environment.MachineName + ", " + $"session {Process.GetCurrentProcess().SessionId}, {Environment.ProcessorCount} logical CPUs (3.5.53)");
		if (skip != null && skip.Count > 0)
		{
			builder.AppendLine("skipped parts: " + string.Join(", ", skip) + " (3.7.0 B156)");
		}

		// The MediaFoundation inventory returns a string rather than a result, so it has its own
		// try/catch instead of going through Guarded.
		string mfSummary;
		if (!ReportStage("mf-inventory"))
		{
			mfSummary = SkippedText;
		}
		else
		{
			try { mfSummary = MediaFoundationInventory(); }
			catch (Exception ex) { mfSummary = "failed: " + ex.GetType().Name + ": " + ex.Message; }
		}
		builder.AppendLine("mf hardware encoders: " + mfSummary);

		// Without ffmpeg, neither the ffmpeg inventory nor any encode stage can run, so the
		// summary is built from the MediaFoundation part alone.
		if (!VideoCodecs.FFmpegAvailable)
		{
			builder.AppendLine("ffmpeg: not loaded - nothing to time");
			builder.AppendLine("summary: " + BuildSummary(mfSummary, null, null, null));
			return builder.ToString();
		}

		builder.AppendLine("ffmpeg encoders: " + (ReportStage("ffmpeg-inventory") ? FfmpegInventory() : SkippedText));

		builder.AppendLine("content: synthetic text page " + Width + "x" + Height + ", " + Frames + " frames at " + Fps
			+ " fps, " + TargetKbps + " kbps - typing 0-" + (ScrollStart - 1) + ", scroll " + ScrollStart
			+ "-" + (HoldStart - 1) + ", page switch " + HoldStart + " held to " + (Frames - 1));

		var vp8 = RunStage("vp8", () => VpxEncode(GetTestFrames()));
		var hw = RunStage("h264_mf-hw", () => AvcEncoder(GetTestFrames(), hardware: true));
		var sw = RunStage("h264_mf-sw", () => AvcEncoder(GetTestFrames(), hardware: false));

		// A skipped stage still produces a result, so it appears in the report as FAILED with the
		// skip text.
		foreach (EncoderProbeResult? line in new[] { vp8, hw, sw })
		{
			if (line != null)
			{
				builder.AppendLine(line.Describe());
			}
		}
		builder.AppendLine("summary: " + BuildSummary(mfSummary, vp8, hw, sw));
		return builder.ToString();
	}

	/// <summary>
	/// Lets one encoder's exception end only that stage; the result is named "?" because the stage
	/// name is not known here.
	/// </summary>
	private static EncoderProbeResult Guarded(Func<EncoderProbeResult> probe)
	{
		try
		{
			return probe();
		}
		catch (Exception ex)
		{
			return EncoderProbeResult.Create("?", ex.GetType().Name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Compresses the three encode results into one line; for example, an opened hardware result
	/// whose encodes average 12.4 ms reads "hw h264 OPENED (12 ms/frame cpu ...)".
	/// </summary>
	internal static string BuildSummary(string mf, EncoderProbeResult? vp8, EncoderProbeResult? hw, EncoderProbeResult? sw)
	{
		var culture = CultureInfo.InvariantCulture;

		string Brief(EncoderProbeResult? result)
		{
			if (result == null || !result.Opened)
			{
				if (result == null)
				{
					return "not run";
				}

				// A skipped stage is recognised by its message being exactly SkippedText; any
				// other unopened result reads "failed".
				return result.ErrorMessage == SkippedText ? "skipped" : "failed";
			}

			return string.Create(culture, $"{result.MeanEncodeMs:0} ms/frame cpu {result.CpuMsPerFrame:0}");
		}

		// The still-page quality is only shown for a hardware run that opened and decoded, since
		// GhostPsnrFar and ResiduePercent stay at zero otherwise.
		var hwStill = hw == null || !hw.Opened || !hw.Decoded
			? ""
			: string.Create(culture, $", hw still page {hw.GhostPsnrFar:0.0} dB with {hw.ResiduePercent:0.00}% residue");
		return $"hw h264 {(hw != null && hw.Opened ? "OPENED" : "unavailable")} ({Brief(hw)}), sw h264 {Brief(sw)}, vp8 {Brief(vp8)}{hwStill}; mf hw encoders: {mf}";
	}

	private static unsafe string FfmpegInventory()
	{
		var found = new List<string>();
		// Each name is looked up in the loaded ffmpeg build; "no" means this build lacks that
		// encoder, not that the hardware lacks it.
		foreach (var name in new[] { "libvpx", "h264_mf", "hevc_mf", "av1_mf", "h264_amf", "h264_qsv", "h264_nvenc", "libopenh264" })
		{
			found.Add(name + "=" + (ffmpeg.avcodec_find_encoder_by_name(name) != null ? "yes" : "no"));
		}

		// The h264 decoder is listed because Compare needs it to score the h264_mf output.
		found.Add("h264 decoder=" + (ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264) != null ? "yes" : "no"));
		return string.Join(" ", found);
	}

	// === ffmpeg-free parts: MediaFoundation inventory through the same mfplat this process rides ===

	private static readonly Guid CategoryVideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a"); // MFT_CATEGORY_VIDEO_ENCODER
	/// <summary>
	/// Major type used in the output filter passed to MFTEnumEx.
	/// </summary>
	private static readonly Guid VideoCodecType = new("73646976-0000-0010-8000-00aa00389b71"); // MFMediaType_Video
	private static readonly Guid MTNameOfTransform = new("314ffbae-5b41-4c95-9c19-4e7d586face3");	// MFT_FRIENDLY_NAME_Attribute
	private static readonly Guid MTVendorId = new("3aecb0cc-035b-4bcc-8185-2b8d551ef3af");	// MFT_ENUM_HARDWARE_VENDOR_ID_Attribute

	[DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
	[DllImport("mfplat.dll")] private static extern int MFShutdown();
	[DllImport("mfplat.dll")] private static unsafe extern int MFTEnumEx(
		Guid category, uint flags, EncoderTypeFilter* input, EncoderTypeFilter* output, out IntPtr activates, out uint count);

	/// <summary>
	/// Brackets the whole enumeration between MFStartup and MFShutdown; the finally block makes
	/// sure shutdown follows a successful startup even when an enumeration throws.
	/// </summary>
	private static string MediaFoundationInventory()
	{
		var h = MFStartup(MfVersion, MfStartupLite);
		// An HRESULT below zero is a failure; it is reported as eight hex digits.
		if (h < 0)
		{
			return "MFStartup failed 0x" + h.ToString("X8", CultureInfo.InvariantCulture);
		}

		try
		{
			var roster = new List<string>();
			// Each label is paired with the four-character code that FourCcToGuid turns into its
			// output subtype.
			foreach ((var label, var sub) in new (string, string)[] { ("H264", "H264"), ("HEVC", "HEVC"), ("VP9", "VP90"), ("AV1", "AV01") })
			{
				roster.Add(label + " = " + EnumerateSubtype(FourCcToGuid(sub)));
			}

			return string.Join("; ", roster);
		}
		finally
		{
			MFShutdown();
		}
	}

	/// <summary>
	/// Lists the hardware encoder MFTs that can output the given subtype, with the vendor in
	/// brackets when the activation object carries one.
	/// </summary>
	private static string EnumerateSubtype(Guid subtype)
	{
		var info = new EncoderTypeFilter { MajorType = VideoCodecType, SubType = subtype };
		int h;
		IntPtr activ;
		uint count;
		unsafe
		{
			// Input type is left null so any input is accepted; only the output subtype narrows
			// the list.
			h = MFTEnumEx(CategoryVideoEncoder, MftEnumHardware | MftEnumSortAndFilter, null, &info, out activ, out count);
		}

		if (h < 0)
		{
			return "enum failed 0x" + h.ToString("X8", CultureInfo.InvariantCulture);
		}

		// A zero count or a null array both mean no matching encoder, and nothing needs freeing
		// then.
		if (count == 0 || activ == IntPtr.Zero)
		{
			return "none";
		}

		var names = new List<string>();
		try
		{
			for (var i = 0; i < count; i++)
			{
				// The returned block is an array of IMFActivate pointers, read one pointer width
				// at a time.
				var activate = Marshal.ReadIntPtr(activ, i * IntPtr.Size);
				if (activate == IntPtr.Zero)
				{
					continue;
				}

				var name = Attribute(activate, MTNameOfTransform) ?? "unnamed";
				var vendor = Attribute(activate, MTVendorId);
				names.Add(vendor == null ? name : name + " (" + vendor + ")");
				// Each activation object is released once its attributes have been read.
				Release(activate);
			}
		}
		finally
		{
			// The pointer array itself is CoTaskMem memory and is freed here after every entry has
			// been read.
			Marshal.FreeCoTaskMem(activ);
		}

		return names.Count == 0 ? "none" : string.Join(", ", names);
	}

	/// <summary>
	/// A string attribute of an MFT activation object, or null when it has none. IMFActivate is an
	/// IMFAttributes, whose GetAllocatedString is slot 13 of the vtable (IUnknown's three first).
	/// </summary>
	private static unsafe string? Attribute(IntPtr activate, Guid key)
	{
		// Reads the function pointer straight from the COM object's vtable and calls it with the
		// stdcall convention.
		var getAllocatedString = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, uint*, int>)(*(IntPtr**)activate)[13];
		IntPtr text;
		uint length;
		if (getAllocatedString(activate, &key, &text, &length) < 0 || text == IntPtr.Zero)
		{
			return null;
		}

		try
		{
			// The returned length bounds the read, so no terminator scan is needed.
			return Marshal.PtrToStringUni(text, (int)length);
		}
		finally
		{
			// The string is allocated by the callee and must be freed by the caller, even though
			// it has already been copied.
			Marshal.FreeCoTaskMem(text);
		}
	}

	/// <summary>
	/// Drops the reference that MFTEnumEx handed out for one activation object.
	/// </summary>
	private static void Release(IntPtr unknown) => Marshal.Release(unknown);

	/// <summary>The MediaFoundation subtype GUID for a four-character code.</summary>
	internal static Guid FourCcToGuid(string text) => new(text[0] | (uint)text[1] << 8 | (uint)text[2] << 16 | (uint)text[3] << 24,
		0, 16, (byte)128, 0, 0, 170, 0, 56, 155, 113);

	/// <summary>Typing on a text page, then a smooth scroll of it, then a switch to another page held still.</summary>
	internal static byte[][] CreateTestFrames()
	{
		// 1080 visible rows plus the 80 rows the scroll moves at most, plus some spare.
		const int ScrollPageHeight = 1192;
		var scrollPage = Page(1, ScrollPageHeight);
		var switchPage = Page(2, Height);
		var output = new byte[Frames][];
		const int Plane = Width * Height;
		for (var i = 0; i < Frames; i++)
		{
			// Each frame is I420: a full-size luma plane followed by two quarter-size chroma
			// planes, 1.5 times the plane size in total.
			var frame = new byte[Plane * 3 / 2];
			if (i < ScrollStart)
			{
				Buffer.BlockCopy(scrollPage, 0, frame, 0, Plane);
				// Typing: frame 0 blanks the heading line from x = 480 onward and frame 19 from x
				// = 689, so the heading grows by 11 pixels per frame.
				Heading(frame, 40 + i);
			}
			else if (i < HoldStart)
			{
				// Frame 20 starts 4 rows down the page and frame 39 starts 80 rows down, one
				// ScrollStep per frame.
				Buffer.BlockCopy(scrollPage, (i - ScrollStart + 1) * ScrollStep * Width, frame, 0, Plane);
			}
			else
			{
				Buffer.BlockCopy(switchPage, 0, frame, 0, Plane);
			}
			// Both chroma planes are set to 128, the neutral value, so the page is grey-scale and
			// only luma carries content.
			Array.Fill(frame, (byte)128, Plane, Plane / 2);
			output[i] = frame;
		}

		return output;
	}

	/// <summary>
	/// Draws a light page (250) of dark word blocks (20) with a seeded Random, so the same seed
	/// always gives the same page.
	/// </summary>
	static byte[] Page(int seed, int height)
	{
		var image = new byte[Width * height];
		Array.Fill(image, (byte)250);
		var rng = new Random(seed);
		// A line is drawn only when its glyphs end above the bottom margin.
		for (var y = PageMargin; y + GlyphHeight < height - PageMargin; y += LineStep)
		{
			var x = PageMargin;
			// Each line stops 0 to 599 pixels short of the right margin, giving ragged line ends.
			var stop = Width - PageMargin - rng.Next(0, 600);
			while (x < stop)
			{
				// Groups of 2 to 8 words, each word 7 to 11 pixels wide, with 2 pixels between
				// words and 8 more after each group.
				var words = rng.Next(2, 9);
				for (var w = 0; w < words && x < stop; w++)
				{
					var word = rng.Next(7, 12);
					Glyph(image, x, y, word, rng);
					x += word + 2;
				}
				x += 8;
			}
		}

		return image;
	}

	/// <summary>
	/// Draws one word-sized glyph at (x, y); it consumes values from the shared Random, so changing
	/// it alters every later glyph on the page.
	/// </summary>
	private static void Glyph(byte[] image, int x, int y, int width, Random rng)
	{
		// Two or three vertical strokes and a crossbar: enough structure to make intra prediction work for a living
		var strokes = rng.Next(2, 4);
		for (var stroke = 0; stroke < strokes; stroke++)
		{
			// The strokes spread across the glyph width; for width 9 and three strokes they start
			// at x, x + 3 and x + 7.
			var left = x + stroke * (width - 2) / Math.Max(1, strokes - 1);
			for (var row = y; row < y + GlyphHeight; row++)
			{
				for (var cell = 0; cell < 2; cell++)
				{
					// The column is clamped to the last column of the row so a stroke never wraps
					// onto the next row.
					image[row * Width + Math.Min(Width - 1, left + cell)] = 20;
				}
			}
		}

		// The crossbar is two rows thick and starts 3 to 10 rows below the glyph top.
		var bar = y + rng.Next(3, 11);
		for (var cell = 0; cell < width; cell++)
		{
			image[bar * Width + x + cell] = 20;
			image[(bar + 1) * Width + x + cell] = 20;
		}
	}

	/// <summary>
	/// Blanks the heading line from end to the right margin, hiding the part of it not yet typed;
	/// when end reaches the margin, nothing is filled.
	/// </summary>
	private static void Heading(byte[] image, int rows)
	{
		var end = Math.Min(Width - PageMargin, PageMargin + rows * 11);
		for (var y = PageMargin; y < PageMargin + GlyphHeight; y++)
		{
			Array.Fill(image, (byte)250, y * Width + end, Width - PageMargin - end);
		}
	}

	// === ffmpeg part: build the local encoder, open it, time it, decode it, compare it ===

	private static double ProcessorMilliseconds()
	{
		using var process = Process.GetCurrentProcess();
		return process.TotalProcessorTime.TotalMilliseconds;
	}

	/// <summary>
	/// Runs the VP8 encoder over all frames, timing each Encode call and keeping each non-empty
	/// output as a packet stamped with its frame index.
	/// </summary>
	private static EncoderProbeResult VpxEncode(byte[][] frames)
	{
		var result = new EncoderProbeResult { EncoderName = "vp8 (product settings)" };
		using var vpx = new Vp8Encoder(null);
		vpx.TargetBitrateKbps = TargetKbps;
		vpx.TargetFps = Fps;
		vpx.MarkReconfigured();
		var timings = new double[Frames];
		var sizes = new int[Frames];
		var packets = new List<(long Pts, byte[] Data)>();
		var readsBefore = ProcessorMilliseconds();
		for (var i = 0; i < Frames; i++)
		{
			var clock = Stopwatch.GetTimestamp();
			var compressed = vpx.Encode(Width, Height, frames[i], true);
			timings[i] = Stopwatch.GetElapsedTime(clock).TotalMilliseconds;
			sizes[i] = compressed.Length;
			// An empty output means the encoder produced nothing for this frame; its size stays 0
			// and no packet is kept.
			if (compressed.Length > 0)
			{
				if (result.FirstPacketBytes == 0)
				{
					result.FirstPacketBytes = compressed.Length;
				}

				packets.Add((i, compressed));
			}
		}

		// CPU time is divided by 60, the frame count, to give milliseconds per frame.
		result.CpuMsPerFrame = (ProcessorMilliseconds() - readsBefore) / 60.0;
		Compare(result, frames, timings, sizes, packets, AVCodecID.AV_CODEC_ID_VP8);
		return result;
	}

	/// <summary>
	/// Drives ffmpeg's h264_mf encoder frame by frame, with the hw_encoding option chosen by the
	/// hardware flag. It collects packets, per-frame sizes and the output delay, then passes them
	/// to Compare. The finally block frees the frame, packet and context on every exit path.
	/// </summary>
	private static unsafe EncoderProbeResult AvcEncoder(byte[][] frames, bool hardware)
	{
		var result = new EncoderProbeResult { EncoderName = hardware ? "h264_mf hw" : "h264_mf sw" };
		var encoder = ffmpeg.avcodec_find_encoder_by_name("h264_mf");
		if (encoder == null)
		{
			return EncoderProbeResult.Create(result.EncoderName, "h264_mf is absent from this FFmpeg build");
		}

		var context = ffmpeg.avcodec_alloc_context3(encoder);
		AVFrame* picture = null;
		AVPacket* packet = null;
		var sizes = new int[Frames];
		var packets = new List<(long Pts, byte[] Data)>();
		var firstAtFrame = -1;
		try
		{
		context->width = Width;
		context->height = Height;
		context->time_base = new AVRational { num = 1, den = Fps };
		context->framerate = new AVRational { num = Fps, den = 1 };
		context->pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;
		context->bit_rate = TargetKbps * 1000L;
		// A GOP far longer than the 60-frame clip, and no B-frames, so packets come out in input
		// order and the pts check below can hold.
		context->gop_size = 600;
		context->max_b_frames = 0;

		var optionsRejected = new List<string>();
		// Options the encoder refuses are recorded as warnings rather than failing the stage, so
		// an open still shows which settings did not take.
		foreach ((var name, var value) in new (string, string)[] { ("hw_encoding", hardware ? "1" : "0"), ("scenario", "display_remoting"), ("rate_control", "cbr") })
		{
			if (ffmpeg.av_opt_set(context->priv_data, name, value, 0) < 0)
			{
				optionsRejected.Add(name + "=" + value + " rejected");
			}
		}

		var opened = ffmpeg.avcodec_open2(context, encoder, null);
		if (opened < 0)
		{
			// An open failure returns early; the finally block still frees the context.
			return EncoderProbeResult.Create(result.EncoderName, "open failed: " + ErrorText(opened));
		}

		result.Warnings = string.Join(", ", optionsRejected);
		picture = ffmpeg.av_frame_alloc();
		picture->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
		picture->width = Width;
		picture->height = Height;
		// Allocates the frame buffer with 32-byte alignment; the rows may be padded past Width,
		// which is why CopyI420 uses linesize.
		ErrorChecks.ThrowIfFailed(ffmpeg.av_frame_get_buffer(picture, 32), "av_frame_get_buffer");
		packet = ffmpeg.av_packet_alloc();

		var timings = new double[Frames];
		var readsBefore = ProcessorMilliseconds();
		for (var i = 0; i < Frames; i++)
		{
			ErrorChecks.ThrowIfFailed(ffmpeg.av_frame_make_writable(picture), "av_frame_make_writable");
			CopyI420(picture, frames[i]);
			picture->pts = i;
			var clock = Stopwatch.GetTimestamp();
			var wallLimit = Environment.TickCount64 + 3000;
			int sent;
			// While the encoder reports EAGAIN, waiting packets are drained and the send is
			// retried; after 3 seconds without progress the stage throws, and Guarded records the
			// timeout.
			while ((sent = ffmpeg.avcodec_send_frame(context, picture)) == ffmpeg.AVERROR(ffmpeg.EAGAIN))
			{
				Drain(i + 1, false);
				if (Environment.TickCount64 > wallLimit)
				{
					throw new TimeoutException("h264_mf refused frame " + i + " for 3 s");
				}

				Thread.Sleep(1);
			}

			ErrorChecks.ThrowIfFailed(sent, "avcodec_send_frame(h264_mf)");
			Drain(i + 1, false);
			// Each frame's time covers the send plus the packets drained right after it.
			timings[i] = Stopwatch.GetElapsedTime(clock).TotalMilliseconds;
		}

		var flush = Stopwatch.GetTimestamp();
		// A null frame starts the flush; Drain then waits up to 3 seconds for each remaining
		// packet until end of stream.
		ffmpeg.avcodec_send_frame(context, null);
		Drain(Frames, true);
		var flushMs = Stopwatch.GetElapsedTime(flush).TotalMilliseconds;
		result.CpuMsPerFrame = (ProcessorMilliseconds() - readsBefore) / 60.0;
		// If no packet ever arrived during the frame loop, the delay is reported as the full 60
		// frames.
		result.OutputDelayFrames = firstAtFrame < 0 ? Frames : firstAtFrame;
		// Only non-empty parts are joined, so an empty option warning or a zero mismatch count
		// adds nothing.
		result.Warnings = string.Join(", ", new[] { result.Warnings, "flush " + flushMs.ToString("0", CultureInfo.InvariantCulture) + " ms",
			result.PtsMismatchCount > 0 ? $"{result.PtsMismatchCount} packet pts differed from its order" : "" }
			.Where(entry => entry.Length > 0));
		Compare(result, frames, timings, sizes, packets, AVCodecID.AV_CODEC_ID_H264);
		return result;
		}
		finally
		{
			// Copied to locals because the free calls take the pointer's address and null it out.
			AVPacket* packetLocal = packet;
			AVFrame* pictureLocal = picture;
			AVCodecContext* contextLocal = context;
			if (packetLocal != null)
			{
				ffmpeg.av_packet_free(&packetLocal);
			}
			if (pictureLocal != null)
			{
				ffmpeg.av_frame_free(&pictureLocal);
			}
			ffmpeg.avcodec_free_context(&contextLocal);
		}

		// Pulls every packet that is ready. Outside a flush, EAGAIN returns at once; during a
		// flush it polls every millisecond until EOF or the 3-second deadline.
		void Drain(int submitted, bool flushing)
		{
			var deadline = Environment.TickCount64 + 3000;
			while (true)
			{
				var received = ffmpeg.avcodec_receive_packet(context, packet);
				if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN))
				{
					if (!flushing || Environment.TickCount64 > deadline)
					{
						return;
					}

					Thread.Sleep(1);
					continue;
				}

				if (received == ffmpeg.AVERROR_EOF)
				{
					return;
				}

				ErrorChecks.ThrowIfFailed(received, "avcodec_receive_packet(h264_mf)");
				// The nth packet is expected to carry pts n; later packets are clamped to the last
				// frame so sizes never overflows.
				long index = Math.Min(packets.Count, Frames - 1);
				if (packet->pts != index)
				{
					result.PtsMismatchCount++;
				}

				if (firstAtFrame < 0)
				{
					// The first packet seen during frame n's drain sets the delay to n; for
					// example, a first packet after the third send gives submitted = 3 and a delay
					// of 2 frames.
					firstAtFrame = submitted - 1;
				}

				sizes[index] += packet->size;
				if (result.FirstPacketBytes == 0)
				{
					result.FirstPacketBytes = packet->size;
				}

				var data = new byte[packet->size];
				// The packet data is copied out before unref, because the encoder's buffer is
				// reused for the next packet.
				Marshal.Copy((IntPtr)packet->data, data, 0, packet->size);
				packets.Add((index, data));
				ffmpeg.av_packet_unref(packet);
			}
		}
	}

	/// <summary>
	/// Converts one I420 frame into the NV12 AVFrame; the source rows are packed at Width, while
	/// the destination rows step by linesize.
	/// </summary>
	private static unsafe void CopyI420(AVFrame* picture, byte[] i420)
	{
		var y = Width * Height;
		var uv = Width / 2 * (Height / 2);
		for (var row = 0; row < Height; row++)
		{
			System.Runtime.InteropServices.Marshal.Copy(i420, row * Width, (IntPtr)(picture->data[0] + row * picture->linesize[0]), Width);
		}

		// NV12: U and V interleaved in one half-height plane
		for (var row = 0; row < Height / 2; row++)
		{
			var planar = picture->data[1] + row * picture->linesize[1];
			for (var column = 0; column < Width / 2; column++)
			{
				// The U sample goes to the even byte and the V sample to the odd byte; the V plane
				// starts one quarter-plane after U.
				planar[2 * column] = i420[y + row * (Width / 2) + column];
				planar[2 * column + 1] = i420[y + uv + row * (Width / 2) + column];
			}
		}
	}

	/// <summary>Decodes the encoder's own packets, pairs each with the source frame it shows, and measures
	/// quality per content phase and whether a still screen stays still.</summary>
	private static void Compare(EncoderProbeResult result, byte[][] frames, double[] encodeMs, int[] sizes,
		List<(long Pts, byte[] Data)> packets, AVCodecID codecId)
	{
		// Only reached after an encoder produced its run, so Opened is set here rather than by the
		// callers.
		result.Opened = true;
		result.PacketCount = packets.Count;
		var decoded = new byte[Frames][];
		bool decodable;
		using (var decoder = new DecoderSession(codecId))
		{
			decodable = decoder.IsOpen;
			if (decodable)
			{
				foreach ((var pts, var data) in packets)
				{
					// Frames are placed by their shown timestamp, not by arrival order; timestamps
					// outside 0-59 are dropped.
					foreach ((var shown, var image) in decoder.DecodePacket(data, pts))
					{
						if (shown >= 0 && shown < Frames)
						{
							decoded[shown] = image;
						}
					}
				}

				// Draining the decoder returns any frames it still holds after the last packet.
				foreach ((var shown, var image) in decoder.Flush())
				{
					if (shown >= 0 && shown < Frames)
					{
						decoded[shown] = image;
					}
				}
			}
		}

		result.DecodedFrameCount = decoded.Count(image => image != null);
		var sorted = encodeMs.OrderBy(v => v).ToArray();
		result.MeanEncodeMs = encodeMs.Average();
		// The 90th percentile index is (int)(0.9 * 59) = 53 in the sorted timings.
		result.P90EncodeMs = sorted[(int)(0.9 * (sorted.Length - 1))];
		result.MaxEncodeMs = sorted[^1];
		// The typing rate starts at frame 1, so frame 0's bytes are left out of it, while typing
		// PSNR below still includes frame 0.
		result.TypingBytesPerFrame = RatePerFrame(sizes, 1, ScrollStart);
		result.ScrollBytesPerFrame = RatePerFrame(sizes, ScrollStart, HoldStart);
		result.SwitchBytesPerFrame = RatePerFrame(sizes, HoldStart, Frames);
		// Decoded needs an open decoder and at least one frame; otherwise no PSNR or residue is
		// computed and those fields stay zero.
		result.Decoded = decodable && decoded.Any(image => image != null);
		if (!result.Decoded)
		{
			return;
		}
		result.TypingPsnr = MeanPsnr(frames, decoded, 0, ScrollStart);
		result.ScrollPsnr = MeanPsnr(frames, decoded, ScrollStart, HoldStart);
		// Near covers frames 41-44, just after the page switch; far covers frames 50-59, where a
		// still page should have settled.
		result.GhostPsnrNear = MeanPsnr(frames, decoded, HoldStart + 1, HoldStart + 5);
		result.GhostPsnrFar = MeanPsnr(frames, decoded, HoldStart + 10, Frames);
		long residue = 0;
		long samples = 0;
		for (var i = HoldStart + 10; i < Frames; i++)
		{
			var image = decoded[i];
			if (image != null)
			{
				residue += CountResiduePixels(frames[i], image);
				// Only frames that decoded add samples, so missing frames do not dilute the
				// residue percentage.
				samples += Width * Height;
			}
		}
		result.ResiduePercent = samples == 0 ? 0 : 100.0 * residue / samples;
	}

	/// <summary>
	/// Mean bytes per frame over [from, to); an empty range gives 0 instead of dividing by zero.
	/// </summary>
	private static double RatePerFrame(int[] sizes, int from, int to = Frames)
	{
		double total = 0;
		for (var i = from; i < to; i++)
		{
			total += sizes[i];
		}

		return to <= from ? 0 : total / (to - from);
	}

	/// <summary>
	/// Averages over the decoded frames only; a range with none decoded gives 0.
	/// </summary>
	private static double MeanPsnr(byte[][] frames, byte[][] decoded, int from, int to)
	{
		double sum = 0;
		var count = 0;
		for (var i = from; i < to && i < decoded.Length; i++)
		{
			if (decoded[i] != null)
			{
				sum += LumaPsnr(frames[i], decoded[i]);
				count++;
			}
		}

		return count == 0 ? 0 : sum / count;
	}

	/// <summary>PSNR on the luma plane only: enough to rank encoders.</summary>
	internal static double LumaPsnr(byte[] a, byte[] b)
	{
		double sse = 0;
		var plane = Width * Height;
		for (var i = 0; i < plane; i++)
		{
			var diff = a[i] - b[i];
			sse += diff * diff;
		}

		// Identical planes would divide by zero, so they get the 99 dB cap directly.
		if (sse == 0)
		{
			return 99;
		}

		// If every luma sample is off by 1, the sse equals the plane size and the result is 10 *
		// log10(65025), about 48.1 dB.
		return Math.Min(99, 10 * Math.Log10(255.0 * 255 * plane / sse));
	}

	/// <summary>Luma pixels that differ by more than <see cref="ResidueLumaDelta"/>.</summary>
	internal static long CountResiduePixels(byte[] a, byte[] b)
	{
		long changed = 0;
		var plane = Width * Height;
		for (var i = 0; i < plane; i++)
		{
			if (Math.Abs(a[i] - b[i]) > ResidueLumaDelta)
			{
				changed++;
			}
		}

		return changed;
	}

	/// <summary>
	/// Formats an ffmpeg error code through av_strerror into a 256-byte stack buffer, falling back
	/// to the number if no string comes back.
	/// </summary>
	private static unsafe string ErrorText(int code)
	{
		const int size = 256;
		var buffer = stackalloc byte[size];
		ffmpeg.av_strerror(code, buffer, size);
		return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? code.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The same strings Run checks in its skip set, so a caller can build a skip set from these
	/// names.
	/// </summary>
	public static class Stages
	{
		public const string MfInventory = "mf-inventory";
		public const string FfmpegInventory = "ffmpeg-inventory";
		public const string Vp8 = "vp8";
		public const string H264Hardware = "h264_mf-hw";
		public const string H264Software = "h264_mf-sw";
		public static readonly IReadOnlyList<string> All =
		[
			MfInventory, FfmpegInventory, Vp8, H264Hardware, H264Software,
		];
	}

	// The probe's view of one encoder's work.
	internal sealed class EncoderProbeResult
	{
		public bool Opened;
		public string? ErrorMessage;
		public double MeanEncodeMs;
		public double P90EncodeMs;
		public double MaxEncodeMs;
		public double CpuMsPerFrame;
		public int FirstPacketBytes;
		public int OutputDelayFrames;
		public int PacketCount;
		public int DecodedFrameCount;
		public int PtsMismatchCount;
		public double TypingBytesPerFrame;
		public double ScrollBytesPerFrame;
		public double SwitchBytesPerFrame;
		public bool Decoded;
		public double TypingPsnr;
		public double ScrollPsnr;
		public double GhostPsnrNear;
		public double GhostPsnrFar;
		public double ResiduePercent;
		public string EncoderName = "";
		public string Warnings = "";

		/// <summary>
		/// Used for every failure and skip; Opened stays false, so Describe prints only the reason.
		/// </summary>
		public static EncoderProbeResult Create(string encoder, string reason) => new() { EncoderName = encoder, Opened = false, ErrorMessage = reason };

		public string Describe()
		{
			var invariant = CultureInfo.InvariantCulture;
			if (!Opened)
			{
				return "encoder " + EncoderName + ": FAILED - " + ErrorMessage;
			}

			// The ghost labels "+1-4" and "+10-19" name the frames after the page switch that
			// GhostPsnrNear and GhostPsnrFar average.
			var decoded = !Decoded ? "; not decoded (no decoder)" : "; decoded " + DecodedFrameCount + "/" + Frames
				+ "; psnr typing " + TypingPsnr.ToString("0.0", invariant) + " scroll " + ScrollPsnr.ToString("0.0", invariant) + " dB"
				+ "; ghost: still page +1-4 frames " + GhostPsnrNear.ToString("0.0", invariant) + " dB, "
				+ "+10-19 frames " + GhostPsnrFar.ToString("0.0", invariant) + " dB, residue " + ResiduePercent.ToString("0.00", invariant) + "% "
				+ "of pixels off by >" + ResidueLumaDelta;
			return "encoder " + EncoderName + ": ok; encode ms mean " + MeanEncodeMs.ToString("0.0", invariant)
				+ " p90 " + P90EncodeMs.ToString("0.0", invariant) + " max " + MaxEncodeMs.ToString("0.0", invariant)
				+ ", cpu " + CpuMsPerFrame.ToString("0.0", invariant) + " ms/frame; first packet " + FirstPacketBytes + " bytes; bytes/frame typing "
				+ TypingBytesPerFrame.ToString("0", invariant) + " scroll " + ScrollBytesPerFrame.ToString("0", invariant)
				+ " switch " + SwitchBytesPerFrame.ToString("0", invariant)
				+ "; " + PacketCount + " packets, output delay " + OutputDelayFrames + " frame(s)" + decoded
				+ (Warnings.Length > 0 ? "; " + Warnings : "");
		}
	}

	/// <summary>
	/// Wraps one ffmpeg decoder. If the codec is missing or will not open, the context stays null,
	/// IsOpen is false, and every decode call returns an empty list.
	/// </summary>
	private sealed unsafe class DecoderSession : IDisposable
	{
		private AVCodecContext* _context;
		private AVFrame* _frame;
		private AVPacket* _packet;

		public bool IsOpen => _context != null;

		public DecoderSession(AVCodecID codecId)
		{
			var codec = ffmpeg.avcodec_find_decoder(codecId);
			if (codec == null)
			{
				return;
			}

			_context = ffmpeg.avcodec_alloc_context3(codec);
			// Low delay and a single thread are requested so frames come back as soon as possible.
			_context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
			_context->thread_count = 1;
			if (ffmpeg.avcodec_open2(_context, codec, null) < 0)
			{
				// A failed open frees the context and leaves it null, which is what IsOpen
				// reports.
				fixed (AVCodecContext** context = &_context)
				{
					ffmpeg.avcodec_free_context(context);
				}
				return;
			}

			_frame = ffmpeg.av_frame_alloc();
			_packet = ffmpeg.av_packet_alloc();
		}

		public List<(long Shown, byte[] Image)> DecodePacket(byte[] data, long pts)
		{
			// The bytes are copied into a fresh packet stamped with the frame index, so the
			// decoded frame carries it back as its timestamp.
			ErrorChecks.ThrowIfFailed(ffmpeg.av_new_packet(_packet, data.Length), "av_new_packet");
			Marshal.Copy(data, 0, (IntPtr)_packet->data, data.Length);
			_packet->pts = pts;
			var frames = SendPacket(_packet);
			ffmpeg.av_packet_unref(_packet);
			return frames;
		}

		public List<(long Shown, byte[] Image)> SendPacket(AVPacket* packet)
		{
			var frames = new List<(long Shown, byte[] Image)>();
			if (_context == null)
			{
				return frames;
			}

			if (ffmpeg.avcodec_send_packet(_context, packet) < 0)
			{
				return frames;
			}

			ReceiveFrames(frames);
			return frames;
		}

		public List<(long Shown, byte[] Image)> Flush()
		{
			var frames = new List<(long Shown, byte[] Image)>();
			if (_context == null)
			{
				return frames;
			}

			ffmpeg.avcodec_send_packet(_context, null);
			ReceiveFrames(frames);
			return frames;
		}

		private void ReceiveFrames(List<(long Shown, byte[] Image)> into)
		{
			// Takes every frame the decoder has ready; frames at any other size are dropped, and
			// only the luma plane is kept.
			while (ffmpeg.avcodec_receive_frame(_context, _frame) >= 0)
			{
				if (_frame->width == Width && _frame->height == Height)
				{
					var luma = new byte[Width * Height];
					for (var row = 0; row < Height; row++)
					{
						// Rows are copied one at a time because the decoder's linesize may be
						// wider than Width.
						Marshal.Copy((IntPtr)(_frame->data[0] + row * _frame->linesize[0]), luma, row * Width, Width);
					}

					// Prefers best_effort_timestamp and falls back to pts when it is unset.
					var shown = _frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? _frame->best_effort_timestamp : _frame->pts;
					into.Add((shown, luma));
				}

				ffmpeg.av_frame_unref(_frame);
			}
		}

		/// <summary>
		/// Each free call takes the field's address and sets it to null, so a second Dispose does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (_packet != null)
			{
				fixed (AVPacket** packet = &_packet)
				{
					ffmpeg.av_packet_free(packet);
				}
			}

			if (_frame != null)
			{
				fixed (AVFrame** frame = &_frame)
				{
					ffmpeg.av_frame_free(frame);
				}
			}

			if (_context != null)
			{
				fixed (AVCodecContext** context = &_context)
				{
					ffmpeg.avcodec_free_context(context);
				}
			}
		}
	}

	/// <summary>
	/// Two GUIDs in sequence, major type then subtype, laid out as MFTEnumEx expects for its type
	/// filter.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct EncoderTypeFilter
	{
		public Guid MajorType;
		public Guid SubType;
	}
}
