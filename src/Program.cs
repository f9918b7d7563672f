/*
 * Starts the server executable found next to the launcher as a detached child that writes its
 * output to a log file, then keeps a notification-area icon with a menu until that server ends or
 * the user stops it. Main takes a named mutex derived from the package folder, so a second start
 * from the same folder only opens the dashboard. Ui checks whether the server answers over HTTP on
 * a port read from appsettings.json. Tray owns an invisible window; its message loop handles icon
 * clicks, menu commands and a message posted when the watched server process exits. ServerControl
 * starts, stops, resets and finds the server, Localizer picks German, English or Japanese text,
 * and Log appends timestamped steps to a starter log.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace BrasaZo.CertWatch.Launcher;

/// <summary>
/// Every failure, including a directory that cannot be created or a locked file, is swallowed, so
/// logging can never stop the launcher.
/// </summary>
internal static class Log
{
	/// <summary>
	/// Serializes appends from the UI thread, background tasks and the exit handlers, which can all
	/// log at once within this process.
	/// </summary>
	private static readonly object Gate = new object();

	public static void Write(string schritt)
	{
		try
		{
			Directory.CreateDirectory(Paths.DataDir);
			// The process id separates lines from different launcher instances, which all write to
			// the same file.
			var zeile = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  PID {Environment.ProcessId}  {schritt}";
			lock (Gate)
			{
				File.AppendAllText(Path.Combine(Paths.DataDir, "certwatch-starter.log"),
					zeile + "\r\n", Encoding.UTF8);
			}
		} catch { }
	}
}

internal static class Program
{
	[STAThread]
	private static int Main()
	{
		AppDomain.CurrentDomain.ProcessExit += delegate { Log.Write("Starter endet (ProcessExit)"); };
		AppDomain.CurrentDomain.UnhandledException += delegate(object? _, UnhandledExceptionEventArgs e) { Log.Write("Starter endet (unbehandelter Fehler): " + (e.ExceptionObject as Exception)); };
		Log.Write("Starter beginnt");
		// The mutex name is the first 16 hex characters of the SHA-256 of the lowercased package
		// path, so copies in different folders do not block each other, while the same folder
		// spelled with other casing maps to one name.
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Paths.Package.ToLowerInvariant()));
		var name = "AlteRiaCertWatch-" + Convert.ToHexString(hash)[..16];
		// The "Local\" prefix scopes the mutex to the current session.
		using var ersteInstanz = new Mutex(true, @"Local\" + name, out var erste);
		// Another launcher from this folder already holds the mutex and owns the tray icon, so
		// this one only opens the dashboard.
		if (!erste)
		{
			Ui.OpenDashboard();
			return 0;
		}
		// The dashboard answers but no launcher holds the mutex. The launcher attaches a tray only
		// to a server from this folder in this session; any other server just gets the browser
		// opened.
		if (Ui.IsUp())
		{
			Ui.OpenDashboard();
			var laufenderServer = ServerControl.FindOwnServerInThisSession();
			if (laufenderServer is null) return 0;
			using var trayAmLaufendenServer = new Tray(laufenderServer);
			trayAmLaufendenServer.Notify(Localizer.T(
				"Die Überwachung läuft bereits — das Dashboard ist geöffnet.",
				"Monitoring is already running — the dashboard is open.",
				"監視はすでに動作中です。ダッシュボードを開きました。"));
			return trayAmLaufendenServer.RunMessageLoop();
		}
		if (!File.Exists(Paths.ServerExe))
		{
			Ui.Error(Localizer.T(
				"CertWatch.Server.exe wurde neben diesem Programm nicht gefunden. Bitte den KOMPLETTEN entpackten Ordner behalten und das Programm daraus starten.",
				"CertWatch.Server.exe was not found next to this program. Please keep the COMPLETE extracted folder and start the program from there.",
				"このプログラムの隣に CertWatch.Server.exe が見つかりません。展開したフォルダを丸ごと保持し、その中から起動してください。"));
			return 1;
		}
		// A missing database marks the first start. It decides whether the server may open the
		// browser itself (see StartDetached) and which balloon text is shown.
		var ersterStart = !File.Exists(Paths.DbFile);
		Process server;
		try
		{
			server = ServerControl.StartDetached(ersterStart);
		} catch (Exception ex)
		{
			Ui.Error(Localizer.T("Der Wächter konnte nicht gestartet werden: ", "The watchdog could not be started: ", "ウォッチャーを起動できませんでした: ") + ex.Message);
			return 1;
		}
		try
		{
			using var tray = new Tray(server);
			tray.SetTooltip(Localizer.T("BrasaZo CertWatch — wird gestartet …", "BrasaZo CertWatch — starting …", "BrasaZo CertWatch — 起動中 …"));
			tray.Notify(ersterStart
				? Localizer.T("BrasaZo CertWatch startet. Die Einrichtung öffnet sich gleich im Browser.",
					"BrasaZo CertWatch is starting. Setup opens in your browser in a moment.",
					"BrasaZo CertWatch を起動しています。まもなくブラウザで初期設定が開きます。")
				: Localizer.T("BrasaZo CertWatch startet. Das Dashboard öffnet sich gleich im Browser.",
					"BrasaZo CertWatch is starting. The dashboard opens in your browser in a moment.",
					"BrasaZo CertWatch を起動しています。まもなくブラウザでダッシュボードが開きます。"));
			// On a normal start the launcher opens the browser once the UI answers. On the first
			// start the server opens setup itself, so the task only waits for the UI before
			// switching the tooltip. Both run off the UI thread because each probe blocks.
			if (!ersterStart)
			{
				_ = Task.Run(delegate
				{
					Ui.OpenWhenReady();
					tray.MarkRunning();
				});
			}
			else _ = Task.Run(delegate
			{
				for (var i = 0; i < 30 && !Ui.IsUp(); i++) Thread.Sleep(1000);
				tray.MarkRunning();
			});
			// Blocks until PostQuitMessage; leaving the using block then removes the icon through
			// Dispose.
			return tray.RunMessageLoop();
		} catch (Exception ex)
		{
			Ui.Error(Localizer.T(
				$"Die Überwachung läuft, aber das Symbol im Infobereich konnte nicht angelegt werden ({ex.Message}). Das Dashboard erreichen Sie unter {Ui.Url}; beenden lässt sich der Wächter über den Taskmanager (CertWatch.Server).",
				$"Monitoring is running, but the notification area icon could not be created ({ex.Message}). The dashboard is at {Ui.Url}; you can stop the watchdog via Task Manager (CertWatch.Server).",
				$"監視は動作していますが、通知領域のアイコンを作成できませんでした（{ex.Message}）。ダッシュボードは {Ui.Url} で開けます。停止はタスクマネージャー（CertWatch.Server）から行えます。"));
			return 1;
		}
	}
}

internal static class Localizer
{
	private static string _lang = Resolve();
	private static DateTime _gelesen = DateTime.UtcNow;

	private static string Lang
	{
		get
		{
			// Rereads at most every 5 seconds, so a changed language.txt takes effect without a
			// restart and T does not touch the disk on every call.
			if (DateTime.UtcNow - _gelesen > TimeSpan.FromSeconds(5))
			{
				_lang = Resolve();
				_gelesen = DateTime.UtcNow;
			}
			return _lang;
		}
	}

	/// <summary>
	/// Precedence is the CERTWATCH_LANG variable, then data\language.txt, then the UI culture, with
	/// English as the last fallback. Each step accepts only de, en or ja. Example: variable "FR"
	/// and file " JA" give a rejected variable, then the file trimmed and lowercased to "ja", so
	/// Japanese is used.
	/// </summary>
	private static string Resolve()
	{
		var env = Environment.GetEnvironmentVariable("CERTWATCH_LANG")?.Trim().ToLowerInvariant();
		if (env is "de" or "en" or "ja") return env;
		try
		{
			var datei = Path.Combine(Paths.DataDir, "language.txt");
			if (File.Exists(datei))
			{
				var wert = File.ReadAllText(datei).Trim().ToLowerInvariant();
				if (wert is "de" or "en" or "ja") return wert;
			}
		}
		catch { }
		return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
		{
			"de" => "de",
			"ja" => "ja",
			_ => "en",
		};
	}

	/// <summary>
	/// Callers pass all three translations; any language other than de or ja yields English.
	/// </summary>
	public static string T(string de, string en, string ja) => Lang switch
	{
		"de" => de,
		"ja" => ja,
		_ => en,
	};
}

internal static class Paths
{
	/// <summary>
	/// Every path is rooted at the launcher's own folder, so the launcher, server, settings and
	/// data must stay together. Trimming the trailing separator keeps the string that Main hashes
	/// stable.
	/// </summary>
	public static string Package { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
	public static string ServerExe { get; } = Path.Combine(Package, "CertWatch.Server.exe");
	public static string DataDir { get; } = Path.Combine(Package, "data");
	public static string LogFile { get; } = Path.Combine(DataDir, "certwatch.log");
	public static string DbFile { get; } = Path.Combine(DataDir, "certwatch.db");
}

internal static class Ui
{
	/// <summary>
	/// The 2-second timeout bounds each probe, so a hung server cannot stall the polling loops for
	/// long.
	/// </summary>
	private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
	/// <summary>
	/// Computed once, when Ui is first used; a port changed later in appsettings.json is only seen
	/// after a restart.
	/// </summary>
	public static string Url { get; } = $"http://127.0.0.1:{ReadPort()}/";

	private static int ReadPort()
	{
		try
		{
			using var dok = JsonDocument.Parse(File.ReadAllText(Path.Combine(Paths.Package, "appsettings.json")));
			if (dok.RootElement.TryGetProperty("Urls", out var urls))
			{
				var wert = urls.GetString();
				if (wert is not null && int.TryParse(wert.Split(':').LastOrDefault()?.TrimEnd('/'), out var port) && port is > 0 and < 65536)
					return port;
			}
		} catch { }
		return 5210;
	}

	/// <summary>
	/// Any status from 200 to 499 counts as up, because a redirect, 401 or 404 still shows that the
	/// server is answering. Server errors, timeouts and refused connections count as down. The send
	/// is synchronous and blocks the caller.
	/// </summary>
	public static bool IsUp()
	{
		try
		{
			using var anfrage = new HttpRequestMessage(HttpMethod.Get, Url);
			using var antwort = Http.Send(anfrage, HttpCompletionOption.ResponseHeadersRead);
			var code = (int)antwort.StatusCode;
			return code >= 200 && code < 500;
		}
		catch { return false; }
	}

	/// <summary>
	/// Makes 30 attempts, each a 1-second sleep plus a probe of up to 2 seconds; if the UI never
	/// answers, it returns without opening anything.
	/// </summary>
	public static void OpenWhenReady()
	{
		for (var i = 0; i < 30; i++)
		{
			Thread.Sleep(1000);
			if (IsUp()) { OpenDashboard(); return; }
		}
	}

	public static void OpenDashboard()
	{
		// Shell execution hands the URL to the default browser; failures are ignored.
		try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
		catch { }
	}

	public static void OpenLog()
	{
		try
		{
			if (File.Exists(Paths.LogFile))
				Process.Start(new ProcessStartInfo(Paths.LogFile) { UseShellExecute = true });
		} catch { }
	}

	/// <summary>
	/// No owner window, and the box is forced to the foreground, because it can appear while the
	/// process shows no other window.
	/// </summary>
	public static void Error(string text)
		=> Native.MessageBoxW(IntPtr.Zero, text, "BrasaZo CertWatch",
			Native.MB_ICONERROR | Native.MB_SETFOREGROUND);
}

/// <summary>
/// Window messages go to the thread that created the window, so RunMessageLoop must run on the
/// constructing thread. ResetPasswordWork runs on a pool thread, replaces _server and signals the
/// reset to WindowProc through the volatile _resetLaeuft flag.
/// </summary>
internal sealed class Tray : IDisposable
{
	private static readonly Guid TrayGuid = new Guid("6f2d1a54-9c3b-4a1e-8f77-0d5b2c9a41e3");
	/// <summary>
	/// Keeps the delegate alive, so the function pointer registered with the window class is not
	/// garbage-collected while the window exists.
	/// </summary>
	private readonly Native.WndProc _wndProc;
	private readonly IntPtr _hwnd;
	private readonly IntPtr _icon;
	/// <summary>
	/// The shell broadcasts this message when the taskbar is recreated, for example after Explorer
	/// restarts; the icon is then added again.
	/// </summary>
	private readonly uint _taskbarCreated;
	private Process _server;
	private volatile bool _resetLaeuft;
	private bool _disposed;
	/// <summary>
	/// Cleared for good after a failed GUID add, so NewIconData builds every later modify or delete
	/// without the GUID and still addresses the same icon.
	/// </summary>
	private bool _useGuid = true;

	public Tray(Process server)
	{
		_server = server;
		_wndProc = WindowProc;
		_taskbarCreated = Native.RegisterWindowMessageW("TaskbarCreated");
		var instanz = Native.GetModuleHandleW(null);
		// Uses the launcher's own first icon and prefers the small size.
		Native.ExtractIconExW(Environment.ProcessPath ?? "", 0, out var gross, out var klein, 1);
		_icon = klein != IntPtr.Zero ? klein : gross;
		var klasse = new Native.WNDCLASSEXW
		{
			cbSize = Marshal.SizeOf<Native.WNDCLASSEXW>(),
			lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
			hInstance = instanz,
			hIcon = _icon,
			lpszClassName = "AlteRiaCertWatchTray",
		};
		Native.RegisterClassExW(ref klasse);
		_hwnd = Native.CreateWindowExW(0, "AlteRiaCertWatchTray", "BrasaZo CertWatch", 0, 0, 0, 0, 0,
			IntPtr.Zero, IntPtr.Zero, instanz, IntPtr.Zero);
		if (_hwnd == IntPtr.Zero)
			throw new InvalidOperationException($"CreateWindowEx: Win32 {Marshal.GetLastWin32Error()}");
		// The window must exist first: the icon data carries _hwnd, and the Exited handler posts
		// to it.
		AddIcon();
		WatchServer();
	}

	/// <summary>
	/// Exited fires on a pool thread, so the handler only posts WM_SERVER_GONE and the decision is
	/// made on the UI thread. It is armed again for each new server, and a late post from an old
	/// process is discarded in WindowProc.
	/// </summary>
	private void WatchServer()
	{
		_server.EnableRaisingEvents = true;
		_server.Exited += delegate { Native.PostMessageW(_hwnd, Native.WM_SERVER_GONE, IntPtr.Zero, IntPtr.Zero); };
	}

	private void AddIcon()
	{
		// Removes any leftover icon with the same identity first, for example from a crashed
		// launcher or before a taskbar re-add, so NIM_ADD does not fail because the icon already
		// exists.
		var altesSymbol = NewIconData(0);
		Native.Shell_NotifyIconW(Native.NIM_DELETE, ref altesSymbol);
		if (_useGuid && TryAdd(withGuid: true)) return;
		_useGuid = false;
		TryAdd(withGuid: false);
	}

	private bool TryAdd(bool withGuid)
	{
		var flags = Native.NIF_MESSAGE | Native.NIF_ICON | Native.NIF_TIP;
		if (withGuid) flags |= Native.NIF_GUID;
		var data = NewIconData(flags);
		data.uCallbackMessage = Native.WM_TRAYICON;
		data.hIcon = _icon;
		data.szTip = Localizer.T("BrasaZo CertWatch — Überwachung läuft", "BrasaZo CertWatch — monitoring is running", "BrasaZo CertWatch — 監視中");
		return Native.Shell_NotifyIconW(Native.NIM_ADD, ref data);
	}

	private Native.NOTIFYICONDATAW NewIconData(int flags) => new Native.NOTIFYICONDATAW
	{
		cbSize = Marshal.SizeOf<Native.NOTIFYICONDATAW>(),
		hWnd = _hwnd,
		uID = Native.TRAY_ID,
		uFlags = _useGuid ? flags | Native.NIF_GUID : flags,
		guidItem = _useGuid ? TrayGuid : Guid.Empty,
		szTip = "",
		szInfo = "",
		szInfoTitle = "",
	};

	public void SetTooltip(string text)
	{
		var data = NewIconData(Native.NIF_TIP);
		data.szTip = text;
		Native.Shell_NotifyIconW(Native.NIM_MODIFY, ref data);
	}

	public void MarkRunning() => SetTooltip(Localizer.T(
		"BrasaZo CertWatch — Überwachung läuft",
		"BrasaZo CertWatch — monitoring is running",
		"BrasaZo CertWatch — 監視中"));

	public void Notify(string text)
	{
		var data = NewIconData(Native.NIF_INFO);
		data.szInfo = text;
		data.szInfoTitle = "BrasaZo CertWatch";
		data.dwInfoFlags = Native.NIIF_INFO;
		Native.Shell_NotifyIconW(Native.NIM_MODIFY, ref data);
	}

	public int RunMessageLoop()
	{
		int result;
		// GetMessageW returns a positive value for a message, 0 for WM_QUIT and -1 on error. The
		// loop ends on both 0 and -1, and 0 becomes the launcher's exit code either way.
		while ((result = Native.GetMessageW(out var msg, IntPtr.Zero, 0, 0)) > 0)
		{
			Native.TranslateMessage(ref msg);
			Native.DispatchMessageW(ref msg);
		}
		Log.Write(result == 0
			? "Nachrichtenschleife endet: WM_QUIT empfangen"
			: $"Nachrichtenschleife endet: GetMessage-Fehler (Win32 {Marshal.GetLastWin32Error()})");
		return 0;
	}

	private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
	{
		// The TaskbarCreated id is only known at run time, so it cannot be a case label and is
		// tested before the switch.
		if (msg == _taskbarCreated)
		{
			AddIcon();
			return IntPtr.Zero;
		}
		switch (msg)
		{
			case Native.WM_TRAYICON:
				// With the classic callback form used here, the low word of lParam carries the
				// mouse or keyboard event.
				var ereignis = (int)(lParam.ToInt64() & 0xffff);
				if (ereignis == Native.WM_LBUTTONDBLCLK) Ui.OpenDashboard();
				else if (ereignis == Native.WM_CONTEXTMENU || ereignis == Native.WM_RBUTTONUP) ShowMenu();
				return IntPtr.Zero;
			case Native.WM_COMMAND:
				// The low word of wParam is the item id chosen in ShowMenu.
				switch ((int)(wParam.ToInt64() & 0xffff))
				{
					case Native.IDM_OPEN: Ui.OpenDashboard(); break;
					case Native.IDM_LOG: Ui.OpenLog(); break;
					case Native.IDM_RESETPASSWORD: AskResetPassword(); break;
					case Native.IDM_STOP: AskStop(); break;
				}
				return IntPtr.Zero;
			case Native.WM_SERVER_GONE:
				// During a reset the old server is stopped on purpose, so a message already queued
				// for it is dropped.
				if (_resetLaeuft)
				{
					Log.Write("WmServerGone waehrend der Ruecksetzung — gewolltes Anhalten, wird ignoriert");
					return IntPtr.Zero;
				}
				// A message from an earlier server process arriving after a successful restart;
				// the current server still runs.
				if (!_server.HasExited)
				{
					Log.Write("WmServerGone, aber der aktuelle Waechter laeuft — veraltete Meldung, wird ignoriert");
					return IntPtr.Zero;
				}
				Log.Write("WmServerGone: der ueberwachte Waechter ist beendet");
				Notify(Localizer.T(
					"Die Überwachung wurde beendet. Protokoll: data\\certwatch.log",
					"Monitoring has stopped. Log: data\\certwatch.log",
					"監視が停止しました。ログ: data\\certwatch.log"));
				// Blocks the UI thread for 4 seconds so the balloon is seen before the loop ends
				// and Dispose removes the icon.
				Thread.Sleep(4000);
				Native.PostQuitMessage(0);
				return IntPtr.Zero;
			case Native.WM_CLOSE:
			case Native.WM_ENDSESSION:
				// WM_ENDSESSION with wParam zero means the shutdown was cancelled and the session goes on.
				if (msg == Native.WM_ENDSESSION && wParam == IntPtr.Zero) return IntPtr.Zero;
				Log.Write($"Fenster-Nachricht {msg:X} empfangen (WM_CLOSE/WM_ENDSESSION) — Starter endet");
				Native.PostQuitMessage(0);
				return IntPtr.Zero;
		}
		return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
	}

	/// <summary>
	/// SetForegroundWindow before TrackPopupMenuEx and the posted WM_NULL after it are needed for
	/// the popup to close when the user clicks elsewhere. The chosen item arrives later as
	/// WM_COMMAND, and the menu is built anew on each call.
	/// </summary>
	private void ShowMenu()
	{
		var menu = Native.CreatePopupMenu();
		Native.AppendMenuW(menu, 0, Native.IDM_OPEN, Localizer.T("Dashboard öffnen", "Open dashboard", "ダッシュボードを開く"));
		Native.SetMenuDefaultItem(menu, Native.IDM_OPEN, 0);
		Native.AppendMenuW(menu, 0, Native.IDM_LOG, Localizer.T("Protokoll öffnen", "Open log file", "ログを開く"));
		Native.AppendMenuW(menu, 0, Native.IDM_RESETPASSWORD, Localizer.T("Passwort zurücksetzen …", "Reset password …", "パスワードをリセット …"));
		Native.AppendMenuW(menu, Native.MF_SEPARATOR, 0, null);
		Native.AppendMenuW(menu, 0, Native.IDM_STOP, Localizer.T("Überwachung beenden …", "Stop monitoring …", "監視を終了 …"));
		Native.SetForegroundWindow(_hwnd);
		Native.GetCursorPos(out var pos);
		Native.TrackPopupMenuEx(menu, Native.TPM_RIGHTBUTTON | Native.TPM_RIGHTALIGN | Native.TPM_BOTTOMALIGN, pos.x, pos.y, _hwnd, IntPtr.Zero);
		Native.PostMessageW(_hwnd, Native.WM_NULL, IntPtr.Zero, IntPtr.Zero);
		Native.DestroyMenu(menu);
	}

	private void AskResetPassword()
	{
		if (!Native.TaskDialogAsk(_hwnd,
			Localizer.T("Passwort zurücksetzen?", "Reset password?", "パスワードをリセットしますか？"),
			Localizer.T(
				"Der Zugang wird gelöscht. Danach öffnet sich die Oberfläche und Sie legen ein neues Passwort fest. Ihr Bestand — überwachte Adressen, Prüfstände, Mail-Einstellungen, Berichtskette — bleibt unverändert. Der Vorgang steht unlöschbar in der Prüfkette.",
				"Access will be deleted. The interface then opens and you set a new password. Your data — monitored addresses, check results, mail settings, report chain — stays untouched. The action is recorded in the audit chain for good.",
				"アクセス情報を削除します。その後インターフェースが開き、新しいパスワードを設定できます。監視対象・チェック結果・メール設定・レポートチェーンはそのまま残ります。この操作は連鎖記録に消せない形で残ります。"),
			Localizer.T("Passwort zurücksetzen", "Reset password", "パスワードをリセット"),
			Localizer.T("Abbrechen", "Cancel", "キャンセル"))) return;
		Log.Write("Menuepunkt Passwort zuruecksetzen bestaetigt");
		// The reset can take up to a minute, so it runs on a pool thread and the message loop
		// keeps serving the tray meanwhile.
		Task.Run(ResetPasswordWork);
	}

	/// <summary>
	/// Order matters: the flag is set and events are disabled before the stop, so the old server's
	/// exit is not taken for the end of monitoring. The server must also be stopped before the
	/// reset command runs against its data.
	/// </summary>
	private void ResetPasswordWork()
	{
		_resetLaeuft = true;
		_server.EnableRaisingEvents = false;
		SetTooltip(Localizer.T(
			"BrasaZo CertWatch — Passwort wird zurückgesetzt …",
			"BrasaZo CertWatch — resetting password …",
			"BrasaZo CertWatch — パスワードをリセット中 …"));
		Log.Write($"halte Waechter an (PID {_server.Id})");
		ServerControl.Stop(_server);
		Log.Write("Waechter angehalten");
		try
		{
			ServerControl.ResetPassword();
			Log.Write("Zuruecksetzen abgeschlossen");
			// Replaces _server while WindowProc may read it; WatchServer then arms Exited on the
			// new process.
			_server = ServerControl.StartDetached(false);
			Log.Write($"neuer Waechter gestartet (PID {_server.Id})");
			WatchServer();
			Log.Write("Wache auf den neuen Waechter eingerichtet");
			Notify(Localizer.T(
				"Der Zugang wurde zurückgesetzt. Die Oberfläche öffnet sich gleich — bitte legen Sie ein neues Passwort fest.",
				"Access has been reset. The interface opens shortly — please set a new password.",
				"アクセス情報をリセットしました。まもなくインターフェースが開きます。新しいパスワードを設定してください。"));
			Log.Write("Sprechblase gesetzt, warte auf die Oberflaeche");
			_ = Task.Run(delegate
			{
				Ui.OpenWhenReady();
				MarkRunning();
				Log.Write("Oberflaeche antwortet, Symbol steht auf laeuft");
			});
			Log.Write("Ruecksetzung fertig — Starter laeuft weiter");
		} catch (Exception ex)
		{
			Log.Write("Ruecksetzung fehlgeschlagen: " + ex);
			try
			{
				// After a failed reset the server is started again anyway, so monitoring does not
				// stay off; if that fails too, the end of the server is reported below.
				_server = ServerControl.StartDetached(false);
				WatchServer();
				MarkRunning();
			} catch (Exception neustart) { Log.Write("Neustart nach fehlgeschlagener Ruecksetzung fehlgeschlagen: " + neustart); }
			Native.TaskDialogInfo(_hwnd,
				Localizer.T("Zurücksetzen fehlgeschlagen", "Reset failed", "リセットに失敗しました"),
				ex.Message,
				Localizer.T("Schließen", "Close", "閉じる"));
		} finally
		{
			// While _resetLaeuft is still true, a WM_SERVER_GONE queued for the stopped server is
			// handled and dropped during this pause.
			Thread.Sleep(1000);
			_resetLaeuft = false;
			Log.Write("Ruecksetzung abgeschlossen, normale Wache wieder aktiv");
			// A server that is not running now (its restart failed) ends the launcher as a server's end does.
			if (_server.HasExited) Native.PostMessageW(_hwnd, Native.WM_SERVER_GONE, IntPtr.Zero, IntPtr.Zero);
		}
	}

	private void AskStop()
	{
		if (!Native.TaskDialogAsk(_hwnd,
			Localizer.T("Überwachung beenden?", "Stop monitoring?", "監視を終了しますか？"),
			Localizer.T("Danach prüft niemand mehr Ihre Zertifikate — bis Sie BrasaZo CertWatch wieder starten.",
				"After this, nothing checks your certificates anymore — until you start BrasaZo CertWatch again.",
				"終了すると、BrasaZo CertWatch を再起動するまで証明書は誰にもチェックされません。"),
			Localizer.T("Überwachung beenden", "Stop monitoring", "監視を終了"),
			Localizer.T("Weiter überwachen", "Keep watching", "監視を続ける"))) return;
		// Stop can block the UI thread for up to about 10 seconds before the quit is posted.
		ServerControl.Stop(_server);
		Native.PostQuitMessage(0);
	}

	public void Dispose()
	{
		// Idempotent; it removes the icon with the same identity that AddIcon used, then destroys
		// the window.
		if (_disposed) return;
		_disposed = true;
		var data = NewIconData(0);
		Native.Shell_NotifyIconW(Native.NIM_DELETE, ref data);
		if (_hwnd != IntPtr.Zero) Native.DestroyWindow(_hwnd);
	}
}

internal static class ServerControl
{
	/// <summary>
	/// Uses CreateProcessW, so the server receives an inheritable append handle to
	/// data\certwatch.log as its stdout and stderr. Its output then goes straight to the file and
	/// does not depend on the launcher reading a pipe.
	/// </summary>
	public static Process StartDetached(bool firstStart)
	{
		Directory.CreateDirectory(Paths.DataDir);
		// Rotates before the handle is opened, so the new server writes to a fresh file once the
		// old one exceeds the limit.
		RotateLog();
		// The child inherits the launcher's environment. Setting null removes the variable, so on
		// the first start the server may open setup itself. On later starts "1" is passed because
		// the launcher opens the browser.
		Environment.SetEnvironmentVariable("CERTWATCH_NO_BROWSER", firstStart ? null : "1");
		var sicherheit = new Native.SECURITY_ATTRIBUTES
		{
			nLength = Marshal.SizeOf<Native.SECURITY_ATTRIBUTES>(),
			lpSecurityDescriptor = IntPtr.Zero,
			bInheritHandle = true,
		};
		// With append-only access every write lands at the end of the file. Shared delete lets
		// RotateLog rename the file while a server holds it, and OPEN_ALWAYS creates the file when
		// it is missing.
		var protokoll = Native.CreateFileW(Paths.LogFile,
			Native.FILE_APPEND_DATA | Native.SYNCHRONIZE,
			Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE,
			ref sicherheit, Native.OPEN_ALWAYS, Native.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
		if (protokoll == Native.INVALID_HANDLE_VALUE)
			throw new IOException($"data\\certwatch.log: Win32 {Marshal.GetLastWin32Error()}");
		try
		{
			var anzeige = new Native.STARTUPINFOW
			{
				cb = Marshal.SizeOf<Native.STARTUPINFOW>(),
				dwFlags = Native.STARTF_USESTDHANDLES,
				hStdInput = IntPtr.Zero,
				hStdOutput = protokoll,
				hStdError = protokoll,
			};
			// The quotes keep spaces in the folder from splitting the command line; CreateProcessW
			// needs a writable buffer, hence the StringBuilder.
			var befehl = new StringBuilder("\"" + Paths.ServerExe + "\"");
			// Handle inheritance passes the log handle to the child. The new process group makes
			// the server the root of its own group, so the CTRL_BREAK in Stop reaches only that
			// group. CREATE_NO_WINDOW still gives the server a console, which Stop attaches to.
			if (!Native.CreateProcessW(null, befehl, IntPtr.Zero, IntPtr.Zero, true,
				Native.CREATE_NEW_PROCESS_GROUP | Native.CREATE_NO_WINDOW,
				IntPtr.Zero, Paths.Package, ref anzeige, out var prozess))
				throw new IOException($"CreateProcess: Win32 {Marshal.GetLastWin32Error()}");
			Native.CloseHandle(prozess.hThread);
			Native.CloseHandle(prozess.hProcess);
			return Process.GetProcessById(prozess.dwProcessId);
		}
		finally
		{
			// The child holds its own inherited copy of the handle, so the launcher closes its
			// copy in every case.
			Native.CloseHandle(protokoll);
		}
	}

	/// <summary>
	/// Runs the server as a one-shot command and waits up to 60 seconds. A timeout or a nonzero
	/// exit code throws, and ResetPasswordWork answers with a restart and a dialog.
	/// </summary>
	public static void ResetPassword()
	{
		var info = new ProcessStartInfo(Paths.ServerExe, "--reset-password --yes --from-menu")
		{
			WorkingDirectory = Paths.Package,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		using var prozess = Process.Start(info) ?? throw new IOException("CertWatch.Server lässt sich nicht starten.");
		if (!prozess.WaitForExit(60000))
			throw new TimeoutException("Das Zurücksetzen hat zu lange gedauert.");
		if (prozess.ExitCode != 0)
			throw new IOException($"CertWatch.Server --reset-password: Exitcode {prozess.ExitCode}");
	}

	/// <summary>
	/// A process matches only when its session, name and full path all agree. Reading MainModule
	/// can throw for processes the launcher may not inspect; such candidates are skipped and
	/// disposed.
	/// </summary>
	public static Process? FindOwnServerInThisSession()
	{
		var meineSitzung = Process.GetCurrentProcess().SessionId;
		foreach (var kandidat in Process.GetProcessesByName("CertWatch.Server"))
		{
			try
			{
				if (kandidat.SessionId == meineSitzung &&
					kandidat.MainModule?.FileName is { } datei &&
					string.Equals(Path.GetFullPath(datei), Paths.ServerExe, StringComparison.OrdinalIgnoreCase))
					return kandidat;
			}
			catch { }
			kandidat.Dispose();
		}
		return null;
	}

	private static void RotateLog()
	{
		try
		{
			var datei = new FileInfo(Paths.LogFile);
			// Rotates only above 5,000,000 bytes and keeps one older generation, replacing any
			// previous ".1" file.
			if (!datei.Exists || datei.Length <= 5_000_000) return;
			var alt = Paths.LogFile + ".1";
			File.Delete(alt);
			File.Move(Paths.LogFile, alt);
		} catch { }
	}

	/// <summary>
	/// Tries a graceful stop first: the launcher leaves its own console and attaches to the
	/// server's. It ignores Ctrl events itself, so the break does not end the launcher, then sends
	/// CTRL_BREAK to the server's group and waits 10 seconds. A server still running afterwards is
	/// killed with its whole process tree.
	/// </summary>
	public static void Stop(Process server)
	{
		if (server.HasExited) return;
		try
		{
			Native.FreeConsole();
			if (Native.AttachConsole(server.Id))
			{
				Native.SetConsoleCtrlHandler(IntPtr.Zero, true);
				Native.GenerateConsoleCtrlEvent(Native.CTRL_BREAK_EVENT, server.Id);
				Native.FreeConsole();
				server.WaitForExit(10000);
			}
		} catch { }
		try { if (!server.HasExited) server.Kill(entireProcessTree: true); } catch { }
	}
}
