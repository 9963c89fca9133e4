/*
 * Finds devices attached over USB, serial ports, LAN addresses and array controllers, identifies
 * each one, and keeps one merged, ordered list of attached devices. Scans run on BackgroundWorker
 * threads that probe ports in parallel and push candidate devices into the mFoundDevices queue. A
 * 200 ms timer drains that queue on another thread, identifies anything not yet identified, and
 * merges it into mAttachedDevices through DeviceDiscovered, which raises the events. A port is
 * treated as lost when a connection's LastScanDetected is below the scan counter for its
 * transport. UDP discovery replies arrive asynchronously through UdpPacketRecieved and feed the
 * same queue, and all device I/O is serialized by LockDeviceCommunications instances that must be
 * disposed.
 */
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// One instance owns all the scan state below. Its workers, the timer callback and the UDP
    /// callbacks all touch the same fields, so the object-typed lock fields and the concurrent
    /// collections carry the cross-thread rules. The nested LockDeviceCommunications class differs:
    /// it keeps its state in static fields shared by every instance.
    /// </summary>
    public class LocateDevices
    {
        //Objects for handling communication reservations 
        internal class CommsLockParams
        {
            /// <summary>
            /// Value fields copied from the constructor arguments; the class has no other
            /// behaviour.
            /// </summary>
            public EnumeratedDeviceTarget.CommsType ConnectionType;
            public string ConnectionPath;
            public string SerialNumber;
            public CommsLockParams(EnumeratedDeviceTarget.CommsType ConnectionType, string ConnectionPath, string SerialNumber)
            {
                this.ConnectionType = ConnectionType;
                this.ConnectionPath = ConnectionPath;
                this.SerialNumber = SerialNumber;
            }
        }

        /// <summary>
        /// GetInstance creates mInstance on its first call and returns that same object on every
        /// later call.
        /// </summary>
        internal class CommsLockFactory
        {            
            private CommsLockFactory mInstance;
            ConcurrentDictionary<CommsLockParams, Object> mLocks;

            private CommsLockFactory()
            { }

            public CommsLockFactory GetInstance()
            {
                if (mInstance == null)
                {
                    mInstance = new CommsLockFactory();
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Reserves device communications for the lifetime of an instance, so create it in a using
        /// block and let Dispose release what the constructor entered. Monitor locks belong to the
        /// thread that took them, so Dispose must run on the thread that built the instance;
        /// Monitor.Exit on any other thread throws SynchronizationLockException.
        /// </summary>
        public class LockDeviceCommunications : IDisposable
        {
            /// <summary>
            /// Maps each serial number to its lock object. The entry with the empty key is the
            /// general lock, and every instance enters it.
            /// </summary>
            static ConcurrentDictionary<String, Object> mCommunicationLocks;
            /// <summary>
            /// Append-only record of every lock and release, written under mLogLock. Terminate
            /// prints it to help trace a stuck lock.
            /// </summary>
            static List<String> mLockLog;
            static Object mLogLock;
            /// <summary>
            /// Serial number given to the constructor, kept so Dispose knows which locks to
            /// release. Null means that only the general lock is held.
            /// </summary>
            String mSerialNumberInLock;
            String mDescriptor;

            /// <summary>
            /// Replaces all three statics and seeds the general lock entry, so it must run before
            /// any constructor call. Each LocateDevices constructor calls it, which means every
            /// locator instance shares whichever set of lock objects was created most recently.
            /// </summary>
            internal static void Initialise()
            {
                mCommunicationLocks = new ConcurrentDictionary<string, Object>();
                mLockLog = new List<string>();
                mLogLock = new Object();
                mCommunicationLocks.TryAdd("", new Object());
            }

            /// <summary>
            /// With a known serial number, takes the general lock and then that device's lock, and
            /// holds both until Dispose. With a null serial number, takes the general lock and then
            /// briefly enters and leaves every per-device lock. Every instance keeps the general
            /// lock until Dispose, so instances on different threads run one after another. The
            /// same thread can nest instances because Monitor locks are re-entrant, as happens when
            /// USB identification calls terminal identification.
            /// </summary>
            internal LockDeviceCommunications(string SerialNumber, string Descriptor)
            {
                mDescriptor = Descriptor;

                if (SerialNumber != null)
                {
                    // TryAdd leaves an existing lock object in place, so every instance for one
                    // serial number shares the same object.
                    mCommunicationLocks.TryAdd(SerialNumber, new Object());
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-BLOCK-NULL-"+Descriptor);
                    // The general lock is always taken before a device lock. Keeping this order on
                    // every path stops two threads from each holding one lock while waiting for
                    // the other.
                    Monitor.Enter(mCommunicationLocks[""]);
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-PASS-NULL-" + Descriptor);
                    lock (mLogLock)
                    {
                        mLockLog.Add(Descriptor + " : Lock(gen)");
                    }
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-BLOCK-"+SerialNumber + Descriptor);
                    // The TryAdd above guarantees the key exists, and nothing removes entries from
                    // this dictionary, so the indexer cannot miss.
                    Monitor.Enter(mCommunicationLocks[SerialNumber]);
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-PASS-" + SerialNumber + Descriptor);
                    lock (mLogLock)
                    {
                        mLockLog.Add(Descriptor + " : Lock(" + SerialNumber + ")");
                    }
                }
                else
                {
                    // Null serial path: the caller does not know which device it will reach, so it
                    // reserves everything.
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-BLOCK-NULL-" + Descriptor);

                    Monitor.Enter(mCommunicationLocks[""]);
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-PASS-NULL-" + Descriptor);
                    lock (mLogLock)
                    {
                        mLockLog.Add(Descriptor + " : Lock(gen)");
                    }

                    // Enumerating a ConcurrentDictionary does not throw when other threads add
                    // serial numbers meanwhile. A serial number added after the enumeration starts
                    // may or may not be visited.
                    foreach (KeyValuePair<String, Object> pair in mCommunicationLocks)
                    {
                        // Skips the general lock, which this thread already holds.
                        if (pair.Key != "")
                        {
                            Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-BLOCK-KEY-" + pair.Key);
                            // Enter followed at once by Exit: the aim is to wait until no other
                            // thread holds this device's lock, not to keep it.
                            Monitor.Enter(pair.Value);
                            Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-PASS-KEY-" + pair.Key);
                            lock (mLogLock)
                            {
                                mLockLog.Add(Descriptor + " : Lock(" + pair.Key + ")");
                            }

                            Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-RELEASE-KEY-" + pair.Key);
                            Monitor.Exit(pair.Value);
                            lock (mLogLock)
                            {
                                mLockLog.Add(Descriptor + " : Release(" + pair.Key + ")");
                            }
                        }
                    }
                }
                // Recorded last, so Dispose releases exactly the locks taken above.
                mSerialNumberInLock = SerialNumber;
            }

           

            /// <summary>
            /// Releases in reverse order of acquisition: the device lock first, then the general
            /// lock. A second Dispose call finds the locks no longer owned, and Monitor.Exit then
            /// throws.
            /// </summary>
            public void Dispose()
            {
                if (mSerialNumberInLock != null)
                {
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-RELEASE-KEY-" + mSerialNumberInLock);
                    Monitor.Exit(mCommunicationLocks[mSerialNumberInLock]);
                    lock (mLogLock)
                    {
                        mLockLog.Add(mDescriptor + " : Release(" + mSerialNumberInLock + ")");
                    }

                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-RELEASE-NULL");
                    Monitor.Exit(mCommunicationLocks[""]);
                    lock (mLogLock)
                    {
                        mLockLog.Add(mDescriptor + " : Release(gen)");
                    }
                }
                else
                {
                    Trace.TraceInformation("LocateDevices.LockDeviceCommunications: LOCK-RELEASE-NULL");
                    Monitor.Exit(mCommunicationLocks[""]);
                    lock (mLogLock)
                    {
                        mLockLog.Add(mDescriptor + " : Release(gen)");
                    }
                }
            }

            /// <summary>
            /// Exposes the live list rather than a copy.
            /// </summary>
            public static List<String> LockLog { get { return mLockLog; } }
        }

        //UDP structures
        private struct UdpLine
        {
            /// <summary>
            /// Key is the first byte after a CR LF in a UDP reply and selects the field. Value is
            /// the decoded text of the rest of that line.
            /// </summary>
            public byte Key;
            public string Value;
        }

        //EventHandler that is used by multiple classes in Torridon core
        public delegate void DeviceConnectionChangedHandler(object sender, ConnectionsChangedEventArgs e);

        /// <summary>
        /// Little struct used to hold a UDP request buffer
        /// </summary>
        private struct UdpState
        {
            /// <summary>
            /// EP is the endpoint for sending or receiving. UdpClients holds the listening sockets,
            /// and StopBroadcastListeners sets closed ones to null. Because UdpState is a struct, a
            /// copy shares the same list reference.
            /// </summary>
            public IPEndPoint EP;
            public List<UdpClient> UdpClients;
        }

        /// <summary>
        /// Internal object for storing result information about an IP on the network
        /// </summary>
        private class IpAddressInfo
        {
            /// <summary>
            /// Per-address cache kept in mKnownIpAddresses between scans. It records whether the
            /// address answered UDP, which LAN connection types worked on the first probe, and
            /// whether a device is currently connected there.
            /// </summary>
            internal UdpSupported SupportsUdp;
            /// <summary>
            /// Holds the LAN types found on the first probe, in probe order. A non-empty list makes
            /// LocateEthernetDevice try only those types on later scans.
            /// </summary>
            private List<EnumeratedDeviceTarget.CommsType> mConnections;
            private object ConnectionsLock;
            /// <summary>
            /// The ethernet scan reads this to choose between confirming a known device and probing
            /// the address from scratch.
            /// </summary>
            internal bool Connected ;

            internal IpAddressInfo()
            {
                // Unknown means the address has not been classified yet, so LocateEthernetDevice
                // still tries a direct UDP query.
                SupportsUdp = UdpSupported.Unknown;
                mConnections = new List<EnumeratedDeviceTarget.CommsType>();
                ConnectionsLock = new object();
                Connected = false;
            }

            /// <summary>
            /// The lock guards only reading and replacing the list reference. Callers that Add to
            /// the returned list do so without it.
            /// </summary>
            internal List<EnumeratedDeviceTarget.CommsType> Connections
            {
                get
                {
                    lock (ConnectionsLock)
                    {
                        return mConnections;
                    }
                }
                set
                {
                    lock (ConnectionsLock)
                    {
                        mConnections = value;
                    }
                }
            }
        }

        /// <summary>
        /// Unknown is the value for a new address. IdentifyEthernetDevice sets Yes when it parses a
        /// UDP reply, and LocateEthernetDevice sets No after a terminal identification succeeds.
        /// </summary>
        private enum UdpSupported { Unknown = 0, Yes = 1, No = 2 }

        //Class properties
        private List<AttachedDevice> mAttachedDevices;
        /// <summary>
        /// Targets that answered a probe but failed identification in the current scan.
        /// ScanForDevices clears them when it starts, and FailedDevicetargets returns them.
        /// </summary>
        private List<EnumeratedDeviceTarget> mFailedTargets;
        /// <summary>
        /// The On... methods below raise these through BeginInvoke, so handlers run on thread-pool
        /// threads rather than on the thread that raised them.
        /// </summary>
        public event DeviceConnectionChangedHandler NewDeviceWasDiscovered;
        public event DeviceConnectionChangedHandler DeviceConnectionsWereChanged;
        public event DeviceConnectionChangedHandler DeviceWasRemoved;
        public event EventHandler ControllerScanComplete;
        public event EventHandler ScanComplete;
        /// <summary>
        /// Hand-off queue from the scanning threads and UDP callbacks to CheckFoundDevices. Devices
        /// here are not yet merged into mAttachedDevices.
        /// </summary>
        private ConcurrentQueue<AttachedDevice> mFoundDevices;
        /// <summary>
        /// Every address ever scanned, kept across scans so that ScanForDevices re-probes them and
        /// the IpAddressInfo caches persist.
        /// </summary>
        private ConcurrentDictionary<string, IpAddressInfo> mKnownIpAddresses;
        /// <summary>
        /// Snapshot of address-to-connected flags, taken when an ethernet scan completes.
        /// EthernetSearchResults hands it out once and then clears it.
        /// </summary>
        private Dictionary<string, bool> mEthernetSearchResults;
        /// <summary>
        /// Optional order of transports. When set, it limits which scans ScanForDevices runs, sets
        /// the order of a device's connections, and decides which connection types survive sorting.
        /// Null means all types, in the order they were added.
        /// </summary>
        private EnumeratedDeviceTarget.CommsType[] mConnectionPreferenceOrder;
        private BackgroundWorker mUsbScanner;
        private BackgroundWorker mSerialScanner;
        private BackgroundWorker mEthernetScanner;
        /// <summary>
        /// One worker per array controller, keyed by the controller's serial number. The worker's
        /// completion handler removes its entry.
        /// </summary>
        private ConcurrentDictionary<string, BackgroundWorker> mArrayControllerScanners;
        /// <summary>
        /// Last error of each sub-device scan, keyed by primary serial number.
        /// LocateArraySubTargets writes it and ErrorForControllerScan reads it.
        /// </summary>
        private ConcurrentDictionary<string, string> mArrayControllerScansErrors;
        /// <summary>
        /// Moves from Stopped to Starting to Running in ScanForDevices. UpdateScanProgress returns
        /// it to Stopped once every worker has finished and the queue is empty.
        /// </summary>
        private ScanStautus mScanProgress;
        /// <summary>
        /// USB paths and serial ports that have an identified device behind them. A path missing
        /// from the next enumeration is reported as lost.
        /// </summary>
        private List<string> mKnownUsbPaths;
        private List<string> mKnownSerialPorts;
        /// <summary>
        /// WinUsbInterface.FindAttachedDevicesAndPaths fills this with the paths it reports as
        /// locked. Those paths are not treated as removed.
        /// </summary>
        private List<string> mLockedUsbDevices;
        private List<string> mLockedSerialDevices;
        private UdpState mUdp;
        /// <summary>
        /// Drains mFoundDevices every 200 ms while a scan is active. It is enabled when a scan
        /// starts and disabled by UpdateScanProgress.
        /// </summary>
        private System.Timers.Timer mCheckFoundDevicesTimer;
        /// <summary>
        /// Scan generation number for each transport, incremented each time that scan runs. A
        /// connection whose LastScanDetected is below the current value was not confirmed in this
        /// scan, and that is the test TryRemoveConnection applies before removing it.
        /// </summary>
        private volatile int mUsbScanCounter;
        private volatile int mSerialScanCounter;
        private volatile int mEthernetScanCounter;
        /// <summary>
        /// Count of UdpPacketRecieved callbacks in flight, read by UdpPacketBeingProcessed and
        /// ScanJustCompleted.
        /// </summary>
        private volatile int mUdpPacketsBeingProcessed;
        /// <summary>
        /// Incremented by each scan request and carried in ConnectionsChangedEventArgs, so
        /// consumers can tell which scan produced an event.
        /// </summary>
        private volatile int mCurrentScanId;
        /// <summary>
        /// Copied onto each AttachedDevice the scans create. The defaults are set in Initialise,
        /// and the LAN value also becomes the UDP socket receive timeout in milliseconds.
        /// </summary>
        private uint mUsbTimeout;
        private uint mSerialTimeout;
        private uint mLanTimeout;
        /// <summary>
        /// When true, DeviceDiscovered runs identification again for any device not yet identified.
        /// </summary>
        private bool mForceIdentification;
        /// <summary>
        /// When true, the identification routines leave device connections open instead of closing
        /// them.
        /// </summary>
        private bool mKeepConnectionOpen;
        private bool mSupportsStreamMode;
        private bool mUdpEnabled;
        private bool mUdpBroadcastEnabled;
        /// <summary>
        /// Set through LockLegacyBootDevices. IdentifyUSBDevice identifies devices in UsbBoot4550
        /// mode only when this is true.
        /// </summary>
        private volatile bool mLockInBoot;
        /// <summary>
        /// Becomes true when the first broadcast reply arrives. While it is true, ethernet scans
        /// leave UDP-capable addresses to the broadcast listener.
        /// </summary>
        private volatile bool mUdpBroadcastWorking;
        /// <summary>
        /// Set while CheckFoundDevices drains the queue. It is that method's re-entrancy guard, and
        /// ScanForSubDevices reads it while waiting for its modules to be merged.
        /// </summary>
        private volatile bool mDeviceBeingProcessed;
        /// <summary>
        /// Set when any scan worker starts, and cleared by the one-shot ScanJustCompleted getter.
        /// </summary>
        private volatile bool mScanInProgress;
        /// <summary>
        /// Time the latest ethernet scan started. The worker keeps running until mUdpScanTimeout
        /// milliseconds have passed since then, so broadcast replies still have time to arrive.
        /// </summary>
        private DateTime mUdpScanStartTime;
        private LocateParameters locateParameters;
        private int mUdpScanTimeout;
        /// <summary>
        /// When true, the USB scan identifies each device on the scanning thread. When false,
        /// identification is left to CheckFoundDevices.
        /// </summary>
        private bool mIdentifyUsbOnLocation = true;

        /// <summary>
        /// Each lock guards the collection or action its name matches. mStartScansLock serializes
        /// scan start requests, mPingLock keeps one ping outstanding at a time, and
        /// mUdpIdentifyLock parses UDP replies one at a time.
        /// </summary>
        object mAttachedDevicesLock;
        object mKnownUsbPathsLock;
        object mKnownSerialPortsLock;
        object mUdpIdentifyLock;
        object mSerialLock;
        object mPingLock;
        object mFailedTargetsLock;
        object mStartScansLock;
        object mScanStatusUpdateLock;

        /// <summary>
        /// Setup the locator with default parameters
        /// </summary>
        public LocateDevices(LocateParameters lps)
        {
            // Both UDP flags are set before Initialise, which does not touch them, so UDP
            // discovery starts enabled. The given parameters supply the OpenParameters that
            // getOpenParameters hands to each new device.
            UdpBroadcastEnabled = true;
            UdpEnabled = true;
            locateParameters = lps;
            Initialise();
        }

        /// <summary>
        /// Setup the locator with defult parameters
        /// </summary>
        public LocateDevices()
        {
            // Same as the other constructor but with no LocateParameters, so getOpenParameters
            // returns null for every device.
            UdpBroadcastEnabled = true;
            UdpEnabled = true;
            locateParameters = null;
            Initialise();
        }

        /// <summary>
        /// Sets every collection, counter, timeout and lock before any scan can run. The timer is
        /// created disabled, and the static communication locks are reset.
        /// </summary>
        private void Initialise()
        {
            //Initialise device sotrage
            mAttachedDevices = new List<AttachedDevice>();
            // Connections are kept per device inside AttachedDevice; these two lists hold the
            // devices and the rejected targets.
            mFailedTargets = new List<EnumeratedDeviceTarget>();

            //Initialise locating control parameters and results storage
            mFoundDevices = new ConcurrentQueue<AttachedDevice>();
            mKnownIpAddresses = new ConcurrentDictionary<string, IpAddressInfo>();
            // Stopped is the only state in which ScanForDevices accepts a new scan.
            mScanProgress = ScanStautus.Stopped;
            mEthernetSearchResults = null;

            //Initialise communications locking and storage
            mKnownUsbPaths = new List<string>();
            mKnownSerialPorts = new List<string>();
            mLockedUsbDevices = new List<string>();
            mLockedSerialDevices = new List<string>();

            //Initialise scan counters, timeouts and flags
            mUsbScanCounter = 0;
            mSerialScanCounter = 0;
            mEthernetScanCounter = 0;
            mUdpPacketsBeingProcessed = 0;
            // Default timeouts. The LAN value is also assigned to UDP ReceiveTimeout, which is in
            // milliseconds.
            mUsbTimeout = 500;
            mSerialTimeout = 250;
            mLanTimeout = 3000;
            // Scan ids start at 0, and each request increments the id before using it.
            mCurrentScanId = 0;
            mForceIdentification = false;
            mKeepConnectionOpen = false;
            mSupportsStreamMode = false;
            mUdpBroadcastWorking = false;
            mDeviceBeingProcessed = false;
            mScanInProgress = false;

            // The locks are created here and never replaced, so every method that takes one sees
            // the same object.
            mAttachedDevicesLock = new object();
            mFailedTargetsLock = new object();
            mKnownUsbPathsLock = new object();
            mKnownSerialPortsLock = new object();
            mUdpIdentifyLock = new object();
            mSerialLock = new object();
            mPingLock = new object();
            mStartScansLock = new object();
            mScanStatusUpdateLock = new object();
            mArrayControllerScanners = new ConcurrentDictionary<string, BackgroundWorker>();
            mArrayControllerScansErrors = new ConcurrentDictionary<string, string>();
            // Minimum lifetime of an ethernet scan in milliseconds, measured from
            // mUdpScanStartTime.
            mUdpScanTimeout = 3000;

            //Initialise the UDP state
            mUdp = new UdpState();
            mUdp.UdpClients = new List<UdpClient>();

            // Elapsed runs on a thread-pool thread and can overlap a previous call, so
            // CheckFoundDevices guards itself against re-entry.
            mCheckFoundDevicesTimer = new System.Timers.Timer(200);
            mCheckFoundDevicesTimer.Elapsed += new ElapsedEventHandler(CheckFoundDevices);
            // Resets the static lock table that all LocateDevices instances share.
            LockDeviceCommunications.Initialise();
        }


        //**************************************
        // PUBLIC API
        //**************************************

        /// <summary>
        /// Enables streaming mode on located devices (where supported).
        /// </summary>
        public void EnableStreamingMode()
        {
            // The flag is read when devices are created or identified, so it only affects devices
            // handled after this call.
            mSupportsStreamMode = true;
        }


        /// <summary>
        /// Connect to a Torridon device connected with the last identification scan
        /// </summary>
        /// <param name="Device">AttachedDevice to connect to</param>
        /// <returns></returns>
        public bool ConnectToDevice(AttachedDevice Device)
        {
            // Returns true without reopening when the connection is already open; otherwise
            // returns the result of OpenConnection.
            bool retval = true;

            if (!Device.ConnectionOpen)
            {
                retval = Device.OpenConnection();
            }
            else
            {
                retval = true;
            }

            return retval;
        }

        /// <summary>
        /// Scans only the given addresses over LAN and returns the new scan id. It cancels running
        /// scans without waiting for them and leaves mScanProgress unchanged, so this search alone
        /// does not move the status to Running. Results arrive through the device events and
        /// EthernetSearchResults.
        /// </summary>
        public int SearchForDeviceAtIpAddress(String[] IpAddresses)
        {
            lock (mStartScansLock)
            {
                // Running workers are only asked to cancel; they may still be finishing while the
                // new ethernet worker starts.
                StopScans(false);
                mCurrentScanId++;

                Dictionary<string, IpAddressInfo> AddressesToScan = new Dictionary<string, IpAddressInfo>();
                foreach (String IpAddress in IpAddresses)
                {
                    // Addresses are trimmed before being used as keys. Two entries that trim to
                    // the same text make Dictionary.Add throw ArgumentException, and that
                    // exception leaves this method before the ethernet scan starts.
                    AddressesToScan.Add(IpAddress.Trim(), new IpAddressInfo());
                }

                // The timer must run so that CheckFoundDevices drains what the ethernet worker
                // queues.
                mCheckFoundDevicesTimer.Enabled = true;
                StartEthernetScan(AddressesToScan);

                return mCurrentScanId;
            }
        }

        /// <summary>
        /// Search for sub devices for an array controller connected using the last discovery scan
        /// </summary>
        /// <param name="ArrayController"></param>
        /// <param name="Error"></param>
        /// <returns></returns>
        public bool SearchForControllerSubDevices(AttachedDevice ArrayController, bool UserSet, out string Error)
        {
            lock (mStartScansLock)
            {
                bool Start = true;
                Error = null;
                // The id is consumed even when the request is rejected below.
                mCurrentScanId++;

                // Workers are keyed by SerialNumber, while the errors below are keyed by
                // PrimarySerialNumber.
                if (mArrayControllerScanners.ContainsKey(ArrayController.IdentityInfo.SerialNumber))
                {
                    Error = "Controller already being scanned, aborting";
                    Trace.TraceInformation("LocateDevices.SearchForControllerSubDevices - Controller already being scanned, aborting");
                    return false;
                }

                // A new worker per request, so several controllers can be scanned at the same
                // time.
                BackgroundWorker mArrayScanner = new BackgroundWorker();
                mArrayScanner.WorkerSupportsCancellation = true;
                mArrayScanner.DoWork += new DoWorkEventHandler(ScanForSubDevices);
                mArrayScanner.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs complete) =>
                {
                    Trace.TraceInformation("SearchForControllerSubDevices - Completed Array scan");
                    BackgroundWorker Bgw;

                    // The completion handler runs once per worker, and removing the entry here
                    // lets a later scan of the same controller start.
                    if (!mArrayControllerScanners.TryRemove(ArrayController.IdentityInfo.SerialNumber, out Bgw))
                    {
                        Trace.TraceInformation("LocateDevices.SearchForControllerSubDevices - Failed to remove worker from dictionary, may block a clean shutdown");
                    }

                    // Looks the controller up again by identity, because the list may hold a
                    // merged instance that differs from the one passed in.
                    var found = DeviceWithIdentity(ArrayController.IdentityInfo);
                    if (found != null)
                    {
                        OnControllerScanComplete(found, EventArgs.Empty);
                    }
                };

                // Registered before starting, so StopScans and UpdateScanProgress count the worker
                // as active from the moment it runs.
                mArrayControllerScanners.TryAdd(ArrayController.IdentityInfo.SerialNumber, mArrayScanner);

                try
                {
                    if (!mArrayScanner.IsBusy)
                    {
                        String junk;
                        // Clears the previous scan's error, so ErrorForControllerScan reports only
                        // this run.
                        if (mArrayControllerScansErrors.ContainsKey(ArrayController.IdentityInfo.PrimarySerialNumber))
                        {
                            mArrayControllerScansErrors.TryRemove(ArrayController.IdentityInfo.PrimarySerialNumber, out junk);
                        }

                        // ScanForSubDevices unpacks this array: scan id first, controller second.
                        object[] scanParameters = { mCurrentScanId, ArrayController };
                        //Start the scan
                        mCheckFoundDevicesTimer.Enabled = true;
                        mArrayScanner.RunWorkerAsync(scanParameters);
                        Trace.TraceInformation("SearchForControllerSubDevices - Started Array scan");
                    }
                    else
                    {
                        Error = "Scan system is busy, aborted scan";
                        Trace.TraceInformation("SearchForControllerSubDevices - ERROR: Scan system busy, aborted scan");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions while starting are turned into the returned error text, and the
                    // method returns false.
                    Error = "Unable to search for Modules connected via " + ArrayController.IdentityInfo.PrimarySerialNumber + ":\n\t" + ex.Message;
                    Trace.TraceInformation("SearchForControllerSubDevices - Exception: " + ex.Message);
                    Start = false;
                }
                return Start;
            }
        }

        /// <summary>
        ///  Return any error that is being stored for the scan of a identified array controller  
        /// </summary>
        /// <param name="ArrayController"></param>
        /// <returns></returns>
        public string ErrorForControllerScan(AttachedDevice ArrayController)
        {
            // Returns null when the last scan of that controller recorded no error.
            if (mArrayControllerScansErrors.ContainsKey(ArrayController.IdentityInfo.PrimarySerialNumber))
            {
                return mArrayControllerScansErrors[ArrayController.IdentityInfo.PrimarySerialNumber];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the current state of the locator scanning routines
        /// </summary>
        /// <returns></returns>
        public ScanStautus GetStatusOfScan()
        {
            // Read without a lock, so the value can change right after it is returned.
            return mScanProgress;
        }

        /// <summary>
        /// Shutdown the locator and cleanup
        /// </summary>
        public void Close()
        {
            // Waits for every worker to finish before closing connections, then attempts to close
            // each listed device. Failures while closing are ignored so that every device still
            // gets a close attempt.
            StopScans(true);
            lock (mAttachedDevicesLock)
            {
                if (mAttachedDevices != null)
                {
                    foreach (AttachedDevice attachedDevice in mAttachedDevices)
                    {
                        try
                        {
                            attachedDevice.CloseConnection();
                        }
                        catch
                        {
                            //No action
                        }
                    }
                }
            }
            // Devices still in the queue were never merged into the list, so they are closed
            // separately; closing them also drains the queue.
            if (mFoundDevices != null && mFoundDevices.Count > 0)
            {
                AttachedDevice attachedDevice = null; ;
                while (mFoundDevices.TryDequeue(out attachedDevice))
                {
                    try
                    {
                        attachedDevice.CloseConnection();
                    }
                    catch
                    {
                        //No action
                    }
                }
            }
        }

        /// <summary>
        /// Search for all types of device connections
        /// </summary>
        /// <returns>True if scanning has started, false if there is a problem</returns>
        public bool ScanForDevices()
        {
            // Convenience overload that scans every transport and discards the error messages.
            List<string> ErrorMessages;
            return ScanForDevices(out ErrorMessages, null);
        }

        /// <summary>
        /// Search for all devices, with filtering on connection types
        /// </summary>
        /// <param name="ErrorMessages"></param>
        /// <param name="ConnectionsToSearch">A list of comm types to search, pass null for all the types (including those set in ConnectionPreferenceOrder )</param>
        /// <returns></returns>
        public bool ScanForDevices(out List<string> ErrorMessages, List<EnumeratedDeviceTarget.CommsType> ConnectionsToSearch)
        {
            // Holding mStartScansLock serializes start requests. A scan already in Starting or
            // Running is rejected. Otherwise each selected transport worker is started, failures
            // to start become messages, and the method returns true only when every selected
            // transport started.
            lock (mStartScansLock)
            {
                lock (mFailedTargetsLock)
                {
                    // Failed targets are per scan, so the list is cleared before any worker can
                    // add to it.
                    mFailedTargets.Clear();
                }

                bool ret = false;
                ErrorMessages = new List<string>();

                // Fixture entries are dropped before each scan and reappear only if they are
                // identified again.
                mAttachedDevices.RemoveAll(item => item.IsFixture);
                Trace.TraceInformation("LocateDevices.ScanForDevices: Starting device scan");

                //New scan starting
                if (mScanProgress != ScanStautus.Stopped)
                {
                    ErrorMessages.Add("Scan already running, new scan request rejected");
                    Trace.TraceInformation("Scan already running, new scan request rejected");
                    return false;
                }
                // Starting stops UpdateScanProgress from declaring completion while workers are
                // still being launched.
                mScanProgress = ScanStautus.Starting;
                mCheckFoundDevicesTimer.Enabled = true;

                // Cancels workers left over from an earlier scan without waiting for them.
                StopScans(false);
                Trace.TraceInformation("LocateDevices.ScanForDevices: Starting USB device scan");

                //Launch thread to search for USB devices (where USB is in the ConnectionPreferenceOrder, or no ConnectionPreferenceOrder had been supplied )
                if (mConnectionPreferenceOrder == null || mConnectionPreferenceOrder.Contains(EnumeratedDeviceTarget.CommsType.Usb))
                {
                    if (ConnectionsToSearch == null ||  ConnectionsToSearch.Contains(EnumeratedDeviceTarget.CommsType.Usb))
                    {
                        try
                        {
                            StartUsbScan();
                        }
                        catch (Exception ex)
                        {
                            ErrorMessages.Add("Unable to search for Modules connected over USB:\n\t" + ex.Message);
                        }
                    }
                }

                // The LAN scan starts if any one of Rest, Tcp or Telnet passes the same two tests.
                // All three share one ethernet worker.
                Trace.TraceInformation("LocateDevices.ScanForDevices: Starting LAN device scan");

                //Launch thread to search for ethernet devices (where a LAN type is in the ConnectionPreferenceOrder, or no ConnectionPreferenceOrder had been supplied )
                if (((mConnectionPreferenceOrder == null || mConnectionPreferenceOrder.Contains(EnumeratedDeviceTarget.CommsType.Rest)) && (ConnectionsToSearch == null || ConnectionsToSearch.Contains(EnumeratedDeviceTarget.CommsType.Rest))) ||
                    ((mConnectionPreferenceOrder == null || mConnectionPreferenceOrder.Contains(EnumeratedDeviceTarget.CommsType.Tcp)) && (ConnectionsToSearch == null || ConnectionsToSearch.Contains(EnumeratedDeviceTarget.CommsType.Tcp))) ||
                    ((mConnectionPreferenceOrder == null || mConnectionPreferenceOrder.Contains(EnumeratedDeviceTarget.CommsType.Telnet)) && (ConnectionsToSearch == null || ConnectionsToSearch.Contains(EnumeratedDeviceTarget.CommsType.Telnet))))
                {
                    try
                    {
                        // Passes a copy of the known address map, so addresses added while the
                        // worker runs do not disturb its iteration. The IpAddressInfo objects
                        // inside are shared, not copied.
                        StartEthernetScan(mKnownIpAddresses.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                    }
                    catch (Exception ex)
                    {
                        ErrorMessages.Add("Unable to scan for Modules connected over LAN/Ethernet:\n\t" + ex.Message);
                    }
                }

                Trace.TraceInformation("LocateDevices.ScanForDevices: Starting USART device scan");

                //Launch thread to search for serial devices (where Serial is in the ConnectionPreferenceOrder, or no ConnectionPreferenceOrder had been supplied )
                if (mConnectionPreferenceOrder == null || mConnectionPreferenceOrder.Contains(EnumeratedDeviceTarget.CommsType.Serial))
                {
                    if (ConnectionsToSearch == null || ConnectionsToSearch.Contains(EnumeratedDeviceTarget.CommsType.Serial))
                    {
                        try
                        {
                            StartSerialScan();
                        }
                        catch (Exception ex)
                        {
                            ErrorMessages.Add("Unable to scan for Modules connected over Serial:\n\t" + ex.Message);
                        }
                    }
                }

                //Wait for all scans to initialize
                Thread.Sleep(100);

                // After the short pause the state becomes Running. A worker that finished before
                // this point leaves completion to the next timer call of UpdateScanProgress.
                mScanProgress = ScanStautus.Running;

                // Start errors decide the result; a worker that started but later failed does not
                // change it.
                if (ErrorMessages.Count == 0)
                    ret = true;
                else
                    ret = false;


                return ret;

            }
        }

        /// <summary>
        /// Runs the USB scan
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ScanForUsbDevices(Object sender, DoWorkEventArgs e)
        {
            //Set up a reference to the background worker that started here
            BackgroundWorker Worker = null;
            // Worker stays null when the method is called directly, and the cancellation checks
            // are then skipped.
            if (sender != null) { Worker = sender as BackgroundWorker; }

            // New USB generation number. Connections not confirmed in it become removable by
            // TryRemoveConnection.
            ++mUsbScanCounter;

            List<EnumeratedDeviceTarget> targets = new List<EnumeratedDeviceTarget>();

            if (e != null)
            {
                // Echoes the scan id back through the Result of RunWorkerCompleted.
                e.Result = e.Argument;	//Pass out scanId to indicate this scan completed
            }

            // Keys are device paths, used for identification; values are copied into
            // ConnectionSignature.UsbPort. Locked paths are collected into mLockedUsbDevices.
            Dictionary<string, string> pathsWithSn = WinUsbInterface.FindAttachedDevicesAndPaths(ref mLockedUsbDevices);

            //Always use a dictionary of found devices for identification - this is the case even if we are using known paths
            //because we need the paths and they may have been constructed (without serial numbers), not found

            Trace.TraceInformation("LocateDevices.ScanForUsbDevices: Present=" + pathsWithSn.Count + ",Locked=" + mLockedUsbDevices.Count);

            //Terminate early if requested
            if (Worker != null && Worker.CancellationPending) { return; }

            //Cleanup devices which have been removed
            lock (mKnownUsbPathsLock)
            {
                // Walks backwards because DeviceConnectionLost, through TryRemoveConnection,
                // removes entries from mKnownUsbPaths on this same thread while the loop runs.
                for (int ix = mKnownUsbPaths.Count - 1; ix >= 0; --ix)
                {
                    String PathToFind = mKnownUsbPaths[ix];
                    // A locked path is kept even though the enumeration did not list it as
                    // present.
                    if (!pathsWithSn.ContainsKey(PathToFind) && !mLockedUsbDevices.Contains(PathToFind))
                    {
                        DeviceConnectionLost(EnumeratedDeviceTarget.CommsType.Usb, PathToFind);
                    }
                }
            }

            if (Worker != null && Worker.CancellationPending) { return; }

            //Loop for each path to see if a Torridon device can be found
            Parallel.ForEach(pathsWithSn, Path =>
            {
                // Each path is handled on its own parallel task. A return inside this lambda ends
                // only that path, not the scan.
                EnumeratedDeviceTarget foundDevice = LocateUsbTargets(Path);
                if (foundDevice != null)
                {
                    if (Worker != null && Worker.CancellationPending) { return; }

                    // The timeouts are copied, so the device uses the locator's settings as they
                    // stand now.
                    AttachedDevice d = new AttachedDevice(getOpenParameters())
                    {
                        DeviceTarget = foundDevice,
                        UsbConnectionType = Usb_ConnectionType.DirectWinUsb,
                        UsbTimeout = mUsbTimeout,
                        SerialTimeout = mSerialTimeout,
                        LanTimeout = mLanTimeout,
                        IdentityInfo = new DeviceIdentity()
                    };

                    // The serial number is read straight from USB before identification. This
                    // gives IdentifyUSBDevice a serial number, so the communication lock it takes
                    // is that device's own rather than the null-serial path.
                    d.ConnectionSignature.UsbPort = Path.Value;
                    //Get the serial number directly from USB
                    d.IdentityInfo.SerialNumber = WinUsbInterface.FindAttachedDevicesInformation(Path.Key, UsbTimeout);

                    if (mSupportsStreamMode)
                    {
                        d.EnableStreamingMode();
                    }

                    //Identify ALL devices using USB because the MACs and Serials are not readily available any other way
                    if (mIdentifyUsbOnLocation)
                    {
                        try
                        {
                            // Identification runs here under the device's communication lock, and
                            // the finally closes the connection whatever the outcome.
                            if (IdentifyUSBDevice(d, true))
                            {
                                Trace.TraceInformation("LocateDevices.ScanForUsbDevices: Identified USB device:");
                                if (d.IdentityInfo != null && d.IdentityInfo.ProductNumber != null)
                                {
                                    Trace.TraceInformation("LocateDevices.ScanForUsbDevices: Identity=" + d.IdentityInfo.ProductNumber);
                                }
                                // The USB target is added only after identification succeeds, and
                                // it then serves as the device's connection record for merging.
                                d.AddFormOfCommunication(foundDevice);

                                if (Worker != null && Worker.CancellationPending) { return; }

                                // Queued only after success. CheckFoundDevices merges it into the
                                // list.
                                mFoundDevices.Enqueue(d);

                                lock (mKnownUsbPathsLock)
                                {
                                    // Remembered so the next scan can detect that this path has
                                    // gone.
                                    if (!mKnownUsbPaths.Contains(foundDevice.UsbPath))
                                    {
                                        mKnownUsbPaths.Add(foundDevice.UsbPath);
                                    }
                                }
                            }
                            else
                            {
                                Trace.TraceInformation("LocateDevices.ScanForUsbDevices: Failed to Identified a USB device");
                                lock (mFailedTargetsLock)
                                {
                                    // Failed targets stay visible through FailedDevicetargets
                                    // until the next ScanForDevices clears them.
                                    mFailedTargets.Add(foundDevice);
                                }
                            }

                        }
                        finally
                        {
                            d.CloseConnection();
                        }
                    }
                    else
                    {
                        //Just put the found device in the list for identification in the foreground thread
                        d.AddFormOfCommunication(foundDevice);
                        // Left unidentified here. CheckFoundDevices calls IdentifyDevice on it
                        // before merging.
                        mFoundDevices.Enqueue(d);
                    }
                }
            });
        }

        /// <summary>
        /// Runs the Serial scan
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ScanForSerialDevices(Object sender, DoWorkEventArgs e)
        {
            //Set up a reference to the background worker that started here
            BackgroundWorker Worker = null;
            // Lists the COM ports, reports known ports that have vanished, then probes every port
            // in parallel for a device and identifies any device found over the terminal.
            if (sender != null) { Worker = sender as BackgroundWorker; }

            // New serial generation number, compared in TryRemoveConnection.
            ++mSerialScanCounter;

            List<EnumeratedDeviceTarget> targets = new List<EnumeratedDeviceTarget>();
            Object TargetsLock = new Object();

            // This worker is started without an argument, so Result ends up null.
            e.Result = e.Argument;	//Pass out scanId to indicate this scan completed

            // Port names come from the operating system, and a port may be listed with no device
            // behind it.
            List<String> comPorts = System.IO.Ports.SerialPort.GetPortNames().ToList<String>();

            //Terminate early if requested
            if (Worker != null && Worker.CancellationPending) { return; }

            //Cleanup disappered devices
            lock (mKnownSerialPortsLock)
            {
                // Walks backwards for the same reason as the USB cleanup: DeviceConnectionLost
                // removes entries from mKnownSerialPorts.
                for (int ix = mKnownSerialPorts.Count - 1; ix >= 0; --ix)
                {
                    String PortToFind = mKnownSerialPorts[ix];
                    if (!comPorts.Contains(PortToFind))
                    {
                        DeviceConnectionLost(EnumeratedDeviceTarget.CommsType.Serial, PortToFind);
                    }
                }
            }

            if (Worker != null && Worker.CancellationPending) { return; }

            try
            {
                //Examine each COM port
                Parallel.ForEach(comPorts, (ComPort) =>
                {
                    //Find out what is on out device
                    Trace.TraceInformation("LocateDevices.ScanForSerialDevices: Scan Port:" + ComPort);
                    // Opens the port under the general communication lock and returns a target
                    // only when the 'version' reply mentions Firmware Version.
                    EnumeratedDeviceTarget foundDevice = LocateSerialTargets(ComPort);
                    if (foundDevice == null)
                    {
                        // A previously identified port that no longer answers is reported lost
                        // even though the port itself still exists.
                        if (mKnownSerialPorts.Contains(ComPort))
                        {
                            DeviceConnectionLost(EnumeratedDeviceTarget.CommsType.Serial, ComPort);
                        }
                    }
                    else
                    {
                        if (Worker != null && Worker.CancellationPending) { return; }

                        // Each port gets a new device object. Merging with an existing entry
                        // happens later in DeviceDiscovered.
                        AttachedDevice d = new AttachedDevice(getOpenParameters());

                        d.DeviceTarget = foundDevice;
                        d.ConnectionSignature.SerialPort = ComPort;
                        d.UsbTimeout = mUsbTimeout;
                        d.SerialTimeout = mSerialTimeout;
                        d.LanTimeout = mLanTimeout;

                        // The finally closes the connection whatever happened, so the port is free
                        // for the next user.
                        try
                        {
                            if (IdentifyTerminalDevice(d, true))
                            {
                                Trace.TraceInformation("LocateDevices.ScanForSerialDevices: Device Found:" + d.IdentityInfo.SerialNumber);
                                d.AddFormOfCommunication(foundDevice);

                                if (Worker != null && Worker.CancellationPending) { return; }

                                // Queued only after identification succeeds, as in the USB scan.
                                mFoundDevices.Enqueue(d);

                                lock (mKnownSerialPortsLock)
                                {
                                    if (!mKnownSerialPorts.Contains(foundDevice.SerialPort))
                                    {
                                        mKnownSerialPorts.Add(foundDevice.SerialPort);
                                    }
                                }
                            }
                            else
                            {
                                lock (mFailedTargetsLock)
                                {
                                    mFailedTargets.Add(foundDevice);
                                }
                            }

                        }
                        finally
                        {
                            d.CloseConnection();
                        }
                    }
                }
                );
            }
            catch (Exception ex)
            {
                // Parallel.ForEach wraps exceptions from its bodies in an AggregateException.
                // Catching it here logs the failure and lets the worker complete normally.
                Trace.TraceInformation("LocateDevices.ScanForSerialDevices: Exception:" + ex.Message);
            }

        }

        /// <summary>
        /// Runs the Ethernet scan
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanForEthernetDevices(Object sender, DoWorkEventArgs e)
        {
            //Set up a reference to the background worker that started here
            BackgroundWorker Worker = null;
            // Cancellation is checked between steps. When it is requested the method returns, and
            // the worker completes.
            if (sender != null) { Worker = sender as BackgroundWorker; }

            try
            {
                // Argument layout set by StartEthernetScan: the scan id, then the address
                // dictionary.
                object[] arguments = (object[])e.Argument;

                e.Result = arguments[0]; //Pass out scanId to indicate this scan completed

                Dictionary<string, IpAddressInfo> AddressesToScan = (Dictionary<string, IpAddressInfo>)arguments[1];

                Object ScanLock = new Object();

                // New LAN generation. UDP replies parsed after this point stamp their targets with
                // it.
                ++mEthernetScanCounter;
                // Closes any listeners from the previous broadcast; the broadcast below opens
                // fresh ones.
                StopBroadcastListeners();

                //Update the dictionary of known IPs
                lock (ScanLock)
                {
                    // Only new addresses are added. For an address already known, the existing
                    // IpAddressInfo stays in mKnownIpAddresses, and it can be a different object
                    // from the Entry.Value seen below when the caller built a fresh dictionary.
                    foreach (KeyValuePair<string, IpAddressInfo> kp in AddressesToScan)
                    {
                        if (!mKnownIpAddresses.ContainsKey(kp.Key))
                        {
                            mKnownIpAddresses.TryAdd(kp.Key, kp.Value);
                        }
                    }
                }

                //Broadcast the UDP request on all supported interfaces
                BroadcastUdpDiscoveryMessage();

                //Check to see if any devices we know about have gone
                if (Worker != null && Worker.CancellationPending) { return; }
                // Devices with a LAN connection that no longer answers. Their losses are applied
                // after the parallel loop finishes.
                ConcurrentQueue<AttachedDevice> EthernetConnectionsLost = new ConcurrentQueue<AttachedDevice>();

                //Note that the order here is the same as in LocateDevices::ConnectionPreferenceOrder
                EnumeratedDeviceTarget.CommsType[] EthernetConnections = {
              EnumeratedDeviceTarget.CommsType.Tcp,
              EnumeratedDeviceTarget.CommsType.Rest,
              EnumeratedDeviceTarget.CommsType.Telnet
        };

                lock (ScanLock)
                {
                    //Try to locate each device at each of the supplied IP addresses (we are basically doing the same thing we would for a Serial scan - but from a list of IPs instead of COM ports)
                    Parallel.ForEach(AddressesToScan, (Entry) =>
                    {
                        // Three cases per address. An address already connected is confirmed or
                        // reported lost. A UDP-capable address is left to the listener while
                        // broadcast replies are being seen. Anything else is probed now.
                        if (Entry.Value.Connected == true)
                        {
                            // Looks the device up by the EthernetPath of any of its connections.
                            // The lookup succeeds only if a device at this address is in the
                            // attached list.
                            var Device = DeviceWithIpAddress(Entry.Key);
                            if (Device == null)
                            {
                                //DeviceWithIpAddress will only find the device if the device was Connected = true
                                //backward assignment to false
                                Entry.Value.Connected = false;

                                //The connection has been lost, don't mark it as connected
                                return;
                            }

                            if (Worker != null && Worker.CancellationPending) { return; }

                            // Checks the LAN types in a fixed order, and only the types the device
                            // already has.
                            foreach (EnumeratedDeviceTarget.CommsType CommsConnection in EthernetConnections)
                            {
                                if (Device.AvailableConnectionTypes.ContainsKey(CommsConnection))
                                {
                                    // The target stored on the listed device carries the
                                    // generation in which it was last confirmed.
                                    EnumeratedDeviceTarget existingTarget = Device.AvailableConnectionTypes[CommsConnection];
                                    // Starts from Entry.Value.Connected, which is true in this
                                    // branch, so the known entry ends up marked connected.
                                    bool connectedToAddress = Entry.Value.Connected;

                                    // A target that already carries the current counter needs no
                                    // live check. An older one is probed.
                                    if (existingTarget.LastScanDetected < mEthernetScanCounter)
                                    {
                                        // ConnectionExists probes the address. A failure queues
                                        // the device for loss handling and stops checking this
                                        // address.
                                        if (!Device.ConnectionExists(existingTarget))
                                        {
                                            EthernetConnectionsLost.Enqueue(Device);
                                            return;
                                        }

                                        // One successful check confirms all of the device's LAN
                                        // targets, so the other types are not probed separately in
                                        // this scan.
                                        foreach (EnumeratedDeviceTarget.CommsType CommsRefresh in Device.AvailableConnectionTypes.Keys)
                                        {
                                            if (CommsRefresh == EnumeratedDeviceTarget.CommsType.Tcp ||
                                                CommsRefresh == EnumeratedDeviceTarget.CommsType.Rest ||
                                                CommsRefresh == EnumeratedDeviceTarget.CommsType.Telnet)
                                            {
                                                Device.AvailableConnectionTypes[CommsRefresh].LastScanDetected = mEthernetScanCounter;
                                            }
                                        }

                                        connectedToAddress = true;

                                        // When the entry in mKnownIpAddresses is not marked
                                        // connected, the device is queued again with its IP set to
                                        // this target's path, so clients see which connection came
                                        // back.
                                        if (!mKnownIpAddresses[Entry.Key].Connected)
                                        {
                                            //We want to rename the reestablished connection so it is the connection that was reestabished
                                            Device.ConnectionSignature.IpAddress = existingTarget.EthernetPath;
                                            mFoundDevices.Enqueue(Device); //This is trigger a main thread event, but primarily to rename the connection which has been reestablished - the client may be watching this
                                        }
                                    }

                                    // Written through mKnownIpAddresses, which may hold a
                                    // different object from Entry.Value.
                                    mKnownIpAddresses[Entry.Key].Connected = connectedToAddress; //failed or not, we have connected at this address

                                }

                                if (Worker != null && Worker.CancellationPending) { return; }
                            }
                            return;


                        }
                        else if (Entry.Value.SupportsUdp == UdpSupported.Yes && mUdpBroadcastWorking)
                        {
                            //No action, the UDP broadcast listener is processing this device directly
                            return;
                        }
                        else
                        {
                            if (Worker != null && Worker.CancellationPending) { return; }

                            //Locate a device on the given IP
                            AttachedDevice foundDevice = LocateEthernetDevice(Entry.Key, Entry.Value);
                            // LocateEthernetDevice returns null when the address does not resolve,
                            // does not answer a ping, or yields no identified device.
                            if (foundDevice != null)
                            {
                                //Device was found
                                if (Worker != null && Worker.CancellationPending) { return; }

                                // Marks this entry connected. When it is the object held in
                                // mKnownIpAddresses, the next scan takes the confirmation branch
                                // instead of a full probe.
                                Entry.Value.Connected = true;
                                mFoundDevices.Enqueue(foundDevice);
                            }
                            return;
                        }
                    }
                    );

                    if (Worker != null && Worker.CancellationPending) { return; }

                    //If one or more devices had a connection type now reported missing then signal loss of connection
                    AttachedDevice attachedDevice;
                    // For each lost device, every Tcp, Rest and Telnet connection is reported
                    // lost. DeviceConnectionLost removes a connection only if it was not confirmed
                    // in this scan.
                    while (EthernetConnectionsLost.TryDequeue(out attachedDevice))
                    {
                        // ToArray takes a snapshot of the keys, because DeviceConnectionLost
                        // removes entries from this dictionary during the loop.
                        foreach (EnumeratedDeviceTarget.CommsType CommsLost in attachedDevice.AvailableConnectionTypes.Keys.ToArray())
                        {
                            if (CommsLost == EnumeratedDeviceTarget.CommsType.Tcp ||
                                CommsLost == EnumeratedDeviceTarget.CommsType.Rest ||
                                CommsLost == EnumeratedDeviceTarget.CommsType.Telnet)
                            {
                                if (attachedDevice.AvailableConnectionTypes.ContainsKey(CommsLost)) //May have been removed already in an outer loop where an entire device was removed
                                {
                                    // The membership test above skips types that an earlier
                                    // iteration has already removed.
                                    DeviceConnectionLost(attachedDevice.AvailableConnectionTypes[CommsLost]);
                                }
                            }
                        }
                    }

                    //Keep the scan running until the UDP scan timeout has elapsed so broadcast responses can be processed
                    while ((DateTime.Now - mUdpScanStartTime).TotalMilliseconds <= mUdpScanTimeout)
                    {
                        //Give time for broadcasts to finish or time for client to cancel the scan
                        Thread.Sleep(250);
                        // Polled every 250 ms. With the default 3000 ms timeout and 1200 ms
                        // already spent probing, the worker stays about 1800 ms longer, so late
                        // UDP replies still find mEthernetScanner set in UdpPacketRecieved.
                        if (Worker != null && Worker.CancellationPending) { return; }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the scan quietly. The worker still completes and its completion
                // handler runs.
                Trace.TraceInformation("Crash during ScanForEthernetDevices:" + ex.Message);
            }
        }

        /// <summary>
        /// Closing a socket with a pending BeginReceive completes that receive; EndReceive then
        /// throws ObjectDisposedException, which UdpPacketRecieved catches. Slots are set to null
        /// rather than removed, and BroadcastUdpDiscoveryMessage clears the list afterwards.
        /// </summary>
        private void StopBroadcastListeners()
        {
            //Close the UDP sockets BEFORE working with the list of active devices and waiting for any other threads to stop		
            //(so any pending AsyncCallbacks will complete && no further packets will be processed after we make changes)
            for (int i = 0; i < mUdp.UdpClients.Count; ++i)
            {
                if (mUdp.UdpClients[i] != null)
                {
                    mUdp.UdpClients[i].Close();
                    mUdp.UdpClients[i] = null;
                }
            }
        }

        /// <summary>
        /// True while any broadcast listener is still open. LocateEthernetDevice skips its direct
        /// UDP query in that case.
        /// </summary>
        private bool IsUdpReceiveRunning()
        {
            for (int i = 0; i < mUdp.UdpClients.Count; ++i)
            {
                if (mUdp.UdpClients[i] != null)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Scan for ethernet devices in Synchronous mode - this function blocks until the results are ready
        /// </summary>
        /// <param name="AddressesToScan"></param>
        private void ScanForEthernetDevices_Sync(Dictionary<string, IpAddressInfo> AddressesToScan)
        {
            // Blocking form of ScanForEthernetDevices. It performs the same address merge,
            // broadcast and per-address checks, but without a worker, cancellation checks, a
            // counter increment, or a wait for late UDP replies.
            try
            {

                Object LockBoth = new Object();
                lock (LockBoth)
                {
                    foreach (KeyValuePair<string, IpAddressInfo> kp in AddressesToScan)
                    {
                        if (!mKnownIpAddresses.ContainsKey(kp.Key))
                        {
                            mKnownIpAddresses.TryAdd(kp.Key, kp.Value);
                        }
                    }
                }

                // Broadcasting also closes the old listeners. Replies are handled by
                // UdpPacketRecieved, possibly after this method has returned.
                BroadcastUdpDiscoveryMessage();

                ConcurrentQueue<AttachedDevice> EthernetConnectionsLost = new ConcurrentQueue<AttachedDevice>();

                //Note that the order here is the same as in LocateDevices::ConnectionPreferenceOrder
                EnumeratedDeviceTarget.CommsType[] EthernetConnections = {
              EnumeratedDeviceTarget.CommsType.Tcp,
              EnumeratedDeviceTarget.CommsType.Rest,
              EnumeratedDeviceTarget.CommsType.Telnet
        };

                lock (LockBoth)
                {
                    Parallel.ForEach(AddressesToScan, (Entry) =>
                    {
                        // The branches have the same meaning as in the asynchronous scan: confirm
                        // a connected address, leave UDP-capable ones to the listener, or probe.
                        if (Entry.Value.Connected == true)
                        {
                            var Device = DeviceWithIpAddress(Entry.Key);
                            if (Device == null)
                            {
                                //DeviceWithIpAddress will only find the device if the device was Connected = true
                                //backward assignment to false
                                Entry.Value.Connected = false;

                                //The connection has been lost, don't mark it as connected
                                return;
                            }

                            foreach (EnumeratedDeviceTarget.CommsType CommsConnection in EthernetConnections)
                            {
                                if (Device.AvailableConnectionTypes.ContainsKey(CommsConnection))
                                {
                                    EnumeratedDeviceTarget existingTarget = Device.AvailableConnectionTypes[CommsConnection];
                                    bool connectedToAddress = Entry.Value.Connected;

                                    // Compared with the counter of the last asynchronous scan,
                                    // because this method does not advance it.
                                    if (existingTarget.LastScanDetected < mEthernetScanCounter)
                                    {
                                        if (!Device.ConnectionExists(existingTarget))
                                        {
                                            EthernetConnectionsLost.Enqueue(Device);
                                            return;
                                        }

                                        foreach (EnumeratedDeviceTarget.CommsType CommsRefresh in Device.AvailableConnectionTypes.Keys)
                                        {
                                            if (CommsRefresh == EnumeratedDeviceTarget.CommsType.Tcp ||
                                                CommsRefresh == EnumeratedDeviceTarget.CommsType.Rest ||
                                                CommsRefresh == EnumeratedDeviceTarget.CommsType.Telnet)
                                            {
                                                Device.AvailableConnectionTypes[CommsRefresh].LastScanDetected = mEthernetScanCounter;
                                            }
                                        }

                                        connectedToAddress = true;

                                        if (!mKnownIpAddresses[Entry.Key].Connected)
                                        {
                                            //We want to rename the reestablished connection so it is the connection that was reestabished
                                            Device.ConnectionSignature.IpAddress = existingTarget.EthernetPath;
                                            mFoundDevices.Enqueue(Device); //This is trigger a main thread event, but primarily to rename the connection which has been reestablished - the client may be watching this
                                        }
                                    }

                                    // As in the asynchronous scan, connectedToAddress begins true
                                    // here, so the known entry is marked connected.
                                    mKnownIpAddresses[Entry.Key].Connected = connectedToAddress; //failed or not, we have connected at this address

                                }
                            }
                            return;
                        }
                        else if (Entry.Value.SupportsUdp == UdpSupported.Yes && mUdpBroadcastWorking)
                        {
                            //No action, the UDP broadcast listener is processing this device directly
                            return;
                        }
                        else
                        {
                            //Locate a device on the given IP
                            AttachedDevice foundDevice = LocateEthernetDevice(Entry.Key, Entry.Value);
                            // A device found here is only queued, so merging and its events wait
                            // for the next CheckFoundDevices run.
                            if (foundDevice != null)
                            {
                                //Device was found
                                Entry.Value.Connected = true;
                                mFoundDevices.Enqueue(foundDevice);
                            }
                            return;
                        }
                    }
    );

                    //If one or more devices had a connection type now reported missing then signal loss of connection
                    AttachedDevice attachedDevice;
                    // Applies the queued losses after the parallel loop, as the asynchronous scan
                    // does.
                    while (EthernetConnectionsLost.TryDequeue(out attachedDevice))
                    {
                        foreach (EnumeratedDeviceTarget.CommsType CommsLost in attachedDevice.AvailableConnectionTypes.Keys.ToArray())
                        {
                            if (CommsLost == EnumeratedDeviceTarget.CommsType.Tcp ||
                                CommsLost == EnumeratedDeviceTarget.CommsType.Rest ||
                                CommsLost == EnumeratedDeviceTarget.CommsType.Telnet)
                            {
                                if (attachedDevice.AvailableConnectionTypes.ContainsKey(CommsLost)) //May have been removed already in an outer loop where an entire device was removed
                                {
                                    DeviceConnectionLost(attachedDevice.AvailableConnectionTypes[CommsLost]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller sees a normal return.
                Trace.TraceInformation("Crash during ScanForEthernetDevices:" + ex.Message);
            }
        }


        /// <summary>
        /// Builds a sub-device of ArrayController for one controller port. The nested initializer
        /// sets ArrayPort and ControllerIdentity on the ConnectionSignature object the constructor
        /// created, which ties the module's signature to its controller.
        /// </summary>
        public AttachedDevice createControllerDeviceFromDeviceTarget(EnumeratedDeviceTarget Target, AttachedDevice ArrayController)
        {
            AttachedDevice addMe = new AttachedDevice
            {
                DeviceTarget = Target,
                ConnectionSignature =
                {
                    ArrayPort = Target.Address,
                    ControllerIdentity = ArrayController.ConnectionSignature
                }
            };

            addMe.AddFormOfCommunication(Target); //Sets the IdentityInfo too and adds it to the attached list
            
            // FindNewPosition, FindChildren and the array-controller connection matching all rely
            // on this parent link.
            addMe.ParentDevice = ArrayController;

            return addMe;
        }

        /// <summary>
        /// Runs the module scan
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ScanForSubDevices(Object sender, DoWorkEventArgs e)
        {
            //Set up a reference to the background worker that started here
            BackgroundWorker Worker = null;
            // Refreshes the modules behind one array controller. It reports all known children
            // lost, lists ports from the controller, identifies each module and closes every
            // connection. It then queues each module and waits until CheckFoundDevices has merged
            // it, so the controller is flagged as scanned only after its modules are visible.
            if (sender != null) { Worker = sender as BackgroundWorker; }

            //Get the parameters from the worker
            var arguments = (object[])e.Argument;
            // The scan id goes back as Result for the completion handler.
            e.Result = arguments[0]; //Pass out scaId to indicate this scan completed
            AttachedDevice ParentArrayController = (AttachedDevice)arguments[1];

            // A device not marked as a controller is skipped, and the completion handler still
            // runs.
            if (!ParentArrayController.IsController)
            {
                return;
            }

            //Start by removing any existing sub devices known to the controller
            AttachedDevice[] existingDevices = FindChildren(ParentArrayController);
            // Each known child is removed through the array-controller path, keyed by its port
            // address and the controller's primary serial number.
            for (int ix = existingDevices.Length - 1; ix >= 0; --ix)
            {
                //Cleanly handle disappeared devices
                DeviceConnectionLost(EnumeratedDeviceTarget.CommsType.ArrayController, existingDevices[ix].DeviceTarget.Address, ParentArrayController.IdentityInfo.PrimarySerialNumber);
            }
            if (Worker != null && Worker.CancellationPending) { return; }

            List<AttachedDevice> FoundModules = new List<AttachedDevice>();

            // Lists the controller's ports and closes the controller connection unless
            // KeepConnectionOpen is set. Errors are stored in mArrayControllerScansErrors rather
            // than thrown.
            List<EnumeratedDeviceTarget> childDevicesAsEnumeratedDeviceTargets = LocateArraySubTargets(ParentArrayController, true);

            foreach (EnumeratedDeviceTarget testDeviceTarget in childDevicesAsEnumeratedDeviceTargets)
            {
                if (Worker != null && Worker.CancellationPending) { return; }

                // The nested initializer fills the ConnectionSignature the constructor created,
                // linking the module to this controller's signature.
                AttachedDevice testModule = new AttachedDevice()
                {
                    DeviceTarget = testDeviceTarget,
                    ConnectionSignature =
                    {
                        ArrayPort = testDeviceTarget.Address,
                        ControllerIdentity = ParentArrayController.ConnectionSignature
                    }
                };

                testModule.AddFormOfCommunication(testDeviceTarget); //Sets the IdentityInfo too
                // The parent link must be set before identification and merging, since
                // array-controller matching reads the parent's serial number.
                testModule.ParentDevice = ParentArrayController;

                if (mSupportsStreamMode)
                {
                    testModule.EnableStreamingMode();
                }

                try
                {
                    // Each module is identified over its own terminal connection through the
                    // controller. Failures are recorded as failed targets, and exceptions skip the
                    // module.
                    if (IdentifyTerminalDevice(testModule, true))
                    {
                        //Device was found, signal event to notify any processing
                        FoundModules.Add(testModule);
                    }
                    else
                    {
                        lock (mFailedTargetsLock)
                        {
                            mFailedTargets.Add(testDeviceTarget);
                        }
                    }
                }
                catch
                {
                    //Ignore modules that fail identification
                }
            }

            // All module connections, and then the controller's, are closed before the modules are
            // handed over for merging.
            foreach (AttachedDevice Module in FoundModules)
            {
                Module.CloseConnection();
            }

            ParentArrayController.CloseConnection();

            //Always signal (back to the UI) that the Controller is discovered
            foreach (AttachedDevice Module in FoundModules)
            {
                mFoundDevices.Enqueue(Module);
                // Waits until the module is in the list, or until it has left the queue with no
                // processing under way; the second case also covers a module that failed
                // identification and was dropped. Polls every 50 ms.
                while (!mAttachedDevices.Contains(Module) && (mFoundDevices.Contains(Module) || mDeviceBeingProcessed))
                {
                    Thread.Sleep(50);
                    //Ensure module has been added before allowing the controller to be signaled 
                    //    (so the controller can see the module from other threads after this point)
                }
            }
            // Set only after every module was handled, so anyone reading the flag can find the
            // modules in the list.
            ParentArrayController.HasBeenScannedForSubDevices = true;
        }

        /// <summary>
        /// Start the scanning thread for USB devices.
        /// </summary>
        void StartUsbScan()
        {
            // Instantiate a background worker to ascynchronously connect to the primary IP
            // and identify a unit.
            mUsbScanner = new BackgroundWorker();

            // Cancellation must be enabled; otherwise CancelAsync in StopScans throws
            // InvalidOperationException.
            mUsbScanner.WorkerSupportsCancellation = true;

            // Wire up the method that will asynchronously find the unit identity
            mUsbScanner.DoWork += new DoWorkEventHandler(ScanForUsbDevices);
            // Clearing the field marks the USB scan finished for UpdateScanProgress and StopScans.
            // BackgroundWorker raises this event on the starting thread's synchronization context
            // when it has one.
            mUsbScanner.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs complete) =>
            {
                Trace.TraceInformation("StartUsbScan - Completed USB scan thread");
                mUsbScanner = null;
                UpdateScanProgress();
            };

            //Start the USB Scan
            Trace.TraceInformation("StartUsbScan - Beginning USB scan thread");
            // The scan id becomes e.Argument and comes back as Result.
            mUsbScanner.RunWorkerAsync(mCurrentScanId);
            // ScanForDevices still holds the state at Starting here, so this call cannot complete
            // the scan.
            UpdateScanProgress();
            // Feeds the one-shot ScanJustCompleted check.
            mScanInProgress = true;

        }

        /// <summary>
        /// Check if a scan has just completed
        /// </summary>
        void UpdateScanProgress()
        {
            // Completion needs the Running state, no USB, LAN, serial or array worker left, and an
            // empty queue. It is called from every worker completion and from each
            // CheckFoundDevices run, so whichever comes last ends the scan. The lock stops two
            // callers from both raising ScanComplete.
            lock (mScanStatusUpdateLock)
            {
                //Cleanup and unlock the UI if the scan is complete
                if (mScanProgress == ScanStautus.Running &&
                    mUsbScanner == null &&
                    mEthernetScanner == null &&
                    mSerialScanner == null &&
                    mArrayControllerScanners.Count == 0 &&
                    mFoundDevices.IsEmpty) //All update tasks are complete (killing either worker indicates teardown after processing outstanding packets)
                {
                    Trace.TraceInformation("UpdateScanProgress - Scan complete, shutting down and informing watchers");
                    mScanProgress = ScanStautus.Stopped;
                    // Raised asynchronously, so handlers may run after the timer below has been
                    // disabled.
                    OnScanComplete(null);
                    mCheckFoundDevicesTimer.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Start the scanning thread for serial devices
        /// </summary>
        void StartSerialScan()
        {
            // Same wiring as StartUsbScan, but the worker is started without a scan id.
            mSerialScanner = new BackgroundWorker();
            mSerialScanner.WorkerSupportsCancellation = true;

            // Wire up the method that will asynchronously find the device identity
            mSerialScanner.DoWork += new DoWorkEventHandler(ScanForSerialDevices);
            // Clearing the field is what StopScans and UpdateScanProgress wait on.
            mSerialScanner.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs complete) =>
            {
                Trace.TraceInformation("StartSerialScan - Completed Serial scan thread");
                mSerialScanner = null;
                UpdateScanProgress();
            };

            //Start the serial scan
            Trace.TraceInformation("StartSerialScan - Starting Serial scan thread");
            mSerialScanner.RunWorkerAsync();
            UpdateScanProgress();
            mScanInProgress = true;

        }

        /// <summary>
        /// Start the scanning thread for ethernet devices.
        /// </summary>
        void StartEthernetScan(Dictionary<string, IpAddressInfo> AddressesToScan)
        {
            // Each call creates a new worker, so the field always refers to the most recent
            // ethernet scan.
            mEthernetScanner = new BackgroundWorker();
            mEthernetScanner.WorkerSupportsCancellation = true;

            // Wire up the method that will asynchronously find the device identity
            mEthernetScanner.DoWork += new DoWorkEventHandler(ScanForEthernetDevices);
            mEthernetScanner.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs complete) =>
            {
                if (mEthernetScanner == sender) mEthernetScanner = null;       //a scan started since then keeps its own
                Trace.TraceInformation("StartEthernetScan - Completed Ethernet scan thread");

                // After the completion check, the known addresses are copied as address to
                // Connected for EthernetSearchResults, for example {A: true, B: false}.
                UpdateScanProgress();

                //Extract a results structure to pass to the client after the scan
                mEthernetSearchResults = mKnownIpAddresses.ToDictionary(entry => entry.Key, entry => entry.Value.Connected);
            };


            // Argument layout that ScanForEthernetDevices reads back.
            object[] scanParameters = { mCurrentScanId, AddressesToScan };

            //Start the scanning thread
            Trace.TraceInformation("StartEthernetScan - Starting Ethernet scan thread");
            // Set before the worker starts, so its final wait is measured from this moment.
            mUdpScanStartTime = DateTime.Now;
            mEthernetScanner.RunWorkerAsync(scanParameters);
            UpdateScanProgress();
            mScanInProgress = true;
        }


        /// <summary>
        /// Do cleanup actions with a timeout  - typically cleanup actions that block on OS or hardware resources
        /// </summary>
        public void Terminate(bool WaitForTermination)
        {
            //Disassociate the consumer from the locator
            ScanComplete = null;
            // All event subscriptions are dropped first, so later raises find no handlers.
            // Field-like events can be assigned to null inside the declaring class.
            ControllerScanComplete = null;
            NewDeviceWasDiscovered = null;
            DeviceConnectionsWereChanged = null;
            DeviceWasRemoved = null;

            //Terminate any running scans
            StopScans(WaitForTermination);

            //Output is the lock log if any scenario reveals a communications deadlock
            if (LockDeviceCommunications.LockLog != null)
            {
                // The lock log is printed in full. Because it lists every lock and release, an
                // entry with no matching release points at the holder of a stuck lock.
                foreach (String Outstr in LockDeviceCommunications.LockLog)
                {
                    Trace.TraceInformation("TERMINATE:LOGLOG: " + Outstr);
                }
            }

        }

        /// <summary>
        /// Stop any current scans
        /// </summary>
        public void StopScans(bool WaitForFullStop)
        {
            // CancelAsync only sets CancellationPending. Each worker stops at its next check, and
            // a parallel probe already in progress finishes first.
            if (mUsbScanner != null && mUsbScanner.IsBusy)
            {
                mUsbScanner.CancelAsync();
            }
            if (mSerialScanner != null && mSerialScanner.IsBusy)
            {
                mSerialScanner.CancelAsync();
            }
            if (mEthernetScanner != null && mEthernetScanner.IsBusy)
            {
                mEthernetScanner.CancelAsync();
            }

            // Array controller scans are cancelled the same way.
            foreach (String key in mArrayControllerScanners.Keys)
            {
                mArrayControllerScanners[key].CancelAsync();
            }

            // With WaitForFullStop set, loops until every completion handler has cleared its field
            // or removed its array entry. Application.DoEvents lets those handlers run when this
            // is called on the UI thread they are raised on. Any exception ends the wait early.
            while (WaitForFullStop && (mUsbScanner != null || mSerialScanner != null ||
                    mEthernetScanner != null || (mArrayControllerScanners.Count > 0)))
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation("LocateDevices.StopScans - Exception: " + ex.Message);
                    break;
                }
            }
        }


        /// <summary>
        /// Clears all the devices the locator is storing without stopping the scan
        /// </summary>
        public void ClearAllFoundDevices()
        {
            //Purge all collections related to device state
            mFoundDevices = new ConcurrentQueue<AttachedDevice>();
            // Replacing the queue drops queued devices without closing them. Running scans
            // continue and may fill the new queue.
            lock (mAttachedDevicesLock)
            {
                mAttachedDevices.Clear();
            }
            // The failure list and the known USB and serial lists are emptied, so the next scans
            // report every port afresh.
            mFailedTargets.Clear();
            mKnownUsbPaths.Clear();
            mKnownSerialPorts.Clear();
            // Known addresses are kept but marked disconnected, so the next LAN scan probes them
            // again instead of confirming them.
            foreach (string key in mKnownIpAddresses.Keys)
            {
                mKnownIpAddresses[key].Connected = false;
            }

        }

        /// <summary>
        /// Stops any scans, clears all devices and performs a new scan
        /// </summary>
        /// <returns></returns>
        public List<String> RefreshList()
        {
            // Waits for all scans to stop, clears everything and starts a full scan. Returns the
            // start errors, which are empty when every transport started.
            StopScans(true);
            ClearAllFoundDevices();
            List<string> ErrorMessages;
            ScanForDevices(out ErrorMessages, null);
            return ErrorMessages;
        }

        public bool IdentifyDevice(AttachedDevice Device)
        {
            // Chooses USB or terminal identification by ConnectionType; any other type returns
            // true without querying the device. The connection is closed afterwards
            // unconditionally, even when KeepConnectionOpen is set.
            bool result = true;
            switch (Device.ConnectionType)
            {
                case Device_ConnectionType.Usb:
                    result = IdentifyUSBDevice(Device, true);
                    break;
                case Device_ConnectionType.Telnet:
                case Device_ConnectionType.Serial:
                case Device_ConnectionType.TCP:
                    result = IdentifyTerminalDevice(Device, true);
                    break;
            }

            Device.CloseConnection();			//Done with the device - always release it

            return result;
        }

        /// <summary>
        /// Identify a device connected over a terminal connection
        /// </summary>
        /// <param name="Device">AttachedDevice to identify</param>
        /// <param name="CloseConnection">true to close the connection to device after identification, false to leave connection open</param>
        /// <returns></returns>
        public bool IdentifyTerminalDevice(AttachedDevice Device, bool CloseConnection)
        {
            // Sends '*IDN?', then '*SERIAL?', and for LAN devices '*MAC?', all under the device's
            // communication lock. IDN lines of the form 'Key: value' fill IdentityInfo, and
            // problems are added to IdentificationErrors. On failure the previous IdentityInfo
            // object is put back; on success HasBeenIdentified is set.
            List<string> TerminalOutput = new List<string>();
            bool retval = true;

            string Middle, MacAddress, SerialNumber;
            FpgaIdentity TempFpgaId = null;

            //Set up a contingency for failed identification
            DeviceIdentity BackupId = Device.IdentityInfo;
            // The original reference is kept so a failed identification can restore it. The new
            // object is used only when the device had none.
            if(Device.IdentityInfo == null)
                Device.IdentityInfo = new DeviceIdentity();

            Trace.TraceInformation("IDENTIFY: " + Device.DeviceTarget.DeviceComms.ToString() + "(TERMINAL)");

            // With a null serial number this takes the null-serial path and waits for every
            // per-device lock.
            using (var locker = new LockDeviceCommunications(Device.IdentityInfo.SerialNumber, "Thread " + Thread.CurrentThread.ManagedThreadId + " Identify Terminal"))
            {
                try
                {
                    if (ConnectToDevice(Device))
                    {
                        // Cleared before parsing, so only a '[BootLoad]' line in this reply can
                        // set it.
                        Device.IdentityInfo.BootLoaderWasRequested = false;

                        //Query the device identity
                        SynchronousResponseReader response = Device.ExecuteTerminalCommand("*IDN?");
                        // The first reply line is indexed below, so a successful but empty reply
                        // throws and the outer catch fails the identification.
                        TerminalOutput = response.TerminalResponse;

                        if (response.Success)
                        {
                            // A first line containing 'fail' in any case rejects the device. The
                            // later queries are still sent, and the finally restores the old
                            // identity.
                            if (TerminalOutput[0].ToLower().Contains("fail"))
                            {
                                retval = false;
                            }
                            else
                            {
                                //Loop for each responses
                                foreach (var IdentLine in TerminalOutput)
                                {

                                    // MacAddress serves as the working copy of each line. Index is
                                    // the first colon, and Remove(0, Index + 1) drops the key and
                                    // colon; with no colon Index is -1 and the line is left whole.
                                    MacAddress = IdentLine.Trim();
                                    int Index = MacAddress.IndexOf(':');

                                    // IndexOf(...) == 0 tests that the line starts with the key.
                                    // The keys are tested in this order, and the first one that
                                    // matches wins.
                                    if (MacAddress.IndexOf("Family") == 0)
                                    {
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key 
                                        MacAddress = MacAddress.Trim();	//Remove whitespace
                                        Device.IdentityInfo.Family = MacAddress;
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Family field is empty");
                                        }
                                    }
                                    else if (MacAddress.IndexOf("Name") == 0)
                                    {
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key 
                                        MacAddress = MacAddress.Trim();	//Remove whitespace
                                        Device.IdentityInfo.Name = MacAddress;
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Name field is empty");
                                        }
                                        else if (MacAddress.Contains("Array Controller"))
                                        {
                                            // A name containing 'Array Controller' marks the
                                            // device as a controller, which makes sub-device scans
                                            // possible.
                                            Device.IsController = true;
                                        }
                                    }
                                    else if (MacAddress.IndexOf("Part#") == 0)
                                    {
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key 
                                        MacAddress = MacAddress.Trim();	//Remove whitespace
                                        // An empty value is still stored; the error is recorded
                                        // alongside it.
                                        Device.IdentityInfo.PartNumber = MacAddress;
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Part# field is empty");
                                        }
                                    }
                                    else if (MacAddress.IndexOf("Processor") == 0)
                                    {
                                        //Get the FW Part Number and Version out of the firmware version
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key - should not be split across lines with line ending
                                        MacAddress = MacAddress.Trim();	//Remove whitespace
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Processor field is empty");
                                        }
                                        else
                                        {
                                            // The value has the form 'number,version'. For
                                            // 'Q123,1.05' the number is 'Q123' and the version is
                                            // 1.05. With no comma, Substring(0, -1) throws and the
                                            // outer catch fails the identification.
                                            Index = MacAddress.IndexOf(',');
                                            Middle = MacAddress.Substring(Index + 1);
                                            MacAddress = MacAddress.Substring(0, Index);
                                            Device.IdentityInfo.FirmwareNumber = MacAddress;
                                            try
                                            {
                                                // The 'en' culture makes '.' the decimal separator
                                                // whatever the machine's regional settings.
                                                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(Middle, CultureInfo.GetCultureInfo("en"));
                                            }
                                            catch
                                            {
                                                Device.IdentificationErrors.Add("*IDN? Processor field had invalid Version Number: " + Middle);
                                            }
                                            if (MacAddress == null || MacAddress == "")
                                            {
                                                Device.IdentificationErrors.Add("*IDN? Processor field has an empty Processor Number");
                                            }
                                        }
                                    }
                                    else if (MacAddress.IndexOf("Bootloader") == 0)
                                    {
                                        //Get the Bootloader Part Number and Version out of the firmware version
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                        MacAddress = MacAddress.Trim();
                                        // Same 'number,version' split as Processor. The value 'NOT
                                        // PRESENT' instead means there is no bootloader, and the
                                        // device counts as multi-mode.
                                        Index = MacAddress.IndexOf(',');
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Bootloader field is empty");
                                        }
                                        else if (MacAddress == "NOT PRESENT")
                                        {
                                            Device.IdentityInfo.BootloaderNumber = null;
                                            Device.IsMultiMode = true;		//No bootloader means that the device is in multi-mode
                                        }
                                        else
                                        {
                                            Middle = MacAddress.Substring(Index + 1);
                                            MacAddress = MacAddress.Substring(0, Index);
                                            Device.IdentityInfo.BootloaderNumber = MacAddress;
                                            // Compares the first seven characters of the firmware
                                            // and bootloader numbers; equal prefixes mean
                                            // multi-mode. This needs a Processor line earlier in
                                            // the reply and both numbers at least seven characters
                                            // long, or the exception fails the identification.
                                            var BootloaderModeString = Device.IdentityInfo.FirmwareNumber.Substring(0, 7);
                                            var FirmwareModeString = Device.IdentityInfo.BootloaderNumber.Substring(0, 7);

                                            Device.IsMultiMode = BootloaderModeString.Equals(FirmwareModeString);

                                            try
                                            {
                                                Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(Middle, CultureInfo.GetCultureInfo("en"));
                                            }
                                            catch
                                            {
                                                Device.IdentificationErrors.Add("*IDN? Bootloader field had invalid Version Number: " + Middle);
                                            }
                                            if (MacAddress == null || MacAddress == "")
                                            {
                                                Device.IdentificationErrors.Add("*IDN? Bootloader field has an empty Bootloader Number");
                                            }
                                        }
                                    }
                                    else if (MacAddress.IndexOf("Image") == 0)
                                    {
                                        //Get the image firmware number and version

                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                        MacAddress = MacAddress.Trim();
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Image field is empty");
                                        }
                                        else
                                        {
                                            Index = MacAddress.IndexOf(',');

                                            // Here a missing comma is tolerated: the exception
                                            // from Substring is caught, and the image version
                                            // becomes -1.
                                            try
                                            {
                                                Middle = MacAddress.Substring(Index + 1);
                                                MacAddress = MacAddress.Substring(0, Index);
                                                Device.IdentityInfo.ImageFirmwareNumber = MacAddress;
                                                try
                                                {
                                                    Device.IdentityInfo.ImageFirmwareVer = Convert.ToDecimal(Middle, CultureInfo.GetCultureInfo("en"));
                                                }
                                                catch
                                                {
                                                    Device.IdentificationErrors.Add("*IDN? Image field had invalid Version Number: " + Middle);
                                                }

                                                if (MacAddress == null || MacAddress == "")
                                                {
                                                    Device.IdentificationErrors.Add("*IDN? Image field has empty Image Firmware Number");
                                                }
                                            }
                                            catch
                                            {
                                                //IDN does not contain a part number , set the default -1
                                                Device.IdentityInfo.ImageFirmwareVer = decimal.MinusOne;
                                            }
                                        }
                                    }

                                    else if (MacAddress.IndexOf("Serial#") == 0)
                                    {
                                        //Get the serial number reported in the IDN
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                        MacAddress = MacAddress.Trim();
                                        // The IDN serial is kept separately and becomes the serial
                                        // number only if '*SERIAL?' fails to execute.
                                        Device.IdentityInfo.IDNSerialNumber = MacAddress;

                                        // More than 16 characters is treated as corrupted, the
                                        // same limit '*SERIAL?' uses below.
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Serial# field is empty");
                                        }
                                        else if (MacAddress.Length > 16)
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Serial# field is corrupted");
                                        }
                                    }
                                    else if (MacAddress.IndexOf("[BootLoad]") == 0)
                                    {
                                        // A '[BootLoad]' line means the device was asked to enter
                                        // its bootloader, and it is also treated as multi-mode.
                                        Device.IdentityInfo.BootLoaderWasRequested = true;
                                        Device.IsMultiMode = true;
                                    }

                                    else if (MacAddress.IndexOf("FPGA") == 0)
                                    {
                                        // The list is reset, so each FPGA line keeps only its own
                                        // entry; a reply with two FPGA lines ends with just the
                                        // second.
                                        Device.IdentityInfo.FpgaNumbers.Clear();

                                        //Get the first FPGA Number and Version
                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                        MacAddress = MacAddress.Trim();
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? FPGA field is empty");
                                        }
                                        else
                                        {
                                            Index = MacAddress.IndexOf(',');
                                            // 'number,version' supplies both parts, while a bare
                                            // value is taken as the version with no number. A
                                            // version that cannot be parsed becomes 0.0 instead of
                                            // failing the identification.
                                            if (Index != -1)
                                            {
                                                Middle = MacAddress.Substring(Index + 1);	//Remove filler char
                                                MacAddress = MacAddress.Substring(0, Index);
                                                TempFpgaId = new FpgaIdentity();
                                                TempFpgaId.FpgaNumber = MacAddress;
                                                try
                                                {
                                                    TempFpgaId.FpgaVersion = new FpgaVersionNumber(Middle);
                                                }
                                                catch
                                                {
                                                    TempFpgaId.FpgaVersion = new FpgaVersionNumber("0.0");
                                                }
                                                Device.IdentityInfo.FpgaNumbers.Add(TempFpgaId);

                                            }
                                            else
                                            {
                                                TempFpgaId = new FpgaIdentity();
                                                TempFpgaId.FpgaNumber = null;
                                                try
                                                {
                                                    TempFpgaId.FpgaVersion = new FpgaVersionNumber(MacAddress);
                                                }
                                                catch
                                                {
                                                    TempFpgaId.FpgaVersion = new FpgaVersionNumber("0.0");
                                                }

                                                Device.IdentityInfo.FpgaNumbers.Add(TempFpgaId);


                                            }

                                        }
                                    }
                                    else if (MacAddress.IndexOf("Enclosure#") == 0)
                                    {
                                        //Get enclosure serial number

                                        MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                        MacAddress = MacAddress.Trim();
                                        // The enclosure text is handed to DeviceIdentity, which
                                        // derives both the enclosure serial and the position from
                                        // it.
                                        Device.IdentityInfo.CalculateEnclosureSerialNumberAndPosition(MacAddress);
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("*IDN? Enclosure# field is empty");
                                        }

                                    }
                                    else if (MacAddress.IndexOf("Fixture") == 0)
                                    {
                                        // A part number containing '2312' marks a fixture hub.
                                        // This needs a Part# line earlier in the reply; if
                                        // PartNumber is null the call throws and identification
                                        // fails.
                                        if (Device.IdentityInfo.PartNumber.Contains("2312"))
                                        {
                                            Device.IsFixtureHub = true;
                                        }

                                        // Clears the existing child list before the fixture is
                                        // queried again.
                                        if (Device.GetChildDeviceList() != null)
                                        {
                                            Device.GetChildDeviceList().Clear();
                                        }
                                        
                                        TempFpgaId = null;

                                        // A second query, 'FIX:IDN?', describes the fixture. Its
                                        // lines are matched case-insensitively on 'PART#:',
                                        // 'NAME:' and 'FPGA'.
                                        SynchronousResponseReader fixResponse = Device.ExecuteTerminalCommand("FIX:IDN?");
                                        if (fixResponse.Success)
                                        {
                                            string FPartNumber=null, FName=null;
                                            List<string> FixtureOutput = fixResponse.TerminalResponse;

                                            foreach (var FixtureLine in FixtureOutput)
                                            {
                                                int _index;

                                                if (FixtureLine.ToUpper().Contains("PART#:"))
                                                {
                                                    _index = FixtureLine.IndexOf(':');
                                                    if (_index == -1) continue;
                                                    FPartNumber = FixtureLine.Substring(_index + 1).Trim();
                                                    // A 'Not Set' part number is discarded, and the rest
                                                    // of that line is skipped.
                                                    if (FPartNumber.IndexOf("Not Set") != -1)
                                                    {   //"Not Set" is from the fixture as an invalid response, so ignore this response
                                                        FPartNumber = null;
                                                        continue;
                                                    }
                                                }
                                                
                                                if (FixtureLine.ToUpper().Contains("NAME:"))
                                                {
                                                    _index = FixtureLine.IndexOf(':');
                                                    if (_index == -1) continue;
                                                    FName = FixtureLine.Substring(_index + 1).Trim();
                                                }


                                                // Only the last FPGA line survives in TempFpgaId,
                                                // and that is what SetFixtureInfo receives.
                                                if (FixtureLine.ToUpper().Contains("FPGA"))
                                                {
                                                    TempFpgaId = new FpgaIdentity();
                                                    MacAddress = FixtureLine.Trim();

                                                    //Get the first FPGA Number and Version
                                                    Index = MacAddress.IndexOf(':');
                                                    MacAddress = MacAddress.Remove(0, Index + 1);		//Remove key
                                                    MacAddress = MacAddress.Trim();
                                                    if (MacAddress == null || MacAddress == "")
                                                    {
                                                        Device.IdentificationErrors.Add("*IDN? FPGA field is empty");
                                                    }
                                                    else
                                                    {
                                                        Index = MacAddress.IndexOf(',');
                                                        if (Index != -1)
                                                        {
                                                            Middle = MacAddress.Substring(Index + 1);	//Remove filler char
                                                            MacAddress = MacAddress.Substring(0, Index);
                                                            TempFpgaId = new FpgaIdentity();
                                                            TempFpgaId.FpgaNumber = MacAddress;
                                                            try
                                                            {
                                                                TempFpgaId.FpgaVersion = new FpgaVersionNumber(Middle);
                                                            }
                                                            catch
                                                            {
                                                                TempFpgaId.FpgaVersion = new FpgaVersionNumber("0.0");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            TempFpgaId = new FpgaIdentity();
                                                            TempFpgaId.FpgaNumber = null;
                                                            try
                                                            {
                                                                TempFpgaId.FpgaVersion = new FpgaVersionNumber(MacAddress);
                                                            }
                                                            catch
                                                            {
                                                                TempFpgaId.FpgaVersion = new FpgaVersionNumber("0.0");
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Fixture details are stored only when a name was
                                            // found; the part number may still be null.
                                            if (FName != null)
                                            {
                                                Device.IdentityInfo.SetFixtureInfo(FPartNumber, null, FName, TempFpgaId);
                                                MacAddress = FPartNumber;
                                            }

                                        }

                                        

                                        // After a name was found, MacAddress holds the fixture
                                        // part number, so a missing part number is reported here.
                                        if (MacAddress == null || MacAddress == "")
                                        {
                                            Device.IdentificationErrors.Add("Fixture IDN not found, PAM FW may need updated");
                                        }
                                    }
                                }

                                //Calculate the correct value to return for the Part Number, matching the enclosure if specified	
                                if (!Device.IdentityInfo.CalculatePartNumber())
                                {
                                    if (Device.IdentificationErrors.Count == 0)		//Already flagged an error - suppress this secondary errors (to report primary cause)
                                    {
                                        Device.IdentificationErrors.Add("*IDN? failed to calculate Part Number");
                                    }
                                }
                            }
                        }
                        else
                        {
                            {
                                // A failed '*IDN?' ends identification at once. The finally still
                                // runs and restores the old identity.
                                Device.IdentificationErrors.Add("*IDN? command failed to execute over " + Device.ConnectionType.ToString());
                                retval = false;
                                return false;
                            }
                        }

                        //Now add the serial number and MAC address
                        try
                        {
                            // '*SERIAL?' supplies the serial number, and a value over 16
                            // characters is rejected. When the command itself fails to execute,
                            // the Serial# value from the IDN is used instead.
                            response = Device.ExecuteTerminalCommand("*SERIAL?");
                            TerminalOutput = response.TerminalResponse;
                            if (response.Success)
                            {
                                if (TerminalOutput != null && TerminalOutput.Count > 0)
                                {
                                    if (!TerminalOutput[0].ToLower().Contains("fail"))
                                    {
                                        SerialNumber = TerminalOutput[0];
                                        if (SerialNumber.Length > 16)
                                        {
                                            Device.IdentificationErrors.Add("*SERIAL? return value is corrupted");
                                        }
                                        else
                                        {
                                            Device.IdentityInfo.SerialNumber = SerialNumber;
                                        }
                                    }
                                    else
                                    {
                                        Device.IdentificationErrors.Add("*SERIAL? failed");
                                    }
                                }
                                else
                                {
                                    Device.IdentificationErrors.Add("*SERIAL? return value is empty");
                                }
                            }
                            else
                            {
                                //Fall back to the serial number reported in the IDN
                                Device.IdentityInfo.SerialNumber = Device.IdentityInfo.IDNSerialNumber;
                            }
                        }
                        catch (Exception ex)
                        {
                            Device.IdentificationErrors.Add("*SERIAL? failed: " + ex.Message);
                        }

                        // Read the mac, this will only be available if we have a LAN connection
                        try
                        {
                            // '*MAC?' is sent only when the device has a LAN connection type.
                            if (Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.Tcp) ||
                                Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.Rest) ||
                                Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.Telnet))
                            {
                                response = Device.ExecuteTerminalCommand("*MAC?");
                                TerminalOutput = response.TerminalResponse;

                                if (response.Success)
                                {
                                    if (TerminalOutput != null && TerminalOutput.Count > 0)
                                    {
                                        if (!TerminalOutput[0].ToLower().Contains("fail"))
                                        {
                                            MacAddress = TerminalOutput[0];
                                            // A MAC in text form such as 'aa:bb:cc:dd:ee:ff' is 17
                                            // characters long. Any other length is reported as
                                            // corrupted, and accepted values are stored in lower
                                            // case.
                                            if (MacAddress.Length != 17)
                                            {
                                                Device.IdentificationErrors.Add("*MAC? return value is corrupted");
                                            }
                                            else
                                            {
                                                Device.ConnectionSignature.MacAddress = MacAddress.ToLower();
                                            }
                                        }
                                        else
                                        {
                                            Device.IdentificationErrors.Add("*MAC? failed");
                                        }
                                    }
                                    else
                                    {
                                        Device.IdentificationErrors.Add("*MAC? return value is empty");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Device.IdentificationErrors.Add("*MAC? failed: " + ex.Message);
                        }
                    }
                    else
                    {
                        Device.IdentificationErrors.Add("Failed to open connection to the device");
                        retval = false;
                    }
                }
                catch (Exception ex)
                {
                    Device.IdentificationErrors.Add("IDN Exception: " + ex.Message);
                    retval = false;
                }
                finally
                {
                    //If keep connection open is enabled then leave the connection open                
                    if (!mKeepConnectionOpen)
                    {
                        // The connection is closed only when KeepConnectionOpen is off and the
                        // caller asked for it.
                        if (CloseConnection)
                            Device.CloseConnection();			//Done with the device - always release it
                    }
                    // Restores the reference saved at the start, which may be null for a device
                    // that had no identity.
                    if (!retval)
                    {
                        Device.IdentityInfo = BackupId;
                    }
                    else
                        Device.IdentityInfo.HasBeenIdentified = true;

                }
            }
            return retval;
        }

        /// <summary>
        /// Identifies a torridon device connected by direct USB
        /// </summary>
        /// <param name="Device">Device to identify</param>
        /// <param name="CloseConnection">true to close the connection to device after identification, false to leave connection open</param>
        /// <returns>True is identified ok, else false</returns>
        bool IdentifyUSBDevice(AttachedDevice Device, bool CloseConnection)
        {
            // Opens the device and, when the vendor id matches, picks a USB mode from the product
            // id. Normal mode locks the USB mode and then either hands over to terminal
            // identification or parses a binary IDN; the two boot modes use raw boot commands.
            // Anything else fails, and the finally undoes the mode lock and closes the connection
            // unless it is being kept open.
            String IdnStr;
            bool result = true;
            bool StreamLocked = false;

            // IdentityInfo must be non-null: its serial number selects the communication lock, and
            // it is restored or copied later.
            DeviceIdentity BackupId = Device.IdentityInfo;

            Trace.TraceInformation("IDENTIFY: " + Device.DeviceTarget.DeviceComms + "(USB)");

            using (var locker = new LockDeviceCommunications(Device.IdentityInfo.SerialNumber, "Thread " + Thread.CurrentThread.ManagedThreadId + " Identify USB"))
            {
                try
                {
                    if (ConnectToDevice(Device))
                    {
                        // Devices with any other vendor id fail identification here.
                        if (Device.UsbComms.VendorId == 0x16D0)
                        {
                            //Set the connection parameters so we can address the device with USB BINARY
                            switch (Device.UsbComms.ProductId)
                            {
                                case 0x03F6:                        //Legacy mode
                                    Device.UsbConnectionType = Usb_ConnectionType.UsbBoot4550;
                                    break;
                                case 0x0442:                        //Legacy mode
                                    Device.UsbConnectionType = Usb_ConnectionType.UsbBoot87J50;
                                    break;
                                case 0x0449:                        //Multimode normal operational mode (NOT BOOT MODE) - single mode devices only have one mode, which is this mode
                                    Device.UsbConnectionType = Usb_ConnectionType.DirectWinUsb;
                                    Device.IsMultiMode = false;
                                    break;
                                default:
                                    Device.UsbConnectionType = Usb_ConnectionType.DirectWinUsb;		//Standard mode - present an IDN
                                    break;
                            }
                            switch (Device.UsbConnectionType)
                            {
                                case Usb_ConnectionType.DirectWinUsb:		//(0x0449 and others) Standard mode - present an IDN
                                    {
                                        if (mSupportsStreamMode)
                                        {
                                            // Locks the device into stream or normal USB mode.
                                            // Success shows the endpoint works and the device is
                                            // in normal mode, and StreamLocked later drives the
                                            // unlock in the finally.
                                            StreamLocked = Device.UsbComms.TorridonBin_LockUsbMode_Stream();
                                        }
                                        else
                                        {
                                            StreamLocked = ((Renmeza.Torridon.CommonIONameSpace.CommonIOAbstract)Device.UsbComms.commonIO).TorridonBin_LockUsbMode();
                                        }

                                        if (StreamLocked)
                                        {
                                            //Unlock mode works (endpoint OK, its in normal mode)
                                            if (Device.UsbComms.TorridonBin_HasTerminal())
                                            {
                                                // Terminal-capable devices get a terminal channel
                                                // over the same USB link and are identified by the
                                                // IDN parser used for serial and LAN devices. That
                                                // nested call re-enters the communication lock on
                                                // this thread.
                                                Device.TerminalComms = new Renmeza.Torridon.Terminal.UsbComms(Device.UsbComms, mUsbTimeout);
                                                Device.UsbConnectionType = Usb_ConnectionType.TerminalWinUsb;
                                                result = IdentifyTerminalDevice(Device, CloseConnection);
                                            }
                                            else
                                            {
                                                //This is just Binary-only comms - get the IDN (allows vendor specific data in IDN)
                                                if (Device.UsbComms.TorridonBin_Identify(out IdnStr))
                                                {
                                                    //Need a temp device ID structure
                                                    Device.IdentityInfo = new DeviceIdentity();

                                                    // Replies containing 'proc' in any case use the
                                                    // legacy key=value format; all others use the
                                                    // fixed-width standard format.
                                                    if (IdnStr.ToLower().Contains("proc"))
                                                    {
                                                        //Legacy identity
                                                        if (ParseLegacyUsbIdn(IdnStr, Device))
                                                        {
                                                            //All done                        
                                                        }
                                                        else
                                                        {
                                                            result = false;
                                                        }

                                                    }
                                                    else
                                                    {
                                                        //Torridon Identity
                                                        if (ParseStandardUsbIdn(IdnStr, Device))
                                                        {
                                                            //All done                        
                                                        }
                                                        else
                                                        {
                                                            result = false;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    result = false;
                                                }
                                            }

                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                        break;
                                    }
                                case Usb_ConnectionType.UsbBoot4550:
                                    // Boot-mode 4550 devices are identified only when
                                    // LockLegacyBootDevices is set, and the lock-in-boot command
                                    // comes before the boot queries.
                                    if (mLockInBoot)
                                    {
                                        Device.UsbComms.TorridonBin_4550LockInBoot();

                                        decimal BootVersion;
                                        IdentifyTorridonBin4550Boot(Device.UsbComms, out IdnStr, out BootVersion);
                                        Device.IdentityInfo = new DeviceIdentity();
                                        Device.IdentityInfo.BootloaderVer = BootVersion;
                                        // A blank firmware number is recorded as 'NOT_PRESENT'.
                                        // The blank text from IdentifyTorridonBin4550Boot leads
                                        // here.
                                        if (IdnStr.Trim() != "")
                                            Device.IdentityInfo.FirmwareNumber = IdnStr.Trim();
                                        else
                                            Device.IdentityInfo.FirmwareNumber = "NOT_PRESENT";


                                        // Looks up name, family and part number from the firmware
                                        // number. An unknown number leaves them unset.
                                        LegacyDeviceIdentity LI = LegacyIdentity.IdentifyFromDeviceFwNumber(IdnStr.Trim());
                                        if (LI != null)
                                        {
                                            Device.IdentityInfo.PartNumber = LI.PartNumber;
                                            Device.IdentityInfo.Family = LI.Family;
                                            Device.IdentityInfo.Name = LI.DeviceName;
                                        }

                                        // Carries the serial number read over USB before
                                        // identification into the new identity.
                                        Device.IdentityInfo.SerialNumber = BackupId.SerialNumber;

                                        //All done in the identification - response is in Boot mode
                                    }
                                    else
                                        result = false;

                                    break;
                                case Usb_ConnectionType.UsbBoot87J50:
                                    // When the boot query fails, IdnStr is null, and
                                    // ParseStandardUsbBootIdn then returns false.
                                    IdentifyTorridonBin87J50Boot(Device.UsbComms, out IdnStr);
                                    Device.IdentityInfo = new DeviceIdentity();

                                    if (ParseStandardUsbBootIdn(IdnStr, Device))
                                    {
                                        //All done
                                    }
                                    else
                                    {
                                        result = false;
                                    }

                                    break;
                                default:
                                    result = false;
                                    break;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation("IDENTIFY-ERROR: " + ex.Message);
                    result = false;
                }
                finally
                {
                    // When the connection is kept, it is marked open so later calls reuse it
                    // instead of reconnecting.
                    if (!mKeepConnectionOpen && CloseConnection == true)
                    {
                        if (StreamLocked)
                        {
                            Device.UsbComms.TorridonBin_UnlockUsbMode();
                        }
                        Device.CloseConnection();			//Done with the device - always release it
                    }
                    else
                    {
                        Device.ConnectionOpen = true;
                    }
                }
            }

            // On failure, puts back the saved identity and discards any DeviceIdentity created
            // above.
            if (!result)
            {
                Device.IdentityInfo = BackupId;
            }
            else
                Device.IdentityInfo.HasBeenIdentified = true;

            return result;
        }

        /// <summary>
        /// Parse the response of a UDP discovery request
        /// </summary>
        /// <param name="ReceivedContent"></param>
        /// <param name="IpAddress"></param>
        /// <returns></returns>
        AttachedDevice IdentifyEthernetDevice(byte[] ReceivedContent, string IpAddress)
        {
            // Parses one UDP discovery reply into a new AttachedDevice, and records the address as
            // UDP-capable and connected in mKnownIpAddresses. Callbacks from several sockets can
            // arrive together, so replies are parsed one at a time under mUdpIdentifyLock. Returns
            // null when fewer than three fields are decoded.
            lock (mUdpIdentifyLock)
            {
                List<UdpLine> Lines = new List<UdpLine>();
                int Index;
                IpAddressInfo Info = new IpAddressInfo();
                Info.SupportsUdp = UdpSupported.Yes;
                Info.Connected = true;

                // Manually split the UDP result on CRLF excluding the start of the line which
                // specifies the line type.
                int start = 0;
                var buffer = new List<byte>();
                UdpLine thisLine = new UdpLine();
                Int32 count = 0;
                bool typeFound = false;
                // Splits the reply on CR LF (13, 10). The first byte after each CR LF is the field
                // key and the rest of the line is its value. Text before the first CR LF and the
                // first keyed line are discarded, because count is below 2 when they end. The next
                // line, ending at count 2, becomes dash-separated hex, so bytes 0x0A 0xFF give
                // '0A-FF'; later lines become trimmed ASCII. Bytes after the last CR LF are never
                // added.
                while (start < ReceivedContent.Length)
                {
                    if (start + 1 < ReceivedContent.Length && ReceivedContent[start] == 13 && ReceivedContent[start + 1] == 10)
                    {
                        if (count > 1)
                        {
                            if (count == 2)
                            {
                                //Hexidecimal fields
                                thisLine.Value = BitConverter.ToString(buffer.ToArray());
                                Lines.Add(thisLine);
                            }
                            else
                            {
                                //String fields
                                thisLine.Value = Encoding.ASCII.GetString(buffer.ToArray()).Trim();
                                Lines.Add(thisLine);
                            }
                        }
                        //Wrap up this line
                        thisLine = new UdpLine();

                        //Create a new line
                        buffer = new List<byte>();
                        typeFound = true;
                        start += 2;
                        ++count;
                        continue;

                    }

                    if (typeFound)
                    {
                        thisLine.Key = ReceivedContent[start];
                        typeFound = false;
                    }
                    else
                    {
                        buffer.Add(ReceivedContent[start]);
                    }
                    start++;
                }

                //Now parse the lines to create a device info set
                if (Lines.Count < 3)								// Minimum UDP response requires at least 3 lines 
                {
                    // Three decoded fields need at least five CR LF sequences, since fields are
                    // kept only when a line ends at count 2, 3 or 4.
                    return null;
                }

                AttachedDevice Found;

                //Fill out the device info data from the UDP----------------------------
                Found = new AttachedDevice(getOpenParameters());

                Found.DeviceTarget = new EnumeratedDeviceTarget();
                Found.ConnectionSignature.IpAddress = IpAddress;
                Found.DeviceTarget.EthernetPath = IpAddress;
                Found.DeviceTarget.DevicePath = IpAddress;

                Found.UsbTimeout = mUsbTimeout;
                Found.SerialTimeout = mSerialTimeout;
                Found.LanTimeout = mLanTimeout;

                // Stays None until a port field adds a Rest, Tcp or Telnet target. A reply with no
                // port field has no connections, and DeviceDiscovered drops it.
                Found.DeviceTarget.DeviceComms = EnumeratedDeviceTarget.CommsType.None;
                Found.IdentityInfo = new DeviceIdentity();

                Trace.TraceInformation("LocateDevices.IdentifyEthernetDevice: Device found: " + IpAddress);

                //Decode UDP response into device information
                foreach (var line in Lines)
                {


                    switch (line.Key)
                    {
                        // The MAC is stored in lower case.
                        case 0x02:																		    //MAC
                            Found.ConnectionSignature.MacAddress = line.Value.ToLower();
                            break;
                        case 0x04:																		    //Netbios Name
                            Found.IdentityInfo.NetBios = line.Value;
                            break;
                        case 0x80:																		    //FW Part Number
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP FW field is empty");
                            }
                            else
                            {
                                // The value has the form 'number,version', as in the terminal IDN.
                                // A value without a comma is ignored without an error.
                                Index = line.Value.IndexOf(',');
                                if (Index > -1)
                                {
                                    string Number = line.Value.Substring(0, Index);
                                    string Vers = line.Value.Substring(Index + 1);
                                    try
                                    {
                                        decimal VersNum = Convert.ToDecimal(Vers, CultureInfo.GetCultureInfo("en"));
                                        Found.IdentityInfo.FirmwareNumber = Number;		//FW Process Number
                                        Found.IdentityInfo.FirmwareVer = VersNum;		//FW Process Version
                                    }
                                    catch
                                    {
                                        Found.IdentificationErrors.Add("UDP FW field had invalid Version Number: " + Vers);
                                    }

                                    if (Number == null || Number == "")
                                    {
                                        Found.IdentificationErrors.Add("UDP FW field has empty FW Number");
                                    }
                                }
                            }
                            break;
                        case 0x81:																		    //Boot FW Part Number
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Bootloader field is empty");
                            }
                            else if (line.Value == "NOT PRESENT")
                            {
                                Found.IdentityInfo.BootloaderNumber = null;
                            }
                            else
                            {
                                Index = line.Value.IndexOf(',');
                                if (Index > -1)
                                {
                                    string Number = line.Value.Substring(0, Index);
                                    string Vers = line.Value.Substring(Index + 1);
                                    try
                                    {
                                        decimal VersNum = Convert.ToDecimal(Vers, CultureInfo.GetCultureInfo("en"));
                                        Found.IdentityInfo.BootloaderNumber = Number;		//Boot Process Number
                                        Found.IdentityInfo.BootloaderVer = VersNum;		//Boot Process Version
                                    }
                                    catch
                                    {
                                        Found.IdentificationErrors.Add("UDP Bootloader field had invalid Version Number: " + Vers);
                                    }

                                    if (Number == null || Number == "")
                                    {
                                        Found.IdentificationErrors.Add("UDP Bootloader field has empty Bootloader Number");
                                    }
                                }
                            }
                            break;
                        case 0x82:																		    //FPGA Part Number	(+variable length, duplicate key)
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP FPGA field is empty");
                            }
                            else
                            {
                                // Several FPGA fields may appear, and each adds one entry. An
                                // unparsable version becomes 0.0.
                                Index = line.Value.IndexOf(',');
                                FpgaIdentity idnFpga = new FpgaIdentity();
                                if (Index > -1)
                                {
                                    string Number = line.Value.Substring(0, Index);
                                    string Vers = line.Value.Substring(Index + 1);
                                    FpgaVersionNumber TypedVers;
                                    try
                                    {
                                        TypedVers = new FpgaVersionNumber(Vers);
                                    }
                                    catch
                                    {
                                        TypedVers = new FpgaVersionNumber("0.0");
                                    }
                                    idnFpga.FpgaNumber = Number;		//FPGA Number
                                    idnFpga.FpgaVersion = TypedVers;	//FPGA Version                       
                                }
                                else
                                {
                                    idnFpga.FpgaNumber = null;
                                    try
                                    {
                                        idnFpga.FpgaVersion = new FpgaVersionNumber(line.Value);		//FPGA Version  
                                    }
                                    catch
                                    {
                                        idnFpga.FpgaVersion = new FpgaVersionNumber("0.0");
                                    }
                                }
                                Found.IdentityInfo.FpgaNumbers.Add(idnFpga);
                            }
                            break;
                        case 0x83:																		    //Serial Number
                            Found.IdentityInfo.SerialNumber = line.Value;
                            Trace.TraceInformation("LocateDevices.IdentifyEthernetDevice: Device Serial Found: " + line.Value);
                            // Serial numbers over 16 characters are flagged as corrupted, the same
                            // limit the terminal path uses.
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Serial Number field is empty");
                            }
                            else if (line.Value.Length > 16)
                            {
                                Found.IdentificationErrors.Add("UDP Serial Number field is corrupted");
                            }
                            break;
                        case 0x84:																		    //ReST port
                            // Each port field becomes a target stamped with the current LAN
                            // counter, the value that TryRemoveConnection and the ethernet scan
                            // compare against.
                            EnumeratedDeviceTarget rt = new EnumeratedDeviceTarget();
                            rt.DeviceComms = EnumeratedDeviceTarget.CommsType.Rest;
                            rt.EthernetPath = IpAddress;
                            rt.DevicePath = IpAddress;
                            rt.LastScanDetected = mEthernetScanCounter;
                            Found.AddFormOfCommunication(rt);
                            Info.Connections.Add(EnumeratedDeviceTarget.CommsType.Rest);
                            break;
                        case 0x85:																		    //Raw TCP port
                            EnumeratedDeviceTarget ttarget;
                            ttarget = new Renmeza.Torridon.Terminal.EnumeratedDeviceTarget();
                            ttarget.DeviceComms = EnumeratedDeviceTarget.CommsType.Tcp;
                            ttarget.EthernetPath = IpAddress;
                            ttarget.DevicePath = IpAddress;
                            // The field text is stored as the port without parsing.
                            ttarget.TcpPort = line.Value;
                            ttarget.LastScanDetected = mEthernetScanCounter;
                            Found.AddFormOfCommunication(ttarget);
                            Info.Connections.Add(EnumeratedDeviceTarget.CommsType.Tcp);
                            break;
                        case 0x86:																		    //Enclosure Serial
                            Found.IdentityInfo.EnclosureSerialNumber = line.Value;
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Enclosure Serial Number field is empty");
                            }
                            break;
                        case 0x87:																		    //Enclosure Position
                            Found.IdentityInfo.EnclosurePosition = line.Value;
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Enclosure Position field is empty");
                            }
                            break;
                        case 0x88:                                                                          //Alias Response
                            // Alias, Name and the enclosure fields are copied as text; an empty
                            // value only adds an error.
                            Found.IdentityInfo.Alias = line.Value;
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Alias field is empty");
                            }
                            break;
                        case 0x89:                                                                          //Name response
                            Found.IdentityInfo.Name = line.Value;
                            if (line.Value == null || line.Value == "")
                            {
                                Found.IdentificationErrors.Add("UDP Name field is empty");
                            }
                            else if (line.Value.Contains("Array Controller"))
                            {
                                // As in the terminal IDN, an 'Array Controller' name marks the
                                // device as a controller.
                                Found.IsController = true;
                            }
                            break;
                        case 0x8A:																		    //Telnet port
                            EnumeratedDeviceTarget tt = new EnumeratedDeviceTarget();
                            tt.DeviceComms = EnumeratedDeviceTarget.CommsType.Telnet;
                            tt.EthernetPath = IpAddress;
                            tt.DevicePath = IpAddress;
                            tt.TelnetPort = line.Value;
                            tt.LastScanDetected = mEthernetScanCounter;
                            Found.AddFormOfCommunication(tt);
                            Info.Connections.Add(EnumeratedDeviceTarget.CommsType.Telnet);
                            break;
                    }

                }

                //Calculate the part number (using the IP address or enclosure provided by the UDP)
                if (!Found.IdentityInfo.CalculatePartNumber())
                {
                    Found.IdentificationErrors.Add("UDP failed to calculate Part Number");
                }

                //Shown as identified if there are no errors
                if (Found.IdentificationErrors.Count == 0)
                    Found.IdentityInfo.HasBeenIdentified = true;
                else
                    Trace.TraceInformation("LocateDevices.IdentifyEthernetDevice: UDP identify had errors!");

                // Replaces any earlier IpAddressInfo for this address, including one the scan
                // created. The address is now marked UDP-capable and connected, with the
                // connection types just listed.
                mKnownIpAddresses.AddOrUpdate(IpAddress, Info, (Ip, oldInfo) => { return Info; });

                return Found;
            }

        }

        /// <summary>
        /// Identify a 87J50 in boot mode
        /// </summary>
        /// <param name="Device"></param>
        /// <param name="IdentityStr"></param>
        /// <returns></returns>
        bool IdentifyTorridonBin87J50Boot(WinUsbDevice Device, out string IdentityStr)
        {
            // Sends the boot identify command and turns the reply into text. The first three reply
            // bytes are skipped, 0xFF bytes become NULs, and leading or trailing spaces and NULs
            // are trimmed. An empty result becomes a padded placeholder string.
            byte[] OutBuffer = new byte[Device.MaxOutPacketSize];							//Allocated to max packet size (we don't use a header on the 87J50 yet)
            byte[] InBuffer = null;
            bool result = false;
            byte[] TrimBuffer = null;
            byte[] SummBuffer = new byte[Device.MaxInPacketSize];
            bool EmptyString = false;

            IdentityStr = null;

            // Only the first five bytes are set explicitly; the rest of the packet stays zero from
            // allocation.
            OutBuffer[0] = Convert.ToByte(1);				//BOOT_CMD_IDN -- platform independent command
            OutBuffer[1] = 0;
            OutBuffer[2] = 0;
            OutBuffer[3] = 0;
            OutBuffer[4] = 0;

            try
            {
                result = Device.SendCommand(OutBuffer, ref InBuffer);
                if (result == true)
                {
                    // The reply carries three bytes before the identity text, and the rest is the
                    // text itself.
                    TrimBuffer = new byte[InBuffer.Length - 3];
                    System.Array.Copy(InBuffer, 3, TrimBuffer, 0, InBuffer.Length - 3);

                    //Any 0xFF characters must be replaced because they will intefere with conversion into a string
                    for (int ix = 0; ix < TrimBuffer.Length; ++ix)
                    {
                        if (TrimBuffer[ix] == 0xFF)
                        {
                            TrimBuffer[ix] = 0;
                        }
                    }

                    IdentityStr = System.Text.Encoding.ASCII.GetString(TrimBuffer);

                    IdentityStr = IdentityStr.Trim(' ', '\0');
                    if (IdentityStr.Length == 0 || EmptyString)
                    {
                        //An empty response is corrected to NOT_PRESENT for consistency
                        IdentityStr = "NOT_PRESENT     NOT_PRESENT                     ";
                    }

                    result = true;
                }
            }
            catch
            {
                result = false;
                IdentityStr = null;
            }

            return result;
        }

        /// <summary>
        /// Identify a 4550 in boot mode
        /// </summary>
        /// <param name="Device"></param>
        /// <param name="IdentityStr"></param>
        /// <returns></returns>
        bool IdentifyTorridonBin4550Boot(WinUsbDevice Device, out string IdentityStr, out decimal BootVersion)
        {
            // Sends a boot command, takes the reply from byte 5 onward as the identity text, and
            // then asks for the bootloader version. The version is InBuffer[3] plus InBuffer[2] /
            // 10, so a byte 3 of 2 and a byte 2 of 5 give 2.5. If the first command returns no
            // buffer, the copy loop throws and the method returns false with a null string.
            byte[] OutBuffer = new byte[Device.MaxOutPacketSize];							//Allocated to max packet size
            byte[] InBuffer = null;
            bool result = false;
            byte[] SummBuffer = new byte[Device.MaxInPacketSize];
            bool EmptyString = false;
            int x = 0;

            IdentityStr = null;
            BootVersion = 0;

            OutBuffer[0] = Convert.ToByte(4);                               //Hard Reset
            OutBuffer[1] = 0x0F;
            OutBuffer[2] = 1;
            OutBuffer[3] = 0x00;
            OutBuffer[4] = 0x00;

            try
            {
                result = Device.SendCommand(OutBuffer, ref InBuffer);

                // Copies before the result is checked. SummBuffer is MaxInPacketSize long, which
                // bounds how much of the reply can be copied.
                for (int ix = 5; ix < InBuffer.Length; ++ix)
                {
                    SummBuffer[x++] = InBuffer[ix];
                }
                if (result == true)
                {
                    //Check if there is no name - only the Version number is set
                    foreach (byte character in SummBuffer)
                    {
                        // The blank text set below leads IdentifyUSBDevice to record 'NOT_PRESENT'
                        // as the firmware number after trimming.
                        if (character == 0xFF)
                        {
                            EmptyString = true;
                            break;
                        }
                    }

                    IdentityStr = System.Text.Encoding.ASCII.GetString(SummBuffer);
                    IdentityStr = IdentityStr.Trim(' ', '\0');

                    if (IdentityStr.Length == 0 || EmptyString)
                        IdentityStr = "                                                ";
                    result = true;
                }

                OutBuffer[0] = 0;                               //Get Bootloader Version
                OutBuffer[1] = 0x04;
                OutBuffer[2] = 0x00;
                OutBuffer[3] = 0x00;
                OutBuffer[4] = 0x00;

                // The return value reflects only this second command.
                result = Device.SendCommand(OutBuffer, ref InBuffer);
                if (result == true)
                {
                    BootVersion += (decimal)(InBuffer[3]);

                    BootVersion += ((decimal)InBuffer[2] / 10);
                }
            }
            catch
            {
                result = false;
                IdentityStr = null;
            }

            return result;
        }

        /// <summary>
        /// Parses response from a legacy identify request
        /// </summary>
        /// <param name="IdentityStr"></param>
        /// <param name="Device"></param>
        /// <returns></returns>
        bool ParseLegacyUsbIdn(string IdentityStr, AttachedDevice Device)
        {
            // Parses a legacy IDN such as 'A,B,PROC=Q1,2.0&FPGA=3&BOOT=1.5'. The text before
            // ',PROC' gives the part number: the second comma field when there are two, the only
            // field when there is one. The '&'-separated key=value pairs after it fill the
            // firmware, FPGA and bootloader values, and any exception makes the method return
            // false.
            bool result = false;
            string[] data = null;
            string[] data2 = null;

            try
            {
                if (IdentityStr == null)
                    throw new ArgumentNullException();

                int PartNumberIndex = 0;
                int VersionIndex = 2;

                IdentityStr = IdentityStr.Trim('\n', '\r');
                data = new string[3];
                string identitySecondPart;
                FpgaIdentity TempFpgaId;
                LegacyDeviceIdentity LegacyId;

                //Specific parse
                int index = IdentityStr.IndexOf(",PROC");
                // Without ',PROC' the reply is not a legacy identity.
                if (index == -1)
                {
                    return false;
                }

                identitySecondPart = IdentityStr.Substring(index + 1);
                data[2] = identitySecondPart;

                data2 = IdentityStr.Substring(0, index).Split(',');

                // Three or more comma fields before ',PROC' are rejected.
                if (data2.Length == 2)
                {
                    data[PartNumberIndex] = data2[1];
                }
                else if (data2.Length == 1)
                {
                    data[PartNumberIndex] = data2[0];
                }
                else
                {
                    return false;
                }

                LegacyId = LegacyIdentity.IdentifyFromDevicePartNumber(data[PartNumberIndex].Trim());
                if (LegacyId != null)
                {
                    Device.IdentityInfo.Name = LegacyId.DeviceName;
                    Device.IdentityInfo.Family = LegacyId.Family;
                }
                else
                {
                    // An unknown part number gets a generic name and no family.
                    Device.IdentityInfo.Name = "Other Torridon Device";
                }

                Device.IdentityInfo.PartNumber = data[PartNumberIndex].Trim();
                Device.IdentityInfo.FpgaNumbers.Clear();

                foreach (string ProcessorLine in data[VersionIndex].Split('&'))
                {
                    data = ProcessorLine.Split('=');
                    if (data[0].Contains("PROC"))
                    {
                        // A value starting with 'Q' carries 'number,version', while any other
                        // value is only a version. A 'Q' value without a comma sets nothing.
                        if (data[1][0] == 'Q')
                        {
                            index = data[1].IndexOf(',');
                            if (index != -1)
                            {
                                Device.IdentityInfo.FirmwareNumber = data[1].Substring(0, index);
                                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(data[1].Substring(index + 1), CultureInfo.GetCultureInfo("en"));
                            }
                        }
                        else
                        {
                            Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(data[1], CultureInfo.GetCultureInfo("en"));
                        }
                    }
                    else if (data[0].Contains("FPGA"))
                    {
                        // The list is cleared before each FPGA pair, so the count here is always
                        // 0, every entry is named 'FPGA1', and only the last pair survives.
                        Device.IdentityInfo.FpgaNumbers.Clear();
                        TempFpgaId = new FpgaIdentity();
                        TempFpgaId.FpgaNumber = "FPGA" + Convert.ToString((Device.IdentityInfo.FpgaNumbers.Count + 1), CultureInfo.GetCultureInfo("en"));
                        TempFpgaId.FpgaVersion = new FpgaVersionNumber(data[1]);
                        Device.IdentityInfo.FpgaNumbers.Add(TempFpgaId);
                    }
                    else if (data[0].Contains("BOOT"))
                    {
                        // Same rule as PROC. A plain value that does not parse as a number, such
                        // as NOT_PRESENT, sets the version to 0.
                        if (data[1][0] == 'Q')
                        {
                            index = data[1].IndexOf(',');
                            if (index != -1)
                            {
                                Device.IdentityInfo.BootloaderNumber = data[1].Substring(0, index);
                                Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(data[1].Substring(index + 1), CultureInfo.GetCultureInfo("en"));
                            }
                        }
                        else
                        {
                            //Some devices return NOT_PRESENT or nothing at all (application mode)                           
                            if (Decimal.TryParse(data[1], System.Globalization.NumberStyles.Any, CultureInfo.GetCultureInfo("en"), out Device.IdentityInfo.BootloaderVer) == false)
                            {
                                Device.IdentityInfo.BootloaderVer = 0;
                            }
                        }
                    }
                }

                result = true;
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Parses response from a standard identify request
        /// </summary>
        /// <param name="IdentityStr"></param>
        /// <param name="Device"></param>
        /// <returns></returns>
        bool ParseStandardUsbIdn(string IdentityStr, AttachedDevice Device)
        {
            // Reads a fixed-width identity: the part number from characters 0 to 15, the firmware
            // field from 15 to 30, and the bootloader field from 31 to 46. Fields not starting
            // with 'Q' get the 'QTL' prefix added back, except NOT_PRESENT in the first two, and
            // 'number,version' fields are split. A string of 16 to 31 characters leaves the
            // firmware field null, so its IndexOf throws and the method returns false.
            string part1 = null;
            string part2 = null;
            string part3 = null;
            int index;
            LegacyDeviceIdentity LegacyId;

            string ProcNum;
            string ProcVer = "0";

            string BootVer = "0";

            try
            {
                if (IdentityStr.Length < 16)
                {
                    return false;
                }

                part1 = IdentityStr.Substring(0, 16).Trim('\0', ' ');
                if (IdentityStr.Length >= (32))
                {
                    part2 = IdentityStr.Substring(15, 16).Trim('\0', ' ');
                }
                if (IdentityStr.Length >= (48))
                {
                    part3 = IdentityStr.Substring(31, 16).Trim('\0', ' ');
                }

                if (part1 != null && part1.Length > 0)
                {
                    if (part1[0] != Convert.ToChar("Q") && part1 != "NOT_PRESENT")
                    {
                        part1 = "QTL" + part1;			//Add back missing QTL at the start of the part number
                    }
                }

                if (part2 != null && part2.Length > 0)
                {
                    if (part2[0] != Convert.ToChar("Q") && part2 != "NOT_PRESENT")
                    {
                        part2 = "QTL" + part2;
                    }
                }

                // A missing or empty bootloader field is recorded later as NOT_PRESENT with
                // version 0.
                if (part3 != null && part3.Length > 0)
                {
                    if (part3.Length > 0 && part3[0] != Convert.ToChar("Q"))
                    {
                        part3 = "QTL" + part3;
                    }
                }
                else
                {
                    //Device is without full USB identification
                    part3 = null;
                }

                //This is the version of the CPU PROCESS
                index = part2.IndexOf(',');
                // For a firmware field 'Q1,2.5' the number becomes 'Q1' and the version 2.5.
                // Without a comma the version stays '0'.
                if (index != -1)
                {
                    var FirmwareVersion = part2.Substring(index + 1);
                    part2 = part2.Substring(0, index);
                    ProcVer = FirmwareVersion;
                }

                if (part3 != null && part3.Length > 0)
                {
                    //This is the version of the CPU BOOT
                    index = part3.IndexOf(',');
                    if (index != -1)
                    {
                        var BootVersion2 = part3.Substring(index + 1);
                        part3 = part3.Substring(0, index);
                        BootVer = BootVersion2;
                    }
                }
                else
                {
                    //No bootloader reported
                    part3 = "NOT_PRESENT";
                    BootVer = "0";
                }


                //Set the Part Number
                LegacyId = LegacyIdentity.IdentifyFromDevicePartNumber(part1);
                // An unknown part number gets a generic name and family.
                if (LegacyId != null)
                {
                    Device.IdentityInfo.Name = LegacyId.DeviceName;
                    Device.IdentityInfo.Family = LegacyId.Family;
                }
                else
                {
                    Device.IdentityInfo.Name = "Other Torridon Device";
                    Device.IdentityInfo.Family = "Torridon System";
                }

                Device.IdentityInfo.PartNumber = part1;


                //Set the Version
                ProcNum = part2;


                Device.IdentityInfo.FirmwareNumber = ProcNum;
                // Versions are parsed with the 'en' culture. A non-numeric version throws, and the
                // method returns false.
                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(ProcVer, CultureInfo.GetCultureInfo("en"));
                Device.IdentityInfo.BootloaderNumber = part3;
                Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(BootVer, CultureInfo.GetCultureInfo("en"));

                //Set the FPGAs
                Device.IdentityInfo.FpgaNumbers.Clear();

            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse respose for a boot mode identify response
        /// </summary>
        /// <param name="Device"></param>
        /// <param name="IdentityStr"></param>
        /// <returns></returns>
        bool ParseStandardUsbBootIdn(string IdentityStr, AttachedDevice Device)
        {
            // Reads a boot-mode reply in 16-character fields: bootloader, then firmware, then a
            // serial field. A field starting with NUL or made only of blanks is recorded as
            // NOT_PRESENT. On any exception IdentityInfo is set to null and the method returns
            // false, which IdentifyUSBDevice turns back into the saved identity.
            bool retval = false;
            string part1, part3;
            int index;
            LegacyDeviceIdentity LegacyId = null;

            try
            {
                int Stride = 16;
                // A reply shorter than 16 characters uses its whole length for the first field.
                if (IdentityStr.Length < Stride) Stride = IdentityStr.Length;

                //First 'number' is the Boot (device mode dependent)
                if (Stride > 0)
                {
                    part1 = IdentityStr.Substring(0, Stride);

                    if (part1[0] != 0 && part1.Trim().Length > 0)
                    {
                        // For a field 'ABC,1.5' followed by padding, the number becomes 'QTLABC'
                        // because it does not start with 'Q'. The version is read from after the
                        // comma up to, but not including, the field's last character, then
                        // trimmed, giving 1.5.
                        index = part1.IndexOf(',');
                        if (index != -1)
                        {
                            if (part1[0] != Convert.ToChar("Q"))
                            {
                                Device.IdentityInfo.BootloaderNumber = "QTL" + part1.Substring(0, index);
                            }
                            else
                            {
                                Device.IdentityInfo.BootloaderNumber = part1.Substring(0, index);
                            }
                            //Version may come back NULL terminated instead of padded, so trim it
                            Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(IdentityStr.Substring(index + 1, part1.Length - index - 2).Trim(), CultureInfo.GetCultureInfo("en"));
                        }
                        else
                        {
                            if (part1[0] != Convert.ToChar("Q"))
                            {
                                // Without a comma, the whole field is the bootloader number and
                                // the version is left unchanged.
                                Device.IdentityInfo.BootloaderNumber = "QTL" + part1.Substring(0, Stride).Trim();
                            }
                            else
                            {
                                Device.IdentityInfo.BootloaderNumber = part1.Substring(0, Stride).Trim();
                            }
                        }
                    }
                    else
                    {
                        Device.IdentityInfo.BootloaderNumber = "NOT_PRESENT";
                        Device.IdentityInfo.BootloaderVer = 0;
                    }

                    IdentityStr = IdentityStr.Remove(0, Stride);			//Remove the part number we have processed from the response string
                }

                //Second 'number' is the bootloader process
                Stride = 16;
                if (IdentityStr.Length < Stride) Stride = IdentityStr.Length;

                if (Stride > 0)
                {
                    part1 = IdentityStr.Substring(0, Stride);

                    if (part1[0] != 0 && part1.Trim().Length > 0)
                    {
                        index = part1.IndexOf(',');
                        if (index != -1)
                        {
                            try
                            {
                                Device.IdentityInfo.FirmwareNumber = part1.Substring(0, index);
                                // A bad firmware version keeps any number already set, or records
                                // NOT_VALID when none was set.
                                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(part1.Substring(index + 1, part1.Length - index - 2).Trim(), CultureInfo.GetCultureInfo("en"));
                            }
                            catch
                            {
                                if (String.IsNullOrEmpty(Device.IdentityInfo.FirmwareNumber))
                                {
                                    Device.IdentityInfo.FirmwareNumber = "NOT_VALID";
                                }
                            }
                        }
                        else
                        {
                            Device.IdentityInfo.FirmwareNumber = "NOT_VALID";
                            Device.IdentityInfo.FirmwareVer = 0;
                        }
                    }
                    else
                    {
                        Device.IdentityInfo.FirmwareNumber = "NOT_PRESENT";
                        Device.IdentityInfo.FirmwareVer = 0;
                    }

                    IdentityStr = IdentityStr.Remove(0, Stride);			//Remove the part number we have processed from the response string
                }

                //Look up the legacy identity from the part number, or failing that the firmware number
                if (Device.IdentityInfo.PartNumber != null && Device.IdentityInfo.PartNumber != "NOT_PRESENT")
                {
                    LegacyId = LegacyIdentity.IdentifyFromDevicePartNumber(Device.IdentityInfo.PartNumber);
                }
                else
                {
                    if (Device.IdentityInfo.FirmwareNumber != null && Device.IdentityInfo.FirmwareNumber != "NOT_PRESENT")
                    {
                        LegacyId = LegacyIdentity.IdentifyFromDeviceFwNumber(Device.IdentityInfo.FirmwareNumber);
                    }
                }

                if (LegacyId != null)
                {
                    Device.IdentityInfo.Family = LegacyId.Family;
                    Device.IdentityInfo.Name = LegacyId.DeviceName;
                    Device.IdentityInfo.PartNumber = LegacyId.PartNumber;
                }

                //Process any additional serial number
                part3 = IdentityStr.Substring(0, 16).Trim();
                // The third field must be present, since Substring(0, 16) throws when fewer than
                // 16 characters remain. A serial such as '1234-5678' gives the part number
                // 'QTL1234' (the text before the last '-') and the serial '1234-5678'. A serial
                // with no '-' makes Substring(0, -1) throw.
                if (part3.Length > 0 && part3[0] != 0)
                {
                    index = part3.LastIndexOf('-');
                    Device.IdentityInfo.PartNumber = "QTL" + part3.Substring(0, index);
                    Device.IdentityInfo.SerialNumber = part3.Trim(new Char[] { '\0' });
                }

                retval = true;
            }
            catch (Exception)
            {
                retval = false;
            }
            if (!retval)
            {
                Device.IdentityInfo = null;
            }

            return retval;

        }

        /// <summary>
        /// Add this device to the list of found devices  - merging it in if it already exists
        /// </summary>
        /// <param name="Device"></param>
        private void DeviceDiscovered(AttachedDevice Device)
        {
            // Merges a processed device into mAttachedDevices. A match is sought first by
            // connection, then by identity, and an identity match is rejected when exactly one of
            // the two is a controller sub-device. A matched device gets identity, signature and
            // new connections merged, plus a connections-changed event. A new device gets sorted
            // connections, an enclosure parent where needed, a list position and a new-device
            // event.
            lock (mAttachedDevicesLock)
            {
                AttachedDevice Found = null;
                Found = DeviceWithMatchingConnection(Device);
                if (Found == null)
                {
                    Found = DeviceWithIdentity(Device.IdentityInfo);
                    if (Found != null && Found.IsControllerSubDevice ^ Device.IsControllerSubDevice)
                    {
                        Found = null;
                    }
                }

                if (Found != null)
                {
                    //'found' has a connection that matches the discovered device - just update the connection information in the existing device if needed

                    Found.IdentityInfo.Merge(Device.IdentityInfo);
                    // The signature merge keeps connection-based matching working for both the old
                    // and the new paths to this device.
                    Found.ConnectionSignature.Merge(Device.ConnectionSignature);

                    // Runs only with ForceIdentification, and IdentifyDevice closes the connection
                    // afterwards.
                    if (!Found.IdentityInfo.HasBeenIdentified && mForceIdentification)
                    {
                        IdentifyDevice(Found);
                    }

                    //Identify any change in connections
                    bool ConnectionsChanged = false;
                    // Carries the scan id, so consumers can tell which scan caused the change.
                    ConnectionsChangedEventArgs e = new ConnectionsChangedEventArgs(Found, mCurrentScanId);

                    foreach (KeyValuePair<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> ConnectionType in Device.AvailableConnectionTypes)
                    {
                        EnumeratedDeviceTarget.CommsType ConnectMethod = ConnectionType.Key;
                        EnumeratedDeviceTarget TargetInfo = ConnectionType.Value;

                        // Only connection types the existing device lacked count as changes.
                        if (!Found.AvailableConnectionTypes.ContainsKey(ConnectMethod))
                        {
                            ConnectionsChanged = true;
                            e.ConnectionAdded(TargetInfo);		//The connection has appeared on the Comms
                        }

                        switch (ConnectMethod)
                        {
                            case EnumeratedDeviceTarget.CommsType.Usb:
                                //Add the connection type
                                Found.AddFormOfCommunication(TargetInfo);
                                Found.UsbConnectionType = Device.UsbConnectionType;		//Selected based on bootloader
                                break;
                            case EnumeratedDeviceTarget.CommsType.Serial:
                                //Add the connection type
                                Found.AddFormOfCommunication(TargetInfo);
                                break;
                            case EnumeratedDeviceTarget.CommsType.Rest:
                                //Add the connection type
                                Found.AddFormOfCommunication(TargetInfo);
                                break;
                            case EnumeratedDeviceTarget.CommsType.Tcp:
                                //Add the connection type
                                Found.AddFormOfCommunication(TargetInfo);
                                break;
                            case EnumeratedDeviceTarget.CommsType.Telnet:
                                //Add the connection type
                                Found.AddFormOfCommunication(TargetInfo);
                                break;
                        }
                    }

                    // Sorting is redone only when a type was added. When a preference order is
                    // set, sorting drops the types missing from it.
                    if (ConnectionsChanged)
                    {
                        //Sort the connections on the device now they've been updated
                        Found.AvailableConnectionTypes = SortDeviceConnectionTypes(Found.AvailableConnectionTypes);

                        //Trigger UI refresh
                        OnDeviceConnectionsChanged(e); //This is filtered to only send actual changes by te higher level classes
                    }
                }
                else
                {
                    //Write the discovered device into the device collection (so the device collection has a unique list of devices - merging vs writing new objects for the same device)

                    //Sort the connections on the device now they've been updated
                    Device.AvailableConnectionTypes = SortDeviceConnectionTypes(Device.AvailableConnectionTypes);

                    // After sorting, a device that had no connections, or whose types all lie
                    // outside the preference order, is dropped without an event.
                    if (Device.AvailableConnectionTypes.Count < 1)
                    {
                        Trace.TraceInformation("LocateDevices.DeviceDiscovered: UDP identified device reported NO connection types available!");
                        return;
                    }

                    ConnectionsChangedEventArgs e = new ConnectionsChangedEventArgs(Device, mCurrentScanId);

                    if (!Device.IdentityInfo.HasBeenIdentified && mForceIdentification)
                    {
                        IdentifyDevice(Device);
                    }

                    // A module reached through a controller raises the controller's sub-device
                    // count, which requires ParentDevice to be set.
                    if (Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.ArrayController))
                    {
                        //If device found comes from an array - increase the number of sub devices the array reports to the UI
                        Device.ParentDevice.NumberOfSubDevices++;
                    }

                    // The event lists every connection of the new device, including the one it was
                    // found on.
                    foreach (EnumeratedDeviceTarget TargetInfo in Device.AvailableConnectionTypes.Values)
                    {
                        //This will happen for the connection type this object represents too
                        e.ConnectionAdded(TargetInfo);
                    }

                    // A module in a multi-device enclosure gets an enclosure parent, found by the
                    // enclosure serial number or created from this device. A new enclosure is
                    // inserted first, so the module can be placed after it.
                    if (Device.IdentityInfo.PartOfMultiDeviceEnclosure)
                    {
                        //Find the parent - or make it and add it
                        AttachedDevice ParentDevice = FindEnclosure(Device.IdentityInfo);

                        if (ParentDevice == null)
                        {
                            ParentDevice = new AttachedEnclosure(Device);
                            // The new enclosure starts with no connections of its own.
                            ParentDevice.AvailableConnectionTypes = new ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();
                            InsertDevice(ParentDevice);
                        }
                        Device.ParentDevice = ParentDevice;

                    }

                    InsertDevice(Device);

                    //Trigger events and UI refresh as needed
                    OnNewDeviceFound(Device, e);
                }
            }

        }

        /// <summary>
        /// Write a device into the global list of devices
        /// </summary>
        /// <param name="Device"></param>
        private void InsertDevice(AttachedDevice Device)
        {
            // When called from DeviceDiscovered, mAttachedDevicesLock is re-entered, which Monitor
            // allows on the same thread.
            lock (mAttachedDevicesLock)
            {
                //Insert this device in the post-array position of the parent device (match the parent device position + the number of other devices with this parent)
                int DesiredPosition = FindNewPosition(Device);

                mAttachedDevices.Insert(DesiredPosition, Device);
            }
        }

        /// <summary>
        /// Find the position AFTER which to insert a new device, respecting the device tree
        /// </summary>
        /// <param name="Device"></param>
        /// <returns></returns>
        private int FindNewPosition(AttachedDevice Device)
        {
            // Returns the index at which to insert so that children follow their parent. Fixture
            // hubs do not count as parents here, so their children are placed like top-level
            // devices.
            if (Device.ParentDevice != null && Device.ParentDevice.IsFixtureHub == false)
            {
                //This device belongs somewhere already under another device - find it and sort amongst it's neighbours
                int Position = DevicePosition(Device.ParentDevice);

                //We've found the position of the parent - now find how many other child devices are already attached to that parent, and put this child after the others
                AttachedDevice[] Neighbours = FindChildren(Device.ParentDevice);

                // Worked example: with the parent at index 4 and two children already listed, a
                // new enclosure goes to 4 + 2 + 1 = 7, directly after them.
                if (Device.IsEnclosure)
                {
                    //Insert a new enclosure below the controller and above any modules
                    return (Position + Neighbours.Length + 1);
                }
                else if (Device.IsControllerSubDevice)
                {
                    //Array controller sub devices are ordered by port address
                    for (int ix = 0; ix < Neighbours.Length; ++ix)
                    {
                        // Ports compare as strings, so '10' sorts before '9'. With neighbours at
                        // ports '2' and '5', port '3' stops at ix = 1 and lands at Position + 2.
                        // If the parent is not in the list, Position is -1 and the offsets count
                        // from 0.
                        if (Device.DeviceTarget.Address.CompareTo(Neighbours[ix].DeviceTarget.Address) < 0)
                        {
                            return (Position + ix + 1);
                        }
                    }
                    //Stick it on the end
                    return (Position + Neighbours.Length + 1);
                }
                else
                {
                    //Modules are ordered by enclosure position
                    for (int ix = 0; ix < Neighbours.Length; ++ix)
                    {
                        // Same insertion rule, ordered by the enclosure position text; the new
                        // device's EnclosurePosition must be non-null.
                        if (Device.IdentityInfo.EnclosurePosition.CompareTo(Neighbours[ix].IdentityInfo.EnclosurePosition) < 0)
                        {
                            return (Position + ix + 1);
                        }
                    }
                    //Stick it on the end
                    return (Position + Neighbours.Length + 1);
                }

            }
            else if (Device.IsController || Device.IsEnclosure || Device.IsFixtureHub)
            {
                //Device is top level, has no parents but may have children - insert before the first existing child
                int ParentPosition = -1;

                // A controller, enclosure or fixture hub that arrives after its children, for
                // example after a module, takes the index of its first child, which pushes the
                // children below it.
                lock (mAttachedDevicesLock)
                {
                    for (int ix = 0; ix < mAttachedDevices.Count; ++ix)
                    {
                        if (mAttachedDevices[ix].ParentDevice != null && mAttachedDevices[ix].ParentDevice == Device)
                        {
                            ParentPosition = ix;
                            break;
                        }
                    }

                    if (ParentPosition > -1)
                    {
                        return ParentPosition;
                    }
                }
            }
            //Add it to the end of the list
            return (mAttachedDevices.Count);
        }

        /// <summary>
        /// Compare two connection types against the preferred order
        /// </summary>
        /// <param name="Comm1"></param>
        /// <param name="Comm2"></param>
        /// <returns>True if Comm1 should take priority over Comm2</returns>
        private bool CompareConnections(EnumeratedDeviceTarget.CommsType Comm1, EnumeratedDeviceTarget.CommsType Comm2)
        {
            // Types absent from the preference order get Int32.MaxValue, so two absent types
            // compare as false and any listed type beats an absent one. With order {Usb, Tcp}, the
            // pair (Tcp, Serial) gives 1 < MaxValue, which is true. The order must be set, or
            // reading its Length throws.
            int Comm1Pos = Int32.MaxValue;
            int Comm2Pos = Int32.MaxValue;

            for (int i = 0; i < mConnectionPreferenceOrder.Length; i++)
            {
                if (mConnectionPreferenceOrder[i] == Comm1)
                    Comm1Pos = i;

                if (mConnectionPreferenceOrder[i] == Comm2)
                    Comm2Pos = i;

            }
            return (Comm1Pos < Comm2Pos);
        }

        /// <summary>
        /// Sort the conenction types in the device dictionary
        /// </summary>
        /// <param name="Connections"></param>
        /// <returns></returns>
        private ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> SortDeviceConnectionTypes(ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connections)
        {
            // Builds a new dictionary holding only the types in the preference order, added in
            // that order; types not in the order are left out. With no order set, every entry is
            // copied.
            ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> SortedDictionary = new ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();

            if (mConnectionPreferenceOrder != null)
            {
                foreach (var ConnType in mConnectionPreferenceOrder)
                {
                    if (Connections.ContainsKey(ConnType))
                    {
                        SortedDictionary.TryAdd(ConnType, Connections[ConnType]);
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connect in Connections)
                {
                    SortedDictionary.TryAdd(Connect.Key, Connect.Value);
                }
            }

            return SortedDictionary;
        }

        /// <summary>
        /// Locate a USB device based on a list of paths
        /// </summary>
        /// <param name="Paths"></param>
        /// <returns></returns>
        EnumeratedDeviceTarget LocateUsbTargets(KeyValuePair<String, String> Paths)
        {
            // Wraps the path without opening the device; the pair's value is not used here.
            return new EnumeratedDeviceTarget()
            {
                DeviceComms = EnumeratedDeviceTarget.CommsType.Usb,
                UsbPath = Paths.Key,
                DevicePath = Paths.Key
            };
        }

        /// <summary>
        /// Locate a device on a serial port
        /// </summary>
        /// <param name="ComPort"></param>
        /// <returns></returns>
        EnumeratedDeviceTarget LocateSerialTargets(string ComPort)
        {
            // Opens the port under the null-serial communication lock, checks communication and
            // sends 'version'. Only a first reply line containing 'Firmware Version' counts as a
            // device. Exceptions mean no device, and the port is closed in the finally either way.
            UsartComms serial = null;
            using (var locker = new LockDeviceCommunications(null, "Thread " + Thread.CurrentThread.ManagedThreadId + " Locate Serial:" + ComPort))
            {
                try
                {
                    List<string> response;
                    serial = new UsartComms(ComPort, false, mSerialTimeout);

                    serial.OpenPort();

                    if (serial.CheckComms())
                    {
                        SynchronousResponseReader syncResponse = serial.RunCommand("version");
                        response = syncResponse.TerminalResponse;
                        // The success flag is tested before the first line is indexed. A
                        // successful empty reply throws there and is treated as no device.
                        if (syncResponse.Success && response[0].Contains("Firmware Version"))
                        {
                            return new EnumeratedDeviceTarget()
                            {
                                DeviceComms = EnumeratedDeviceTarget.CommsType.Serial,
                                SerialPort = ComPort,
                                DevicePath = ComPort
                            };
                        }
                    }
                }
                catch (Exception)
                {
                    //No response - carry on
                }
                finally
                {
                    if (serial != null)
                    {
                        serial.Close();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Locate an ethernet device on a given IP
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <param name="Info"></param>
        /// <returns></returns>
        AttachedDevice LocateEthernetDevice(String IpAddress, IpAddressInfo Info)
        {
            // Probes one address: resolve it, ping it, try a direct UDP query, then try the LAN
            // connection types and identify the device over the first one that answers. Returns
            // the device, or null when any step finds nothing.
            List<EnumeratedDeviceTarget> Targets = new List<EnumeratedDeviceTarget>();
            EnumeratedDeviceTarget dt;


            bool accepted = true;
            AttachedDevice Device = null;

            Device = new AttachedDevice(getOpenParameters());
            Device.UsbTimeout = mUsbTimeout;
            Device.SerialTimeout = mSerialTimeout;
            Device.LanTimeout = mLanTimeout;

            Device.ConnectionSignature.IpAddress = IpAddress;

            // Check the ping because this helps below with identifying UDP
            bool Ping;
            IPAddress Address = null;
            PingReply pingReply = null;
            Ping pingRequest = null;
            try
            {
                // Only the first resolved address is used.
                Address = Dns.GetHostAddresses(IpAddress)[0];			//Remote IP
            }
            catch
            {
                //Cannot resolve address
                Trace.TraceInformation("LocateDevices.LocateEthernetDevice: address cannot be resolved: " + IpAddress);
                return null;
            }

            try
            {
                pingRequest = new Ping();
                // The lock makes pings from the parallel scan run one at a time.
                lock (mPingLock)
                {
                    pingReply = pingRequest.Send(Address);
                }

                if (pingReply.Status == IPStatus.Success)
                {
                    Ping = true;
                }
                else
                {
                    Ping = false;
                }

            }
            catch (NotSupportedException)
            {
                //Ping is not supported here - carry on as if it responded
                Ping = true;
            }
            catch (Exception)
            {
                //Address not pingable because of some network exception
                Ping = false;
            }

            // An address that does not answer a ping is not probed any further.
            if (!Ping)
            {
                //No ping reply from the IP address - do not attempt to connect via Telnet/REST/UDP        
                Trace.TraceInformation("LocateDevices.LocateEthernetDevice: No ping response: " + Address.ToString());
                return null;
            }

            // Check if a UDP broadcast is in progress, and if not query this IP directly over UDP
            if (mUdpEnabled && !mUdpBroadcastWorking)
            {
                // The direct UDP query runs only when UDP is enabled, no broadcast reply has been
                // seen, the address is not known to lack UDP, and no broadcast listener is open.
                if (Info.SupportsUdp != UdpSupported.No)
                {
                    if (!IsUdpReceiveRunning())
                    {
                        AttachedDevice UdpDevice = LocateUdpDevice(Address);	//Handles and decodes UDP responses
                        if (UdpDevice != null)
                        {
                            return UdpDevice;
                        }
                        else
                        {
                            Trace.TraceInformation("LocateDevices.LocateEthernetDevice: No UDP response: " + Address.ToString());
                        }
                    }
                }
            }


            bool connectionFound = false;

            // First probe of this address: try the types in preference order, or Tcp, Rest, Telnet
            // when none is set, and remember the ones that answered in Info.Connections. The
            // switch ignores any other type.
            if (Info.Connections.Count < 1)
            {
                //Set up connection types if this is the first time this IP address has been scanned
                List<EnumeratedDeviceTarget.CommsType> ConnectionsSupported = new List<EnumeratedDeviceTarget.CommsType>();

                foreach (var CommsMethod in mConnectionPreferenceOrder ?? new[] { EnumeratedDeviceTarget.CommsType.Tcp, EnumeratedDeviceTarget.CommsType.Rest, EnumeratedDeviceTarget.CommsType.Telnet })
                {
                    // Once one type works, the remaining types are checked only with
                    // ConnectionExists rather than a full probe.
                    if (connectionFound)
                    {
                        //A connection was already found - just check whether this connection type also exists
                        dt = new EnumeratedDeviceTarget();
                        dt.EthernetPath = IpAddress;
                        dt.DevicePath = IpAddress;
                        dt.DeviceComms = CommsMethod;
                        if (Device.ConnectionExists(dt))
                        {
                            dt.LastScanDetected = mEthernetScanCounter;
                            Targets.Add(dt);
                            ConnectionsSupported.Add(CommsMethod);
                        }
                        continue;
                    }

                    switch (CommsMethod)
                    {
                        case EnumeratedDeviceTarget.CommsType.Rest:
                            foreach (EnumeratedDeviceTarget d in LocateRestTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                ConnectionsSupported.Add(CommsMethod);
                                connectionFound = true;
                            }
                            break;
                        case EnumeratedDeviceTarget.CommsType.Tcp:
                            foreach (EnumeratedDeviceTarget d in LocateTcpTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                ConnectionsSupported.Add(CommsMethod);
                                connectionFound = true;
                            }
                            break;
                        case EnumeratedDeviceTarget.CommsType.Telnet:
                            foreach (EnumeratedDeviceTarget d in LocateTelnetTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                ConnectionsSupported.Add(CommsMethod);
                                connectionFound = true;
                            }
                            break;
                    }
                }
                // Caches the answering types, in probe order, for later scans.
                Info.Connections = ConnectionsSupported;
            }
            else
            {
                //Target each connection type in preference order in the cache
                foreach (var CommsMethod in Info.Connections)
                {
                    // Later scans try only the cached types. Unlike the first probe, a success
                    // here also marks the address connected.
                    if (connectionFound)
                    {
                        //A connection was already found - just check whether this connection type also exists
                        dt = new EnumeratedDeviceTarget();
                        dt.EthernetPath = IpAddress;
                        dt.DevicePath = IpAddress;
                        dt.DeviceComms = CommsMethod;
                        if (Device.ConnectionExists(dt))
                        {
                            dt.LastScanDetected = mEthernetScanCounter;
                            Targets.Add(dt);
                            Info.Connected = true;
                        }
                        continue;
                    }

                    switch (CommsMethod)
                    {
                        case EnumeratedDeviceTarget.CommsType.Rest:
                            foreach (EnumeratedDeviceTarget d in LocateRestTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                Info.Connected = true;
                                connectionFound = true;
                            }
                            break;
                        case EnumeratedDeviceTarget.CommsType.Tcp:
                            foreach (EnumeratedDeviceTarget d in LocateTcpTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                Info.Connected = true;
                                connectionFound = true;
                            }
                            break;
                        case EnumeratedDeviceTarget.CommsType.Telnet:
                            foreach (EnumeratedDeviceTarget d in LocateTelnetTargets(IpAddress))
                            {
                                d.LastScanDetected = mEthernetScanCounter;
                                Targets.Add(d);
                                Info.Connected = true;
                                connectionFound = true;
                            }
                            break;
                    }
                }
            }

            // The first target is used to identify the device. After success, later targets are
            // only added as extra connections, once per type.
            foreach (EnumeratedDeviceTarget d in Targets)
            {
                if (accepted)
                {
                    Device.DeviceTarget = d;
                    // Identification is tried twice on the same target before that target is
                    // recorded as failed.
                    if (IdentifyTerminalDevice(Device, true))
                    {
                        if (Device.AvailableConnectionTypes.Count == 0)
                        {
                            Device.AddFormOfCommunication(d);		//Just indentified it, fill out the first connection for this device
                        }
                        accepted = false;
                    }
                    else if (IdentifyTerminalDevice(Device, true))
                    {
                        if (Device.AvailableConnectionTypes.Count == 0)
                        {
                            Device.AddFormOfCommunication(d);		//Just indentified it, fill out the first connection for this device
                        }
                        accepted = false;
                    }
                    else
                    {
                        lock (mFailedTargetsLock)
                        {
                            mFailedTargets.Add(d);
                        }
                    }
                }
                else
                {
                    //Just record the port information that we found - we need to check port is connected later
                    if (!Device.AvailableConnectionTypes.ContainsKey(d.DeviceComms))
                    {
                        Device.AddFormOfCommunication(d);
                    }
                }
            }

            // Success over a terminal connection marks the address as not UDP-capable, so later
            // scans skip the direct UDP query. The address is in mKnownIpAddresses because the
            // scan added it before probing.
            if (!accepted)
            {
                //The device was identified over a terminal connection, so it does not answer UDP
                mKnownIpAddresses[IpAddress].SupportsUdp = UdpSupported.No;
                return Device;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Locate a device using UDP on a given IP
        /// </summary>
        /// <param name="AbsoluteAddress"></param>
        /// <returns>Null if no Torridon device is found, or an AttachedDevice if a Torridon was found</returns>
        public AttachedDevice LocateUdpDevice(IPAddress AbsoluteAddress)
        {
            // Sends the discovery text to port 30303 of one address from an ephemeral local port,
            // then blocks in Receive until a reply arrives or the LAN timeout expires. A timeout
            // raises SocketException and returns null, and a reply is parsed by
            // IdentifyEthernetDevice.
            UdpClient recvUdpSock = new UdpClient();

            UdpState state = new UdpState();
            state.UdpClients = new List<UdpClient>();
            state.UdpClients.Add(recvUdpSock);

            recvUdpSock.Client.ReceiveTimeout = (int)mLanTimeout;

            state.EP = new IPEndPoint(AbsoluteAddress, 30303);

            //Bind the socket to any local port
            IPEndPoint StopAddress = new IPEndPoint(IPAddress.Any, 0);
            recvUdpSock.Client.Bind(StopAddress);								//Listen for responses on this port					            
            // Unicast only, so only the queried address can answer this socket.
            recvUdpSock.EnableBroadcast = false;
            recvUdpSock.MulticastLoopback = false;

            try
            {
                // get the actual udp ipv4 result
                byte[] sendBytes = Encoding.ASCII.GetBytes("Discovery: Who is out there?");

                // send the request, specifying the endpoint
                recvUdpSock.Send(sendBytes, sendBytes.Length, new IPEndPoint(AbsoluteAddress, 30303));

                //Block waiting for UDP response with a timeout
                var result = recvUdpSock.Receive(ref state.EP);

                // Receive updates state.EP to the sender, so the reported address is the one that
                // replied.
                return IdentifyEthernetDevice(result, state.EP.Address.ToString());
            }
            catch (SocketException)
            {
                return null;
            }
            finally
            {
                // Closes any broadcast listeners in mUdp. LocateEthernetDevice calls this method
                // only when none are open.
                StopBroadcastListeners();
            }
        }

        protected OpenParameters getOpenParameters()
        {
            // Every caller gets the same OpenParameters object; LocateRestTargets clones it for
            // the targets it creates.
            OpenParameters parameters = null;
            if (locateParameters != null)
            {
                parameters = locateParameters.openParameters;
            }
            return parameters;
        }


        /// <summary>
        /// Locate an REST connection on a given name/IP
        /// </summary>
        /// <param name="RestName"></param>
        /// <returns>Empty list if no Torridon device is found, or a list holding the found target</returns>
        public List<EnumeratedDeviceTarget> LocateRestTargets(String RestName)
        {
            // Opens a REST connection under the null-serial communication lock and sends
            // 'version'. A first reply line containing 'Firmware Version' yields one Rest target
            // at the address the connection resolved. Every failure gives an empty list, and the
            // finally closes the connection except after an exception.
            RestComms rest = null;
            EnumeratedDeviceTarget target;
            List<EnumeratedDeviceTarget> retval = new List<EnumeratedDeviceTarget>();
            using (var locker = new LockDeviceCommunications(null, "Thread " + Thread.CurrentThread.ManagedThreadId + " Locate ReST:" + RestName))
            {
                try
                {
                    List<string> response;
                    rest = new RestComms(RestName, mLanTimeout, getOpenParameters());

                    rest.OpenPort();

                    if (rest == null)
                    {
                        return retval;
                    }

                    if (rest.CheckComms())
                    {
                        try
                        {
                            SynchronousResponseReader retSyncRdr = rest.RunCommand("version");
                            response = retSyncRdr.TerminalResponse;
                            if (retSyncRdr.Success && response[0].Contains("Firmware Version"))
                            {
                                //Torridon device detected
                                target = new Renmeza.Torridon.Terminal.EnumeratedDeviceTarget();
                                String ipaddr = rest.TargetIp.ToString();
                                target.EthernetPath = ipaddr;
                                target.DevicePath = ipaddr;
                                target.DeviceComms = EnumeratedDeviceTarget.CommsType.Rest;
                                OpenParameters openParameters = getOpenParameters();
                                // Each target gets its own clone, so later changes to one do not
                                // reach the shared parameters.
                                target.openParameters = (openParameters != null) ? openParameters.Clone() : null;
                                retval.Add(target);
                            }
                            else
                            {
                                return retval;
                            }
                        }
                        catch
                        {
                            //No response to version command - carry on
                            return retval;
                        }
                    }
                    else
                    {
                        return retval;
                    }
                }
                catch
                {
                    rest = null;
                }
                finally
                {
                    if (rest != null)
                    {
                        rest.Close();
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Locate a TCP connection on a given name/IP
        /// </summary>
        /// <param name="TcpName"></param>
        /// <returns>Empty list if no Torridon device is found, or a list holding the found target</returns>
        List<EnumeratedDeviceTarget> LocateTcpTargets(String TcpName)
        {
            // Same probe over raw TCP with a tunnel setting of -1; it returns at most one Tcp
            // target.
            TCPComms Tcp = null;
            EnumeratedDeviceTarget target;
            List<EnumeratedDeviceTarget> retval = new List<EnumeratedDeviceTarget>();
            using (var locker = new LockDeviceCommunications(null, "Thread " + Thread.CurrentThread.ManagedThreadId + " Locate TCP:" + TcpName))
            {
                try
                {
                    List<string> response;
                    Tcp = new TCPComms(TcpName, -1, mLanTimeout);													//-1 is no command tunneling

                    Tcp.OpenPort();

                    if (Tcp == null)
                    {
                        return retval;
                    }

                    if (Tcp.CheckComms())
                    {
                        SynchronousResponseReader syncResponse = Tcp.RunCommand("version");
                        response = syncResponse.TerminalResponse;
                        if (syncResponse.Success && response[0].Contains("Firmware Version"))
                        {
                            target = new Renmeza.Torridon.Terminal.EnumeratedDeviceTarget();
                            String ipaddr = Tcp.TargetIp.ToString();
                            target.EthernetPath = ipaddr;
                            target.DevicePath = ipaddr;
                            target.DeviceComms = EnumeratedDeviceTarget.CommsType.Tcp;
                            retval.Add(target);
                        }
                        else
                        {
                            return retval;
                        }
                    }
                    else
                    {
                        return retval;
                    }
                }
                catch
                {
                    Tcp = null;
                }
                finally
                {
                    if (Tcp != null)
                    {
                        Tcp.Close();
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Locate a Telnet connection on a given name/IP
        /// </summary>
        /// <param name="TelnetName"></param>
        /// <returns>Empty list if no Torridon device is found, or a list holding the found target</returns>
        List<EnumeratedDeviceTarget> LocateTelnetTargets(String TelnetName)
        {
            // Same probe over Telnet on port 23. Unlike REST and TCP, a failed OpenPort returns an
            // empty list before CheckComms.
            TelnetComms Telnet = null;
            EnumeratedDeviceTarget target;
            List<EnumeratedDeviceTarget> retval = new List<EnumeratedDeviceTarget>();
            using (var locker = new LockDeviceCommunications(null, "Thread " + Thread.CurrentThread.ManagedThreadId + " Locate Telnet:" + TelnetName))
            {
                try
                {
                    List<string> response;
                    Telnet = new TelnetComms(TelnetName, 23, mLanTimeout);

                    if (Telnet == null)
                    {
                        return retval;
                    }

                    if (!Telnet.OpenPort())
                    {
                        return retval;
                    }

                    if (Telnet.CheckComms())
                    {
                        SynchronousResponseReader syncResponse = Telnet.RunCommand("version");
                        response = syncResponse.TerminalResponse;
                        if (syncResponse.Success && response[0].Contains("Firmware Version"))
                        {
                            target = new Renmeza.Torridon.Terminal.EnumeratedDeviceTarget();
                            String ipaddr = Telnet.TargetIp.ToString();
                            target.EthernetPath = ipaddr;
                            target.DevicePath = ipaddr;
                            target.DeviceComms = EnumeratedDeviceTarget.CommsType.Telnet;
                            retval.Add(target);
                        }
                        else
                        {
                            return retval;
                        }
                    }
                    else
                    {
                        return retval;
                    }
                }
                catch
                {
                    Telnet = null;
                }
                finally
                {
                    if (Telnet != null)
                    {
                        Telnet.Close();
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Find all the sub devices connected to a network array controller
        /// 
        /// This is a once per discovery scan type operation
        /// </summary>
        /// <param name="Controller"></param>
        /// <param name="CloseConnection"></param>
        public List<EnumeratedDeviceTarget> LocateArraySubTargets(AttachedDevice Controller, bool CloseConnection)
        {
            // Holds the controller's communication lock, sends 'conf:list:modules?', and turns
            // each 'port:...' line into an ArrayController target whose Address is the port text;
            // a line '3:Module' gives address '3'. Errors do not stop the listing, and the last
            // one is stored by primary serial number for ErrorForControllerScan.
            List<EnumeratedDeviceTarget> retval = new List<EnumeratedDeviceTarget>();
            String Error = null;

            using (var locker = new LockDeviceCommunications(Controller.IdentityInfo.SerialNumber, "Thread " + Thread.CurrentThread.ManagedThreadId + " Locate Sub Devices"))
            {
                try
                {
                    if (ConnectToDevice(Controller))
                    {
                        SynchronousResponseReader response = Controller.ExecuteTerminalCommand("conf:list:modules?");
                        List<string> Modules = response.TerminalResponse;
                        if (response.Success)
                        {
                            // A first line starting with 'FAIL' rejects the whole reply. Later
                            // 'FAIL' lines only record an error, and the other lines are still
                            // used.
                            if (Modules != null && Modules.Count > 0)
                            {
                                //First line is fail message if it exists
                                if (Modules[0].IndexOf("FAIL") == 0)
                                {
                                    Error = "conf:list:modules? command failed on " + Controller.IdentityInfo.PrimarySerialNumber;
                                }
                                else
                                {
                                    //Device is connected, and there is more than one module                
                                    foreach (string ModuleLine in Modules)
                                    {
                                        if (ModuleLine.IndexOf("FAIL") == 0)
                                        {
                                            //Fail,Msg is the message	Used to identify the faulty module 
                                            Error = "conf:list:modules? contained a failure on " + Controller.IdentityInfo.PrimarySerialNumber;
                                        }
                                        else
                                        {
                                            int x = ModuleLine.IndexOf(':');
                                            if (x != -1)
                                            {
                                                //This is an expected response from the array controller
                                                string Port = ModuleLine.Substring(0, x);

                                                EnumeratedDeviceTarget target = new EnumeratedDeviceTarget();
                                                target.DeviceComms = EnumeratedDeviceTarget.CommsType.ArrayController;
                                                // Modules have no path of their own; they are
                                                // reached through the controller, and their port
                                                // address identifies them.
                                                target.DevicePath = null;
                                                target.Address = Port;

                                                retval.Add(target);
                                            }
                                            else
                                            {
                                                Error = "conf:list:modules? contained an invalid response on " + Controller.IdentityInfo.PrimarySerialNumber;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (response.Error != "Invalid Response")
                        {
                            // A failed reply whose error text is 'Invalid Response' is not
                            // recorded as an error.
                            Error = "No response for conf:list:modules? on " + Controller.IdentityInfo.PrimarySerialNumber;
                        }
                    }
                    else
                    {
                        Error = "Failed to open a " + Controller.DeviceTarget.DeviceComms.ToString() +
                                     " connection to " + Controller.IdentityInfo.PrimarySerialNumber;
                    }
                }
                finally
                {
                    //If keep connection open is enabled then leave array controller connection open
                    if (!mKeepConnectionOpen)
                    {
                        if (CloseConnection)
                            Controller.CloseConnection(); //Controller no longer needed - shut down the host port                                    
                    }

                    if (Error != null)
                    {
                        // Overwrites any older error for the same controller.
                        mArrayControllerScansErrors.AddOrUpdate(Controller.IdentityInfo.PrimarySerialNumber, Error, (key, oldValue) => Error);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Broadcast a UDP discovery request on port 30303 and start listening for responses
        /// </summary>
        /// <returns>True if success, false otherwise</returns>
        public bool BroadcastUdpDiscoveryMessage()
        {
            // get the actual udp ipv4 result
            byte[] sendBytes = Encoding.ASCII.GetBytes("Discovery: Who is out there?");

            // Restarts broadcast discovery. Old listeners are closed; then, for each IPv4 address
            // of this host, a broadcast socket bound to it starts an asynchronous receive and
            // broadcasts the discovery text to port 30303. Returns true even when the host has no
            // IPv4 address, and false only when UDP or broadcast is disabled.
            Trace.TraceInformation("LocateDevices.BroadcastUdpDiscoveryMessage: Starting broadcast discovery");

            //Close the UDP sockets BEFORE working with the list of active devices and waiting for any other threads to stop		
            //(so any pending AsyncCallbacks will complete && no further packets will be processed after we make changes)
            StopBroadcastListeners();

            //Forget any previous UDP clients
            mUdp.UdpClients.Clear();

            if (mUdpEnabled && mUdpBroadcastEnabled)
            {
                string HostName = Dns.GetHostName();
                IPHostEntry Host = Dns.GetHostEntry(HostName);
                Trace.TraceInformation("LocateDevices.BroadcastUdpDiscoveryMessage: HostName=" + HostName);

                //Only one endpoint is needed as the response is always to the broadcast address
                IPEndPoint BroadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 30303);
                mUdp.EP = BroadcastEndPoint;

                foreach (IPAddress Adapter in Host.AddressList)
                {
                    Trace.TraceInformation("LocateDevices.BroadcastUdpDiscoveryMessage: AdaptorFamily=" + Adapter.AddressFamily.ToString());
                    if (Adapter.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        //Bind the IEndPoint to that adaptor (on any port, we'll be listening for the response)
                        Trace.TraceInformation("LocateDevices.BroadcastUdpDiscoveryMessage: IPV4Adaptor=" + Adapter.MapToIPv4().ToString());
                        // Binding to each adapter address makes the broadcast leave through that
                        // adapter; port 0 picks a free port.
                        UdpClient sock = new UdpClient(new IPEndPoint(Adapter, 0));	//Send from any port
                        sock.Client.ReceiveTimeout = (int)mLanTimeout;
                        sock.EnableBroadcast = true;
                        sock.MulticastLoopback = false;

                        // The receive is started before the send, so a fast reply is not missed.
                        // Replies reach UdpPacketRecieved with the socket as their state.
                        mUdp.UdpClients.Add(sock);

                        //We have to send response to port 30303 because we're broadcasting
                        sock.BeginReceive(new AsyncCallback(UdpPacketRecieved), sock);			//Listen for responses data = {IP}
                        sock.Send(sendBytes, sendBytes.Length, BroadcastEndPoint);			    //Send request at 30303
                        Trace.TraceInformation("LocateDevices.BroadcastUdpDiscoveryMessage: Broadcast complete");
                    }
                }
                return true;
            }
            else
            {
                //UDP Mode not enabled
                return false;
            }
        }

        /// <summary>
        /// Find all the child devices where a device is the parent
        /// </summary>
        /// <param name="ParentDevice">The device to search for parents of</param>
        /// <returns></returns>
        public AttachedDevice[] FindChildren(AttachedDevice ParentDevice)
        {
            // Returns a snapshot array, so callers may change the list while iterating over the
            // result.
            List<AttachedDevice> ChildDevices = new List<AttachedDevice>();
            lock (mAttachedDevicesLock)
            {
                foreach (var Device in mAttachedDevices)
                {
                    if (Device.ParentDevice != null && Device.ParentDevice.IdentityInfo == ParentDevice.IdentityInfo)
                    {
                        //Pointer compare of the device IdentityInfo
                        ChildDevices.Add(Device);
                    }
                }
                return ChildDevices.ToArray();
            }
        }

        /// <summary>
        /// Find a device connected to a given target from an attached device 
        /// </summary>
        /// <param name="OriginalDevice"></param>
        /// <returns></returns>
        public AttachedDevice DeviceWithMatchingConnection(AttachedDevice OriginalDevice)
        {
            // Finds the listed device this one should merge into: first one with an equal
            // ConnectionSignature, then one sharing any connection. Array-controller connections
            // match by port and parent serial number and throw when the parent is unknown, and
            // FixtureHub connections are never matched. Returns null when nothing matches.
            AttachedDevice retval = null;

            //Search for any devices that match the original device on the connection signature
            lock (mAttachedDevicesLock)
            {
                foreach (var Device in mAttachedDevices)
                {
                    if (Device.ConnectionSignature == OriginalDevice.ConnectionSignature)
                    {
                        //Something this attached device is already part of - return it
                        return Device;
                    }
                }
            }

            //Search for connections to the original device
            foreach (KeyValuePair<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Target in OriginalDevice.AvailableConnectionTypes)
            {
                if (Target.Key == EnumeratedDeviceTarget.CommsType.ArrayController)
                {
                    //A device connected through an array controller must have its parent defined
                    if (OriginalDevice.ParentDevice == null)
                    {
                        throw new System.Exception(OriginalDevice.IdentityInfo.SerialNumber + " is connected through an Array Controller that cannot be identified");
                    }

                    retval = DeviceWithConnection(OriginalDevice.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController], OriginalDevice.ParentDevice.IdentityInfo.SerialNumber);
                    if (retval != null)
                    {
                        break;
                    }

                }
                else if (Target.Key != EnumeratedDeviceTarget.CommsType.FixtureHub)
                {
                    retval = DeviceWithConnection(Target.Value);

                    if (retval != null)
                    {
                        break;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Find a device that has a connection to the specified EnumeratedDeviceTarget
        /// </summary>
        /// <param name="Connection"></param>
        /// <returns></returns>
        private AttachedDevice DeviceWithConnection(EnumeratedDeviceTarget Connection, String ParentSerialNumber = null)
        {
            // Matches on the field that identifies each transport: USB path, serial port, Ethernet
            // path, or controller port plus parent serial number. The first listed device that
            // matches is returned.
            lock (mAttachedDevicesLock)
            {
                foreach (var Device in mAttachedDevices)
                {
                    //Device has connection of this type
                    if (Device.AvailableConnectionTypes.ContainsKey(Connection.DeviceComms))
                    {
                        EnumeratedDeviceTarget DeviceConn = Device.AvailableConnectionTypes[Connection.DeviceComms];

                        //Locate device by ports
                        switch (Connection.DeviceComms)
                        {
                            case EnumeratedDeviceTarget.CommsType.Usb:
                                if (DeviceConn.UsbPath == Connection.UsbPath)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.Serial:
                                if (DeviceConn.SerialPort == Connection.SerialPort)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.Rest:
                            case EnumeratedDeviceTarget.CommsType.Telnet:
                            case EnumeratedDeviceTarget.CommsType.Tcp:
                                if (DeviceConn.EthernetPath == Connection.EthernetPath)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.ArrayController:
                                // Port addresses repeat across controllers, so a parent serial
                                // number is required to tell them apart.
                                if (ParentSerialNumber == null)
                                {
                                    throw new Exception("The array controller for the device at port " + Connection.Address + " cannot be found");
                                }

                                if (DeviceConn.Address == Connection.Address && Device.ParentDevice.IdentityInfo.SerialNumber == ParentSerialNumber)
                                    return Device;
                                break;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find a device that has a connection of the given type on the given path
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Path"></param>
        /// <returns></returns>
        public AttachedDevice DeviceWithConnection(EnumeratedDeviceTarget.CommsType Type, String Path, String ParentSerialNumber = null)
        {
            // Same matching as the other overload, but the type and path are given directly.
            lock (mAttachedDevicesLock)
            {
                foreach (AttachedDevice Device in mAttachedDevices)
                {
                    //Device has connection of this type
                    if (Device.AvailableConnectionTypes.ContainsKey(Type))
                    {
                        EnumeratedDeviceTarget DeviceConn = Device.AvailableConnectionTypes[Type];

                        //Locate device by ports
                        switch (Type)
                        {
                            case EnumeratedDeviceTarget.CommsType.Usb:
                                if (DeviceConn.UsbPath == Path)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.Serial:
                                if (DeviceConn.SerialPort == Path)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.Rest:
                            case EnumeratedDeviceTarget.CommsType.Telnet:
                            case EnumeratedDeviceTarget.CommsType.Tcp:
                                if (DeviceConn.EthernetPath == Path)
                                    return Device;
                                break;
                            case EnumeratedDeviceTarget.CommsType.ArrayController:
                                if (ParentSerialNumber == null)
                                {
                                    throw new Exception("The array controller for the device at port " + Path + " cannot be found");
                                }

                                if (DeviceConn.Address == Path && Device.ParentDevice.IdentityInfo.SerialNumber == ParentSerialNumber)
                                    return Device;
                                break;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Find a device that has a connection to the specified IP address
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <returns></returns>
        AttachedDevice DeviceWithIpAddress(String IpAddress)
        {
            // Searches every connection of every device in parallel. The break leaves only the
            // inner loop, and if several devices match, whichever one is written last is returned.
            AttachedDevice FoundDevice = null;

            lock (mAttachedDevicesLock)
            {
                Parallel.ForEach(mAttachedDevices, Device =>
                {
                    foreach (KeyValuePair<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connection in Device.AvailableConnectionTypes)
                    {
                        if (Connection.Value.EthernetPath != null)
                        {
                            if (Connection.Value.EthernetPath == IpAddress)
                            {
                                FoundDevice = Device;
                                break;
                            }
                        }
                    }

                });
            }
            return FoundDevice;
        }

        //Handle looking for the matched device in the collection
        public AttachedDevice DeviceWithIdentity(DeviceIdentity Target)
        {
            // Relies on DeviceIdentity.Equals, so the result depends on how that type defines
            // equality.
            lock (mAttachedDevicesLock)
            {
                foreach (AttachedDevice device in mAttachedDevices)
                {
                    if (device.IdentityInfo.Equals(Target))
                    {
                        return device;       //Device matches an existing device - merge them
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find an enclosure parent which matches the child
        /// </summary>
        /// <param name="Child"></param>
        /// <returns></returns>
        public AttachedDevice FindEnclosure(DeviceIdentity Child)
        {
            // The enclosure is the device whose primary serial number equals the child's enclosure
            // serial number.
            lock (mAttachedDevicesLock)
            {
                foreach (var device in mAttachedDevices)
                {
                    if (device.IdentityInfo.PrimarySerialNumber == Child.EnclosureSerialNumber)
                    {
                        return device;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get the global collection index of a device object
        /// </summary>
        /// <param name="Device"></param>
        /// <returns></returns>
        private int DevicePosition(AttachedDevice Device)
        {
            // Matches on SerialNumber rather than the object itself, and returns -1 when the
            // device is absent.
            lock (mAttachedDevicesLock)
            {
                for (int ix = 0; ix < mAttachedDevices.Count; ++ix)
                {
                    if (mAttachedDevices[ix].IdentityInfo.SerialNumber == Device.IdentityInfo.SerialNumber)
                    {
                        return ix;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Attempt to remove a connection from a discovered device
        /// </summary>
        /// <param name="Device">Device to remove a connection from</param>
        /// <param name="Target">EnumeratedDeviceTarget to remove</param>
        /// <returns>True is EnumeratedDeviceTarget removed, false otherwise</returns>
        private bool TryRemoveConnection(AttachedDevice Device, EnumeratedDeviceTarget Target)
        {
            // Removes Target from Device only if the current scan of its transport did not confirm
            // it. With mEthernetScanCounter at 5, a target last detected in scan 4 is removed,
            // while one detected in scan 5 is kept; array-controller connections are always
            // removed. A device left with no connections is removed from the list, along with its
            // children if it is a controller or fixture hub, and its enclosure if it was the last
            // child; otherwise a connections-changed event is raised.
            bool Removed = false;

            ConnectionsChangedEventArgs e = new ConnectionsChangedEventArgs(Device, mCurrentScanId);
            e.ConnectionLost(Target);

            lock (mAttachedDevicesLock)
            {
                EnumeratedDeviceTarget.CommsType CommsType = Target.DeviceComms;
                switch (CommsType)
                {
                    case EnumeratedDeviceTarget.CommsType.Usb:
                        // USB and serial targets follow the same generation rule, and a removed
                        // port is forgotten so it is not reported lost again.
                        if (Target.LastScanDetected < mUsbScanCounter)
                        {
                            lock (mKnownUsbPathsLock)
                            {
                                mKnownUsbPaths.Remove(Target.UsbPath);
                            }
                            Removed = true;
                        }
                        break;
                    case EnumeratedDeviceTarget.CommsType.Serial:
                        if (Target.LastScanDetected < mSerialScanCounter)
                        {
                            lock (mKnownSerialPortsLock)
                            {
                                mKnownSerialPorts.Remove(Target.SerialPort);
                            }
                            Removed = true;
                        }
                        break;

                    case EnumeratedDeviceTarget.CommsType.Rest:
                    case EnumeratedDeviceTarget.CommsType.Telnet:
                    case EnumeratedDeviceTarget.CommsType.Tcp:

                        if (Target.LastScanDetected < mEthernetScanCounter)
                        {
                            Removed = true;
                            try
                            {
                                // An address missing from mKnownIpAddresses makes the indexer
                                // throw, and the connection is then kept.
                                mKnownIpAddresses[Target.EthernetPath].Connected = false;
                            }
                            catch
                            {
                                Removed = false;
                            }
                        }
                        break;
                    case EnumeratedDeviceTarget.CommsType.ArrayController:
                        // Decrements the controller's sub-device count, matching the increment in
                        // DeviceDiscovered.
                        AttachedDevice RemovedChild = Device.ParentDevice;        //The controller this device was connected through
                        int numberSubDevices = RemovedChild.NumberOfSubDevices;
                        RemovedChild.NumberOfSubDevices = numberSubDevices - 1;        //Reduce the number of sub devices the controller reports
                        Removed = true;
                        break;
                }
                if (!Removed)
                {
                    //Nothing was removed so we don't need to do anything else
                    return false;
                }
                else
                {
                    try
                    {
                        // Looks the connection up by type on the device, so the stored target is
                        // removed even when Target is a different object.
                        Device.RemoveFormOfCommunication(Device.AvailableConnectionTypes[Target.DeviceComms]);
                    }
                    catch (Exception)
                    {
                        //Ignorable discrepency
                    }

                    if (Device.AvailableConnectionTypes.Count < 1)
                    {
                        if (Device.IsController || Device.IsFixtureHub)
                        {
                            //Remove any sub-devices if this is a controller
                            foreach (AttachedDevice d in FindChildren(Device))
                            {
                                mAttachedDevices.Remove(d);
                            }
                            Device.NumberOfSubDevices = 0;
                        }

                        //Remove enclosure if this is the last child removed
                        if (Device.IdentityInfo.PartOfMultiDeviceEnclosure)
                        {
                            // A count of 1 means this device is the enclosure's only remaining
                            // child, so the enclosure goes as well.
                            if (FindChildren(Device.ParentDevice).Length == 1)
                            {
                                mAttachedDevices.Remove(Device.ParentDevice);       //Remove enclosure
                            }
                        }

                        //Device has no more connections, remove the device
                        mAttachedDevices.Remove(Device);

                        // Raised with the event args built before the lock, which already record
                        // Target as lost.
                        OnDeviceWasRemoved(Device, e);

                        //Nothing more to do
                        return true;
                    }
                    else
                    {
                        OnDeviceConnectionsChanged(e);
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Remove an EnumeratedDeviceTarget connection from a tracked device and any devices descended from it - and trigger necessary updates
        /// </summary>
        /// <param name="Connection"></param>
        private void DeviceConnectionLost(EnumeratedDeviceTarget Connection, String ParentSerialNumber = null)
        {
            // Removes the lost connection, then tries each remaining connection in reverse order.
            // Each one goes only if it was not confirmed in this scan, so a USB connection seen in
            // the current USB scan survives the loss of a LAN connection.
            if (Connection == null)
            {
                return;
            }

            // Finds the listed device that owns this connection; array-controller connections also
            // need ParentSerialNumber.
            AttachedDevice Found = DeviceWithConnection(Connection, ParentSerialNumber);

            //Try to remove connection from any attached device

            if (TryRemoveConnection(Found, Connection))
            {
                //Remove the remaining connections of the device
                EnumeratedDeviceTarget[] DevicesFromRemovedConnection = Found.AvailableConnectionTypes.Values.ToArray();
                for (int ix = DevicesFromRemovedConnection.Length - 1; ix >= 0; --ix)
                {
                    TryRemoveConnection(Found, DevicesFromRemovedConnection[ix]);
                }
            }
        }

        /// <summary>
        /// Remove a connection from a tracked device and any devices descended from it - and trigger necessary updates
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="PathLost"></param>
        private void DeviceConnectionLost(EnumeratedDeviceTarget.CommsType Type, String PathLost, String ParentSerialNumber = null)
        {
            // Same flow, starting from a type and path. Nothing happens when no listed device owns
            // that path.
            AttachedDevice Found = DeviceWithConnection(Type, PathLost, ParentSerialNumber);
            if (Found == null)
            {
                //All good
                return;
            }

            //Try to remove connection from any attached device

            if (TryRemoveConnection(Found, Found.AvailableConnectionTypes[Type]))
            {
                //Remove the remaining connections of the device
                EnumeratedDeviceTarget[] DevicesFromRemovedConnection = Found.AvailableConnectionTypes.Values.ToArray();
                for (int ix = DevicesFromRemovedConnection.Length - 1; ix >= 0; --ix)
                {
                    TryRemoveConnection(Found, DevicesFromRemovedConnection[ix]);
                }
            }
        }

        /// <summary>
        /// Periodic check for any newly attached and fully discovered devices
        /// </summary>
        public void CheckFoundDevices(Object sender, EventArgs e)
        {
            // Timer callback that merges queued devices. The flag is checked and set under a lock
            // on the timer object, so only one callback drains the queue and any other returns at
            // once. Unidentified devices are identified first and dropped if that fails, and each
            // merged device's child list is merged after it. UpdateScanProgress then checks for
            // completion, and the finally clears the flag even after an exception.
            lock (mCheckFoundDevicesTimer)
            {
                if (mDeviceBeingProcessed)
                {
                    //Another thread is already processing device data - exit early
                    return;
                }

                mDeviceBeingProcessed = true;
            }
            try
            {
                AttachedDevice item;
                while (mFoundDevices.TryDequeue(out item))
                {
                    mDeviceBeingProcessed = true;
                    if (item != null)
                    {
                        //Check that the device has been identified
                        if (item.IdentityInfo == null || !item.IdentityInfo.HasBeenIdentified)
                        {
                            // IdentifyDevice closes the connection afterwards. A device that fails
                            // is not queued again.
                            if (IdentifyDevice(item))
                            {
                                Trace.TraceInformation("LocateDevices.CheckFoundDevices: Post identify complete for device: " + item.IdentityInfo.SerialNumber);
                            }
                            else
                            {
                                Trace.TraceInformation("LocateDevices.CheckFoundDevices: Post identify FAILED for device");
                                continue;
                            }
                        }

                        //Either the device was identified in the past or is now identified
                        DeviceDiscovered(item);
                        if (string.IsNullOrEmpty(item.IdentityInfo.EnclosureSerialNumber))
                        {
                            Trace.TraceInformation("LocateDevices.CheckForFoundDevices: FOUND: " + item.IdentityInfo.SerialNumber);
                        }
                        else
                        {
                            Trace.TraceInformation("LocateDevices.CheckForFoundDevices: FOUND: " + item.IdentityInfo.EnclosureSerialNumber);
                        }

                        //Fully processed the parent device - process any remaining child device entries of the wrapper object
                        List<AttachedDevice> children = item.GetChildDeviceList();
                        // Children carried on the queued device, such as fixture entries, are
                        // merged without an identification step of their own.
                        if (children != null)
                        {
                            foreach (AttachedDevice childDevice in children)
                            {
                                DeviceDiscovered(childDevice);
                                Trace.TraceInformation("LocateDevices.CheckForFoundDevices: FOUND: " + childDevice.IdentityInfo.SerialNumber);
                            }
                        }
                    }
                }

                UpdateScanProgress();
            }
            finally
            {
                mDeviceBeingProcessed = false;
            }
        }

        /// <summary>
        /// Callback to handle UDP broadcast data received
        /// </summary>
        /// <param name="ar"></param>
        public void UdpPacketRecieved(IAsyncResult ar)
        {
            // Callback for each broadcast socket. It starts the next receive before parsing,
            // parses the reply into a device and queues it. Replies are ignored once the ethernet
            // worker has gone or is cancelled. Closed sockets also land here: EndReceive throws
            // ObjectDisposedException, which is logged and ends the chain of receives for that
            // socket.
            mUdpPacketsBeingProcessed++;
            // Nothing in this class sets this back to false after construction. From the first
            // reply on, every scan leaves UDP-capable addresses to the broadcast listener and
            // skips direct UDP queries.
            mUdpBroadcastWorking = true;

            try
            {
                if (mEthernetScanner == null)
                {
                    Trace.TraceInformation("LocateDevices.UdpPacketRecieved: Packet rejected as ethernet scanner has already shutdown");
                    return;
                }

                // A local copy is taken because the completion handler can set mEthernetScanner to
                // null at any time.
                var mEthernetScannerLocal = mEthernetScanner;

                Trace.TraceInformation("LocateDevices.UdpPacketRecieved: Packet received");
                IPEndPoint endpoint = null;
                UdpClient c = (UdpClient)ar.AsyncState;

                if (mEthernetScannerLocal != null && mEthernetScannerLocal.CancellationPending) { return; }

                // endpoint receives the sender's address, which becomes the device's IP address.
                byte[] content = c.EndReceive(ar, ref endpoint);

                if (mEthernetScannerLocal != null && mEthernetScannerLocal.CancellationPending) { return; }

                // Starting the next receive before parsing means a slow parse does not lose the
                // next datagram.
                c.BeginReceive(new AsyncCallback(UdpPacketRecieved), c);        //Request UDP info right away - if the content is processed after a timeout we don't want the UDP windows to timeout
                AttachedDevice d = IdentifyEthernetDevice(content, endpoint.Address.ToString());

                if (mEthernetScannerLocal != null && mEthernetScannerLocal.CancellationPending) { return; }

                if (d != null)
                {
                    mFoundDevices.Enqueue(d);
                }
            }
            catch (System.ObjectDisposedException e)
            {
                Trace.TraceInformation("LocateDevices.UdpPacketRecieved: Exception: " + e.Message);
            }
            catch (System.NullReferenceException e)
            {
                Trace.TraceInformation("LocateDevices.UdpPacketRecieved: Exception: " + e.Message);
            }
            finally
            {
                mUdpPacketsBeingProcessed--;
            }

        }


        /// <summary>
        /// Handler for a newly found device
        /// </summary>
        /// <param name="DeviceAdded">AttachedDevice that was found</param>
        /// <param name="e">List of connections for the device, empty if only identified and not connected</param>
        protected virtual void OnNewDeviceFound(AttachedDevice DeviceAdded, ConnectionsChangedEventArgs e)
        {
            // Each subscriber is invoked separately through BeginInvoke. Handlers therefore run on
            // thread-pool threads, a slow handler does not hold up the others, and their
            // exceptions are not seen here. The device is passed as sender.
            DeviceConnectionChangedHandler handler = NewDeviceWasDiscovered;

            if(handler == null) return; 
            
            var handlerTargets = handler.GetInvocationList();
            for (int i = 0; i < handlerTargets.Count(); i++)
            {
                ((DeviceConnectionChangedHandler)handlerTargets[i]).BeginInvoke(DeviceAdded, e, null, null);
            }
        }

        /// <summary>
        /// Handler for a change on a device (lost or discovered new connection types)
        /// </summary>
        /// <param name="e">List of connections for the device, now excluding the changed connection types</param>
        protected virtual void OnDeviceConnectionsChanged(ConnectionsChangedEventArgs e)
        {
            // Same asynchronous pattern, but the locator is passed as sender and the device
            // travels in e.
            DeviceConnectionChangedHandler handler = DeviceConnectionsWereChanged;

            if (handler == null) return;

            var handlerTargets = handler.GetInvocationList();
            for (int i = 0; i < handlerTargets.Count(); i++)
            {
                ((DeviceConnectionChangedHandler)handlerTargets[i]).BeginInvoke(this, e, null, null);
            }
        }

        /// <summary>
        /// Handler for a device that has been removed
        /// </summary>
        /// <param name="DeviceLost">AttachedDevice that has gone offline</param>
        /// <param name="e">List of connections for the device (empty if device is lost)</param>
        protected virtual void OnDeviceWasRemoved(AttachedDevice DeviceLost, ConnectionsChangedEventArgs e)
        {
            // Same asynchronous pattern, with the removed device as sender.
            DeviceConnectionChangedHandler handler = DeviceWasRemoved;

            if (handler == null) return;

            var handlerTargets = handler.GetInvocationList();
            for (int i = 0; i < handlerTargets.Count(); i++)
            {
                ((DeviceConnectionChangedHandler)handlerTargets[i]).BeginInvoke(DeviceLost, e, null, null);
            }
        }

        /// <summary>
        /// Handler for a completed array controller scan
        /// </summary>
        /// <param name="ArrayController">AttachedDevice that has been scanned</param>
        /// <param name="e"></param>
        protected virtual void OnControllerScanComplete(AttachedDevice ArrayController, EventArgs e)
        {
            // Same asynchronous pattern, with the scanned controller as sender.
            EventHandler handler = ControllerScanComplete;

            if (handler == null) return;

            var handlerTargets = handler.GetInvocationList();
            for (int i = 0; i < handlerTargets.Count(); i++)
            {
                ((EventHandler)handlerTargets[i]).BeginInvoke(ArrayController, e, null, null);
            }
        }

        /// <summary>
        /// Handler for a scan completed
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnScanComplete(EventArgs e)
        {
            // The foreach over the invocation list does the same job as the indexed loops above.
            EventHandler handler = ScanComplete;

            if (handler == null) return;

            foreach (EventHandler Target in handler.GetInvocationList())
                Target.BeginInvoke(this, e, null, null);
        }

        /// <summary>
        /// Returns a list of failed device targets that were identified. Resets when a new scan is started.
        /// </summary>
        public List<EnumeratedDeviceTarget> FailedDevicetargets
        {
            get
            {
                // Returns a copy made under the lock, so callers can enumerate it while scans add
                // failures.
                lock(mFailedTargetsLock)
                {
                    List<EnumeratedDeviceTarget> failedTargets = new List<EnumeratedDeviceTarget>();
                    if (mFailedTargets != null)
                    {
                        foreach (EnumeratedDeviceTarget device in mFailedTargets)
                        {
                            failedTargets.Add(device);
                        }
                    }
                    return failedTargets;
                }
            }
        }

        /// <summary>
        /// Set the connection preference order for concurrent devices
        /// </summary>
        public EnumeratedDeviceTarget.CommsType[] ConnectionPreferenceOrder
        {
            // Write-only. A new order affects scans started and devices sorted after the change,
            // and null restores the default of all transports.
            set { mConnectionPreferenceOrder = value; }
        }

        /// <summary>
        /// Return an array of attached devices that have been found
        /// </summary>
        public AttachedDevice[] AttachedDevices
        {
            get
            {
                // Copies the list into a new array on each read, so changes to the array do not
                // reach the locator.
                AttachedDevice[] retval = new AttachedDevice[mAttachedDevices.Count];
                mAttachedDevices.CopyTo(retval);
                return retval;
            }
        }

        /// <summary>
        /// Get a count of the locked USB devices found
        /// </summary>
        public int LockedUsbDevices
        {
            // Counts the paths the last USB enumeration reported as locked.
            get { return mLockedUsbDevices.Count; }
        }

        /// <summary>
        /// Get a count of the locked serial devices found
        /// </summary>
        public int LockedSerialDevices
        {
            get { return mLockedSerialDevices.Count; }
        }

        /// <summary>
        /// Forces the identification of modules - default behaviour is to only identify a unit once.
        /// </summary>
        public bool ForceIdentification
        {
            // Write-only; DeviceDiscovered reads it.
            set { mForceIdentification = value; }
        }

        /// <summary>
        /// Returns weather streaming mode is supported
        /// </summary>
        public bool SupportsStreaming
        {
            get { return mSupportsStreamMode; }
        }

        /// <summary>
        /// Sets if legacy devices are locked in boot mode
        /// </summary>
        public bool LockLegacyBootDevices
        {
            // Read by IdentifyUSBDevice when a device is found in UsbBoot4550 mode.
            get { return mLockInBoot; }
            set { mLockInBoot = value; }
        }

        /// <summary>
        /// Determines if a connection to devices should be closed after identification
        /// </summary>
        public bool KeepConnectionOpen
        {
            // Read by every identification routine and by LocateArraySubTargets.
            get { return mKeepConnectionOpen; }
            set { mKeepConnectionOpen = value; }
        }

        /// <summary>
        /// Property to set the time to wait for USB devices to negotiate a connection. 0 == Infinite
        /// </summary>
        public uint UsbTimeout
        {
            // Changes apply to devices created afterwards; existing devices keep the values copied
            // when they were made.
            get { return mUsbTimeout; }
            set { mUsbTimeout = value; }
        }

        /// <summary>
        /// Property to set the time to wait for Serial devices to negotiate a connection. 0 == Infinite
        /// </summary>
        public uint SerialTimeout
        {
            get { return mSerialTimeout; }
            set { mSerialTimeout = value; }
        }

        /// <summary>
        /// Property to set the time to wait for Local Area Network devices to negotiate a connection. 0 == Infinite
        /// </summary>
        public uint LanTimeout
        {
            get { return mLanTimeout; }
            set { mLanTimeout = value; }
        }

        /// <summary>
        /// Property to control UDP operation during discovery
        /// </summary>
        public bool UdpEnabled
        {
            // Turning UDP off disables both the broadcast and the direct UDP queries. Broadcast
            // also needs UdpBroadcastEnabled.
            get { return mUdpEnabled; }
            set { mUdpEnabled = value; }
        }

        /// <summary>
        /// Property to control UDP broadcast operation during discovery - if broadcast is not used each IP is queried directly
        /// </summary>
        public bool UdpBroadcastEnabled
        {
            // With broadcast off but UDP on, LocateEthernetDevice queries each address directly
            // over UDP.
            get { return mUdpBroadcastEnabled; }
            set { mUdpBroadcastEnabled = value; }
        }

        /// <summary>
        /// Returns true if a UDP packet recieve callback is running
        /// </summary>
        public bool UdpPacketBeingProcessed { get { return mUdpPacketsBeingProcessed > 0; } }

        /// <summary>
        /// One-shot: returns true once after a scan has fully drained, meaning no USB, serial or
        /// LAN worker, no UDP callback or queue processing, and an empty queue. It clears
        /// mScanInProgress, so later reads return false until another scan starts; array controller
        /// scans are not part of the test.
        /// </summary>
        public bool ScanJustCompleted
        {
            get
            {
                if (mScanInProgress == true && mUsbScanner == null && mSerialScanner == null && mEthernetScanner == null && mUdpPacketsBeingProcessed < 1 && !mDeviceBeingProcessed && mFoundDevices.Count == 0)
                {
                    mScanInProgress = false;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the status of the device scanner.
        /// </summary>
        public String ScanStatus
        {
            // Names the running workers joined by '/', in the order USB, SERIAL, LAN, ARRAY. With
            // USB and LAN running the result is 'USB/LAN', and an empty string means no worker is
            // running.
            get
            {
                String Status = "";
                if (mUsbScanner != null) { Status += "USB"; }

                if (mSerialScanner != null)
                {
                    if (Status.Length > 0)
                    {
                        Status += "/";
                    }
                    Status += "SERIAL";
                }

                if (mEthernetScanner != null)
                {
                    if (Status.Length > 0)
                    {
                        Status += "/";
                    }
                    Status += "LAN";
                }

                if (mArrayControllerScanners.Count > 0)
                {
                    if (Status.Length > 0)
                    {
                        Status += "/";
                    }
                    Status += "ARRAY";
                }

                return Status;
            }
        }

        /// <summary>
        /// the results generated by the last manual search
        /// </summary>
        public Dictionary<string, bool> EthernetSearchResults
        {
            // Read once: returns the latest snapshot and clears it, so a second read returns null
            // until another ethernet scan finishes.
            get
            {
                var searchResults = mEthernetSearchResults;
                mEthernetSearchResults = null;
                return searchResults;
            }
        }
    }
}
