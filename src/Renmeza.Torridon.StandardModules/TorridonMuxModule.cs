/*
 * Drives a multiplexer module over a text command terminal and keeps an in-memory model of its
 * ports, port groups, measurements and connection delay. Most operations first check their
 * arguments against that model. They then raise the long-form command text through the
 * ScriptLineSent event and, unless demo mode is on, send a short lowercase form through
 * ExecuteDeviceCommand and check the reply. The model is updated only after that. Each command
 * method catches exceptions and returns a CommandResponse whose Status, ErrorCode and Message
 * describe the outcome. Getters take a FromDevice flag that chooses between the device and the
 * cached model, and SyncFromDevice refreshes the model by calling those getters in turn.
 */
using System;
using System.Collections.Generic;

using Renmeza.Torridon;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.Devices;

namespace Renmeza.Torridon.StandardModules
{
    /// <summary>
    /// This class provides the API for working with Mux Type Modules.
    /// </summary>
    public class TorridonMuxModule : ITorridonBaseModule
    {
        /// <summary>
        /// Ports known to the module, filled in by configuration code in this assembly and null
        /// until then. Name lookups walk this list in order, and command results are written into
        /// these objects, so the list also serves as the cached device state.
        /// </summary>
        internal List<MuxModulePort> mPorts;

        /// <summary>
        /// Named port groups. TurnOffPort accepts a group name and turns off every member port,
        /// while the connection, forwarding and per-port getter calls refuse group names.
        /// </summary>
        internal List<MuxModulePortGroup> mPortGroups;

        /// <summary>
        /// Measurements the module offers. The constructor does not set it, so it stays null until
        /// configured, and GetInternalVoltageMeasurement then reports that measurements are
        /// unsupported.
        /// </summary>
        internal List<ModuleMeasurement> mMeasurements;

        /// <summary>
        /// Device that receives terminal commands. It must be assigned through the Device property
        /// before any command is sent outside demo mode, because ExecuteDeviceCommand and
        /// IdentityInfo use it directly.
        /// </summary>
        private AttachedDevice mDevice;
        /// <summary>
        /// Target taken from the device when Device is assigned and exposed as ConnectionMethod.
        /// Only the Device setter assigns it.
        /// </summary>
        private EnumeratedDeviceTarget mDeviceConnection;

        /// <summary>
        /// When true, commands are logged through ScriptLineSent but not sent, and getters answer
        /// from the model, so the model stands in for the device.
        /// </summary>
        private bool mDemoDevice;

        //Configurable params
        internal bool mConnectDelay_Present;
        /// <summary>
        /// Range that SetConnectionDelay checks requests against and snaps them to. It is only read
        /// when mConnectDelay_Present is true.
        /// </summary>
        internal ModuleRangeParam mConnectDelay_Limits;
        /// <summary>
        /// Cached connection delay in seconds. SyncFromDevice sets it (to 0 when the feature is
        /// absent), as does an accepted SetConnectionDelay, and GetConnectionDelay returns it when
        /// not reading from the device.
        /// </summary>
        internal int mConnectDelay;

        /// <summary>
        /// Gates TurnOffPort; when false, that method returns Invalid before looking at the port
        /// name.
        /// </summary>
        internal bool mSataOff_Present;

        /// <summary>
        /// Configuration header exposed read-only through ConfigHeader; nothing in this class
        /// assigns it.
        /// </summary>
        internal ConfigHeaderInfo mConfigHeader;

        /// <summary>
        /// Marker stored as a port's source when the port is off. GetPortSource translates the
        /// device's OFF reply into it, and connection changes write it into the ports they
        /// disconnect.
        /// </summary>
        internal string mPortOffName;

        /// <summary>
        /// Display sizes for port names, passed out only through the read-only properties further
        /// down.
        /// </summary>
        internal int mPortNameDisplayWidth;
        internal int mPortNameDisplayHeight;

        /// <summary>
        /// Gates ForwardPortConnection; unlike the other feature flags it starts out true.
        /// </summary>
        internal bool mForwardCommand_Present;

        /// <summary>
        /// Raised by NotifyLogItem once per script line: a comment line starting with # followed by
        /// the long-form command text. The device itself receives the abbreviated lowercase form.
        /// Handlers run synchronously inside the command's try block, so a handler that throws
        /// makes that command return Invalid, and because logging comes before sending, the device
        /// is then never contacted.
        /// </summary>
        public event ScriptLineSent_Handler ScriptLineSent;

