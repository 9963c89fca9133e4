/*
 * Lets the user edit the timeouts, UDP broadcast discovery, connection preference order, aliases
 * and update frequency, and writes them to the shared Settings only on Save. Its static members
 * also read and write the stored settings for the rest of the program. Several settings are plain
 * text of one "key=value" (or "key|value") a line, parsed by Lines and rebuilt with string.Join on
 * each write. Favourites and last scan dates are saved to disk immediately on every change, while
 * everything else waits for Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Terminal;
using Settings = Renmeza.Torridon.ModuleSelector.Properties.Settings;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Stored by name in the settings and listed in the combo box by Enum.GetNames, so a renamed
    /// member no longer matches text saved earlier.
    /// </summary>
    public enum UpdateCheckerFrequency { Never, Daily }

    /// <summary>
    ///     The program's settings: connection timeouts, the preferred connection kinds, LAN broadcast discovery,
    ///     module aliases and favourites, and how often modules are checked for updates
    /// </summary>
    public class SettingsScreen : Form
    {
        /// <summary>Writes the program's default connection preference order into the settings</summary>
        public static Action GetDefaultConnectionPreferences { get; set; }

        /// <summary>
        /// The settings are copied into these controls once, when the form is built; nothing is
        /// written back until SaveAndClose.
        /// </summary>
        private readonly NumericUpDown mUsbTimeout, mSerialTimeout, mLanTimeout;
        private readonly CheckBox mBroadcast;
        private readonly ListBox mPreferenceOrder;
        private readonly DataGridView mAliases;
        private readonly ComboBox mUpdateFrequency;
        private readonly TabControl mTabs;

        /// <summary>
        /// Set only by Save; closing with Cancel or the window's close button leaves it false.
        /// </summary>
        public bool ChangesHaveBeenMade { get; private set; }

        public SettingsScreen()
        {
            Text = "TestMonkey Settings";
            Size = new Size(460, 420);
            StartPosition = FormStartPosition.CenterParent;

            mTabs = new TabControl { Dock = DockStyle.Fill };
            TabPage Connections = new TabPage("Connections"), Aliases = new TabPage("Aliases"), Updates = new TabPage("Updates");
            mTabs.TabPages.AddRange(new[] { Connections, Aliases, Updates });

            mUsbTimeout = Number(Connections, "USB timeout (ms)", 10, Settings.Default.UsbTimeout);
            mSerialTimeout = Number(Connections, "Serial timeout (ms)", 40, Settings.Default.SerialTimeout);
            mLanTimeout = Number(Connections, "LAN timeout (ms)", 70, Settings.Default.LanTimeout);
            mBroadcast = new CheckBox { Text = "Find LAN modules with a UDP broadcast", Location = new Point(10, 100), AutoSize = true, Checked = Settings.Default.UdpBroadcastEnabled };
            Connections.Controls.Add(mBroadcast);
            Connections.Controls.Add(new Label { Text = "Preferred connections, first to last:", Location = new Point(10, 132), AutoSize = true });
            mPreferenceOrder = new ListBox { Location = new Point(10, 152), Size = new Size(200, 140) };
            // The list shows each connection type's description text; SaveAndClose maps the text
            // back to enum names.
            mPreferenceOrder.Items.AddRange(ConnectionPreferenceOrder.Select(C => (object)EnumHandler.GetDescriptionFromEnum(C)).ToArray());
            Connections.Controls.Add(mPreferenceOrder);
            Connections.Controls.Add(Button("Up", new Point(220, 152), (S, E) => MovePreference(-1)));
            Connections.Controls.Add(Button("Down", new Point(220, 182), (S, E) => MovePreference(1)));
            Connections.Controls.Add(Button("Defaults", new Point(220, 212), (S, E) => DefaultPreferences()));

            // The extra new row lets the user add an alias; SaveAndClose skips it.
            mAliases = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true };
            mAliases.Columns.Add("colSerial", "Serial number");
            mAliases.Columns.Add("colAlias", "Alias");
            foreach (KeyValuePair<string, string> Alias in StoredAliases) mAliases.Rows.Add(Alias.Key, Alias.Value);
            Aliases.Controls.Add(mAliases);

            Updates.Controls.Add(new Label { Text = "Check modules for updates:", Location = new Point(10, 12), AutoSize = true });
            mUpdateFrequency = new ComboBox { Location = new Point(200, 10), DropDownStyle = ComboBoxStyle.DropDownList };
            mUpdateFrequency.Items.AddRange(Enum.GetNames(typeof(UpdateCheckerFrequency)));
            // Selects the stored value by name, which matches one of the Enum.GetNames items.
            mUpdateFrequency.SelectedItem = ScanForDeviceUpdates.ToString();
            Updates.Controls.Add(mUpdateFrequency);

            FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            Buttons.Controls.Add(Button("Cancel", Point.Empty, (S, E) => Close()));
            Buttons.Controls.Add(Button("Save", Point.Empty, (S, E) => SaveAndClose()));
            Controls.Add(mTabs);
            Controls.Add(Buttons);
        }

        /// <summary>
        /// Places a label and a number box on one row at the given top. The value is raised to 10
        /// to match the box's Minimum, so a smaller stored timeout shows as 10.
        /// </summary>
        private static NumericUpDown Number(Control Page, string Label, int Top, uint Value)
        {
            Page.Controls.Add(new Label { Text = Label, Location = new Point(10, Top + 2), AutoSize = true });
            NumericUpDown Box = new NumericUpDown { Location = new Point(200, Top), Maximum = 60000, Minimum = 10, Value = Math.Max(10, Value) };
            Page.Controls.Add(Box);
            return Box;
        }

        private static Button Button(string Text, Point Location, EventHandler Click)
        {
            Button B = new Button { Text = Text, Location = Location };
            B.Click += Click;
            return B;
        }

        private void MovePreference(int Step)
        {
            int At = mPreferenceOrder.SelectedIndex;
            // Ignores moves with nothing selected or past either end. For example, index 2 with
            // step -1 moves the item to index 1 and keeps it selected.
            if (At < 0 || At + Step < 0 || At + Step >= mPreferenceOrder.Items.Count) return;
            object Item = mPreferenceOrder.Items[At];
            mPreferenceOrder.Items.RemoveAt(At);
            mPreferenceOrder.Items.Insert(At + Step, Item);
            mPreferenceOrder.SelectedIndex = At + Step;
        }

        private void DefaultPreferences()
        {
            // Clears the stored order only long enough for ConnectionPreferenceOrder to ask for
            // the defaults, then puts the old text back. The defaults reach the list alone and are
            // stored only on Save.
            string Saved = Settings.Default.ConnectionPreferenceOrder;
            Settings.Default.ConnectionPreferenceOrder = "";
            mPreferenceOrder.Items.Clear();
            mPreferenceOrder.Items.AddRange(ConnectionPreferenceOrder.Select(C => (object)EnumHandler.GetDescriptionFromEnum(C)).ToArray());
            Settings.Default.ConnectionPreferenceOrder = Saved;
        }

        /// <summary>Shows the alias page with the module's row selected, adding a row for it if it has no alias yet</summary>
        public void OpenAliasSettings(string SerialNumber)
        {
            // Index 1 is the Aliases tab, as the pages are added Connections, Aliases, Updates.
            mTabs.SelectedIndex = 1;
            DataGridViewRow Row = mAliases.Rows.Cast<DataGridViewRow>().FirstOrDefault(R => (string)R.Cells[0].Value == SerialNumber);
            // Rows.Add returns the new row's index, used to fetch the row added for a serial that
            // has no alias yet.
            if (Row == null) Row = mAliases.Rows[mAliases.Rows.Add(SerialNumber, "")];
            mAliases.CurrentCell = Row.Cells[1];
        }

        private void SaveAndClose()
        {
            Settings.Default.UsbTimeout = (uint)mUsbTimeout.Value;
            Settings.Default.SerialTimeout = (uint)mSerialTimeout.Value;
            Settings.Default.LanTimeout = (uint)mLanTimeout.Value;
            Settings.Default.UdpBroadcastEnabled = mBroadcast.Checked;
            // Stored as comma-separated enum names, the form ConnectionPreferenceOrder parses back
            // with Enum.Parse.
            Settings.Default.ConnectionPreferenceOrder = string.Join(",", mPreferenceOrder.Items.Cast<string>()
                .Select(D => EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(D).ToString()));
            // Keeps rows where both cells hold text, trimmed, as "serial=alias" lines. A row with
            // either cell blank drops out, which is how an alias is removed.
            Settings.Default.Aliases = string.Join("\n", mAliases.Rows.Cast<DataGridViewRow>()
                .Where(R => !R.IsNewRow && !string.IsNullOrWhiteSpace(R.Cells[0].Value as string) && !string.IsNullOrWhiteSpace(R.Cells[1].Value as string))
                .Select(R => ((string)R.Cells[0].Value).Trim() + "=" + ((string)R.Cells[1].Value).Trim()));
            Settings.Default.ScanForDeviceUpdates = (UpdateCheckerFrequency)Enum.Parse(typeof(UpdateCheckerFrequency), (string)mUpdateFrequency.SelectedItem);
            Settings.Default.Save();
            ChangesHaveBeenMade = true;
            Close();
        }

        // ---------------- stored settings ----------------

        public static uint LanTimeout => Settings.Default.LanTimeout;

        public static UpdateCheckerFrequency ScanForDeviceUpdates => Settings.Default.ScanForDeviceUpdates;

        /// <summary>The connection kinds in the user's order of preference</summary>
        public static EnumeratedDeviceTarget.CommsType[] ConnectionPreferenceOrder
        {
            get
            {
                // A blank stored order first asks the GetDefaultConnectionPreferences action to
                // write the defaults. If it writes nothing, the split yields an empty array.
                if (string.IsNullOrWhiteSpace(Settings.Default.ConnectionPreferenceOrder)) GetDefaultConnectionPreferences?.Invoke();
                return Settings.Default.ConnectionPreferenceOrder.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(C => (EnumeratedDeviceTarget.CommsType)Enum.Parse(typeof(EnumeratedDeviceTarget.CommsType), C.Trim())).ToArray();
            }
        }

        /// <summary>A setting of one "key[separator]value" a line</summary>
        private static Dictionary<string, string> Lines(string Text, char Separator = '=')
        {
            // Entries are split at the first separator, so the value may itself contain
            // separators. A line without one, or starting with one, is skipped, and a repeated key
            // keeps its last value.
            Dictionary<string, string> Entries = new Dictionary<string, string>();
            foreach (string Line in Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int At = Line.IndexOf(Separator);
                if (At > 0) Entries[Line.Substring(0, At)] = Line.Substring(At + 1);
            }
            return Entries;
        }

        public static Dictionary<string, string> StoredAliases => Lines(Settings.Default.Aliases);

        /// <summary>The module's alias, null when it has none</summary>
        public static string GetStoredAlias(string SerialNumber)
        {
            string Alias;
            // A null serial number returns null without reading the settings.
            return SerialNumber != null && StoredAliases.TryGetValue(SerialNumber, out Alias) ? Alias : null;
        }

        /// <summary>The favourite modules as they were last seen, by serial number</summary>
        public static Dictionary<string, AttachedDevice> StoredFavourites
        {
            get
            {
                Dictionary<string, AttachedDevice> Favourites = new Dictionary<string, AttachedDevice>();
                foreach (KeyValuePair<string, string> Entry in Lines(Settings.Default.Favourites, '|'))
                {
                    // The key is the serial number and the rest is "part|name". For
                    // "S1|P-100|Probe" that gives part "P-100" and name "Probe", and with no
                    // second part the name is null.
                    string[] Parts = Entry.Value.Split('|');
                    Favourites[Entry.Key] = new AttachedDevice
                    {
                        IdentityInfo = new DeviceIdentity(Entry.Key) { PartNumber = Parts[0], Name = Parts.Length > 1 ? Parts[1] : null, HasBeenIdentified = true }
                    };
                }
                return Favourites;
            }
        }

        public static void SetFavourite(AttachedDevice Device, bool Favourite)
        {
            Dictionary<string, string> Favourites = Lines(Settings.Default.Favourites, '|');
            // Any old line for the serial is dropped first. A favourite is written back as
            // "serial|part|name", and the whole setting is saved to disk at once.
            Favourites.Remove(Device.IdentityInfo.PrimarySerialNumber);
            if (Favourite) Favourites[Device.IdentityInfo.PrimarySerialNumber] = Device.IdentityInfo.PartNumber + "|" + Device.IdentityInfo.Name;
            Settings.Default.Favourites = string.Join("\n", Favourites.Select(F => F.Key + "|" + F.Value));
            Settings.Default.Save();
        }

        public static DateTime GetLastScanForProduct(string ProductNumber)
        {
            string Date;
            // A product with no recorded scan, or a null product number, gives DateTime.MinValue,
            // so it counts as never checked.
            return ProductNumber != null && Lines(Settings.Default.LastUpdateScans).TryGetValue(ProductNumber, out Date)
                ? DateTime.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.MinValue;
        }

        public static void SetLastScanForProduct(string ProductNumber)
        {
            Dictionary<string, string> Scans = Lines(Settings.Default.LastUpdateScans);
            // Records today's date only, replacing the product's earlier entry, and saves at once.
            Scans[ProductNumber] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Settings.Default.LastUpdateScans = string.Join("\n", Scans.Select(S => S.Key + "=" + S.Value));
            Settings.Default.Save();
        }
    }
}
