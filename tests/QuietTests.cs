/*
 * The silent runs (/quiet) through Program's entry point: install, update, uninstall, and the
 * refusals and failures they rest on.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace RingfallSetup.Tests {
	/// <summary>
	/// Each case calls Program's real entry point in this process. Env turns off parallel runs, so
	/// WithNewer's change of the shared server's release can't leak into another case.
	/// </summary>
	public class QuietTests {
		/// <summary>
		/// The per-user Apps key in HKCU. Each Case's /regname becomes the subkey, so cases don't
		/// see each other's entries.
		/// </summary>
		const string Apps = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

		[Fact]
		public void InstallPutsTheGameShortcutsAndAppsEntryInPlace() {
			var c = new Case();
			// Quiet installs need /agree; without it the run is refused with exit code 1, as the
			// refusal case shows.
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			Assert.True(File.Exists(Path.Combine(c.Dir, "Ringfall.exe")));
			Assert.True(File.Exists(Path.Combine(c.Dir, "RingfallSetup.exe")));
			Assert.StartsWith("Ringfall 1.0.0", File.ReadAllText(Path.Combine(c.Dir, Core.Marker)));
			Assert.True(Core.LinkPointsInto(c.StartLink, c.Dir));
			Assert.True(Core.LinkPointsInto(c.DeskLink, c.Dir));
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Apps + c.Name)) {
				Assert.Equal(c.Dir, k.GetValue("InstallLocation"));
				Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
				// The path is quoted so a folder with spaces stays one argument, followed by the
				// /uninstall switch.
				Assert.Equal("\"" + Path.Combine(c.Dir, "RingfallSetup.exe") + "\" /uninstall", k.GetValue("UninstallString"));
			}
			Assert.EndsWith("DONE exit=0\r\n", c.Logged);
			Assert.False(File.Exists(c.Started));
		}

		[Fact]
		public void UpdateInstallsTheNewerVersionAndStartsTheGameUnlessNoLaunch() {
			var c = new Case();
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			Env.WithNewer("1.1.0", () => {
				// /nolaunch installs 1.1.0 but doesn't start the game. The three-second wait that
				// follows is expected to time out.
				Assert.Equal(0, c.Run("/update", "/quiet", "/nolaunch"));
				Assert.StartsWith("Ringfall 1.1.0", File.ReadAllText(Path.Combine(c.Dir, Core.Marker)));
				Assert.False(Env.Wait(() => File.Exists(c.Started), 3));
				// Now 1.1.0 is already installed, so nothing is downloaded, yet the game is still
				// started.
				Assert.Equal(0, c.Run("/update", "/quiet"));
				Assert.True(Env.Wait(() => File.Exists(c.Started), 20));
				// The pause gives a second launch time to show up; a single line means the game
				// started exactly once.
				System.Threading.Thread.Sleep(1000);
				Assert.Single(File.ReadAllLines(c.Started));
			});
		}

		[Fact]
		public void UninstallRemovesFolderShortcutsAppsEntryAndAgreement() {
			var c = new Case();
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			Assert.Equal(0, c.Run("/uninstall", "/quiet"));
			Assert.False(Directory.Exists(c.Dir));
			Assert.False(File.Exists(c.StartLink));
			Assert.False(File.Exists(c.DeskLink));
			Assert.Null(Registry.CurrentUser.OpenSubKey(Apps + c.Name));
			// The agreement lives under Software\<regname>, and uninstall deletes that key too.
			Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\" + c.Name));
			// Nothing is installed there any more.
			Assert.Equal(1, c.Run("/uninstall", "/quiet"));
		}

		[Fact]
		public void UninstallLeavesShortcutsThatPointIntoAnotherInstall() {
			var a = new Case();
			var b = new Case();
			Assert.Equal(0, a.Run("/quiet", "/agree"));
			// b writes its shortcuts over a's.
			Assert.Equal(0, Env.Main("/quiet", "/agree", "/source=" + Env.Source, "/dir=" + b.Dir, "/links=" + a.Links, "/regname=" + b.Name));
			// Each shortcut in a's link folder now points into b.Dir, so a's uninstall must leave
			// it in place.
			Assert.Equal(0, a.Run("/uninstall", "/quiet"));
			Assert.True(Core.LinkPointsInto(a.StartLink, b.Dir));
			Assert.True(Core.LinkPointsInto(a.DeskLink, b.Dir));
		}

		[Fact]
		public void RefusesWithoutAgreementAndIntoAFolderWithOtherFiles() {
			var c = new Case();
			Assert.Equal(1, c.Run("/quiet"));
			Assert.Contains("Agree to the Terms of Service", c.Logged);
			Assert.False(Directory.Exists(c.Dir));

			Directory.CreateDirectory(c.Dir);
			File.WriteAllText(Path.Combine(c.Dir, "notes.txt"), "mine");
			// The folder holds a file Setup didn't put there, so the install is refused and
			// notes.txt stays the only entry.
			Assert.Equal(1, c.Run("/quiet", "/agree"));
			Assert.Contains("That folder has other files in it", c.Logged);
			Assert.Single(Directory.GetFileSystemEntries(c.Dir));
		}

		[Fact]
		public void FailsOnADamagedDownloadOrAnUnreachableServer() {
			var c = new Case();
			string damaged = Path.Combine(Env.Root, "rel", "damaged");
			Directory.CreateDirectory(damaged);
			string json = File.ReadAllText(Path.Combine(Env.Root, "rel", "latest.json"));
			File.Copy(Path.Combine(Env.Root, "rel", "Ringfall-1.0.0.zip"), Path.Combine(damaged, "Ringfall-1.0.0.zip"), true);
			// The 64-hex-digit run in latest.json is the zip's SHA-256. Swapping it for another
			// value makes the hash check fail on an otherwise good download.
			File.WriteAllText(Path.Combine(damaged, "latest.json"), System.Text.RegularExpressions.Regex.Replace(json, "[0-9a-f]{64}", new string('0', 64)));
			Assert.Equal(1, c.Run("/quiet", "/agree", "/source=" + Env.Source + "damaged/"));
			Assert.Contains("The download came out damaged", c.Logged);
			Assert.False(Directory.Exists(c.Dir));

			Assert.Equal(1, c.Run("/quiet", "/agree", "/source=http://127.0.0.1:1/"));
			Assert.Contains(Core.Offline, c.Logged);
			Assert.False(Directory.Exists(c.Dir));

			// A download without the game fails after it is unpacked into .new; trying again into
			// the same folder then installs.
			string nogame = Path.Combine(Env.Root, "rel", "nogame"), zip = Path.Combine(nogame, "Ringfall-1.0.0.zip");
			Directory.CreateDirectory(nogame);
			File.Copy(Path.Combine(Env.Root, "rel", "Ringfall-1.0.0.zip"), zip, true);
			// Dropping the game's exe from the archive changes its bytes, so the hash and size are
			// recomputed next.
			using (var z = new ZipArchive(File.Open(zip, FileMode.Open), ZipArchiveMode.Update)) z.GetEntry("Ringfall/Ringfall.exe").Delete();
			byte[] data = File.ReadAllBytes(zip);
			string sha = System.BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			// With the hash and size made to match, the download passes its checks and only fails
			// later, at the missing game.
			File.WriteAllText(Path.Combine(nogame, "latest.json"), Regex.Replace(Regex.Replace(json, "[0-9a-f]{64}", sha), "\"size\": [0-9]+", "\"size\": " + data.Length));
			Assert.Equal(1, c.Run("/quiet", "/agree", "/source=" + Env.Source + "nogame/"));
			Assert.Contains("The download didn't have the game in it", c.Logged);
			// Without /source the good release is used again, and it installs over what the failed
			// run left behind.
			Assert.Equal(0, c.Run("/quiet", "/agree"));
		}
	}
}
