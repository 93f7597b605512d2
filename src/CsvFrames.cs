/*
 * Turns lines of frame-capture CSV into frame intervals in milliseconds, one line per call. A
 * header line containing MsBetweenPresents sets the column positions and resets the per-stream
 * state. Each later row returns its interval or null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FrameGlass;

sealed class CsvFrames
{
	/// <summary>
	/// A value of -1 means the column was not found. It stays -1 until a header arrives, so rows
	/// seen before any header are dropped.
	/// </summary>
	private int metricIndex = -1, chainIndex = -1, runtimeIndex = -1;
	private string? activeChain;
	public string PresentRuntime { get; private set; } = "";

	public double? Parse(string line)
	{
		// Quoted fields may contain commas and still count as one field. A malformed line returns
		// null instead of throwing.
		using var reader = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(line));
		reader.SetDelimiters(",");
		reader.HasFieldsEnclosedInQuotes = true;
		string[] fields;
		try { fields = reader.ReadFields() ?? []; }
		catch (Microsoft.VisualBasic.FileIO.MalformedLineException) { return null; }
		if (fields.Contains("MsBetweenPresents"))
		{
			metricIndex = Array.IndexOf(fields, "MsBetweenPresents");
			chainIndex = Array.IndexOf(fields, "SwapChainAddress");
			runtimeIndex = Array.IndexOf(fields, "PresentRuntime");
			PresentRuntime = ""; activeChain = null;
			return null;
		}
		if (metricIndex < 0 || fields.Length <= metricIndex)
			return null;
		// Invariant culture keeps "16.7" readable under any locale. Zero, negative or non-finite
		// intervals are rejected.
		if (!double.TryParse(fields[metricIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
			|| value <= 0 || !double.IsFinite(value))
			return null;
		if (chainIndex >= 0 && fields.Length > chainIndex)
		{
			// The first row after a header fixes the swap chain. Rows from any other chain return
			// null, so frames from several chains are not mixed.
			activeChain ??= fields[chainIndex];
			if (activeChain != fields[chainIndex]) return null;
		}
		// Holds the value from the most recent accepted row.
		if (runtimeIndex >= 0 && runtimeIndex < fields.Length)
			PresentRuntime = fields[runtimeIndex];
		return value;
	}
}
