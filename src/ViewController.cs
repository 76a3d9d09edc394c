/*
 * Drives a macOS launcher window that prepares, starts and watches a bundled Seltefen server. On
 * load it may hand the bundled folder to the current user through an admin prompt, stops old
 * processes, then downloads all.zip or goes straight to ExtractAndRun. ExtractAndRun unpacks the
 * archive, waits for a marker file, starts start.sh and streams its output into a shared buffer. A
 * main-thread loop flushes that buffer into the log and marks the server ready once it reports
 * having started.
 */
using AppKit;
using Foundation;
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Security;

namespace Seltefen
{
	public partial class ViewController : NSViewController
	{
        WebClient webClient = new WebClient();
        /// <summary>
        /// Both are replaced on each Run call, and the output reader reads whichever pipe the last
        /// Run attached.
        /// </summary>
        NSPipe pipeOut = new NSPipe();
        NSTask task = new NSTask();
        /// <summary>
        /// Marker touched after a finished unpack; if present, the archive counts as installed.
        /// </summary>
        string fdone;
        string fzip;

        public ViewController (IntPtr handle) : base (handle)
		{
		}

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Status labels
            LoadingSpinner.Hidden = true;
            BtnBrowser.Enabled = false;

            // The shell commands use the relative path ./seltefen-osx, so the working directory
            // must be the resources folder first.
            Directory.SetCurrentDirectory(ObjCRuntime.Runtime.ResourcesPath);
            string appDirectory = Directory.GetCurrentDirectory();
            fdone = Path.Combine(appDirectory, "seltefen-osx") + "/done";
            fzip = Path.Combine(appDirectory, "seltefen-osx") + "/all.zip";

            // If either file is missing, a privileged chown hands the folder to the current user;
            // in sh -c, $0 receives Environment.UserName. Any nonzero status shows an alert and
            // ends loading.
            if (!File.Exists(fdone) || !File.Exists(fzip))
            {
                // Permission need
                if (Auth("/bin/sh", "-c", "chown -R \"$0\" ./seltefen-osx", Environment.UserName) != 0)
                {
                    NSAlert alert = new NSAlert();
                    alert.AlertStyle = NSAlertStyle.Critical;
                    alert.InformativeText = "Fehler";
                    alert.MessageText = "Berechtigung benötigt!";
                    alert.RunModal();
                    return;
                }
            }

            // Stop running Seltefen processes before starting
            KillAllProcesses();
            // Old instances are stopped synchronously before anything starts; the button repeats
            // the kill on demand.
            BtnKillTasks.Activated += (sender, e) =>
            {
                KillAllProcesses();
            };

            // Check for data if exits or auto download
            if (!File.Exists(fdone) || !File.Exists(fzip))
            {
                LoadingSpinner.Hidden = false;
                LoadingSpinner.StartAnimation(this);
                UpdateStatusText("Downloade aktuellste Version ...");

                // Progress goes to the label only, so percentages don't flood the log.
                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    InvokeOnMainThread(() =>
                    {
                        UpdateStatusText("Downloade " + e.ProgressPercentage + "%", false);
                    });
                };

                // On error the spinner is hidden and the launch ends; otherwise the downloaded zip
                // is unpacked and started.
                webClient.DownloadFileCompleted += (sender, e) =>
                {
                    if (e.Error != null)
                    {
                        LoadingSpinner.Hidden = true;
                        UpdateStatusText("Download fehlgeschlagen: " + e.Error.Message);
                        return;
                    }
                    ExtractAndRun();
                };

                // SELTEFEN_UPDATES overrides the base URL; the file is saved straight to fzip.
                webClient.DownloadFileAsync(
                    new Uri((Environment.GetEnvironmentVariable("SELTEFEN_UPDATES") ?? "https://updates.example") + "/api/update/download?runtime=osx-x64&useinstaller=1"), fzip);
            }
            else
            {
                ExtractAndRun();
            }

