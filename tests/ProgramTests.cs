/*
 * Program's hand-off out of the install folder and its one-Setup-at-a-time rule.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RingfallSetup.Tests {
	public class ProgramTests {
		[Fact]
		public void TheInstalledCopyHandsOverToATempCopyThatRemovesTheInstall() {
			// Installs, then runs the Apps entry's quiet uninstall command as mono runs it. A links
			// value is written as the shell parses it: "\\" before the closing quote is one backslash.
			bool InstallsAndRemovesFromTheInstalledCopy(Case k, string links) {
				Assert.Equal(0, k.Run("/quiet", "/agree"));
				var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(k.Dir, "RingfallSetup.exe") + "\" /uninstall /quiet \"/log=" + k.Log + "\" \"/links=" + links + "\" /regname=" + k.Name) { UseShellExecute = false });
				Assert.True(p.WaitForExit(30000));
				Assert.Equal(0, p.ExitCode);
				return Env.Wait(() => !Directory.Exists(k.Dir) && k.Logged.EndsWith("DONE exit=0\r\n"), 30);
			}
			var c = new Case();
			Assert.True(InstallsAndRemovesFromTheInstalledCopy(c, c.Links));
			string copy = Path.Combine(Path.GetTempPath(), "Ringfall Setup");
			Assert.Contains("handed over to " + copy, c.Logged);
			Assert.Contains("/dir=" + c.Dir + " /relocated", c.Logged);
			Assert.Contains("removed " + c.Dir, c.Logged);
			Assert.False(File.Exists(c.StartLink));

			// A forwarded value with a space that ends in a backslash keeps its backslash, and
			// the /dir= and /relocated after it stay apart.
			var d = new Case();
			Assert.True(InstallsAndRemovesFromTheInstalledCopy(d, d.Links + " x\\\\"));
			Assert.Contains("/links=" + d.Links + " x\\ /regname=" + d.Name + " /dir=" + d.Dir + " /relocated", d.Logged);
		}

		[Fact]
		public void ASecondSetupForTheSameInstallExitsWithThree() {
			var c = new Case();
			var held = new ManualResetEvent(false);
			var done = new ManualResetEvent(false);
			new Thread(() => {
				using (var m = new Mutex(true, "Local\\RingfallSetup-" + c.Name)) { held.Set(); done.WaitOne(); m.ReleaseMutex(); }
			}).Start();
			held.WaitOne();
			try {
				Assert.Equal(3, c.Run("/uninstall", "/quiet"));
				Assert.Contains("DONE exit=3 (already running)", c.Logged);
				// Another name isn't blocked: it runs, and finds nothing to remove.
				Assert.Equal(1, Env.Main("/uninstall", "/quiet", "/dir=" + c.Dir, "/regname=Other" + c.Name));
			} finally { done.Set(); }
		}
	}
}
