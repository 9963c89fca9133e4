/*
 * Runs the program from a hidden controller form, starting either from a command-line or link
 * device or from the module selector. Demo entries are built from the loader's config files and
 * kept mapped to them, and a chosen device, demo or physical, becomes a module object. Only a
 * power module gets a PowerMainScreen, and the selector stays hidden while that screen is open.
 * Lost connections and access-control events arrive off the UI thread and are passed to it with
 * BeginInvoke before any screen is touched. Closing a module screen ends the program unless
 * mKeepControllerOpen was set, in which case the flag is only cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.Terminal;
using Settings = Renmeza.Torridon.ModuleSelector.Properties.Settings;

namespace TestMonkey
{
    /// <summary>
    ///     TestMonkey's controller: runs the module selector, opens the screen of the module chosen and keeps the
    ///     program's settings applied. It is a form that is never shown.
    /// </summary>
    public class InternalController : ControllerAbstract
    {
        /// <summary>What the loader says of a module class TestMonkey has no screen for</summary>
        internal const string NotSupported = "The selected module is not supported by TestMonkey for direct control";

        /// <summary>
        /// The toolbar buttons are created in InitializeComponent and handed to the selector
        /// through ToolbarItems. The constructor reads mAdvancedItem, so they must exist before its
        /// body runs.
        /// </summary>
        private ToolStripButton mSettingsItem, mDemoItem, mAdvancedItem, mUpdateItem, mUpdaterItem;
        /// <summary>
        /// The loader is rooted at the program's directory. After a failed creation, its Errors
        /// list supplies the text shown to the user.
        /// </summary>
        private readonly ModuleLoader mLoader = new ModuleLoader(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Maps each demo entry in the latest list to the config it was built from; it is rebuilt
        /// on every LoadDemoDevices.
        /// </summary>
        private readonly Dictionary<AttachedDemoDevice, ConfigHeaderInfo> mDemoConfigs = new Dictionary<AttachedDemoDevice, ConfigHeaderInfo>();
        /// <summary>
        /// Static, so ExternalAccessControl.Start runs at most once per process, however many
        /// controllers are created.
        /// </summary>
        private static bool sAccessControlStarted;
        /// <summary>
        /// Set while an access-control message box is open, so a burst of events does not stack
        /// boxes.
        /// </summary>
        private bool mAccessControlMessageShown;

        public InternalController(string[] Args)
        {
            // A single argument containing "://" is read as a link; anything else, including no
            // arguments, goes to the command-line parser.
            if (Args.Length == 1 && Args[0].Contains("://"))
                parseURLArgs(Args[0]);      // started from a link: scheme://<ip>:<port>
            else
                parseCommandLineArgs(Args);
            mSelectionScreen.Toolbar.ItemClicked += MsToolbar_ItemClicked;
            // Closing the selector ends the program, unless an exit is already under way.
            mSelectionScreen.FormClosed += (S, E) => { if (!exitRequested) Stop(); };
            FormClosing += (S, E) => ControllerAbstract_FormClosing();
            mAdvancedItem.Checked = mAdvancedMode;
            mSoftwareUpdateChecker = new SearchForSoftwareUpdates(mSelectionScreen, UpdateSoftware);
            ExternalAccessControl.AccessControllerEvent = AccessControlEvent;
            if (!sAccessControlStarted) ExternalAccessControl.Start();      // one access-control thread a process
            sAccessControlStarted = true;
        }

        /// <summary>Opens the module given on the command line, else shows the module selector and looks for modules</summary>
        public void Start()
        {
            // Stays null when the command-line device opened; otherwise it holds the text later
            // shown in the selector's status line.
            string NotOpened = null;
            if (commandLineDevice != null && commandLineDevice.iPAddress != "")
            {
                // With portNo -1 the text ends "(no controller port given)"; with 5025 it ends
                // "port 5025".
                if (!commandLineStart(commandLineDevice))
                    NotOpened = "No module found at " + commandLineDevice.iPAddress + (commandLineDevice.portNo == -1 ? " (no controller port given)" : " port " + commandLineDevice.portNo);
                // Cleared so a later Start does not try the same device again.
                ClearCmdLineDevice();
            }
            // The selector is shown only when no module screen was opened from the command line.
            if (!Application.OpenForms.OfType<AbstractMainScreen>().Any())
            {
                mSelectionScreen.Show();
                mSelectionScreen.LoadPhysicalDeviceList();
                if (NotOpened != null) mSelectionScreen.StatusText = NotOpened;
            }
            if (SettingsScreen.ScanForDeviceUpdates != UpdateCheckerFrequency.Never)
                SoftwareUpdateSearchRequest(false);
        }

        protected override void SetVisibleCore(bool Value)
        {
            // Always passes false, so the controller form stays hidden even when Show is called,
            // while still handling window messages in WndProc.
            base.SetVisibleCore(false);
        }

        // ---------------- toolbar ----------------

        protected override void InitializeComponent()
        {
            mSettingsItem = new ToolStripButton("Settings");
            mDemoItem = new ToolStripButton("Demo Modules") { CheckOnClick = true };
            mAdvancedItem = new ToolStripButton("Advanced Mode") { CheckOnClick = true };
            mUpdateItem = new ToolStripButton("Check for Updates");
            mUpdaterItem = new ToolStripButton("Torridon Updater");
        }

        protected override ToolStripItem[] ToolbarItems => new ToolStripItem[] { mSettingsItem, mDemoItem, mAdvancedItem, mUpdateItem, mUpdaterItem };

        protected override void MsToolbar_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The demo and advanced toggles run through BeginInvoke, so Checked is read after the
            // click has been fully handled and reflects the state that click left.
            if (e.ClickedItem == mSettingsItem) ShowSettingsScreen(mSelectionScreen);
            else if (e.ClickedItem == mDemoItem) BeginInvoke(new Action(() => Check_DemoListToggle(mDemoItem.Checked)));
            else if (e.ClickedItem == mAdvancedItem) BeginInvoke(new Action(() => Check_AdvancedMode(mAdvancedItem.Checked)));
            else if (e.ClickedItem == mUpdateItem) SoftwareUpdateSearchRequest(true);
            else if (e.ClickedItem == mUpdaterItem) OpenUpdater();
        }

        protected internal override void Check_DemoListToggle(bool Check)
        {
            mDemoItem.Checked = Check;
            mSelectionScreen.ShowDemoList(Check);
        }

        protected internal override void Check_AdvancedMode(bool Check)
        {
            mAdvancedMode = Check;
            mAdvancedItem.Checked = Check;
            // Saved at once, so the next start reads the same mode.
            Settings.Default.AdvancedMode = Check;
            Settings.Default.Save();
        }

        protected internal override void EnableAdvancedOption(bool Enabled)
        {
            mAdvancedItem.Enabled = Enabled;
        }

        // ---------------- settings ----------------

        public override void ShowSettingsScreen(Form OriginalScreen)
        {
            // Only one settings screen at a time: a second request brings the open one forward.
            if (mSettingsScreenIsActive)
            {
                mOpenSettingsScreen.BringToFront();
                return;
            }
            mOpenSettingsScreen = new SettingsScreen();
            mOpenSettingsScreen.FormClosed += Settings_FormClosed;
            // The flag is set before Show, so a request arriving while the screen opens does not
            // create a second one.
            mSettingsScreenIsActive = true;
            mOpenSettingsScreen.Show(OriginalScreen);
        }

        protected override void SetScreenSettings(object Type = null)
        {
            // Pushes the stored timeouts, broadcast option and connection order into the locator,
            // then the aliases and favourites into the selector's list.
            mDevLocator.UsbTimeout = Settings.Default.UsbTimeout;
            mDevLocator.SerialTimeout = Settings.Default.SerialTimeout;
            mDevLocator.LanTimeout = Settings.Default.LanTimeout;
            mDevLocator.UdpBroadcastEnabled = Settings.Default.UdpBroadcastEnabled;
            mDevLocator.ConnectionPreferenceOrder = SettingsScreen.ConnectionPreferenceOrder;
            mSelectionScreen.SetDisplaySettings(SettingsScreen.StoredAliases, SettingsScreen.StoredFavourites, SettingsScreen.ConnectionPreferenceOrder);
        }

        protected override void InitialiseConnectionPreferenceSetting()
        {
            // Writes the default order as enum names joined by commas:
            // "Usb,Tcp,Rest,Telnet,Serial,ArrayController".
            Settings.Default.ConnectionPreferenceOrder = string.Join(",", new[] {
                EnumeratedDeviceTarget.CommsType.Usb, EnumeratedDeviceTarget.CommsType.Tcp, EnumeratedDeviceTarget.CommsType.Rest,
                EnumeratedDeviceTarget.CommsType.Telnet, EnumeratedDeviceTarget.CommsType.Serial, EnumeratedDeviceTarget.CommsType.ArrayController });
        }

        /// <summary>TestMonkey's aliases are the store the selector reads: nothing to merge</summary>
        protected override void MergeApplicationAliasSettings()
        {
        }

        // ---------------- opening modules ----------------

        public override List<AttachedDemoDevice> LoadDemoDevices()
        {
            // Cleared first, so an entry from an earlier list is no longer found by
            // DemoDeviceSelected.
            mDemoConfigs.Clear();
            foreach (ConfigHeaderInfo Config in mLoader.GetConfigFileDetails())
            {
                // Each demo identity has serial "N/A" and takes its part number from the config's
                // first device number, so each config needs at least one.
                AttachedDemoDevice Demo = new AttachedDemoDevice(new DeviceIdentity("N/A") { PartNumber = Config.DeviceNumbers[0], Name = Config.DeviceDescription });
                mDemoConfigs[Demo] = Config;
            }
            return mDemoConfigs.Keys.ToList();
        }

        public override void DemoDeviceSelected(AttachedDemoDevice DemoDevice, string Revision)
        {
            ConfigHeaderInfo Config;
            // A device not in the current map is ignored without a message.
            if (!mDemoConfigs.TryGetValue(DemoDevice, out Config)) return;
            ITorridonBaseModule Module = mLoader.CreateDemoModuleInterface(Config);
            if (Module == null)
                MessageBox.Show(mSelectionScreen, mLoader.Errors.LastOrDefault() ?? NotSupported, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                OpenModuleScreen(Module);
        }

        public override void PhysicalDeviceSelected(AttachedDevice Device, EnumeratedDeviceTarget.CommsType ConnectionType)
        {
            // With access control on, the module must be granted before any connection is opened;
            // a refusal returns with nothing opened.
            if (ExternalAccessControl.isAccessControlEnabled())
            {
                // the module is registered with the access-control server: behind a controller by the controller and its port
                AttachedDevice Controller = Device.IsControllerSubDevice ? Device.ParentDevice : Device;
                // A sub-device is registered under its controller's serial and IP plus its own
                // port address; a direct module is registered under itself, with an empty address.
                if (!ExternalAccessControl.RegisterDeviceAndWaitAccess(Controller.IdentityInfo.PrimarySerialNumber, Controller.IpAddress,
                        Device.IdentityInfo.PrimarySerialNumber, Device.IsControllerSubDevice ? Device.DeviceTarget.Address : ""))
                    return;
            }
            if (!Device.OpenConnectionType(ConnectionType))
            {
                MessageBox.Show(mSelectionScreen, "Failed to open a connection to " + Device.IdentityInfo.PrimarySerialNumber, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ITorridonBaseModule Module = CreateModuleForDevice(Device);
            if (Module == null)
            {
                // Closed here because no screen will take ownership of the connection opened
                // above.
                Device.CloseConnection();
                MessageBox.Show(mSelectionScreen, mLoader.Errors.LastOrDefault(), "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OpenModuleScreen(Module);
        }

        /// <summary>The module object for a device, from the config file that matches it; null when none does</summary>
        public ITorridonBaseModule CreateModuleForDevice(AttachedDevice Device)
        {
            return mLoader.CreateModuleInterface(Device);
        }

        private void OpenModuleScreen(ITorridonBaseModule Module)
        {
            // Modules of any other class close their connection and get the NotSupported message
            // instead of a screen.
            if (!(Module is TorridonPowerModule))
            {
                Module.Device.CloseConnection();
                MessageBox.Show(mSelectionScreen, NotSupported, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PowerMainScreen Screen = new PowerMainScreen((TorridonPowerModule)Module, this);
            // Closing the screen runs ChildForm_Closed, which ends the program or returns to the
            // selector.
            Screen.FormClosed += ChildForm_Closed;
            mSelectionScreen.Hide();
            Screen.Show();
        }

        /// <summary>Tells the user, once for each module, that a screen's module stopped answering, and offers to reconnect</summary>
        public void DisplayDisconnectMessage(AbstractMainScreen Screen)
        {
            string Serial = Screen.Module.Device.IdentityInfo.PrimarySerialNumber;
            // ShowOnce is keyed by serial. The answer is handled on the UI thread: yes tries a
            // reconnect, no puts the screen into demo mode.
            mDisconnectionMessages.ShowOnce(Serial, GetDeviceName(Serial) + " has stopped responding.", Reconnect => BeginInvoke(new Action(() =>
            {
                if (Reconnect) TryToReconnect(Screen);
                else Screen.SwitchToDemoMode();
            })));
        }

        public override string GetDeviceName(string SerialNumber)
        {
            // Falls back in order: stored alias, then the name of an attached device with that
            // serial, then the serial itself.
            return SettingsScreen.GetStoredAlias(SerialNumber)
                   ?? mDevLocator.AttachedDevices.FirstOrDefault(D => D.IdentityInfo.PrimarySerialNumber == SerialNumber)?.IdentityInfo.Name
                   ?? SerialNumber;
        }

        public override void ExceptionThrown(Form ClosingForm, Exception Ex)
        {
            MessageBox.Show(mSelectionScreen, Ex == null ? "The module screen had to close" : Ex.Message, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The screen that failed is passed on to ChildFormChangeModule after the user has seen
            // the error.
            ChildFormChangeModule(ClosingForm);
        }

        public override void ChildForm_Closed(object sender, FormClosedEventArgs e)
        {
            ExternalAccessControl.ClearDeviceSelection();
            // One close with the flag set only clears the flag, so the next close without it stops
            // the program.
            if (mKeepControllerOpen)
                mKeepControllerOpen = false;
            else
                Stop();
        }

        /// <summary>
        ///     The access-control server refused a module, cannot be reached or is not configured: the user is told; the
        ///     open module screen closes when the event ends its use, and the program ends when the server cannot be
        ///     reached and the settings ask for that
        /// </summary>
        private void AccessControlEvent(object sender, AccessControllerEventArgs e)
        {
            // The event can arrive on the access-control thread, so all work is moved to the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                if (exitRequested) return;     // none once ending
                if (!mAccessControlMessageShown)        // one message at a time; a later event still takes effect
                {
                    mAccessControlMessageShown = true;
                    MessageBox.Show(mSelectionScreen, e.message, "Access Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cleared once the box is dismissed, so a later event can show its own
                    // message.
                    mAccessControlMessageShown = false;
                }
                // When the settings require an exit the program stops; otherwise a terminating
                // event moves each open module screen on through ChildFormChangeModule.
                if (AccessControlRequiresExit)
                    Stop();
                else if (e.terminate)
                    foreach (AbstractMainScreen Screen in Application.OpenForms.OfType<AbstractMainScreen>().ToList())
                        ChildFormChangeModule(Screen);
            }));
        }

        // ---------------- connections ----------------

        protected internal override void InformWindowsOfConnectionChange(AttachedDevice Device, ConnectionsChangedEventArgs ConnectionChange)
        {
        }

        /// <summary>The screens of a module that stopped answering report it (called from the module's thread)</summary>
        protected internal override void InformWindowsOfLostConnections(AttachedDevice Device, List<EnumeratedDeviceTarget> ConnectionsLost)
        {
            BeginInvoke(new Action(() =>
            {
                // Matches screens by the device object they hold. ToList takes a snapshot, because
                // screens may close while DeviceDisconnected runs.
                foreach (AbstractMainScreen Screen in Application.OpenForms.OfType<AbstractMainScreen>().Where(S => S.Module.Device == Device).ToList())
                    Screen.DeviceDisconnected();
            }));
        }

        /// <summary>Scans for the screen's module again over its connection; found, the screen goes live again, else stays offline</summary>
        protected override void TryToReconnect(Form ChildScreen)
        {
            AbstractMainScreen Screen = (AbstractMainScreen)ChildScreen;
            AttachedDevice Device = Screen.Module.Device;
            // The connection type is captured before the scan, so the same type is reopened on the
            // device found.
            EnumeratedDeviceTarget.CommsType Connection = Device.DeviceTarget.DeviceComms;
            mTryForReconnect = new BackgroundWorker();
            mTryForReconnect.DoWork += TryForReconnection;
            mTryForReconnect.RunWorkerCompleted += (S, E) =>
            {
                // A null worker result means the scan ran without error, and the device is then
                // looked up by identity; a string result is an error message and skips the lookup.
                AttachedDevice Found = E.Result == null ? mDevLocator.DeviceWithIdentity(Device.IdentityInfo) : null;
                if (Found != null && Found.OpenConnectionType(Connection))
                    Screen.SwitchToLiveMode(Found);
                else
                {
                    // Shows the worker's message if it returned one; otherwise a "was not found"
                    // text using the device's display name.
                    MessageBox.Show(Screen, (string)E.Result ?? GetDeviceName(Device.IdentityInfo.PrimarySerialNumber) + " was not found\n\nContinuing in Offline Mode",
                        "Module Disconnected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Screen.SwitchToDemoMode();
                }
            };
            // The worker reads these keys. For a module behind a controller, "ParentConnection" is
            // the controller's connection type; otherwise it repeats "Connection".
            mTryForReconnect.RunWorkerAsync(new Dictionary<string, object> {
                { "Device", Device }, { "Connection", Connection },
                { "ParentConnection", Device.IsControllerSubDevice ? Device.ParentDevice.DeviceTarget.DeviceComms : Connection } });
        }

        /// <summary>Windows tells each top-level window when a USB device is plugged in or out (WM_DEVICECHANGE): the list is rescanned</summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0219) UsbDeviceChange();
            // Every message, this one included, still goes on to the base form's handling.
            base.WndProc(ref m);
        }

        // ---------------- updates and boot mode ----------------

        public override void SoftwareUpdateSearchRequest(bool WaitingForResponse)
        {
            mSoftwareUpdateChecker.SearchForUpdate(WaitingForResponse);
        }

        /// <summary>Starts the firmware updater, a separate program installed beside TestMonkey</summary>
        public override void OpenUpdater()
        {
            string Updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torridon Updater.exe");
            try
            {
                // Process.Start throws when the file is missing or cannot start; the error is
                // shown instead of ending the program.
                Process.Start(Updater);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(mSelectionScreen, "Failed to start " + Updater + "\n\n" + Ex.Message, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        ///     Marks the modules whose firmware holds their boot loader (multi-mode) for boot loading, shown as boot
        ///     load mode in the list; the others are listed in the error text
        /// </summary>
        protected internal override string SwitchToBootMode(List<AttachedDevice> DevicesToSwitch)
        {
            List<string> Failed = new List<string>();
            foreach (AttachedDevice Device in DevicesToSwitch)
            {
                // A module not yet known as multi-mode is identified again first, which can change
                // IsMultiMode.
                if (!Device.IsMultiMode) mDevLocator.IdentifyTerminalDevice(Device, true);     // its *IDN? tells whether it is multi-mode
                if (Device.IsMultiMode)
                    Device.MultiModeBootLoadRequested = true;
                else
                    Failed.Add(Device.IdentityInfo.PrimarySerialNumber + " cannot be switched to boot mode from TestMonkey");
            }
            // Set even when no module could be switched.
            mSelectionScreen.DeviceChangesWereMade = true;
            // Two failures give "\t* A …\n\t* B …"; null means every module was marked.
            return Failed.Count > 0 ? "\t* " + string.Join("\n\t* ", Failed) : null;
        }
    }
}
