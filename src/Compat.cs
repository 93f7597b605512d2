using System;
using System.Diagnostics;
using System.Windows.Forms;

// What the code calls from .NET 8 and net48 lacks.
namespace System.Runtime.CompilerServices
{
	static class RuntimeHelpers
	{
		/// <summary>
		/// What the compiler calls for array[range].
		/// </summary>
		public static T[] GetSubArray<T>(T[] array, Range range)
		{
			var (start, length) = range.GetOffsetAndLength(array.Length);
			var part = new T[length];
			Array.Copy(array, start, part, 0, length);
			return part;
		}
	}
}

namespace FrameGlass
{
	static class Compat
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		extension(double)
		{
			public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
		}
		extension(Environment)
		{
			/// <summary>
			/// Monotonic milliseconds, counted from this program's start.
			/// </summary>
			public static long TickCount64 => clock.ElapsedMilliseconds;
		}
	}

	static class ApplicationConfiguration
	{
		public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
	}
}
