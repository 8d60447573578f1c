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
			var c = new Case();
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			// The Apps entry's quiet uninstall command, as mono runs it.
			var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(c.Dir, "RingfallSetup.exe") + "\" /uninstall /quiet \"/log=" + c.Log + "\" \"/links=" + c.Links + "\" /regname=" + c.Name) { UseShellExecute = false });
			Assert.True(p.WaitForExit(30000));
			Assert.Equal(0, p.ExitCode);
			Assert.True(Env.Wait(() => !Directory.Exists(c.Dir) && c.Logged.EndsWith("DONE exit=0\r\n"), 30));
			string copy = Path.Combine(Path.GetTempPath(), "Ringfall Setup");
			Assert.Contains("handed over to " + copy, c.Logged);
			Assert.Contains("/dir=" + c.Dir + " /relocated", c.Logged);
			Assert.Contains("removed " + c.Dir, c.Logged);
			Assert.False(File.Exists(c.StartLink));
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
