/*
 * Fills a tree grid with attached devices and keeps it in step as devices are rediscovered.
 * RefreshGrid rebuilds everything in a fixed order: favourite devices first, in bold, then the
 * attached devices nested under their parent rows, then one placeholder row per locked USB or
 * serial device. Each real row stores its AttachedDevice in Tag, and rows are found again by
 * comparing Tag with Equals. Selected rows, expanded rows and manually chosen connection types are
 * keyed by primary serial number so they can be reapplied after each rebuild. The favourite and
 * alias dictionaries must be assigned before rows are built, since row creation looks keys up in
 * both.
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
    /// Wraps a TreeGridView supplied by the caller; the grid's columns must already exist when the
    /// constructor runs, because their indexes are resolved then.
    /// </summary>
    class PhysicalDeviceDisplay
    {
        /// <summary>
        /// Tooltip on rows that are not favourites, naming the action a click would take;
        /// FAVOURITE_TIP is its counterpart for rows that already are.
        /// </summary>
        private const string NON_FAVOURITE_TIP = "Favourite Module";
        private const string FAVOURITE_TIP = "Un-Favourite Module";

        /// <summary>
        /// Last device list passed to RefreshGrid, kept so the FavouriteDevices setter can rebuild
        /// the grid with it.
        /// </summary>
        AttachedDevice[] mAttachedDeviceList;
        /// <summary>
        /// Connection type chosen by hand for each primary serial, stored as the enum's display
        /// description and turned back into the enum by RestoreListState.
        /// </summary>
        Dictionary<string, string> mSelectedConnections;
        /// <summary>
        /// Primary serials of the rows that were selected just before the grid was cleared, filled
        /// by RecordListState.
        /// </summary>
        List<string> mSelectedDevices;
        /// <summary>
        /// Primary serials of expanded rows; this list is kept up to date by the expand and
        /// contract handlers, not read back from the grid.
        /// </summary>
        List<string> mExpandedDevices;
        TreeGridView mGrid;
        /// <summary>
        /// Favourites keyed by primary serial; RefreshGrid and the row builders dereference it, so
        /// it must be assigned before any rows are built.
        /// </summary>
        Dictionary<string, AttachedDevice> mFavouriteDevices;
        /// <summary>
        /// Extra display name for each primary serial, shown in the alias column.
        /// </summary>
        Dictionary<string, string> mModuleAlias;
        /// <summary>
        /// Set to true by any row that needs a status icon; SetColumnVisibility copies it to the
        /// update column.
        /// </summary>
        bool mShowUpdatesColumn;
        /// <summary>
        /// True while rows are being built or changed in code, so the hosting form can ignore grid
        /// events raised by that work.
        /// </summary>
        bool mIgnoreListEvents;
        /// <summary>
        /// When true, the next UpdateDeviceRow call shows the serial even for a module in a
        /// multi-device enclosure; UpdateDeviceRow clears it again right after use.
        /// </summary>
        bool mFavouriteNodeUpdating;

        /// <summary>
        /// Grid column indexes, looked up by column name in SyncColumnPositions.
        /// </summary>
        int mFavouriteColumn, mUpdateColumn, mPrimarySerialColumn, mEnclosurePositionColumn, mTypeColumn, mConnectionColumn, mFixSerialColumn, mIpColumn, mNetBiosColumn, mAliasColumn, mPartNumberColumn, mFirmwareColumn, mSerialPortColumn, mFpgaColumn;

        /// <summary>
        /// How many locked devices to show as placeholder rows, kept so a rebuild from the
        /// FavouriteDevices setter can reproduce them.
        /// </summary>
        int mLockedUsbDevices, mLockedSerialDevices;
        /// <summary>
        /// Preferred order of connection types; while it is null, SortDeviceConnectionTypes throws
        /// inside its own try block.
        /// </summary>
        EnumeratedDeviceTarget.CommsType[] mUserPrefOrder;

        /// <summary>
        /// The favourite and alias dictionaries start as null, so their setters must run before the
        /// first RefreshGrid.
        /// </summary>
        internal PhysicalDeviceDisplay(TreeGridView List)
        {
            mAttachedDeviceList = new AttachedDevice[0];
            mSelectedConnections = new Dictionary<string, string>();
            mSelectedDevices = new List<string>();
            mExpandedDevices = new List<string>();
            mGrid = List;
            mFavouriteDevices = null;
            mModuleAlias = null;
            mShowUpdatesColumn = false;
            mIgnoreListEvents = false;
            mFavouriteNodeUpdating = false;
            mUserPrefOrder = null;
            SyncColumnPositions();
        }

        /// <summary>
        /// The new order is used the next time a row is updated; rows already built keep their
        /// current connection cell.
        /// </summary>
        public void SetUserPrefOrder(EnumeratedDeviceTarget.CommsType[] UserPrefOrder)
        {
            mUserPrefOrder = UserPrefOrder;
        }

        /// <summary>
        /// Puts the user's preferred connection types first, in preference order, followed by the
        /// remaining ones in their original order. For example, with the preference order [Serial]
        /// and connections [ArrayController, Serial], the result is [Serial, ArrayController]. Any
        /// exception is traced, and the array is returned as far as it had been filled.
        /// </summary>
        private EnumeratedDeviceTarget.CommsType[] SortDeviceConnectionTypes(EnumeratedDeviceTarget.CommsType[] Connections)
        {
            EnumeratedDeviceTarget.CommsType[] SortedConnections = new EnumeratedDeviceTarget.CommsType[Connections.Length];
            List<EnumeratedDeviceTarget.CommsType> RemainingConnections = new List<EnumeratedDeviceTarget.CommsType>(Connections);
            try
            {
                int index = 0;
                // Each preferred type is placed at most once, because it is removed from
                // RemainingConnections as soon as it is placed.
                foreach (EnumeratedDeviceTarget.CommsType comms in mUserPrefOrder)
                {
                    if (RemainingConnections.Contains(comms))
                    {
                        SortedConnections[index++] = comms;
                        RemainingConnections.Remove(comms);
                    }
                }
                //connections the user has not ordered follow those that are
                RemainingConnections.CopyTo(SortedConnections, index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation("ModuleSelectorScreen.SortDeviceConnectionTypes: Exception:" + ex.Message);
            }
            return SortedConnections;
        }


        /// <summary>
        /// Rebuilds the whole grid, replacing all of its rows. The current selection is recorded
        /// before the rows are cleared and reapplied afterwards together with the recorded
        /// expansions and connection choices. Locked rows can turn the update column on, so column
        /// visibility and widths are set last.
        /// </summary>
        internal void RefreshGrid(AttachedDevice[] DeviceList, int LockedUsbDevices, int LockedSerialDevices)
        {
            this.mAttachedDeviceList = DeviceList;
            this.mLockedUsbDevices = LockedUsbDevices;
            this.mLockedSerialDevices = LockedSerialDevices;
            
            // This has to run before Nodes.Clear, because the selection is read from the rows that
            // are about to be removed.
            RecordListState();

            this.mGrid.Nodes.Clear();

            // Every favourite gets a top-level row, whether or not it is attached right now; a
            // favourite that is not attached keeps the gray text set below.
            foreach(KeyValuePair<string, AttachedDevice> Entry in mFavouriteDevices)
            {
                AttachedDevice Device = Entry.Value;

                try
                {
                    TreeGridNode Node;
                    var NodeCollection = this.mGrid.Nodes;

                    // Makes UpdateDeviceRow show the serial on this favourite row even when the
                    // module belongs to a multi-device enclosure.
                    mFavouriteNodeUpdating = true;
                    if (Device.IsEnclosure)
                    {
                        Node = CreateEnclosureRow(Device, NodeCollection);
                    }
                    else
                    {
                        Node = CreateDeviceRow(Device, NodeCollection);
                    }

                    //Highlight and Fill Favourite Nodes
                    Font boldFont = mGrid.Font;
                    // The row keeps the grid's font family and size but uses bold to mark it as a
                    // favourite. Gray text is the default here; RefreshDeviceDisplay changes it to
                    // black once the device has a connection.
                    boldFont = new Font(boldFont.FontFamily, boldFont.Size, FontStyle.Bold);
                    Node.DefaultCellStyle.Font = boldFont;
                    Node.DefaultCellStyle.ForeColor = Color.Gray;

                    // A controller with no sub-devices listed yet but at least one connection gets
                    // a placeholder child row, so it shows a "Scanning..." or "No Sub-Devices"
                    // entry.
                    if (Device.IsController && Device.NumberOfSubDevices < 1 && Device.AvailableConnectionTypes.Count > 0)
                    {
                        AddDummyChild(Node);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to Display Favourite Module " + Device.IdentityInfo.PrimarySerialNumber + ":\n" + ex.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            //Now show all other devices that are attached
            for (int Dev = 0; Dev < mAttachedDeviceList.Length; Dev++)
            {
                // Each device is handled inside its own try block, so a device that fails to
                // display is reported in a message box and the loop goes on to the next one.
                AttachedDevice Device = mAttachedDeviceList[Dev];
                try
                {
                    // An attached favourite that is not a controller sub-device refreshes its
                    // existing favourite row instead of getting a second one. RefreshDeviceDisplay
                    // also sets column visibility and widths and restores the list state each time
                    // it runs.
                    if (mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber) && !Device.IsControllerSubDevice)
                    {
                        RefreshDeviceDisplay(Device, null);
                        if (!Device.IdentityInfo.PartOfMultiDeviceEnclosure)
                        {
                            //Enclosure modules are also listed under their enclosure, so only those carry on
                            continue;
                        }
                    }

                    // A device with a parent is added under the first row found for that parent,
                    // so the parent's row must already exist. If it does not, indexing the empty
                    // list throws and the catch block below reports the error.
                    TreeGridNode Node;
                    var NodeCollection = mGrid.Nodes;
                    //Add to parent if the device has one
                    if (Device.ParentDevice != null)
                    {
                      //Hmm, there could be a few of these
                      NodeCollection = RowsForDevice(Device.ParentDevice)[0].Nodes;
                    }

                    // Enclosure rows show only the serial, favourite icon, name, part number and
                    // alias; other devices get the full set of cells from UpdateDeviceRow.
                    if (Device.IsEnclosure)
                    {
                        Node = CreateEnclosureRow(Device, NodeCollection);
                    }
                    else
                    {
                        Node = CreateDeviceRow(Device, NodeCollection);
                    }

                    // Unlike the favourite pass, this check does not look at connections, so any
                    // controller without sub-devices gets a placeholder child.
                    if (Device.IsController && Device.NumberOfSubDevices < 1)
                    {
                        AddDummyChild(Node);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to Display Module " + Device.IdentityInfo.PrimarySerialNumber+":\n" + ex.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            //Add Locked USB Devices
            for(int LockedInd = 0; LockedInd < mLockedUsbDevices; LockedInd++)
            {
                CreateLockedDeviceRow("USB");
            }

            //Add Locked Serial Devices
            for (int LockedInd = 0; LockedInd < mLockedSerialDevices; LockedInd++)
            {
                CreateLockedDeviceRow("Serial");
            }

            //Restore SelectedDevices and ExpandedDevices
            RestoreListState();

            SetColumnVisibility();

            ResizeDeviceColumns();
        }

        /// <summary>
        /// Updates every row that shows this device, removes those rows once the device has no
        /// connections and is not a favourite, and rebuilds the child rows of enclosures and
        /// controllers from ChildDevices. A null or empty ChildDevices replaces the children with a
        /// placeholder row.
        /// </summary>
        internal void RefreshDeviceDisplay(AttachedDevice Device, AttachedDevice[] ChildDevices)
        {
            //Find the nodes for the device, we do this fully here as the device can appear in multiple locations (multi device enclosures for example)
            bool backFromFavouriteNode = true;
            List<TreeGridNode> ThisDeviceNodes = new List<TreeGridNode>();
            ThisDeviceNodes = RowsForDevice(Device);

            if (ThisDeviceNodes.Count < 1)
            {
                //Do nothing, node must no longer exist?
                return; 
            }

            // Rows are removed from last to first so the indexes still to be visited stay valid.
            if (Device.AvailableConnectionTypes.Count < 1 && !mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber))
            {
                for (int NodeInd = ThisDeviceNodes.Count - 1; NodeInd >= 0; NodeInd--)
                {
                    ThisDeviceNodes[NodeInd].Parent.Nodes.Remove(ThisDeviceNodes[NodeInd]);
                }
                return;
            }

            // Only the first row found gets mFavouriteNodeUpdating set to true. In RefreshGrid the
            // favourite rows are added first, so that first row is the favourite copy, and it
            // alone shows the serial of an enclosure module.
            foreach (TreeGridNode Node in ThisDeviceNodes)
            {
                //Just in case it is now a Device with connections
                if (mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber) && Device.AvailableConnectionTypes.Count > 0)
                {
                    Node.DefaultCellStyle.ForeColor = Color.Black;
                }


                mFavouriteNodeUpdating = backFromFavouriteNode;
                backFromFavouriteNode = false;
                try
                {
                  UpdateDeviceRow(Device, Node);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to Display Module " + Device.IdentityInfo.PrimarySerialNumber+":\n" + ex.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // When a row fails to update, its children are left as they are and the loop
                    // goes on to the next row.
                    continue;
                }

                //See if we need to refresh the children display
                if (Device.IsEnclosure || Device.IsController)
                {
                    //Remove nodes or dummy nodes if required
                    var NodeCollection = Node.Nodes;

                    //Clear all nodes
                    NodeCollection.Clear();

                    //Check for dummy scanning entry etc.
                    if (ChildDevices == null || ChildDevices.Length < 1)
                    {
                        AddDummyChild(Node);
                        //No more processing for this node if there are no children
                        continue;
                    }

                    //Process all children accordingly
                    foreach (AttachedDevice Def in ChildDevices)
                    {
                        // The parent's type decides how the children are built: children of an
                        // enclosure get enclosure-style rows, and children of a controller get
                        // full device rows.
                        if (Device.IsEnclosure)
                        {
                            CreateEnclosureRow(Def, NodeCollection);
                        }
                        else
                        {
                            CreateDeviceRow(Def, NodeCollection);
                        }
                    }
                }

            }

            //Just in case the grid columns need re-sizing
            SetColumnVisibility();
            // Rows removed or added here can change widths and may drop the selection, so widths
            // are recomputed and the selection and expansion are reapplied.
            ResizeDeviceColumns();
            RestoreListState();
        }

        /// <summary>
        /// Sizes each visible text column to fit its content, gives any space left over to the type
        /// column, then sets the last visible column to fill. The favourite, update and fix-serial
        /// columns are not auto-sized and keep their current width. As an example, in an 800 pixel
        /// grid with no margins whose visible columns add up to 650, the type column grows by 150.
        /// </summary>
        internal void ResizeDeviceColumns()
        {
            foreach (DataGridViewColumn column in mGrid.Columns)
            {
                // Clears the Fill mode set on the last column by the previous call, so every width
                // is worked out again from the content.
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet;
            }

            //Set width of Visible columns
            SetInitialWidth(mPrimarySerialColumn);
            SetInitialWidth(mEnclosurePositionColumn);
            SetInitialWidth(mTypeColumn);
            SetInitialWidth(mConnectionColumn);
            SetInitialWidth(mIpColumn);
            SetInitialWidth(mPartNumberColumn);
            SetInitialWidth(mAliasColumn);
            SetInitialWidth(mSerialPortColumn);
            SetInitialWidth(mNetBiosColumn);
            SetInitialWidth(mFirmwareColumn);
            SetInitialWidth(mFpgaColumn);


            // Leftover space is the grid width minus its left and right margins, minus the width
            // of every visible column.
            int RemainingSpace = mGrid.Width - (mGrid.Margin.Left + mGrid.Margin.Right);

            foreach (DataGridViewColumn Col in mGrid.Columns)
            {
                if (Col.Visible)
                {
                    RemainingSpace -= Col.Width;
                }
            }

            if (RemainingSpace > 0)
            {
                mGrid.Columns[mTypeColumn].Width += RemainingSpace;
            }

            DataGridViewColumn lastColumn = null;

            foreach (DataGridViewColumn Col in mGrid.Columns)
            {
                if (Col.Visible)
                {
                    lastColumn = Col;
                }
            }

            // Fixing the minimum width at the current width means that Fill can widen the last
            // column but never make it narrower than its content.
            lastColumn.MinimumWidth = lastColumn.Width;
            lastColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }



        /// <summary>
        /// Shows the update column when any row has set mShowUpdatesColumn, and shows the position
        /// column only when a child row is sited. Widths are recomputed only when one of those two
        /// columns actually changed visibility.
        /// </summary>
        internal void SetColumnVisibility()
        {
            bool ResizeColumns = false;

            if (mGrid.Columns[mUpdateColumn].Visible != mShowUpdatesColumn ||
                mGrid.Columns[mEnclosurePositionColumn].Visible != PositionColumnVisibility)
            {
                ResizeColumns = true;
            }
            mGrid.Columns[mUpdateColumn].Visible = mShowUpdatesColumn;
            mGrid.Columns[mEnclosurePositionColumn].Visible = PositionColumnVisibility;

            if (ResizeColumns)
            {
                //Re-Size the columns to fit the space
                ResizeDeviceColumns();
            }
        }

        /// <summary>
        /// Column indexes are looked up by name, so this has to be called again whenever the grid's
        /// columns are reordered or rebuilt.
        /// </summary>
        internal void SyncColumnPositions()
        {
            mFavouriteColumn = mGrid.Columns["colFavourite"].Index;
            mUpdateColumn = mGrid.Columns["colUpdate"].Index;
            mPrimarySerialColumn = mGrid.Columns["colPrimarySerial"].Index;
            mEnclosurePositionColumn = mGrid.Columns["colEnclosurePosition"].Index;
            mTypeColumn = mGrid.Columns["colType"].Index;
            mConnectionColumn = mGrid.Columns["colConnection"].Index;
            mIpColumn = mGrid.Columns["colIP"].Index;
            mFixSerialColumn = mGrid.Columns["colFixSerial"].Index;
            mNetBiosColumn = mGrid.Columns["colNetBios"].Index;
            mSerialPortColumn = mGrid.Columns["colPort"].Index;
            mAliasColumn = this.mGrid.Columns["colAlias"].Index;
            mPartNumberColumn = this.mGrid.Columns["colPartNumber"].Index;
            mFirmwareColumn = this.mGrid.Columns["colFirmware"].Index;
            mFpgaColumn = this.mGrid.Columns["colFpga"].Index;
        }

        /// <summary>
        /// Returns false for rows with no device in Tag (placeholder, "Click to Rescan" and locked
        /// rows) and for enclosure rows; every other row holds a device that can be chosen.
        /// </summary>
        internal bool RowForValidDevice(int RowIndex)
        {
            AttachedDevice Device = (AttachedDevice)mGrid.Rows[RowIndex].Tag;
            if (Device == null)
            {
                //Controller Rescan of Existing Node
                return false;
            }

            return !Device.IsEnclosure;
        }

        /// <summary>
        /// Adds the row's serial only once, so contracting the row afterwards, which removes a
        /// single entry, leaves nothing behind.
        /// </summary>
        internal void NodeClickedToExpand(TreeGridNode ExpandingNode)
        {
            if (!mExpandedDevices.Contains(((AttachedDevice)ExpandingNode.Tag).IdentityInfo.PrimarySerialNumber))
            {
                mExpandedDevices.Add(((AttachedDevice)ExpandingNode.Tag).IdentityInfo.PrimarySerialNumber);
            }
        }

        internal void NodeClickedToContract(TreeGridNode ContractingNode)
        {
            mExpandedDevices.Remove(((AttachedDevice)ContractingNode.Tag).IdentityInfo.PrimarySerialNumber);
        }


        /// <summary>
        /// The last choice for a serial replaces any earlier one; RestoreListState applies it only
        /// while the device still offers that connection type.
        /// </summary>
        internal void ManualCommsSelected(string SerialNumber, string SelectedComms)
        {
            if (!mSelectedConnections.ContainsKey(SerialNumber))
            {
                mSelectedConnections.Add(SerialNumber, SelectedComms);
            }
            else
            {
                mSelectedConnections[SerialNumber] = SelectedComms;
            }
        }

        internal void ClearManualCommsSelection()
        {
            mSelectedConnections.Clear();
        }

        /// <summary>
        /// Forgets expanded rows but keeps the manual connection choices; favourites are still
        /// drawn, because RefreshGrid always adds them.
        /// </summary>
        internal void ClearDisplay()
        {
          mSelectedDevices.Clear();
          mExpandedDevices.Clear();

          RefreshGrid(new AttachedDevice[] { }, 0, 0);
        }


        /// <summary>
        /// Walks mGrid.Rows and keeps every row whose Tag equals the device. One device can appear
        /// on several rows, for example as a favourite and again under its enclosure.
        /// </summary>
        private List<TreeGridNode> RowsForDevice(AttachedDevice Device)
        {
            List<TreeGridNode> Nodes = new List<TreeGridNode>();

            foreach (DataGridViewRow Row in mGrid.Rows)
            {
                AttachedDevice NodeDev = (AttachedDevice)Row.Tag;
                if (NodeDev != null && NodeDev.Equals(Device))
                {
                    Nodes.Add((TreeGridNode)Row);
                }
            }

            return Nodes;
        }

        /// <summary>
        /// The node is added before it is filled, because UpdateDeviceRow writes into cells that
        /// must already exist.
        /// </summary>
        private TreeGridNode CreateDeviceRow(AttachedDevice Device, TreeGridNodeCollection ParentCollection)
        {
            mIgnoreListEvents = true;

            TreeGridNode Node = ParentCollection.Add();
            
            UpdateDeviceRow(Device, Node);

            mIgnoreListEvents = false;

            return Node;
        }


        /// <summary>
        /// Builds a top-level enclosure row from identity details only. A missing serial is shown,
        /// and used as the lookup key, as "UNKNOWN".
        /// </summary>
        private TreeGridNode CreateEnclosureRow(AttachedDevice Device, TreeGridNodeCollection ParentCollection)
        {
            mIgnoreListEvents = true;

            TreeGridNode Node = ParentCollection.Add();

            string PrimaryIdentifier;

            if (Device.IdentityInfo.PrimarySerialNumber != null)
            {
                PrimaryIdentifier = Device.IdentityInfo.PrimarySerialNumber;
            }
            else
            {
                PrimaryIdentifier = "UNKNOWN";
            }

            Node.Cells[this.mPrimarySerialColumn].Value = PrimaryIdentifier;

            //Favourites
            if (mFavouriteDevices.ContainsKey(PrimaryIdentifier))
            {
                Node.Cells[mFavouriteColumn].Value = Resources.Favourite;
                Node.Cells[mFavouriteColumn].ToolTipText = FAVOURITE_TIP;
            }
            else
            {
                Node.Cells[mFavouriteColumn].Value = Resources.NotFavourite;
                Node.Cells[mFavouriteColumn].ToolTipText = NON_FAVOURITE_TIP;
            }

            Node.Cells[mTypeColumn].Value = Device.IdentityInfo.Name;
            // Replacing the connection cell with a text box cell means enclosure rows never show a
            // connection drop-down.
            Node.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();

            Node.Cells[mPartNumberColumn].Value = Device.IdentityInfo.PartNumber;

            if (mModuleAlias.ContainsKey(PrimaryIdentifier))
            {
                // The trailing space matches the format UpdateDeviceRow uses, where a bracketed
                // alias from the device itself may follow.
                Node.Cells[mAliasColumn].Value = mModuleAlias[PrimaryIdentifier]+" ";
            }


            //Save the Device in the row for later use
            Node.Tag = Device;

            mIgnoreListEvents = false;

            return Node;
        }

        /// <summary>
        /// Adds a top-level gray placeholder row for a device that is already in use; it has no
        /// serial and no device in Tag.
        /// </summary>
        private void CreateLockedDeviceRow(string ConnectionType)
        {
            mIgnoreListEvents = true;

            TreeGridNode Node = mGrid.Nodes.Add();

            try
            {
                Node.Cells[mFavouriteColumn].Value = Resources.Blank;
                Node.Cells[mFavouriteColumn].ToolTipText = "";
                Node.Cells[mUpdateColumn].Value = Resources.Locked;
                Node.Cells[mUpdateColumn].ToolTipText = "Device is Already in Use";
                // A locked row carries the lock icon in the update column, so that column has to
                // be shown.
                mShowUpdatesColumn = true;

                Node.Cells[mPrimarySerialColumn].Value = "UNKNOWN";
                Node.Cells[mTypeColumn].Value = "Locked Device";


                DataGridViewTextBoxCell TypeCell = new DataGridViewTextBoxCell();
                Node.Cells[mConnectionColumn] = TypeCell;
                Node.Cells[mConnectionColumn].Value = ConnectionType;

                //Highlight locked Nodes
                Node.DefaultCellStyle.ForeColor = Color.Gray;

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to Display Locked " + ConnectionType + " Module:\n" + ex.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }


            mIgnoreListEvents = false;
        }

        /// <summary>
        /// Writes all of a device's cells into an existing row and stores the device in Tag. A
        /// failure in the connection cell is reported in a message box, while an exception raised
        /// before that goes back to the caller.
        /// </summary>
        private void UpdateDeviceRow(AttachedDevice Device, TreeGridNode Node)
        {
            mIgnoreListEvents = true;

            string PrimaryIdentifier;
            string Alias = "";

            if (Device.IsControllerSubDevice && !Device.IsController)
            {
                // For a sub-device of an array controller, the position column shows the address
                // of its ArrayController connection; this indexer throws when the device has no
                // such connection.
                Node.Cells[mEnclosurePositionColumn].Value = Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController].Address;
            }

            //Favourites per device - Don't show in actual device list rows once they become part of a device
            if (!Device.IsControllerSubDevice)
            {
                if (mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber))
                {
                    Node.Cells[mFavouriteColumn].Value = Resources.Favourite;
                    Node.Cells[mFavouriteColumn].ToolTipText = FAVOURITE_TIP;
                }
                else
                {
                    Node.Cells[mFavouriteColumn].Value = Resources.NotFavourite;
                    Node.Cells[mFavouriteColumn].ToolTipText = NON_FAVOURITE_TIP;
                }
            } else
            {
                //Handle listed subdevice
                Node.Cells[mFavouriteColumn].Value = Resources.Blank;
                Node.Cells[mFavouriteColumn].ToolTipText = "";
            }
           

            //Set the icon status to reflect if this device needs updating (and if so, update text)

            if (Device.IdentificationErrors.Count > 0)
            {
                Node.Cells[mUpdateColumn].Value = Resources.Error;
                Node.Cells[mUpdateColumn].ToolTipText = "Errors Occurred in Identification";
                mShowUpdatesColumn = true;
            }
            else if (Device.HasUpdateAvailable)
            {
                Node.Cells[mUpdateColumn].Value = Resources.UpdateIcon;
                Node.Cells[mUpdateColumn].ToolTipText = "Download Update";
                mShowUpdatesColumn = true;
            }
            else if (Device.IdentityInfo.HasBeenIdentified && !Device.HasCompleteInformation)
            {
                Node.Cells[mUpdateColumn].Value = Resources.IncompleteDevice;
                Node.Cells[mUpdateColumn].ToolTipText = "Device has Incomplete Information";
                mShowUpdatesColumn = true;
            }

            //If part of a Multi Module Enclosure, don't show on entry until moved into selectable node
            if (Device.IdentityInfo.PartOfMultiDeviceEnclosure && !mFavouriteNodeUpdating)
            {
                // An enclosure module's serial is left blank here unless this is its favourite
                // row; the alias lookup further down still uses the real serial.
                PrimaryIdentifier = "";
            }
            else
            {
                PrimaryIdentifier = Device.IdentityInfo.PrimarySerialNumber;
            }
            Node.Cells[this.mPrimarySerialColumn].Value = PrimaryIdentifier;
            mFavouriteNodeUpdating = false;

            //Only set the enclosure position for sub-modules
            if (Device.IdentityInfo.PartOfMultiDeviceEnclosure)
            {
                Node.Cells[mEnclosurePositionColumn].Value = Device.IdentityInfo.EnclosurePosition;
            }

            Node.Cells[mTypeColumn].Value = Device.IdentityInfo.Name;

            //Append the fixture information to the type column
            if(Device.IdentityInfo.FixtureName!=null && Device.IdentityInfo.FixtureName.Length > 0)
            {
                var cell = Node.Cells[mTypeColumn];

                // For example, a device named "X" with the fixture "F" shows "X  -  F"; bootloader
                // mode then adds " [BOOTLOAD MODE]" after that.
                cell.Value = cell.Value?.ToString() + "  -  " + Device.IdentityInfo.FixtureName;
            }


            //Check for boot load
            if (Device.DeviceMode == Device_Mode.BootloaderMode)
            {
                var cell = Node.Cells[mTypeColumn];

                cell.Value = cell.Value?.ToString() + " [BOOTLOAD MODE]";
            }


            Node.Cells[mIpColumn].Value = Device.IpAddress;

            Node.Cells[mFixSerialColumn].Value = Device.IdentityInfo.FixturePart;

            Node.Cells[mPartNumberColumn].Value = Device.IdentityInfo.PartNumber;


            if (Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.Serial))
            {
                Node.Cells[mSerialPortColumn].Value = Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Serial].SerialPort;
            }

            //PrimaryIdentifier can be set to NO VALUE, so take new value from device if required
            if (PrimaryIdentifier == "")
            {
                PrimaryIdentifier = Device.IdentityInfo.PrimarySerialNumber;
            }
            // The alias column combines the locally set alias with the device's own alias, for
            // example "Bench [Rig1]". A device alias that is blank or reads "NOT SET", in any
            // letter case, is left out.
            if (mModuleAlias.ContainsKey(PrimaryIdentifier))
            {
                Alias = mModuleAlias[PrimaryIdentifier] + " ";
            }
            if (!string.IsNullOrWhiteSpace(Device.IdentityInfo.Alias) && !Device.IdentityInfo.Alias.Equals("NOT SET", StringComparison.InvariantCultureIgnoreCase))
            {
                Alias = Alias + "[" + Device.IdentityInfo.Alias + "]";
            }
            Node.Cells[mAliasColumn].Value = Alias;


            Node.Cells[mNetBiosColumn].Value = Device.IdentityInfo.NetBios;

            Node.Cells[mFirmwareColumn].Value = Device.IdentityInfo.FirmwareVer;

            // Only the first FPGA's version is shown; "-" marks a device with no FPGA information.
            if (Device.IdentityInfo.FpgaNumbers != null && Device.IdentityInfo.FpgaNumbers.Count > 0)
            {
                Node.Cells[mFpgaColumn].Value = Device.IdentityInfo.FpgaNumbers[0].FpgaVersion.ToString();
            }
            else
            {
                Node.Cells[mFpgaColumn].Value = "-";
            }


            //Save the Device in the row for later use
            Node.Tag = Device;

            try
            {

                //Set the connection type cell either as a string (only 1 option) or as a combobox (more than one option)
                DataGridViewTextBoxCell TypeCell = new DataGridViewTextBoxCell();

                // The connection types come from the device's dictionary keys and are sorted by
                // user preference, so the first option in the drop-down is the preferred one.
                EnumeratedDeviceTarget.CommsType[] connectionTypes = new EnumeratedDeviceTarget.CommsType[Device.AvailableConnectionTypes.Keys.Count];
                Device.AvailableConnectionTypes.Keys.CopyTo(connectionTypes, 0);
                connectionTypes = SortDeviceConnectionTypes(connectionTypes);

                // A drop-down cell is used only when there are two or more types. A single type is
                // shown as plain text, and a device with no connections gets an empty text cell.
                DataGridViewComboBoxCell ComboBoxCell = CreateComboBox(connectionTypes, out string SelectedType, out bool isComboBox);
                if (isComboBox)
                {
                    Node.Cells[mConnectionColumn] = ComboBoxCell;
                }
                else
                {
                    Node.Cells[mConnectionColumn] = TypeCell;
                }

                Node.Cells[mConnectionColumn].Value = SelectedType;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to Display Connections for " + Device.IdentityInfo.PrimarySerialNumber + ":\n" + ex.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            mIgnoreListEvents = false;
        }

        /// <summary>
        /// Always returns a combo box cell, but isComboBox tells the caller whether to use it. Type
        /// is the text to show: empty for no options, the description of the only option, or the
        /// first of several. With several options, the tooltip lists every description separated by
        /// ", ".
        /// </summary>
        private DataGridViewComboBoxCell CreateComboBox(EnumeratedDeviceTarget.CommsType[] DeviceConnectionOption, out string Type, out bool isComboBox)
        {
            DataGridViewComboBoxCell ComboBoxCell = new DataGridViewComboBoxCell();
            Type = "";

            isComboBox = true;
            string CellToolTip = null;

            if (DeviceConnectionOption.Length < 1)
            {
                isComboBox = false;
                Type = "";
            }
            else if (DeviceConnectionOption.Length == 1)
            {
                isComboBox = false;
                Type = EnumHandler.GetDescriptionFromEnum(DeviceConnectionOption[0]);
            }
            else
            {

                //Set as more than one possible value for Type
                List<String> TypeList = new List<string>();

                //Build Tool-Tip Text and populate the list items with the available device types
                foreach (EnumeratedDeviceTarget.CommsType CurrentType in DeviceConnectionOption)
                {
                    string DisplayString = EnumHandler.GetDescriptionFromEnum(CurrentType);
                    TypeList.Add(DisplayString);
                    if (CellToolTip == null)
                    {
                        CellToolTip = DisplayString;
                    }
                    else
                    {
                        CellToolTip = CellToolTip + ", " + DisplayString;
                    }
                }

                //Validate the list gets loaded from the DeviceConfigs
                if (TypeList.Count == 0)
                {
                    MessageBox.Show("Failed to load available connection types", "List Error");
                    return null;
                }

                ComboBoxCell.DataSource = TypeList;
                ComboBoxCell.ToolTipText = CellToolTip;
                Type = TypeList.ElementAt(0);
            }

            ComboBoxCell.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            return ComboBoxCell;
        }

        /// <summary>
        /// Hidden columns are skipped, so they keep their width until they are shown again. Any
        /// exception while auto-sizing is swallowed, and the column keeps its current width.
        /// </summary>
        private void SetInitialWidth(int ColumnIndex)
        {
            if (!this.mGrid.Columns[ColumnIndex].Visible)
            {
                //Do nothing
                return;
            }

            try
            {
                mGrid.AutoResizeColumn(ColumnIndex, DataGridViewAutoSizeColumnMode.AllCells);
            }
            catch
            {
                //Nothing we can do about it
            }

        }


        /// <summary>
        /// The parent row must hold a device in Tag. The placeholder child shows "Scanning..."
        /// until the device has been scanned for sub-devices, and "No Sub-Devices" with a rescan
        /// hint after that.
        /// </summary>
        private void AddDummyChild(TreeGridNode ParentNode)
        {
            AttachedDevice ParentDevice = (AttachedDevice)ParentNode.Tag;
            TreeGridNode Node = ParentNode.Nodes.Add();

            if (!ParentDevice.HasBeenScannedForSubDevices)
            {
                Node.Cells[mPrimarySerialColumn].Value = "Scanning...";
                Node.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
            }
            else
            {
                Node.Cells[mPrimarySerialColumn].Value = "No Sub-Devices";
                Node.Cells[mTypeColumn].Value = "Click to Rescan";
                Node.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
            }

        }

        /// <summary>
        /// Records only the selection; expansion is tracked as the user expands and contracts rows.
        /// </summary>
        private void RecordListState()
        {
            mSelectedDevices.Clear();

            //Record selected devices
            foreach (DataGridViewRow SelectedRow in mGrid.SelectedRows)
            {
                if (SelectedRow.Tag != null)
                {
                    mSelectedDevices.Add(((AttachedDevice)SelectedRow.Tag).IdentityInfo.PrimarySerialNumber);
                }
            }
        }
        /// <summary>
        /// Clears the grid's selection, then reselects the recorded rows, expands the recorded rows
        /// and reapplies manual connection choices, all matched by serial. Rows without a device
        /// and rows whose serial is "UNKNOWN" are skipped. A recorded serial is expanded only while
        /// its device has at least one connection.
        /// </summary>
        private void RestoreListState()
        {
            mGrid.ClearSelection();

            //Restore selected and expanded devices (by index: expanding a row inserts its children after it)
            for (int RowInd = 0; RowInd < mGrid.Rows.Count; RowInd++)
            {
                DataGridViewRow Row = mGrid.Rows[RowInd];
                AttachedDevice RowDevice = (AttachedDevice)Row.Tag;
                if (RowDevice == null)
                {
                    continue;
                }

                string SerialNumber = RowDevice.IdentityInfo.PrimarySerialNumber;
                if (SerialNumber == "UNKNOWN")
                {
                    continue;
                }

                if (mSelectedDevices.Contains(SerialNumber))
                {
                    Row.Selected = true;
                }
                if (mExpandedDevices.Contains(SerialNumber) && RowDevice.AvailableConnectionTypes.Count > 0)
                {
                    //That means we can expand, but we might still be expanding because this is a device that did actually have sub-devices
                    if(!((TreeGridNode)Row).IsExpanded)
                    {
                        ((TreeGridNode)Row).Expand();
                    }

                }

                //Check if we need to restore the last selected connection type
                if (mSelectedConnections.ContainsKey(SerialNumber) && RowDevice.AvailableConnectionTypes.ContainsKey(EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(mSelectedConnections[SerialNumber])))
                {
                    // The stored description is turned back into the enum to check that the device
                    // still offers this connection type; if it does not, the cell keeps the
                    // default type chosen by UpdateDeviceRow.
                    Row.Cells[mConnectionColumn].Value = mSelectedConnections[SerialNumber];
                }
            }
        }


        /// <summary>
        /// Is there a need for the position column to be visible?  There is no point if there are no devices with sites
        /// </summary>
        internal bool PositionColumnVisibility
        {
            // Looks only at the direct children of top-level rows and returns true as soon as it
            // finds one that is sited.
            get
            {
                foreach(TreeGridNode Node in this.mGrid.Nodes)
                {
                    if(Node.HasChildren)
                    {
                        foreach(TreeGridNode ChildNode in Node.Nodes)
                        {
                            if(ChildNode.IsSited)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        internal Dictionary<string, AttachedDevice> FavouriteDevices
        {
            // Assigning the dictionary rebuilds the grid at once from the last device list and the
            // last locked-device counts.
            set
            {
                mFavouriteDevices = value;
                //Redo the display
                RefreshGrid(mAttachedDeviceList, this.mLockedUsbDevices, this.mLockedSerialDevices);
            }
        }

        internal Dictionary<string, string> ModuleAlias
        {
            // Unlike FavouriteDevices, this does not redraw the grid; the new aliases appear the
            // next time rows are built or updated.
            set
            {
                mModuleAlias = value;
            }
        }
        internal string NonFavouriteTip
        {
            get
            {
                return NON_FAVOURITE_TIP;
            }
        }
        internal string FavouriteTip
        {
            get
            {
                return FAVOURITE_TIP;
            }
        }
        
        /// <summary>
        /// Lets the hosting form see when a grid event was raised by row building in code rather
        /// than by the user.
        /// </summary>
        internal bool IgnorListEvents
        {
            get
            {
                return this.mIgnoreListEvents;
            }
        }
    }
}
