/*
 * Checks single rules of the launcher by calling its private static methods through reflection
 * inside the test process, with the package and data folders this process uses. Each test restores
 * the files, the environment variable and the culture it changes in finally. Parallel runs are
 * turned off for the whole assembly because these tests share those files and that process state,
 * and KillServers in the job tests ends processes by name.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaZo.CertWatch.Launcher;

/// <summary>The rules that the jobs rest on: port, "answers", log rotation, order of languages.</summary>
public class RuleTests
{
	/// <summary>
	/// Finds only non-public static methods and calls them without arguments; a missing name throws
	/// at the null-forgiving operator.
	/// </summary>
	private static object? Call(Type typ, string name)
		=> typ.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

	[Theory]
	[InlineData("{\"Urls\": \"http://localhost:5399/\"}", 5399)]
	[InlineData("{\"Urls\": \"http://localhost\"}", 5210)]
	[InlineData(null, 5210)]
	public void PortComesFromUrls(string? settings, int port)
	{
		var datei = Path.Combine(Paths.Package, "appsettings.json");
		if (settings is not null) File.WriteAllText(datei, settings);
		try { Assert.Equal(port, (int)Call(typeof(Ui), "ReadPort")!); }
		finally { File.Delete(datei); }
	}

	[Theory]
	[InlineData(404, 0)]
	[InlineData(500, 1)]
	public void DashboardAnswersWithStatusBelow500(int status, int exitCode)
	{
		using var dashboard = new TcpListener(IPAddress.Loopback, 0);
		dashboard.Start();
		_ = Task.Run(async () =>
		{
			while (true)
			{
				using var verbindung = await dashboard.AcceptTcpClientAsync();
				var strom = verbindung.GetStream();
				// Reads the request once before answering, so each connection gets exactly one
				// response.
				_ = await strom.ReadAsync(new byte[4096]);
				await strom.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
			}
		});
		using var paket = new Package(withServer: false, port: ((IPEndPoint)dashboard.LocalEndpoint).Port);
		var lauf = paket.Start();
		Assert.Equal(exitCode, lauf.ExitCode());
		Assert.Equal(1 - exitCode, lauf.Count($"browser: {paket.Url} ({status})"));
	}

	[Fact]
	public void LogRotatesOnlyAbove5000000Bytes()
	{
		Directory.CreateDirectory(Paths.DataDir);
		var alt = Paths.LogFile + ".1";
		try
		{
			File.WriteAllText(alt, "older");
			File.WriteAllBytes(Paths.LogFile, new byte[5_000_000]);
			// At exactly 5,000,000 bytes nothing rotates and certwatch.log.1 keeps "older"; one
			// more byte makes 5,000,001, and the log then replaces certwatch.log.1.
			Call(typeof(ServerControl), "RotateLog");
			Assert.Equal("older", File.ReadAllText(alt));
			File.AppendAllText(Paths.LogFile, "x");
			Call(typeof(ServerControl), "RotateLog");
			Assert.False(File.Exists(Paths.LogFile));
			Assert.Equal(5_000_001, new FileInfo(alt).Length);
		}
		finally { File.Delete(alt); File.Delete(Paths.LogFile); }
	}

	[Fact]
	public void LanguageComesFromVariableThenFileThenCulture()
	{
		Directory.CreateDirectory(Paths.DataDir);
		var datei = Path.Combine(Paths.DataDir, "language.txt");
		var kultur = CultureInfo.CurrentUICulture;
		try
		{
			File.WriteAllText(datei, "de");
			Environment.SetEnvironmentVariable("CERTWATCH_LANG", "ja");
			// The variable wins over the file; "fr" is passed over at every level, first for the
			// file's "de", then for the culture's "ja", and last for "en".
			Assert.Equal("ja", Call(typeof(Localizer), "Resolve"));
			Environment.SetEnvironmentVariable("CERTWATCH_LANG", "fr");
			Assert.Equal("de", Call(typeof(Localizer), "Resolve"));
			File.WriteAllText(datei, "fr");
			CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
			Assert.Equal("ja", Call(typeof(Localizer), "Resolve"));
			CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
			Assert.Equal("en", Call(typeof(Localizer), "Resolve"));
		}
		finally
		{
			Environment.SetEnvironmentVariable("CERTWATCH_LANG", null);
			CultureInfo.CurrentUICulture = kultur;
			File.Delete(datei);
		}
	}
}
