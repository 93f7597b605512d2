/*
 * Self-tests whose results accumulate in two shared static counters. Tests.Run checks CsvFrames,
 * FrameData, Language, MetricSnapshot, OverlaySettings, EtwDelivery and SystemMetrics directly,
 * with a fake clock where time matters. UiTests builds a real ControlPanel, presses its buttons
 * with PerformClick and polls for results that arrive through BeginInvoke. Both end in Finish,
 * which prints the totals and sets a non-zero exit code on any failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FrameGlass;

/// <summary>
/// The self-test: the first commit's classes as the program uses them, no forms.
/// </summary>
static class Tests
{
	/// <summary>
	/// Shared by both test classes. Finish reads them, so one run reports every check.
	/// </summary>
	static int passed, failed;

	internal static void Check(bool ok, string what)
	{
		if (ok) passed++;
		else { failed++; Console.WriteLine("failed: " + what); }
	}

	internal static void Finish() { Console.WriteLine($"{passed} passed, {failed} failed"); Environment.ExitCode = failed == 0 ? 0 : 1; }

	public static void Run()
	{
		var csv = new CsvFrames();
		// The parser knows no columns until a header line arrives.
		Check(csv.Parse("game,0x1,16.7") == null, "a row before any header gives nothing");
		csv.Parse("Application,SwapChainAddress,PresentRuntime,MsBetweenPresents");
		// "a, b" stays one field, so the fourth column, 16.5, is the frame time.
		Check(csv.Parse("\"a, b\",0x1,DXGI,16.5") == 16.5 && csv.PresentRuntime == "DXGI", "a quoted comma stays in its field; PresentRuntime is read");
		// The first accepted row fixed swap chain 0x1, so rows for 0x2 are dropped.
		Check(csv.Parse("game,0x2,DXGI,20") == null, "another swap chain is skipped");
		Check(new[] { "game,0x1,DXGI,0", "game,0x1,DXGI,-1", "game,0x1,DXGI,NaN", "\"game,0x1,DXGI,16" }.All(line => csv.Parse(line) == null), "zero, negative, NaN and malformed lines give nothing");
		csv.Parse("MsBetweenPresents,SwapChainAddress");
		// The new header puts MsBetweenPresents first and has no PresentRuntime column. Swap chain
		// 0x2 is accepted now because the header reset the chosen one.
		Check(csv.Parse("8,0x2") == 8 && csv.PresentRuntime == "", "a new header resets columns, swap chain and PresentRuntime");

		long now = 0;
		// FrameData reads time through this function, so moving now shifts its minute window.
		var frames = new FrameData(() => now);
		for (var i = 0; i < 3600; i++) frames.Add(16.67);
		// 3600 frames at time 0 and 16.67 ms each give 3600 frames a minute, about 60 FPS.
		Check(Math.Abs(frames.MinuteFps!.Value - 60) < 0.1, "3600 frames of 16.67 ms give 60 FPS a minute");
		// At 60 000 ms the frames added at 0 fall out of the window.
		now = 60_000;
		Check(frames.MinuteFps == null, "the minute window is empty after 60 s");
		foreach (var ms in new[] { 0, -1, double.NaN, double.PositiveInfinity, 10_001 }) frames.Add(ms);
		Check(frames.MinuteFps == null, "out-of-range frame times are dropped");
		// 12 frames of 16 ms make 192 ms and 13 make 208 ms, so 13 frames are the fewest that
		// reach 200 ms.
		Check(FrameData.Recent(Enumerable.Repeat(16.0, 20).ToArray()).Length == 13 && FrameData.Fps([]) == 0, "Recent takes 13 frames of 16 ms for 200 ms; Fps of nothing is 0");

		// Language is global state. It stays "en" from the later Set for the rest of this run.
		Language.Set("xx");
		Check(Language.Code == "ru" && Language.T("no such key") == "no such key", "an unknown code falls back to ru; a missing key comes back as itself");
		Check(Language.Number(16.667) == "16,67", "ru numbers have a decimal comma");
		Check(Language.Strings.Values.All(texts => texts.Length == Language.Codes.Length && texts.All(text => text != "")), "every string has a text for each language");
		Language.Set("en");
		Check(Language.Number(16.667) == "16.67", "en numbers have a decimal point");
		// 4294967296 used of 8589934592 bytes is 4.0 of 8.0 GiB, shown as 50%.
		Check(new MetricSnapshot(50, null, 4294967296, 8589934592, null, 8589934592).RamText == "50%   4.0 / 8.0 GiB", "8589934592 bytes show as 8.0 GiB");
		var zero = new MetricSnapshot(null, null, 1, 0, 1, 0);
		Check(zero.RamText == "N/A   0.0 / 0.0 GiB" && zero.VramText == "0.0 / — GiB" && zero.GpuText == "N/A", "zero totals show no percentage and no VRAM total");

		Rectangle[] screens = [new(0, 0, 1920, 1080), new(1920, 0, 200, 200)];
		// The point 20 px inside, (1930, 30), lies on the 200 × 200 screen, so x is clamped to
		// that screen's left edge, 1920.
		Check(OverlaySettings.VisiblePosition(new(1910, 10), new(100, 50), screens) == new Point(1920, 10), "a window slightly off an edge goes to the screen of the point 20 px inside it");
		Check(OverlaySettings.VisiblePosition(new(1950, 10), new(300, 50), screens) == new Point(1920, 10), "a window wider than its screen is pinned to the screen's left");
		// The window is brought to the first screen and clamped to its bottom: 1080 − 50 = 1030.
		Check(OverlaySettings.VisiblePosition(new(-500, 5000), new(100, 50), screens) == new Point(0, 1030), "a window on no screen comes to the first one");
		Check(OverlaySettings.VisiblePosition(new(-500, 5000), new(100, 50), []) == new Point(-500, 5000), "with no screens the place stays");

		Check(EtwDelivery.ApiLabel(true, true, "DXGI") == "both" && EtwDelivery.ApiLabel(false, true, "DXGI") == "DX12" && EtwDelivery.ApiLabel(true, false, "DXGI") == "DX11" && EtwDelivery.ApiLabel(false, false, "DXGI") == "DXGI", "the API label: D3D events first, else PresentRuntime");

		using var metrics = new SystemMetrics();
		var sample = metrics.Sample();
		// This reads the real machine's counters, so only ranges are checked.
		Check(sample.Cpu is >= 0 and <= 100 && sample.RamUsed <= sample.RamTotal, "a metrics sample has a CPU percentage and RAM used within the total");
		Finish();
	}
}

/// <summary>
/// The UI test: a real ControlPanel and its overlay, PresentMon's stand-in on a CSV it writes.
/// </summary>
static class UiTests
{
	public static void Run()
	{
		var settings = Path.Combine(AppContext.BaseDirectory, "settings.local.json");
		var presentMon = Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");
		// Any existing settings file is kept and written back in finally; if none existed, the
		// file the test creates is deleted.
		var saved = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
		var csv = Path.GetTempFileName();
		// 30 rows of 16.667 ms each, which replayed come to 60 FPS.
		File.WriteAllText(csv, "Application,SwapChainAddress,PresentRuntime,MsBetweenPresents\n" + string.Concat(Enumerable.Repeat("game.exe,0x1,DXGI,16.667\n", 30)));
		// Two processes to capture: the first is killed to test a game's exit, the second stays
		// alive to test PresentMon's own failure.
		var games = new[] { Process.Start("sleep", "60"), Process.Start("sleep", "60") };
		var panel = new ControlPanel();
		panel.Show();
		try
		{
			// Setting the index fires the handler, which sets the language, saves the settings and
			// relabels the panel.
			panel.languages.SelectedIndex = Array.IndexOf(Language.Codes, "es");
			Check(panel.start.Text == "Iniciar" && OverlaySettings.Load().LanguageCode == "es", "a language change relabels the panel and is saved");
			panel.start.PerformClick();
			Check(panel.StatusKey == "idle", "start with no process chosen says idle");
			panel.refresh.PerformClick();
			panel.games.SelectedItem = panel.games.Items.Cast<GameProcess>().First(p => p.Id == games[0].Id);
			// With PresentMon.exe moved away, Start takes the "missing" branch; the file goes
			// straight back.
			File.Move(presentMon, presentMon + ".away");
			panel.start.PerformClick();
			File.Move(presentMon + ".away", presentMon);
			Check(panel.StatusKey == "missing", "without PresentMon.exe, missing");

			// The started PresentMon inherits this variable. The PresentMon program under stubs
			// replays the CSV it names.
			Environment.SetEnvironmentVariable("PRESENTMON_CSV", csv);
			panel.start.PerformClick();
			Check(panel.StatusKey == "running" && Wait(() => int.TryParse(panel.overlay.Lines()[1].Split(' ')[0], out var fps) && Math.Abs(fps - 60) <= 4), "the overlay shows the CSV's 60 FPS");
			// Index 3 is br, so the overlay moves to the bottom right of the primary working area.
			panel.placement.SelectedIndex = 3;
			var area = Screen.PrimaryScreen.WorkingArea;
			Check(panel.overlay.Location == new Point(area.Right - panel.overlay.Width, area.Bottom - panel.overlay.Height), "bottom right puts the overlay there");
			panel.obs.Checked = true;
			Check(panel.overlay.Opacity == 1 && panel.overlay.ShowInTaskbar && OverlaySettings.Load().ObsMode, "OBS mode makes the overlay an opaque window in the taskbar");
			panel.stop.PerformClick();
			Check(panel.StatusKey == "stopped" && !panel.overlay.Visible, "stop says stopped and hides the overlay");

			panel.start.PerformClick();
			// The game's exit makes PresentMon exit, and Ended finds the game gone.
			games[0].Kill();
			Check(Wait(() => panel.StatusKey == "ended") && !panel.games.Items.Cast<GameProcess>().Any(p => p.Id == games[0].Id), "the game's exit ends the capture and reloads the list");
			// A CSV path that does not exist makes PresentMon print an error naming PRESENTMON_CSV
			// and exit while the game still runs.
			Environment.SetEnvironmentVariable("PRESENTMON_CSV", csv + ".none");
			panel.games.SelectedItem = panel.games.Items.Cast<GameProcess>().First(p => p.Id == games[1].Id);
			panel.start.PerformClick();
			Check(Wait(() => panel.StatusKey == "pmError") && panel.status.Text.Contains("PRESENTMON_CSV"), "PresentMon's error shows with its message");
		}
		finally
		{
			// Closing first runs OnFormClosing, which stops the capture and saves settings. The
			// original settings are restored only after that save.
			panel.Close();
			foreach (var game in games) try { game.Kill(); } catch { }
			File.Delete(csv);
			if (saved == null) File.Delete(settings); else File.WriteAllBytes(settings, saved);
		}
		Tests.Finish();
	}

	static void Check(bool ok, string what) => Tests.Check(ok, what);

	static bool Wait(Func<bool> done)
	{
		// Polls every 50 ms for up to 10 s. DoEvents pumps this thread's messages, so BeginInvoke
		// callbacks and WinForms timers can run.
		for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10_000; Thread.Sleep(50))
		{
			Application.DoEvents();
			if (done()) return true;
		}
		return false;
	}
}
