using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace FrameGlass;

/// <summary>
/// Samples CPU, GPU, RAM and VRAM about once a second on a background timer; a value that can't be
/// had stays null.
/// </summary>
sealed class SystemMetrics : IDisposable
{
	private PerformanceCounter? cpu;
	/// <summary>
	/// Rate counters give 0 on their first read, so each instance's counter is kept between samples.
	/// </summary>
	private readonly Dictionary<string, PerformanceCounter> counters = [];
	private readonly Timer timer;
	public MetricSnapshot Latest { get; private set; } = MetricSnapshot.Empty;

	public SystemMetrics() => timer = new(_ => Latest = Sample(), null, 0, 1000);

	public MetricSnapshot Sample()
	{
		var memory = new ComputerInfo();
		return new(Read(() => (cpu ??= new("Processor", "% Processor Time", "_Total")).NextValue()), Read(() => Math.Min(100, Sum("GPU Engine", "Utilization Percentage", "engtype_3D"))),
			Read(() => memory.TotalPhysicalMemory - memory.AvailablePhysicalMemory), Read(() => memory.TotalPhysicalMemory), Read(() => Sum("GPU Adapter Memory", "Dedicated Usage", "")),
			Read(() => (ulong)(long)Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000")!.GetValue("HardwareInformation.qwMemorySize")));
	}

	static T? Read<T>(Func<T> value) where T : struct
	{
		try { return value(); } catch { return null; }
	}

	/// <summary>
	/// Sums a counter over the category's instances whose names hold part; none throws, so the value is null.
	/// </summary>
	private double Sum(string category, string counter, string part)
	{
		var names = new PerformanceCounterCategory(category).GetInstanceNames().Where(n => n.Contains(part)).ToArray();
		if (names.Length == 0) throw new InvalidOperationException(category);
		lock (counters) return names.Sum(n => (counters.TryGetValue(category + n, out var c) ? c : counters[category + n] = new(category, counter, n)).NextValue());
	}

	public void Dispose() => timer.Dispose();
}
