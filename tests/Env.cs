/*
 * What the tests share: the download server stand-in (stubs/release.py) serving a release folder
 * on a free port of 127.0.0.1, a fresh folder and registry name for each case, and Program's own
 * entry point, run in this process as the built exe would run it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using RingfallSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RingfallSetup.Tests {
	static class Env {
		public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "ringfall-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		public static readonly string Source;

		static Env() {
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			Process server = Python(Path.Combine(Root, "rel"), "1.0.0", port.ToString());
			AppDomain.CurrentDomain.ProcessExit += delegate { try { server.Kill(); } catch (Exception) { } };
			Source = "http://127.0.0.1:" + port + "/";
			Wait(() => { try { new WebClient().DownloadString(Source + "latest.json"); return true; } catch (WebException) { return false; } }, 20);
		}

		static Process Python(params string[] args) {
			return Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "release.py") + "\" \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false });
		}

		static void Release(string version) { Python(Path.Combine(Root, "rel"), version).WaitForExit(); }

		/// <summary>Runs the test with the server moved to a newer version, and moves it back after.</summary>
		public static void WithNewer(string version, Action test) {
			Release(version);
			try { test(); } finally { Release("1.0.0"); }
		}

		public static bool Wait(Func<bool> done, int seconds) {
			for (var t = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
				if (t.Elapsed.TotalSeconds > seconds) return false;
			return true;
		}

		public static int Main(params string[] args) {
			MethodInfo main = typeof(Core).Assembly.EntryPoint;
			return (int)main.Invoke(null, new object[] { args });
		}
	}

	/// <summary>One install: its folder, shortcut folder, log and Apps entry name, all new.</summary>
	sealed class Case {
		public readonly string Name = "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
		public readonly string Dir, Links, Log;

		public Case() {
			Dir = Path.Combine(Env.Root, Name, "Ringfall");
			Links = Path.Combine(Env.Root, Name, "links");
			Log = Path.Combine(Env.Root, Name, "log.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(Dir));
		}

		public string[] Args(params string[] more) {
			var a = new System.Collections.Generic.List<string> { "/source=" + Env.Source, "/dir=" + Dir, "/links=" + Links, "/log=" + Log, "/regname=" + Name };
			a.AddRange(more);
			return a.ToArray();
		}

		public int Run(params string[] more) { return Env.Main(Args(more)); }
		public string StartLink { get { return Path.Combine(Links, "Start Menu", "Ringfall.lnk"); } }
		public string DeskLink { get { return Path.Combine(Links, "Desktop", "Ringfall.lnk"); } }
		public string Logged { get { return File.Exists(Log) ? File.ReadAllText(Log) : ""; } }
		public string Started { get { return Path.Combine(Dir, "ringfall-started.txt"); } }
	}
}
