/*
 * Shows the modules found over USB, serial and LAN in a tree grid, or the demo modules in a list
 * box that takes the grid's place, and hands the one the user opens to the controller. The locator
 * does the scanning, and this form reads its results on a 300 ms UI timer. RefreshList pushes the
 * locator's devices and the favourites into a PhysicalDeviceDisplay that fills the grid. Other
 * threads never touch controls directly: they set the DeviceChangesWereMade flag for the next
 * tick, or go through OnUiThread. The settings and favourites come from SettingsScreen, and
 * favourites are written back there as the user toggles them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    ///     The module selector: lists the modules found over USB, serial and LAN (or the demo modules), searches an
    ///     address, and opens the module chosen through the controller
    /// </summary>
    public class ModuleSelectorScreen : Form
    {
        /// <summary>
        /// Receives every open, alias, update, LAN terminal and boot mode request made from this
        /// form, and supplies the demo modules.
        /// </summary>
        private readonly ControllerAbstract mController;
        private readonly LocateDevices mLocator;
        private readonly PhysicalDeviceDisplay mDisplay;
        private readonly TextBox mAddress;
        private readonly ListBox mDemoList;
        private readonly ToolStripStatusLabel mStatus;
        private readonly Timer mRefreshTimer;
        /// <summary>
        /// Favourites keyed by primary serial number; RefreshList swaps the stored placeholder
        /// entries for live devices with the same serial.
        /// </summary>
        private Dictionary<string, AttachedDevice> mFavourites = new Dictionary<string, AttachedDevice>();
        /// <summary>
        /// Non-null only while an address search is waiting for its result; RefreshTick clears it
        /// once it reports the outcome.
        /// </summary>
        private string mSearchedAddress;
        /// <summary>
        /// Timer ticks counted while an address search waits, so the search gives up after a
        /// bounded time.
        /// </summary>
        private int mSearchTicks;
        /// <summary>
        /// True while RefreshList rebuilds the grid, so cell-change and expand events raised by the
        /// rebuild are not taken as user actions.
        /// </summary>
        private bool mRefreshing;
        /// <summary>
        /// Volatile because controller and update callbacks set it from other threads while the UI
        /// timer reads and clears it.
        /// </summary>
        private volatile bool mDeviceChangesWereMade;

        internal ToolStrip Toolbar { get; }
        internal TreeGridView Grid { get; }

        public ModuleSelectorScreen(ControllerAbstract Controller, LocateDevices Locator, ToolStripItem[] ToolbarItems)
        {
            mController = Controller;
            mLocator = Locator;
            Text = "TestMonkey - Select a Module";
            Size = new Size(900, 420);
            StartPosition = FormStartPosition.CenterScreen;

            Toolbar = new ToolStrip();
            Toolbar.Items.AddRange(ToolbarItems);

            FlowLayoutPanel Search = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            Search.Controls.Add(new Label { Text = "Address or host name:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            mAddress = new TextBox { Width = 200 };
            mAddress.KeyDown += (S, E) => { if (E.KeyCode == Keys.Enter) SearchAddress(mAddress.Text); };
            Search.Controls.Add(mAddress);
            Search.Controls.Add(Button("Search", () => SearchAddress(mAddress.Text)));
            Search.Controls.Add(Button("Rescan", LoadPhysicalDeviceList));
            Search.Controls.Add(Button("Open", OpenSelected));

            Grid = new TreeGridView { Dock = DockStyle.Fill, AllowUserToResizeRows = false, MultiSelect = true, BackgroundColor = SystemColors.Window };
            Grid.Columns.Add(new DataGridViewImageColumn { Name = "colFavourite", HeaderText = "", Width = 24, DefaultCellStyle = { NullValue = null } });
            Grid.Columns.Add(new DataGridViewImageColumn { Name = "colUpdate", HeaderText = "", Width = 24, DefaultCellStyle = { NullValue = null } });
            // Only the Connection column is editable, which lets the user pick which connection a
            // module is opened over.
            foreach (string[] Column in new[] {
                new[] { "colPrimarySerial", "Serial Number" }, new[] { "colEnclosurePosition", "Position" }, new[] { "colType", "Type" },
                new[] { "colConnection", "Connection" }, new[] { "colIP", "IP Address" }, new[] { "colFixSerial", "Fixture" },
                new[] { "colNetBios", "NetBIOS" }, new[] { "colPort", "Port" }, new[] { "colAlias", "Alias" },
                new[] { "colPartNumber", "Part Number" }, new[] { "colFirmware", "Firmware" }, new[] { "colFpga", "FPGA" } })
                Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Column[0], HeaderText = Column[1], SortMode = DataGridViewColumnSortMode.NotSortable, ReadOnly = Column[0] != "colConnection" });
            Grid.Columns["colPrimarySerial"].MinimumWidth = 150;
            // Column 0 holds the favourite mark, so a double click there only toggles the
            // favourite (through CellClick) instead of opening the module.
            Grid.CellDoubleClick += (S, E) => { if (E.RowIndex >= 0 && E.ColumnIndex > 0) OpenSelected(); };
            Grid.CellClick += GridCellClick;
            // Commits the edit as soon as the cell is dirty, so picking a connection raises
            // CellValueChanged at once rather than when the cell loses focus.
            Grid.CurrentCellDirtyStateChanged += (S, E) => { if (Grid.IsCurrentCellDirty) Grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            Grid.CellValueChanged += GridCellValueChanged;
            // Grid data errors are swallowed rather than thrown.
            Grid.DataError += (S, E) => E.ThrowException = false;
            Grid.CellFormatting += (S, E) => { if (E.Value == null && Grid.Columns[E.ColumnIndex] is DataGridViewImageColumn) { E.Value = Resources.Blank; E.FormattingApplied = true; } };     // Mono draws a missing image in place of NullValue
            Grid.NodeExpanded += (S, E) => NodeExpanded(E.Node);
            // Only rows tagged with a device are reported as collapsed.
            Grid.NodeCollapsed += (S, E) => { if (E.Node.Tag != null) mDisplay.NodeClickedToContract(E.Node); };
            ContextMenuStrip Menu = new ContextMenuStrip();
            Menu.Items.Add("Open", null, (S, E) => OpenSelected());
            Menu.Items.Add("Set Alias...", null, (S, E) => { if (SelectedDevice != null) mController.ShowAliasSettings(SelectedDevice.IdentityInfo.PrimarySerialNumber); });
            Menu.Items.Add("Check for Module Updates", null, (S, E) => CheckForModuleUpdates());
            Menu.Items.Add("Download Update Pack...", null, (S, E) => DownloadUpdatePacks());
            Menu.Items.Add("Show LAN Terminal", null, (S, E) => Report(mController.SearchForLanPic(SelectedDevices)));
            Menu.Items.Add("Hide LAN Terminals", null, (S, E) => mController.HideVisibleLanPics());
            Menu.Items.Add("Switch to Boot Mode", null, (S, E) => Report(mController.SwitchToBootMode(SelectedDevices)));
            Grid.ContextMenuStrip = Menu;
            mDisplay = new PhysicalDeviceDisplay(Grid);

            mDemoList = new ListBox { Dock = DockStyle.Fill, Visible = false };
            mDemoList.DoubleClick += (S, E) => OpenSelected();

            StatusStrip Status = new StatusStrip();
            mStatus = new ToolStripStatusLabel();
            Status.Items.Add(mStatus);

            // Docking runs from the last added control back to the first, so Status docks at the
            // bottom and Toolbar, then Search, at the top, leaving the rest to the grid or demo
            // list added first.
            Controls.Add(Grid);
            Controls.Add(mDemoList);
            Controls.Add(Search);
            Controls.Add(Toolbar);
            Controls.Add(Status);

            // A Windows Forms timer, so RefreshTick runs on the UI thread and may touch controls.
            mRefreshTimer = new Timer { Interval = 300 };
            mRefreshTimer.Tick += RefreshTick;
            mRefreshTimer.Start();
            Disposed += (S, E) => mRefreshTimer.Dispose();
        }

        private static Button Button(string Text, Action Click)
        {
            Button B = new Button { Text = Text, AutoSize = true };
            B.Click += (S, E) => Click();
            return B;
        }

        private const string Scanning = "Scanning for modules...";

        internal string StatusText
        {
            get => mStatus.Text;
            set => mStatus.Text = value;
        }

        public bool DoNotReload { get; set; }

        /// <summary>Set from any thread when the list must be shown again</summary>
        public bool DeviceChangesWereMade
        {
            get => mDeviceChangesWereMade;
            set => mDeviceChangesWereMade = value;
        }

        public bool IsInDemoMode => mDemoList.Visible;

        /// <summary>Applies the stored aliases, favourites and connection preference order to the list</summary>
        internal void SetDisplaySettings(Dictionary<string, string> Aliases, Dictionary<string, AttachedDevice> Favourites, EnumeratedDeviceTarget.CommsType[] PreferenceOrder)
        {
            mDisplay.ModuleAlias = Aliases;
            mDisplay.SetUserPrefOrder(PreferenceOrder);
            mFavourites = Favourites;
            RefreshList();
        }

        /// <summary>Scans for modules; the list follows as they are found</summary>
        public void LoadPhysicalDeviceList()
        {
            if (DoNotReload || IsInDemoMode) return;
            List<string> Errors;
            mLocator.ScanForDevices(out Errors, null);
            // The Scanning text doubles as a marker: RefreshTick replaces it with the module count
            // only while it is unchanged and the scan has stopped.
            mStatus.Text = Errors.Count > 0 ? string.Join("; ", Errors) : Scanning;
            RefreshList();
        }

        /// <summary>Searches one address or host name for a module</summary>
        internal void SearchAddress(string Address)
        {
            // A null address is treated as empty and stray spaces are dropped before the empty
            // check.
            Address = (Address ?? "").Trim();
            if (Address == "")
            {
                mStatus.Text = "Enter the address or host name of a module";
                return;
            }
            mSearchedAddress = Address;
            // The counter restarts and running scans are stopped before the new search, so
            // RefreshTick waits out a fresh window for this address only.
            mSearchTicks = 0;
            mLocator.StopScans(true);
            mLocator.SearchForDeviceAtIpAddress(new[] { Address });
            mStatus.Text = "Searching " + Address + "...";
        }

        /// <summary>Shows the demo modules instead of the attached ones, or back</summary>
        internal void ShowDemoList(bool Demo)
        {
            mDemoList.Visible = Demo;
            Grid.Visible = !Demo;
            if (Demo)
            {
                mDemoList.Items.Clear();
                foreach (AttachedDemoDevice Device in mController.LoadDemoDevices()) mDemoList.Items.Add(new DemoItem(Device));
                mStatus.Text = mDemoList.Items.Count + " demo modules";
            }
            else
                LoadPhysicalDeviceList();
        }

        private class DemoItem
        {
            internal readonly AttachedDemoDevice Device;
            internal DemoItem(AttachedDemoDevice Device) { this.Device = Device; }
            /// <summary>
            /// The list box shows items through ToString, as part number and name.
            /// </summary>
            public override string ToString() => Device.IdentityInfo.PartNumber + "  " + Device.IdentityInfo.Name;
        }

        private AttachedDevice SelectedDevice => Grid.CurrentRow == null ? null : Grid.CurrentRow.Tag as AttachedDevice;

        /// <summary>
        /// Recomputed on every read; leaves out enclosures and rows that carry no device.
        /// </summary>
        private List<AttachedDevice> SelectedDevices => Grid.SelectedRows.Cast<DataGridViewRow>().Select(R => R.Tag as AttachedDevice).Where(D => D != null && !D.IsEnclosure).ToList();

        /// <summary>Asks the update server about the selected modules and shows the results</summary>
        internal void CheckForModuleUpdates()
        {
            if (SelectedDevices.Count > 0) new SearchForModuleUpdates(this, true).SearchForUpdate(SelectedDevices);
        }

        /// <summary>Downloads the update packs of the selected modules into a folder the user chooses</summary>
        internal void DownloadUpdatePacks()
        {
            List<AttachedDevice> Devices = SelectedDevices;
            // One module uses the single-file download, and several use the multi-file one. With
            // none selected, nothing happens.
            if (Devices.Count == 1) ControllerAbstract.DownloadUpdateFile(Devices[0]);
            else if (Devices.Count > 1) ControllerAbstract.DownloadUpdateFiles(Devices);
        }

        /// <summary>Shows the errors a controller action gave for the selected modules, if any</summary>
        private void Report(string Errors)
        {
            if (Errors != null) MessageBox.Show(this, Errors, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Opens the selected module over the connection chosen in its row, or the selected demo module</summary>
        internal void OpenSelected()
        {
            if (IsInDemoMode)
            {
                DemoItem Item = mDemoList.SelectedItem as DemoItem;
                if (Item == null) return;
                string Part = Item.Device.IdentityInfo.PartNumber;
                // Passes the part of the part number after its first hyphen: "AB-12-C" gives
                // "12-C", and a part number with no hyphen gives "".
                mController.DemoDeviceSelected(Item.Device, Part.Contains("-") ? Part.Substring(Part.IndexOf('-') + 1) : "");
                return;
            }
            AttachedDevice Device = SelectedDevice;
            if (Device == null || Device.IsEnclosure || Device.AvailableConnectionTypes.Count == 0) return;
            string Connection = Grid.CurrentRow.Cells["colConnection"].Value as string;
            // An empty Connection cell falls back to the first available connection type.
            // Otherwise the cell's text is mapped from its description back to the enum value.
            EnumeratedDeviceTarget.CommsType Comms = string.IsNullOrEmpty(Connection) ? Device.AvailableConnectionTypes.Keys.First()
                : EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(Connection);
            mController.PhysicalDeviceSelected(Device, Comms);
        }

        internal void GridCellClick(object Sender, DataGridViewCellEventArgs E)
        {
            if (E.RowIndex < 0) return;
            TreeGridNode Node = (TreeGridNode)Grid.Rows[E.RowIndex];
            AttachedDevice Device = Node.Tag as AttachedDevice;
            // A row with no device under a controller that has already been scanned starts a new
            // scan of that controller.
            if (Device == null && Node.Parent.Tag is AttachedDevice Controller && Controller.IsController && Controller.HasBeenScannedForSubDevices)
                ScanSubDevices(Controller);
            else if (Device != null && E.ColumnIndex == Grid.Columns["colFavourite"].Index && !Device.IsControllerSubDevice)
            {
                // Toggles the state: a serial missing from mFavourites becomes a favourite, and
                // one present is removed. The change is written to the stored settings first and
                // then shown by the refresh.
                bool Favourite = !mFavourites.ContainsKey(Device.IdentityInfo.PrimarySerialNumber);
                SettingsScreen.SetFavourite(Device, Favourite);
                if (Favourite) mFavourites[Device.IdentityInfo.PrimarySerialNumber] = Device;
                else mFavourites.Remove(Device.IdentityInfo.PrimarySerialNumber);
                RefreshList();
            }
        }

        private void GridCellValueChanged(object Sender, DataGridViewCellEventArgs E)
        {
            // Ignores changes made while refreshing or while the display asks for list events to
            // be ignored, header rows, and every column but Connection.
            if (mRefreshing || mDisplay.IgnorListEvents || E.RowIndex < 0 || E.ColumnIndex != Grid.Columns["colConnection"].Index) return;
            if (Grid.Rows[E.RowIndex].Tag is AttachedDevice Device && Grid.Rows[E.RowIndex].Cells[E.ColumnIndex].Value is string Connection)
                mDisplay.ManualCommsSelected(Device.IdentityInfo.PrimarySerialNumber, Connection);
        }

        private void NodeExpanded(TreeGridNode Node)
        {
            if (!(Node.Tag is AttachedDevice Device)) return;
            mDisplay.NodeClickedToExpand(Node);
            // The first expansion of an unscanned controller starts the sub-device scan, but not
            // during a refresh, so expansions made by the rebuild start no scans.
            if (!mRefreshing && Device.IsController && !Device.HasBeenScannedForSubDevices) ScanSubDevices(Device);
        }

        private void ScanSubDevices(AttachedDevice Controller)
        {
            string Error;
            // The status shows either the scan in progress or the locator's error text.
            mStatus.Text = mLocator.SearchForControllerSubDevices(Controller, true, out Error)
                ? "Scanning " + Controller.IdentityInfo.PrimarySerialNumber + " for modules..." : Error;
        }

        /// <summary>Shows the modules the locator holds, favourites first</summary>
        private void RefreshList()
        {
            if (IsInDemoMode) return;
            mRefreshing = true;
            try
            {
                // Replaces each stored favourite that is now attached with the live device, so its
                // row shows current details instead of the stored serial, part number and name.
                foreach (AttachedDevice Device in mLocator.AttachedDevices.Where(D => !D.IsControllerSubDevice && mFavourites.ContainsKey(D.IdentityInfo.PrimarySerialNumber)))
                    mFavourites[Device.IdentityInfo.PrimarySerialNumber] = Device;
                mDisplay.FavouriteDevices = mFavourites;
                mDisplay.RefreshGrid(mLocator.AttachedDevices, mLocator.LockedUsbDevices, mLocator.LockedSerialDevices);
            }
            finally
            {
                // Cleared in finally so a throwing refresh cannot leave user events ignored for
                // good.
                mRefreshing = false;
            }
        }

        private void RefreshTick(object Sender, EventArgs E)
        {
            // The status is overwritten only while it still shows the Scanning marker, so errors
            // or search results set meanwhile stay visible.
            if (mStatus.Text == Scanning && mLocator.GetStatusOfScan() == ScanStautus.Stopped)
                mStatus.Text = "Modules found: " + mLocator.AttachedDevices.Length;
            // The flag is cleared before refreshing, so a change flagged during the refresh still
            // triggers one more refresh on a later tick.
            if (mDeviceChangesWereMade)
            {
                mDeviceChangesWereMade = false;
                RefreshList();
            }
            // Waits while a LAN scan is still reported, and counts ticks only after it ends. The
            // search closes when results arrive or on the 11th counted tick, about 3.3 s at 300
            // ms.
            if (mSearchedAddress != null && !mLocator.ScanStatus.Contains("LAN"))
            {
                Dictionary<string, bool> Results = mLocator.EthernetSearchResults;
                bool Found;
                if (Results != null || ++mSearchTicks > 10)
                {
                    // "Found" only when the results hold this exact address with the value true.
                    // Missing results, a missing key or false all report no module.
                    mStatus.Text = Results != null && Results.TryGetValue(mSearchedAddress, out Found) && Found
                        ? "Found a module at " + mSearchedAddress : "No module found at " + mSearchedAddress;
                    mSearchedAddress = null;
                    RefreshList();
                }
            }
        }

        // ---------------- calls from the controller and the update checks (any thread) ----------------

        private void OnUiThread(Action Work)
        {
            // Marshals to the UI thread when called from another thread and runs directly on it.
            // Before the handle exists, the work itself is dropped and only a later list refresh
            // is flagged.
            if (IsHandleCreated && InvokeRequired) BeginInvoke(Work);
            else if (IsHandleCreated) Work();
            else mDeviceChangesWereMade = true;
        }

        public void ControllerSubDevicesChanged(AttachedDevice Controller, AttachedDevice[] SubDevices)
        {
            OnUiThread(() =>
            {
                mDisplay.RefreshDeviceDisplay(Controller, SubDevices);
                mStatus.Text = SubDevices.Length + " modules behind " + Controller.IdentityInfo.PrimarySerialNumber;
            });
        }

        public void DeviceHasChanged(AttachedDevice Device)
        {
            // Only flags a refresh; the changed device itself is not used.
            mDeviceChangesWereMade = true;
        }

        public void DeviceUpdateWasFound(string PrimarySerialNumber)
        {
            // Marks every attached device with that serial, then lets the next tick redraw the
            // list.
            foreach (AttachedDevice Device in mLocator.AttachedDevices.Where(D => D.IdentityInfo.PrimarySerialNumber == PrimarySerialNumber))
                Device.HasUpdateAvailable = true;
            mDeviceChangesWereMade = true;
        }

        public void DeviceUpdateResults(Dictionary<string, string> UpdateMessages, Dictionary<string, string> ErrorMessages, List<string> NoInfoMessages,
            int UpToDateDevices, bool WaitingForResults, SearchForModuleUpdates Sender)
        {
            // Results nobody is waiting for are not shown.
            if (!WaitingForResults) return;
            // The message lists updates first, then errors, then modules with no information, and
            // ends with the up-to-date count.
            List<string> Lines = UpdateMessages.Select(M => M.Key + ": " + M.Value).ToList();
            Lines.AddRange(ErrorMessages.Select(M => M.Key + ": " + M.Value));
            Lines.AddRange(NoInfoMessages);
            Lines.Add(UpToDateDevices + " module(s) up to date");
            OnUiThread(() => MessageBox.Show(this, string.Join("\n", Lines), "Module Updates", MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        public void DeviceUpdateScanFailed(string Message, bool WaitingForResults, SearchForModuleUpdates Sender)
        {
            if (WaitingForResults) OnUiThread(() => MessageBox.Show(this, Message, "Module Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning));
        }
    }
}
