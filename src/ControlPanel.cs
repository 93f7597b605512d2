/*
 * Drives a PresentMon capture from a WinForms panel. The user picks a running process, and Start
 * launches PresentMon.exe from the program's folder with its CSV output redirected. Each parsed
 * frame time goes into Frames, which the overlay reads on its own timer. The Exited handler and an
 * 8-second timer both marshal back to the UI thread, and each acts only while the process it
 * belongs to is still presentMon. StopCapture clears presentMon before killing, so a stale exit is
 * ignored. Settings are loaded in a field initializer, so they exist before the constructor builds
 * the overlay, which reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FrameGlass;

/// <summary>
/// ToString is what the games combo shows for each entry.
/// </summary>
sealed record GameProcess(string Name, int Id) { public override string ToString() => $"{Name} ({Id})"; }
/// <summary>
/// The corner's text is translated each time the combo draws it, so a language change only needs an
/// Invalidate.
/// </summary>
sealed record Corner(string Key) { public override string ToString() => Language.T(Key); }

/// <summary>
/// The control panel: language, game process, capture, overlay placement and modes, hotkeys.
/// </summary>
sealed class ControlPanel : Form
{
	internal readonly OverlaySettings Settings = OverlaySettings.Load();
	internal readonly FrameData Frames = new();
	internal readonly Overlay overlay;
	internal readonly ComboBox languages = Combo(400), games = Combo(290), placement = Combo(400);
	internal readonly Button refresh, start, stop, obsHelp;
	internal readonly CheckBox move = new() { AutoSize = true }, obs = new() { AutoSize = true };
	internal readonly Label status = new() { AutoSize = true, MaximumSize = new(400, 0), Margin = new(0, 12, 0, 0) };
	/// <summary>
	/// The status key and its arguments are kept so Relabel can translate the status again after a
	/// language change.
	/// </summary>
	internal string StatusKey = "idle";
	private object[] statusArgs = [];
	/// <summary>
	/// Each control registered through Localized, with its Language key, is rewritten by Relabel.
	/// </summary>
	private readonly List<(Control Control, string Key)> texts = [];
	private Process? presentMon;
	internal EtwDelivery.TraceBuffer? Etw;
	internal GameProcess? Game;
	/// <summary>
	/// Empty until the decide timer in StartCapture fills it in, 8 s after a start.
	/// </summary>
	internal string Api = "";

	[DllImport("user32.dll")]
	static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
	[DllImport("user32.dll")]
	static extern bool UnregisterHotKey(IntPtr window, int id);

	public ControlPanel()
	{
		// The language is set before any text is read. Relabel below then fills every registered
		// control.
		Language.Set(Settings.LanguageCode);
		overlay = new(this);
		Text = "FrameGlass"; Font = new Font("Segoe UI", 9.5f); ClientSize = new(440, 570); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
		refresh = Button("refresh"); start = Button("start"); start.Tag = "start"; stop = Button("stop"); obsHelp = Button("obsHelp");
		var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(16) };
		layout.Controls.AddRange([new Label { Text = "FrameGlass", AutoSize = true, Font = new Font(Font.FontFamily, 18, FontStyle.Bold) }, Label("subtitle"), Label("language"), languages, Label("game"),
			Row(games, refresh), Row(start, stop), Label("placement"), placement, Localized(move, "move"), Localized(obs, "obs"), obsHelp, Label("moveKey"), Label("hideKey"), status]);
		Controls.Add(layout);
		// The selection and the checkboxes are set before their change handlers are attached, so
		// loading them neither saves nor recreates the overlay.
		languages.Items.AddRange(Language.Names); languages.SelectedIndex = Array.IndexOf(Language.Codes, Language.Code);
		// The order tl, tr, bl, br gives the indexes 0 to 3 that Overlay.MoveTo expects.
		placement.Items.AddRange(new[] { "tl", "tr", "bl", "br" }.Select(key => new Corner(key)).ToArray());
		move.Checked = Settings.Movable; obs.Checked = Settings.ObsMode;
		LoadGames(); Relabel();
		languages.SelectedIndexChanged += (_, _) => { Language.Set(Language.Codes[languages.SelectedIndex]); Save(); Relabel(); };
		refresh.Click += (_, _) => LoadGames();
		start.Click += (_, _) => StartCapture();
		stop.Click += (_, _) => StopCapture("stopped");
		// The index is -1 until the user picks a corner.
		placement.SelectedIndexChanged += (_, _) => { if (placement.SelectedIndex >= 0) overlay.MoveTo(placement.SelectedIndex); };
		EventHandler mode = (_, _) => { Save(); overlay.ApplyMode(); };
		move.CheckedChanged += mode; obs.CheckedChanged += mode;
		obsHelp.Click += (_, _) => NightTheme.ShowHelp(this);
		NightTheme.Apply(this); NightTheme.TitleBar(this);
	}

	static ComboBox Combo(int width) => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
	static FlowLayoutPanel Row(params Control[] controls) { var row = new FlowLayoutPanel { AutoSize = true, Margin = new(0, 4, 0, 4) }; row.Controls.AddRange(controls); return row; }
	C Localized<C>(C control, string key) where C : Control { texts.Add((control, key)); return control; }
	Label Label(string key) => Localized(new Label { AutoSize = true, MaximumSize = new(400, 0), Margin = new(0, 8, 0, 2) }, key);
	/// <summary>
	/// Under Mono a themed button needs 30 px of height, or its padding clips the text.
	/// </summary>
	Button Button(string key) => Localized(new Button { AutoSize = true, MinimumSize = new(96, 30) }, key);

	/// <summary>
	/// Reads every text of the panel and the overlay again from Language.
	/// </summary>
	void Relabel()
	{
		foreach (var (control, key) in texts) control.Text = Language.T(key);
		status.Text = Language.T(StatusKey, statusArgs); placement.Invalidate(); overlay.Invalidate();
	}

	void Status(string key, params object[] args) { StatusKey = key; statusArgs = args; status.Text = Language.T(key, args); }

	void Save() { Settings.LanguageCode = Language.Code; Settings.Movable = move.Checked; Settings.ObsMode = obs.Checked; Settings.Save(); }

	void LoadGames()
	{
		// The program's own process is left out of the list.
		var self = Process.GetCurrentProcess().Id;
		games.Items.Clear();
		games.Items.AddRange(Process.GetProcesses().Where(p => p.Id != self).Select(p => new GameProcess(p.ProcessName, p.Id)).OrderBy(p => p.Name).ToArray());
	}

	/// <summary>
	/// Runs PresentMon.exe from beside this program for the chosen process, its CSV through one
	/// CsvFrames into Frames.
	/// </summary>
	void StartCapture()
	{
		// Any running capture is stopped first. With nothing chosen, the status then reads "idle".
		StopCapture("idle");
		if (games.SelectedItem is not GameProcess chosen) return;
		var exe = Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");
		if (!File.Exists(exe)) { Status("missing"); return; }
		var csv = new CsvFrames();
		var lastError = "";
		var pm = new Process { EnableRaisingEvents = true, StartInfo = new(exe, $"--process_id {chosen.Id} --output_stdout --no_console_stats --terminate_on_proc_exit --stop_existing_session --session_name FrameGlass") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
		// This runs on a reader thread for each stdout line. Only lines that CsvFrames turns into
		// a frame time reach Frames, and a null line ends the stream.
		pm.OutputDataReceived += (_, e) => { if (e.Data != null && csv.Parse(e.Data) is double ms) Frames.Add(ms); };
		pm.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) lastError = e.Data; };
		// WaitForExit drains the redirected output, so lastError holds PresentMon's last word.
		pm.Exited += (_, _) => { pm.WaitForExit(); if (presentMon == pm) BeginInvoke(new Action(() => { if (presentMon == pm) Ended(chosen, pm.ExitCode, lastError); })); };
		// Frames are cleared before the start, so the overlay never shows the previous capture's
		// frames.
		Frames.Clear();
		// If the start fails, presentMon stays null and the status carries the exception message.
		try { pm.Start(); } catch (Exception e) { Status("failed", e.Message); return; }
		presentMon = pm; Game = chosen; Api = ""; Etw = new();
		pm.BeginOutputReadLine(); pm.BeginErrorReadLine();
		var decide = new Timer { Interval = 8000 };
		// The timer is disposed on its first tick, so the label is decided once. The decision
		// combines the ETW counts for the game with PresentMon's PresentRuntime column, and a
		// capture stopped or restarted in the meantime is left alone.
		decide.Tick += (_, _) => { decide.Dispose(); if (presentMon == pm) Api = Etw!.Label(chosen.Id, csv.PresentRuntime); };
		decide.Start();
		Status("running"); overlay.Open();
	}

	/// <summary>
	/// PresentMon ended by itself: the game exited (the list is reloaded), or PresentMon failed.
	/// </summary>
	void Ended(GameProcess chosen, int code, string error)
	{
		bool exited;
		// GetProcessById throws ArgumentException when no process has that id, and that counts as
		// exited. A game still alive means PresentMon failed, so its exit code and last stderr
		// line are shown.
		try { exited = Process.GetProcessById(chosen.Id).HasExited; } catch (ArgumentException) { exited = true; }
		if (!exited) { StopCapture("pmError", code, error); return; }
		StopCapture("ended"); LoadGames();
	}

	void StopCapture(string key, params object[] args)
	{
		var pm = presentMon;
		// presentMon is cleared before Kill, so the Exited event that Kill causes fails the
		// presentMon == pm checks and Ended never runs.
		presentMon = null;
		// Kill throws if the process already exited; that is ignored.
		try { pm?.Kill(); } catch { }
		Etw?.Dispose(); Etw = null; overlay.Hide(); Status(key, args);
	}

	/// <summary>
	/// Ctrl+Shift+F9 and F10 (hotkey ids 9 and 10); under Mono user32 is missing and the call throws.
	/// </summary>
	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// The modifier 6 is MOD_CONTROL | MOD_SHIFT. The non-short-circuit | tries both
		// registrations even when the first fails.
		try { if (!RegisterHotKey(Handle, 9, 6, (uint)Keys.F9) | !RegisterHotKey(Handle, 10, 6, (uint)Keys.F10)) Status("keysBusy"); } catch { Status("keysBusy"); }
	}

	protected override void WndProc(ref Message m)
	{
		// WM_HOTKEY: F9 toggles moving, F10 shows or hides the overlay.
		if (m.Msg == 0x0312 && (int)m.WParam == 9) move.Checked ^= true;
		else if (m.Msg == 0x0312) { if (overlay.Visible) overlay.Hide(); else overlay.Open(); }
		base.WndProc(ref m);
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Stopping kills PresentMon and disposes the ETW session before the form goes. Save then
		// keeps the language and both modes.
		StopCapture("stopped"); Save();
		try { UnregisterHotKey(Handle, 9); UnregisterHotKey(Handle, 10); } catch { }
		base.OnFormClosing(e);
	}
}
