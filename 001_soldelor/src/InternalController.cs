using System;
using System.Collections.Generic;
using System.Drawing;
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

        private ToolStripButton mSettingsItem, mDemoItem, mAdvancedItem, mUpdateItem;
        private readonly ModuleLoader mLoader = new ModuleLoader(AppDomain.CurrentDomain.BaseDirectory);
        private readonly Dictionary<AttachedDemoDevice, ConfigHeaderInfo> mDemoConfigs = new Dictionary<AttachedDemoDevice, ConfigHeaderInfo>();
        private static bool sAccessControlStarted;
        private bool mAccessControlMessageShown;

        public InternalController(string[] Args)
        {
            mSelectionScreen.Toolbar.ItemClicked += MsToolbar_ItemClicked;
            mSelectionScreen.FormClosed += (S, E) => { if (!exitRequested) Stop(); };
            FormClosing += (S, E) => ControllerAbstract_FormClosing();
            mAdvancedItem.Checked = mAdvancedMode;
            mSoftwareUpdateChecker = new SearchForSoftwareUpdates(mSelectionScreen, UpdateSoftware);
            ExternalAccessControl.AccessControllerEvent = AccessControlEvent;
            if (!sAccessControlStarted) ExternalAccessControl.Start();      // one access-control thread a process
            sAccessControlStarted = true;
        }

        /// <summary>Shows the module selector and looks for modules</summary>
        public void Start()
        {
            mSelectionScreen.Show();
            mSelectionScreen.LoadPhysicalDeviceList();
            if (SettingsScreen.ScanForDeviceUpdates != UpdateCheckerFrequency.Never)
                SoftwareUpdateSearchRequest(false);
        }

        protected override void SetVisibleCore(bool Value)
        {
            base.SetVisibleCore(false);
        }

        // ---------------- toolbar ----------------

        protected override void InitializeComponent()
        {
            mSettingsItem = new ToolStripButton("Settings");
            mDemoItem = new ToolStripButton("Demo Modules") { CheckOnClick = true };
            mAdvancedItem = new ToolStripButton("Advanced Mode") { CheckOnClick = true };
            mUpdateItem = new ToolStripButton("Check for Updates");
        }

        protected override ToolStripItem[] ToolbarItems => new ToolStripItem[] { mSettingsItem, mDemoItem, mAdvancedItem, mUpdateItem };

        protected override void MsToolbar_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == mSettingsItem) ShowSettingsScreen(mSelectionScreen);
            else if (e.ClickedItem == mDemoItem) BeginInvoke(new Action(() => Check_DemoListToggle(mDemoItem.Checked)));
            else if (e.ClickedItem == mAdvancedItem) BeginInvoke(new Action(() => Check_AdvancedMode(mAdvancedItem.Checked)));
            else if (e.ClickedItem == mUpdateItem) SoftwareUpdateSearchRequest(true);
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
            if (mSettingsScreenIsActive)
            {
                mOpenSettingsScreen.BringToFront();
                return;
            }
            mOpenSettingsScreen = new SettingsScreen();
            mOpenSettingsScreen.FormClosed += Settings_FormClosed;
            mSettingsScreenIsActive = true;
            mOpenSettingsScreen.Show(OriginalScreen);
        }

        protected override void SetScreenSettings(object Type = null)
        {
            mDevLocator.UsbTimeout = Settings.Default.UsbTimeout;
            mDevLocator.SerialTimeout = Settings.Default.SerialTimeout;
            mDevLocator.LanTimeout = Settings.Default.LanTimeout;
            mDevLocator.UdpBroadcastEnabled = Settings.Default.UdpBroadcastEnabled;
            mDevLocator.ConnectionPreferenceOrder = SettingsScreen.ConnectionPreferenceOrder;
            mSelectionScreen.SetDisplaySettings(SettingsScreen.StoredAliases, SettingsScreen.StoredFavourites, SettingsScreen.ConnectionPreferenceOrder);
        }

        protected override void InitialiseConnectionPreferenceSetting()
        {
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
            mDemoConfigs.Clear();
            foreach (ConfigHeaderInfo Config in mLoader.GetConfigFileDetails())
            {
                AttachedDemoDevice Demo = new AttachedDemoDevice(new DeviceIdentity("N/A") { PartNumber = Config.DeviceNumbers[0], Name = Config.DeviceDescription });
                mDemoConfigs[Demo] = Config;
            }
            return mDemoConfigs.Keys.ToList();
        }

        public override void DemoDeviceSelected(AttachedDemoDevice DemoDevice, string Revision)
        {
            ConfigHeaderInfo Config;
            if (!mDemoConfigs.TryGetValue(DemoDevice, out Config)) return;
            ITorridonBaseModule Module = mLoader.CreateDemoModuleInterface(Config);
            if (Module == null)
                MessageBox.Show(mSelectionScreen, mLoader.Errors.LastOrDefault() ?? NotSupported, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                OpenModuleScreen(Module);
        }

        public override void PhysicalDeviceSelected(AttachedDevice Device, EnumeratedDeviceTarget.CommsType ConnectionType)
        {
            if (ExternalAccessControl.isAccessControlEnabled())
            {
                // the module is registered with the access-control server: behind a controller by the controller and its port
                AttachedDevice Controller = Device.IsControllerSubDevice ? Device.ParentDevice : Device;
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
            if (!(Module is TorridonPowerModule))
            {
                Module.Device.CloseConnection();
                MessageBox.Show(mSelectionScreen, NotSupported, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PowerMainScreen Screen = new PowerMainScreen((TorridonPowerModule)Module, this);
            Screen.FormClosed += ChildForm_Closed;
            mSelectionScreen.Hide();
            Screen.Show();
        }

        /// <summary>Tells the user, once for each module, that a screen's module stopped answering, and offers to reconnect</summary>
        public void DisplayDisconnectMessage(AbstractMainScreen Screen)
        {
            string Serial = Screen.Module.Device.IdentityInfo.PrimarySerialNumber;
            mDisconnectionMessages.ShowOnce(Serial, GetDeviceName(Serial) + " has stopped responding.", Reconnect => BeginInvoke(new Action(() =>
            {
                if (Reconnect) TryToReconnect(Screen);
                else Screen.SwitchToDemoMode();
            })));
        }

        public override string GetDeviceName(string SerialNumber)
        {
            return SettingsScreen.GetStoredAlias(SerialNumber)
                   ?? mDevLocator.AttachedDevices.FirstOrDefault(D => D.IdentityInfo.PrimarySerialNumber == SerialNumber)?.IdentityInfo.Name
                   ?? SerialNumber;
        }

        public override void ExceptionThrown(Form ClosingForm, Exception Ex)
        {
            MessageBox.Show(mSelectionScreen, Ex == null ? "The module screen had to close" : Ex.Message, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ChildFormChangeModule(ClosingForm);
        }

        public override void ChildForm_Closed(object sender, FormClosedEventArgs e)
        {
            ExternalAccessControl.ClearDeviceSelection();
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
            BeginInvoke(new Action(() =>
            {
                if (exitRequested || mAccessControlMessageShown) return;     // one message at a time, none once ending
                mAccessControlMessageShown = true;
                MessageBox.Show(mSelectionScreen, e.message, "Access Control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                mAccessControlMessageShown = false;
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

        protected internal override void InformWindowsOfLostConnections(AttachedDevice Device, List<EnumeratedDeviceTarget> ConnectionsLost)
        {
        }

        protected override void TryToReconnect(Form ChildScreen)
        {
            ChildFormChangeModule(ChildScreen);
        }

        // ---------------- updates and boot mode ----------------

        public override void SoftwareUpdateSearchRequest(bool WaitingFroResponse)
        {
            mSoftwareUpdateChecker.SearchForUpdate(WaitingFroResponse);
        }

        public override void OpenUpdater()
        {
        }

        protected internal override string SwitchToBootMode(List<AttachedDevice> DevicesToSwitch)
        {
            return "Boot mode is not available";
        }
    }
}
