/*
 * Turns the command-line switches into an Options object that the rest of Setup reads through
 * Core.O. Switches are matched without regard to case, and unknown or malformed ones are skipped
 * silently. When no /dir= is given, the folder comes from where the running executable sits, then
 * the registered install, then the default. Every path returned is absolute with no trailing
 * backslash.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RingfallSetup {
	/// <summary>
	/// What Setup was asked to do. The same program does everything: no switches is the install screen,
	/// /update is what Game Update runs each time the game starts, and Settings > Apps hands it /uninstall.
	/// </summary>
	enum Mode { Install, Update, Uninstall }

	/// <summary>What the command line asked for.</summary>
	sealed class Options {
		public Mode Mode;
		public string Dir;
		public string Links;
		public string Log;
		public string Source = "https://ringfall.example/download/";
		// Which entry in Settings > Apps this install writes to.
		public string RegName = "Ringfall";
		public bool Quiet, NoLaunch, Relocated, Agree, NoActivate;

		public static Options Parse(string[] args) {
			var o = new Options();
			foreach (string raw in args) {
				// Only this lowered copy is compared. Values such as the folder after /dir= are
				// cut from raw, so their case survives. When a switch is repeated, the later one
				// wins.
				string a = raw.ToLowerInvariant();
				if (a == "/update") o.Mode = Mode.Update;
				else if (a == "/uninstall") o.Mode = Mode.Uninstall;
				else if (a == "/quiet") o.Quiet = true;
				else if (a == "/nolaunch") o.NoLaunch = true;
				else if (a == "/relocated") o.Relocated = true;
				else if (a == "/agree") o.Agree = true;
				else if (a == "/noactivate") o.NoActivate = true;
				else if (a.StartsWith("/dir=", StringComparison.Ordinal)) o.Dir = raw.Substring(5);
				else if (a.StartsWith("/links=", StringComparison.Ordinal)) o.Links = raw.Substring(7);
				else if (a.StartsWith("/log=", StringComparison.Ordinal)) o.Log = raw.Substring(5);
				else if (a.StartsWith("/source=", StringComparison.Ordinal)) o.Source = raw.Substring(8).TrimEnd('/') + "/";
				else if (a.StartsWith("/regname=", StringComparison.Ordinal)
					&& System.Text.RegularExpressions.Regex.IsMatch(raw.Substring(9), "^[A-Za-z0-9]{1,40}$"))
					o.RegName = raw.Substring(9);
			}
			if (string.IsNullOrEmpty(o.Dir)) {
				// A copy sitting in an install folder works that folder; otherwise the registered install, otherwise the default.
				string here = Path.GetDirectoryName(Application.ExecutablePath);
				string known = Core.KnownInstall(o.RegName);
				if (File.Exists(Path.Combine(here, Core.Marker)))
					o.Dir = here;
				else if (known != null)
					o.Dir = known;
				else
					o.Dir = Core.DefaultDir();
			}
			// The uninstall's registry comparison compares against this exact form, so it matters
			// here.
			o.Dir = Path.GetFullPath(o.Dir).TrimEnd('\\');
			return o;
		}
	}
}
