/*
 * Checks whether a newer build of the running application is published. SearchForSoftwareUpdates
 * starts a background thread that fetches a plain version string from an address chosen by product
 * name and hands it to SoftwareUpdateHandler, which parses it into a Version and compares it with
 * Application.ProductVersion. The thread signals completion through the handler's volatile
 * UpdateHasBeenFound flag, and a one-second Windows Forms timer on the UI thread polls that flag,
 * then shows a message box and, if the user agrees, invokes the install callback. Once a result is
 * held, later searches report it again without fetching.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Class to check for a new Monkey version
    /// </summary>
    public class SoftwareUpdateHandler
    {
        /// <summary>
        /// Replaced on each CreateUpdate call; before any scan it is an empty record whose
        /// BuildVersion is null.
        /// </summary>
        private SoftwareUpdateInfo mLatestUpdate;
        /// <summary>
        /// Volatile because the scan thread writes it and the UI timer reads it.
        /// </summary>
        private volatile bool mUpdateHasBeenFound;
        private readonly Version mCurrentVersion;

        internal SoftwareUpdateHandler(string CurrentVersion)
        {
            mCurrentVersion = new Version( CurrentVersion );
            mLatestUpdate = new SoftwareUpdateInfo();
            mUpdateHasBeenFound = false;
        }

        internal SoftwareUpdateInfo CreateUpdate(string UpdateSetup)
        {
            SoftwareUpdateInfo UpdateInfo = new SoftwareUpdateInfo();
            // The new record becomes the latest before parsing, so even a failed parse replaces
            // the earlier result.
            mLatestUpdate = UpdateInfo;
            try
            {
                // A parse failure is swallowed and leaves BuildVersion null, which IsValidUpdate
                // treats as invalid.
                UpdateInfo.BuildVersion = new Version(UpdateSetup);
            }
            catch
            {

            }

            return UpdateInfo;
        }

        internal bool  IsValidUpdate(SoftwareUpdateInfo Update)
        {
            return (Update.BuildVersion != null);
        }

        internal bool IsUpdate(SoftwareUpdateInfo Update)
        {
            // Version compares component by component, so 2.1.0 is newer than 2.0.9.
            return (IsValidUpdate(Update) && Update.BuildVersion > mCurrentVersion);
        }

        internal SoftwareUpdateInfo SoftwareUpdate
        {
            get { return mLatestUpdate; }
        }

        internal bool UpdateHasBeenFound
        {
            get { return mUpdateHasBeenFound; }
            set { mUpdateHasBeenFound = value; }
        }
    }

    public class SearchForSoftwareUpdates
    {
        private bool mWaitingForSoftwareCheckResult;
        private System.Windows.Forms.Timer mSoftwareUpdateScanTimer;
        private SoftwareUpdateHandler mSoftwareUpdateChecker;
        private ModuleSelectorScreen mSelectionScreen;
        private Action<SoftwareUpdateHandler> mInstallOption;

        /// <summary>
        /// Set when a scan thread starts and cleared by the timer once the result arrives, so
        /// repeated calls do not start parallel scans.
        /// </summary>
        private bool mScanIsUnderway;

        public SearchForSoftwareUpdates(ModuleSelectorScreen Screen, Action<SoftwareUpdateHandler> InstallAction)
        {
            Trace.TraceInformation("AvailableUpdates.SearchForSoftwareUpdates: Creating update checker");
            //init variables
            mSelectionScreen = Screen;
            mInstallOption = InstallAction;
            mSoftwareUpdateChecker = new SoftwareUpdateHandler(Application.ProductVersion);
        }

        /// <summary>
        /// Called to check the Product page for the newest version
        /// </summary>
        public void SearchForUpdate(bool WaitingForResponse)
        {
            Trace.TraceInformation("AvailableUpdates.SearchForUpdate: Starting update search");
            mWaitingForSoftwareCheckResult = WaitingForResponse;

            if (mSoftwareUpdateChecker.UpdateHasBeenFound)
            {
                Trace.TraceInformation("AvailableUpdates.SearchForUpdate: update info was found");
                //if the information has already been gathered then no further scanning is needed, just display it
                if (mSoftwareUpdateChecker.IsValidUpdate(mSoftwareUpdateChecker.SoftwareUpdate) &&
                    mSoftwareUpdateChecker.IsUpdate(mSoftwareUpdateChecker.SoftwareUpdate))
                {
                    UpdateWasFound(mSoftwareUpdateChecker.SoftwareUpdate);
                }
                else
                {
                    UpdateNotFound(mSoftwareUpdateChecker.SoftwareUpdate);
                }
            }
            else
            {
                //perform the scan here

                //skip if a scan is already underway
                if (mScanIsUnderway)
                    return;

                // Created once; on later scans the tick has stopped it, and the line below
                // re-enables it.
                if (mSoftwareUpdateScanTimer == null)
                {
                    mSoftwareUpdateScanTimer = new System.Windows.Forms.Timer();
                    mSoftwareUpdateScanTimer.Interval = 1000;
                    mSoftwareUpdateScanTimer.Tick += new EventHandler(softwareUpdatescanTimer_Tick);
                    mSoftwareUpdateScanTimer.Start();
                }

                if (!mSoftwareUpdateScanTimer.Enabled)
                    mSoftwareUpdateScanTimer.Enabled = true;
            
                // Cleared before the thread starts so the timer waits for this scan's result
                // rather than reporting an old one.
                mSoftwareUpdateChecker.UpdateHasBeenFound = false;

                //create the scan thread and start scanning
                Trace.TraceInformation("AvailableUpdates.SearchForUpdate: Starting update search thread");

                //passes the checker object and the product name to scan for in a delegate
                var UpdateTarget = new System.Collections.Generic.Dictionary<string, object>();
                // Both values travel in one dictionary because the thread start method takes a
                // single object.
                UpdateTarget.Add("Checker", mSoftwareUpdateChecker);
                UpdateTarget.Add("Software", Application.ProductName);

                var ScanForUpdateThread = new Thread(StartUpdateScan)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest,
                };
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                ScanForUpdateThread.Name = "Update" + Application.ProductName;

                mScanIsUnderway = true;
                ScanForUpdateThread.Start(UpdateTarget);
            }
        }

        /// <summary>
        /// Does the actual scan for new updates online
        /// </summary>
        private void StartUpdateScan(object Params)
        {
            var ParamsDictionary = (System.Collections.Generic.Dictionary<string, object>)Params;
            SoftwareUpdateHandler Checker = (SoftwareUpdateHandler)ParamsDictionary["Checker"];
            string Software = (string)ParamsDictionary["Software"];

            // Update begins as the handler's current record, so a failure before CreateUpdate
            // writes its error onto that previous record, which SoftwareUpdate then returns.
            SoftwareUpdateInfo Update = Checker.SoftwareUpdate;
            string ScanServer = "";

            //select server by the product name
            switch (Software.ToLower())
            {
                case "testmonkey":
                    ScanServer = "http://www.renmeza.example/software_update/testmonkey2/current_version.txt";
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    ScanServer = "http://www.renmeza.example/software_update/updater/current_version.txt";
                    break;
                case "torridon terminal":
                    ScanServer = "http://www.renmeza.example/software_update/terminal/current_version.txt";
                    break;
            }
            
            try
            {
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Creating web request");
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(ScanServer);
                HttpRequestCachePolicy NoCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
                Request.CachePolicy = NoCachePolicy;

                if (Request.Headers == null)
                {
                    Request.Headers = new WebHeaderCollection();
                }

                Request.Method = "GET";

                string UpdateNumber;
                using (WebResponse Response = Request.GetResponse()) UpdateNumber = new StreamReader(Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Update web request returned");
                Update = Checker.CreateUpdate(UpdateNumber);

                // An unparsable version string becomes an error record instead of a silent
                // no-update.
                if (!Checker.IsValidUpdate(Update) && Update.Error == null)
                    Update.Error = "Error: Discovered update is not valid";
            }
            catch (Exception ConnectException)
            {
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Exception:" + ConnectException.Message);
                Update.Error = "Error: Scan failed to initialise";
            }

            // Set after success and failure alike, so the timer always gets a result to report.
            Checker.UpdateHasBeenFound = true;
        }

        /// <summary>
        /// Occurs throughout the software update search thread running, loops until there is a result which then
        /// is reported
        /// </summary>
        private void softwareUpdatescanTimer_Tick(object sender, EventArgs e)
        {
            Trace.TraceInformation("AvailableUpdates.softwareUpdatescanTimer_Tick: Update timer scan tick");

            // Runs on the UI thread, so the message boxes below are shown there.
            if (mSoftwareUpdateChecker.UpdateHasBeenFound)
            {
                mSoftwareUpdateScanTimer.Stop();
                mScanIsUnderway = false;

                SoftwareUpdateInfo Update = mSoftwareUpdateChecker.SoftwareUpdate;

                if (Update.Error != null)
                {
                    UpdateNotFound(Update);
                    return;
                }

                if (mSoftwareUpdateChecker.IsUpdate(Update))
                {
                    UpdateWasFound(Update);
                }
                else
                {
                    UpdateNotFound(Update);
                }
            }
        }

        /// <summary>
        /// Informs the user that an update was found, asks for install / download
        /// </summary>
        private void UpdateWasFound(SoftwareUpdateInfo Update)
        {
            string Options = null;

            // An unlisted product name leaves Options null, and the prompt then ends with no
            // question.
            switch (Application.ProductName.ToLower())
            {
                case "testmonkey":
                    Options = "Install now?";
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    Options = "Download now?";
                    break;
                case "torridon terminal":
                    Options = "Download now?";
                    break;
            }

            if (MessageBox.Show(Application.ProductName + " " + Update.BuildVersion.ToString() +
                                " is available.\n\n" + Options, Application.ProductName + " Update Available", 
                                                                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                mInstallOption.Invoke(mSoftwareUpdateChecker);
            }
        }

        /// <summary>
        /// informs the user that no update was found, or that app is up to date
        /// </summary>
        private void UpdateNotFound(SoftwareUpdateInfo Update)
        {
            // Only explicit checks tell the user about errors or being up to date; background
            // checks stay silent.
            if (mWaitingForSoftwareCheckResult)
            {
                if (Update.Error != null)
                {
                    MessageBox.Show(Update.Error, "An Error Occurred when Searching for Updates", MessageBoxButtons.OK);
                }
                else
                {
                    MessageBox.Show(Application.ProductName + " is up to date");
                }
            }
        }
    }
}
