using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FrameGlass;

/// <summary>
/// The always-on-top overlay of a capture: FPS, frame time, minute average, graph, system metrics.
/// </summary>
sealed class Overlay : Form
{
	private readonly ControlPanel panel;
	private readonly Timer timer = new() { Interval = 250 };
	private readonly Font big;
	private SystemMetrics? metrics;
	private Point? dragFrom;
	private double[] graph = [];
	private double scale;

	public Overlay(ControlPanel panel)
	{
		this.panel = panel;
		Text = "FrameGlass Overlay"; FormBorderStyle = FormBorderStyle.None; TopMost = true; StartPosition = FormStartPosition.Manual; ClientSize = new(340, 240); DoubleBuffered = true;
		big = new Font(Font.FontFamily, 16, FontStyle.Bold); timer.Tick += (_, _) => Invalidate();
		NightTheme.Apply(this); ApplyMode();
	}

	protected override bool ShowWithoutActivation => true;

	/// <summary>
	/// Neither movable nor in OBS mode, the overlay lets clicks through; Mono's Form constructor
	/// reads CreateParams before panel is set.
	/// </summary>
	private bool ClickThrough => panel != null && !panel.Settings.Movable && !panel.Settings.ObsMode;

	/// <summary>
	/// WS_EX_LAYERED | WS_EX_TRANSPARENT while click-through.
	/// </summary>
	protected override CreateParams CreateParams
	{
		get { var p = base.CreateParams; if (ClickThrough) p.ExStyle |= 0x80020; return p; }
	}

	/// <summary>
	/// OBS mode is an ordinary opaque window in the taskbar, so window capture can find it.
	/// </summary>
	internal void ApplyMode()
	{
		ShowInTaskbar = panel.Settings.ObsMode; Opacity = ClickThrough ? 0.9 : 1;
		if (IsHandleCreated) RecreateHandle();
	}

	/// <summary>
	/// Shows at the saved place kept on a screen, else at the top left of the primary screen.
	/// </summary>
	internal void Open()
	{
		var s = panel.Settings;
		Location = s.CustomPosition ? OverlaySettings.VisiblePosition(new(s.X, s.Y), Size, Screen.AllScreens.Select(x => x.WorkingArea).ToArray()) : Screen.PrimaryScreen.WorkingArea.Location;
		Show();
	}

	/// <summary>
	/// Corners in the order tl, tr, bl, br of the primary screen's working area.
	/// </summary>
	internal void MoveTo(int corner)
	{
		var area = Screen.PrimaryScreen.WorkingArea;
		Keep(new(corner % 2 == 0 ? area.Left : area.Right - Width, corner < 2 ? area.Top : area.Bottom - Height));
	}

	private void Keep(Point place)
	{
		Location = place; panel.Settings.CustomPosition = true; panel.Settings.X = place.X; panel.Settings.Y = place.Y; panel.Settings.Save();
	}

	protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left && panel.Settings.Movable) dragFrom = e.Location; }
	protected override void OnMouseMove(MouseEventArgs e) { if (dragFrom is Point from) Location = new(Left + e.X - from.X, Top + e.Y - from.Y); }
	protected override void OnMouseUp(MouseEventArgs e) { if (dragFrom != null) { dragFrom = null; Keep(Location); } }

	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		timer.Enabled = Visible; metrics?.Dispose(); metrics = Visible ? new() : null;
	}

	/// <summary>
	/// The overlay's texts in the order they are drawn; also takes the newest 300 frames for the graph.
	/// </summary>
	internal string[] Lines()
	{
		var data = panel.Frames.Snapshot();
		var m = metrics?.Latest ?? MetricSnapshot.Empty;
		var etw = panel.Etw?.State ?? "";
		graph = data[Math.Max(0, data.Length - 300)..];
		scale = Math.Max(10, 10 * Math.Ceiling(graph.DefaultIfEmpty().Max() / 10));
		return [$"{panel.Game?.Name}   {panel.Api}",
			data.Length == 0 ? Language.T("waitingFrames") : $"{Language.Number(FrameData.Fps(FrameData.Recent(data)), "F0")} FPS   {Language.Number(data[^1])} ms / {Language.T("frame")}",
			Language.T("minuteAvg", panel.Frames.MinuteFps is double fps ? Language.Number(fps, "F0") : Language.T("na")), Language.T("graph", scale),
			"CPU   " + m.CpuText, "GPU   " + m.GpuText, "RAM   " + m.RamText, "VRAM   " + m.VramText,
			panel.Frames.ReceiveAgeMs is long age ? Language.T("received", age, etw) : Language.T("waitingData", etw)];
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var lines = Lines();
		var y = 6;
		for (var i = 0; i < lines.Length; i++)
		{
			var font = i == 1 ? big : Font;
			TextRenderer.DrawText(e.Graphics, lines[i], font, new Point(10, y), i is 0 or 3 or 8 ? NightTheme.Muted : NightTheme.Text);
			y += font.Height + 3;
			if (i != 3) continue;
			var box = new Rectangle(10, y, ClientSize.Width - 20, 60);
			using var surface = new SolidBrush(NightTheme.Surface);
			using var pen = new Pen(NightTheme.Accent);
			e.Graphics.FillRectangle(surface, box);
			if (graph.Length > 1) e.Graphics.DrawLines(pen, graph.Select((ms, x) => new PointF(box.Left + x * box.Width / 299f, box.Bottom - (float)(ms / scale) * box.Height)).ToArray());
			y += box.Height + 6;
		}
	}
}
