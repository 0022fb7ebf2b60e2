using System.Diagnostics;

namespace PadWin;

/// <summary>
/// FFmpeg's h264 encoders: software, NVIDIA NVENC, Intel Quick Sync, AMD AMF and Microsoft Media Foundation.
/// 
/// A pick has to be proved: a real encode must come back with the parameter sets in band and a keyframe, because an
/// encoder that merely opens is not a verdict. A pick that was right at probe time can still fail at play time, so the
/// stream reports a failing encoder back here, which passes over it for the rest of the run.
/// 
/// The probe runs once, in the background, below normal priority; until it has answered the stream uses software.
/// </summary>
public static class H264Encoders
{
	public const string Software = "libx264";
	private static readonly object _lock = new();
	private static Task<List<Choice>>? _probe;
	private static readonly HashSet<string> _failed = new();

	public sealed record Choice(string Name, bool Hardware, Func<int, int, string> Args);

	private sealed record Spec(string Name, bool Hardware, Func<int, int, string>[] Variants);

	// Tried in this order; the first that passes the probe is the pick, software last as the fallback.
	private static readonly Spec[] Specs =
	[
		// `-forced-idr 1` is what puts each pair of parameter sets on a keyframe.
		new("h264_nvenc", true,
		[
			(fps, k) => $"-c:v h264_nvenc -preset p1 -tune ull -zerolatency 1 -delay 0 -rc cbr -forced-idr 1 -profile:v high -pix_fmt nv12 {Rate(fps, k)}",
			(fps, k) => $"-c:v h264_nvenc -preset llhp -zerolatency 1 -delay 0 -rc cbr -profile:v high -pix_fmt nv12 {Rate(fps, k)}",
		]),
		new("h264_qsv", true,
		[
			(fps, k) => $"-c:v h264_qsv -preset veryfast -async_depth 1 -profile:v high -pix_fmt nv12 {Rate(fps, k)}",
			(fps, k) => $"-c:v h264_qsv -async_depth 1 -pix_fmt nv12 {Rate(fps, k)}",
		]),
		// header_spacing is what buys each IDR its in-band set, as on NVENC.
		new("h264_amf", true,
		[
			(fps, k) => $"-c:v h264_amf -usage ultralowlatency -quality speed -rc cbr -latency 1 -async_depth 1 -header_spacing {fps * 2} -profile:v high -pix_fmt nv12 {Rate(fps, k)}",
			(fps, k) => $"-c:v h264_amf -usage ultralowlatency -quality speed -rc cbr -header_spacing {fps * 2} -pix_fmt nv12 {Rate(fps, k)}",
		]),
		new("h264_mf", true,
		[
			(fps, k) => $"-c:v h264_mf -hw_encoding 1 -scenario display_remoting -rate_control cbr -flags +low_delay -profile:v 100 -pix_fmt nv12 {Rate(fps, k)}",
			(fps, k) => $"-c:v h264_mf -hw_encoding 1 -rate_control cbr -pix_fmt nv12 {Rate(fps, k)}",
		]),
		new(Software, false,
		[
			(fps, k) => $"-c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline -pix_fmt yuv420p " +
				$"-threads {Math.Clamp(Environment.ProcessorCount, 1, 8)} -keyint_min {fps * 2} -refs 1 {Rate(fps, k)} " +
				$"-x264-params \"nal-hrd=cbr:force-cfr=1:sync-lookahead=0:rc-lookahead=0:scenecut=0:aud=0\"",
		]),
	];

	/// <summary>
	/// Keyframes every two seconds and no B-frames; the buffer is half a second of bitrate, e.g.
	/// 2000 kbps at 30 fps gives -g 60 and -bufsize 1000k.
	/// </summary>
	private static string Rate(int fps, int kbps) => $"-g {fps * 2} -bf 0 -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps / 2}k";

	/// <summary>
	/// Starts the probe on a long-running background thread at below-normal priority, after a three-second wait.
	/// Returns at once, so main can move on while it runs; Current and Probed are both safe to call before it has finished.
	/// </summary>
	public static void StartProbe(string ffmpegPath) { lock (_lock) _probe ??= Task.Factory.StartNew(() => { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; Thread.Sleep(3000); return Probe(ffmpegPath); }, TaskCreationOptions.LongRunning); }

	/// <summary>
	/// The probe's pick, passing over encoders that have failed while streaming; null until the probe has finished.
	/// </summary>
	public static Choice? Probed { get { lock (_lock) return _probe is { IsCompletedSuccessfully: true } t ? t.Result.FirstOrDefault(c => !_failed.Contains(c.Name)) ?? t.Result[^1] : null; } }

	/// <summary>
	/// The encoder the stream should be using right now: the probe's pick once it has returned, software until then. A
	/// pick that has since failed while streaming is passed over.
	/// </summary>
	public static Choice Current(string ffmpegPath)
	{
		StartProbe(ffmpegPath);
		// Until the probe succeeds, including when it faults, the stream gets software rather than
		// waiting.
		lock (_lock) return _probe is { IsCompletedSuccessfully: true } t
			? t.Result.FirstOrDefault(c => !_failed.Contains(c.Name)) ?? t.Result[^1]
			: new(Software, false, Specs[^1].Variants[0]);
	}