            BtnBrowser.Activated += (sender, e) =>
            {
                // Stays disabled until the status loop sees the server report it started.
                NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("http://localhost:5111"));
            };
            
        }

        // Extract Files
        void ExtractAndRun()
        {
            LoadingSpinner.Hidden = false;
            LoadingSpinner.StartAnimation(this);
            UpdateStatusText("Starte Seltefen ...");

            // Run does not wait for unzip, so done appears later and the startup task polls for
            // it; unzip -n keeps files that already exist.
            if (!File.Exists(fdone))
            {
                UpdateStatusText("Entpacke und installiere Seltefen ...");
                Auth("/bin/sh", "-c", "chown -R \"$0\" ./seltefen-osx", Environment.UserName);
                Run("/bin/sh", "-c", "cd seltefen-osx && unzip -n -q all.zip && chmod -R 755 . && touch done");
            }

            // Run async and update data
            var sb = new System.Text.StringBuilder();
            // sb is shared with the reader task and guarded by lockobj; every 1000 ms its contents
            // move into the log without a newline and the buffer is emptied.
            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(1000);
                    InvokeOnMainThread(() =>
                    {
                        lock (lockobj)
                        {
                            UpdateStatusText(sb.ToString(), true, false, true);
                            sb.Clear();
                        }

                        // Status
                        if (LoadingSpinner.Hidden == false)
                        {
                            // Only checked while the spinner shows, so the switch to ready happens
                            // while still loading.
                            if (TextView1.Value.Contains("Application started"))
                            {
                                BtnBrowser.Enabled = true;
                                LoadingSpinner.Hidden = true;
                                LoadingSpinner.StopAnimation(this);
                                UpdateStatusText("Bereit");
                            }
                        }
                    });
                }
            });

            // Startup of Seltefen
            Task.Run(async () =>
            {
                // Adds a dot to the log every 3000 ms until the unpack step creates the marker.
                while (!File.Exists(fdone))
                {
                    InvokeOnMainThread(() =>
                    {
                        UpdateStatusText(".", true, false, true);
                    });
                    await Task.Delay(3000);
                }

                // This Run replaces pipeOut, so the loop below reads start.sh output.
                Run("/bin/sh", "-c", "cd seltefen-osx && ./start.sh");

                while (true)
                {
                    await Task.Delay(5);
                    // Reads two bytes every 5 ms and appends them under the lock for the status
                    // loop to flush.
                    string outData = pipeOut.ReadHandle.ReadDataOfLength(2).ToString();
                    if (outData != null)
                    {
                        lock (lockobj)
                        {
                            sb.Append(outData);
                        }
                    }
                }
            });
        }
        #region UpdateStatus

        /// <summary>
        /// Static, so shared by all instances; it serialises sb between the reader task and the
        /// main-thread flush.
        /// </summary>
        static object lockobj = new object();
        /// <summary>
        /// Example: the flush call passes write2Label false and noNL true, so raw output joins the
        /// log unchanged while the label keeps its last status.
        /// </summary>
        void UpdateStatusText(string txt, bool append2log = true, bool write2Label = true, bool noNL = false)
        {
            if (write2Label) StatusLabel.StringValue = txt;

            if (append2log && !String.IsNullOrEmpty(txt))
            {
                if (noNL)
                    TextView1.Value += txt;
                else
                    TextView1.Value += txt + Environment.NewLine;

                // Scrolls to the last character so the newest text stays visible.
                TextView1.ScrollRangeToVisible(new NSRange(TextView1.Value.Length - 1, 0));
            }
        }

        // Kill all Seltefen Tasks
        void KillAllProcesses()
        {
            LoadingSpinner.Hidden = false;
            LoadingSpinner.StartAnimation(this);
            UpdateStatusText("Beende Seltefen.Launcher falls offen");
            // Each killall runs in bash and is awaited, so both steps finish before the spinner
            // stops.
            var killLauncher = new NSTask();
            killLauncher.LaunchPath = "/bin/bash";
            killLauncher.Arguments = new string[] { "-c", "killall Seltefen.Launcher" };
            killLauncher.Launch();
            killLauncher.WaitUntilExit();
            UpdateStatusText("Beende Seltefen.Web falls offen");
            var killWeb = new NSTask();
            killWeb.LaunchPath = "/bin/bash";
            killWeb.Arguments = new string[] { "-c", "killall Seltefen.Web" };
            killWeb.Launch();
            killWeb.WaitUntilExit();

            LoadingSpinner.StopAnimation(this);
            LoadingSpinner.Hidden = true;
        }
        #endregion
        #region Permissions

        /// <summary>
        /// Runs launchPath with root rights after the system authorization prompt and returns the
        /// status; zero is success.
        /// </summary>
        static AuthorizationStatus Auth(string launchPath, params string[] launchArgs)
        {
            AuthorizationFlags authFlags = AuthorizationFlags.Defaults;
            using (var auth = Security.Authorization.Create(authFlags))
            {
                return (AuthorizationStatus)auth.ExecuteWithPrivileges(launchPath, authFlags, launchArgs);
            }
        }
        #endregion

        #region Helper Commands
        public string Run(string launchPath, params string[] launchArgs)
        {
            string stdErr = string.Empty;
            try
            {
                // A fresh pipe and task per call; only standard output is captured into pipeOut.
                pipeOut = new NSPipe(); // Reset pipe
                task = new NSTask();
                task.LaunchPath = launchPath;
                task.Arguments = launchArgs;
                task.StandardOutput = pipeOut;
                task.Launch();
            }
            catch (Exception ex)
            {
                // Launch failures go to the console and the log view instead of being thrown.
                Console.WriteLine("launchctl failed: " + ex);
                UpdateStatusText("Run fail " + ex.Message + ex.StackTrace);
            }
            return stdErr;
        }
        #endregion

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }
    }
}
