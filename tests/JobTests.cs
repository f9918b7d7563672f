/*
 * Starts the launcher from a fresh Package folder as a user would, drives it by typing lines on
 * its standard input, and checks the tray, browser, message box and dialog lines that appear on
 * its standard output. WaitFor blocks until a line appears and returns that line's index, so the
 * order of events can be compared. StartRunning waits for the English tooltip that marks running
 * monitoring. Tests that start a server end it through KillServers or through the launcher, and
 * Package.Dispose cleans up whatever runs.
 */
namespace BrasaZo.CertWatch.Launcher;

/// <summary>One test for each job of the launcher, started from a package folder as a user starts it.</summary>
public class JobTests
{
	/// <summary>
	/// The English text, since Start passes the language "en" unless told otherwise.
	/// </summary>
	private const string Running = "tray: tooltip: BrasaZo CertWatch — monitoring is running";

	private static Run StartRunning(Package paket)
	{
		var lauf = paket.Start();
		lauf.WaitFor(Running);
		return lauf;
	}

	[Fact]
	public void StartsMonitoringFirstAndLaterWithRotatedLog()
	{
		using var paket = new Package();
		var erster = paket.Start();
		// The tooltip index must be lower, so the tray icon shows "starting" before the setup
		// message.
		Assert.True(erster.WaitFor("tray: tooltip: BrasaZo CertWatch — starting …")
			< erster.WaitFor("BrasaZo CertWatch is starting. Setup opens in your browser"));
		erster.WaitFor(Running);
		Assert.Contains("server started", File.ReadAllText(paket.Data("certwatch.log")));
		Assert.True(File.Exists(paket.Data("certwatch.db")));
		erster.Type("close");
		Assert.Equal(0, erster.ExitCode());
		// After close the launcher has ended; the servers of this folder are killed so that the
		// next start begins a new one.
		paket.KillServers();
		// 5,000,001 bytes is one past the limit, so the next start moves the log to
		// certwatch.log.1 and the new log starts with "server started".
		File.WriteAllBytes(paket.Data("certwatch.log"), new byte[5_000_001]);
		var spaeter = paket.Start();
		spaeter.WaitFor("BrasaZo CertWatch is starting. The dashboard opens in your browser");
		spaeter.WaitFor($"browser: {paket.Url} (200)");
		Assert.Equal(5_000_001, new FileInfo(paket.Data("certwatch.log.1")).Length);
		Assert.StartsWith("server started", File.ReadAllText(paket.Data("certwatch.log")));
		Assert.Contains("Starter beginnt", File.ReadAllText(paket.Data("certwatch-starter.log")));
	}

	[Fact]
	public void SecondLauncherOpensDashboardAndAnotherFolderRunsBesideIt()
	{
		using var paket = new Package();
		StartRunning(paket);
		var zweiter = paket.Start();
		Assert.Equal(0, zweiter.ExitCode());
		// The second launcher opens the dashboard once and adds no tray icon, while a second
		// folder still gets its own icon.
		Assert.Equal(1, zweiter.Count($"browser: {paket.Url} (200)"));
		Assert.Equal(0, zweiter.Count("tray:"));
		using var anderes = new Package();
		StartRunning(anderes);
	}

	[Fact]
	public void AttachesToServerLeftRunning()
	{
		using var paket = new Package();
		// Killing the launcher leaves its server running, which the next start must attach to.
		StartRunning(paket).Kill();
		var lauf = paket.Start();
		lauf.WaitFor("Monitoring is already running");
		lauf.WaitFor($"browser: {paket.Url} (200)");
		paket.KillServers();
		lauf.WaitFor("Monitoring has stopped");
		Assert.Equal(0, lauf.ExitCode());
	}

