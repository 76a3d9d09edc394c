// Stand-in for Xamarin.Mac's AppKit on Linux: only the members that src/ calls, drawn with Windows Forms under Mono.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public static class NSApplication
	{
		/// <summary>
		/// Does nothing here, whereas Xamarin.Mac's NSApplication.Init sets up its native runtime.
		/// </summary>
		public static void Init ()
		{
		}

		/// <summary>
		/// Unlike Xamarin.Mac, which loads the main storyboard and runs the Cocoa event loop, this
		/// reads Main.storyboard as XML into one Windows Forms window and sets outlets by
		/// reflection.
		/// </summary>
		public static void Main (string[] args)
		{
			var registered = typeof (NSApplication).Assembly.GetTypes ().ToLookup (t => t.GetCustomAttribute<RegisterAttribute> ()?.Name);
			var doc = XDocument.Load (Path.Combine (Runtime.ResourcesPath, "Main.storyboard"));
			var form = new Form { Text = (string) doc.Descendants ("window").First ().Attribute ("title") };
			NSObject.MainThread = form;
			var objects = new Dictionary<XElement, object> ();
			foreach (var e in doc.Descendants ()) {
				var customClass = (string) e.Attribute ("customClass");
				var type = customClass != null ? registered [customClass].First () : Type.GetType ("AppKit.NS" + char.ToUpper (e.Name.LocalName [0]) + e.Name.LocalName.Substring (1));
				if (type != null && typeof (NSView).IsAssignableFrom (type)) {
					var view = (NSView) Activator.CreateInstance (type);
					var parent = e.Ancestors ().Where (objects.ContainsKey).Select (a => objects [a]).OfType<NSView> ().FirstOrDefault ()?.Control ?? form;
					var frame = new [] { "x", "y", "width", "height" }.Select (a => (int) e.Element ("rect").Attribute (a)).ToArray ();
					if (parent == form)
						form.ClientSize = new Size (frame [2], frame [3]);
					// AppKit counts y from the bottom
					view.Control.SetBounds (frame [0], parent.ClientSize.Height - frame [1] - frame [3], frame [2], frame [3]);
					view.Control.Text = (string) e.Elements ().Attributes ("title").FirstOrDefault ();
					parent.Controls.Add (view.Control);
					objects [e] = view;
				} else if (customClass != null) {
					objects [e] = type.GetConstructor (Type.EmptyTypes) != null ? Activator.CreateInstance (type) : Activator.CreateInstance (type, IntPtr.Zero);
				}
			}
			foreach (var outlet in doc.Descendants ("outlet")) {
				var owner = objects [outlet.Parent.Parent];
				var target = objects.First (o => (string) o.Key.Attribute ("id") == (string) outlet.Attribute ("destination")).Value;
				owner.GetType ().GetProperty ((string) outlet.Attribute ("property"), BindingFlags.Instance | BindingFlags.NonPublic).SetValue (owner, target);
			}
			var appDelegate = objects.Values.OfType<NSApplicationDelegate> ().Single ();
			form.Load += delegate {
				foreach (var controller in objects.Values.OfType<NSViewController> ()) {
					controller.ViewDidLoad ();
					controller.ViewWillAppear ();
				}
				appDelegate.DidFinishLaunching (null);
			};
			form.FormClosed += delegate {
				appDelegate.WillTerminate (null);
			};
			Application.Run (form);
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification)
		{
		}

		public virtual void WillTerminate (NSNotification notification)
		{
		}
	}

	public class NSViewController : NSObject
	{
		/// <summary>
		/// Ignores the handle, whereas Xamarin.Mac wraps the native controller it points to.
		/// </summary>
		public NSViewController (IntPtr handle)
		{
		}

		public virtual NSObject RepresentedObject { get; set; }

		public virtual void ViewDidLoad ()
		{
		}

		public virtual void ViewWillAppear ()
		{
		}
	}

	public class NSView : NSObject
	{
		internal Control Control = new Panel ();
		bool hidden;

		// Kept apart: Mono's Control.Visible reads false until the form is shown.
		public bool Hidden {
			get { return hidden; }
			set { Control.Visible = !(hidden = value); }
		}
	}

	public class NSScrollView : NSView
	{
	}

	public class NSTextField : NSView
	{
		public NSTextField ()
		{
			Control = new Label ();
		}

		/// <summary>
		/// Set-only here, while Xamarin.Mac's StringValue can also be read.
		/// </summary>
		public string StringValue {
			set { Control.Text = value; }
		}
	}

	public class NSButton : NSView
	{
		public event EventHandler Activated;

		public NSButton ()
		{
			Control = new Button ();
			Control.Click += (sender, e) => Activated?.Invoke (this, e);
		}

		public bool Enabled {
			set { Control.Enabled = value; }
		}
	}

	public class NSProgressIndicator : NSView
	{
		public NSProgressIndicator ()
		{
			Control = new ProgressBar ();
		}

		public void StartAnimation (NSObject sender)
		{
			((ProgressBar) Control).Style = ProgressBarStyle.Marquee;
		}

		public void StopAnimation (NSObject sender)
		{
			((ProgressBar) Control).Style = ProgressBarStyle.Blocks;
		}
	}

	public class NSTextView : NSView
	{
		public NSTextView ()
		{
			Control = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		}

		public string Value {
			get { return Control.Text; }
			set { Control.Text = value; }
		}

		public void ScrollRangeToVisible (NSRange range)
		{
			((TextBox) Control).Select ((int) range.Location, (int) range.Length);
			((TextBox) Control).ScrollToCaret ();
		}
	}

	public enum NSAlertStyle
	{
		Critical
	}

	public class NSAlert : NSObject
	{
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; }
		public string InformativeText { get; set; }

		/// <summary>
		/// Returns nothing and shows an error icon whatever AlertStyle says, while AppKit's
		/// RunModal returns the button pressed.
		/// </summary>
		public void RunModal ()
		{
			MessageBox.Show (MessageText + "\n\n" + InformativeText, MessageText, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	public class NSWorkspace : NSObject
	{
		public static readonly NSWorkspace SharedWorkspace = new NSWorkspace ();

		public void OpenUrl (NSUrl url)
		{
			Process.Start (new ProcessStartInfo ("xdg-open", url.OriginalString) { UseShellExecute = false });
		}
	}
}