	/// <summary>
	/// Records that an encoder the probe picked has failed on a live stream: Current passes over it for the rest of this run.
	/// </summary>
	public static void MarkFailed(string name, string why)
	{
		// Software is never marked failed, since it is the last resort that Current falls back to.
		if (name == Software) return;
		// Only the first failure of each name is logged; repeats are dropped inside the lock.
		lock (_lock) { if (!_failed.Add(name)) return; }
		Console.WriteLine($"[video] {name} failed while streaming ({why}); falling back for this run");
	}

	private static List<Choice> Probe(string ffmpegPath)
	{
		// Without an override every spec is probed in table order, so a machine with several
		// vendors' encoders keeps the earliest that passes.
		var specs = (IEnumerable<Spec>)Specs;
		string? forced = Environment.GetEnvironmentVariable("PADWIN_ENCODER")?.Trim();
		if (!string.IsNullOrEmpty(forced))
		{
			var spec = Specs.FirstOrDefault(s => s.Name.Equals(forced, StringComparison.OrdinalIgnoreCase));
			if (spec == null) Console.WriteLine($"[video] PADWIN_ENCODER={forced} is not one of {string.Join(", ", Specs.Select(s => s.Name))}; ignoring it");
			else { Console.WriteLine("[video] PADWIN_ENCODER=" + spec.Name); specs = spec.Name == Software ? [spec] : [spec, Specs[^1]]; }
		}

		var sw = Stopwatch.StartNew();
		var choices = new List<Choice>();
		var results = new List<string>();
		foreach (var spec in specs)
		{
			string? why = null;
			// Variants go from the fullest option set to a plainer one, so a driver that rejects
			// an option can still pass; the first variant that works is kept.
			for (int v = 0; v < spec.Variants.Length; v++)
			{
				why = TryEncode(ffmpegPath, spec.Variants[v]);
				if (why == null) { choices.Add(new Choice(spec.Name, spec.Hardware, spec.Variants[v])); break; }
			}
			results.Add(why == null ? spec.Name + " ok" : $"{spec.Name} no ({why})");
		}

		// Software is always the last entry, so the fallback t.Result[^1] in Current and Probed is
		// software even when every hardware pick has failed or none passed.
		if (choices.Count == 0 || choices[^1].Name != Software) choices.Add(new(Software, false, Specs[^1].Variants[0]));
		Console.WriteLine($"[video] encoder probe in {sw.ElapsedMilliseconds} ms: {string.Join("; ", results)} -> using {choices[0].Name}");
		return choices;
	}

	private static string? TryEncode(string ffmpegPath, Func<int, int, string> encoderArgs)
	{
		var psi = new ProcessStartInfo
		{
			FileName = ffmpegPath,
			Arguments = $"-hide_banner -loglevel error -f rawvideo -pixel_format bgra -video_size 640x360 -framerate 30 -i pipe:0 " +
				$"-an {encoderArgs(30, 2000)} -f h264 pipe:1",
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
		};
		Process? p;
		try { p = Process.Start(psi); } catch (Exception e) { return e.Message; }
		using (p)
		{
			var stdout = new MemoryStream();
			var copyOut = p.StandardOutput.BaseStream.CopyToAsync(stdout);
			var err = p.StandardError.ReadToEndAsync();
			var stdin = p.StandardInput.BaseStream;
			// A third of a second of frames is plenty for every encoder here to emit its first access unit.
			_ = Task.Run(() => { try { var zeros = new byte[640 * 360 * 4]; for (int i = 0; i < 10; i++) stdin.Write(zeros, 0, zeros.Length); stdin.Close(); } catch { } });

			// The eight-second limit covers a hung driver; the process tree is killed so a stuck
			// encoder cannot keep the probe thread forever.
			if (!p.WaitForExit(8000)) { try { p.Kill(true); } catch { } return "timed out"; }
			// Once the process is gone the pipe reaches EOF, so these two always finish; the bound is just so a surprise
			// can never hang the probe that holds up the whole stream.
			try { Task.WaitAll(new[] { copyOut, err }, 2000); } catch { }
			if (p.ExitCode != 0)
			{
				// Only the last non-empty stderr line is kept, cut to 160 characters, so the probe
				// summary stays one readable line.
				string reason = (err.IsCompletedSuccessfully ? err.Result : "").Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
				if (reason.Length > 160) reason = reason[..160];
				return $"exit {p.ExitCode}{(reason.Length > 0 ? ": " + reason : "")}";
			}

			// An encoder that did not inline its parameter sets or open on a keyframe would strand every client on the
			// access unit it never received, so it is not a real pick.
			bool sps = false, pps = false, idr = false;
			// A parameter set that is not an SPS is counted as a PPS, so both flags need at least
			// one of each type in the output.
			var parser = new AnnexBParser { OnParameterSet = nal => { if ((nal[0] & 0x1f) == 7) sps = true; else pps = true; }, OnAccessUnit = (_, key) => idr |= key };
			// GetBuffer may be longer than the data, so only Length bytes are parsed.
			parser.Push(stdout.GetBuffer().AsSpan(0, (int)stdout.Length));
			parser.Flush();
			return sps && pps && idr ? null : "no in-band SPS/PPS/IDR";
		}
	}

}
