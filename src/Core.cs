/*
 * Does the work behind every mode. It reads latest.json from the configured source, validates each
 * field, and streams the named zip to a .part file while hashing it. The file is renamed into
 * place only after both the size and the SHA-256 match. Install unpacks into a .new folder inside
 * the install folder, clears everything else, moves the staged files up and writes the marker
 * last. Integrate then writes shortcuts and the per-user Apps entry. Settings come from the shared
 * static O, and RunQuiet chains the steps in order for windowless runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RingfallSetup {
	/// <summary>One sentence either way: version or download failed.</summary>
	sealed class SetupException : Exception { public SetupException(string message): base(message) {} }

	/// <summary>What the server says is the newest build, out of latest.json.</summary>
	sealed class Latest { public string Version, Zip, Sha256; public long Size; }

	/// <summary>
	/// The whole job: fetch, download, check, install, register, launch, plus the shell glue that makes it one file on a stock Windows box.
	/// </summary>
	static class Core {
		/// <summary>
		/// Main sets this right after parsing. Log tolerates it being null, but the network,
		/// install and registry members dereference it directly.
		/// </summary>
		public static Options O;

		// Marks a folder as an install.
		public const string Marker = "ringfall-install.txt";
		/// <summary>
		/// Used whenever no HTTP response came back at all, whether from name lookup, connection or
		/// timeout.
		/// </summary>
		public const string Offline = "Can't reach the Ringfall server. Check your internet connection and try again.";
		/// <summary>
		/// Only ever opened under HKEY_CURRENT_USER, so each entry is per user.
		/// </summary>
		const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

		// === Log ==============================================================

		public static void Log(string m) {
			if (O == null || O.Log == null) return;
			// An IOException on the log file, such as a sharing clash between two runs, is
			// swallowed so logging doesn't end the run.
			try { File.AppendAllText(O.Log, DateTime.Now.ToString("HH:mm:ss.fff ") + m + "\r\n"); }
			catch (IOException) { }
		}

		// === What's already here ==============================================

		/// <summary>Where a new install goes when nothing says otherwise.</summary>
		public static string DefaultDir() {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ringfall");
		}

		/// <summary>Where an earlier Setup put this install, out of its registry key.</summary>
		public static string KnownInstall(string regName) {
			try {
				using (RegistryKey s = Registry.CurrentUser.OpenSubKey(UninstallKey + regName)) {
					// A missing key or a non-string value gives null. Any registry error also
					// gives null through the catch.
					string dir = s == null ? null : s.GetValue("InstallLocation") as string;
					// The stored location is only believed while the marker still exists there.
					// Otherwise Options.Parse falls through to DefaultDir.
					return dir != null && File.Exists(Path.Combine(dir, Core.Marker)) ? dir.TrimEnd('\\') : null;
				}
			} catch (Exception) { return null; }
		}

		// === Terms of Service / Privacy Policy (embedded at build time; "Last updated:" is the version) ===

		public static string Doc(string name) {
			// For example, Doc("terms") reads the embedded resource Ringfall.terms.txt as UTF-8.
			using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Ringfall." + name + ".txt"))
			using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
		}

		static string Stamp() {
			var sb = new StringBuilder();
			foreach (string name in new[] { "terms", "privacy" }) {
				// The pattern's "." stops at a line feed but not at a carriage return, which is
				// why the captured text is trimmed.
				Match m = Regex.Match(Doc(name), "Last updated: (.+)");
				// For example, if terms says "Last updated: v2" and privacy lacks the line, the
				// result is "terms v2; privacy ?".
				sb.Append(name).Append(' ').Append(m.Success ? m.Groups[1].Value.Trim() : "?").Append("; ");
			}
			// Removes the "; " left after the last document.
			return sb.ToString().TrimEnd(' ', ';');
		}

		static string AgreeKey() { return "Software\\" + O.RegName; }

		/// <summary>
		/// True only while the stored stamp equals the current one. Any change to either document's
		/// "Last updated" line makes Setup ask again. A registry error counts as not agreed.
		/// </summary>
		public static bool Agreed() {
			try {
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AgreeKey()))
					return k != null && Stamp() == k.GetValue("Agreed") as string;
			} catch (Exception) { return false; }
		}

		public static void RecordAgreement() {
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AgreeKey())) {
				k.SetValue("Agreed", Stamp());
				// Stored in a fixed UTC format, independent of the local time zone and culture.
				k.SetValue("AgreedOn", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
			}
			Log("agreed: " + Stamp());
		}

		/// <summary>The folder Setup actually works in, given what the picker came back with.</summary>
		public static string InstallFolderFor(string picked) {
			// For example, picking D:\Games gives D:\Games\Ringfall. Picking D:\Games\ringfall is
			// kept as is, because the leaf match ignores case. A drive root such as D:\ keeps its
			// backslash, so it gives D:\Ringfall.
			picked = Path.GetFullPath(picked);
			if (picked.Length > Path.GetPathRoot(picked).Length) picked = picked.TrimEnd('\\');
			string leaf = Path.GetFileName(picked);
			return string.Equals(leaf, "Ringfall", StringComparison.OrdinalIgnoreCase)
				? picked : Path.Combine(picked, "Ringfall");
		}

		/// <summary>A folder can host an install if it already holds one or could hold one: empty, or new.</summary>
		public static string FolderProblem(string dir) {
			if (InstalledVersion(dir) != null) return null; // an install is always usable, and updatable
			try {
				if (Directory.Exists(dir)) {
					// Any entry rejects the folder, including hidden files and empty subfolders, but
					// not the .new folder of a failed install, which Install clears first.
					if (Directory.GetFileSystemEntries(dir).Length > (Directory.Exists(Path.Combine(dir, ".new")) ? 1 : 0))
						return "That folder has other files in it. Pick an empty or new folder.";
					// Probe: empty folders under a protected Program Files are still not writable.
					string probe = Path.Combine(dir, ".ringfall-probe");
					// Writes and deletes a throwaway file to show that files can be created here.
					// An UnauthorizedAccessException from this lands in the catch below.
					File.WriteAllText(probe, "");
					File.Delete(probe);
				} else {
					Directory.CreateDirectory(dir); // may have been typed
					// Creating and then removing the leaf folder tests that it can be made,
					// without leaving it behind.
					Directory.Delete(dir);
				}
				return null;
			} catch (UnauthorizedAccessException) {
				return "Setup can't write there without admin rights. Pick another folder.";
			} catch (Exception e) {
				Log("can't use " + dir + ": " + e.Message);
				return "Setup can't use that folder. Pick another one.";
			}
		}

		public static string TempFolder() {
			string d = Path.Combine(Path.GetTempPath(), "Ringfall Setup");
			// The same fixed folder is shared across runs. CreateDirectory does nothing when it
			// already exists.
			Directory.CreateDirectory(d);
			return d;
		}

		public static bool IsInside(string path, string dir) {
			// The appended separator keeps C:\Games\Ringfall2 from counting as inside
			// C:\Games\Ringfall. The folder itself also doesn't count as inside itself.
			return path.StartsWith(dir.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		// === Versions =========================================================

		public static string InstalledVersion(string dir) {
			try {
				// A first line of "Ringfall 1.2.3" gives "1.2.3". A missing or empty marker, or
				// any other first line, gives null. An empty file throws on [0], which the catch
				// turns into null.
				string first = File.ReadAllLines(Path.Combine(dir, Core.Marker))[0];
				return first.StartsWith("Ringfall ") ? first.Substring(9).Trim() : null;
			} catch (Exception) { return null; }
		}

		public static bool Newer(string a, string b) {
			Version va, vb;
			// When both strings parse, the comparison is numeric, so 1.10 is newer than 1.9.
			// Otherwise any difference at all counts as newer.
			if (Version.TryParse(a, out va) && Version.TryParse(b, out vb)) return va > vb;
			return a != b;
		}

		public static string Short(string v) {
			while (v.EndsWith(".0") && v.IndexOf('.') != v.LastIndexOf('.')) v = v.Substring(0, v.Length - 2);
			return v;
		}

		/// <summary>
		/// Divides by 1,048,576 and keeps one decimal, so 5,242,880 bytes gives "5.0 MB". The
		/// decimal separator follows the current culture.
		/// </summary>
		public static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }

		// === The network ======================================================

		static HttpWebRequest Request(string url) {
			var r = (HttpWebRequest)WebRequest.Create(url);
			r.UserAgent = "RingfallSetup/" + Program.SetupVersion;
			// Allows 20 seconds to get a response and 30 seconds for each read. Caching is off, so
			// an older latest.json is never served in place of the server's current one.
			r.Timeout = 20000;
			r.ReadWriteTimeout = 30000;
			r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			return r;
		}

		static SetupException Net(WebException e) {
			var response = e.Response as HttpWebResponse;
			// An HTTP error status becomes a message quoting its code, for example 503. No
			// response at all becomes Offline.
			return response != null
				? new SetupException("The Ringfall server answered " + (int)response.StatusCode + ". Try again in a little while.")
				: new SetupException(Offline);
		}

		public static Latest FetchLatest() {
			string text;
			try {
				using (var response = (HttpWebResponse)Request(O.Source + "latest.json").GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					text = reader.ReadToEnd();
			} catch (WebException e) { throw Net(e); }
			catch (IOException) { throw new SetupException(Offline); }

			Dictionary<string, object> m = null;
			// Malformed JSON, or a top-level value that isn't an object (such as an array), leaves
			// m null.
			try { m = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
			catch (Exception) { }
			var broken = new SetupException("The Ringfall server sent something unexpected. Try again later.");
			if (m == null) throw broken;

			var l = new Latest();
			l.Version = Str(m, "version");
			l.Zip = Str(m, "zip");
			// Lowercased because Hex produces lowercase, so the two compare directly.
			l.Sha256 = (Str(m, "sha256") ?? "").ToLowerInvariant();
			// A missing or unconvertible size becomes 0, which the check below rejects.
			try { object s; l.Size = m.TryGetValue("size", out s) ? Convert.ToInt64(s) : 0; } catch (Exception) { l.Size = 0; }
			// Setup builds the local path from these two, so they're checked before that ever happens.
			Version ignored;
			// The version must parse as a Version, so it holds only digits and dots. The zip name
			// must be a plain file name with no slashes. The hash must be 64 lowercase hex digits.
			// The size must be from 1 byte up to 2 GiB.
			if (l.Version == null || !Version.TryParse(l.Version, out ignored) || l.Zip == null
				|| !Regex.IsMatch(l.Zip, @"^[A-Za-z0-9._-]+\.zip$") || !Regex.IsMatch(l.Sha256, "^[0-9a-f]{64}$")
				|| l.Size <= 0 || l.Size > 2147483648L) throw broken;
			return l;
		}

		static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as string : null; }

		/// <summary>The zip goes to a .part file and is checked against latest.json before it's trusted.</summary>
		public static string Download(Latest l, Action<long, long> progress, Func<bool> cancelled) {
			// The local name comes from the validated version, for example Ringfall-1.2.3.zip in
			// the shared temp folder.
			string zip = Path.Combine(TempFolder(), "Ringfall-" + l.Version + ".zip");
			string part = zip + ".part";
			try {
				using (var sha = SHA256.Create())
				using (var response = (HttpWebResponse)Request(O.Source + l.Zip).GetResponse())
				using (Stream input = response.GetResponseStream())
				using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) {
					var buffer = new byte[81920];
					long got = 0;
					// Reported before the first read, so the caller can show the total right away.
					progress(0, l.Size);
					int n;
					while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
						// Checked after each read, so cancelling takes effect between chunks of at
						// most 80 KB.
						if (cancelled()) throw new OperationCanceledException();
						output.Write(buffer, 0, n);
						sha.TransformBlock(buffer, 0, n, null, 0);
						got += n;
						// Stops as soon as the stream passes the promised size, without reading
						// the rest.
						if (got > l.Size) throw new SetupException("The download came out bigger than it should. Try again.");
						progress(got, l.Size);
					}
					// A zero-length final block completes the hash over everything fed in so far.
					sha.TransformFinalBlock(buffer, 0, 0);
					if (got != l.Size)
						throw new SetupException("The download stopped early. Check your internet connection and try again.");
					if (Hex(sha.Hash) != l.Sha256)
						throw new SetupException("The download came out damaged. Try again.");
				}
			} catch (WebException e) { TryDelete(part); throw Net(e); }
			catch (IOException) { TryDelete(part); throw new SetupException("The download broke off. Check your internet connection and try again."); }
			catch (Exception) { TryDelete(part); throw; }
			// An earlier zip with the same name is removed first, so the move has no existing
			// target in its way.
			TryDelete(zip);
			File.Move(part, zip);
			return zip;
		}

		static string Hex(byte[] b) {
			var sb = new StringBuilder(b.Length * 2);
			// Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
			foreach (byte x in b) sb.Append(x.ToString("x2"));
			return sb.ToString();
		}

		public static void TryDelete(string f) {
			// Any failure is ignored. Callers use this only for cleanup that may fail harmlessly.
			try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { }
		}

		// === Install / update =================================================

		/// <summary>True while Ringfall.exe can't be opened exclusively: the running game holds it.</summary>
		public static bool GameRunning(string dir) {
			string exe = Path.Combine(dir, "Ringfall.exe");
			if (!File.Exists(exe)) return false;
			// An access-denied error also counts as running.
			try { using (new FileStream(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
			catch (IOException) { return true; }
			catch (UnauthorizedAccessException) { return true; }
		}

		/// <summary>
		/// Unpacks into .new inside the install folder, then swaps it in; the marker is written last. True for a fresh install.
		/// </summary>
		public static bool Install(string zip, Latest l, Action<int, int> progress) {
			string dir = O.Dir;
			// Decided before anything changes. This is the value returned, and it drives the
			// desktop shortcut.
			bool fresh = InstalledVersion(dir) == null;
			Directory.CreateDirectory(dir);
			string staged = Path.Combine(dir, ".new");
			// This repeats FolderProblem's rule at install time, since the folder could have
			// changed after it was checked.
			if (fresh && Directory.GetFileSystemEntries(dir).Length > (Directory.Exists(staged) ? 1 : 0))
				throw new SetupException("The folder " + dir + " already has other files in it, so Setup won't install there.");

			// A .new folder left by an interrupted run is cleared first.
			if (Directory.Exists(staged)) Directory.Delete(staged, true);
			Directory.CreateDirectory(staged);
			// The trailing separator makes the prefix test below match only paths strictly inside
			// .new.
			string root = Path.GetFullPath(staged) + Path.DirectorySeparatorChar;
			try {
				using (ZipArchive archive = ZipFile.OpenRead(zip)) {
					var files = new List<ZipArchiveEntry>();
					foreach (ZipArchiveEntry e in archive.Entries)
						if (!e.FullName.EndsWith("/") && !e.FullName.EndsWith("\\")) files.Add(e);
					int done = 0;
					foreach (ZipArchiveEntry e in files) {
						string name = e.FullName.Replace('\\', '/');
						// Every file must sit under a top-level Ringfall/ folder. The 9-character
						// prefix is stripped, so Ringfall/data/x.pak lands at .new\data\x.pak.
						if (!name.StartsWith("Ringfall/")) throw new SetupException("The download isn't laid out the way Setup expects.");
						string target = Path.GetFullPath(Path.Combine(staged, name.Substring(9).Replace('/', '\\')));
						// GetFullPath resolves "..", so an entry such as Ringfall/../../x resolves
						// outside .new and is rejected here.
						if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
							throw new SetupException("The download had a bad file name in it.");
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						// Overwrite is on, so a name repeated in the archive keeps its last copy.
						e.ExtractToFile(target, true);
						progress(++done, files.Count);
					}
				}
			} catch (InvalidDataException) {
				// The framework reports a corrupt archive or entry with this exception.
				throw new SetupException("The download came out damaged. Try again.");
			}
			// Checked before anything in the install folder is deleted, so a wrong archive leaves
			// the current files in place.
			if (!File.Exists(Path.Combine(staged, "Ringfall.exe")))
				throw new SetupException("The download didn't have the game in it.");

			// Everything but the marker and the staged folder goes, then the new files move in.
			string marker = Path.Combine(dir, Marker);
			// Each delete goes through Retry, because files can stay locked briefly after the game
			// closes.
			foreach (string f in Directory.GetFiles(dir))
				if (!string.Equals(f, marker, StringComparison.OrdinalIgnoreCase)) Retry(() => File.Delete(f));
			foreach (string d in Directory.GetDirectories(dir))
				if (!string.Equals(d, staged, StringComparison.OrdinalIgnoreCase)) Retry(() => Directory.Delete(d, true));
			foreach (string f in Directory.GetFiles(staged)) File.Move(f, Path.Combine(dir, Path.GetFileName(f)));
			foreach (string d in Directory.GetDirectories(staged)) Directory.Move(d, Path.Combine(dir, Path.GetFileName(d)));
			Directory.Delete(staged, true);
			// Written last, after all the files are in place. InstalledVersion reads only the
			// first line.
			File.WriteAllText(marker,
				"Ringfall " + l.Version + "\r\n"
				+ "Installed by Ringfall Setup. Everything in this folder belongs to Ringfall: updates replace it all,\r\n"
				+ "and removing Ringfall (Settings > Apps) deletes the whole folder.\r\n");
			return fresh;
		}

		/// <summary>Files can stay locked for a moment after the game closes; retry for a while before failing.</summary>
		static void Retry(Action a) {
			for (int i = 0; ; i++) {
				// Makes 16 attempts with 400 ms between them, about 6 seconds in all. After that,
				// the last exception is rethrown.
				try { a(); return; } catch (Exception) { if (i >= 15) throw; System.Threading.Thread.Sleep(400); }
			}
		}

		/// <summary>
		/// Makes the Start menu shortcut, the desktop one on a fresh install or when it's already there, and the Settings > Apps entry.
		/// Returns whether the desktop shortcut was made.
		/// </summary>
		public static bool Integrate(Latest l, bool fresh) {
			string exe = Path.Combine(O.Dir, "Ringfall.exe");
			MakeLink(StartLink(), exe);
			// Updates refresh the desktop shortcut only if it is still there, so one the user
			// deleted doesn't come back.
			bool desktop = fresh || File.Exists(DeskLink());
			if (desktop) MakeLink(DeskLink(), exe);

			string setupCopy = Path.Combine(O.Dir, "RingfallSetup.exe");
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey + O.RegName)) {
				k.SetValue("DisplayName", "Ringfall");
				k.SetValue("DisplayVersion", l.Version);
				k.SetValue("Publisher", "Ringfall");
				k.SetValue("DisplayIcon", exe + ",0");
				k.SetValue("InstallLocation", O.Dir);
				// These commands run RingfallSetup.exe from inside the install folder. Main then
				// sees it is inside O.Dir and relocates it before uninstalling.
				k.SetValue("UninstallString", "\"" + setupCopy + "\" /uninstall");
				k.SetValue("QuietUninstallString", "\"" + setupCopy + "\" /uninstall /quiet");
				k.SetValue("URLInfoAbout", "https://ringfall.example/");
				// Written as yyyyMMdd, the form the Apps list reads for its install date.
				k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
				// Reported in KB and capped at int.MaxValue so it fits a DWORD.
				k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, FolderSize(O.Dir) / 1024), RegistryValueKind.DWord);
				// These two values hide the Modify and Repair buttons for the entry.
				k.SetValue("NoModify", 1, RegistryValueKind.DWord);
				k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			}
			return desktop;
		}

		/// <summary>
		/// Removes the shortcuts that point into the install, its Settings > Apps entry, the recorded agreement and the whole folder.
		/// </summary>
		public static void Uninstall() {
			string dir = O.Dir;
			// Without a marker naming a version, nothing is removed. This keeps the recursive
			// delete off unrelated folders.
			if (InstalledVersion(dir) == null)
				throw new SetupException("Ringfall isn't installed in " + dir + ".");
			foreach (string link in new[] { StartLink(), DeskLink() })
				if (File.Exists(link) && LinkPointsInto(link, dir)) File.Delete(link); // a link that wasn't ours is left alone
			string registered = null;
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey + O.RegName)) {
				if (k != null) registered = k.GetValue("InstallLocation") as string;
			}
			// The entry is removed only when its recorded location is this same folder. The
			// comparison ignores case and a trailing backslash.
			if (registered != null && string.Equals(registered.TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase))
				Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + O.RegName, false); // Setup doesn't own other installs' entries
			Registry.CurrentUser.DeleteSubKeyTree(AgreeKey(), false); // the slate is clean: Setup asks again next time
			// Deletes the whole folder, including anything the user put there, retrying while
			// files are locked.
			Retry(() => Directory.Delete(dir, true));
		}

		static long FolderSize(string dir) {
			long n = 0;
			// Sums every file in every subfolder.
			foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) n += new FileInfo(f).Length;
			return n;
		}

		// The real names so searching "Ringfall" in the Start menu finds them.
		static string StartLink() {
			// With /links=, both shortcuts go under that folder's Start Menu and Desktop
			// subfolders instead of the user's real ones.
			return O.Links == null
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ringfall.lnk")
				: Path.Combine(O.Links, "Start Menu", "Ringfall.lnk");
		}
		static string DeskLink() {
			return O.Links == null
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ringfall.lnk")
				: Path.Combine(O.Links, "Desktop", "Ringfall.lnk");
		}

		static void MakeLink(string path, string target) {
			// The shortcut's folder is created first, since Save needs it to exist.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The COM object is released in finally, whether Save succeeds or not.
			IShellLinkW l = (IShellLinkW)new ShellLink();
			try {
				l.SetPath(target);
				l.SetWorkingDirectory(Path.GetDirectoryName(target));
				l.SetIconLocation(target, 0);
				l.SetDescription("Ringfall, an island battle royale");
				((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Save(path, true);
			} finally { Marshal.ReleaseComObject(l); }
		}

		public static bool LinkPointsInto(string path, string dir) {
			IShellLinkW l = (IShellLinkW)new ShellLink();
			try {
				((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Load(path, 0); // STGM_READ
				var target = new StringBuilder(1024);
				l.GetPath(target, target.Capacity, IntPtr.Zero, 4); // SLGP_RAWPATH: the stored target, not the redirected one
				// Uses IsInside, so a link into a folder sharing only a name prefix doesn't match.
				// Any failure to load the link returns false, and the link stays.
				return IsInside(target.ToString(), dir);
			} catch (Exception) { return false; }
			finally { Marshal.ReleaseComObject(l); }
		}

		public static void Launch() {
			if (O.NoLaunch) return;
			// Runs with the install folder as its working directory.
			Process.Start(new ProcessStartInfo(Path.Combine(O.Dir, "Ringfall.exe")) { WorkingDirectory = O.Dir, UseShellExecute = true });
		}

		// === Silent mode (what Game Update runs every time the game starts, and /quiet from anywhere) ===

		/// <summary>Never shows a window; every outcome lands in the log. Exit 0 means done or not needed.</summary>
		public static int RunQuiet() {
			try {
				if (O.Mode == Mode.Uninstall) {
					// Waits up to about 60 seconds for the game to close before removing anything.
					WaitForGame(60);
					Uninstall();
					Log("removed " + O.Dir);
					return 0;
				}
				// Silent installs ask nothing, so the folder must already pass the same checks the window makes.
				if (!Agreed()) {
					// Silent runs can only agree through /agree. Without it, they fail rather than
					// ask.
					if (!O.Agree) throw new SetupException("Agree to the Terms of Service and Privacy Policy first: run Setup without /quiet, or add /agree.");
					RecordAgreement();
				}
				string problem = FolderProblem(O.Dir);
				if (problem != null) throw new SetupException(problem);

				Latest l = FetchLatest();
				string current = InstalledVersion(O.Dir);
				Log("newest " + l.Version + ", installed " + (current ?? "none"));
				// There is nobody to show progress to here, and nothing can cancel it.
				string zip = Download(l, (got, size) => { /* nobody to tell */ }, () => false);
				Log("downloaded and checked " + l.Zip);
				// The game may keep running during the download. The wait happens only right
				// before files are replaced.
				WaitForGame(120);
				bool fresh = Install(zip, l, (done, total) => { });
				bool desktop = Integrate(l, fresh);
				TryDelete(zip);
				Log("installed " + l.Version + (fresh ? " (new install)" : " (over " + current + ")") + (desktop ? ", desktop shortcut" : ""));
				// Only /update starts the game afterwards. A plain /quiet install leaves it
				// closed.
				if (O.Mode == Mode.Update) Launch();
				return 0;
			} catch (Exception e) {
				Log("FAILED " + e.Message);
				// Every failure, including SetupException messages, lands in the log as exit code
				// 1.
				return 1;
			}
		}

		/// <summary>Silent runs only: waits for the game to close, giving up after about the given number of seconds.</summary>
		static void WaitForGame(int seconds) {
			// Polls every 500 ms, so the counter counts half-seconds. With 120 it gives up when
			// waited reaches 241, after about 120 seconds of sleeping.
			for (int waited = 0; GameRunning(O.Dir); waited++) {
				if (waited == 0) Log("waiting for the game to close");
				if (waited > seconds * 2) throw new SetupException("Ringfall is still open. Close it and try again.");
				System.Threading.Thread.Sleep(500);
			}
		}
	}
}
