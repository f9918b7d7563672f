using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrasaZo.CertWatch.Launcher;

/// <summary>
/// A package folder of its own: the built launcher, the stand-ins of stubs/ and an appsettings.json
/// with a port of 127.0.0.1.
/// </summary>
internal sealed class Package : IDisposable
{
	private readonly List<Run> _laeufe = new();
	public string Dir { get; } = Directory.CreateTempSubdirectory("certwatch-").FullName;
	public string Url { get; }
	public string ServerExe => Path.Combine(Dir, "CertWatch.Server.exe");

	public Package(bool withServer = true, int port = 0)
	{
		foreach (var name in new[] { "CertWatch", "CertWatch.dll", "CertWatch.runtimeconfig.json" })
			File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Dir, name));
		// The four DLL names stay links to one library, so that they share its state.
		foreach (var datei in new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "stubs")).GetFiles())
			if (datei.LinkTarget is { } ziel) File.CreateSymbolicLink(Path.Combine(Dir, datei.Name), ziel);
			else datei.CopyTo(Path.Combine(Dir, datei.Name));
		if (!withServer) File.Delete(ServerExe);
		if (port == 0)
		{
			using var frei = new TcpListener(IPAddress.Loopback, 0);
			frei.Start();
			port = ((IPEndPoint)frei.LocalEndpoint).Port;
		}
		Url = $"http://127.0.0.1:{port}/";
		File.WriteAllText(Path.Combine(Dir, "appsettings.json"), $"{{\"Urls\": \"http://127.0.0.1:{port}\"}}");
	}

	public string Data(string name) => Path.Combine(Dir, "data", name);

	/// <summary>Starts the launcher from this folder, with stubs/bin first on PATH.</summary>
	public Run Start(string? lang = "en")
	{
		var lauf = new Run(Dir, lang);
		_laeufe.Add(lauf);
		return lauf;
	}

	public void KillServers()
	{
		foreach (var server in Process.GetProcessesByName("CertWatch.Server"))
			try { if (server.MainModule?.FileName == ServerExe) server.Kill(); } catch { }
	}

	public void Dispose()
	{
		_laeufe.ForEach(lauf => lauf.Kill());
		KillServers();
		Directory.Delete(Dir, true);
	}
}

/// <summary>One launcher process: its lines on standard output, and lines typed on its input.</summary>
internal sealed class Run
{
	private readonly Process _prozess;
	private readonly List<string> _zeilen = new();
	private bool _ende;

	public Run(string dir, string? lang)
	{
		var info = new ProcessStartInfo(Path.Combine(dir, "CertWatch"))
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		var stubs = AppContext.BaseDirectory;
		while (!Directory.Exists(Path.Combine(stubs, "stubs", "bin"))) stubs = Path.GetDirectoryName(stubs)!;
		info.Environment["PATH"] = Path.Combine(stubs, "stubs", "bin") + ":" + info.Environment["PATH"];
		info.Environment["CERTWATCH_LANG"] = lang;
		_prozess = new Process { StartInfo = info };
		_prozess.OutputDataReceived += (_, e) =>
		{
			lock (_zeilen)
			{
				if (e.Data is null) _ende = true;
				else _zeilen.Add(e.Data);
				Monitor.PulseAll(_zeilen);
			}
		};
		_prozess.Start();
		_prozess.BeginOutputReadLine();
	}

	public int Count(string text)
	{
		lock (_zeilen) return _zeilen.Count(zeile => zeile.Contains(text));
	}

	/// <summary>Waits for the count-th line that contains the text; returns its index.</summary>
	public int WaitFor(string text, int count = 1)
	{
		var bis = DateTime.UtcNow.AddSeconds(30);
		lock (_zeilen)
			while (true)
			{
				var treffer = _zeilen.Select((zeile, index) => (zeile, index)).Where(t => t.zeile.Contains(text)).ToList();
				if (treffer.Count >= count) return treffer[count - 1].index;
				if (_ende || DateTime.UtcNow > bis)
					throw new Xunit.Sdk.XunitException($"no line {count} with \"{text}\" in:\n" + string.Join("\n", _zeilen));
				Monitor.Wait(_zeilen, 200);
			}
	}

	public void Type(string zeile) => _prozess.StandardInput.WriteLine(zeile);

	/// <summary>Right-click, the menu item, and where it opens a dialog, the dialog's button.</summary>
	public void Menu(int item, int? button = null)
	{
		var menues = Count("menu:");
		var dialoge = Count("dialog ");
		Type("rclick");
		WaitFor("menu:", menues + 1);
		Type($"{item}");
		if (button is null) return;
		WaitFor("dialog ", dialoge + 1);
		Type($"{button}");
	}

	public int ExitCode()
	{
		Assert.True(_prozess.WaitForExit(30000), "the launcher has not ended");
		_prozess.WaitForExit();
		return _prozess.ExitCode;
	}

	public void Kill()
	{
		try { _prozess.Kill(); _prozess.WaitForExit(); } catch { }
	}
}