        /// <summary>
        /// Set up bare module object, most will be populated from configuration data
        /// </summary>
        internal TorridonMuxModule()
        {
            // Collections and device stay null until configuration code and the Device property
            // fill them. Calls made before then either fail their lookups or throw inside their
            // try blocks, and in both cases come back as Invalid responses.
            mPorts = null;
            mPortGroups = null;
            mDevice = null;
            mDeviceConnection = null;

            mDemoDevice = false;

            // All optional features start disabled except port forwarding, which is enabled at the
            // end.
            mConnectDelay_Present = false;
            mConnectDelay_Limits = null;
            mConnectDelay = 0;

            // Default off marker, written into a port's cached source whenever the model records
            // the port as disconnected.
            mPortOffName = "0";

            // Default port-name display size: 15 high by 5 wide.
            mPortNameDisplayHeight = 15;
            mPortNameDisplayWidth = 5;

            mForwardCommand_Present = true;
        }
        /// <summary>
        /// Sends one terminal command and classifies the reply by its first line. A transport
        /// failure gives Failed with the reader's error text, and a reply with no lines gives
        /// Invalid. A first line starting with FAIL gives Failed, one starting with WARNING gives
        /// Warning, and both may carry a code and message parsed after the colon. Anything else
        /// gives Success with ErrorCode 0. Response receives the raw lines whenever the transport
        /// succeeded, so callers can inspect them even for FAIL or WARNING replies.
        /// </summary>
        private CommandResponse ExecuteDeviceCommand(String Command, out List<string> Response)
        {
            CommandResponse Resp = new CommandResponse();

            Response = null;
            SynchronousResponseReader SResp = null;

            // Runs before the try block, so an exception here, for example with no device
            // assigned, reaches the caller, whose own catch turns it into an Invalid response.
            SResp = mDevice.ExecuteTerminalCommand(Command);

            // Every returned response records the short command text that was actually sent.
            Resp.Command = Command;
            try
            {
                if (SResp.Success)
                {
                    Response = SResp.TerminalResponse;

                    // A null or empty line list counts as a failure to execute, not as a success
                    // with no data.
                    if (Response != null && Response.Count > 0)
                    {
                        // Only the first line decides the status; later lines are returned
                        // untouched in Response.
                        if (Response[0].IndexOf("FAIL") == 0)
                        {
                            Resp.Status = CommandResponse_Status.Failed;

                            // Parses a reply such as 'FAIL: 0x12 - Bad port'. The text after the
                            // colon is trimmed to '0x12 - Bad port', and characters 2 and 3 give
                            // ErrorCode 0x12 = 18. The remainder ' - Bad port' is split at its
                            // first dash, so Message becomes ' Bad port' with its leading space.
                            // Without a colon or a 0x prefix, Status is Failed but ErrorCode and
                            // Message keep what a new CommandResponse holds.
                            int ErrPos = Response[0].IndexOf(':');

                            if (ErrPos != -1)
                            {
                                string Err = Response[0].Substring(ErrPos + 1).Trim();
                                if (Err.IndexOf("0x") == 0)
                                {
                                    // Only two hex digits are read, so '0x123 - x' yields code
                                    // 0x12 and the remaining '3 - x' is still split at the dash.
                                    // Non-hex digits make Int32.Parse throw, and the catch below
                                    // turns that into Invalid.
                                    if (Err.Length >= 4)
                                    {
                                        string EC = Err[2].ToString() + Err[3].ToString();
                                        Resp.ErrorCode = Int32.Parse(EC, System.Globalization.NumberStyles.HexNumber);
                                        // Substring(4) drops the 0x prefix and the two code
                                        // digits, leaving the separator and message text.
                                        Err = Err.Substring(4);
                                        ErrPos = Err.IndexOf('-');
                                        if (ErrPos != -1)
                                        {
                                            Resp.Message = Err.Substring(ErrPos + 1);
                                        }
                                    }
                                }
                            }
                        }
                        else if (Response[0].IndexOf("WARNING") == 0)
                        {
                            Resp.Status = CommandResponse_Status.Warning;
                            // With no colon, ErrPos is -1 and the whole line is taken. That line
                            // starts with WARNING rather than 0x, so no code or message is parsed
                            // and only the Warning status is set.
                            int ErrPos = Response[0].IndexOf(':');
                            string Err = Response[0].Substring(ErrPos + 1).Trim();
                            if (Err.IndexOf("0x") == 0)
                            {
                                if (Err.Length >= 4)
                                {
                                    string EC = Err[2].ToString() + Err[3].ToString();
                                    Resp.ErrorCode = Int32.Parse(EC, System.Globalization.NumberStyles.HexNumber);
                                    Err = Err.Substring(4);
                                    ErrPos = Err.IndexOf('-');
                                    if (ErrPos != -1)
                                    {
                                        Resp.Message = Err.Substring(ErrPos + 1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Message is left as constructed; a normal reply sets only Status and
                            // ErrorCode.
                            Resp.Status = CommandResponse_Status.Success;
                            Resp.ErrorCode = 0;
                        }
                    }
                    else
                    {
                        Resp.Status = CommandResponse_Status.Invalid;
                        Resp.ErrorCode = -1;
                        Resp.Message = "Command failed to execute";
                    }
                }
                else
                {
                    // SResp.Error carries the transport-level reason. Response stays null, so
                    // callers that check for Success skip their reply parsing.
                    Resp.Status = CommandResponse_Status.Failed;
                    Resp.ErrorCode = -1;
                    Resp.Message = SResp.Error;
                }
            }
            catch
            {
                // Any exception during parsing, including a null reader or a bad hex code,
                // replaces whatever status had already been set.
                Resp.Status = CommandResponse_Status.Invalid;
                Resp.ErrorCode = -1;
                Resp.Message = "Failed to parse command response";
            }

            return Resp;
        }
        /// <summary>
        /// Linear search by exact, case-sensitive name that returns the first match. It returns
        /// null when the name is unknown or the ports are not yet configured, and callers use that
        /// null to fall back to a group lookup or to report an invalid port.
        /// </summary>
        public MuxModulePort Model_GetPort(String Port)
        {
            if (this.mPorts != null)
            {
                foreach (MuxModulePort P in this.mPorts)
                {
                    if (P.mPortName == Port) { return P; }
                }
            }

            return null;
        }
        /// <summary>
        /// Same linear, case-sensitive search over groups. Callers here try ports first, so a name
        /// that matches both a port and a group is handled as the port.
        /// </summary>
        public MuxModulePortGroup Model_GetPortGroup(String GroupName)
        {
            if (this.mPortGroups != null)
            {
                foreach (MuxModulePortGroup G in this.mPortGroups)
                {
                    if (G.GroupName == GroupName) { return G; }
                }
            }

            return null;
        }
        /// <summary>
        /// Finds a measurement by exact name; returns null when the name is unknown or no
        /// measurements are configured.
        /// </summary>
        private ModuleMeasurement Model_GetMeasurement(String Measurement)
        {
            if (this.mMeasurements != null)
            {
                foreach (ModuleMeasurement M in this.mMeasurements)
                {
                    if (M.mName == Measurement) { return M; }
                }
            }

            return null;
        }

        /// <summary>
        /// Forwards a script line to ScriptLineSent subscribers; with no subscribers the line is
        /// dropped.
        /// </summary>
        private void NotifyLogItem(String Text, CommsLogLine_Type LineType)
        {
            if (this.ScriptLineSent != null)
            {
                this.ScriptLineSent(Text, LineType);
            }
        }

        /// <summary>
        /// Set our local values to that for the module
        /// </summary>
        public CommandResponse SyncToDevice()
        {
            CommandResponse cmdResp = new CommandResponse();
            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;
            }
            catch (Exception ex)
            {
                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Get our local values from the module
        /// </summary>
        public CommandResponse SyncFromDevice()
        {
            // Refreshes the whole model from the device: the connection delay first, then each
            // port's source, amplitude, equalisation and pre-emphasis. Each read goes through the
            // matching getter with FromDevice true, which also raises the query log lines. The
            // first failed read throws, is caught below, and ends the sync with Invalid and that
            // read's message. Ports already processed keep their new values and the remaining
            // ports keep their old ones.
            CommandResponse cmdResp = new CommandResponse();

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                if (mConnectDelay_Present)
                {
                    int V;
                    // In demo mode this getter returns the cached delay, so syncing a demo module
                    // rewrites the model with its own values.
                    if (GetConnectionDelay(out V, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to get the connection delay");
                    mConnectDelay = V;
                }
                else
                {
                    // Without delay support, the cached value is forced to 0 rather than left
                    // stale.
                    mConnectDelay = 0;
                }

                //Get each port in turn
                String SourcePort;
                int Value;
                // mPorts must be populated; a null list throws here and the sync returns Invalid.
                foreach (MuxModulePort Port in mPorts)
                {
                    // Any status other than Success aborts the sync, so a device WARNING reply
                    // counts as a failed read here.
                    if (GetPortSource(Port.PortName, out SourcePort, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to get port: " + Port.PortName + ", source");
                    Port.mSourcePort = SourcePort;

                    if (GetPortAmplitude(Port.PortName, out Value, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to get port: " + Port.PortName + ", amplitude");
                    Port.mAmplitude = Value;

                    if (GetPortEqualisation(Port.PortName, out Value, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to get port: " + Port.PortName + ", equalisation");
                    Port.mEqualisation = Value;

                    if (GetPortPreEmphasis(Port.PortName, out Value, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to get port: " + Port.PortName + ", pre-emphasis");
                    Port.mPreEmphasis = Value;
                }
            }
            catch (Exception ex)
            {
                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Read a self test voltage measurement
        /// </summary>
        public CommandResponse GetInternalVoltageMeasurement(String Measurement, out int Voltage)
        {
            // Reads one self-test voltage in millivolts. The measurement must exist and have type
            // SelfVoltage. In demo mode the query is only logged and 0 is returned with Success. A
            // real reply must be a single line holding an integer followed by mV, in any letter
            // case.
            CommandResponse cmdResp = new CommandResponse();
            Voltage = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                List<string> strResp;

                // Looked up before the checks below. The lookup tolerates a null list, so a
                // missing list falls through to the first check.
                ModuleMeasurement M = Model_GetMeasurement(Measurement);

                // Checked before M == null so that a module with no measurements at all gets its
                // own message instead of one naming the requested measurement.
                if (this.mMeasurements == null || this.mMeasurements.Count == 0)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Module does not support measurements";
                    cmdResp.ErrorCode = -1;
                }
                else if (M == null)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Module does not support measurement: " + Measurement;
                    cmdResp.ErrorCode = -1;
                }
                else if (M.mType != "SelfVoltage")
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Measurement: " + Measurement + ", is not a self test voltage measurement";
                    cmdResp.ErrorCode = -1;
                }
                else if (this.mDemoDevice)
                {
                    // Demo mode logs the long-form query using the status-query line types and
                    // reports 0 mV.
                    NotifyLogItem("#Request self-test voltage: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure:VOLTage:SELF " + Measurement + "?", CommsLogLine_Type.StatusQuery);
                    Voltage = 0;
                }
                else
                {
                    cmdResp = ExecuteDeviceCommand("meas:volt:self " + Measurement + "?", out strResp);

                    if (cmdResp.Status == CommandResponse_Status.Success)
                    {
                        if (strResp != null && strResp.Count == 1)
                        {
                            // Example: in '3300 mV', mv is found at index 5, the text before it
                            // trims to '3300', and Voltage becomes 3300. 'MV' also matches because
                            // the search runs on a lowercased copy. A reply with no mv, or with a
                            // non-integer before it, is Invalid.
                            int MVPos = strResp[0].ToLower().IndexOf("mv");
                            if (MVPos != -1)
                            {
                                // TryParse sets Voltage to 0 when it fails, so an Invalid result
                                // never returns a partial number.
                                if (!Int32.TryParse(strResp[0].Substring(0, MVPos).Trim(), out Voltage))
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            cmdResp.Status = CommandResponse_Status.Invalid;
                            cmdResp.ErrorCode = -1;
                            cmdResp.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Reads one 16-bit register with reg:read. The address is printed in uppercase hex and
        /// padded to an even digit count. The reply must be a single line starting with 0x whose
        /// remaining digits parse as hex. Demo mode returns 0 without logging or sending anything.
        /// </summary>
        public CommandResponse GetRegisterValue_Legacy(UInt16 Register, out UInt16 Value)
        {
            CommandResponse cmdResp = new CommandResponse();
            Value = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                if (this.mDemoDevice)
                {
                    Value = 0;
                }
                else
                {
                    List<string> strResp;
                    // Register 5 prints as '5' and is padded to '05', and 0x1A3 becomes '01A3'.
                    // Two- and four-digit addresses are sent unchanged.
                    String RegAdr = Register.ToString("X");
                    if (RegAdr.Length == 1 || RegAdr.Length == 3) { RegAdr = "0" + RegAdr; }

                    NotifyLogItem("#Read register: 0x" + RegAdr, CommsLogLine_Type.LineComment);
                    NotifyLogItem("REGister:READ 0x" + RegAdr, CommsLogLine_Type.SettingQuery);

                    // The device receives the short form while the log shows REGister:READ; both
                    // carry the same padded address.
                    cmdResp = ExecuteDeviceCommand("reg:read 0x" + RegAdr, out strResp);

                    if (cmdResp.Status == CommandResponse_Status.Success)
                    {
                        if (strResp != null && strResp.Count == 1)
                        {
                            if (strResp[0].IndexOf("0x") == 0)
                            {

                                // Drops the 0x prefix, so '0x00FF' leaves '00FF', which parses as
                                // 255.
                                String RegVal = strResp[0].Substring(2);

                                try
                                {
                                    // Text that does not parse as hex, such as nothing after 0x,
                                    // lands in this inner catch and gives Invalid with the
                                    // device-response message rather than the exception text.
                                    Value = (UInt16)Int32.Parse(RegVal, System.Globalization.NumberStyles.HexNumber);
                                }
                                catch
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            cmdResp.Status = CommandResponse_Status.Invalid;
                            cmdResp.ErrorCode = -1;
                            cmdResp.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Write a particular register at a particular value
        /// </summary>
        public CommandResponse SetRegisterValue_Legacy(UInt16 Register, UInt16 Value)
        {
            // Writes a 16-bit value to a register with reg:write. Address and value are both
            // formatted as uppercase hex padded to an even digit count, so register 0x10 with
            // value 0x7 is sent as 'reg:write 0x10 0x07'. Success needs a single reply line that
            // starts with ok in any letter case.
            CommandResponse cmdResp = new CommandResponse();
            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                List<string> strResp;
                String RegAdr = Register.ToString("X");
                if (RegAdr.Length == 1 || RegAdr.Length == 3) { RegAdr = "0" + RegAdr; }

                String RegVal = Value.ToString("X");
                if (RegVal.Length == 1 || RegVal.Length == 3) { RegVal = "0" + RegVal; }

                // Demo mode returns Success here, before the log lines, so demo register writes
                // leave no trace in the script.
                if (this.mDemoDevice) { return cmdResp; }

                NotifyLogItem("#Write register: 0x" + RegAdr, CommsLogLine_Type.LineComment);
                NotifyLogItem("REGister:WRIte 0x" + RegAdr + " 0x" + RegVal, CommsLogLine_Type.SettingQuery);

                cmdResp = ExecuteDeviceCommand("reg:write 0x" + RegAdr + " 0x" + RegVal, out strResp);

                if (cmdResp.Status == CommandResponse_Status.Success)
                {
                    if (strResp != null && strResp.Count == 1)
                    {
                        // Trimming and lowercasing make ' OK' or 'Ok.' acceptable; the reply only
                        // has to begin with ok.
                        if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                        {
                            cmdResp.Status = CommandResponse_Status.Invalid;
                            cmdResp.ErrorCode = -1;
                            cmdResp.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.ErrorCode = -1;
                        cmdResp.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        /// <summary>
        /// Create a connection between ports
        /// </summary>
        public CommandResponse CreateFullConnection(String Port1, string Port2)
        {
            // Connects two ports to each other in both directions. Both names must be ports; if
            // either is missing, a group lookup decides which error message is given. On success
            // the model first disconnects every port whose source was either port, then records
            // each port as the other's source.
            CommandResponse cmdResp = new CommandResponse();

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                List<string> strResp;

                MuxModulePort Source = this.Model_GetPort(Port1);
                MuxModulePort Dest = this.Model_GetPort(Port2);
                if (Source == null || Dest == null)
                {
                    MuxModulePortGroup SourceGroup, DestGroup;
                    SourceGroup = this.Model_GetPortGroup(Port1);
                    DestGroup = this.Model_GetPortGroup(Port2);

                    // Naming a group on either side is reported as a group error, even when the
                    // other side is a valid port.
                    if (SourceGroup != null || DestGroup != null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port groups are not a valid parameters for this command";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        // When both names are unknown, the second assignment wins and the message
                        // names Port2.
                        if (Source == null)
                        {
                            cmdResp.Message = "Port: " + Port1 + ", does not exist";
                        }
                        if (Dest == null)
                        {
                            cmdResp.Message = "Port: " + Port2 + ", does not exist";
                        }
                        cmdResp.ErrorCode = -1;
                    }
                }
                else
                {
                    // Log lines are raised before the device is contacted, so subscribers see the
                    // command even if the device then rejects it.
                    NotifyLogItem("#Exclusively connect port: " + Port1 + " to port: " + Port2, CommsLogLine_Type.LineComment);
                    NotifyLogItem("MUX:CONnect " + Port1 + " " + Port2, CommsLogLine_Type.Command);

                    // In demo mode cmdResp stays Success from the setup above, so the model is
                    // updated as though the device had accepted.
                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("mux:con " + Port1 + " " + Port2, out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }

                    // Only an exact Success updates the model. A WARNING reply, which
                    // ExecuteDeviceCommand reports as Warning, leaves the model unchanged here,
                    // unlike in the setting methods.
                    if (cmdResp.Status == CommandResponse_Status.Success) //The model follows what the module accepted
                    {
                        //Clear previous connections for both of those ports
                        foreach (MuxModulePort P in this.Model_GetPortData())
                        {
                            // Example: with C sourced from A, connecting A and B sets C's source
                            // to the off marker, then A's source to B and B's to A. The clearing
                            // has to run first, because running it after the two assignments would
                            // match them and undo the new links.
                            if (P.SourcePort == Source.PortName || P.SourcePort == Dest.PortName)
                            {
                                P.mSourcePort = this.mPortOffName;
                            }
                        }

                        //Set both of the connections
                        Source.mSourcePort = Dest.PortName;
                        Dest.mSourcePort = Source.PortName;
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Turn off a mux port or port group
        /// </summary>
        public CommandResponse TurnOffPort(String Port)
        {
            // Turns off a single port, or every port of a group, with mux:off. It requires
            // mSataOff_Present. The name is matched as a port first and then as a group. On
            // success the model sets the off marker on the port, or on each group member that
            // exists as a port.
            CommandResponse cmdResp = new CommandResponse();

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                // This feature check runs before name validation, so an unsupported module reports
                // that even for unknown names.
                if (!this.mSataOff_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port off not supported on this module";
                    cmdResp.ErrorCode = -1;
                    return cmdResp;
                }

                List<string> strResp;

                MuxModulePort ExistingPort = this.Model_GetPort(Port);
                MuxModulePortGroup ExistingGroup = null;
                String PortVal = null;

                // PortVal stays null for an unknown name, which stops the send and model update
                // below from running.
                if (ExistingPort == null)
                {
                    ExistingGroup = this.Model_GetPortGroup(Port);
                    if (ExistingGroup == null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", does not exist";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        PortVal = ExistingGroup.GroupName;
                    }
                }
                else
                {
                    PortVal = ExistingPort.PortName;
                }

                if (PortVal != null)
                {
                    NotifyLogItem("#Turn off port: " + PortVal, CommsLogLine_Type.LineComment);
                    // The command carries the caller's name as given; since lookups match exactly,
                    // it equals PortVal in both the port and the group case.
                    NotifyLogItem("MUX:OFF " + Port, CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("mux:off " + Port, out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }

                    if (cmdResp.Status == CommandResponse_Status.Success)
                    {
                        //Update the model object's port attributes to reflect this data'
                        if (ExistingPort != null)
                        {
                            ExistingPort.mSourcePort = this.mPortOffName;
                        }
                        else
                        {
                            // Group members are stored as names; any that do not resolve to a port
                            // are skipped rather than failing the call.
                            foreach (String G in ExistingGroup.mPortNames)
                            {
                                ExistingPort = this.Model_GetPort(G);
                                if (ExistingPort != null)
                                {
                                    ExistingPort.mSourcePort = this.mPortOffName;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Read the current source on a port
        /// </summary>
        public CommandResponse GetPortSource(String Port, out String SourcePort, bool FromDevice)
        {
            // Returns the name of the port feeding Port, or the off marker. With FromDevice false,
            // or in demo mode, the cached source is returned; otherwise mux:<port>:sour? is sent.
            // Unlike the numeric getters, a device read here also writes the result into the
            // model.
            CommandResponse cmdResp = new CommandResponse();

            SourcePort = null;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.Message = null;
                cmdResp.ErrorCode = 0;

                MuxModulePort ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port + ", not valid for this module";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    // Log lines are raised whenever FromDevice is set, including in demo mode
                    // where nothing is sent.
                    if (FromDevice)
                    {
                        NotifyLogItem("#Request the source for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("MUX:" + Port + ":SOURce?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice || !FromDevice)
                    {
                        if (ActivePort != null)
                        {
                            SourcePort = ActivePort.mSourcePort;
                        }
                    }
                    else
                    {
                        List<string> strResp;

                        cmdResp = ExecuteDeviceCommand("mux:" + Port + ":sour?", out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                // A reply is accepted only if, after trimming, it is a configured
                                // port name or exactly OFF. OFF is translated into the module's
                                // off marker, so the model uses one value for a disconnected port.
                                // Any other text, including lowercase off, is Invalid and leaves
                                // the model untouched.
                                MuxModulePort ValidPort = this.Model_GetPort(strResp[0].Trim());
                                if (ValidPort != null)
                                {
                                    SourcePort = strResp[0].Trim();
                                    ActivePort.mSourcePort = SourcePort;
                                }
                                else if (strResp[0].Trim() == "OFF")
                                {
                                    SourcePort = this.mPortOffName;
                                    ActivePort.mSourcePort = this.mPortOffName;
                                }
                                else
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Write the forwarding relationship between ports
        /// </summary>
        public CommandResponse ForwardPortConnection(String From, String To)
        {
            // Sets a one-way route so that To takes its signal from From, using mux:for. It
            // requires the forwarding flag and two real ports, and refuses group names. On success
            // only To's cached source changes; From, and any other port that referenced either
            // port, keep their sources, unlike in CreateFullConnection.
            CommandResponse cmdResp = new CommandResponse();

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                if (!this.mForwardCommand_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port Forwarding not supported on this module";
                    cmdResp.ErrorCode = -1;
                    return cmdResp;
                }

                List<string> strResp;

                MuxModulePort Source = this.Model_GetPort(From);
                MuxModulePort Dest = this.Model_GetPort(To);
                if (Source == null || Dest == null)
                {
                    MuxModulePortGroup SourceGroup, DestGroup;
                    SourceGroup = this.Model_GetPortGroup(From);
                    DestGroup = this.Model_GetPortGroup(To);

                    if (SourceGroup != null || DestGroup != null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port groups are not a valid parameters for this command";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;

                        if (Source == null)
                        {
                            cmdResp.Message = "Port: " + From + ", does not exist";
                        }
                        if (Dest == null)
                        {
                            cmdResp.Message = "Port: " + To + ", does not exist";
                        }
                        cmdResp.ErrorCode = -1;
                    }
                }
                else
                {
                    NotifyLogItem("#Forward from port: " + From + " to port: " + To, CommsLogLine_Type.LineComment);
                    NotifyLogItem("MUX:FORward " + From + " " + To, CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("mux:for " + From + " " + To, out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                    // Only an exact Success updates the model, so a device Warning leaves the
                    // route unrecorded.
                    if (cmdResp.Status == CommandResponse_Status.Success)
                    {
                        //Set port forwarding
                        Dest.mSourcePort = Source.PortName;
                    }
                }

            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Configure the equalisation value of a particular port
        /// </summary>
        public CommandResponse SetPortEqualisation(String Port, int Equalisation)
        {
            // Sets a port's equalisation. The checks run in order: the port exists, it supports
            // equalisation, and the value is within its limits. The value is then snapped with
            // GetClosestValue, and the snapped value is what gets logged, sent and cached. If it
            // differs from the request, the result becomes a Warning carrying Warning_ALTERED.
            CommandResponse cmdResp = new CommandResponse();

            MuxModulePort ActivePort;
            List<string> strResp;

            // Records whether snapping changed the request. It is only consulted after a real
            // device accepts the command, so demo mode reports Success even when the value was
            // altered.
            bool ModifiedResponse = false;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mEqualisation_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", does not support configurable equlisation";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mEqualisationLimits.IsInRange(Equalisation))
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Equalisation value is ouside the valid range";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    // Example: if the limits give 6 for a request of 7, Eq is 6 and the device is
                    // sent 6. The caller gets a Warning with Warning_ALTERED, and the model stores
                    // 6.
                    int Eq = (int)ActivePort.mEqualisationLimits.GetClosestValue(Equalisation);
                    if (Eq != Equalisation) { ModifiedResponse = true; }

                    NotifyLogItem("#Set the equalisation value for port: " + Port.ToString() + " to: " + Eq.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:MUX:" + Port.ToString() + ":EQUalisation " + Eq.ToString(), CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port.ToString() + ":equ " + Eq.ToString(), out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            // The warning is set before the reply check, so a reply that does not
                            // start with ok overrides it with Invalid.
                            if (ModifiedResponse)
                            {
                                cmdResp.Status = CommandResponse_Status.Warning;
                                cmdResp.ErrorCode = (int)Error_Warning_Codes.Warning_ALTERED;
                                cmdResp.Message = "Requested setting not available, using nearest value";
                            }

                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                    // Treats any status that compares at or below Warning as accepted, so the
                    // enum's member order decides which results update the model. A device WARNING
                    // reply skips the ok check above and still passes this test.
                    if (cmdResp.Status <= CommandResponse_Status.Warning) //The model follows what the module accepted
                        ActivePort.mEqualisation = Eq;
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Configure the signal amplitude of a particular port
        /// </summary>
        public CommandResponse SetPortAmplitude(String Port, int Amplitude)
        {
            // Same flow as SetPortEqualisation, for amplitude: check the port, amplitude support
            // and range, then snap with GetClosestValue. It then sends conf:mux:<port>:amp, turns
            // a snapped value into a Warning, and caches the value the device was sent.
            CommandResponse cmdResp = new CommandResponse();

            MuxModulePort ActivePort;
            List<string> strResp;

            bool ModifiedResponse = false;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mAmplitude_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", does not support configurable amplitude";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mAmplitudeLimits.IsInRange(Amplitude))
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Amplitude value is ouside the valid range";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    // The request is range-checked before snapping, so an out-of-range value is
                    // rejected rather than moved to the nearest limit.
                    int Amp = (int)ActivePort.mAmplitudeLimits.GetClosestValue(Amplitude);
                    if (Amp != Amplitude) { ModifiedResponse = true; }

                    NotifyLogItem("#Set the amplitude value for port: " + Port.ToString() + " to: " + Amp.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:MUX:" + Port.ToString() + ":AMPlitude " + Amp.ToString(), CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port.ToString() + ":amp " + Amp.ToString(), out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            // Runs only after a real device answered Success; demo mode never
                            // reaches it.
                            if (ModifiedResponse)
                            {
                                cmdResp.Status = CommandResponse_Status.Warning;
                                cmdResp.ErrorCode = (int)Error_Warning_Codes.Warning_ALTERED;
                                cmdResp.Message = "Requested setting not available, using nearest value";
                            }

                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                    // Caches the snapped amplitude, not the caller's request.
                    if (cmdResp.Status <= CommandResponse_Status.Warning) //The model follows what the module accepted
                        ActivePort.mAmplitude = Amp;
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Configure the level of Pre-Emphasis on a particular port
        /// </summary>
        public CommandResponse SetPortPreEmphasis(String Port, int Pre)
        {
            // Pre-emphasis follows the same checking, snapping, warning and caching steps as the
            // other per-port setters, using conf:mux:<port>:pre.
            CommandResponse cmdResp = new CommandResponse();

            MuxModulePort ActivePort;
            List<string> strResp;

            bool ModifiedResponse = false;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mPreEmphasis_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Port: " + Port.ToString() + ", does not support configurable Pre-Emphasis";
                    cmdResp.ErrorCode = -1;
                }
                else if (!ActivePort.mPreEmphasisLimits.IsInRange(Pre))
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Pre-Emphasis value is ouside the valid range";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    // PreCloset holds the snapped value; it is the only pre-emphasis value that is
                    // logged, sent or stored.
                    int PreCloset = (int)ActivePort.mPreEmphasisLimits.GetClosestValue(Pre);
                    if (PreCloset != Pre) { ModifiedResponse = true; }

                    NotifyLogItem("#Set the Pre-Emphasis value for port: " + Port.ToString() + " to: " + PreCloset.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:MUX:" + Port.ToString() + ":PREemphasis " + PreCloset.ToString(), CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port.ToString() + ":pre " + PreCloset.ToString(), out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (ModifiedResponse)
                            {
                                cmdResp.Status = CommandResponse_Status.Warning;
                                cmdResp.ErrorCode = (int)Error_Warning_Codes.Warning_ALTERED;
                                cmdResp.Message = "Requested setting not available, using nearest value";
                            }

                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                    // A Warning, whether from snapping or from the device, still updates the
                    // cache; Invalid and Failed do not.
                    if (cmdResp.Status <= CommandResponse_Status.Warning) //The model follows what the module accepted
                        ActivePort.mPreEmphasis = PreCloset;
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        /// <summary>
        /// Get the connection delay (in seconds) set in the module
        /// </summary>
        public CommandResponse GetConnectionDelay(out int Delay, bool FromDevice)
        {
            // Returns the connection delay in seconds and refuses modules without the feature.
            // With FromDevice false or in demo mode it returns the cached value. Otherwise it
            // parses the single-line reply to conf:mux:delay? as an integer. That device value is
            // returned but not cached here; SyncFromDevice stores it.
            CommandResponse cmdResp = new CommandResponse();
            Delay = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.Message = null;
                cmdResp.ErrorCode = 0;

                if (!this.mConnectDelay_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Connection delay not supported on this module";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    if (FromDevice)
                    {
                        NotifyLogItem("#Request the connection delay (in seconds)", CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:MUX:DELAY?", CommsLogLine_Type.SettingQuery);
                    }

                    // In demo mode the query lines above are still logged, but the answer comes
                    // from the cache.
                    if (this.mDemoDevice || !FromDevice)
                    {
                        Delay = this.mConnectDelay;
                    }
                    else
                    {
                        List<string> strResp;

                        cmdResp = ExecuteDeviceCommand("conf:mux:delay?", out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                // Surrounding whitespace is trimmed, but any extra text on the
                                // line, such as a unit suffix, fails to parse and gives Invalid.
                                if (!Int32.TryParse(strResp[0].Trim(), out Delay))
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Get the amplitude configured on this port
        /// </summary>
        public CommandResponse GetPortAmplitude(String Port, out int Amplitude, bool FromDevice)
        {
            // Reads a port's amplitude from the device or from the cache, following the same
            // pattern as GetConnectionDelay. A group name gets its own message, so callers can
            // tell a group apart from an unknown name. A device value is returned without touching
            // the model.
            CommandResponse cmdResp = new CommandResponse();
            Amplitude = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.Message = null;
                cmdResp.ErrorCode = 0;

                MuxModulePort ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    if (Model_GetPortGroup(Port) != null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", is a group name and is not valid for this command";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", not valid for this module";
                        cmdResp.ErrorCode = -1;
                    }
                }
                else
                {
                    if (FromDevice)
                    {
                        NotifyLogItem("#Request the amplitude setting for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:MUX:" + Port + ":AMPlitude?", CommsLogLine_Type.SettingQuery);
                    }

                    // ActivePort is never null in this branch, so the inner null test never skips
                    // the read.
                    if (this.mDemoDevice || !FromDevice)
                    {
                        if (ActivePort != null)
                        {
                            Amplitude = ActivePort.mAmplitude;
                        }
                    }
                    else
                    {
                        List<string> strResp;

                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port + ":amp?", out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                // The whole trimmed line must be an integer: '-3' parses, '3 dB'
                                // does not.
                                if (!Int32.TryParse(strResp[0].Trim(), out Amplitude))
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Get the equalisation configured on this port
        /// </summary>
        public CommandResponse GetPortEqualisation(String Port, out int Equalisation, bool FromDevice)
        {
            // Equalisation read, built the same way as GetPortAmplitude but using
            // conf:mux:<port>:equ? and the cached mEqualisation.
            CommandResponse cmdResp = new CommandResponse();
            Equalisation = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.Message = null;
                cmdResp.ErrorCode = 0;

                MuxModulePort ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    if (Model_GetPortGroup(Port) != null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", is a group name and is not valid for this command";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", not valid for this module";
                        cmdResp.ErrorCode = -1;
                    }
                }
                else
                {
                    if (FromDevice)
                    {
                        NotifyLogItem("#Request the equalisation setting for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:MUX:" + Port + ":EQUalisation?", CommsLogLine_Type.SettingQuery);
                    }

                    if (this.mDemoDevice || !FromDevice)
                    {
                        if (ActivePort != null)
                        {
                            Equalisation = ActivePort.mEqualisation;
                        }
                    }
                    else
                    {
                        List<string> strResp;

                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port + ":equ?", out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                if (!Int32.TryParse(strResp[0].Trim(), out Equalisation))
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }
        /// <summary>
        /// Get the Pre-Emphasis configured for this port
        /// </summary>
        public CommandResponse GetPortPreEmphasis(String Port, out int Pre, bool FromDevice)
        {
            // Pre-emphasis read, again matching GetPortAmplitude, with conf:mux:<port>:pre? sent
            // to the device.
            CommandResponse cmdResp = new CommandResponse();
            Pre = 0;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.Message = null;
                cmdResp.ErrorCode = 0;

                MuxModulePort ActivePort = Model_GetPort(Port);
                if (ActivePort == null)
                {
                    if (Model_GetPortGroup(Port) != null)
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", is a group name and is not valid for this command";
                        cmdResp.ErrorCode = -1;
                    }
                    else
                    {
                        cmdResp.Status = CommandResponse_Status.Invalid;
                        cmdResp.Message = "Port: " + Port + ", not valid for this module";
                        cmdResp.ErrorCode = -1;
                    }
                }
                else
                {
                    if (FromDevice)
                    {
                        NotifyLogItem("#Request the PreEmphasis setting for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:MUX:" + Port + ":PREemphasis?", CommsLogLine_Type.SettingQuery);
                    }

                    if (this.mDemoDevice || !FromDevice)
                    {
                        if (ActivePort != null)
                        {
                            // The cached value is read through the port's PreEmphasis property,
                            // while SetPortPreEmphasis and SyncFromDevice write mPreEmphasis.
                            Pre = ActivePort.PreEmphasis;
                        }
                    }
                    else
                    {
                        List<string> strResp;

                        cmdResp = ExecuteDeviceCommand("conf:mux:" + Port + ":pre?", out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (strResp != null && strResp.Count == 1)
                            {
                                if (!Int32.TryParse(strResp[0].Trim(), out Pre))
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        /// <summary>
        /// Configure the level of delay between setting a connection and allowing signals/power out (seconds)
        /// </summary>
        public CommandResponse SetConnectionDelay(int Time)
        {
            // Sets the delay in seconds between making a connection and letting signals and power
            // out. It uses the same checks and snapping as the per-port setters: the feature flag,
            // the range from mConnectDelay_Limits, then GetClosestValue. The snapped delay is
            // logged, sent as conf:mux:delay, and cached in mConnectDelay when the result is at or
            // below Warning.
            CommandResponse cmdResp = new CommandResponse();
            List<string> strResp;

            bool ModifiedResponse = false;

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                if (!this.mConnectDelay_Present)
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Module does not support configurable connection delay";
                    cmdResp.ErrorCode = -1;
                }
                else if (!this.mConnectDelay_Limits.IsInRange(Time))
                {
                    cmdResp.Status = CommandResponse_Status.Invalid;
                    cmdResp.Message = "Connection delay value is ouside the valid range";
                    cmdResp.ErrorCode = -1;
                }
                else
                {
                    // A request of 0 goes through the same range check; whether 0 is allowed
                    // depends only on the configured limits.
                    int DelayCloset = (int)this.mConnectDelay_Limits.GetClosestValue(Time);
                    if (DelayCloset != Time) { ModifiedResponse = true; }

                    NotifyLogItem("#Set the connection delay to: " + DelayCloset.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:MUX:DELAY " + DelayCloset.ToString(), CommsLogLine_Type.Command);

                    if (!this.mDemoDevice)
                    {
                        cmdResp = ExecuteDeviceCommand("conf:mux:delay " + DelayCloset.ToString(), out strResp);

                        if (cmdResp.Status == CommandResponse_Status.Success)
                        {
                            if (ModifiedResponse)
                            {
                                cmdResp.Status = CommandResponse_Status.Warning;
                                cmdResp.ErrorCode = (int)Error_Warning_Codes.Warning_ALTERED;
                                cmdResp.Message = "Requested setting not available, using nearest value";
                            }

                            if (strResp != null && strResp.Count == 1)
                            {
                                if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    cmdResp.Status = CommandResponse_Status.Invalid;
                                    cmdResp.ErrorCode = -1;
                                    cmdResp.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                    }
                    if (cmdResp.Status <= CommandResponse_Status.Warning) //The model follows what the module accepted
                        this.mConnectDelay = DelayCloset;
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        /// <summary>
        /// Set the module back to default conditions
        /// </summary>
        public CommandResponse SetDefaultState()
        {
            // Resets the module with conf:def state and, once the device answers Success, re-reads
            // the whole model through SyncFromDevice. Demo mode only logs the command and leaves
            // the model as it is.
            CommandResponse cmdResp = new CommandResponse();

            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                NotifyLogItem("#Set module to default state", CommsLogLine_Type.LineComment);
                NotifyLogItem("CONFig:DEFault STATE", CommsLogLine_Type.Command);

                if (!this.mDemoDevice)
                {
                    List<string> strResp;

                    cmdResp = ExecuteDeviceCommand("conf:def state", out strResp);

                    // The resync runs once the device answered Success, even if the ok check has
                    // just marked the result Invalid. Its own result is discarded, so the caller
                    // sees only the reset command's outcome.
                    if (cmdResp.Status == CommandResponse_Status.Success)
                    {
                        if (strResp != null && strResp.Count == 1)
                        {
                            if (strResp[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            cmdResp.Status = CommandResponse_Status.Invalid;
                            cmdResp.ErrorCode = -1;
                            cmdResp.Message = "Invalid response from device";
                        }

                        //Sync local
                        this.SyncFromDevice();
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        //Model infomation functions
        /// <summary>
        /// Returns a list of port and their current configuration
        /// </summary>
        /// <returns></returns>
        public List<MuxModulePort> Model_GetPortData()
        {
            // Returns the model's own list rather than a copy, so changes made by callers alter
            // the state every command reads.
            return this.mPorts;
        }
        /// <summary>
        /// Returns a list of port groups and their current configuration
        /// </summary>
        /// <returns></returns>
        public List<MuxModulePortGroup> Model_GetPortGroupData()
        {
            // Also the live list; null until groups are configured.
            return this.mPortGroups;
        }
        /// <summary>
        /// Returns a list of module measurements and their current configuration
        /// </summary>
        public List<ModuleMeasurement> Model_GetMeasurements()
        {
            // Also the live list; null until measurements are configured.
            return this.mMeasurements;
        }

        //Properties
        public AttachedDevice Device
        {
            get { return this.mDevice; }
            // Assigning a device also captures its DeviceTarget for ConnectionMethod; assigning
            // null throws, because value is dereferenced here.
            set { 
                this.mDevice = value;
                this.mDeviceConnection = this.mDevice.DeviceTarget;
            }
        }
        public DeviceIdentity IdentityInfo
        {
            // Reads straight from the device, so it throws until Device has been assigned.
            get { return this.mDevice.IdentityInfo; }
        }
        /// <summary>
        /// Returns true only when a device is assigned, its connection type is not the enum's
        /// default value, and its own CheckComms call succeeds. The checks short-circuit in that
        /// order, so no comms check runs without a device.
        /// </summary>
        public bool CheckConnection()
        {
            if (this.mDevice == null || this.mDevice.ConnectionType == default(Device_ConnectionType)) { return false; }
            if (!this.mDevice.CheckComms()) { return false; }
            return true;
        }

        /// <summary>
        /// Can be changed at any time; each command reads the flag when deciding whether to send,
        /// so a change takes effect from the next call.
        /// </summary>
        public bool DemoMode { get { return this.mDemoDevice; } set { this.mDemoDevice = value; } }

        public ConfigHeaderInfo ConfigHeader { get { return this.mConfigHeader; } }

        /// <summary>
        /// Target captured when Device was last assigned.
        /// </summary>
        public EnumeratedDeviceTarget ConnectionMethod { get { return this.mDeviceConnection; } }

        public int PortNameDisplayWidth { get { return this.mPortNameDisplayWidth; } }
        public int PortNameDisplayHeight { get { return this.mPortNameDisplayHeight; } }

        /// <summary>
        /// Value written into a port's cached source to mean off; compare GetPortSource results
        /// against it.
        /// </summary>
        public String PortOffName { get { return this.mPortOffName; } }

        public bool SupportsConnectionDelay { get { return this.mConnectDelay_Present; } }

        public bool SupportsForwardCommand { get { return this.mForwardCommand_Present; } }

        public bool SupportsSataOff { get { return this.mSataOff_Present; } }

        /// <summary>
        /// Null unless configured; only meaningful when SupportsConnectionDelay is true.
        /// </summary>
        public ModuleRangeParam ConnectionDelayLimits { get { return this.mConnectDelay_Limits; } }

        /// <summary>
        /// Runs the self-test query *tst? and returns its reply lines. Demo mode returns a single
        /// 'OK' line. On a real device the lines are returned whenever there are any, even when the
        /// first one is FAIL; only a missing or empty reply is Invalid.
        /// </summary>
        public CommandResponse GetTestState(out List<string> TestState)
        {
            CommandResponse cmdResp = new CommandResponse();
            TestState = null;
            try
            {
                cmdResp.Status = CommandResponse_Status.Success;
                cmdResp.ErrorCode = 0;
                cmdResp.Message = null;

                if (this.mDemoDevice)
                {
                    TestState = new List<String>();
                    TestState.Add("OK");
                }
                else
                {
                    List<string> strResp;

                    cmdResp = ExecuteDeviceCommand("*tst?", out strResp);

                    // Overrides the status from ExecuteDeviceCommand, so a reply starting with
                    // FAIL, which that method marks Failed, still has its lines returned as the
                    // test result.
                    cmdResp.Status = CommandResponse_Status.Success;

                    if (cmdResp.Status == CommandResponse_Status.Success || cmdResp.Status == CommandResponse_Status.Failed)
                    {

                        if (strResp != null && strResp.Count > 0)
                        {
                            cmdResp.Status = CommandResponse_Status.Success;
                            cmdResp.ErrorCode = 0;
                            cmdResp.Message = null;

                            if (strResp != null && strResp.Count > 0)
                            {
                                // Example: the reply 'FAIL', 'Port A2', 'Port B1' returns just the
                                // two port lines. A lone 'FAIL' line is kept, and a line such as
                                // 'FAIL: 0x01' is not removed, because only an exact trimmed FAIL
                                // matches.
                                if (strResp.Count > 1 && strResp[0].Trim() == "FAIL")
                                {
                                    //Remove first line if 2 or more lines
                                    strResp.RemoveAt(0);
                                }

                                // Hands out the reply list itself, after the optional removal of
                                // its first line.
                                TestState = strResp;
                            }
                            else
                            {
                                cmdResp.Status = CommandResponse_Status.Invalid;
                                cmdResp.ErrorCode = -1;
                                cmdResp.Message = "No response from device";
                            }
                        }
                        else
                        {
                            cmdResp.Status = CommandResponse_Status.Invalid;
                            cmdResp.ErrorCode = -1;
                            cmdResp.Message = "No response from device";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cmdResp = new CommandResponse();

                cmdResp.ErrorCode = -1;
                cmdResp.Message = ex.Message;
                cmdResp.Status = CommandResponse_Status.Invalid;
            }

            return cmdResp;
        }

        //Event Handlers
        public delegate void ScriptLineSent_Handler(String Text, CommsLogLine_Type Type);
    }
}
