/*
 * The setup window on the X display, driven through its own buttons against the download server
 * stand-in.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RingfallSetup.Tests {
	public class WindowTests {
		/// <summary>Opens the window for these switches on an STA thread of its own and hands it to the test.</summary>
		static void Window(Case c, Action<SetupForm> test, params string[] more) {
			ExceptionDispatchInfo failed = null;
			var t = new Thread(() => {
				try {
					// Core.O and the form hold the same Options object, so a folder picked with
					// Change is also seen by Core.
					Core.O = Options.Parse(c.Args(more));
					// A single pass of the message loop lets queued messages run before the test
					// looks at the page.
					using (var f = new SetupForm(Core.O)) { f.Show(); Pump(() => true); test(f); }
				} catch (Exception e) { failed = ExceptionDispatchInfo.Capture(e); }
			});
			// WinForms windows and the shell's COM dialogs need a single-threaded apartment.
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			t.Join();
			// Rethrowing through ExceptionDispatchInfo keeps the window thread's stack trace on
			// the test's thread.
			if (failed != null) failed.Throw();
		}

		/// <summary>Keeps the window going until the condition holds, for at most 30 seconds.</summary>
		static void Pump(Func<bool> done) {
			// The background job reports back through BeginInvoke, and nothing runs those calls
			// unless DoEvents is pumped on this thread.
			Assert.True(Env.Wait(() => { Application.DoEvents(); return done(); }, 30));
		}

		[Fact]
		public void InstallsAfterTheAgreement() {
			var c = new Case();
			Window(c, f => {
				f.AgreeBox.Checked = true;
				// The first click records the agreement and shows the folder page; the second
				// click starts the install.
				f.Go.PerformClick();
				Assert.True(Core.Agreed());
				Assert.Equal(c.Dir, f.Folder.Text);
				f.Go.PerformClick();
				// Core.Short turns 1.0.0 into "1.0" for the heading.
				Pump(() => f.Heading.Text == "Ringfall 1.0 is installed");
				Assert.Equal(0, f.ExitCode);
			});
			Assert.True(File.Exists(Path.Combine(c.Dir, "Ringfall.exe")));
			Assert.True(File.Exists(c.StartLink));
		}

		[Fact]
		public void NothingGoesOnWhileTheAgreementIsUnticked() {
			var c = new Case();
			Window(c, f => {
				Assert.False(f.Go.Enabled);
				// PerformClick does nothing while Go is disabled, so the agreement page stays.
				f.Go.PerformClick();
				Application.DoEvents();
				Assert.Equal("Terms of Service and Privacy Policy", f.Heading.Text);
				Assert.False(Core.Agreed());
				f.Quit.PerformClick();
				Assert.Equal(1, f.ExitCode);
			});
			Assert.False(Directory.Exists(c.Dir));
		}

		[Fact]
		public void UpdatesToTheNewerVersionStartsTheGameAndCloses() {
			var c = new Case();
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			Env.WithNewer("1.1.0", () => Window(c, f => {
				// In update mode the form closes itself after launching the game, which disposes
				// it.
				Pump(() => f.IsDisposed);
				Assert.Equal(0, f.ExitCode);
			}, "/update"));
			Assert.StartsWith("Ringfall 1.1.0", File.ReadAllText(Path.Combine(c.Dir, Core.Marker)));
			Assert.True(Env.Wait(() => File.Exists(c.Started), 20));
		}

		[Fact]
		public void RemovesAfterConfirming() {
			var c = new Case();
			Assert.Equal(0, c.Run("/quiet", "/agree"));
			Window(c, f => {
				Assert.Equal("Remove", f.Go.Text);
				f.Go.PerformClick();
				Pump(() => f.Heading.Text == "Ringfall is removed");
				Assert.Equal(0, f.ExitCode);
			}, "/uninstall");
			Assert.False(Directory.Exists(c.Dir));
			Assert.False(File.Exists(c.StartLink));
		}

		[Fact]
		public void ShowsWhyItCouldNotFinish() {
			var c = new Case();
			Window(c, f => {
				f.AgreeBox.Checked = true;
				f.Go.PerformClick();
				f.Go.PerformClick();
				Pump(() => f.Heading.Text == "Setup couldn't finish");
				// The status is exactly Core.Offline with no "Something went wrong" prefix, so
				// this failure came as a SetupException.
				Assert.Equal(Core.Offline, f.Status.Text);
				Assert.Equal("Try again", f.Go.Text);
				f.Quit.PerformClick();
				Assert.Equal(1, f.ExitCode);
			}, "/source=http://127.0.0.1:1/");
			Assert.False(Directory.Exists(c.Dir));
		}
	}
}
