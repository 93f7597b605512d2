// Stand-in for PresentMon.exe, which needs Windows' ETW: while the --process_id process lives, it
// replays the PresentMon CSV file named by PRESENTMON_CSV to standard output, its header and then
// its rows over and over, each after its own MsBetweenPresents; it exits 0 once that process exits.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace FrameGlass;

static class PresentMon
{
	static int Main(string[] args)
	{
		Process game;
		try { game = Process.GetProcessById(int.Parse(args[Array.IndexOf(args, "--process_id") + 1])); }
		catch (Exception e) { Console.Error.WriteLine($"No process to capture: {e.Message}"); return 2; }
		var file = Environment.GetEnvironmentVariable("PRESENTMON_CSV");
		if (file == null || !File.Exists(file)) { Console.Error.WriteLine($"PRESENTMON_CSV names no CSV file: '{file}'"); return 1; }
		var lines = File.ReadAllLines(file);
		var metric = Array.IndexOf(lines[0].Split(','), "MsBetweenPresents");
		var clock = Stopwatch.StartNew();
		var due = 0.0;
		Console.WriteLine(lines[0]);
		for (var i = 0; !game.HasExited; i++)
		{
			var row = lines[1 + i % (lines.Length - 1)];
			due += double.Parse(row.Split(',')[metric], CultureInfo.InvariantCulture);
			Thread.Sleep((int)Math.Max(0, due - clock.Elapsed.TotalMilliseconds));
			Console.WriteLine(row);
		}
		return 0;
	}
}
