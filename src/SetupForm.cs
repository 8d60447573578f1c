/*
 * The setup window. Before anything is installed or updated it shows the Terms of Service and the
 * Privacy Policy until they're agreed, then the page for the mode Setup was started in: the install
 * folder with Install, the update from one version to the next, or the question whether to remove
 * Ringfall. The long work runs on a background thread that reports back through BeginInvoke, and
 * every failure's message is shown on the page with Try again and Close. ExitCode is 0 once the job
 * is done or wasn't needed, and 1 otherwise, including when the window is closed first.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RingfallSetup {
	sealed class SetupForm : Form {
		public int ExitCode = 1;
		readonly Options o;

		// === Controls =========================================================

		internal readonly Label Heading = new Label { Location = new Point(20, 15), Size = new Size(520, 28) };
		readonly FlowLayoutPanel body = new FlowLayoutPanel { Location = new Point(20, 50), Size = new Size(520, 235), FlowDirection = FlowDirection.TopDown, WrapContents = false };
		internal readonly Label Status = new Label { Location = new Point(20, 290), Size = new Size(520, 36) };
		internal readonly ProgressBar Bar = new ProgressBar { Location = new Point(20, 328), Size = new Size(520, 18) };
		internal readonly Button Go = new Button { Location = new Point(340, 358), Size = new Size(95, 28) };
		internal readonly Button Quit = new Button { Location = new Point(445, 358), Size = new Size(95, 28) };
		internal readonly CheckBox AgreeBox = new CheckBox { Text = "I agree to the Terms of Service and the Privacy Policy", AutoSize = true };
		internal readonly Label Folder = new Label { Size = new Size(510, 20), BorderStyle = BorderStyle.Fixed3D };
		internal readonly Button Change = new Button { Text = "Change…", Size = new Size(95, 28) };
		Action onGo;
		// Set by Cancel or by closing the window while busy; Core.Download reads it between chunks.
		volatile bool cancelled;
		bool busy;
		int shown;

		public SetupForm(Options o) {
			this.o = o;
			Text = "Ringfall Setup";
			ClientSize = new Size(560, 400);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Heading.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
			Controls.AddRange(new Control[] { Heading, body, Status, Bar, Go, Quit });
			AcceptButton = Go;
			Go.Click += delegate { onGo(); };
			Quit.Click += delegate { Close(); };
			AgreeBox.CheckedChanged += delegate { Go.Enabled = AgreeBox.Checked; };
			Change.Click += delegate { ChangeFolder(); };
			Load += delegate { Start(); };
		}

		// /noactivate: Game Update's window shouldn't pull focus away from what the user is doing.
		protected override bool ShowWithoutActivation { get { return o.NoActivate; } }

		protected override void OnFormClosing(FormClosingEventArgs e) {
			// The work is stopped first; the window closes when the background thread has ended.
			if (busy) { cancelled = true; e.Cancel = true; Status.Text = "Stopping…"; }
			base.OnFormClosing(e);
		}

		// === Pages ============================================================

		void Page(string heading, string status, string go, Action act, string quit, params Control[] parts) {
			Heading.Text = heading;
			Status.Text = status;
			Bar.Visible = false;
			body.Controls.Clear();
			body.Controls.AddRange(parts);
			body.Enabled = true;
			Go.Visible = go != null;
			Go.Enabled = true;
			Go.Text = go ?? "";
			onGo = act;
			Quit.Text = quit;
		}

		static Label Words(string text) { return new Label { Text = text, Size = new Size(510, 36) }; }

		static TextBox Doc(string name) {
			return new TextBox { Text = Core.Doc(name).Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, TabStop = false, Size = new Size(510, 90) };
		}

		/// <summary>The first page for the mode, after the agreement when it's still needed.</summary>
		void Start() {
			if (o.Mode != Mode.Uninstall && !Core.Agreed()) {
				AgreeBox.Checked = false;
				Page("Terms of Service and Privacy Policy", "Read these, and tick the box to go on.", "Next", () => { Core.RecordAgreement(); Start(); }, "Cancel",
					Doc("terms"), Doc("privacy"), AgreeBox);
				Go.Enabled = false;
			} else if (o.Mode == Mode.Install) {
				Folder.Text = o.Dir;
				Page("Install Ringfall", "", "Install", Install, "Cancel", Words("Ringfall will be installed in this folder:"), Folder, Change);
			} else if (o.Mode == Mode.Update) {
				UpdateGame();
			} else {
				Page("Remove Ringfall", "", "Remove", Remove, "Cancel", Words("Remove Ringfall and everything in " + o.Dir + "?"));
			}
		}

		void ChangeFolder() {
			string picked = FolderPicker.Pick(this, "Where should Ringfall go?", System.IO.Path.GetDirectoryName(o.Dir));
			if (picked == null) return;
			string dir = Core.InstallFolderFor(picked);
			// An objection keeps the folder that was there.
			string problem = Core.FolderProblem(dir);
			if (problem != null) MessageBox.Show(this, problem, "Ringfall Setup");
			else Folder.Text = o.Dir = dir;
		}

		// === Jobs =============================================================

		void Install() {
			Latest l = null;
			Work(() => { l = Core.FetchLatest(); Put(l); }, () => {
				ExitCode = 0;
				Page("Ringfall " + Core.Short(l.Version) + " is installed", "", "Play", () => { Core.Launch(); Close(); }, "Close",
					Words("Ringfall is in " + o.Dir + ", with a shortcut in the Start menu."));
			});
		}

		void UpdateGame() {
			Page("Updating Ringfall", "Looking for the newest version…", null, null, "Cancel");
			Work(() => {
				Latest l = Core.FetchLatest();
				string current = Core.InstalledVersion(o.Dir);
				// Nothing newer: the game just starts.
				if (Core.Newer(l.Version, current)) {
					Ui(() => Heading.Text = (current == null ? "Installing Ringfall " : "Updating Ringfall from " + Core.Short(current) + " to ") + Core.Short(l.Version));
					Put(l);
				}
				Core.Launch();
			}, () => { ExitCode = 0; Close(); });
		}

		void Remove() {
			Work(() => { WaitForGame(); Core.Uninstall(); Core.Log("removed " + o.Dir); }, () => {
				ExitCode = 0;
				Page("Ringfall is removed", "", null, null, "Close", Words("Ringfall was removed from " + o.Dir + "."));
			});
		}

		/// <summary>Background thread: downloads, checks and unpacks the release, then makes the shortcuts and the Apps entry.</summary>
		void Put(Latest l) {
			string problem = Core.FolderProblem(o.Dir);
			if (problem != null) throw new SetupException(problem);
			shown = -1;
			Say("Downloading Ringfall " + Core.Short(l.Version) + "…");
			string zip = Core.Download(l, (got, size) => Progress(got, size, Core.Mb(got) + " of " + Core.Mb(size)), () => cancelled);
			WaitForGame();
			shown = -1;
			bool fresh = Core.Install(zip, l, (done, total) => Progress(done, total, "Unpacking " + done + " of " + total + " files"));
			Core.Integrate(l, fresh);
			Core.TryDelete(zip);
			Core.Log("installed " + l.Version + " from the window");
		}

		void WaitForGame() {
			while (Core.GameRunning(o.Dir)) {
				if (cancelled) throw new OperationCanceledException();
				Say("Ringfall is open. Close the game and Setup will go on.");
				Thread.Sleep(500);
			}
		}

		// === Running off the UI thread ========================================

		void Work(Action job, Action done) {
			busy = true;
			cancelled = false;
			Go.Enabled = body.Enabled = false;
			Quit.Text = "Cancel";
			new Thread(() => {
				Exception failed = null;
				try { job(); } catch (Exception e) { failed = e; }
				Ui(() => {
					busy = false;
					if (cancelled) Close();
					else if (failed == null) done();
					else {
						Core.Log("FAILED " + failed.Message);
						Page("Setup couldn't finish", failed is SetupException ? failed.Message : "Something went wrong: " + failed.Message,
							"Try again", Start, "Close");
					}
				});
			}) { IsBackground = true }.Start();
		}

		void Ui(Action a) { BeginInvoke(a); }

		void Say(string text) { Ui(() => Status.Text = text); }

		// Only a change of whole percent reaches the window, so a big download doesn't flood it.
		void Progress(long done, long total, string text) {
			int percent = (int)(done * 100 / Math.Max(1, total));
			if (percent == shown) return;
			shown = percent;
			Ui(() => { Bar.Visible = true; Bar.Value = percent; Status.Text = text; });
		}
	}
}