	[Fact]
	public void RefusesToRunWithoutServer()
	{
		using var paket = new Package(withServer: false);
		var lauf = paket.Start();
		lauf.WaitFor("message box \"BrasaZo CertWatch\": CertWatch.Server.exe was not found");
		Assert.Equal(1, lauf.ExitCode());
		// A file that is not a program makes CreateProcess fail; both cases end with exit code 1.
		File.WriteAllText(paket.ServerExe, "no program");
		lauf = paket.Start();
		lauf.WaitFor("message box \"BrasaZo CertWatch\": The watchdog could not be started: CreateProcess");
		Assert.Equal(1, lauf.ExitCode());
	}

	[Fact]
	public void OpensDashboardFromTray()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		lauf.Type("dblclick");
		lauf.WaitFor($"browser: {paket.Url} (200)");
		lauf.Menu(1);
		lauf.WaitFor($"browser: {paket.Url} (200)", 2);
	}

	[Fact]
	public void OpensLogFromTray()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		lauf.Menu(2);
		lauf.WaitFor($"opens: {paket.Data("certwatch.log")}");
	}

	[Fact]
	public void ResetsPasswordAndRestartsServerAfterFailedReset()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		// Button 2 declines, so the single "resetting password" line comes from the confirmed
		// second choice.
		lauf.Menu(3, 2);
		lauf.Menu(3, 1);
		lauf.WaitFor("Access has been reset");
		lauf.WaitFor($"browser: {paket.Url} (200)");
		Assert.Equal(1, lauf.Count("resetting password"));
		Assert.Contains("password reset at", File.ReadAllText(paket.Data("certwatch.db")));
		// Without the database the reset exits with 1; afterwards the dashboard must still answer
		// 200, so the server is running again.
		File.Delete(paket.Data("certwatch.db"));
		lauf.Menu(3, 1);
		lauf.WaitFor("dialog \"BrasaZo CertWatch\": Reset failed — CertWatch.Server --reset-password: Exitcode 1");
		lauf.Type("dblclick");
		lauf.WaitFor($"browser: {paket.Url} (200)", 2);
		lauf.Type("close");
		Assert.Equal(0, lauf.ExitCode());
	}

	[Fact]
	public void StopsMonitoringFromTray()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		lauf.Menu(4, 2);
		lauf.Menu(4, 1);
		lauf.WaitFor("tray: icon removed");
		Assert.Equal(0, lauf.ExitCode());
		Assert.Contains("SIGINT received", File.ReadAllText(paket.Data("certwatch.log")));
	}

	[Fact]
	public void EndsWhenServerEnds()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		paket.KillServers();
		lauf.WaitFor("tray: balloon \"BrasaZo CertWatch\": Monitoring has stopped. Log: data\\certwatch.log");
		lauf.WaitFor("tray: icon removed");
		Assert.Equal(0, lauf.ExitCode());
	}

	[Fact]
	public void AddsIconAgainForExplorerAndEndsWithSession()
	{
		using var paket = new Package();
		var lauf = StartRunning(paket);
		lauf.Type("taskbar");
		lauf.WaitFor("tray: icon added", 2);
		lauf.Type("endsession");
		Assert.Equal(0, lauf.ExitCode());
	}

	[Fact]
	public void SpeaksLanguageOfLanguageFileAndNoticesItsChange()
	{
		using var paket = new Package();
		Directory.CreateDirectory(Path.GetDirectoryName(paket.Data("language.txt"))!);
		File.WriteAllText(paket.Data("language.txt"), "de");
		var lauf = paket.Start(lang: null);
		lauf.WaitFor("Die Einrichtung öffnet sich gleich im Browser");
		lauf.WaitFor("tray: tooltip: BrasaZo CertWatch — Überwachung läuft");
		File.WriteAllText(paket.Data("language.txt"), "ja");
		// Gives the launcher time to notice the changed file before the icon is added again.
		Thread.Sleep(5500);
		lauf.Type("taskbar");
		lauf.WaitFor("tray: icon added, tooltip: BrasaZo CertWatch — 監視中");
	}
}
