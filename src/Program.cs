/*
 * Starts every run. It parses the switches and publishes them through Core.O. If the executable
 * sits inside the install folder, it hands off to a temp copy and exits. Otherwise it takes a
 * per-session named mutex and runs either the silent path or the setup window. The exit code is 0
 * after a hand-off, 3 when another instance holds the mutex, and otherwise whatever RunQuiet or
 * the form reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace RingfallSetup {
	// === Entry point ==========================================================

	static class Program {
		public const string SetupVersion = "1.0";

		[System.STAThread]
		static int Main(string[] args) {
			// .NET Framework doesn't always turn TLS 1.2 on by itself, so Setup asks for it.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			Options o = Options.Parse(args);
			Core.O = o;
			Core.Log("start " + string.Join(" ", args));

			// Setup can't overwrite the .exe it's running from, so it copies itself out and asks that copy to finish.
			string me = Path.GetFullPath(Application.ExecutablePath);
			// /relocated keeps the copy from relocating itself again.
			if (!o.Relocated && Core.IsInside(me, o.Dir)) {
				string copy = Path.Combine(Core.TempFolder(), "RingfallSetup.exe");
				try { File.Copy(me, copy, true); }
				catch (IOException) { // two Setup windows at once: keep both running, each on its own copy
					// The second name adds the first 8 hex digits of a new GUID, for example
					// RingfallSetup-1a2b3c4d.exe.
					copy = Path.Combine(Core.TempFolder(), "RingfallSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
					File.Copy(me, copy, true);
				}
				var forward = new List<string>();
				// Any /dir= is replaced with the resolved full path, so the temp copy doesn't pick
				// a folder from its own location.
				foreach (string a in args) if (!a.ToLowerInvariant().StartsWith("/dir=")) forward.Add(a);
				forward.Add("/dir=" + o.Dir);
				forward.Add("/relocated");
				var line = new System.Text.StringBuilder();
				foreach (string a in forward) line.Append(line.Length > 0 ? " " : "").Append(Quote(a));
				// The parent doesn't wait for the copy and returns 0 at once.
				Process.Start(new ProcessStartInfo(copy, line.ToString()) { UseShellExecute = false });
				Core.Log("handed over to " + copy);
				return 0;
			}

			bool named = o.RegName != "Ringfall";
			// Each RegName gets its own mutex, so differently named installs don't block each
			// other.
			using (var once = new Mutex(false, "Local\\RingfallSetup" + (named ? "-" + o.RegName : ""))) {
				bool acquired;
				try { acquired = once.WaitOne(8000); } // wait out a silent run from Game Update
				catch (AbandonedMutexException) { acquired = true; }
				if (!acquired) {
					if (!o.Quiet) MessageBox.Show("Ringfall Setup is already running.", "Ringfall Setup");
					Core.Log("DONE exit=3 (already running)");
					return 3;
				}
				int code;
				if (o.Quiet) {
					code = Core.RunQuiet(); // mutex held on this same thread
				} else {
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
					var form = new SetupForm(o);
					Application.Run(form);
					code = form.ExitCode;
				}
				// Released on the thread that acquired it, which is why RunQuiet runs on this
				// thread too.
				once.ReleaseMutex();
				Core.Log("DONE exit=" + code);
				return code;
			}
		}

		static string Quote(string a) {
			// Arguments that contain a space, tab or quote, or are empty, are wrapped in quotes,
			// with inner quotes written as \" and the backslashes before a quote or the closing
			// quote doubled. For example, /dir=C:\My Games\Ringfall becomes
			// "/dir=C:\My Games\Ringfall", and /links=D:\My Links\ becomes "/links=D:\My Links\\".
			return a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
				? a : "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"\\+$", "$0$0") + "\"";
		}
	}
}
