// WARNING
//
// This file has been generated automatically by Visual Studio from the outlets and
// actions declared in your storyboard file.
// Manual changes to this file will not be maintained.
//
using Foundation;
using System.CodeDom.Compiler;

namespace Seltefen
{
	[Register ("ViewController")]
	partial class ViewController
	{
		[Outlet]
		AppKit.NSButton BtnBrowser { get; set; }

		[Outlet]
		AppKit.NSButton BtnKillTasks { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator LoadingSpinner { get; set; }

		[Outlet]
		AppKit.NSTextField StatusLabel { get; set; }

		[Outlet]
		AppKit.NSScrollView TextBox1 { get; set; }

		[Outlet]
		AppKit.NSTextView TextView1 { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (TextBox1 != null) {
				TextBox1.Dispose ();
				TextBox1 = null;
			}

			if (TextView1 != null) {
				TextView1.Dispose ();
				TextView1 = null;
			}

			if (LoadingSpinner != null) {
				LoadingSpinner.Dispose ();
				LoadingSpinner = null;
			}

			if (StatusLabel != null) {
				StatusLabel.Dispose ();
				StatusLabel = null;
			}

			if (BtnBrowser != null) {
				BtnBrowser.Dispose ();
				BtnBrowser = null;
			}

			if (BtnKillTasks != null) {
				BtnKillTasks.Dispose ();
				BtnKillTasks = null;
			}
		}
	}
}
