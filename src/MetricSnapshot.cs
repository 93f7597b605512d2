/*
 * Holds one reading of optional CPU, GPU and memory figures and turns each into display text,
 * showing a placeholder wherever a value is missing.
 */
namespace FrameGlass;

internal sealed record MetricSnapshot(
    double? Cpu,
    double? Gpu,
    ulong? RamUsed,
    ulong? RamTotal,
    double? VramUsed,
    ulong? VramTotal)
{
    public static readonly MetricSnapshot Empty = new(null, null, null, null, null, null);
    // Display formatting
    private static string Percent(double? n) => n == null ? Language.T("na") : Language.Number(n.Value, "F0") + "%";
    private static string Gib(double? n) => n == null ? "—" : Language.Number(n.Value / 1073741824d, "F1");
    public string CpuText => Percent(Cpu);
    public string GpuText => Percent(Gpu);
    /// <summary>
    /// A zero or missing total yields no percentage; for example, 4 GiB used of 8 GiB gives 50
    /// percent.
    /// </summary>
    public string RamText => $"{Percent(RamTotal is > 0 ? (100d * RamUsed) / RamTotal : null)}   {Gib(RamUsed)} / {Gib(RamTotal)} GiB";
    public string VramText => $"{Gib(VramUsed)} / {Gib(VramTotal is > 0 ? VramTotal : null)} GiB";
}
