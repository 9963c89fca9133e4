/*
 * Models one module reachable from the host over USB, serial, Ethernet (REST, raw TCP or Telnet),
 * through a parent array controller, or as a fixture behind a fixture hub. Known routes are kept
 * in a map keyed by transport kind, and selecting one sets DeviceTarget. ConnectionType and
 * EthernetConnectionType are derived from that target each time they are read, and OpenConnection
 * then builds and probes the matching comms object. Text and binary commands go through the open
 * ITerminalComms, while direct and boot-mode USB use a raw WinUsbDevice instead. The first TIMEOUT
 * reply after each OpenConnection call raises DeviceTimeout asynchronously, and device equality is
 * decided by identity data rather than by reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Renmeza.Torridon.MiscQfw;
using Renmeza.Torridon.QfwInterfaces;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    ///     Represents a Renmeza module on the host PC
    /// </summary>
    public class AttachedDevice
    {
        /// <summary>
        ///     Events
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised through OnDeviceTimeout on a thread-pool thread, at most once until
        /// mTimeoutMessageSent is cleared again by OpenConnection or the TimeoutHasBeenFlagged
        /// setter.
        /// </summary>
        public event EventHandler DeviceTimeout;

        //Constants
        private const int HWND_BROADCAST = 0xffff;

        //Member variables
        private volatile ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> mAvailableConnections;
        /// <summary>
        /// Identity read from the module; equality, ToString, DeviceMode and the fixture helpers
        /// all read it, and HasCompleteInformation, HasFixture and createFixtureDevice expect it to
        /// be set.
        /// </summary>
        private DeviceIdentity mIdentity;
        /// <summary>
        /// The currently selected route. ConnectionType and EthernetConnectionType are computed
        /// from its DeviceComms on every read, so changing it changes how OpenConnection,
        /// CloseConnection and the command methods behave.
        /// </summary>
        private EnumeratedDeviceTarget mTargetInfo;
        private ConnectionIdentity mConnectionIdentity;
        /// <summary>
        /// Command channel used by every transport except DirectWinUsb and the two USB boot modes,
        /// which use mUsbComms; OpenConnection clears both and then sets at most one of the two.
        /// </summary>
        private ITerminalComms mTerminalComms;
        private WinUsbDevice mUsbComms;
        /// <summary>
        /// Set by the caller through UsbConnectionType rather than derived from the target. With a
        /// USB target it chooses between the raw WinUsbDevice path and the terminal-over-USB path,
        /// and None makes OpenConnection fail.
        /// </summary>
        private Usb_ConnectionType mUsbConnectionType;
        /// <summary>
        /// For array-controller sub-devices, the controller whose terminal channel carries this
        /// device's traffic; for fixtures, the hub that created it.
        /// </summary>
        private AttachedDevice mParentDevice;

        private List<string> mIdentificationErrors;
        /// <summary>
        /// Last Ethernet path recorded by AddFormOfCommunication; IpAddress only exposes it while a
        /// TCP, REST or Telnet route is still listed.
        /// </summary>
        private string mIpAddress;
        /// <summary>
        /// Guards the check-then-write sequences in AddFormOfCommunication and
        /// RemoveFormOfCommunication so that each runs as one step, even though the map itself is
        /// concurrent.
        /// </summary>
        private object mAvailableConnectionsLock;
        /// <summary>
        /// Held by CloseConnection; protected so derived classes can share the same lock.
        /// </summary>
        protected object mConnectionLock;
        /// <summary>
        /// Set only after a transport opens and passes its comms check; CheckComms returns false at
        /// once while it is clear.
        /// </summary>
        private bool mConnectionOpen;
        private bool mIsController;
        private bool mIsFixtureHub;
        protected bool mIsEnclosure;
        private bool mHasScannedForSubDevices;

        /// <summary>
        /// createFixtureDevice sets this to 1 on the hub when it builds the fixture child.
        /// </summary>
        private int mNumberOfSubDevices;

        //Update available
        private bool mUpdateAvailable;

        //Multiboot
        private bool mIsMultiMode;
        /// <summary>
        /// In multi-mode, this flag or the identity's BootLoaderWasRequested makes DeviceMode
        /// report bootloader mode on TCP links and on non-boot USB links.
        /// </summary>
        private bool mMultiModeBootLoadRequested;
        /// <summary>
        /// Copied into UsbComms.SupportsStream when a terminal-over-USB channel is built, so
        /// EnableStreamingMode must be called before OpenConnection or ConnectionExists for it to
        /// take effect.
        /// </summary>
        private bool mSupportsStreamMode;
        /// <summary>
        /// One-shot latch, so that a run of timeouts raises DeviceTimeout only once; OpenConnection
        /// clears it.
        /// </summary>
        private bool mTimeoutMessageSent;

        /// <summary>
        /// Per-transport timeouts passed into comms objects when they are constructed; the setters
        /// also push a new value into an already open channel of the matching kind.
        /// </summary>
        private uint mUsbTimeout;
        private uint mSerialTimeout;
        private uint mLanTimeout;


        /// <summary>
        ///     Constructors
        /// </summary>
        public AttachedDevice()
        {
            //Init the member variables
            Initialise();
        }


        /// <summary>
        /// Only passed on to RestComms; it is null when another constructor was used.
        /// </summary>
        private OpenParameters openParameters;

        public AttachedDevice(OpenParameters openParameters)
        {
            // Stored before Initialise, which does not touch openParameters, so the value survives
            // initialisation.
            this.openParameters = openParameters;
            Initialise();
        }

        /// <summary>
        ///     Constructor 3
        /// </summary>
        public AttachedDevice(EnumeratedDeviceTarget enumeratedDeviceTarget)
        {
            //Initailise varaibles
            Initialise();
            //Set it to the desired device
            DeviceTarget = enumeratedDeviceTarget;
        } //AttachedDevice

        /// <summary>
        ///     Private method for common constuctor functionality
        /// </summary>
        private void Initialise()
        {
            //Setup member variables
            mIdentity = null;
            mTerminalComms = null;
            // Each device gets its own ConnectionIdentity, and ConnectionSignature exposes it for
            // the NO_SERIAL comparison in operator ==.
            mConnectionIdentity = new ConnectionIdentity();


            mUsbComms = null;
            mConnectionOpen = false;
            mUsbConnectionType = Usb_ConnectionType.None;

            mIpAddress = null;
            mIdentificationErrors = new List<string>();
            mTargetInfo = null;

            mAvailableConnectionsLock = new object();
            mConnectionLock = new object();


            mIsController = false;
            IsFixtureHub = false;

            mIsEnclosure = false;
            mNumberOfSubDevices = 0;
            mHasScannedForSubDevices = false;

            mParentDevice = null;

            mUpdateAvailable = false;

            mIsMultiMode = false;
            mMultiModeBootLoadRequested = false;
            mSupportsStreamMode = false;

            // Starts empty, so IpAddress returns null and ChangeConnectionType and
            // OpenConnectionType fail until AddFormOfCommunication registers a route.
            mAvailableConnections = new ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();
            mTimeoutMessageSent = false;
        }

        /// <summary>
        ///     Method that opens the best connection to the device on this host PC
        /// </summary>
        public bool OpenConnection()
        {
            // Cleared before the early return, so even a call on an already open link re-arms the
            // one-shot DeviceTimeout notification.
            mTimeoutMessageSent = false;

            //Check if already connected, if so do nothing
            if (mConnectionOpen) return true;

            //Close out some comms
            if (mTerminalComms != null) //Tidy up the old, if its not used
            {
                // Any leftover channel is closed and dropped before a new one is built, so an
                // earlier channel cannot be reused by accident.
                mTerminalComms.Close();
                mTerminalComms = null;
            }

            if (mUsbComms != null)
            {
                mUsbComms.Close();
                mUsbComms = null;
            }

            // No target, or a transport kind that ConnectionType does not map, gives None, and
            // nothing is attempted.
            if (ConnectionType == Device_ConnectionType.None)
                return false;

            // Exceptions from the constructors, OpenPort or CheckComms are swallowed and reported
            // as false.
            try
            {
                WinUsbDevice UsbDevice;
                switch (ConnectionType)
                {
                    case Device_ConnectionType.Usb:
                        //Check we have a USB connection type (RestAPI or terminal)

                        if (mUsbConnectionType == Usb_ConnectionType.None)
                            return false;

                        switch (mUsbConnectionType)
                        {
                            // Direct and boot-mode USB use the raw WinUsbDevice without a terminal
                            // probe; a successful Open alone marks the link as open.
                            case Usb_ConnectionType.DirectWinUsb:
                            case Usb_ConnectionType.UsbBoot4550:
                            case Usb_ConnectionType.UsbBoot87J50:
                                UsbDevice = new WinUsbDevice(DeviceTarget.DevicePath);
                                if (UsbDevice.Open())
                                {
                                    mUsbComms = UsbDevice;
                                    mConnectionOpen = true;
                                }
                                else
                                    return false;

                                break;
                            // Terminal over USB wraps the raw device in UsbComms, and the channel
                            // is kept only when both OpenPort and a CheckComms round trip succeed;
                            // a failed check closes it again.
                            case Usb_ConnectionType.TerminalWinUsb:
                                UsbDevice = new WinUsbDevice(DeviceTarget.DevicePath);
                                UsbComms UsbTerminalComms = new UsbComms(UsbDevice, mUsbTimeout);
                                UsbTerminalComms.SupportsStream = mSupportsStreamMode;

                                //Open it and check the comms
                                if (UsbTerminalComms.OpenPort() == true)
                                {
                                    if (UsbTerminalComms.CheckComms())
                                    {
                                        mConnectionOpen = true;

                                        mTerminalComms = UsbTerminalComms;
                                        // mUsbComms stays null on this path; the UsbComms property
                                        // reaches the raw device through the terminal channel
                                        // instead.
                                        mUsbComms = null;
                                    }
                                    else
                                    {
                                        UsbTerminalComms.Close();
                                        return false;
                                    }
                                }
                                else
                                    return false;

                                break;
                        }

                        break;
                    case Device_ConnectionType.Serial:
                        // Serial follows the same open-then-probe pattern, built with the serial
                        // timeout and the target's device path.
                        UsartComms SerialTerminalComms = new UsartComms(DeviceTarget.DevicePath, false, mSerialTimeout);
                        if (SerialTerminalComms.OpenPort() == true)
                        {
                            if (SerialTerminalComms.CheckComms())
                            {
                                mTerminalComms = SerialTerminalComms;
                                mConnectionOpen = true;
                            }
                            else
                            {
                                SerialTerminalComms.Close();
                                return false;
                            }
                        }
                        else
                            return false;

                        break;
                    case Device_ConnectionType.Ethernet:
                        if (EthernetConnectionType == Ethernet_ConnectionType.None)
                            return false;
                        ITerminalComms EthTerminalComms;

                        // If the target's TCP port string does not parse, the sentinel -1 is
                        // passed to TCPComms as it is; Telnet instead falls back to 23, the
                        // standard Telnet port.
                        int TcpPort = -1;

                        switch (EthernetConnectionType)
                        {
                            case Ethernet_ConnectionType.Rest:
                                // REST comms are built inside OpenRestComms under the
                                // device-communications lock keyed by this device's serial number,
                                // and the LAN timeout is assigned again after construction.
                                EthTerminalComms = OpenRestComms();
                                EthTerminalComms.Timeout = mLanTimeout;
                                break;
                            case Ethernet_ConnectionType.Tcp:
                                if (!Int32.TryParse(DeviceTarget.TcpPort, out TcpPort))
                                    TcpPort = -1;
                                EthTerminalComms = new TCPComms(DeviceTarget.DevicePath, TcpPort, mLanTimeout);
                                break;
                            case Ethernet_ConnectionType.Telnet:
                                if (!Int32.TryParse(DeviceTarget.TelnetPort, out TcpPort))
                                    TcpPort = 23;
                                EthTerminalComms = new TelnetComms(DeviceTarget.DevicePath, TcpPort, mLanTimeout);
                                break;
                            default:
                                return false;
                        }

                        //Open it and check the comms
                        if (EthTerminalComms.OpenPort() == true)
                        {
                            if (EthTerminalComms.CheckComms())
                            {
                                mTerminalComms = EthTerminalComms;
                                mConnectionOpen = true;
                            }
                            else
                            {
                                EthTerminalComms.Close();
                                return false;
                            }
                        }
                        else
                            return false;

                        break;
                    case Device_ConnectionType.ArrayController:
                           // A sub-device has no transport of its own and tunnels through the
                           // parent controller's terminal channel using the target's Address. With
                           // no parent set, the dereference throws and the catch returns false.
                           EthTerminalComms = new IntermediaryArrayComms(mParentDevice.mTerminalComms, mTargetInfo.Address);

                        if (EthTerminalComms.OpenPort() == true)
                        {
                            if (EthTerminalComms.CheckComms())
                            {
                                mTerminalComms = EthTerminalComms;
                                mConnectionOpen = true;
                            }
                            else
                            {
                                EthTerminalComms.Close();
                                return false;
                            }
                        }
                        else
                            return false;

                        break;
                }
            }
            catch
            {
                return false;
            }


            // Reached after a successful open, and also for ConnectionType values that have no
            // case above, such as FixtureHub, in which case mConnectionOpen is left unchanged.
            return true;
        }

        /// <summary>
        /// Builds, but does not open, a REST channel to the given target or, when none is given, to
        /// the current DeviceTarget.
        /// </summary>
        private ITerminalComms OpenRestComms(EnumeratedDeviceTarget Target = null)
        {
      

                // The lock object is created from IdentityInfo.SerialNumber, so an identity must
                // be set before a REST route can be built; the using block disposes the lock as
                // soon as the channel object is returned.
                using (LocateDevices.LockDeviceCommunications lockMe = new LocateDevices.LockDeviceCommunications(this.IdentityInfo.SerialNumber, "Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " Locate Sub Devices"))
                {
                var Comms = new RestComms((Target ?? DeviceTarget).DevicePath, mLanTimeout, openParameters);
                return Comms;
            } 


        }
        //OpenConnection

        /// <summary>
        ///     Closes any existing connection to the Module
        /// </summary>
        public bool CloseConnection()
        {
            // Serialised on mConnectionLock, it closes whichever of the two channels
            // OpenConnection would have used for the current target.
            lock (mConnectionLock)
            {
                // Raw USB path, mirroring the split in OpenConnection where TerminalWinUsb is the
                // only USB type that uses the terminal channel.
                if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb)
                {
                    if (mUsbComms == null)
                        return true;

                    //Check its not in usb boot mode
                    if (mUsbConnectionType == Usb_ConnectionType.DirectWinUsb)
                        mUsbComms.TorridonBin_UnlockUsbMode();

                    // mUsbComms is closed but not cleared here; OpenConnection clears it before
                    // reopening.
                    mUsbComms.Close();
                    mConnectionOpen = false;
                }
                else
                {
                    //Close the comms
                    if (mTerminalComms != null)
                    {
                        // mTerminalComms is likewise kept after Close, and the method returns true
                        // whether or not anything was open.
                        mTerminalComms.Close();
                        mConnectionOpen = false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Affects only channels built afterwards, because the flag is read when UsbComms is
        /// constructed in OpenConnection and ConnectionExists.
        /// </summary>
        public void EnableStreamingMode()
        {
            mSupportsStreamMode = true;
        }

        /// <summary>
        ///     Grabs a text decription of the object for the UI and consle
        /// </summary>
        public override string ToString()
        {
            //Return the part number is we have it
            if (IdentityInfo != null)
            {
                // "Unknown!" means an identity exists without a part number, while "Unknown" means
                // there is no identity at all.
                if (IdentityInfo.PartNumber != null)
                    return IdentityInfo.PartNumber;

                return "Unknown!";
            }

            return "Unknown";
        } //ToString

        /// <summary>
        /// Turns ExecuteTerminalCommand into a bool plus the reply lines; Response is null whenever
        /// the command fails.
        /// </summary>
        public bool ExecuteTerminalCommand_Simple(string Command, out List<string> Response)
        {
            SynchronousResponseReader Result = ExecuteTerminalCommand(Command);

            Response = null;
            if (Result.Success)
            {
                Response = Result.TerminalResponse;
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Method to blindstorm a command to the module and retrieve its response
        /// </summary>
        public SynchronousResponseReader ExecuteTerminalCommand(string Command)
        {
            // The null check and the 64-character cap throw, unlike the connection checks below,
            // which return a reader carrying an error.
            if (Command == null || Command.Length > 64)
                throw new Exception("Command parameter is null or too long");


            // Raw USB links cannot carry text commands, so a reader carrying an error is returned
            // instead of throwing.
            if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb)
            {
                SynchronousResponseReader Response = new SynchronousResponseReader(Command, ReaderType.String, ReaderParseMode.String);

                Response.Error = "The connection is not a terminal connection";
                return Response;
            }

            if (mTerminalComms == null || mTerminalComms.IsPortOpen == false)
            {
                SynchronousResponseReader Response = new SynchronousResponseReader(Command, ReaderType.String, ReaderParseMode.String);

                Response.Error = "Connection to device is not open";
                return Response;
            }


            // RunCommand waits for the reply; a reply whose Error is exactly TIMEOUT triggers the
            // one-shot DeviceTimeout notification.
            SynchronousResponseReader Resp = mTerminalComms.RunCommand(Command);

            if (Resp.Success == false && Resp.Error == "TIMEOUT" && mTimeoutMessageSent == false)
            {
                mTimeoutMessageSent = true;
                OnDeviceTimeout(EventArgs.Empty);
            }

            return Resp;
        } //ExecuteTerminalCommand

        /// <summary>
        ///     Method to blindstorm a command to the module and retrieve its response
        /// </summary>
        public AsyncResponseReader BeginTerminalCommand(string Command)
        {
            AsyncResponseReader Result = null;


            if (Command == null || Command.Length > 64)
                throw new Exception("Command parameter is null or too long");

            // Unlike ExecuteTerminalCommand, every failed precondition here throws. The not-open
            // case carries an inner exception whose message is DISCONNECTED, so callers can tell
            // it apart from the other failures.
            if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb)
            {
                throw new Exception("Module connection type does not support Terminal commands");
            }

            if (mTerminalComms == null || mTerminalComms.IsPortOpen == false)
            {
                throw new Exception("Connection to device is not open", new Exception("DISCONNECTED"));
            }


            Result = mTerminalComms.BeginTerminalCommand(Command, ReaderType.String, ReaderParseMode.String);

            // Checks the reader once straight away, in case the timeout is already known.
            if (Result.Success == false && Result.Error == "TIMEOUT" && mTimeoutMessageSent == false)
            {
                mTimeoutMessageSent = true;
                OnDeviceTimeout(EventArgs.Empty);
            }

            // A thread-pool item then polls the reader without sleeping until its status becomes
            // Success or Error, raising the timeout notification if a TIMEOUT error appears while
            // the latch is clear. The caller gets the reader back at once.
            ThreadPool.QueueUserWorkItem(Context =>
            {
                {
                    do
                    {
                        if (Result == null)
                            break;
                        if (Result.Success == false && Result.Error == "TIMEOUT" && mTimeoutMessageSent == false)
                        {
                            mTimeoutMessageSent = true;
                            OnDeviceTimeout(EventArgs.Empty);
                        }
                    } while (Result.GetAsyncReaderStatus() != ReaderStatus.Success && Result.GetAsyncReaderStatus() != ReaderStatus.Error);
                }
            }
                                );


            return Result;
        } //BeginTerminalCommand

        /// <summary>
        ///     Method to blindstorm a command to the module and retrieve its response
        /// </summary>
        public AsyncResponseReader BeginTerminalCommand_Binary(string Command)
        {
            AsyncResponseReader Result = null;

            // Every failure, including the argument and connection checks, is caught and turned
            // into a null reader, so callers must test for null.
            try
            {
                if (Command == null || Command.Length > 64)
                    throw new Exception("Command parameter is null or too long");

                if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb)
                {
                    if (ConnectionType == Device_ConnectionType.Ethernet && EthernetConnectionType != Ethernet_ConnectionType.Tcp && ConnectionType != Device_ConnectionType.ArrayController)
                        throw new Exception("This command required a direct USB/TCP connection to the module");
                }


                if (mTerminalComms != null && mTerminalComms.IsPortOpen == true)
                {
                    // Requests a Binary reader that still uses String parse mode; the TIMEOUT
                    // check below runs once only, with no background polling.
                    Result = mTerminalComms.BeginTerminalCommand(Command, ReaderType.Binary, ReaderParseMode.String);
                }
                else
                    throw new Exception("Connection to device is not open");

                if (Result.Success == false && Result.Error == "TIMEOUT" && mTimeoutMessageSent == false)
                {
                    mTimeoutMessageSent = true;
                    OnDeviceTimeout(EventArgs.Empty);
                }
            }
            catch
            {
                Result = null;
            }

            return Result;
        } //BeginTerminalCommand_Binary

        /// <summary>
        ///     Method to blindstorm a command to the module and retrieve its response
        /// </summary>
        public AsyncResponseReader BeginCommand_Binary(string Command)
        {
            AsyncResponseReader Result = null;

            try
            {
                if (Command == null || Command.Length > 64)
                    throw new Exception("Command parameter is null or too long");

                if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb)
                {
                    if (ConnectionType != Device_ConnectionType.ArrayController)
                        throw new Exception("This command required a direct USB/TCP connection to the module");
                }


                if (mTerminalComms != null && mTerminalComms.IsPortOpen == true)
                {
                    // Same pattern as BeginTerminalCommand_Binary, but asks for a BinaryCommand
                    // reader; any exception again yields null.
                    Result = mTerminalComms.BeginTerminalCommand(Command, ReaderType.BinaryCommand, ReaderParseMode.String);
                }
                else
                    throw new Exception("Connection to device is not open");

                if (Result.Success == false && Result.Error == "TIMEOUT" && mTimeoutMessageSent == false)
                {
                    mTimeoutMessageSent = true;
                    OnDeviceTimeout(EventArgs.Empty);
                }
            }
            catch
            {
                Result = null;
            }

            return Result;
        } //BeginCommand_Binary
        /// <summary>
        ///     Turns for for binary mode
        /// </summary>
        public bool ExecuteTerminalCommand_Binary(string Command, out byte[] Response, WinUsbDevice.ProgressCallBack ProgUpdate)
        {
            Response = null;
            // Returns false for raw USB links and whenever the terminal channel is not a UsbComms,
            // and the cast below relies on that second test.
            if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType != Usb_ConnectionType.TerminalWinUsb && ConnectionType != Device_ConnectionType.ArrayController || !(mTerminalComms is UsbComms))
                return false;

            // The stored USB timeout is passed as an int, and ProgUpdate is handed through to the
            // binary transfer unchanged.
            return ((UsbComms)mTerminalComms).RunCommand_Binary(Command, (int)mUsbTimeout, out Response, ProgUpdate);
        } //ExecuteTerminalCommand_Binary



        /// <summary>
        ///     Method to check if the connection to the module is still valid
        /// </summary>
        public bool CheckComms()
        {
            // Checks the cached open flag first, so a device marked closed is never probed.
            if (ConnectionOpen == false)
                return false;

            //Windows CM mode?
            if (ConnectionType == Device_ConnectionType.Usb && mUsbConnectionType == Usb_ConnectionType.DirectWinUsb)
            {
                string parts;

                // DirectWinUsb links are checked with the identify call; its parts output is
                // discarded and only success counts.
                if (mUsbComms.TorridonBin_Identify(out parts)) return true;

                return false;
            }

            // The other open links ask the terminal channel for a round-trip check.
            return mTerminalComms.CheckComms();
        } //CheckComms

        /// <summary>
        /// Registers or replaces the route for the connection's transport kind and then makes it
        /// the current target, so the most recently added route is the one OpenConnection uses.
        /// </summary>
        public void AddFormOfCommunication(EnumeratedDeviceTarget Connection)
        {
            lock (mAvailableConnectionsLock)
            {
                // One route per kind: a second USB target, for example, overwrites the first.
                if (!mAvailableConnections.ContainsKey(Connection.DeviceComms))
                    mAvailableConnections.TryAdd(Connection.DeviceComms, Connection);
                else
                    mAvailableConnections[Connection.DeviceComms] = Connection;
            }

            // Ethernet-style routes also record their EthernetPath as the device's IP address; a
            // later serial or USB route leaves that address unchanged.
            if (Connection.DeviceComms == EnumeratedDeviceTarget.CommsType.Tcp ||
                Connection.DeviceComms == EnumeratedDeviceTarget.CommsType.Rest ||
                Connection.DeviceComms == EnumeratedDeviceTarget.CommsType.Telnet)
                mIpAddress = Connection.EthernetPath;

            DeviceTarget = Connection;
        } //AddFormOfCommunication

        /// <summary>
        /// Drops the stored route of that kind whatever its path, and closes the connection if the
        /// current target uses the same kind; DeviceTarget itself is not changed.
        /// </summary>
        public void RemoveFormOfCommunication(EnumeratedDeviceTarget Connection)
        {
            lock (mAvailableConnectionsLock)
            {
                if (mAvailableConnections.ContainsKey(Connection.DeviceComms))
                {
                    EnumeratedDeviceTarget RemovedConnection;
                    mAvailableConnections.TryRemove(Connection.DeviceComms, out RemovedConnection);

                }
            }

            // DeviceTarget must be set at this point, because its DeviceComms is read without a
            // null check.
            if (DeviceTarget.DeviceComms == Connection.DeviceComms)
                CloseConnection();
        }


        /// <summary>
        /// Switches the current target to the stored route of the given kind and tests it by
        /// opening and then closing it. The result says whether the open worked, and the device is
        /// left closed either way.
        /// </summary>
        public bool ChangeConnectionType(EnumeratedDeviceTarget.CommsType ConnectionType)
        {
            bool Success = true;

            //Close any existing connection
            this.CloseConnection();

            //Pick the right connection
            if (AvailableConnectionTypes.ContainsKey(ConnectionType) == false)
                return false;

            DeviceTarget = AvailableConnectionTypes[ConnectionType];

            if (this.ConnectionType == Device_ConnectionType.None)
                return false;

            //Open the connection to locate the module
            try
            {
                Success = OpenConnection();
            }
            catch
            {
                Success = false;
            }

            this.CloseConnection();


            return Success;
        }

        /// <summary>
        /// Like ChangeConnectionType, except that the connection stays open on success; only a
        /// failed open is closed again.
        /// </summary>
        public bool OpenConnectionType(EnumeratedDeviceTarget.CommsType ConnectionType)
        {
            bool Success = true;

            //Close any existing connection
            CloseConnection();

            //Pick the right connection
            if (!AvailableConnectionTypes.ContainsKey(ConnectionType))
                return false;

            DeviceTarget = AvailableConnectionTypes[ConnectionType];

            if (this.ConnectionType == Device_ConnectionType.None)
                return false;

            //Open the connection to locate the module
            try
            {
                Success = OpenConnection();
            }
            catch
            {
                Success = false;
            }

            if (!Success) CloseConnection();

            return Success;
        }

        /// <summary>
        /// Tests whether a route answers. For a route other than the current target it builds
        /// throwaway comms objects, and the finally block closes all of them, so the current
        /// channels are not touched.
        /// </summary>
        public bool ConnectionExists(EnumeratedDeviceTarget Connection)
        {
            WinUsbDevice UsbDevice = null;
            UsartComms SerialTerminalComms = null;
            ITerminalComms EthTerminalComms = null;
            UsbComms UsbTerminalComms = null;


            int TcpPort = -1;

            try
            {
                // For the current target (compared with ==) the live link is closed and reopened,
                // then closed again only if it was closed before, so an open device is left open.
                if (this.DeviceTarget != null && this.DeviceTarget == Connection)
                {
                    var oldComState = ConnectionOpen;
                    CloseConnection();
                    var StateWasChanged = OpenConnection();
                    if (!oldComState) CloseConnection();
                    return StateWasChanged;
                }

                switch (Connection.DeviceComms)
                {
                    case EnumeratedDeviceTarget.CommsType.Usb:

                        // The USB flavour comes from this device's mUsbConnectionType rather than
                        // from Connection; for a type with no case here nothing is opened and the
                        // method reaches return true.
                        switch (mUsbConnectionType)
                        {
                            case Usb_ConnectionType.TerminalWinUsb:
                                UsbDevice = new WinUsbDevice(Connection.DevicePath);
                                UsbTerminalComms = new UsbComms(UsbDevice, mUsbTimeout);
                                UsbTerminalComms.SupportsStream = mSupportsStreamMode;

                                //Open it and check the comms
                                if (UsbTerminalComms.OpenPort() == false || UsbTerminalComms.CheckComms() == false)
                                    return false;

                                break;
                            case Usb_ConnectionType.DirectWinUsb:
                            case Usb_ConnectionType.UsbBoot4550:
                            case Usb_ConnectionType.UsbBoot87J50:
                                UsbDevice = new WinUsbDevice(Connection.DevicePath);
                                if (UsbDevice.Open() == false)
                                    return false;
                                break;
                        }

                        break;
                    case EnumeratedDeviceTarget.CommsType.Serial:
                        SerialTerminalComms = new UsartComms(Connection.DevicePath, false, mSerialTimeout);
                        //Open it and check the comms
                        if (SerialTerminalComms.OpenPort() == false || SerialTerminalComms.CheckComms() == false)
                            return false;

                        break;
                    case EnumeratedDeviceTarget.CommsType.Rest:
                        EthTerminalComms = OpenRestComms(Connection);

                        //Open it and check the comms
                        if (EthTerminalComms.OpenPort() == false || EthTerminalComms.CheckComms() == false)
                            return false;

                        break;
                    case EnumeratedDeviceTarget.CommsType.Tcp:
                        // Same port defaults as OpenConnection: -1 for an unparsable TCP port and
                        // 23 for Telnet.
                        if (!Int32.TryParse(Connection.TcpPort, out TcpPort))
                            TcpPort = -1;

                        EthTerminalComms = new TCPComms(Connection.DevicePath, TcpPort, mLanTimeout);


                        //Open it and check the comms
                        if (EthTerminalComms.OpenPort() == false || EthTerminalComms.CheckComms() == false)
                            return false;

                        break;
                    case EnumeratedDeviceTarget.CommsType.Telnet:
                        if (!Int32.TryParse(Connection.TelnetPort, out TcpPort))
                            TcpPort = 23;

                        EthTerminalComms = new TelnetComms(Connection.DevicePath, TcpPort, mLanTimeout);
                        //Open it and check the comms
                        if (EthTerminalComms.OpenPort() == false || EthTerminalComms.CheckComms() == false)
                            return false;

                        break;
                    case EnumeratedDeviceTarget.CommsType.ArrayController:
                        // Tunnels through the parent's terminal channel, as OpenConnection does
                        // for sub-devices; the intermediary object is closed afterwards in the
                        // finally block.
                        EthTerminalComms = new IntermediaryArrayComms(mParentDevice.mTerminalComms, Connection.Address);

                        //Open it and check the comms
                        if (EthTerminalComms.OpenPort() == false || EthTerminalComms.CheckComms() == false)
                            return false;

                        break;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the swallowed
                // exception, so each probe object that was created is closed; a terminal-over-USB
                // probe closes both UsbDevice and UsbTerminalComms.
                if (UsbDevice != null)
                    UsbDevice.Close();

                if (SerialTerminalComms != null)
                    SerialTerminalComms.Close();

                if (EthTerminalComms != null)
                    EthTerminalComms.Close();

                if (UsbTerminalComms != null)
                    UsbTerminalComms.Close();
            }

            return true;
        }


        /// <summary>
        /// Starts each subscriber separately with delegate BeginInvoke, so a slow handler does not
        /// hold up the command that timed out; EndAsyncEvent completes each call.
        /// </summary>
        protected virtual void OnDeviceTimeout(EventArgs e)
        {
            if (DeviceTimeout == null)
                return;

            //Fetch the event handlers
            Delegate[] targets = DeviceTimeout.GetInvocationList();

            //Execute async, to prevent stopping execution
            for (int i = 0; i < targets.Count(); i++)
                ((EventHandler) targets[i]).BeginInvoke(this, e, EndAsyncEvent, null);
        } //OnDeviceTimeout

        /// <summary>
        /// Casts to the remoting AsyncResult to recover the delegate that was invoked, then calls
        /// EndInvoke, which rethrows any exception from the handler; that exception is discarded
        /// here.
        /// </summary>
        private void EndAsyncEvent(IAsyncResult result)
        {
            AsyncResult result2 = (AsyncResult) result;
            try
            {
                EventHandler caller = (EventHandler) result2.AsyncDelegate;
                caller.EndInvoke(result);
            }
            catch
            {
                //Oh well, carry on....
            }
        }

        /// <summary>
        /// Compares devices by identity, not by reference: two nulls are equal, one null is not,
        /// and an identity present on only one side is not.
        /// </summary>
        public static bool operator == (AttachedDevice Device1, AttachedDevice Device2)
        {
            //Check for both null objects, the same object or valid serial numbers
            if (((object) Device1 == null) && ((object) Device2 == null))
                return true;

            //If one is null, other is valid, return
            if ((object) Device1 == null || (object) Device2 == null)
                return false;

            //If one is null, other is valid, return
            if (Device1.IdentityInfo == null ^ Device2.IdentityInfo == null)
                return false;
            // Identities that match under DeviceIdentity's == make the devices equal. Otherwise
            // two NO_SERIAL devices count as equal only when both the part number and
            // ConnectionSignature match, so two identical unserialised boards on different routes
            // stay distinct.
            if (Device1.IdentityInfo == Device2.IdentityInfo)
                return true;

            //Special check for NO_SERIAL devices at the some address
            if (Device1.IdentityInfo.PrimarySerialNumber == "NO_SERIAL" && Device2.IdentityInfo.PrimarySerialNumber == "NO_SERIAL" &&
                Device1.IdentityInfo.PartNumber == Device2.IdentityInfo.PartNumber && Device1.ConnectionSignature == Device2.ConnectionSignature)
                return true;


            return false;
        }

        public static bool operator != (AttachedDevice Device1, AttachedDevice Device2)
        {
            return !(Device1 == Device2);
        }

        /// <summary>
        /// Stricter than ==: both or neither must be controller sub-devices, so a module seen
        /// directly and the same identity seen through a controller are not Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is AttachedDevice))
                return false;

            AttachedDevice other = (AttachedDevice) obj;

            if (this != other)
                return false;

            if (IsControllerSubDevice ^ other.IsControllerSubDevice)
                return false;

            return true;
        }

        /// <summary>
        ///     Extra version of equal to test if the device detection has identified the same target
        ///     Should be the same device on the same port (so can be used for hotplug testing)
        /// </summary>
        public bool ExactlyEquals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is AttachedDevice))
                return false;
            AttachedDevice TestDev = (AttachedDevice) obj;

            // Both or neither must have a target and an identity; the contents of the identities
            // are not compared.
            if (this.DeviceTarget == null ^ TestDev.DeviceTarget == null)
                return false;
            if (this.IdentityInfo == null ^ TestDev.IdentityInfo == null)
                return false;

            //Ignore the identificaiton information as part of this e.g. config status may have changed

            //Check if all existing connection types match (but dont worry about missing ones as it might be a reconnect after reprog)
            HashSet<EnumeratedDeviceTarget.CommsType> CheckComms = new HashSet<EnumeratedDeviceTarget.CommsType>(AvailableConnectionTypes.Keys);
            // The union of both sets of route kinds is walked, and each kind must exist on both
            // devices with == equal targets, so an extra route on either side makes the devices
            // differ.
            CheckComms.UnionWith(TestDev.AvailableConnectionTypes.Keys);


            foreach (EnumeratedDeviceTarget.CommsType dev in CheckComms)
            {
                if (!this.AvailableConnectionTypes.ContainsKey(dev) || !TestDev.AvailableConnectionTypes.ContainsKey(dev))
                    return false;
                if (this.AvailableConnectionTypes[dev] != TestDev.AvailableConnectionTypes[dev])
                    return false;
            }


            //Test outstanding details
            if (this.DeviceTarget == null && TestDev.DeviceTarget == null) return true;
            // With targets on both sides, the selected transport kinds must match; a target on
            // only one side was already rejected by the XOR check above.
            if (this.DeviceTarget.DeviceComms == TestDev.DeviceTarget.DeviceComms) return true;

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Maps only the three Ethernet kinds; USB, serial, array controller and fixture hub all
        /// give None, the same result EthernetConnectionType gives for those kinds on a target.
        /// </summary>
        public static Ethernet_ConnectionType CommsTypeToConnectionType(EnumeratedDeviceTarget.CommsType CommType)
        {
            switch (CommType)
            {
                case EnumeratedDeviceTarget.CommsType.Rest:
                    return Ethernet_ConnectionType.Rest;

                case EnumeratedDeviceTarget.CommsType.Tcp:
                    return Ethernet_ConnectionType.Tcp;

                case EnumeratedDeviceTarget.CommsType.Telnet:
                    return Ethernet_ConnectionType.Telnet;
            }

            return Ethernet_ConnectionType.None;
        }

        /// <summary>
        ///     Acessor functions
        /// </summary>
        internal bool ConnectionOpen
        {
            set => mConnectionOpen = value;
            get => mConnectionOpen;
        }

        public bool SupportsStreaming => mSupportsStreamMode;

        public bool HasUpdateAvailable
        {
            set => mUpdateAvailable = value;
            get => mUpdateAvailable;
        }

        public DeviceIdentity IdentityInfo
        {
            set => mIdentity = value;
            get => mIdentity;
        }

        public EnumeratedDeviceTarget DeviceTarget
        {
            // Assigning a target changes ConnectionType immediately, but does not close or reopen
            // any channel.
            set => mTargetInfo = value;
            get => mTargetInfo;
        }

        public ConnectionIdentity ConnectionSignature => mConnectionIdentity;

        public Device_Mode DeviceMode
        {
            get
            {
                // Derives the mode from the current target and the multi-mode flags. An exception,
                // such as a null identity read in multi-mode, yields None, as do no target and
                // kinds without a branch below, such as FixtureHub.
                try
                {
                    if (ConnectionType == Device_ConnectionType.Ethernet)
                    {
                        // Over Ethernet only a multi-mode TCP link can report bootloader mode;
                        // REST and Telnet always report run mode.
                        if (EthernetConnectionType == Ethernet_ConnectionType.Tcp && mIsMultiMode)
                        {
                            if (mMultiModeBootLoadRequested || mIdentity.BootLoaderWasRequested)
                                return Device_Mode.BootloaderMode;
                            return Device_Mode.RunMode;
                        }

                        return Device_Mode.RunMode;
                    }
else
if (ConnectionType == Device_ConnectionType.Usb)
{
    // The two USB boot connection types are bootloader mode regardless of the multi-mode flags.
    if (mUsbConnectionType == Usb_ConnectionType.UsbBoot4550 || mUsbConnectionType == Usb_ConnectionType.UsbBoot87J50)
    {
        return Device_Mode.BootloaderMode;
    }
    else if (mIsMultiMode)
    {
        if (mMultiModeBootLoadRequested || mIdentity.BootLoaderWasRequested)
            return Device_Mode.BootloaderMode;
        return Device_Mode.RunMode;
    }

    return Device_Mode.RunMode;
}
                    else if (ConnectionType == Device_ConnectionType.Serial)
                        return Device_Mode.RunMode;
                    else if (ConnectionType == Device_ConnectionType.ArrayController)
                        return Device_Mode.RunMode;

                }
                catch
                {

                }


                return Device_Mode.None;
            }
        }

        public Device_ConnectionType ConnectionType
        {
            get
            {
                if (mTargetInfo == null)
                    return Device_ConnectionType.None; //No target, no comms
                switch (mTargetInfo.DeviceComms)
                {
                    case EnumeratedDeviceTarget.CommsType.Usb:
                        return Device_ConnectionType.Usb;
                    case EnumeratedDeviceTarget.CommsType.Serial:
                        return Device_ConnectionType.Serial;
                    // The three Ethernet flavours collapse into one Ethernet type;
                    // EthernetConnectionType tells them apart.
                    case EnumeratedDeviceTarget.CommsType.Rest:
                    case EnumeratedDeviceTarget.CommsType.Telnet:
                    case EnumeratedDeviceTarget.CommsType.Tcp:
                        return Device_ConnectionType.Ethernet;
                    case EnumeratedDeviceTarget.CommsType.ArrayController:
                        return Device_ConnectionType.ArrayController;
                    case EnumeratedDeviceTarget.CommsType.FixtureHub:
                        return Device_ConnectionType.FixtureHub;
                }

                return Device_ConnectionType.None; //unknown connection type
            }
        }

        public Usb_ConnectionType UsbConnectionType
        {
            set => mUsbConnectionType = value;
            get => mUsbConnectionType;
        }

        public Ethernet_ConnectionType EthernetConnectionType
        {
            get
            {
                if (mTargetInfo == null)
                    return Ethernet_ConnectionType.None; //No target, no comms
                switch (mTargetInfo.DeviceComms)
                {
                    case EnumeratedDeviceTarget.CommsType.Tcp:
                        return Ethernet_ConnectionType.Tcp;
                    case EnumeratedDeviceTarget.CommsType.Rest:
                        return Ethernet_ConnectionType.Rest;
                    case EnumeratedDeviceTarget.CommsType.Telnet:
                        return Ethernet_ConnectionType.Telnet;
                }

                return Ethernet_ConnectionType.None;
            }
        }

        public ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> AvailableConnectionTypes //-INPUT
        {
            //Locks because we don't want them changening while used
            get
            {
                // The lock covers only reading or swapping the reference; callers then use the
                // returned map without holding it.
                lock (mAvailableConnectionsLock)
                {
                    return mAvailableConnections;
                }
            }
            set
            {
                lock (mAvailableConnectionsLock)
                {
                    // Replacing the map changes neither mIpAddress nor DeviceTarget.
                    mAvailableConnections = value;
                }
            }
        }


        public string IpAddress
        {
            get
            {
                // Returns null once all Ethernet routes are gone, even though mIpAddress still
                // holds the last address.
                if (!mAvailableConnections.ContainsKey(EnumeratedDeviceTarget.CommsType.Tcp) &&
                    !mAvailableConnections.ContainsKey(EnumeratedDeviceTarget.CommsType.Rest) &&
                    !mAvailableConnections.ContainsKey(EnumeratedDeviceTarget.CommsType.Telnet))
                    return null;


                return mIpAddress;
            }
        }

        public List<string> IdentificationErrors
        {
            internal set => mIdentificationErrors = value;
            get => mIdentificationErrors;
        }

        public WinUsbDevice UsbComms
        {
            set => mUsbComms = value;

            get
            {
                // For terminal over USB the raw device lives inside the UsbComms channel, so the
                // getter reaches it there; the cast requires mTerminalComms to be a UsbComms.
                if (mUsbConnectionType == Usb_ConnectionType.TerminalWinUsb)
                    return ((UsbComms)mTerminalComms).UsbDevice;
                return mUsbComms;
            }
        }

        public ITerminalComms TerminalComms
        {
            set => mTerminalComms = value;
            get => mTerminalComms;
        }

        public bool IsController
        {
            set => mIsController = value;
            get => mIsController;
        }

        public bool IsFixtureHub
        {
            set => mIsFixtureHub = value;
            get => mIsFixtureHub;
        }

        public bool IsEnclosure => mIsEnclosure;

        public bool IsControllerSubDevice
        {
            get
            {
                try
                {
                    // True only for an ArrayController target that has a parent set; any exception
                    // counts as false.
                    return ConnectionType == Device_ConnectionType.ArrayController && ParentDevice != null;
                }
                catch
                {
                    return false;
                }
            }
        }


        public int NumberOfSubDevices
        {
            set => mNumberOfSubDevices = value;
            get => mNumberOfSubDevices;
        }

        public bool HasBeenScannedForSubDevices
        {
            set => mHasScannedForSubDevices = value;
            get => mHasScannedForSubDevices;
        }

        public AttachedDevice ParentDevice
        {
            set => mParentDevice = value;
            get => mParentDevice;
        }

        /// <summary>
        /// Reads CompleteIdentity directly, so IdentityInfo must be set first.
        /// </summary>
        public bool HasCompleteInformation => mIdentity.CompleteIdentity;


        public bool IsMultiMode
        {
            set => mIsMultiMode = value;
            get => mIsMultiMode;
        }

        public bool MultiModeBootLoadRequested
        {
            get => mMultiModeBootLoadRequested;
            set => mMultiModeBootLoadRequested = value;
        }

        public bool TimeoutHasBeenFlagged
        {
            get => mTimeoutMessageSent;
            set => mTimeoutMessageSent = value;
        }

        public uint UsbTimeout
        {
            set
            {
                // Stored for channels built later. On a USB target it is also applied to the open
                // terminal channel or, failing that, to the raw device; with neither open, only
                // the stored value changes.
                mUsbTimeout = value;
                if (ConnectionType == Device_ConnectionType.Usb)
                {
                    if (mTerminalComms != null)
                        mTerminalComms.Timeout = value;
                    else if (mUsbComms != null)
                        mUsbComms.ReadTimeout = value;
                }
            }
        }

        public uint SerialTimeout
        {
            set
            {
                mSerialTimeout = value;
                if (ConnectionType == Device_ConnectionType.Serial)
                {
                    if (mTerminalComms != null)
                        mTerminalComms.Timeout = value;
                }
            }
        }

        public uint LanTimeout
        {
            set
            {
                mLanTimeout = value;
                // As with the other timeout setters, the open channel is updated only when the
                // current target is one of the Ethernet kinds.
                if (ConnectionType == Device_ConnectionType.Ethernet)
                {
                    if (mTerminalComms != null)
                        mTerminalComms.Timeout = value;
                }
            }
        }

        public bool HasFixture()
        {
            if (this.IdentityInfo.FixtureName != null)
            {
                //Board has a fixture DB reference. Now check the fixture part exists - if EEPROM has been wiped, it may not have the part number
                //Also, ignore if its reported as the generic breakout board (as there is no supporting FW for it yet!

                if (this.IdentityInfo.FixturePart == null || this.IdentityInfo.FixturePart.Contains("1944")) return false;
                return true;
            }

            return false;
        }


        public bool IsFixture
        {
            // Whether this is a fixture depends on the parent rather than on this device's own
            // identity: createFixtureDevice sets the parent to the hub, and the hub's IsFixtureHub
            // flag decides.
            get
            {
                //Check if we are known to have (and connected to) a fixture
                if (this.ParentDevice != null && this.ParentDevice.IsFixtureHub) return true;
                return false;

            }
        }


        public FPGAType GetFPGAType()
        {
            if (IsFixture) return FPGAType.FixtureFpga;

            return FPGAType.ModuleFpga;
        }

        /// <summary>
        /// Get the list of child devices of the module (e.g. fixture)
        /// </summary>
        /// <returns></returns>
        public List<AttachedDevice> GetChildDeviceList()
        {
            // Returns null rather than an empty list when this is not a fixture hub with a usable
            // fixture, so callers must check for null.
            List<AttachedDevice> childDevices = null;

            //check the device is a fixture hub, and it's been ID'd
            if (this.IsFixtureHub && this.HasFixture())
            {
                childDevices = new List<AttachedDevice>();
                // A new fixture object is built on each call, so repeated calls return distinct
                // instances.
                childDevices.Add(createFixtureDevice());

            }
            return childDevices;

        }

        private AttachedDevice createFixtureDevice()
        {
            // Built with the default constructor, so the fixture starts with no comms objects or
            // timeouts of its own.
            AttachedDevice fixtureDevice = new AttachedDevice();

            //init basic device data
            fixtureDevice.mIdentity = new DeviceIdentity(this.mIdentity);
            fixtureDevice.mIdentity.SerialNumber = this.mIdentity.FixturePart;
            fixtureDevice.mIdentity.PartNumber = this.mIdentity.FixturePart;



            //init fixture data
            fixtureDevice.mIdentity.FixtureFpga = this.IdentityInfo.FixtureFpga;
            fixtureDevice.mIdentity.FixtureName = this.IdentityInfo.FixtureName;
            fixtureDevice.mIdentity.FixturePart = this.IdentityInfo.FixturePart;
            fixtureDevice.mIdentity.FixtureVersion = this.IdentityInfo.FixtureVersion;
            // Side effect on the hub: it is marked as scanned with exactly one sub-device.
            this.mNumberOfSubDevices = 1;
            this.mHasScannedForSubDevices = true;

            fixtureDevice.mParentDevice = this;

            //init functional data
            fixtureDevice.mTargetInfo = new EnumeratedDeviceTarget();
            // The FixtureHub kind makes the fixture's ConnectionType report FixtureHub.
            fixtureDevice.mTargetInfo.DeviceComms = EnumeratedDeviceTarget.CommsType.FixtureHub;
            fixtureDevice.mAvailableConnections = new ConcurrentDictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();
            // The route map holds the FixtureHub key with a null target, so the kind appears in
            // AvailableConnectionTypes with no path behind it.
            fixtureDevice.mAvailableConnections.TryAdd(EnumeratedDeviceTarget.CommsType.FixtureHub, null);

            var connec = fixtureDevice.ConnectionType;

            fixtureDevice.mConnectionIdentity = new ConnectionIdentity();

            // Links the fixture's own connection identity to the hub's, so the fixture's
            // connection signature refers back to its hub.
            fixtureDevice.mConnectionIdentity.FixtureHubIdentity = this.mConnectionIdentity;

            
          
            
            return fixtureDevice;
            
        }

        /// <summary>
        /// Returns the fixture part field, which createFixtureDevice also uses as the fixture's
        /// serial number.
        /// </summary>
        public string GetFixtureSNo()
        {
            return this.mIdentity.FixturePart;
        }
    }

    //AttachedDevice class
} //namespace Renmeza.Torridon.Devices
