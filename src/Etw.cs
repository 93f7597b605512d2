using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Session;

namespace FrameGlass;

/// <summary>
/// Tells which Direct3D runtime a process uses from the D3D11 and D3D12 providers' ETW events.
/// </summary>
static class EtwDelivery
{
	/// <summary>
	/// With no D3D event seen, PresentMon's PresentRuntime stands (DXGI when it can't tell the version).
	/// </summary>
	public static string ApiLabel(bool d3d11, bool d3d12, string presentRuntime) => d3d11 && d3d12 ? Language.T("both") : d3d12 ? "DX12" : d3d11 ? "DX11" : presentRuntime;

	/// <summary>
	/// A real-time session counting D3D11 and D3D12 events per process id; the constructor never
	/// throws, a session that can't start keeps its error code instead.
	/// </summary>
	public sealed class TraceBuffer : IDisposable
	{
		public const string Name = "FrameGlass-API";
		private readonly TraceEventSession? session;
		private readonly Dictionary<int, (int D3D11, int D3D12)> events = [];
		public int? ErrorCode { get; }

		public TraceBuffer()
		{
			try
			{
				var d3d11 = TraceEventProviders.GetProviderGuidByName("Microsoft-Windows-D3D11");
				var d3d12 = TraceEventProviders.GetProviderGuidByName("Microsoft-Windows-D3D12");
				session = new TraceEventSession(Name);
				session.Source.AllEvents += e =>
				{
					lock (events)
					{
						events.TryGetValue(e.ProcessID, out var seen);
						events[e.ProcessID] = e.ProviderGuid == d3d12 ? (seen.D3D11, seen.D3D12 + 1) : e.ProviderGuid == d3d11 ? (seen.D3D11 + 1, seen.D3D12) : seen;
					}
				};
				session.EnableProvider(d3d11); session.EnableProvider(d3d12);
				new Thread(() => session.Source.Process()) { IsBackground = true }.Start();
			}
			catch (Exception e) { ErrorCode = e.HResult; session?.Dispose(); session = null; }
		}

		/// <summary>
		/// "ETW" while the session runs, else its error code.
		/// </summary>
		public string State => ErrorCode is int code ? Language.T("etwCode", code) : "ETW";

		public int[] Processes() { lock (events) return events.Keys.ToArray(); }

		public string Label(int processId, string presentRuntime)
		{
			lock (events)
			{
				events.TryGetValue(processId, out var seen);
				return ApiLabel(seen.D3D11 > 0, seen.D3D12 > 0, presentRuntime);
			}
		}

		public string TestSession()
		{
			if (ErrorCode == null) Thread.Sleep(3000);
			lock (events)
				return $"{Name}: {(ErrorCode == null ? "started" : State)}\nD3D11 events: {events.Values.Sum(s => s.D3D11)}, D3D12 events: {events.Values.Sum(s => s.D3D12)}, processes: {events.Count}\n";
		}

		public void Dispose() => session?.Dispose();
	}
}

/// <summary>
/// Watches every process for 8 s and writes each one's API to api-live-test.txt.
/// </summary>
static class ApiLiveTest
{
	public static void Run()
	{
		using var buffer = new EtwDelivery.TraceBuffer();
		if (buffer.ErrorCode == null) Thread.Sleep(8000);
		var lines = buffer.ErrorCode == null ? buffer.Processes().Select(id => $"{ProcessName(id)} {id} {buffer.Label(id, "")}") : [buffer.State];
		File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "api-live-test.txt"), lines);
	}

	static string ProcessName(int id)
	{
		try { return Process.GetProcessById(id).ProcessName; } catch { return "?"; }
	}
}
