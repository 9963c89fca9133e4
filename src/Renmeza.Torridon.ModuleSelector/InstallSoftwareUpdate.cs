/*
 * Downloads a software update for the running product on a background thread, then either launches
 * it or shows where it was saved. Run packs the progress form, a DownloadInfo copy, the handler
 * and the failure callback into a dictionary and starts UpdateDownload_Start on a new thread. That
 * thread checks the handler, picks download URLs by product name, fetches one or two files with a
 * WebClient, and pushes DownloadInfo copies to the form as it goes. The form is built with Install
 * and Abort as its callbacks. Every early exit closes the form and reports a message through the
 * failure callback.
 */
using Renmeza.Torridon.Devices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Holds one update attempt: one progress form, one download thread and the callbacks that end
    /// the attempt.
    /// </summary>
    internal class InstallSoftwareUpdate
    {
        private SoftwareUpdateHandler mHandler;
        private UpdateInstallerProgress mProgressForm;

        /// <summary>
        /// A value type, so each assignment, boxing or handoff to the form passes a separate copy
        /// rather than shared state.
        /// </summary>
        internal struct DownloadInfo
        {
            internal int FileCount;
            internal int FileNum;
            /// <summary>
            /// Percentage reported by WebClient, or -1 when reading it throws.
            /// </summary>
            internal int Progress;
            internal string FileName;
            /// <summary>
            /// Full local path of the setup file; it stays null until every download has finished,
            /// and Install does nothing while it is null.
            /// </summary>
            internal string UpdatePath;
            /// <summary>
            /// Message of a transfer error reported through DownloadFileCompleted; the download
            /// sequence still carries on after it is set.
            /// </summary>
            internal string Error;
            internal bool DownloadComplete;
        }
        private DownloadInfo mDownload;

        Thread mDownloadThread;
        Action<string> mDownloadFailAction;
        /// <summary>
        /// Only its value at the time Run is called reaches the thread, as a boxed copy; the thread
        /// tracks completion in its own local.
        /// </summary>
        bool mDownloadComplete;

        internal InstallSoftwareUpdate(SoftwareUpdateHandler Handler, Action<string> DownloadFailAction)
        {
            mHandler = Handler;
            mDownload.DownloadComplete = false;

            // The form is given Install and Abort so it can finish or cancel the attempt.
            mProgressForm = new UpdateInstallerProgress(Install, Abort);
            mDownloadFailAction = DownloadFailAction;
        }

        internal void Run()
        {
            //Create Parameters object for thread to read
            Dictionary<string, Object> Params = new Dictionary<string, object>();
            Params.Add("Form", mProgressForm);
            // mDownload is a struct, so the dictionary holds a boxed copy and progress written by
            // the thread never updates mDownload.
            Params.Add("Progress", mDownload);
            Params.Add("Handler", mHandler);
            Params.Add("Flag", mDownloadComplete);
            Params.Add("Method", mDownloadFailAction);

            //Create and start thread for download
            mDownloadThread = new Thread(UpdateDownload_Start);
            // As a background thread it will not keep the process alive if the application exits
            // mid-download.
            mDownloadThread.IsBackground = true;
            mDownloadThread.Priority = ThreadPriority.Lowest;
            // This raises the priority of the thread calling Run, not of the download thread.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            mDownloadThread.Name = "DownloadFiles";
            mDownloadThread.Start(Params);
        }

        internal void Install(DownloadInfo Download)
        {
            mProgressForm.Close();
            // Takes the DownloadInfo handed in, so mDownload reflects the download only from this
            // point on.
            mDownload = Download;
            if (mDownload.UpdatePath != null)
            {
                // Only TestMonkey runs the downloaded setup; it then exits so the installer can
                // run without the application open.
                if (Application.ProductName.ToLower() == "testmonkey")
                {
                    try
                    {
                        System.Diagnostics.Process.Start(mDownload.UpdatePath);
                        Trace.TraceInformation("AvailableUpdates.Install, Exiting to allow install");
                        Application.Exit();
                    }
                    catch
                    {
                        MessageBox.Show("An error occurred when attempting to execute the setup file at\n\t" + mDownload.UpdatePath, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show("The new .exe file can be found here:\n" + mDownload.UpdatePath, "Download Complete", MessageBoxButtons.OK);
                }
            }
        }

        internal void Abort()
        {
            mProgressForm.Close();
            // Closing the form first means an aborted thread leaves no progress window behind.
            mDownloadThread.Abort();
        }

        private void UpdateDownload_Start(object Params)
        {
            //Parse parameters out into usable variables
            Dictionary<string, Object> p = (Dictionary<string, Object>)Params;
            UpdateInstallerProgress ProgressForm = (UpdateInstallerProgress)p["Form"];
            DownloadInfo Progress = (DownloadInfo)p["Progress"];
            SoftwareUpdateHandler Handler = (SoftwareUpdateHandler)p["Handler"];
            bool DownloadComplete = (bool)p["Flag"];
            Action<string> FailAction = (Action<string>)p["Method"];

            //Check if we can update and manual update needed
            bool ManualUpdateNeeded = true;

            // Validity is checked before the version comparison, so an invalid update reports "No
            // Update detected" rather than "latest version".
            if (!Handler.IsValidUpdate(mHandler.SoftwareUpdate))
            {
                //No update
                ProgressForm.Close();
                FailAction("No Update detected");
                return;
            }
            if (!Handler.IsUpdate(mHandler.SoftwareUpdate))
            {
                //Already up to date
                ProgressForm.Close();
                FailAction("You are currently running the latest version of " + Application.ProductName);
                return;
            }

            WebClient wclient = new WebClient();

            // Both handlers capture the locals DownloadComplete and Progress, which the compiler
            // hoists into a shared closure, so their writes are seen by the wait loops below.
            wclient.DownloadFileCompleted += new AsyncCompletedEventHandler(delegate (object sender, AsyncCompletedEventArgs e)
            {
                DownloadComplete = true;
                // Transfer failures arrive here rather than as exceptions from DownloadFileAsync,
                // so the catch blocks below do not see them.
                if (e.Error != null)
                {
                    Progress.Error = e.Error.Message;
                }
                ProgressForm.UpdateDownloadProgress(Progress);
            });

            wclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(delegate (object sender, DownloadProgressChangedEventArgs e)
            {
                try
                {
                    Progress.Progress = e.ProgressPercentage;
                }
                catch
                {
                    Progress.Progress = -1;
                }
                ProgressForm.UpdateDownloadProgress(Progress);
            });

            //Define download locations
            string UpdatePath = null;
            string InstallerPath = null;
            string SavePath = null;
            string FileName = null;

            // An unrecognised name matches no case, leaving UpdatePath null and ManualUpdateNeeded
            // true.
            switch (Application.ProductName.ToLower())
            {
                case "testmonkey":
                    UpdatePath = "http://www.software-updates.example/software_update/testmonkey2/setup.exe";
                    InstallerPath = "http://www.software-updates.example/software_update/testmonkey2/TestMonkey2 Installer.msi";
                    SavePath = Path.GetTempPath();
                    FileName = "setup.exe";
                    ManualUpdateNeeded = true;
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    UpdatePath = "http://www.software-updates.example/software_update/updater/Torridon Updater.exe";
                    InstallerPath = null;
                    SavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    FileName = "Torridon Updater.exe";
                    ManualUpdateNeeded = false;
                    break;
                case "torridon terminal":
                    UpdatePath = "http://www.software-updates.example/software_update/terminal/Torridon Terminal.exe";
                    InstallerPath = null;
                    SavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    FileName = "Torridon Terminal.exe";
                    ManualUpdateNeeded = false;
                    break;
            }

            // For example, the Torridon Terminal running from under Program Files stops here,
            // while an unknown product skips this check because ManualUpdateNeeded is still true
            // and fails at the null UpdatePath check instead.
            if (!ManualUpdateNeeded && Assembly.GetExecutingAssembly().CodeBase.Contains("Program Files"))
            {
                FailAction(Application.ProductName + " is an .exe file within TestMonkey and cannot be updated alone\n\n" +
                    "Please update TestMonkey and " + Application.ProductName + " will be updated too");
                return;
            }

            // The form is shown before the unknown-product check, which is why that branch closes
            // it again.
            ProgressForm.Show();

            if (UpdatePath == null)
            {
                //Unknown product
                ProgressForm.Close();
                FailAction(Application.ProductName + " is not a recognised software");
                return;
            }

            //Download setup file
            try
            {
                // FileCount is set to 2 for every product, including those that download only one
                // file.
                Progress.FileCount = 2;
                Progress.FileName = FileName;
                Progress.FileNum = 1;
                Progress.Progress = 0;
                ProgressForm.BringToFront();
                ProgressForm.UpdateDownloadProgress(Progress);
                // Reset before each download so the loop waits for this transfer's completion
                // event, not an earlier one.
                DownloadComplete = false;
                wclient.DownloadFileAsync(new Uri(UpdatePath), Path.Combine(SavePath, FileName));
                // Spins on this thread, refreshing the form until the completion handler flips the
                // captured flag.
                while (DownloadComplete == false)
                {
                    ProgressForm.UpdateDownloadProgress(Progress);
                }
            }
            catch
            {
                // Reached only for exceptions thrown while starting the download, such as an
                // invalid Uri or save path.
                ProgressForm.Close();
                FailAction("An error occurred during download of the setup file");
                return;
            }

            if (Application.ProductName.ToLower() == "testmonkey")
            {
                //Download Installer file
                try
                {
                    Progress.FileName = "TestMonkey2 Installer.msi";
                    Progress.FileNum = 2;
                    Progress.Progress = 0;
                    ProgressForm.UpdateDownloadProgress(Progress);
                    DownloadComplete = false;
                    // Path.GetTempPath returns a path ending in a separator, so plain
                    // concatenation still names a file inside the temp folder.
                    wclient.DownloadFileAsync(new Uri(InstallerPath), SavePath + "TestMonkey2 Installer.msi");
                    while (DownloadComplete == false)
                    {
                        ProgressForm.UpdateDownloadProgress(Progress);
                    }
                }
                catch
                {
                    ProgressForm.Close();
                    FailAction("An error occurred during download of the Installer file");
                    return;
                }
            }
            // Points at the setup file, not the installer, because Install launches the setup,
            // which runs alongside the .msi saved in the same temp folder.
            Progress.UpdatePath = Path.Combine(SavePath, FileName);
            // Setting both fields in one final update lets the form tell a finished download apart
            // from the progress updates before it.
            Progress.DownloadComplete = true;
            ProgressForm.UpdateDownloadProgress(Progress);
        }

    }
}
