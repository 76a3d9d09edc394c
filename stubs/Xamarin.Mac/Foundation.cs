// Stand-in for Xamarin.Mac's Foundation on Linux: only the members that src/ calls. NSTask runs real processes.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Foundation
{
	public class RegisterAttribute : Attribute
	{
		public readonly string Name;

		public RegisterAttribute (string name)
		{
			Name = name;
		}
	}

	public class OutletAttribute : Attribute
	{
	}

	public class NSObject
	{
		internal static Control MainThread;

		// Runs on the window's thread and waits.
		public void InvokeOnMainThread (Action action)
		{
			MainThread.Invoke (action);
		}

		/// <summary>
		/// Releases nothing here, unlike Xamarin.Mac, where Dispose frees the native object.
		/// </summary>
		public void Dispose ()
		{
		}
	}

	public class NSNotification : NSObject
	{
	}

	public struct NSRange
	{
		public long Location, Length;

		public NSRange (long location, long length)
		{
			Location = location;
			Length = length;
		}
	}

	public class NSUrl : Uri
	{
		public NSUrl (string url) : base (url)
		{
		}
	}

	public class NSData : NSObject
	{
		internal byte[] Bytes;

		public override string ToString ()
		{
			return Encoding.UTF8.GetString (Bytes);
		}
	}

	public class NSFileHandle : NSObject
	{
		internal Stream Stream;

		public NSData ReadDataOfLength (int length)
		{
			var bytes = new byte [length];
			int read = 0, n;
			while (read < length && (n = Stream.Read (bytes, read, length - read)) > 0)
				read += n;
			Array.Resize (ref bytes, read);
			return new NSData { Bytes = bytes };
		}
	}

	public class NSPipe : NSObject
	{
		public readonly NSFileHandle ReadHandle = new NSFileHandle ();
	}

	public class NSTask : NSObject
	{
		Process process;

		public string LaunchPath { get; set; }
		public string[] Arguments { get; set; }
		public NSObject StandardOutput { get; set; }
		internal int TerminationStatus => process.ExitCode;

		public void Launch ()
		{
			var pipe = StandardOutput as NSPipe;
			var arguments = string.Join (" ", Arguments.Select (a => "\"" + a.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\""));
			process = Process.Start (new ProcessStartInfo (LaunchPath, arguments) { UseShellExecute = false, RedirectStandardOutput = pipe != null });
			if (pipe != null)
				pipe.ReadHandle.Stream = process.StandardOutput.BaseStream;
		}

		public void WaitUntilExit ()
		{
			process.WaitForExit ();
		}
	}
}
