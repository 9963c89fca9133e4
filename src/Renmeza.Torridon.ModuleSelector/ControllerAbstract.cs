/*
 * Provides the base form for the module-selection front end. It builds one device locator and
 * routes the locator's discovery, change, controller-scan and removal events to handlers. Those
 * handlers notify derived classes through abstract hooks and refresh the ModuleSelectorScreen,
 * while screen-specific behaviour is left to subclasses. A device can also be chosen at launch:
 * command-line or URL arguments fill commandLineDevice, and commandLineStart then finds that
 * device over REST and opens it directly. The nested static ExternalAccessControl runs a
 * background thread that reads registry settings and polls an HTTP access-control server about the
 * registered device. It reports results through a shared event and through per-caller result bags.
 */
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Terminal;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Renmeza.Torridon.ModuleSelector {
    /// <summary>
	/// A Controller that manages the presentation of the Module Selector and the attached windows such as the Notepad for sending commands.
	/// This controller will handle lose of connection and inform it's supervising Controller of a change has been made.
	/// </summary>
	[ TypeDescriptionProvider( typeof( DescriptionProvider <ControllerAbstract,Form> ) ) ]
    public abstract class ControllerAbstract : Form {
        /// <summary>
        /// Created at the end of the constructor, after the locator events are already subscribed.
        /// For that reason three of the locator handlers test it for null before using it.
        /// </summary>
        protected ModuleSelectorScreen mSelectionScreen;
        /// <summary>
        /// The single locator used by every scan in this class. A USB scan on one thread and a
        /// reconnect scan on a BackgroundWorker both act on this same instance, including
        /// ClearAllFoundDevices and StopScans.
        /// </summary>
        protected LocateDevices mDevLocator;
        protected SearchForSoftwareUpdates mSoftwareUpdateChecker;
        protected ModuleDiconnectedMessageBoxHandler mDisconnectionMessages;

        protected internal String mHelpNamespace; // This is set when a device is requested to be open by the ModuleSelectorScreen

        /// <summary>
        /// Must be assigned by the ShowSettingsScreen override, because ShowAliasSettings calls
        /// OpenAliasSettings on it immediately after ShowSettingsScreen returns.
        /// </summary>
        protected SettingsScreen mOpenSettingsScreen;

        /// <summary>
        /// Lists the devices on which SearchForLanPic got "OK" to the LAN terminal-on command.
        /// SearchForLanPic skips devices already in the list, and HideVisibleLanPics sends the off
        /// command to every entry when the form closes.
        /// </summary>
        private List<AttachedDevice> mDevicesWithVisibleLanPics;

        protected bool mAdvancedMode; // This indictaes whether the application should show multi channel modules
        protected bool mKeepControllerOpen; // Indicates that if the ModuleSelectorScreen closes, that it shouldn't stop the Application
        protected bool mSettingsScreenIsActive;
        protected bool mRescanOnChange; // Want to rescan when a change in connection is reported

        /// <summary>
        /// Static, so it is shared by every controller instance, and each constructor sets it back
        /// to false.
        /// </summary>
        public static bool mInternal;

        protected BackgroundWorker mTryForReconnect;

        /// <summary>
        /// This is the set and get access for all classes that inheirt ControllerAbstract when they require a module that has been selected via a commmand line.
        /// </summary>
        public CommandLineDevice commandLineDevice;
        /// <summary>
        /// Holds the target parsed from the launch arguments. The address is empty when none was
        /// given, and a port of -1 means no port. splashScreen starts null and is closed by
        /// ClearCmdLineDevice when a caller has set it.
        /// </summary>
        public class CommandLineDevice
        {
            public string iPAddress;
            public string controller;
            public int portNo;
            public Form splashScreen;

            public CommandLineDevice(string iPAddress, string controller, int portNo)
            {
                this.iPAddress = iPAddress;
                this.controller = controller;
                this.portNo = portNo;
                splashScreen = null;
            }
        }

        /// <summary>
        /// Set only by Stop, just before the access-control poller is told to terminate and the
        /// application exits.
        /// </summary>
        public bool exitRequested;

        #region Methods that must be overridden

        public abstract List<AttachedDemoDevice> LoadDemoDevices();
        /// <summary>
        /// commandLineStart calls this for each array sub-device whose address matches the
        /// requested port, after the sub-device has been identified.
        /// </summary>
        public abstract void PhysicalDeviceSelected( AttachedDevice Device, EnumeratedDeviceTarget.CommsType ConnectionType );
        public abstract void DemoDeviceSelected( AttachedDemoDevice DemoDevice, String Revision );
        public abstract String GetDeviceName( String SerialNumber );
        public abstract void ExceptionThrown( Form ClosingForm, Exception Ex ); // Inform Upstream Controller of Exception
        /// <summary>
        /// Call from the ChildForm_Closed to try and re-aquire the Terminal connection on the Device and close (dispose of) the Form
        /// </summary>
        /// <param name="ChildScreen"></param>
        protected abstract void TryToReconnect( Form ChildScreen );
        #endregion

        #region public abstract methods

        public abstract void ChildForm_Closed( object sender, FormClosedEventArgs e );
        protected internal abstract void Check_DemoListToggle( bool Check );
        protected internal abstract void Check_AdvancedMode( bool Check );
        #endregion

        //==============================================================================================================================

        #region protected internal abstract methods

        protected internal abstract void InformWindowsOfConnectionChange( AttachedDevice Device, ConnectionsChangedEventArgs ConnectionChange );
        /// <summary>
        /// DeviceTimeoutOccurred calls this with a one-element list holding the timed-out device's
        /// own target.
        /// </summary>
        protected internal abstract void InformWindowsOfLostConnections( AttachedDevice Device, List<EnumeratedDeviceTarget> ConnectionsLost );
        protected internal abstract void EnableAdvancedOption( Boolean Enabled );
        protected internal abstract String SwitchToBootMode( List<AttachedDevice> DevicesToSwitch );
        #endregion

        //==============================================================================================================================

        #region Abstracts for loading the Settings Screen
        public abstract void SoftwareUpdateSearchRequest( bool WaitingForResponse );
        public abstract void OpenUpdater();
        /// <summary>
        /// Receives the form to return to. ShowAliasSettings passes the selection screen here.
        /// </summary>
        public abstract void ShowSettingsScreen( Form OriginalScreen );
        /// <summary>
        /// Called with no argument at the end of the constructor, and again from
        /// Settings_FormClosed when the settings screen reports changes.
        /// </summary>
        protected abstract void SetScreenSettings( Object Type = null );
        /// <summary>
        /// Assigned to SettingsScreen.GetDefaultConnectionPreferences in the constructor, so the
        /// settings screen calls back into the derived class for its defaults.
        /// </summary>
        protected abstract void InitialiseConnectionPreferenceSetting();
        /// <summary>
        /// Called in the constructor after the selection screen exists and before
        /// SetScreenSettings.
        /// </summary>
        protected abstract void MergeApplicationAliasSettings();

        #endregion

        //==============================================================================================================================

        #region Toolbar Abstracts
        /// <summary>
        /// Must be called within the Child Clas to load all buttons to be added to the application's Toolstrip
        /// </summary>
        protected abstract void InitializeComponent();
        /// <summary>
        /// The ToolStrip item's items
        /// </summary>
        protected abstract ToolStripItem [] ToolbarItems { get; }
        /// <summary>
        /// Handles all of the clicks made to the Toolstrip buttons
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void MsToolbar_ItemClicked( Object sender, ToolStripItemClickedEventArgs e );
        #endregion

        //==============================================================================================================================

        #region Command Linge Parsing

        protected void parseCommandLineArgs(string[] cmdLineArgs)
        {
            // These defaults mean "not supplied". commandLineStart does nothing for an empty
            // address and skips the sub-device search when the port is -1.
            string iPAddress = "";
            string controller = "";
            int portNo = -1;

            int i = 0;
            try
            {
                for (; i < cmdLineArgs.Length; i++)
                {
                    if (cmdLineArgs[i].ToLower().Equals("-a"))
                    {
                        iPAddress = cmdLineArgs[++i];
                    }
                    if (cmdLineArgs[i].ToLower().Equals("-c"))
                    {
                        controller = cmdLineArgs[++i];
                    }
                    if (cmdLineArgs[i].ToLower().Equals("-p"))
                    {
                        portNo = int.Parse(cmdLineArgs[++i]);
                    }
                }
                // Reached only if the whole loop finished. A flag with no value after it, or a
                // non-numeric port, throws, and the exception is swallowed, so commandLineDevice
                // keeps its previous value.
                commandLineDevice = new CommandLineDevice(iPAddress, controller, portNo);

            }
            catch (Exception) { }
        }

        protected void parseURLArgs(string urlParams)
        {
            string iPAddress = "";
            string controller = "";
            int portNo = -1;

            int i = 0;

            string[] split = Regex.Split(urlParams, "/");

            // With fewer than three segments there is no host part, so commandLineDevice is left
            // untouched.
            if (split.Length > 2)
            {

                string[] ipAndPort = Regex.Split(split[2], "%20");

                try
                {
                    //extract IP and port
                    while (i < ipAndPort.Length)
                    {
                        // The test is > 0 rather than >= 0, so a piece that begins with ':' has no
                        // address before the colon and is passed over.
                        if (ipAndPort[i].IndexOf(':') > 0)
                        {
                            string[] portStrAndIPAddress = Regex.Split(ipAndPort[i], ":");

                            // Only the text between the first and second colon is parsed as the
                            // port. A non-numeric port throws and is swallowed before
                            // commandLineDevice is assigned.
                            portNo = int.Parse(portStrAndIPAddress[1]);
                            iPAddress = portStrAndIPAddress[0];
                            break;
                        }
                        i++;
                    }

                    // If no piece held a colon, this still stores a device with an empty address
                    // and port -1, which commandLineStart then ignores.
                    commandLineDevice = new CommandLineDevice(iPAddress, controller, portNo);
                }
                catch (Exception) { }

            }
        }
        #endregion

        //==============================================================================================================================

        public void Stop()
        {
            // Terminate ends the access-control polling loop at its next check, and it is set
            // before the message loops are told to exit.
            Trace.TraceInformation("InternalController.Stop, Exit ordered");
            // Parent is asking us to quit - parent has deemed that we can quit, no further checks needed 
            exitRequested = true;
            ExternalAccessControl.Terminate = true;
            Application.Exit();
        }

        /// <summary>
        /// Reflects the static flag that ProcessQuery and the connection-fail event set once the
        /// access server cannot be reached under the retry rules.
        /// </summary>
        public bool AccessControlServerConnectFail
        {
            get
            {
                return ExternalAccessControl.ServerConnectFail;
            }
        }

        public bool ExitOnAccessControlServerConnectFail
        {
            get
            {
                // True when bit 16 of the registry AccessControl value asked for the server-level
                // authorization check.
                return ExternalAccessControl.AccessControlCheckServer;
            }
        }
        public bool AccessControlRequiresExit
        {
            get
            {
                // True only when the server connection has failed and the configuration requires
                // the server check, so callers can use this single flag to decide to exit.
                return AccessControlServerConnectFail && ExitOnAccessControlServerConnectFail;
            }
        }


        #region private data

        /// <summary>
        /// Both timestamps start at construction time. As a result, a USB event within 500 ms of
        /// construction does not start a scan.
        /// </summary>
        private DateTime mLastUsbEvent = DateTime.Now;
        private DateTime mLastUsbScan = DateTime.Now;
        /// <summary>
        /// These are separate locks: two guard the timestamp properties, and mUsbEventLock
        /// serialises the 500 ms test and the scan in UsbDeviceChange.
        /// </summary>
        private object mLastUsbEventLock = new object();
        private object mUsbEventLock = new object();
        private object mUsbScanLock = new object();
        protected object mOpenScreensLock = new object();
        #endregion

        //==============================================================================================================================

        #region constructors

        protected ControllerAbstract() {


            //=================================
            // Object instantiation
            //=================================

            LocateParameters parameters = new LocateParameters();

            // The locator calls these when it needs a user id and when it is cleared. The
            // needed-callback marshals the prompt onto this form's UI thread.
            parameters.openParameters.userAccesControlClearedCallback = UserAccesControlClearedCallback;
            parameters.openParameters.userAccesControlNeededCallback = UserAccesControlNeededCallback;

            mDevLocator = new LocateDevices( parameters );

            // The handlers are attached before the selection screen is created at the end of this
            // constructor. Any event raised in between reaches them while mSelectionScreen is
            // still null.
            mDevLocator.NewDeviceWasDiscovered += NewDeviceWasDiscovered;
            mDevLocator.DeviceConnectionsWereChanged += DeviceConnectionsChanged;
            mDevLocator.ControllerScanComplete += ArrayControllerScanComplete;
            mDevLocator.DeviceWasRemoved += DeviceWasRemoved;

            mDisconnectionMessages = new ModuleDiconnectedMessageBoxHandler();

            // Reading Handle forces the window handle to be created now. The Invoke calls made
            // from other threads (the user-id prompt and the install-failure message) need that
            // handle to marshal to.
            IntPtr ptr = Handle;

            // The derived override runs here, before the derived constructor body, so it must not
            // depend on fields that the derived constructor sets.
            InitializeComponent();

            try {
                mInternal = false;
            }
            catch {
                mInternal = false;
            }

            mKeepControllerOpen = false;
            mRescanOnChange = false;

            mDevicesWithVisibleLanPics = new List<AttachedDevice>();

            // Read from the saved application settings, so the last advanced-mode choice carries
            // over between runs.
            mAdvancedMode = global::Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.AdvancedMode;
            SettingsScreen.GetDefaultConnectionPreferences = InitialiseConnectionPreferenceSetting;
            // ToolbarItems is read from the derived class here, which again happens while only the
            // base construction has run.
            mSelectionScreen = new ModuleSelectorScreen( this, mDevLocator, ToolbarItems );
            MergeApplicationAliasSettings();
            SetScreenSettings();

        }


        /// <summary>
        /// Shows the id prompt with the previously tried id. Only a result above zero (OK with
        /// exactly 8 characters) stores the new id and marks access set. Cancel (-1) and closing
        /// the window (0) mark it not set.
        /// </summary>
        public void getUserAccessId( UserAccesControlInfo uacc )
        {
            if ( Prompt.ShowDialog( "Enter 8 Character Id:", uacc.id ) > 0 )
            {
                uacc.id = Prompt.id;
                uacc.userAccesControlState = UserAccesControlState.UserAccessSet;
            }
            else
            {
               uacc.userAccesControlState = UserAccesControlState.UserAccessNotSet;
            }
        }

        /// <summary>
        /// Runs on the locator's thread. Invoke blocks that thread until the dialog on the UI
        /// thread has closed, so uacc is already updated when it is returned.
        /// </summary>
        protected UserAccesControlInfo UserAccesControlNeededCallback(UserAccesControlInfo uacc)
        {
            this.Invoke( new Action( ( ) => { getUserAccessId( uacc ); }) );

            return uacc;
        }

        /// <summary>
        /// Returns the info unchanged; clearing access control needs no UI here.
        /// </summary>
        protected UserAccesControlInfo UserAccesControlClearedCallback(UserAccesControlInfo uacc)
        {
            return uacc;
        }

        #endregion

        //==============================================================================================================================

        #region Starting downloading and updating a device

        protected void UpdateSoftware( SoftwareUpdateHandler Handler )
        {
            // Indicate that there is no point reloading the Module List - there's going to be a reboot and therefore no change!
            mSelectionScreen.DoNotReload = true;

            // SoftwareInstallFail is passed as the failure callback. It may be called from any
            // thread and re-enables list reloading.
            InstallSoftwareUpdate UpdateTask = new InstallSoftwareUpdate( Handler, SoftwareInstallFail );

            UpdateTask.Run();

            // We do not close the Multi Selector screen here
            // It will get closed when there are no longer any applications referencing it

        }

        /// <summary>
        /// When called off the UI thread, this re-enters itself through Invoke, so the message box
        /// and the DoNotReload reset always happen on the UI thread. Invoke is synchronous, so the
        /// calling thread waits for the user to dismiss the box.
        /// </summary>
        public void SoftwareInstallFail( String Error )
        {
            // Cannot know which thread will call this function - need to make sure we are on the Main Thread
            if ( InvokeRequired )
            {
                // If this is not the main thread (anything apart from the user) then we must call Invoke

                this.Invoke( new softwareInstallFailCallback( SoftwareInstallFail ), new object [] { Error } );

                return;
            }

            MessageBox.Show( Error, "Unable to Install Update", MessageBoxButtons.OK, MessageBoxIcon.Error );

            // Turn back on the Module Selector so that if the user cancels the Update, they can continue working
            // if the Update succeeds then the reboot will shut down the app and close this form
            mSelectionScreen.DoNotReload = false;
        }

        /// <summary>
        /// Signature matching SoftwareInstallFail so it can be passed to Invoke.
        /// </summary>
        private delegate void softwareInstallFailCallback ( String Error );

        #endregion

        //==============================================================================================================================

        #region Child Forms Events

        // Helper function - the ModuleSelectorScreen, to indicate that the instance of Module Selecor will contine to be the only active form
        // This should be happen only before the calling Form is to close.
        public void ChildFormChangeModule( Form ClosingScreen )
        {
			// The handle is checked first because marshalling needs one. The call then re-enters
			// on the UI thread with the same form, and without a handle it runs directly.
			if (IsHandleCreated && InvokeRequired) {
				Invoke(new ChildFormChangeModuleDelegate(ChildFormChangeModule), ClosingScreen);
			}
			else
            {
                // Don't close the Applcation in its entirity
                mKeepControllerOpen = true;
                // The order is: hide the child, show and repaint the selector, pump pending
                // messages so it is drawn, then close the child. mKeepControllerOpen was set
                // before any of this.
                ClosingScreen.Hide();
                mSelectionScreen.Show();
                mSelectionScreen.Refresh();
                Application.DoEvents();
                ClosingScreen.Close();

                // The device list is reloaded only after the child form has been closed.
                mSelectionScreen.LoadPhysicalDeviceList();
            }
        }

        private delegate void ChildFormChangeModuleDelegate ( Form ClosingScreen );
        #endregion

        //==============================================================================================================================

        #region public helper functions

        /// <summary>
        /// Device manager can inform all Child windows that a USB device has changed
        /// </summary>
        public void UsbDeviceChange()
        {
            // Returns early when the selector is hidden and mRescanOnChange is false. In that case
            // not even the event timestamp is recorded.
            if ( ! ( mSelectionScreen.Visible || mRescanOnChange ) )
            {
                return;
            }

            // Before locking and communicating with the Mode on a background thread
            // we try to only lock one thred per batch of changes that Windows triggers

            DateTime now = DateTime.Now;
            // The setter only moves the timestamp forward, so an older event arriving late cannot
            // rewind it.
            LastUsbEventTriggered = now;

            List<String> Errors;

            // Holding the lock across the 500 ms test, the timestamp update and the scan means two
            // event threads cannot both pass the test. Later events wait until ScanForDevices
            // returns, and then they see the new mark.
            lock ( mUsbEventLock )
            {
                List<EnumeratedDeviceTarget.CommsType> TypesToScan = new List<EnumeratedDeviceTarget.CommsType>() { EnumeratedDeviceTarget.CommsType.Usb };

                // We assume that for 500ms all USB Events are caused by a single user action
                // So on the first instance we scan our Modules for opening and connectivity
                // On all future instances we assume the USB event is connected to the initial scan
                if ( ( now - LastUsbEventScan ).TotalMilliseconds >= 500 )
                {
                    Trace.TraceInformation( "InternalController.InternalController(), SCAN STARTED on USB change" );
                    // Example: after a scan at 1000 ms, an event at 1300 ms is skipped (300 ms)
                    // and one at 1550 ms scans again (550 ms), moving the mark to 1550.
                    LastUsbEventScan = now;
                    // Scans USB targets only; the errors it returns are not reported from here.
                    mDevLocator.ScanForDevices( out Errors, TypesToScan );
                }
            }
        }
        #endregion

        //==============================================================================================================================

        #region Software Update helpers

        internal static bool DownloadUpdateFile( AttachedDevice Device )
        {
            // The folder dialog is built before the update lookup but shown only when update
            // information exists. A missing update therefore fails without asking for a folder.
            FolderBrowserDialog Loc = new FolderBrowserDialog();
            Loc.Description = "Select Save Location";
            Loc.RootFolder = Environment.SpecialFolder.Desktop;
            Loc.ShowNewFolderButton = true;

            ModuleUpdateInfo Update = ModuleUpdatesHandler.UpdateForDevice( Device.IdentityInfo );

            if ( Update == null )
            {
                MessageBox.Show( "Failed to load the information for the update", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
                return false;
            }

            // Cancel returns false with no message. Any other dialog result downloads into the
            // selected path.
            if ( Loc.ShowDialog() == DialogResult.Cancel )
            {
                return false;
            }

            try
            {
                // Any exception from the download becomes an error box and a false result.
                DownloadModuleUpdates.DownloadUpdate( Update, Loc.SelectedPath );
                MessageBox.Show( "The update pack has been downloaded sucessfully", "Download Complete", MessageBoxButtons.OK, MessageBoxIcon.Information );
                return true;
            }
            catch ( Exception ex )
            {
                MessageBox.Show( "Failed to download update pack\n" + ex.Message, "Download Failed", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return false;
            }
        }

        /// <summary>
        /// Unlike the single-device version, this asks for a folder once for each device that has
        /// update information, and it keeps going after failures.
        /// </summary>
        internal static bool DownloadUpdateFiles( List<AttachedDevice> Devices )
        {
            bool SuccessfullyDownloadedAtLeastOnePack = false;

            List<string> ErrorMessages = new List<string>();

            FolderBrowserDialog Loc = new FolderBrowserDialog();
            Loc.Description = "Select Save Location";
            Loc.RootFolder = Environment.SpecialFolder.Desktop;
            Loc.ShowNewFolderButton = true;

            foreach ( AttachedDevice Device in Devices )
            {
                ModuleUpdateInfo Update = ModuleUpdatesHandler.UpdateForDevice( Device.IdentityInfo );

                // A device with no update information gets its own warning box and is skipped. A
                // cancelled folder choice skips the device silently.
                if ( Update == null )
                {
                    MessageBox.Show( "Failed to load the information for the update", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
                }
                else if ( Loc.ShowDialog() != DialogResult.Cancel )
                {
                    try
                    {
                        DownloadModuleUpdates.DownloadUpdate( Update, Loc.SelectedPath );
                        SuccessfullyDownloadedAtLeastOnePack = true;
                    }
                    catch ( Exception ex )
                    {
                        // Each error is prefixed with the device's primary serial number and
                        // reported together with the others after the loop.
                        ErrorMessages.Add( Device.IdentityInfo.PrimarySerialNumber + ": " + ex.Message );
                    }
                }
            }

            // Example: failures for A and B show "Failed to Download all update Packs\nA: msg\n\t*
            // B: msg". The join puts a bullet only between entries, so the first entry has none.
            if ( ErrorMessages.Count > 0 )
                MessageBox.Show( "Failed to Download all update Packs\n" + String.Join( "\n\t* ", ErrorMessages.ToArray() ), "Download Errors", MessageBoxButtons.OK, MessageBoxIcon.Warning );

            // True if any pack downloaded, even when other devices failed or were skipped.
            return SuccessfullyDownloadedAtLeastOnePack;
        }

        #endregion

        //==============================================================================================================================

        #region Overflow to Settings Screen

        internal void ShowAliasSettings( string SerialNumber )
        {
            // Opens settings over the selector, then moves straight to the alias page for the
            // given serial number.
            ShowSettingsScreen( mSelectionScreen );
            mOpenSettingsScreen.OpenAliasSettings( SerialNumber );
        }

        /// <summary>
        /// Checks the devices in parallel with one task per device. Each task opens the connection
        /// and sends "conf eth term on"; on "OK" it sends "*rst" and records the device. Returns a
        /// bullet list of failures, or null when every device succeeded or was already recorded.
        /// </summary>
        internal String SearchForLanPic( List<AttachedDevice> DevicesToScan )
        {
            List<String> FailedDevices = new List<String>();
            // One lock guards both FailedDevices and mDevicesWithVisibleLanPics, because List<T>
            // does not support concurrent writers.
            Object ListLock = new object();

            System.Threading.Tasks.Parallel.ForEach( DevicesToScan, ( Device ) =>
            {
                // If this device has presviously been seen as having a LAN PIC do not check it again
                lock ( ListLock )
                {
                    // Returning from the lambda skips only this device; the other parallel
                    // iterations continue.
                    if ( mDevicesWithVisibleLanPics.Contains( Device ) )
                    {
                        return;
                    }
                }

                // A failed open adds a message naming the connection type and serial number, and
                // skips the device.
                if ( !Device.OpenConnection() )
                {
                    lock ( ListLock )
                    {
                        FailedDevices.Add( "Failed to open a " + EnumHandler.GetDescriptionFromEnum( Device.DeviceTarget.DeviceComms ) + " connection to " + Device.IdentityInfo.PrimarySerialNumber );
                    }
                    return;
                }

                // Only the first line of the terminal response is checked. Anything other than
                // exactly "OK" is recorded as "no separate LAN Pic".
                if ( ( Device.ExecuteTerminalCommand( "conf eth term on" ) ).TerminalResponse [ 0 ] != "OK" )
                {
                    lock ( ListLock )
                    {
                        FailedDevices.Add( Device.IdentityInfo.PrimarySerialNumber + " does not have a separate LAN Pic" );
                    }
                }
                else
                {
                    // The device is added to the list only after the command succeeded and the
                    // reset was sent.
                    Device.ExecuteTerminalCommand( "*rst" );
                    lock ( ListLock )
                    {
                        mDevicesWithVisibleLanPics.Add( Device );
                    }
                }

                // Reached on both the OK and the not-OK path, so a connection opened above is
                // closed either way.
                Device.CloseConnection();
            } );


            if ( FailedDevices.Count > 0 )
            {
                // Example: two failures give "\t* first\n\t* second", ready to follow a heading
                // line in the caller's message.
                return "\t* " + string.Join( "\n\t* ", FailedDevices );
            }

            // The result is null rather than an empty string when there were no failures.
            return null;
        }

        /// <summary>
        /// Sends the off command and "*rst" to every recorded device in parallel. Open failures are
        /// gathered and shown in one box that asks the user to send the command by hand.
        /// </summary>
        internal void HideVisibleLanPics()
        {
            List<String> FailedDevices = new List<String>();
            Object ListLock = new object();

            // The tasks only read the device list, so only FailedDevices needs the lock.
            Parallel.ForEach( mDevicesWithVisibleLanPics, ( Device ) =>
            {
                if ( !Device.OpenConnection() )
                {
                    lock ( ListLock )
                    {
                        FailedDevices.Add( "Failed to open a " + EnumHandler.GetDescriptionFromEnum( Device.DeviceTarget.DeviceComms ) + " connection to " + Device.IdentityInfo.PrimarySerialNumber );
                    }
                    return;
                }

                // Responses are not checked here; only a failed open is reported.
                Device.ExecuteTerminalCommand( "conf eth term off" );
                Device.ExecuteTerminalCommand( "*rst" );

                Device.CloseConnection();
            } );

            if ( FailedDevices.Count > 0 )
            {
                MessageBox.Show( "\t* " + string.Join( "\n\t* ", FailedDevices ) + "\n\nPlease open the Device(s) in Torridon Terminal and issue the command\n\t\"CONF:ETH:TERM:OFF\"", "Failed to hide PICs", MessageBoxButtons.OK, MessageBoxIcon.Warning );
            }
        }

        #endregion

        //==============================================================================================================================

        #region Device Locator Event Handlers

        private void NewDeviceWasDiscovered( Object sender, ConnectionsChangedEventArgs e )
        {
            // Every discovered device gets the timeout handler, so a later timeout reaches
            // InformWindowsOfLostConnections.
            e.DeviceAffected.DeviceTimeout += DeviceTimeoutOccurred;

            // Derived windows are told first, whether or not the selector is visible.
            InformWindowsOfConnectionChange( e.DeviceAffected, e );

            // Array-controller sub-devices are left out of both the update search and the changes
            // flag.
            if ( mSelectionScreen != null && mSelectionScreen.Visible && !e.DeviceAffected.IsControllerSubDevice )
            {
                AttachedDevice thisDevice = sender as AttachedDevice;

                // Only devices whose information is complete are checked for module updates. The
                // search gets a one-item list and false as its second argument.
                if ( thisDevice.HasCompleteInformation )
                {
                    // Kick off a software update - but without a prompt!
                    SearchForModuleUpdates Search = new SearchForModuleUpdates( mSelectionScreen, false );
                    List<AttachedDevice> ModulesToUpdate = new List<AttachedDevice>();
                    ModulesToUpdate.Add( thisDevice );
                    Search.SearchForUpdate( ModulesToUpdate );
                }

                // Marks the selector's list as changed instead of reloading it here.
                mSelectionScreen.DeviceChangesWereMade = true;
            }
        }

        /// <summary>
        /// For a sub-device, the selector receives the parent controller together with its full
        /// current child list from the locator. Otherwise it receives just the changed device.
        /// </summary>
        private void DeviceConnectionsChanged( Object sender, ConnectionsChangedEventArgs e )
        {
            InformWindowsOfConnectionChange( e.DeviceAffected, e );

            if ( mSelectionScreen != null && mSelectionScreen.Visible )
            {
                if ( e.DeviceAffected.IsControllerSubDevice )
                {
                    AttachedDevice [] SubDevices = mDevLocator.FindChildren( e.DeviceAffected.ParentDevice );
                    mSelectionScreen.ControllerSubDevicesChanged( e.DeviceAffected.ParentDevice, SubDevices );
                }
                else
                {
                    mSelectionScreen.DeviceHasChanged( e.DeviceAffected );
                }
            }
        }

        /// <summary>
        /// Raised with the controller as sender once its sub-device scan ends. Each child found
        /// gets the timeout handler, the selector gets the new child list, and any scan error is
        /// only traced, not shown.
        /// </summary>
        private void ArrayControllerScanComplete( Object sender, EventArgs e )
        {

            AttachedDevice Controller = (AttachedDevice)sender;
            AttachedDevice [] SubDevices = mDevLocator.FindChildren( Controller );

            foreach ( AttachedDevice Device in SubDevices )
            {
                Device.DeviceTimeout += DeviceTimeoutOccurred;
            }

            mSelectionScreen.ControllerSubDevicesChanged( Controller, SubDevices );

            String Error = mDevLocator.ErrorForControllerScan( Controller );

            if ( Error != null )
            {
                Trace.TraceInformation( "ControllerAbstract.ArrayControllerScanComplete: Array Scan Error: " + Error );
            }
        }

        /// <summary>
        /// Follows the same routing as DeviceConnectionsChanged, but takes the device from sender
        /// rather than from the event arguments.
        /// </summary>
        private void DeviceWasRemoved( Object sender, ConnectionsChangedEventArgs e )
        {
            AttachedDevice DeviceAffected = sender as AttachedDevice;

            InformWindowsOfConnectionChange( DeviceAffected, e );

            if ( mSelectionScreen != null && mSelectionScreen.Visible )
            {
                if ( DeviceAffected.IsControllerSubDevice )
                {
                    AttachedDevice [] SubDevices = mDevLocator.FindChildren( DeviceAffected.ParentDevice );
                    mSelectionScreen.ControllerSubDevicesChanged( DeviceAffected.ParentDevice, SubDevices );
                }
                else
                {
                    mSelectionScreen.DeviceHasChanged( DeviceAffected );
                }
            }
        }

        /// <summary>
        /// Wraps the timed-out device's single target in a list so it fits the list-taking
        /// lost-connections hook.
        /// </summary>
        private void DeviceTimeoutOccurred( Object sender, EventArgs e )
        {
            AttachedDevice Device = (AttachedDevice)sender;

            List<EnumeratedDeviceTarget> ConnectionsLost = new List<EnumeratedDeviceTarget>();

            ConnectionsLost.Add( Device.DeviceTarget );

            InformWindowsOfLostConnections( Device, ConnectionsLost );
        }

        #endregion

        //==============================================================================================================================

        #region Settings Screen Management

        protected void Settings_FormClosed( Object sender, FormClosedEventArgs e )
        {
            // Expects to be attached to a SettingsScreen's FormClosed event; the cast throws for
            // any other sender.
            SettingsScreen Screen = (SettingsScreen)sender;

            Screen.Hide();
            mSelectionScreen.BringToFront();

            // Settings are reapplied only when the screen reports changes, and the physical list
            // is reloaded only outside demo mode.
            if ( Screen.ChangesHaveBeenMade )
            {
                SetScreenSettings();

                if ( ! mSelectionScreen.IsInDemoMode )
                {
                    mSelectionScreen.LoadPhysicalDeviceList();
                }
            }

            // Cleared last, so the flag stays set while the settings are applied and the list
            // reloads above.
            mSettingsScreenIsActive = false;
        }

        #endregion

        //==============================================================================================================================

        protected void TryForReconnection( Object sender, DoWorkEventArgs e )
        {
            // Rescans a single connection type on a BackgroundWorker thread and waits for the
            // locator to settle. e.Argument must be a dictionary with "Device", "Connection" and
            // "ParentConnection" entries. e.Result stays null on success or cancellation and holds
            // error text when a scan fails.
            List<EnumeratedDeviceTarget.CommsType> ConnectionTypesToTry = new List<EnumeratedDeviceTarget.CommsType>();
            List<String> ScanErrors;

            BackgroundWorker Worker = (BackgroundWorker)sender;
            Dictionary<String,Object> Arguments = (Dictionary<String,Object>)e.Argument;

            AttachedDevice Device = (AttachedDevice)( Arguments [ "Device" ] );
            AttachedDevice NewDevice;

            EnumeratedDeviceTarget.CommsType ConnectionType = (EnumeratedDeviceTarget.CommsType)( Arguments [ "Connection" ] );
            EnumeratedDeviceTarget.CommsType ParentConnectionType = (EnumeratedDeviceTarget.CommsType)( Arguments [ "ParentConnection" ] );


            mDevLocator.ClearAllFoundDevices();

            // Cancellation is checked between each long step (here, after the wait loops and
            // around the sub-device search) and returns with no result.
            if ( Worker.CancellationPending )
                return;

            String ErrorMessage;
            String CommsString;

            // Scanning for a Controller is the same as for Terminal
            if ( ConnectionType == EnumeratedDeviceTarget.CommsType.ArrayController )
            {
                // An array-controller module is reached through its controller, so the scan uses
                // the parent's link type, and the error text names that type.
                ConnectionTypesToTry.Add( ParentConnectionType );
                CommsString = EnumHandler.GetDescriptionFromEnum( ParentConnectionType );
            }
            else
            {
                ConnectionTypesToTry.Add( ConnectionType );
                CommsString = EnumHandler.GetDescriptionFromEnum( ConnectionType );
            }

            mDevLocator.ScanForDevices( out ScanErrors, ConnectionTypesToTry );

            // Example: two errors give "The following errors occurred when scanning for <type>
            // devices:\n\t* e1\n\t* e2", while a single error uses the singular "error".
            if ( ScanErrors.Count > 0 )
            {
                if ( ScanErrors.Count > 1 )
                {
                    ErrorMessage = "The following errors occurred when scanning for " + CommsString + " devices:\n\t* ";
                }
                else
                {
                    ErrorMessage = "The following error occurred when scanning for " + CommsString + " devices:\n\t* ";
                }

                ErrorMessage += string.Join( "\n\t* ", ScanErrors );

                e.Result = ErrorMessage;

                // Scans are stopped before the error is returned, so the locator is idle when the
                // worker finishes.
                mDevLocator.StopScans( false );

                return;
            }

            // Settling time after the scan ends: 1000 ms, or 3000 ms for Rest, Tcp and Telnet.
            int Delay = 1000;

            switch ( ConnectionType )
            {
                case EnumeratedDeviceTarget.CommsType.Rest:
                case EnumeratedDeviceTarget.CommsType.Tcp:
                case EnumeratedDeviceTarget.CommsType.Telnet:

                    {
                        Delay += 2000;
                        break;
                    }
            }

            ScanStautus LocatorScanState = mDevLocator.GetStatusOfScan();

            // Waits while the scan runs, then keeps waiting until Delay is used up; only 100 ms
            // steps taken after the scan has stopped count down. Example: a Tcp scan that ends
            // after 700 ms leads to about 700 + 3000 ms of sleeping before continuing.
            while ( ! Worker.CancellationPending && ( LocatorScanState == ScanStautus.Running || Delay > 0 ) )
            {
                Thread.Sleep( 100 );

                if ( LocatorScanState != ScanStautus.Running )
                    Delay -= 100; // Once the Module has been acquired subtract out ms from the delay

                LocatorScanState = mDevLocator.GetStatusOfScan();
            }

            // Scans are stopped whether the wait ended normally or through cancellation.
            mDevLocator.StopScans( false );

            if ( Worker.CancellationPending )
            {
                return;
            }

            // Only array-controller connections need a second stage. It finds the controller again
            // by the old parent's identity, switches it to the parent link type, and searches its
            // sub-devices.
            if ( ConnectionType == EnumeratedDeviceTarget.CommsType.ArrayController )
            {
                // Locate the Controller in the Locator
                NewDevice = mDevLocator.DeviceWithIdentity( Device.ParentDevice.IdentityInfo );

                if ( Worker.CancellationPending )
                {
                    return;
                }

                // Ask the Controller to open up the right port for us
                if ( NewDevice != null && NewDevice.ChangeConnectionType( ParentConnectionType ) )
                {
                    // Now we need to perform another scan for the Array Module we are trying to reconnect to
                    if ( Worker.CancellationPending )
                    {
                        return;
                    }

                    // Passes false as the second argument; ErrorMessage comes back null on success
                    // and holds error text otherwise.
                    mDevLocator.SearchForControllerSubDevices( NewDevice, false, out ErrorMessage );

                    if ( Worker.CancellationPending )
                    {
                        return;
                    }

                    if ( ErrorMessage != null )
                    {
                        ErrorMessage = "The following error occurred when scanning for " + NewDevice.IdentityInfo.PrimarySerialNumber +
                                       " sub devices:\n\t* " + ErrorMessage;

                        e.Result = ErrorMessage;

                        mDevLocator.StopScans( false );

                        return;
                    }

                    // Waits with no time limit until the locator reports no running scan and its
                    // status text no longer contains "ARRAY", or until cancellation.
                    while ( ( mDevLocator.GetStatusOfScan() == ScanStautus.Running || mDevLocator.ScanStatus.Contains( "ARRAY" ) ) && !Worker.CancellationPending )
                    {
                        Thread.Sleep( 100 );
                    }
                }
            }
        }

        //==============================================================================================================================

        #region Specific Closing Event Handlers

        protected void ControllerAbstract_FormClosing()
        {
            // Turn off visible LAN PICs
            HideVisibleLanPics();

            // The LAN PIC setting is turned off first, while the devices can still be reached, and
            // the locator is closed afterwards.
            mDevLocator.Close();
        }

        #endregion

        //==============================================================================================================================

        #region Public Access to data members

        /// <summary>
        /// We need access to the Selection Screen as some External WIndows may desire to share the screen
        /// </summary>
        public ModuleSelectorScreen SelectionScreen
        {
            get
            {
                return mSelectionScreen;
            }
        }

        /// <summary>
        /// Forward-only: under its own lock, the setter ignores any value that is not later than
        /// the stored one, so concurrent USB events keep the latest time.
        /// </summary>
        public DateTime LastUsbEventTriggered
        {
            get
            {
                lock ( mLastUsbEventLock )
                {
                    return mLastUsbEvent;
                }
            }
            set
            {
                lock ( mLastUsbEventLock )
                {
                    if ( value > mLastUsbEvent )
                    {
                        mLastUsbEvent = value;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same forward-only rule to the time of the last USB-triggered scan, which
        /// UsbDeviceChange compares against its 500 ms window.
        /// </summary>
        public DateTime LastUsbEventScan
        {
            get
            {
                lock ( mUsbScanLock )
                {
                    return mLastUsbScan;
                }
            }
            set
            {
                lock ( mUsbScanLock )
                {
                    if ( value > mLastUsbScan )
                    {
                        mLastUsbScan = value;
                    }
                }
            }
        }

        /// <summary>
        /// Finds REST targets at the given address, identifies the first one, and, if it is a
        /// controller and a port was given, opens each array sub-target under that port. Returns
        /// true if at least one sub-device reached PhysicalDeviceSelected. An empty address, no
        /// REST target, a non-controller root or port -1 all give false.
        /// </summary>
        public bool commandLineStart( CommandLineDevice commandLineDevice )
        {
            bool retVal = false;
            if ( !commandLineDevice.iPAddress.Equals( "" ) )
            {
                List<EnumeratedDeviceTarget> foundDevices = mDevLocator.LocateRestTargets( commandLineDevice.iPAddress );
                if ( foundDevices.Count > 0 )
                {
                    mDevLocator.SearchForDeviceAtIpAddress( new [] { commandLineDevice.iPAddress } );     // known to the locator, so that a reconnect finds it
                    // Only the first REST target found at the address is used as the root device.
                    AttachedDevice rootDevice = new AttachedDevice( foundDevices [ 0 ] );
                    rootDevice.LanTimeout = 3000;
                    mDevLocator.IdentifyTerminalDevice( rootDevice, false );
                    if ( rootDevice.IsController && commandLineDevice.portNo != -1 )
                    {
                        List<EnumeratedDeviceTarget> destList = mDevLocator.LocateArraySubTargets( rootDevice, true );
                        foreach ( EnumeratedDeviceTarget dest in destList )
                        {
                            // Matching on "<port>." rather than the bare number stops port 1 from
                            // matching addresses such as "12.0". Every matching target is opened,
                            // so each reaches PhysicalDeviceSelected in turn.
                            if ( dest.Address.StartsWith( commandLineDevice.portNo.ToString() + "." ) )
                            {

                                AttachedDevice foundDevice = mDevLocator.createControllerDeviceFromDeviceTarget( dest, rootDevice );
                                foundDevice.DeviceTimeout += DeviceTimeoutOccurred;
                                mDevLocator.IdentifyTerminalDevice( foundDevice, false );
                                EnumeratedDeviceTarget.CommsType comms = dest.DeviceComms;
                                PhysicalDeviceSelected( foundDevice, comms );
                                retVal = true;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Expects commandLineDevice to be non-null. It closes the splash form if one was attached
        /// and then drops the device.
        /// </summary>
        internal void ClearCmdLineDevice()
        {
            if ( commandLineDevice.splashScreen != null )
            {
                commandLineDevice.splashScreen.Close();
            }
            commandLineDevice = null;
        }


        #endregion

        #region Access Server

        /// <summary>
        /// Carries access-control notifications: the server and user, a display message, whether
        /// the application should terminate, and the web or general exception behind a failure.
        /// Strings default to empty, so handlers can test message.Length without null checks.
        /// </summary>
        public class AccessControllerEventArgs : EventArgs
        {
            public Boolean terminate = false;
            public String serverURL = "";
            public String message = "";
            public String userName = "";
            public String info = "";
            public WebException webException = null;
            public Exception generalException = null;
            public String SelectedDeviceSNo = null;

            private Uri accessControlServerURI = null;

            public AccessControllerEventArgs()
            {
            }

            // Used For Termination
            public AccessControllerEventArgs(Uri accessControlServerURI, String userName, Boolean terminate)
            {
                // ProcessQuery uses this constructor for every failure result, always with
                // terminate set to true.
                this.serverURL = accessControlServerURI.ToString();
                this.userName = userName;
                this.terminate = terminate;
            }

            // Used For informational events - Server not found, permission denied
            public AccessControllerEventArgs(String accessControlServerURL, String userName, String msg, String info, bool terminate)
            {
                this.serverURL = accessControlServerURL;
                this.userName = userName;
                this.message = msg;
                this.terminate = terminate;
                this.info = info;
                this.webException = null;
            }
        }

        /// <summary>
        /// Holds process-wide state for access checking. RegisterDevice and ClearDeviceSelection
        /// write the selected-device fields under thisLock, and the polling thread copies them
        /// under the same lock. getConfiguration rewrites the configuration fields on every poll.
        /// </summary>
        protected static class ExternalAccessControl
        {
            private delegate void EventFunction( AccessControllerEventArgs ea );

            #region private data

            /// <summary>
            /// Guards the device-selection fields, the event handler reference, and the
            /// end-of-cycle CheckImmediate reset.
            /// </summary>
            private static object thisLock = new object();

            private static bool _initialisationComplete = false;
            private static bool _serverConnected = false;
            private static bool _serverConnectFail = false;

            /// <summary>
            /// There is one static thread for the whole process, so Start must be called only once,
            /// because a Thread object cannot be started twice.
            /// </summary>
            private static readonly Thread threadExternalAccessControlScan = new Thread( ExternalAccessControlScan );
            private static bool _terminate = false;
            /// <summary>
            /// Captured once from the process's Windows identity and sent as the username query
            /// parameter.
            /// </summary>
            private static readonly String userName = WindowsIdentity.GetCurrent().Name;

            private static String controllerSNo = "";
            private static String controllerIP = "";
            private static String deviceSNo = "";

            /// <summary>
            /// -1 means no port is selected; ClearDeviceSelection sets it, and so does a port
            /// string that fails to parse.
            /// </summary>
            private static int portNo;
            private static bool accessControlRequired;
            private static bool accessControlCheckServer = false;

            private static String accessControlServerURL;
            private static int accessControlServerPollRate = 30;     // until configured: not a poll without pause
            /// <summary>
            /// Holds milliseconds once configured, while the registry stores seconds.
            /// </summary>
            private static int accessControlServerTimeout;
            /// <summary>
            /// Counts consecutive connection failures that got no server response. Any answer from
            /// the server, including an HTTP error status, resets it.
            /// </summary>
            private static int accessControlServerPollRetryCount = 0;
            private static int accessControlServerPollMaxRetries;
            private static Uri accessControlServerURI;

            private static event EventHandler<AccessControllerEventArgs> _accessControllerEvent;

            /// <summary>
            /// Each synchronous caller adds its own bag here. The poller takes one bag per wait,
            /// runs a check at once, and puts the single boolean result into that bag.
            /// </summary>
            private static ConcurrentBag<ConcurrentBag<bool>>       waitCheckImmediateQueue = new ConcurrentBag<ConcurrentBag<bool>>();
            /// <summary>
            /// Set by RegisterDevice's forceImmediate or by the poller when it dequeues a waiter.
            /// It cuts the pause between polls short and is cleared at the end of each cycle.
            /// </summary>
            private static Boolean _checkImmediate;

            private static CancellationTokenSource   cancellationTokenSource = new CancellationTokenSource();

            #endregion

            #region Properties

            private static readonly string RegistryPath = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";

            /// <summary>
            /// The handler is read and written under thisLock, and assigning it replaces any
            /// previous handler rather than adding to it.
            /// </summary>
            public static EventHandler<AccessControllerEventArgs> AccessControllerEvent
            {
                get
                {
                    return getAccessControlEvent();
                }
                set
                {
                    setAccessControlEvent( value );
                }
            }

            private static EventHandler<AccessControllerEventArgs> getAccessControlEvent()
            {
                EventHandler<AccessControllerEventArgs> _aceh;
                lock ( thisLock )
                {
                    _aceh = _accessControllerEvent;
                }
                return _aceh;
            }

            private static void setAccessControlEvent( EventHandler<AccessControllerEventArgs> eh )
            {
                lock ( thisLock )
                {
                    _accessControllerEvent = eh;
                }
            }

            #endregion

            public static Boolean InitialisationComplete
            {
                get { return _initialisationComplete; }
                set { _initialisationComplete = value; }
            }

            public static Boolean isServerConnected
            {
                get { return _serverConnected; }
                set { _serverConnected = value; }
            }

            /// <summary>
            /// Once true it stays true, because both writers in this class set it to true.
            /// </summary>
            public static Boolean ServerConnectFail
            {
                get { return _serverConnectFail; }
                set { _serverConnectFail = value; }
            }

            /// <summary>
            /// Setting this ends the polling loop at its next test of _terminate; the pause between
            /// polls also checks it every 10 ms.
            /// </summary>
            public static bool Terminate
            {
                get
                {
                    return _terminate;
                }
                set
                {
                    _terminate = value;
                    cancellationTokenSource.Cancel();
                }
            }
            public static bool CheckImmediate
            {
                get
                {
                    return _checkImmediate;
                }
                set
                {
                    _checkImmediate = value;
                }
            }

            /// <summary>
            /// Reads the configuration once on the caller's thread, then starts the background
            /// poller as a background thread and aborts it when the application exits.
            /// </summary>
            public static void Start()
            {
                getConfiguration();

                Application.ApplicationExit += ( object s, EventArgs e ) =>
                {
                    threadExternalAccessControlScan.Abort();
                };
                threadExternalAccessControlScan.IsBackground = true;
                threadExternalAccessControlScan.Start();
            }

            public static void Stop()
            {
            }

            #region access methods

            public static String DeviceSNo
            {
                get { return deviceSNo; }
            }

            public static String AccessControlServerURL
            {
                get { return accessControlServerURL; }
            }

            public static bool AccessControlCheckServer
            {
                get { return accessControlCheckServer; }
            }

            /// <summary>
            /// Truncates to at most len characters and returns a shorter string whole; ("ABC", 2)
            /// gives "AB". A null string throws.
            /// </summary>
            public static String LimitStringLength(String str, int len)
            {
                int length = (str.Length > len) ? len : str.Length;

                return str.Substring(0, length);
            }

            /// <summary>
            /// Caps serial numbers at 18 characters before they go into the request URL;
            /// RegisterDevice applies the same cap to the controller IP text.
            /// </summary>
            public static String SanatizeSNoLength(String SNoStr)
            {
                return LimitStringLength(SNoStr, 18);
            }

            /// <summary>
            /// Replaces the whole device selection under thisLock, so the poller never copies a mix
            /// of old and new fields. A null controller IP becomes empty, which leaves the ip
            /// parameter out of the request.
            /// </summary>
            public static void RegisterDevice(String controllerSNoStr, String controllerIPStr, String deviceSNoStr, int portNoInt, bool forceImmediate)
            {
                lock (thisLock)
                {
                    controllerSNo = SanatizeSNoLength(controllerSNoStr);
                    if ( controllerIPStr == null)
                    {
                        controllerIP = "";
                    }
                    else
                    {
                        controllerIP  = SanatizeSNoLength(controllerIPStr);
                    }

                    deviceSNo = SanatizeSNoLength(deviceSNoStr);
                    portNo    = portNoInt;
                    CheckImmediate = forceImmediate;
                }
            }

            /// <summary>
            /// Keeps only the text before the first '.', so "3.1" registers port 3. Null, empty or
            /// non-numeric text registers -1.
            /// </summary>
            public static void RegisterDevice(String controllerSNoStr, String controllerIPStr, String deviceSNoStr, String portNoStr, bool forceImmediate)
            {
                int portNoInt = -1;
                try
                {
                    String[] portStr = portNoStr.Split( '.' );

                    if (portStr.Length > 0)
                    {
                        portNoInt = int.Parse( portStr [ 0 ] );
                    }
                }
                catch(Exception)
                {
                    // Well this would've been Very Strange!
                }

                RegisterDevice(controllerSNoStr, controllerIPStr, deviceSNoStr, portNoInt, forceImmediate);
            }

            /// <summary>
            /// Hands the caller's bag to the poller, which picks it up on its next 10 ms check of
            /// the queue.
            /// </summary>
            private static void PollAccessController(ConcurrentBag<bool> myWaitCheckImmediateResponseQ )
            {
                waitCheckImmediateQueue.Add( myWaitCheckImmediateResponseQ );
            }

            /// <summary>
            /// Requires the poller started by Start. It sleeps in 10 ms steps until the poller has
            /// run a check for the newly registered device and put the answer in this caller's bag.
            /// Returns true when access is granted or access control is off.
            /// </summary>
            public static bool RegisterDeviceAndWaitAccess(String controllerSNoStr, String controllerIPStr, String deviceSNoStr, String portNoStr)
            {
                bool accessGranted = false;
                ConcurrentBag<bool> myWaitCheckImmediateResponseQ = new ConcurrentBag<bool>();

                // forceImmediate is false here; the immediate check is triggered by the poller
                // taking this caller's bag instead.
                RegisterDevice( controllerSNoStr, controllerIPStr, deviceSNoStr, portNoStr, false );
                PollAccessController( myWaitCheckImmediateResponseQ );

                while ( myWaitCheckImmediateResponseQ.IsEmpty )
                {
                    Thread.Sleep( 10 );
                }

                myWaitCheckImmediateResponseQ.TryTake( out accessGranted );

                return accessGranted;
            }

            /// <summary>
            /// Empty serial numbers make the next request fall back to the server-wide
            /// authorization check, or to no request at all.
            /// </summary>
            public static void ClearDeviceSelection()
            {
                lock ( thisLock )
                {
                    controllerSNo = "";
                    controllerIP = "";
                    deviceSNo = "";
                    portNo = -1;
                }
            }
            #endregion

            #region background scan
            // =================================================================
            // We want to determine if access is truly permitted by periodically
            // scanning an access control server.
            //
            // access is periodically checked.
            // if the select device changes change AND there is an ongoing access check
            // then we can change the device under test to the new one.
            // =================================================================

            private static void ExternalAccessControlScan(Object obj)
            {
                // Holds the bag of a caller waiting for this cycle's result, and is null on a
                // normal timed poll.
                ConcurrentBag<bool> myWaitCheckImmediateResponseQ = null;
                var token = cancellationTokenSource.Token;

                while (! _terminate)
                {
                    bool accessGranted = false;
                    EventFunction eventFunction = null;
                    AccessControllerEventArgs accessControllerEventArgs = null;

                    // The registry is read again every cycle, so enabling, disabling or retuning
                    // access control takes effect at the next poll.
                    getConfiguration();
                    if (isAccessControlEnabled())
                    {
                        if (IsAccessControlServerSpecified())
                        {
                            // The last argument tells the query whether a caller is waiting; if
                            // so, a single connection failure is final instead of being counted
                            // against the retries.
                            QueryAccessServer(ref accessGranted, ref eventFunction, ref accessControllerEventArgs, myWaitCheckImmediateResponseQ != null);
                        }
                        else
                        {
                            // Access control is on but the server URL is not an absolute URI, so
                            // access stays denied and the bad-configuration event is raised.
                            eventFunction = RaiseControlServerBadConfigurationEvent;
                            accessControllerEventArgs = new AccessControllerEventArgs();
                        }
                    }
                    else // Access Control is no longer running, admit all
                    {
                        accessGranted = true;
                    }

                    // Set after the first completed cycle; until then, ProcessQuery treats any
                    // connection failure as final.
                    InitialisationComplete = true;

                    if (myWaitCheckImmediateResponseQ != null)
                    {
                        // The answer is delivered before the event is raised, so a waiting caller
                        // is released even while an event handler runs.
                        myWaitCheckImmediateResponseQ.Add( accessGranted );
                    }

                    if ( eventFunction != null )
                    {
                        eventFunction( accessControllerEventArgs );
                    }

                    myWaitCheckImmediateResponseQ = null;

                    DateTime Now = DateTime.Now;
                    // Example: with the default poll rate of 30, the next regular check is 30 s
                    // away; a dequeued waiter or CheckImmediate ends the wait at the next 10 ms
                    // tick.
                    DateTime UntilTime = Now.AddSeconds( accessControlServerPollRate );

                    while (DateTime.Now < UntilTime && !_terminate && !CheckImmediate)
                    {
                        if ( waitCheckImmediateQueue.TryTake( out myWaitCheckImmediateResponseQ ) )
                        {
                            // A waiter was taken; its bag stays in myWaitCheckImmediateResponseQ
                            // and receives the result of the cycle that starts next.
                            CheckImmediate = true;
                        }
                        else
                        {
                            Thread.Sleep( 10 );
                        }
                    }

                    // Cleared once per cycle, so each forceImmediate request causes at most one
                    // early poll.
                    lock ( thisLock )
                    {
                        if ( CheckImmediate )
                        {
                            CheckImmediate = false;
                        }
                    }
                }
            }

            #endregion

            #region Access Server Request Checking

            /// <summary>
            /// Copies the selection under the lock so a concurrent RegisterDevice cannot change it
            /// mid-request, then builds the URL and queries only if one was produced. An empty URL
            /// means nothing needs checking, so access is granted.
            /// </summary>
            private static void QueryAccessServer(ref bool accessGranted, ref EventFunction eventFunction, ref AccessControllerEventArgs accessControllerEventArgs, bool CheckImmediate)
            {
                try
                {
                    String _controllerSNo = null;
                    String _controllerIP  = null;
                    String _deviceSNo     = null;
                    int    _portNo        = -1;

                    lock (thisLock)
                    {
                        _controllerSNo = String.Copy( controllerSNo );
                        _controllerIP  = String.Copy( controllerIP  );
                        _deviceSNo     = String.Copy( deviceSNo     );
                        _portNo        =             portNo        ;
                    }

                    String request = generateRequestString( _controllerSNo, _controllerIP, _deviceSNo, _portNo );

                    if (request.Length > 0)
                    {
                        ProcessQuery(ref accessGranted, ref eventFunction, ref accessControllerEventArgs, _deviceSNo, request, CheckImmediate);
                    }
                    else
                    {
                        accessGranted = true;

                    }
                }
                catch ( Exception ex )
                {
                    // Exceptions reaching this point are only traced; accessGranted then stays
                    // false and no event is raised.
                    Trace.TraceInformation( "ControllerAbstract.RaiseAccessVerificationFailEvent, Exception: " + ex.Message );
                }
            }

            /// <summary>
            /// Sends a GET and grants access only when the trimmed body is exactly "OK". Any other
            /// successful body denies access, raises a verification-fail event and clears the
            /// selection. An HTTP error response counts as a denial at once, while a failure with
            /// no response counts toward the retry limit.
            /// </summary>
            private static void ProcessQuery(ref bool accessGranted, ref EventFunction eventFunction, ref AccessControllerEventArgs accessControllerEventArgs, String _deviceSNo, String request, Boolean CheckImmediate)
            {
                String statusDescription = "";

                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(request);

                    httpWebRequest.Method = "GET";

                    // Both timeouts use the registry value converted to milliseconds, 10000 by
                    // default.
                    httpWebRequest.ReadWriteTimeout = accessControlServerTimeout;
                    httpWebRequest.Timeout = accessControlServerTimeout;

                    String responseStr;
                    int ResponseStatusCode;

                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                    StreamReader responseStream = null;

                    // For the server-wide check any response that GetResponse returns counts as
                    // OK; error statuses throw WebException and are handled in the catch below.
                    if (_deviceSNo.Equals(""))
                    {
                        // If the device SNo was "" then we are asking whether we are authorised to access the server at all,
                        // this is similar to CheckImmediate, and will result in the bypassing of the query string as the
                        // string will have been left as " ".
                        responseStr = "OK";
                    }
                    else
                    {
                        responseStream = new StreamReader(httpWebResponse.GetResponseStream());
                        responseStr = responseStream.ReadToEnd();

                    }
                    statusDescription = httpWebResponse.StatusDescription;
                    ResponseStatusCode = (int)httpWebResponse.StatusCode;

                    httpWebResponse.Close();
                    if (responseStream != null) {
                        responseStream.Close();
                    }

                    isServerConnected = true;

                    if (responseStr.Trim().Equals("OK"))
                        accessGranted = true;
                    else
                    {
                        accessControllerEventArgs = new AccessControllerEventArgs(accessControlServerURI, userName, true);
                        // Example: a body of "DENIED" with status 200 gives "DENIED HTTP
                        // status:<description>(200)".
                        accessControllerEventArgs.message = responseStr + " HTTP status:" + statusDescription + "(" + ResponseStatusCode.ToString() + ")";
                        eventFunction = RaiseAccessVerificationFailEvent;
                        ClearDeviceSelection();
                    }

                    // Any completed response resets the retry counter.
                    accessControlServerPollRetryCount = 0;
                }
                catch (Exception ex)
                {
                    // it's bad!
                    bool webExceptionHandled = false;

                    accessControllerEventArgs = new AccessControllerEventArgs(accessControlServerURI, userName, true);

                    if (ex is WebException)
                    {
                        accessControllerEventArgs.webException = (WebException)ex;
                        // A WebException that carries a response means the server answered with an
                        // error status. That is treated as a denial rather than a connection
                        // problem, and the serial number is kept in the args for the handler.
                        if ( accessControllerEventArgs.webException.Response != null )
                        {
                            webExceptionHandled = true;
                            accessControlServerPollRetryCount = 0;
                            eventFunction = RaiseAccessVerificationFailEvent;
                            accessControllerEventArgs.SelectedDeviceSNo = _deviceSNo;
                            ClearDeviceSelection();
                        }
                    }
                    else
                    {
                        accessControllerEventArgs.generalException = ex;
                    }

                    if (!webExceptionHandled)
                    {
                        // Example with ServerRetries 3, after the first cycle and with no caller
                        // waiting: connection failures 1 to 3 raise no event, and the 4th (counter
                        // 4 > 3) marks the server failed and raises the connection-fail event.
                        // Before initialisation, or with a caller waiting, the first failure does
                        // this.
                        if ((++accessControlServerPollRetryCount > accessControlServerPollMaxRetries || InitialisationComplete == false) || CheckImmediate == true)
                        {
                            ServerConnectFail = true;
                            if ( accessControllerEventArgs.webException != null )
                            {
                                // The message uses the WebException status name followed by its
                                // numeric value.
                                accessControllerEventArgs.message = "Failed to obtain authorization: " + accessControllerEventArgs.webException.Status.ToString() + " (" + ((int)accessControllerEventArgs.webException.Status).ToString() + ")";
                            }
                            eventFunction = RaiseControlServerConnectionFailEvent;
                            ClearDeviceSelection();
                        }
                    }
                }

                return;
            }

            /// <summary>
            /// Path names are appended straight onto the base URI text, so a base URI with a path
            /// needs a trailing '/'.
            /// </summary>
            private static String generateRequestString( String _controllerSNo, String _controllerIP, String _deviceSNo, int _portNo )
            {
                String request;

                // With no device selected, the server-level CheckAuthorization is requested only
                // when registry bit 16 requires it. Otherwise the result is empty, which the
                // caller treats as granted.
                if (_controllerSNo.Length == 0 || _deviceSNo.Length == 0)
                {
                    // An empty SNo indicates that no device is selected, in these situations we simply check if we have been
                    // accepted onto the server at all, if we are not on the server, then simply leave.
                    if (accessControlCheckServer)
                    {
                        request = accessControlServerURI + "CheckAuthorization";
                    }
                    else
                    {
                        request = "";
                    }
                }
                else
                {
                    // We are also asking whether the specific device is on our list too - do NOT simply return OK, we need to confirm this is
                    // an approved device to use
                    request = accessControlServerURI + "CheckPortPermission?" +
                              "controller_serial=" + _controllerSNo;

                    if (_controllerIP.Length != 0)
                    {
                        request += "&ip=" + _controllerIP;
                    }

                    request += "&port=" + _portNo + "&module_serial=" + _deviceSNo + "&username=" + userName;
                }
                return request;
            }
            #endregion

            #region Registry interaction

            /// <summary>
            /// Reads HKLM in the view matching the OS bitness, so a 32-bit process on 64-bit
            /// Windows still reads the 64-bit key. Bit 1 of AccessControl turns checking on and bit
            /// 16 requires the server-level check, and server values are read only when bit 1 is
            /// set. Example: 17 enables both checks, while 1 enables checking without the
            /// server-level check.
            /// </summary>
            private static void getConfiguration()
            {
                try
                {
                    // Reset first, so a missing key turns access control off for this cycle.
                    accessControlRequired = false;

                    RegistryKey RegistryBaseKey;
                    if ( Environment.Is64BitOperatingSystem )
                    {
                        RegistryBaseKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 );
                    }
                    else
                    {
                        RegistryBaseKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 );
                    }

                    RegistryKey RegisterySubKey = RegistryBaseKey.OpenSubKey( RegistryPath );

                    if ( RegisterySubKey != null )
                    {
                        int intAccessControl = Convert.ToInt32( RegisterySubKey.GetValue( "AccessControl", 0 ) );

                        if ( ( intAccessControl & 1 ) != 0 )
                        {
                            accessControlRequired = true;

                            if ( ( intAccessControl & 16 ) == 0 )
                            {
                                accessControlCheckServer = false;
                            }
                            else
                            {
                                accessControlCheckServer = true;
                            }

                            accessControlServerURL          =      (string)RegisterySubKey.GetValue( "AccessControlServer", "" );
                            accessControlServerPollRate     = Convert.ToInt32( RegisterySubKey.GetValue( "ServerPollRate"     , 30 ) );
                            // ServerTimeout is stored in seconds and converted to milliseconds.
                            // The defaults are a 30 s poll, a 10 s timeout and 3 retries.
                            accessControlServerTimeout      = Convert.ToInt32( RegisterySubKey.GetValue( "ServerTimeout"      , 10 ) ) * 1000;
                            accessControlServerPollMaxRetries = Convert.ToInt32( RegisterySubKey.GetValue( "ServerRetries"      ,  3 ) );
                        }
                    }
                    else
                    {
                        accessControlRequired = false;
                    }
                    RegisterySubKey?.Close();
                    RegistryBaseKey.Close();
                }
                catch ( Exception ex )
                {
                    // On any error the server URL is blanked and the pause drops to 1 s. If
                    // checking had been switched on before the error, the next cycle then reports
                    // a bad configuration.
                    Trace.TraceInformation( "ControllerAbstract.getConfiguration, Exception: " + ex.Message );
                    // It went really bad, assume default values and drop through
                    accessControlServerURL          = "";
                    accessControlServerPollRate     = 1; // guarantee that key will not have expired within this and next iteration
                    accessControlServerTimeout      = 10000;
                    accessControlServerPollMaxRetries = 3;
                }
            }

            #endregion

            #region event handling

            /// <summary>
            /// Fills ea.message for display. From an HTTP error response it reads the body and
            /// appends the status description and code. Otherwise it keeps any existing message and
            /// falls back to the exception text or a generic line.
            /// </summary>
            private static void ExtractExceptionInfo( AccessControllerEventArgs ea )
            {
                if ( ea.webException != null )
                {
                    HttpWebResponse exceptionResponse = (HttpWebResponse)ea.webException.Response;

                    if ( exceptionResponse != null )
                    {
                        var exceptionReader = new StreamReader( ea.webException.Response.GetResponseStream() );
                        var exceptionContent = exceptionReader.ReadToEnd();
                        ea.message = exceptionContent + "\r\nHTTP status: " + exceptionResponse.StatusDescription + " (" + ((int)exceptionResponse.StatusCode).ToString() + ")";
                        exceptionResponse.Close();
                    }
                    else if ( ea.message.Length == 0 )
                    {
                        ea.message = ea.webException.Message;
                    }
                }
                else if ( ea.message.Length == 0 )
                {
                    ea.message = "Unknown Exception in Security Check";
                }
            }

            /// <summary>
            /// ServerConnectFail is set here as well as in ProcessQuery. Handlers receive a null
            /// sender.
            /// </summary>
            private static void RaiseControlServerConnectionFailEvent( AccessControllerEventArgs ea )
            {
                Trace.TraceInformation( "ControllerAbstract.RaiseControlServerConnectionFailEvent, Event: " + ea.message );
                ServerConnectFail = true;

                if ( AccessControllerEvent != null )
                {
                    ExtractExceptionInfo( ea );
                    _accessControllerEvent( null, ea );
                }
            }

            /// <summary>
            /// Forces terminate to true and replaces the message with a fixed text. The trace line
            /// above shows the message that was there before, which is empty for the default args.
            /// </summary>
            private static void RaiseControlServerBadConfigurationEvent( AccessControllerEventArgs ea )
            {
                if ( AccessControllerEvent != null )
                {
                    Trace.TraceInformation( "ControllerAbstract.RaiseControlServerBadConfigurationEvent, Event: " + ea.message );
                    ea.message = "Invalid Configuration: Access Control Server";
                    ea.terminate = true;
                    ControllerAbstract.ExternalAccessControl.Stop();

                    _accessControllerEvent( null, ea );
                }
            }

            /// <summary>
            /// Raised for denials and HTTP error responses. With no handler assigned, the event is
            /// dropped without a trace.
            /// </summary>
            private static void RaiseAccessVerificationFailEvent( AccessControllerEventArgs ea )
            {
                if ( AccessControllerEvent != null )
                {
                    Trace.TraceInformation( "ControllerAbstract.RaiseAccessVerificationFailEvent, Event: " + ea.message );
                    ExtractExceptionInfo( ea );
                    _accessControllerEvent( null, ea );
                }
            }

            #endregion

            #region Test Validity

            /// <summary>
            /// Parses the URL as an absolute URI and stores the result in accessControlServerURI,
            /// which the request builder and event args then use. A relative or empty URL gives
            /// false.
            /// </summary>
            private static bool IsAccessControlServerSpecified()
            {
                return Uri.TryCreate( accessControlServerURL, UriKind.Absolute, out accessControlServerURI );
            }

            public static bool isAccessControlEnabled()
            {
                return accessControlRequired;
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// A modal id dialog with a fixed layout. It returns 1 when OK is pressed with exactly 8
        /// characters, -1 on Cancel, and 0 when the window is closed another way. The entered text
        /// is left in the static id field, which all callers share.
        /// </summary>
        public static class Prompt
        {
            public static string id;
            public static int ShowDialog( string text, string idStr)
            {
                int retVal = 0;
                Form prompt = new Form();
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.FormBorderStyle = FormBorderStyle.Fixed3D;
                prompt.Width = 280;
                prompt.Height = 200;
                prompt.Text = "User ID";
                Label warning = null;
                // A non-empty previous id adds a warning line saying it is not valid, and the
                // input box is prefilled with that id.
                if ( !idStr.Equals( "" ) )
                {
                    warning = new Label() { Left = 55, Top = 10, AutoSize = true, Text = "User Id [" + idStr + "] is Not Valid" };
                }
                Label textLabel = new Label()
                {
                    Left = 75,
                    Top = 40,
                    AutoSize = true,
                    Text = text
                };
                TextBox inputBox = new TextBox() { Left = 75, Top = 65, Width = 100 };
                inputBox.Text = idStr;
                Button confirmation = new Button() { Text = "Ok", Left = 35, Width = 100, Top = 100 };
                Button cancel = new Button() { Text = "Cancel", Left = 135, Width = 100, Top = 100 };
                confirmation.Click += new EventHandler( ( sender, e ) =>
                {
                    // id is updated on every OK click, even when the length check fails and the
                    // dialog stays open.
                    id = inputBox.Text;
                    // Example: "AB12CD34" closes the dialog with result 1, while "AB12" leaves it
                    // open.
                    if ( id.Length == 8 )
                    {
                        retVal = 1;
                        prompt.Close();
                    }
                } );
                cancel.Click += new EventHandler( ( sender, e ) =>
                {
                    retVal = -1;
                    prompt.Close();
                } );
                prompt.Controls.Add( confirmation );
                prompt.Controls.Add( cancel );
                if (warning != null)
                {
                    prompt.Controls.Add( warning );
                }
                prompt.Controls.Add( textLabel );
                prompt.Controls.Add( inputBox );
                prompt.StartPosition = FormStartPosition.CenterParent;
                // ShowDialog blocks until a button handler closes the form, or until the user
                // closes the window, which leaves retVal at 0.
                prompt.ShowDialog();
                return retVal;
            }
        }
    }
}
