/*
 * Supplies the shared UI pieces. Language translates keys by looking up the current code's index
 * in parallel string arrays. NightTheme recursively restyles a control tree and builds the modal
 * help dialog from translated text. OverlaySettings loads and saves overlay options as JSON next
 * to the executable, falling back to defaults on any error. VisiblePosition clamps a wanted
 * overlay position so the window fits on a screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace FrameGlass;

static class Language
{
	/// <summary>
	/// Order matters: T uses the index here to pick an entry from every Strings array, so Codes,
	/// Names and each translation list must line up.
	/// </summary>
	public static readonly string[] Codes = ["ru", "en", "es", "zh", "pl"];
	public static readonly string[] Names = ["Русский", "English", "Español", "简体中文", "Polski"];
	public static string Code { get; private set; } = "ru";
	/// <summary>
	/// Any unknown code falls back to "ru", so T never looks up index -1.
	/// </summary>
	public static void Set(string code) => Code = Codes.Contains(code) ? code : "ru";
	/// <summary>
	/// "zh" alone is a neutral culture, so it is mapped to the specific zh-CN culture.
	/// </summary>
	public static CultureInfo Culture => CultureInfo.GetCultureInfo(Code == "zh" ? "zh-CN" : Code);
	public static string T(string key, params object[] args)
	{
		// A missing key returns the key text itself. Arguments are formatted with the current
		// language's culture, so decimal separators follow the chosen language.
		var text = Strings.TryGetValue(key, out var values) ? values[Array.IndexOf(Codes, Code)] : key;
		return args.Length == 0 ? text : string.Format(Culture, text, args);
	}
	/// <summary>
	/// Uses the language's culture rather than the OS one. "F2" gives two decimals, e.g. 16.666
	/// becomes "16.67" in English.
	/// </summary>
	public static string Number(double value, string format = "F2") => value.ToString(format, Culture);
	/// <summary>
	/// Every array holds five entries in Codes order. Placeholders {0} and {1} are filled by T
	/// through string.Format.
	/// </summary>
	internal static readonly Dictionary<string, string[]> Strings = new()
	{
		["subtitle"] = ["FPS · фреймтайм · система", "FPS · frame time · system", "FPS · tiempo de fotograma · sistema", "FPS · 帧时间 · 系统", "FPS · czas klatki · system"],
		["language"] = ["Язык", "Language", "Idioma", "语言", "Język"], ["game"] = ["Игра / процесс", "Game / process", "Juego / proceso", "游戏 / 进程", "Gra / proces"],
		["refresh"] = ["Обновить", "Refresh", "Actualizar", "刷新", "Odśwież"], ["start"] = ["Старт", "Start", "Iniciar", "开始", "Start"], ["stop"] = ["Стоп", "Stop", "Detener", "停止", "Zatrzymaj"],
		["placement"] = ["Расположение оверлея", "Overlay position", "Posición de la superposición", "叠加层位置", "Położenie nakładki"],
		["tl"] = ["Слева сверху", "Top left", "Arriba a la izquierda", "左上角", "Lewy górny róg"], ["tr"] = ["Справа сверху", "Top right", "Arriba a la derecha", "右上角", "Prawy górny róg"],
		["bl"] = ["Слева снизу", "Bottom left", "Abajo a la izquierda", "左下角", "Lewy dolny róg"], ["br"] = ["Справа снизу", "Bottom right", "Abajo a la derecha", "右下角", "Prawy dolny róg"],
		["move"] = ["Перемещать оверлей мышкой", "Move overlay with the mouse", "Mover la superposición con el ratón", "用鼠标移动叠加层", "Przesuwaj nakładkę myszą"], ["obs"] = ["Окно для захвата в OBS", "Window for OBS capture", "Ventana para capturar en OBS", "用于 OBS 捕获的窗口", "Okno do przechwytywania w OBS"],
		["obsHelp"] = ["Как подключить OBS", "Connect to OBS", "Conectar a OBS", "连接 OBS", "Połącz z OBS"],
		["moveKey"] = ["Ctrl+Shift+F9 — перемещение мышкой", "Ctrl+Shift+F9 — toggle mouse movement", "Ctrl+Shift+F9 — activar movimiento", "Ctrl+Shift+F9 — 开关鼠标移动", "Ctrl+Shift+F9 — przełącz przesuwanie"],
		["hideKey"] = ["Ctrl+Shift+F10 — показать / скрыть", "Ctrl+Shift+F10 — show / hide", "Ctrl+Shift+F10 — mostrar / ocultar", "Ctrl+Shift+F10 — 显示 / 隐藏", "Ctrl+Shift+F10 — pokaż / ukryj"],
		["idle"] = ["Выберите запущенную игру и нажмите «Старт».", "Select a running game and press Start.", "Selecciona un juego en ejecución y pulsa Iniciar.", "选择正在运行的游戏，然后点击“开始”。", "Wybierz uruchomioną grę i kliknij Start."],
		["keysBusy"] = ["Одна из горячих клавиш занята. Используйте переключатели.", "A hotkey is in use. Use the controls instead.", "Un atajo está en uso. Utiliza los controles.", "快捷键已被占用，请使用界面控件。", "Skrót jest zajęty. Użyj przełączników."],
		["missing"] = ["Рядом с программой отсутствует PresentMon.exe.", "PresentMon.exe is missing from the application folder.", "Falta PresentMon.exe en la carpeta de la aplicación.", "程序文件夹中缺少 PresentMon.exe。", "W folderze aplikacji brakuje pliku PresentMon.exe."],
		["running"] = ["Сбор кадров запущен. Переключитесь в игру (окно без рамки).", "Capturing frames. Switch to the game (borderless window).", "Capturando fotogramas. Cambia al juego (ventana sin bordes).", "正在采集帧。请切换到游戏（无边框窗口）。", "Trwa zbieranie klatek. Przejdź do gry (okno bez ramek)."],
		["ended"] = ["Игра завершена. Выберите процесс для нового замера.", "Game exited. Select a process to start again.", "El juego se cerró. Selecciona un proceso para volver a medir.", "游戏已退出。请选择进程重新开始。", "Gra została zamknięta. Wybierz proces, aby zacząć ponownie."],
		["pmError"] = ["PresentMon: код {0}. {1}", "PresentMon: code {0}. {1}", "PresentMon: código {0}. {1}", "PresentMon：代码 {0}。{1}", "PresentMon: kod {0}. {1}"],
		["failed"] = ["Не удалось запустить сбор: {0}", "Could not start capture: {0}", "No se pudo iniciar la captura: {0}", "无法开始采集：{0}", "Nie udało się rozpocząć zbierania: {0}"],
		["stopped"] = ["Замер остановлен.", "Capture stopped.", "Captura detenida.", "采集已停止。", "Pomiar zatrzymany."],
		["waitingFrames"] = ["Ожидание кадров…", "Waiting for frames…", "Esperando fotogramas…", "等待帧…", "Oczekiwanie na klatki…"], ["frame"] = ["кадр", "frame", "fotograma", "帧", "klatka"],
		["minuteAvg"] = ["Среднее 1 мин: {0} FPS", "Avg 1 min: {0} FPS", "Media 1 min: {0} FPS", "1 分钟均值：{0} FPS", "Śr. 1 min: {0} FPS"],
		["apiHelp"] = ["API показан рядом с именем игры. DX11 / DX12 — обнаружена работа этого API в выбранном процессе; оба — замечена работа обоих. DXGI — версию определить не удалось. Проверка занимает до 8 секунд после старта.", "API is shown beside the game name. DX11 / DX12 means runtime work was observed in the selected process; both means both were observed. DXGI means the version could not be determined. Detection takes up to 8 seconds after starting.", "La API aparece junto al juego. DX11 / DX12 indica actividad de esa API en el proceso; ambas significa que se detectaron las dos. DXGI indica que no se pudo determinar la versión. La detección tarda hasta 8 segundos al iniciar.", "API 显示在游戏名称旁。DX11 / DX12 表示在所选进程中检测到该 API 的活动；两者表示均有活动。DXGI 表示无法确定版本。开始后检测最多需要 8 秒。", "API jest widoczne obok nazwy gry. DX11 / DX12 oznacza wykrytą pracę danego API w wybranym procesie; oba oznacza aktywność obu. DXGI oznacza brak rozpoznanej wersji. Wykrywanie trwa do 8 sekund po uruchomieniu."],
		["graph"] = ["Фреймтайм · 300 кадров · шкала {0} ms", "Frame time · 300 frames · scale {0} ms", "Tiempo · 300 fotogramas · escala {0} ms", "帧时间 · 300 帧 · 刻度 {0} ms", "Czas klatki · 300 klatek · skala {0} ms"],
		["etwCode"] = ["ETW код {0}", "ETW code {0}", "ETW código {0}", "ETW 代码 {0}", "ETW kod {0}"], ["received"] = ["Приём: {0} ms назад · {1}", "Received: {0} ms ago · {1}", "Recibido hace {0} ms · {1}", "接收于 {0} ms 前 · {1}", "Odebrano: {0} ms temu · {1}"],
		["waitingData"] = ["Ожидание данных · {0}", "Waiting for data · {0}", "Esperando datos · {0}", "等待数据 · {0}", "Oczekiwanie na dane · {0}"], ["na"] = ["н/д", "N/A", "N/D", "暂无", "b/d"],
		["both"] = ["оба", "both", "ambas", "两者", "oba"],
		["close"] = ["Закрыть", "Close", "Cerrar", "关闭", "Zamknij"],
		["obsInstructions"] = ["1. Включите «Окно для захвата в OBS» и нажмите «Старт».\n2. OBS → Источники → + → Захват окна.\n3. Выберите [FrameGlass.exe]: FrameGlass Overlay.\n4. Метод: Modern (WGC) / Windows 10 (1903 и новее).\n5. Отключите захват курсора; источник поставьте выше игры.\n\nЗахватывается тот же оверлей с CPU, GPU и памятью. Не скрывайте его во время записи. В режиме OBS фон непрозрачный.",
			"1. Enable Window for OBS capture and press Start.\n2. OBS → Sources → + → Window Capture.\n3. Select [FrameGlass.exe]: FrameGlass Overlay.\n4. Method: Modern (WGC) / Windows 10 (1903 and up).\n5. Disable Capture Cursor; place the source above the game.\n\nThis captures the same overlay with CPU, GPU and memory. Keep it visible while recording. OBS mode uses an opaque background.",
			"1. Activa Ventana para capturar en OBS y pulsa Iniciar.\n2. OBS → Fuentes → + → Captura de ventana.\n3. Selecciona [FrameGlass.exe]: FrameGlass Overlay.\n4. Método: Modern (WGC) / Windows 10 (1903 o posterior).\n5. Desactiva Capturar cursor y coloca la fuente encima del juego.\n\nSe captura la misma superposición con CPU, GPU y memoria. No la ocultes durante la grabación. El fondo en modo OBS es opaco.",
			"1. 启用“用于 OBS 捕获的窗口”，然后点击“开始”。\n2. OBS → 来源 → + → 窗口采集。\n3. 选择 [FrameGlass.exe]: FrameGlass Overlay。\n4. 方式：Modern (WGC) / Windows 10（1903 及以上）。\n5. 关闭鼠标指针捕获，并将来源放在游戏上方。\n\n将捕获同一个叠加层，包括 CPU、GPU 和内存。录制时请保持可见。OBS 模式使用不透明背景。",
			"1. Włącz Okno do przechwytywania w OBS i kliknij Start.\n2. OBS → Źródła → + → Przechwytywanie okna.\n3. Wybierz [FrameGlass.exe]: FrameGlass Overlay.\n4. Metoda: Modern (WGC) / Windows 10 (1903 i nowsze).\n5. Wyłącz przechwytywanie kursora; umieść źródło nad grą.\n\nPrzechwytywana jest ta sama nakładka z CPU, GPU i pamięcią. Nie ukrywaj jej podczas nagrywania. W trybie OBS tło jest nieprzezroczyste."]
	};
}
static class NightTheme
{
	/// <summary>
	/// One palette shared by the control panel and dialogs. Background and Text are applied to
	/// every control first, then Surface and Accent are used for specific controls.
	/// </summary>
	public static readonly Color Background = Color.FromArgb(9, 17, 33), Surface = Color.FromArgb(17, 31, 53), Text = Color.FromArgb(228, 237, 250), Muted = Color.FromArgb(151, 174, 205), Accent = Color.FromArgb(62, 134, 235);
	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
	/// <summary>
	/// Children are styled before the control's own type-specific settings. Every control first
	/// gets the base background and text colour, which the button, combo and checkbox branches then
	/// override.
	/// </summary>
	public static void Apply(Control root)
	{
		root.BackColor = Background; root.ForeColor = Text;
		foreach (Control c in root.Controls) Apply(c);
		if (root is Button button)
		{
			// Only a button whose Tag is the string "start" gets the accent fill. All other
			// buttons use the surface colour.
			button.FlatStyle = FlatStyle.Flat; button.BackColor = button.Tag as string == "start" ? Accent : Surface;
			button.FlatAppearance.BorderColor = Color.FromArgb(43, 66, 100); button.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 80, 127);
			button.FlatAppearance.MouseDownBackColor = Color.FromArgb(31, 65, 109); button.Padding = new(5, 1, 5, 1); button.Cursor = Cursors.Hand;
		}
		if (root is ComboBox combo)
		{
			combo.BackColor = Surface; combo.FlatStyle = FlatStyle.Flat; combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = 22;
			// Owner-draw replaces the system drop-down colours. The selected row uses the accent
			// colour and long names are cut with an ellipsis.
			combo.DrawItem += (_, e) =>
			{
				using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Accent : Surface);
				e.Graphics.FillRectangle(brush, e.Bounds);
				// Index is -1 when there is no item to draw, so only the background and focus
				// rectangle are painted.
				if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font, e.Bounds, Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
				e.DrawFocusRectangle();
			};
		}
		if (root is CheckBox check) { check.FlatStyle = FlatStyle.Flat; check.Cursor = Cursors.Hand; }
	}
	public static void TitleBar(Form form)
	{
		// Reading Handle creates the window if needed. Any exception from the native call is
		// swallowed and its return code ignored, so the title bar simply keeps its default look
		// when the call fails.
		var dark = 1; try { DwmSetWindowAttribute(form.Handle, 20, ref dark, 4); } catch { }
	}
	public static void ShowHelp(Form owner)
	{
		// The using block disposes the dialog once ShowDialog returns.
		using var form = new Form { Text = "FrameGlass", ClientSize = new(580, 460), Font = owner.Font, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog };
		var label = new Label { Text = Language.T("moveKey") + "\n" + Language.T("hideKey") + "\n\n" + Language.T("obsInstructions") + "\n\n" + Language.T("apiHelp"), Dock = DockStyle.Fill, Padding = new(20), AutoSize = false };
		var close = new Button { Text = Language.T("close"), Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK };
		// The button is added after the label, so its bottom dock is laid out before the fill and
		// the label cannot cover it. Enter and Esc both close the dialog through the same button.
		form.Controls.Add(label); form.Controls.Add(close); form.AcceptButton = close; form.CancelButton = close; Apply(form); TitleBar(form); form.ShowDialog(owner);
	}
}
sealed class OverlaySettings
{
	public string LanguageCode { get; set; } = "ru";
	public bool CustomPosition { get; set; } public int X { get; set; } public int Y { get; set; } public bool Movable { get; set; } public bool ObsMode { get; set; }
	/// <summary>
	/// The file sits next to the executable, not in a per-user folder.
	/// </summary>
	static string FileName => Path.Combine(AppContext.BaseDirectory, "settings.local.json");
	public static OverlaySettings Load()
	{
		// A missing, unreadable or invalid file, or JSON "null", yields default settings instead
		// of an error.
		try { return JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(FileName)) ?? new(); } catch { return new(); }
	}
	public void Save()
	{
		// Writing to a temporary file and then moving it over the target means an interrupted
		// write does not leave a half-written settings file. All errors are ignored.
		try { File.WriteAllText(FileName + ".tmp", JsonSerializer.Serialize(this)); File.Move(FileName + ".tmp", FileName, true); } catch { }
	}
	public static Point VisiblePosition(Point wanted, Size size, Rectangle[] screens)
	{
		// The screen is chosen by a point 20 px inside the window's top-left corner. If no screen
		// contains it, the first screen is used. With no screens at all, the position is returned
		// unchanged.
		var screen = screens.FirstOrDefault(r => r.Contains(new Point(wanted.X + 20, wanted.Y + 20)));
		if (screen.IsEmpty) screen = screens.FirstOrDefault();
		if (screen.IsEmpty) return wanted;
		// Math.Max keeps the upper bound at or above the lower one when the window is larger than
		// the screen, because Clamp throws if min > max. Example: screen 1920×1080, size 300×200,
		// wanted (1800,-50) gives (1620,0).
		return new(Math.Clamp(wanted.X, screen.Left, Math.Max(screen.Left, screen.Right - size.Width)), Math.Clamp(wanted.Y, screen.Top, Math.Max(screen.Top, screen.Bottom - size.Height)));
	}
}
