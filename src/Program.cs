/*
 * Main picks a start-up mode from command-line flags, otherwise it opens the control panel.
 * FrameData gathers frame intervals behind one lock and keeps two queues. One is a capped recent
 * buffer read by Snapshot. The other is a sliding one-minute window with a running duration sum,
 * used for MinuteFps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FrameGlass;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		// Flags are checked in this order and the first match runs and returns.
		if (args.Contains("--self-test"))
		{
			Tests.Run();
			return;
		}
		if (args.Contains("--etw-test"))
		{
			using var buffer = new EtwDelivery.TraceBuffer();
			File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "etw-test.txt"), buffer.TestSession());
			return;
		}
		if (args.Contains("--api-live-test"))
		{
			ApiLiveTest.Run();
			return;
		}
		// Runs only for the UI paths. The earlier modes never create forms.
		ApplicationConfiguration.Initialize();
		if (args.Contains("--ui-test"))
		{
			UiTests.Run();
			return;
		}
		Application.Run(new ControlPanel());
	}
}

/// <summary>
/// The clock can be injected so time-based trimming can be tested. The default is milliseconds
/// since system start.
/// </summary>
sealed class FrameData(Func<long>? clock = null)
{
	private readonly object gate = new();
	/// <summary>
	/// Receive timestamps are kept beside each interval so both queues can be aged out.
	/// </summary>
	private readonly Queue<(long Received, double Milliseconds)> frames = [];
	private readonly Queue<(long Received, double Milliseconds)> minute = [];
	private readonly Func<long> clock = clock ?? (() => Environment.TickCount64);
	/// <summary>
	/// The sum of the intervals in the minute queue, updated on every enqueue and dequeue so
	/// nothing needs rescanning.
	/// </summary>
	private double minuteDuration;

	private void TrimMinute(long now)
	{
		while (minute.TryPeek(out var old) && now - old.Received >= 60_000)
			minuteDuration -= minute.Dequeue().Milliseconds;
		// Zeroing when empty clears leftover floating-point error from the repeated subtractions.
		if (minute.Count == 0)
			minuteDuration = 0;
	}

	public double? MinuteFps
	{
		get
		{
			lock (gate)
			{
				TrimMinute(clock());
				// Example: 3000 frames summing to 60000 ms give 1000 × 3000 / 60000 = 50 FPS.
				return minute.Count == 0 || minuteDuration <= 0 ? null : 1000.0 * minute.Count / minuteDuration;
			}
		}
	}

	public long? ReceiveAgeMs
	{
		get
		{
			lock (gate)
				return frames.Count == 0 ? null : Environment.TickCount64 - frames.Last().Received;
		}
	}

	public void Add(double ms)
	{
		// Intervals over 10 seconds are treated as bogus, so they never enter the queues.
		if (!double.IsFinite(ms) || ms <= 0 || ms > 10_000) return;
		lock (gate)
		{
			var now = clock();
			frames.Enqueue((now, ms));
			while (frames.Count > 600) frames.Dequeue();
			minute.Enqueue((now, ms));
			minuteDuration += ms;
			TrimMinute(now);
		}
	}
	/// <summary>
	/// Returns only intervals received in the last 5000 ms, oldest first.
	/// </summary>
	public double[] Snapshot() { lock (gate) { long now = Environment.TickCount64; return frames.Where(f => now - f.Received < 5000).Select(f => f.Milliseconds).ToArray(); } }
	public void Clear() { lock (gate) { frames.Clear(); minute.Clear(); minuteDuration = 0; } }

	public static double Fps(double[] data)
	{
		return data.Length == 0 ? 0 : 1000 / data.Average();
	}

	/// <summary>
	/// Walks backwards until at least windowMs is covered. For [10,20,30,40,150] with 200: 150,
	/// then 190, then 220, so the result is [30,40,150].
	/// </summary>
	public static double[] Recent(double[] data, double windowMs = 200)
	{
		var take = data.Length;
		var total = 0.0;
		while (take > 0 && total < windowMs) total += data[--take];
		return data[take..];
	}
}
