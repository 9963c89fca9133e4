/*
 * Looks up firmware and FPGA updates for attached devices by fetching one web page per product
 * number, stripping it to plain text and parsing its "VER:", "FW:", "FPGA:", "DESC:", "LINK:" and
 * "ERROR:" lines into ModuleUpdateInfo records keyed by the VER value.
 * SearchForModuleUpdates.SearchForUpdate registers each device in a static product-to-identities
 * map, then for each product either queues a result already held from today, skips it, or starts a
 * background StartUpdateScan thread. Each scan stores its records in the static
 * ModuleUpdatesHandler.DeviceUpdates map and enqueues the product number. A 100 ms timer dequeues
 * products, compares each device's firmware and FPGA against the record for its part number and
 * reports to the selector screen. When every registered serial number has been reported, the
 * gathered messages go back to the screen in one DeviceUpdateResults call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renmeza.Torridon.Devices;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Cache;
using System.Timers;
using System.Threading;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// One parsed update block; each field stays null until its line is seen, and IsValisUpdate
    /// rejects the record while any field other than Version is null or Error is set.
    /// </summary>
    class ModuleUpdateInfo
    {
        /// <summary>
        /// Text after "VER:"; it is the key in the per-product dictionary and is matched against a
        /// device's PartNumber by UpdateForDevice.
        /// </summary>
        public string Version = null;
        /// <summary>
        /// FwNumber and FwVer come from one "FW:" line split at its first comma, so "FW:F9,2.0"
        /// gives "F9" and "2.0".
        /// </summary>
        public string FwNumber = null;
        public string FwVer = null;

        public string FpgaNumber = null;
        public string FpgaVer = null;

        public string Descrip = null;
        public string PackageLink = null;
        /// <summary>
        /// A non-null Error marks a failed or empty lookup; UpdateNotFound sorts it by whether the
        /// text contains "Error" or "Not Found", and any other text is counted as up to date.
        /// </summary>
        public string Error = null;
    }

    class ModuleUpdatesHandler
    {
        /// <summary>
        /// Shared by all instances: product number to that product's update records keyed by VER
        /// value; only the outer map is concurrent, the inner dictionaries are plain Dictionary
        /// objects.
        /// </summary>
        private static ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>> mDeviceUpdatesAvailable;
        /// <summary>
        /// Creates the map on first use so static callers work even before any instance has been
        /// constructed.
        /// </summary>
        internal static ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>> DeviceUpdates
        {
            get
            {
                if (mDeviceUpdatesAvailable == null)
                {
                    mDeviceUpdatesAvailable = new ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>>();
                }

                return mDeviceUpdatesAvailable;
            }
        }

        /// <summary>
        /// Only ensures the shared map exists; instances carry no state of their own.
        /// </summary>
        public ModuleUpdatesHandler()
        {
            //create the collection on construction if it doesnt exist
            if (mDeviceUpdatesAvailable == null)
            {
                mDeviceUpdatesAvailable = new ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>>();
            }
        }

        //Parses the  update page HTML and returns a valid update info class (or Error/Not Found info class)
        public static Dictionary<string, ModuleUpdateInfo> CreateAndAddUpdate(string UpdatesSetup, Dictionary<string, ModuleUpdateInfo> NewUpdates)
        {
            // Records are built line by line: a VER: line commits the record built so far and
            // opens a new one, and the other prefixes fill fields of the open record. NewUpdates
            // is changed in place and also returned. Example: lines "VER:P1", "FW:F9,2.0",
            // "FPGA:C3,1.1", "DESC:x", "LINK:y" yield one entry keyed "P1" with firmware F9 at 2.0
            // and FPGA C3 at 1.1.
            ModuleUpdateInfo CurrentUpdate = new ModuleUpdateInfo();

            try
            {
                // Removes every angle-bracket tag, matching lazily and across newlines, so only
                // the text of the block remains.
                UpdatesSetup = Regex.Replace(UpdatesSetup, @"<(.|\n)*?>", string.Empty);
            }
            catch
            {
                // A fresh record has a null Version, so this failure is stored under the "*" key
                // unless "*" is already present.
                CurrentUpdate.Error = "Error: Failed to parse update page";

                if (CurrentUpdate.Version != null && !NewUpdates.ContainsKey(CurrentUpdate.Version))
                    NewUpdates.Add(CurrentUpdate.Version, CurrentUpdate);
                else if (!NewUpdates.ContainsKey("*"))
                    NewUpdates.Add("*", CurrentUpdate);

                return NewUpdates;
            }

            // Splitting on '\n' alone can leave '\r' on each line; the Trim below removes it.
            string[] UpdateLines = UpdatesSetup.Split('\n');

            try
            {
                foreach (string Line in UpdateLines)
                {
                    string Current = Line.Trim();

                    if (Current.Trim().Length == 0)
                        continue;

                    //start of the product block
                    if (Current.ToUpper().IndexOf("VER:") == 0)
                    {
                        // Prefixes match case-insensitively and only at the start of the trimmed
                        // line; other lines are ignored. The previous record is committed only
                        // when complete and then replaces any entry with the same version, so the
                        // empty record present before the first VER: line is dropped.
                        if (IsValisUpdate(CurrentUpdate))
                        {
                            if (!NewUpdates.ContainsKey((CurrentUpdate).Version))
                            {
                                NewUpdates.Add(CurrentUpdate.Version, CurrentUpdate);
                            }
                            else
                            {
                                NewUpdates[CurrentUpdate.Version] = CurrentUpdate;
                            }
                        }

                        CurrentUpdate = new ModuleUpdateInfo();
                        // Version keeps everything after "VER:", including any space after the
                        // colon.
                        CurrentUpdate.Version = Current.Substring(4);
                    }
                    //populate the product with relevant data
                    else if (Current.ToUpper().IndexOf("FW:") == 0)
                    {
                        // With no comma on the line IndexOf returns -1 and Substring throws
                        // ArgumentOutOfRangeException, which the outer catch turns into an error
                        // record.
                        CurrentUpdate.FwNumber = Current.Substring(3);
                        int PartNumSepIndex = CurrentUpdate.FwNumber.IndexOf(',');
                        CurrentUpdate.FwNumber = CurrentUpdate.FwNumber.Substring(0, PartNumSepIndex);

                        // FwVer is everything after the first comma of the same text.
                        CurrentUpdate.FwVer = Current.Substring(3);
                        PartNumSepIndex = CurrentUpdate.FwVer.IndexOf(',');
                        CurrentUpdate.FwVer = CurrentUpdate.FwVer.Substring(PartNumSepIndex + 1);
                    }
                    else if (Current.ToUpper().IndexOf("FPGA:") == 0)
                    {
                        // FpgaNumber is the text between "FPGA:" and the first comma.
                        CurrentUpdate.FpgaNumber = Current.Substring(5);
                        int PartNumSepIndex = CurrentUpdate.FpgaNumber.IndexOf(',');
                        CurrentUpdate.FpgaNumber = CurrentUpdate.FpgaNumber.Substring(0, PartNumSepIndex);

                        CurrentUpdate.FpgaVer = Current.Substring(3);
                        PartNumSepIndex = CurrentUpdate.FpgaVer.IndexOf(',');
                        CurrentUpdate.FpgaVer = CurrentUpdate.FpgaVer.Substring(PartNumSepIndex + 1);
                    }
                    else if (Current.ToUpper().IndexOf("DESC:") == 0)
                    {
                        CurrentUpdate.Descrip = Current.Substring(5);
                    }
                    else if (Current.ToUpper().IndexOf("ERROR:") == 0)
                    {
                        // An ERROR: line stores its trimmed text as the record's Error, which
                        // makes IsValisUpdate fail for that record.
                        CurrentUpdate.Error = Current.Substring(6).Trim();
                    }
                    else if (Current.ToUpper().IndexOf("LINK:") == 0)
                    {
                        CurrentUpdate.PackageLink = Current.Substring(5);
                    }
                }

                // The last record is added when valid and new; otherwise, including when
                // incomplete or carrying an Error, it is assigned through the indexer, so a page's
                // error record still lands under its version. If no VER: line was seen, Version is
                // null, the indexer throws, and the catch below stores the failure under "*".
                if (IsValisUpdate(CurrentUpdate) && !NewUpdates.ContainsKey(CurrentUpdate.Version))
                {
                    NewUpdates.Add(CurrentUpdate.Version, CurrentUpdate);
                }
                else
                {
                    NewUpdates[CurrentUpdate.Version] = CurrentUpdate;
                }
            }
            catch
            {
                // Any parse exception marks the record being built as failed; it is stored under
                // its version if that key is free, or under "*" when no version was read, while
                // records already committed are kept.
                CurrentUpdate.Error = "Error: Failed to parse update page";

                if (CurrentUpdate.Version != null)
                {
                    if (!NewUpdates.ContainsKey(CurrentUpdate.Version))
                    {
                        NewUpdates.Add(CurrentUpdate.Version, CurrentUpdate);
                    }
                }
                else if (!NewUpdates.ContainsKey("*"))
                {
                    NewUpdates.Add("*", CurrentUpdate);
                }
            }

            return NewUpdates;
        }

        //Check validity of the update info
        public static bool IsValisUpdate(ModuleUpdateInfo Update)
        {
            // Usable only with no Error and all of description, FPGA number and version, firmware
            // number and version and package link set; Version itself is not checked.
            return (Update.Error == null &&
                Update.Descrip != null &&
                Update.FpgaNumber != null &&
                Update.FpgaVer != null &&
                Update.FwNumber != null &&
                Update.FwVer != null &&
                Update.PackageLink != null);
        }

        //Compare the update available to what is on the module, with hierarchy of part number and version number
        public static bool IsFirmwareUpdate(ModuleUpdateInfo UpdateInfo, string CurrentFirmwareNumer, decimal CurrentFirmwareVersion)
        {
            // A differing firmware part number is an update whatever the version; with the same
            // number, or no current number, FwVer must parse as a decimal in the current culture
            // and exceed the current version. Example: current "F9" at 1.5 against "F9","2.0" is
            // true; against "1.5" or an unparsable "v2" it is false.
            if (!IsValisUpdate(UpdateInfo))
                return false;

            if (CurrentFirmwareNumer != null && CurrentFirmwareNumer != UpdateInfo.FwNumber)
                return true;
            else if (CurrentFirmwareNumer == null || UpdateInfo.FwNumber == CurrentFirmwareNumer)
            {
                decimal NewFwVersion;
                if (decimal.TryParse(UpdateInfo.FwVer, out NewFwVersion))
                {
                    if (NewFwVersion > CurrentFirmwareVersion)
                        return true;
                }
            }

            return false;
        }

        //Compare the update available to what is on the module, with hierarchy of part number and version number
        public static bool IsFpgaUpdate(ModuleUpdateInfo UpdateInfo, List<FpgaIdentity> FpgaNumbers)
        {
            // Only the first FpgaIdentity in the list is compared; an empty list never yields an
            // FPGA update.
            if (FpgaNumbers.Count < 1)
                return false;

            string CurrentFpgaNumber = FpgaNumbers[0].FpgaNumber;
            FpgaVersionNumber CurrentFpgaVersion = FpgaNumbers[0].FpgaVersion;

            if (!IsValisUpdate(UpdateInfo))
                return false;

            // The check is made on the string form of the current version.
            if (CurrentFpgaVersion.ToString() == "255.255")
                return false; //pst device special case

            // Same rule as for firmware: a differing FPGA part number is an update, otherwise
            // LessThan on the versions decides.
            if (CurrentFpgaNumber != null && CurrentFpgaNumber != UpdateInfo.FpgaNumber)
                return true;
            else if (CurrentFpgaNumber == null || UpdateInfo.FpgaNumber == CurrentFpgaNumber)
            {
                FpgaVersionNumber NewFgpaVersion = new FpgaVersionNumber(UpdateInfo.FpgaVer);

                if (CurrentFpgaVersion.LessThan(NewFgpaVersion))
                    return true;
            }

            return false;
        }

        #region Get Update for a Device Identity

        /// <summary>
        /// Returns the record whose VER value equals the device's part number within its product's
        /// map, or null when either key is missing, as before any scan of that product has stored
        /// results.
        /// </summary>
        public static ModuleUpdateInfo UpdateForDevice(DeviceIdentity Identity)
        {
            if (DeviceUpdates.Count > 0 && DeviceUpdates.ContainsKey(Identity.ProductNumber))
            {
                if (DeviceUpdates[Identity.ProductNumber].ContainsKey(Identity.PartNumber))
                    return DeviceUpdates[Identity.ProductNumber][Identity.PartNumber];
            }

            return null;
        }

        #endregion
    }

    /// <summary>
    /// Class handling scans for latest update info on each device type
    /// </summary>
    public class SearchForModuleUpdates : IDisposable
    {
        /// <summary>
        /// Static: product number to every DeviceIdentity waiting on that product's scan, shared by
        /// all instances; the timer removes a product's entry once it has reported its devices.
        /// </summary>
        private static ConcurrentDictionary<string, List<DeviceIdentity>> mDevicesBeingLookedfor;
        /// <summary>
        /// Static and set by the first instance only; later constructors ignore their Selector
        /// argument.
        /// </summary>
        private static ModuleSelectorScreen mSelectionScreen;

        private ModuleUpdatesHandler mDeviceUpdateChecker;
        private Dictionary<string, string> mUpdateMessages;
        private Dictionary<string, string> mErrorMessages;
        /// <summary>
        /// Product numbers whose results are ready; filled by scan and waiter threads, drained by
        /// the timer.
        /// </summary>
        private ConcurrentQueue<string> mCompletedScans;
        private List<string> mNoInfoMessages;
        /// <summary>
        /// Serial numbers not yet reported; when it becomes empty the final results are sent to the
        /// screen.
        /// </summary>
        private List<string> mWaitingForDevicesCheckResult;

        private System.Timers.Timer mDeviceUpdateScanTimer;
        /// <summary>
        /// True when the caller wants a summary: scans run even when the schedule is Never, the
        /// daily skip is not applied, and errors and no-info results are recorded.
        /// </summary>
        private bool mWaitingForResults;
        private int mUpToDateDevices;

        /// <summary>
        /// Product numbers with a scan thread running; StartUpdateScan adds and removes entries
        /// under mScansInProgressLock.
        /// </summary>
        private static List<string> mScansInProgress;
        private static object mScansInProgressLock;

        /// <summary>
        /// Serialises timer ticks, since System.Timers.Timer can raise Elapsed on several
        /// thread-pool threads at once.
        /// </summary>
        private object mProcessingDeviceLock;

        public SearchForModuleUpdates(ModuleSelectorScreen Selector, bool Waiting)
        {
            //create the collection on construction if it doesnt exist
            if (mDevicesBeingLookedfor == null)
                mDevicesBeingLookedfor = new ConcurrentDictionary<string, List<DeviceIdentity>>();
            if (mSelectionScreen == null)
                mSelectionScreen = Selector;
            if (mScansInProgress == null)
                mScansInProgress = new List<string>();
            if (mScansInProgressLock == null)
                mScansInProgressLock = new object();

            mDeviceUpdateChecker = new ModuleUpdatesHandler();
            mUpdateMessages = new Dictionary<string, string>();
            mErrorMessages = new Dictionary<string, string>();
            mCompletedScans = new ConcurrentQueue<string>();
            mNoInfoMessages = new List<string>();
            mWaitingForDevicesCheckResult = new List<string>();

            mWaitingForResults = Waiting;
            mUpToDateDevices = 0;

            mProcessingDeviceLock = new object();

            //create our monitoring timer
            mDeviceUpdateScanTimer = new System.Timers.Timer();
            mDeviceUpdateScanTimer.Elapsed += new ElapsedEventHandler(DeviceUpdateScanTimer_Tick);
            // The timer does not run until SearchForUpdate enables it.
            mDeviceUpdateScanTimer.Interval = 100; // Every 100ms on the timer
        }

        /// <summary>
        /// Called by the selector screen to scan for any updates
        /// </summary>
        public void SearchForUpdate(List<Renmeza.Torridon.Devices.AttachedDevice> Devices)
        {
            // Counts devices dropped because their product was already scanned today.
            int SkippedDevices = 0;

            // With scanning set to Never, only an explicit request for results continues.
            if (SettingsScreen.ScanForDeviceUpdates == UpdateCheckerFrequency.Never && !mWaitingForResults)
                return;

            //turn on the monitor timer for found devices
            mDeviceUpdateScanTimer.Enabled = true;

            //add all device types to searching for
            foreach (var Device in Devices)
            {
                // This first pass registers every device before any scan thread starts, so scans
                // and the timer see the full set of identities per product.
                mWaitingForDevicesCheckResult.Add(Device.IdentityInfo.PrimarySerialNumber);

                List<DeviceIdentity> NewDevices = new List<DeviceIdentity>();
                NewDevices.Add(Device.IdentityInfo);
                // A further device of the same product is appended to the existing list instead of
                // replacing it.
                mDevicesBeingLookedfor.AddOrUpdate(Device.IdentityInfo.ProductNumber,
                                                    NewDevices, (Number, Identities) =>
                                                    {
                                                        Identities.Add(Device.IdentityInfo);
                                                        return Identities;
                                                    });
            }

            //iterate over each device to get update info
            foreach (var Device in Devices)
            {
                //see if theres an update already posted for this device
                ModuleUpdateInfo Update = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);

                //check if we already have ablegit update data posted
                if (Update != null && SettingsScreen.GetLastScanForProduct(Device.IdentityInfo.ProductNumber) >= DateTime.Today)
                {
                    // A record already held for this part number, with the product scanned today,
                    // is reused: the product is queued for the timer without a new request.
                    mCompletedScans.Enqueue(Device.IdentityInfo.ProductNumber);
                }
                // if not waiting for results and the product was already scanned today under a daily schedule, remove the device from the search
                else if (!mWaitingForResults && 
                         SettingsScreen.ScanForDeviceUpdates == UpdateCheckerFrequency.Daily &&
                        SettingsScreen.GetLastScanForProduct(Device.IdentityInfo.ProductNumber) >= DateTime.Today)
                {
                    //removes the devic ebeing looked for by this proc from the primary list
                    mWaitingForDevicesCheckResult.Remove(Device.IdentityInfo.PrimarySerialNumber);

                    // Under a daily schedule with no summary wanted, a product scanned today is
                    // skipped: the device leaves the waiting list and its product's identity list,
                    // and the product entry is put back only if other devices still need it.
                    List<DeviceIdentity> Identities;
                    mDevicesBeingLookedfor.TryRemove(Device.IdentityInfo.ProductNumber, out Identities);
                    Identities.Remove(Device.IdentityInfo);
                    if (Identities.Count > 0)
                        mDevicesBeingLookedfor.TryAdd(Device.IdentityInfo.ProductNumber, Identities);
                    
                    SkippedDevices++;
                }
                else
                {
                    //create a thread to scan if theres not one currently
                    //scan is short lived and would happen asyncronsouly anyway
                    SettingsScreen.SetLastScanForProduct(Device.IdentityInfo.ProductNumber);

                    // The last-scan time is stamped before any request. If another thread is
                    // already scanning this product, a background thread polls every 10 ms until
                    // it finishes and then queues the product only if a record exists for this
                    // device's part number.
                    if (mScansInProgress.Contains(Device.IdentityInfo.ProductNumber))
                    {
                        // add a timed thread for checking when the existing scan is done
                        var ExistingMonkeyScanThread = new Thread(
                                (p) =>
                                {
                                    while (mScansInProgress.Contains(Device.IdentityInfo.ProductNumber))
                                    {
                                        Thread.Sleep(10);
                                    }
                                    var NewUpdate = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);

                                    if (NewUpdate != null)
                                    {
                                        mCompletedScans?.Enqueue(Device.IdentityInfo.ProductNumber);
                                    }
                                }
                            );

                        ExistingMonkeyScanThread.IsBackground = true;
                        ExistingMonkeyScanThread.Start();
                        continue;
                    }

                    // Otherwise a lowest-priority background thread scans the product, which it
                    // receives as the thread parameter.
                    var ScanForUpdateThread = new Thread(StartUpdateScan)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.Lowest,
                    };
                    Thread.CurrentThread.Priority = ThreadPriority.Highest;
                    ScanForUpdateThread.Name = "UpdateTestMonkey";
                    ScanForUpdateThread.Start(Device.IdentityInfo.ProductNumber);
                }
            }

            // An empty Devices list also matches here (0 skipped of 0) and is reported to the
            // screen as a failed scan.
            if (SkippedDevices == Devices.Count)
            {
                mSelectionScreen.DeviceUpdateScanFailed("No devices were valid for update scan", mWaitingForResults, this);
            }
        }

        /// <summary>
        /// Scan in its own thread for the update info for a given product type
        /// Queues the product number as completed when it is done
        /// </summary>
        /// <param name="Parameters"></param>
        private void StartUpdateScan(object Parameters)
        {
            const string SCAN_SERVER = "http://renmeza.example/product-check/firmware-search?field_part_number_value=";

            string ProductNumber = (string)Parameters;

            // Marking the product lets other SearchForUpdate calls wait for this scan instead of
            // starting a second request.
            lock (mScansInProgressLock)
            {
                if (!mScansInProgress.Contains(ProductNumber))
                    mScansInProgress.Add(ProductNumber);
            }

            // Ensure we have a product list item to store test results in
            if (!ModuleUpdatesHandler.DeviceUpdates.ContainsKey(ProductNumber))
                ModuleUpdatesHandler.DeviceUpdates.TryAdd(ProductNumber, new Dictionary<string, ModuleUpdateInfo>());

            // Works on the product's existing inner dictionary, so records from earlier scans stay
            // and are updated in place.
            Dictionary<string, ModuleUpdateInfo> NewUpdatesForProduct = ModuleUpdatesHandler.DeviceUpdates[ProductNumber];

            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(SCAN_SERVER + ProductNumber);
                // Bypasses any HTTP cache so each scan reads the current page.
                HttpRequestCachePolicy NoCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
                Request.CachePolicy = NoCachePolicy;

                if (Request.Headers == null)
                {
                    Request.Headers = new WebHeaderCollection();
                }

                Request.Method = "GET";

                string HTML;
                using (WebResponse Response = Request.GetResponse()) HTML = new StreamReader(Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();

                //find the actual version tag in the page
                int IndexOfUpdateStart = HTML.ToUpper().IndexOf("VER:");

                // Data starts at the first "VER:" in any case; text before it is dropped and the
                // rest is cut at the first closing section tag. If that tag is missing, IndexOf
                // gives -1, Substring throws, and the catch records a scan error.
                if (IndexOfUpdateStart != -1)
                {
                    //strip the HTML and file begin and end
                    HTML = HTML.Substring(IndexOfUpdateStart);

                    int IndexOfUpdateEnd = HTML.ToUpper().IndexOf("</SECTION>");
                    HTML = HTML.Substring(0, IndexOfUpdateEnd);
                    HTML.Trim(new char[] { '\n' });

                    NewUpdatesForProduct = ModuleUpdatesHandler.CreateAndAddUpdate(HTML, NewUpdatesForProduct);
                }
                else //not found
                {
                    // With no VER: on the page, each waiting device of this product without a
                    // record gets the same shared "Not Found" record under its part number.
                    ModuleUpdateInfo NoUpdate = new ModuleUpdateInfo();
                    NoUpdate.Error = "Not Found: No update information found";

                    foreach (var Device in mDevicesBeingLookedfor[ProductNumber])
                    {
                        if (!NewUpdatesForProduct.ContainsKey(Device.PartNumber))
                            NewUpdatesForProduct.Add(Device.PartNumber, NoUpdate);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the request or parsing gives each waiting device without a record
                // an error record; the inner catch ignores a missing product entry.
                ModuleUpdateInfo ErrorUpdate = new ModuleUpdateInfo();
                ErrorUpdate.Error = "Error: Scan failed to initialise";

                try
                {
                    foreach (var Device in mDevicesBeingLookedfor[ProductNumber])
                    {
                        if (!NewUpdatesForProduct.ContainsKey(Device.PartNumber))
                            NewUpdatesForProduct.Add(Device.PartNumber, ErrorUpdate);
                    }
                }
                catch
                {

                }
            }

            lock (mScansInProgressLock)
            {
                if (mScansInProgress.Contains(ProductNumber))
                    mScansInProgress.Remove(ProductNumber);
            }

            // Stores the dictionary under the product and queues the product; the null-conditional
            // enqueue skips queuing after Dispose has cleared the queue.
            ModuleUpdatesHandler.DeviceUpdates[ProductNumber] = NewUpdatesForProduct;
            mCompletedScans?.Enqueue(ProductNumber);
        }

        /// <summary>
        /// Loops of scans to see if anything has finished and then handles the result objects
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceUpdateScanTimer_Tick(object sender, EventArgs e)
        {
            // Returns once Dispose has cleared the queue.
            if (mCompletedScans == null)
                return;

            // Protects the timer being reset by an external entity
            lock (mProcessingDeviceLock)
            {
                try
                {
                    //loop while this timer is stil enabled
                    string ScannedProductNumber;
                    // Drains every completed product in one tick while the timer stays enabled;
                    // disabling it in Dispose ends the loop.
                    while (mDeviceUpdateScanTimer != null && mDeviceUpdateScanTimer.Enabled 
                        && mCompletedScans.TryDequeue(out ScannedProductNumber))
                    {
                        //get the latest updates for this device
                        Dictionary<string, ModuleUpdateInfo> ProductUpdates = 
                            ModuleUpdatesHandler.DeviceUpdates[ScannedProductNumber];

                        //check of the dictionary still contains our device
                        if (!mDevicesBeingLookedfor.ContainsKey(ScannedProductNumber))
                        {
                            // This return ends the whole tick, leaving any other queued products
                            // for the next tick.
                            return;
                        }

                        // Copies the identities to an array before reporting each device.
                        DeviceIdentity[] Devices = mDevicesBeingLookedfor[ScannedProductNumber].ToArray();

                        bool AllDevicesProcessed = true;

                        //check each device against the downloaded table
                        foreach (DeviceIdentity Identity in Devices)
                        {
                            // A device whose part number has no record gets "No Update Found",
                            // which UpdateNotFound counts as up to date because it contains
                            // neither "Error" nor "Not Found".
                            ModuleUpdateInfo CurrentUpdate = new ModuleUpdateInfo();
                            CurrentUpdate.Error = "No Update Found";

                            if (ProductUpdates.ContainsKey(Identity.PartNumber))
                            {
                                CurrentUpdate = ProductUpdates[Identity.PartNumber];
                            }

                            bool UpdateNeeded = false;
                            if (CurrentUpdate.Error != null)
                            {
                                UpdateNotFound(Identity.PrimarySerialNumber, CurrentUpdate);
                            }
                            else
                            {
                                // Firmware and FPGA are checked separately; if either is true the
                                // update is reported with both flags.
                                UpdateNeeded = ModuleUpdatesHandler.IsFirmwareUpdate(CurrentUpdate, Identity.FirmwareNumber, Identity.FirmwareVer);
                                bool CPLDNotNeeded = ModuleUpdatesHandler.IsFpgaUpdate(CurrentUpdate, Identity.FpgaNumbers);

                                if (UpdateNeeded || CPLDNotNeeded)
                                {
                                    UpdateWasFound(Identity.PrimarySerialNumber, CurrentUpdate, UpdateNeeded, CPLDNotNeeded);
                                }
                                else
                                {
                                    UpdateNotFound(Identity.PrimarySerialNumber, CurrentUpdate);
                                }
                            }
                        }

                        //clean up items to be removed if ther were all processed
                        if (AllDevicesProcessed)
                        {
                            // Removing the product's entry means a later duplicate queue entry for
                            // it reaches the early return above.
                            List<DeviceIdentity> Identities;
                            mDevicesBeingLookedfor.TryRemove(ScannedProductNumber, out Identities);
                        }
                    }
                }
                catch (NullReferenceException)
                {
                    //this occurs if the devie update search gets closed by closing the parent form
                    //just return afterwards
                }
            }
        }

        /// <summary>
        /// Update was found, save the message to the results object for display and forward to teh screen to update as 
        /// results become available
        /// </summary>
        /// <param name="DeviceIdentityNumber"></param>
        /// <param name="Update"></param>
        private void UpdateWasFound(string DeviceIdentityNumber, ModuleUpdateInfo Update, bool FwUpdate, bool FpgaUpdate)
        {
            // The serial is removed from the waiting list before the check for the last report
            // below.
            if (mWaitingForDevicesCheckResult.Contains(DeviceIdentityNumber))
                mWaitingForDevicesCheckResult.Remove(DeviceIdentityNumber);

            // The message names whichever of firmware and FPGA, labelled CPLD, need updating.
            if (FwUpdate & FpgaUpdate)
                mUpdateMessages.Add(DeviceIdentityNumber, "FW Update: " + Update.FwVer + ", CPLD Update: " + Update.FpgaVer);
            else if (FwUpdate)
                mUpdateMessages.Add(DeviceIdentityNumber, "FW Update: " + Update.FwVer);
            else if (FpgaUpdate)
                mUpdateMessages.Add(DeviceIdentityNumber, "CPLD Update: " + Update.FpgaVer);

            //forward to the selector screen
            mSelectionScreen.DeviceUpdateWasFound(DeviceIdentityNumber);

            //finish processing if needed and call back to the screen with the completed results
            if (mWaitingForDevicesCheckResult.Count == 0)
            {
                // Sent when the last waiting serial is reported, carrying everything this instance
                // gathered.
                mSelectionScreen.DeviceUpdateResults(mUpdateMessages, mErrorMessages, mNoInfoMessages, mUpToDateDevices, mWaitingForResults, this);
            }
        }

        /// <summary>
        /// Update was not found, save the message to the results object for display and forward to teh screen to update as 
        /// results become available
        /// </summary>
        /// <param name="DeviceIdentityNumber"></param>
        /// <param name="Update"></param>
        private void UpdateNotFound(string DeviceIdentityNumber, ModuleUpdateInfo Update)
        {
            // Without a summary request nothing is recorded and only the waiting list shrinks.
            // Example: "Error: Scan failed to initialise" is stored as " Scan failed to
            // initialise", the text after its first colon with the leading space kept.
            if (mWaitingForResults)
            {
                if (Update.Error != null)
                {
                    if (Update.Error.Contains("Error"))
                    {
                        mErrorMessages.Add(DeviceIdentityNumber, Update.Error.Substring(Update.Error.IndexOf(':') + 1));
                    }
                    else if (Update.Error.Contains("Not Found"))
                    {
                        mNoInfoMessages.Add(DeviceIdentityNumber);
                    }
                    else
                        //anything else means it is up to date
                        mUpToDateDevices++;
                }
                else
                    mUpToDateDevices++;
            }

            // The null checks cover a call arriving after Dispose has cleared the list.
            if (mWaitingForDevicesCheckResult != null && mWaitingForDevicesCheckResult.Contains(DeviceIdentityNumber))
                mWaitingForDevicesCheckResult.Remove(DeviceIdentityNumber);

            //finish processing if needed and call back to the screen with the completed results
            if (mWaitingForDevicesCheckResult != null && mWaitingForDevicesCheckResult.Count == 0)
            {
                mSelectionScreen.DeviceUpdateResults(mUpdateMessages, mErrorMessages, mNoInfoMessages, mUpToDateDevices, mWaitingForResults, this);
            }
        }

        #region Thread safe disposal

        /// <summary>
        /// Public Disposer
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Internal Disposer
        /// </summary>
        /// <param name="Disposing"></param>
        public void Dispose(bool Disposing)
        {
            // Stops and releases the timer and clears the instance collections and lock, so the
            // tick's null checks and its NullReferenceException catch end any further work; the
            // static maps are left as they are.
            if(Disposing)
            {
                //cancel our timers
                mDeviceUpdateScanTimer.Enabled = false;
                mDeviceUpdateScanTimer.Dispose();
                mDeviceUpdateScanTimer = null;

                mDeviceUpdateChecker = null;
                mUpdateMessages = null;
                mErrorMessages = null;
                mCompletedScans = null;
                mNoInfoMessages = null;
                mWaitingForDevicesCheckResult = null;

                mProcessingDeviceLock = null; 
            }
        }

        #endregion
    }
}
