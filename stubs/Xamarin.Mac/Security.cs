// Stand-in for Xamarin.Mac's Security (the sign-in service) and ObjCRuntime on Linux.
using System;
using System.IO;
using Foundation;

namespace Security
{
	public enum AuthorizationFlags
	{
		Defaults
	}

	public enum AuthorizationStatus
	{
		Success,
		ToolExecuteFailure = -60031
	}

	public class Authorization : IDisposable
	{
		public static Authorization Create (AuthorizationFlags flags)
		{
			return new Authorization ();
		}

		// Asks no password: runs the tool with this user's rights, waits, and answers whether it succeeded.
		public int ExecuteWithPrivileges (string pathToTool, AuthorizationFlags flags, string[] args)
		{
			var task = new NSTask { LaunchPath = pathToTool, Arguments = args };
			task.Launch ();
			task.WaitUntilExit ();
			return (int) (task.TerminationStatus == 0 ? AuthorizationStatus.Success : AuthorizationStatus.ToolExecuteFailure);
		}

		public void Dispose ()
		{
		}
	}
}

namespace ObjCRuntime
{
	public static class Runtime
	{
		// The folder of the built program and its resources, as the app bundle's Resources folder
		public static string ResourcesPath => Path.GetDirectoryName (typeof (Runtime).Assembly.Location);
	}
}
