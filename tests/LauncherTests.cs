/*
 * Runs the launcher end to end. Each start queues the app's entry point on one shared background
 * thread, finds its Windows Forms window through Application.OpenForms, and reads or clicks
 * controls by type and text. Start must come before Status, Log or Click, because those search the
 * window it stores. Dispose closes that window and kills any Seltefen.Web still running. Tests
 * change shared state (the release folder, SELTEFEN_UPDATES and the working directory), so they
 * rely on restoring it where they do.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Seltefen.Tests
{
	public class LauncherTests : IDisposable
	{
		/// <summary>
		/// Release is the seltefen-osx folder next to the built program; tests empty it, delete it
		/// or look for installed files in it.
		/// </summary>
		static readonly string Folder = ObjCRuntime.Runtime.ResourcesPath, Release = Path.Combine (Folder, "seltefen-osx");
		// One main thread for all starts: Mono hands the download's events to the first thread that ran a window.
		static readonly BlockingCollection<object[]> starts = new BlockingCollection<object[]> ();
		/// <summary>
		/// Collects every status text set after Start hooks the label. Passing states such as
		/// download percentages can then be checked later. It is not cleared between two starts in
		/// one test.
		/// </summary>
		readonly List<string> statusSeen = new List<string> ();
		Form window;

		static LauncherTests ()
		{
			// Starts run one after another. The next one begins only once the previous entry point
			// has returned.
			new Thread (() => {
				foreach (var args in starts.GetConsumingEnumerable ())
					typeof (AppDelegate).Assembly.EntryPoint.Invoke (null, args);
			}) { IsBackground = true }.Start ();
		}

		/// <summary>
		/// Walks the tree depth-first, giving each control before its descendants.
		/// </summary>
		IEnumerable<Control> All (Control parent) => parent.Controls.Cast<Control> ().SelectMany (c => All (c).Prepend (c));
		/// <summary>
		/// Single throws unless the window holds exactly one Label; Log likewise needs exactly one
		/// TextBox.
		/// </summary>
		Label Status => All (window).OfType<Label> ().Single ();
		string Log => All (window).OfType<TextBox> ().Single ().Text;

		/// <summary>
		/// Polls up to 3000 times at 10 ms, about 30 seconds, then asserts once more, so a late
		/// success still passes.
		/// </summary>
		static void WaitFor (Func<bool> done)
		{
			for (int i = 0; i < 3000 && !done (); i++)
				Thread.Sleep (10);
			Assert.True (done ());
		}

		void Start (bool untilReady = true)
		{
			// The inner empty array is Main's args; the outer array is the parameter list for
			// Invoke.
			starts.Add (new object [] { new string [0] });
			WaitFor (() => Application.OpenForms.Count > 0);
			// Assumes no earlier window is still open, which Dispose ensures.
			window = Application.OpenForms [0];
			// Texts set before this handler is attached are not recorded.
			Status.TextChanged += (sender, e) => statusSeen.Add (Status.Text);
			WaitFor (() => !untilReady || Status.Text == "Bereit");
		}

		void Click (string title)
		{
			// The click runs on the window's thread, the thread that created the controls.
			window.Invoke ((Action) All (window).OfType<Button> ().Single (b => b.Text == title).PerformClick);
		}

		/// <summary>
		/// xUnit calls this after each test; some tests also call it between two starts.
		/// </summary>
		public void Dispose ()
		{
			// a window closed while it loads stays open
			WaitFor (() => {
				if (!window.IsDisposed)
					window.Invoke ((Action) window.Close);
				return window.IsDisposed;
			});
			// -w makes killall wait until the processes are gone.
			Process.Start ("killall", "-q -w Seltefen.Web").WaitForExit ();
		}

		[Fact]
		public void StartOpensTheWindowWithItsOutlets ()
		{
			Start (false);
			Assert.Equal ("Seltefen", window.Text);
			Assert.Equal (new [] { "Im Browser öffnen", "Seltefen beenden" }, All (window).OfType<Button> ().Select (b => b.Text));
		}

		[Fact]
		public void WithoutRightsAlertsAndGoesNoFurther ()
		{
			Directory.Delete (Release, true);
			try {
				Start (false);
				WaitFor (() => Application.OpenForms.Count == 2);
				var alert = Application.OpenForms [1];
				Assert.Equal ("Berechtigung benötigt!", alert.Text);
				alert.Invoke ((Action) alert.Close);
				Assert.Empty (Log);
			} finally {
				Directory.CreateDirectory (Release);
			}
		}

		[Fact]
		public void StartAndBtnKillTasksStopSeltefen ()
		{
			// A stub server runs before the start and must have been stopped by the launcher.
			var running = Process.Start (Path.Combine (Folder, "../../../../stubs/seltefen-osx/Seltefen.Web"));
			Start ();
			Assert.True (running.HasExited);
			Assert.StartsWith ("Beende Seltefen.Launcher falls offen\nBeende Seltefen.Web falls offen\n", Log);
			Click ("Seltefen beenden");
			WaitFor (() => {
				// Signal 0 only tests for a process; a nonzero exit means none is left.
				var killall = Process.Start ("killall", "-q -0 Seltefen.Web");
				killall.WaitForExit ();
				return killall.ExitCode != 0;
			});
		}

		[Fact]
		public void DownloadsAndInstallsTheRelease ()
		{
			foreach (var file in Directory.GetFiles (Release))
				File.Delete (file);
			var updates = Environment.GetEnvironmentVariable ("SELTEFEN_UPDATES");
			// Points the download at a path that fails, so the first start reports an error.
			Environment.SetEnvironmentVariable ("SELTEFEN_UPDATES", updates + "/missing");
			Start (false);
			WaitFor (() => Status.Text.StartsWith ("Download fehlgeschlagen: "));
			// Closes the failed window so the next Start finds a fresh one at OpenForms[0].
			Dispose ();
			Environment.SetEnvironmentVariable ("SELTEFEN_UPDATES", updates);
			Directory.SetCurrentDirectory ("/"); // as started from the Finder
			Start ();
			Assert.Contains (statusSeen, s => s.StartsWith ("Downloade ") && s.EndsWith ("%"));
			Assert.All (new [] { "all.zip", "start.sh", "done" }, name => Assert.True (File.Exists (Path.Combine (Release, name))));
			// find -perm -2 lists anything writable by others; none may be left.
			Assert.Empty (Process.Start (new ProcessStartInfo ("find", Release + " -perm -2") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd ());
		}

		[Fact]
		public void RunsSeltefenUntilItIsReady ()
		{
			Start ();
			Assert.Contains ("Application started", Log);
			Assert.False (All (window).OfType<ProgressBar> ().Single ().Visible);
			// Throws if nothing answers on port 5111.
			new WebClient ().DownloadString ("http://127.0.0.1:5111");
		}

		[Fact]
		public void BtnBrowserOpensSeltefen ()
		{
			var opened = Path.Combine (Folder, "opened.txt");
			File.Delete (opened);
			Start ();
			Click ("Im Browser öffnen");
			WaitFor (() => File.Exists (opened));
			Assert.Equal ("http://localhost:5111\n", File.ReadAllText (opened));
		}

		[Fact]
		public void SecondStartDownloadsNothing ()
		{
			Start ();
			Dispose ();
			// An unchanged write time shows the second start did not download again.
			var downloaded = File.GetLastWriteTime (Path.Combine (Release, "all.zip"));
			Start ();
			Assert.Equal (downloaded, File.GetLastWriteTime (Path.Combine (Release, "all.zip")));
		}
	}
}
