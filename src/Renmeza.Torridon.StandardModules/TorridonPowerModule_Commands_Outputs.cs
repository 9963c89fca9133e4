/*
 * Reads and sets a power module's output-side values over its text command channel: output
 * measurements, port temperature, current and power, run-interrupt and cable status, DC level,
 * output voltage limits and pattern repeat count. Each method starts from a Success response and
 * checks the module model (ports, measurements, feature flags). On a demo device it answers from
 * the model or with zeros; otherwise it sends a short command through ExecuteDeviceCommand and
 * parses the reply lines by locating a unit suffix, separator or "ok" prefix. A failed device
 * call's own response is returned as it stands, and a malformed reply becomes Invalid with error
 * code -1. Any exception is caught and turned into an Invalid response carrying its message. The
 * setters write the new value into the port model before the device call, and the DC level and
 * limit getters can answer from that cached model instead of the device.
 */
namespace Renmeza.Torridon.StandardModules {
    using System;
    using Renmeza.Torridon.Devices;
    using System.Reflection;
    using System.Collections.Generic;
    using Renmeza.Torridon.Helpers;
    using System.Globalization;

    public partial class TorridonPowerModule : ITorridonBaseModule {

        /// <summary>
        /// Sends "meas:out?" and turns each reply line into a voltage or current item for port 0 or
        /// port 1. Two reply formats are handled, chosen by mPamFeatureSetFlag: "name ... = value
        /// unit" or "name voltage: value unit". On a demo device the list is empty and the status
        /// is Success; it stays null when the device call fails.
        /// </summary>
        public CommandResponse GetOutputMeasurements(out List<TorridonPowerModule.OutputMeasurementValue> MeasureItems) {
            CommandResponse response = new CommandResponse();
            // The out list is null until a non-empty live reply arrives, so callers must check the
            // status and null before reading it.
            MeasureItems = null;
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                // Demo devices report no measurements at all, just an empty list with Success.
                if (mDemoDevice == true) {
                    MeasureItems = new List<OutputMeasurementValue>();
                }
                else {
                    CommandResponse cresp;
                    List<string> subresp = null;

                    // Shared by every branch below: the position of the separator and the value
                    // text left after the unit is removed.
                    int posLastVal = 0; 
                    string strVal = null;

                    // The command takes no port argument; one reply is expected to carry lines for
                    // every port.
                    cresp = ExecuteDeviceCommand("meas:out?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        // An empty or missing reply is not treated as "no outputs" but as an
                        // Invalid response, with MeasureItems left null.
                        if (subresp != null && subresp.Count > 0) {
                            MeasureItems = new List<TorridonPowerModule.OutputMeasurementValue>();
                            foreach (string item in subresp) {
                                OutputMeasurementValue measItem;
                                // Lowercasing lets the "mv"/"ua" and " voltage"/" current" tests
                                // match whatever case the device sends. The port name is compared
                                // as stored, so it only matches at position 0 if it has no
                                // upper-case letters.
                                string textItem = item.ToLower();
                                // In this format a line that matches none of the four tests is
                                // skipped without error, unlike the other format, which stops at
                                // the first unknown line.
                                if (mPamFeatureSetFlag)
                                {
                                    // Port 1 is tested before port 0, so a line that begins with
                                    // both names is credited to port 1. "mv" anywhere in the line
                                    // marks it as voltage.
                                    if (textItem.IndexOf(Model_GetPort(1).PortName) == 0 && textItem.Contains("mv"))
                                    {
                                        posLastVal = textItem.IndexOf('=');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        // Removes the two-letter unit. For example, "… = 5000mv"
                                        // gives "5000mv" after the '=' and the trim, then "5000".
                                        // A value shorter than two characters throws, and that
                                        // ends up in the catch below.
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(1).PortName;
                                        measItem.MeasType = OutputMeasureType.Voltage;
                                        // Voltage is parsed as a whole number with the current
                                        // culture, so a reading such as "5000.5" throws
                                        // FormatException and the whole call becomes Invalid.
                                        measItem.Value = Convert.ToInt32(strVal);
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(1).PortName) == 0 && textItem.Contains("ua"))
                                    {
                                        posLastVal = textItem.IndexOf('=');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(1).PortName;
                                        measItem.MeasType = OutputMeasureType.Current;
                                        // Current is parsed with the invariant culture, so a '.'
                                        // decimal point is accepted whatever the machine's locale.
                                        measItem.Value = (float)Convert.ToDouble(strVal, CultureInfo.InvariantCulture);
                                        // Worked case: "… = 1500ua" gives "1500", then 1500.0 /
                                        // 1000 = 1.5 mA, so both formats report current in the
                                        // same unit.
                                        measItem.Value /= 1000; //Convert to mA
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(0).PortName) == 0 && textItem.Contains("mv"))
                                    {
                                        posLastVal = textItem.IndexOf('=');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(0).PortName;
                                        measItem.MeasType = OutputMeasureType.Voltage;
                                        measItem.Value = Convert.ToInt32(strVal);
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(0).PortName) == 0 && textItem.Contains("ua"))
                                    {
                                        posLastVal = textItem.IndexOf('=');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(0).PortName;
                                        measItem.MeasType = OutputMeasureType.Current;
                                        measItem.Value = (float)Convert.ToDouble(strVal, CultureInfo.InvariantCulture);
                                        measItem.Value /= 1000; //Convert to mA
                                        MeasureItems.Add(measItem);
                                    }
                                }
                                else
                                {
                                    // This format puts the quantity after the port name, for
                                    // example "<name> voltage: 5000mv", and the value follows a
                                    // ':' rather than '='.
                                    if (textItem.IndexOf(Model_GetPort(1).PortName + " voltage") == 0)
                                    {
                                        // IndexOf finds the first ':' in the line, so the value is
                                        // everything after it, with the two-letter unit cut off
                                        // next.
                                        posLastVal = textItem.IndexOf(':');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(1).PortName;
                                        measItem.MeasType = OutputMeasureType.Voltage;
                                        measItem.Value = Convert.ToInt32(strVal);
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(1).PortName + " current") == 0)
                                    {
                                        posLastVal = textItem.IndexOf(':');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(1).PortName;
                                        measItem.MeasType = OutputMeasureType.Current;
                                        // Unlike the '=' format, no /1000 is applied here: the
                                        // number is stored as the device sent it.
                                        measItem.Value = (float)Convert.ToDouble(strVal, CultureInfo.InvariantCulture);
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(0).PortName + " voltage") == 0)
                                    {
                                        posLastVal = textItem.IndexOf(':');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(0).PortName;
                                        measItem.MeasType = OutputMeasureType.Voltage;
                                        measItem.Value = Convert.ToInt32(strVal);
                                        MeasureItems.Add(measItem);
                                    }
                                    else if (textItem.IndexOf(Model_GetPort(0).PortName + " current") == 0)
                                    {
                                        posLastVal = textItem.IndexOf(':');
                                        strVal = textItem.Substring(posLastVal + 1).Trim();
                                        strVal = strVal.Substring(0, strVal.Length - 2);
                                        measItem = new OutputMeasurementValue();
                                        measItem.PortName = Model_GetPort(0).PortName;
                                        measItem.MeasType = OutputMeasureType.Current;
                                        measItem.Value = (float)Convert.ToDouble(strVal, CultureInfo.InvariantCulture);
                                        MeasureItems.Add(measItem);
                                    }
                                    else
                                    {
                                        // The first line that fits no known pattern ends the loop
                                        // with Invalid. Items already added stay in MeasureItems,
                                        // so a partial list can come back with an Invalid status.
                                        response.Status = CommandResponse_Status.Invalid;
                                        response.ErrorCode = -1;
                                        response.Message = "Invalid response from device";
                                        break;
                                    }
                                }
                               
                            }
                        }
                        else {
                            // Reached when the device answered Success but sent no lines.
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else {
                        // The device layer's own failure response is passed up unchanged, so its
                        // status, code and message reach the caller.
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                // A fresh response replaces any warning or partial status set earlier;
                // MeasureItems keeps whatever was added before the throw.
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Reads one temperature, in whole degrees, for the named measurement with "meas:temp
        /// &lt;name&gt;?" and expects a single line such as "35 C". The name must exist in the
        /// module's measurement list with type "SelfTemperature".
        /// </summary>
        public CommandResponse GetPortTemperatureMeasurement(string Measurement, out int Temperature) {
            CommandResponse response = new CommandResponse();
            Temperature = 0;
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;
                List<string> subresp;

                // Looked up before the checks below. The result is only used once the module is
                // known to have any measurements at all.
                ModuleMeasurement meas = Model_GetMeasurement(Measurement, "SelfTemperature");

                // The order of the checks decides the message: no measurement list at all, then an
                // unknown name, then a name of the wrong type.
                if (mMeasurements == null || mMeasurements.Count == 0) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support measurements";
                    response.ErrorCode = -1;
                }
                else if (meas == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support temperature measurement: " + Measurement;
                    response.ErrorCode = -1;
                }
                else if (meas.mType != "SelfTemperature") {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Measurement: " + Measurement + ", is not a port temperature measurement";
                    response.ErrorCode = -1;
                }
                else if (mDemoDevice == true) {
                    NotifyLogItem("#Request port temperature: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure:TEMPerature " + Measurement + "?", CommsLogLine_Type.StatusQuery);
                    Temperature = 0;
                }
                else {
                    // The measurement name is put into the command as given, with no case change
                    // or escaping.
                    cresp = ExecuteDeviceCommand("meas:temp " + Measurement + "?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        if (subresp != null && subresp.Count == 1) {
                            // The first 'c' in the lowercased line marks the end of the number.
                            // For "35 C" it is at index 3, so "35 " is trimmed and parsed to 35.
                            int idxV = subresp[0].ToLower().IndexOf("c");
                            if (idxV != -1) {
                                // TryParse leaves Temperature at 0 on failure, so a rejected reply
                                // still reads as 0 alongside the Invalid status.
                                if (!Int32.TryParse(subresp[0].Substring(0, idxV).Trim(), out Temperature)) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else {
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }


        /// <summary>
        /// Reads one port current as a whole number of milliamps with "meas:cur &lt;name&gt;?". The
        /// name must be a known measurement of type "Current", and the reply must be a single line
        /// such as "120 mA".
        /// </summary>
        public CommandResponse GetPortCurrentMeasurement(string Measurement, out int Current) {
            CommandResponse response = new CommandResponse();
            Current = 0;
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;
                List<string> subresp;

                // Same three-step validation as the temperature read, keyed on the type "Current".
                ModuleMeasurement meas = Model_GetMeasurement(Measurement, "Current");

                if (mMeasurements == null || mMeasurements.Count == 0) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support measurements";
                    response.ErrorCode = -1;
                }
                else if (meas == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support measurement: " + Measurement;
                    response.ErrorCode = -1;
                }
                else if (meas.mType != "Current") {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Measurement: " + Measurement + ", is not a port current measurement";
                    response.ErrorCode = -1;
                }
                else if (mDemoDevice == true) {
                    NotifyLogItem("#Request port current: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure:CURrent " + Measurement + "?", CommsLogLine_Type.StatusQuery);
                    Current = 0;
                }
                else {
                    cresp = ExecuteDeviceCommand("meas:cur " + Measurement + "?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        if (subresp != null && subresp.Count == 1) {
                            // The number is taken from the text before the first "ma". For example
                            // "120 mA" gives "120 ", which parses to 120; a decimal value such as
                            // "120.5 mA" fails TryParse and becomes Invalid.
                            int idxV = subresp[0].ToLower().IndexOf("ma");
                            if (idxV != -1) {
                                if (!Int32.TryParse(subresp[0].Substring(0, idxV).Trim(), out Current)) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else {
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Reads the module's pending run interrupts with "run:int?" and hands back the single
        /// reply line as is, without parsing it.
        /// </summary>
        public CommandResponse CheckRunInterruptStatus(out string InterruptList) {
            CommandResponse response = new CommandResponse();
            InterruptList = "";
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                // Supported when either the triggering or the pre-trigger offset feature is
                // present; only a module with neither is rejected.
                if ((mTriggering_Present == false) && (mPreTriggerOffset_Present == false)) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support run inturrupts";
                    response.ErrorCode = -1;
                }
                else if (mDemoDevice == true) {
                    NotifyLogItem("#Request interrupt values", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("RUN:INTurrupt?", CommsLogLine_Type.StatusQuery);
                    InterruptList = "";
                }
                else {
                    // The live path writes the same two log lines as the demo path before sending
                    // the shorter command form.
                    NotifyLogItem("#Request interrupt values", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("RUN:INTurrupt?", CommsLogLine_Type.StatusQuery);

                    CommandResponse cresp;
                    List<string> subresp;

                    cresp = ExecuteDeviceCommand("run:int?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        if (subresp != null && subresp.Count == 1) {
                            // The raw line is returned unchanged, so the caller is left to split
                            // or interpret its contents.
                            InterruptList = subresp[0];
                        }
                        else {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else {
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Queries the fixture mode with "conf:fix?", returns it uppercased and maps it to a
        /// CableStatus stored on the module. mCableChange is raised when that mapped status differs
        /// from the previous one.
        /// </summary>
        public CommandResponse CheckCableStatus(out string CurrentMode) {
            CommandResponse response = new CommandResponse();
            CurrentMode = "";
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                // Only a detection value of exactly 1 rejects the call; every other value carries
                // on to the query.
                if (mIntelligentFixture_Detection == 1) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support intelligent fixture detection";
                    response.ErrorCode = -1;
                }
                else if (mDemoDevice == true) {
                    NotifyLogItem("#Request current mode of intelligent cable", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("CONF:FIXture?", CommsLogLine_Type.StatusQuery);
                    CurrentMode = "";
                }
                else {
                    NotifyLogItem("#Request current mode of intelligent fixture", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("CONF:FIXture?", CommsLogLine_Type.StatusQuery);

                    CommandResponse cresp;
                    List<string> subresp;

                    cresp = ExecuteDeviceCommand("conf:fix?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        if (subresp != null && subresp.Count == 1) {
                            // Uppercasing makes the mode comparison below case-insensitive; the
                            // caller also receives the uppercased text.
                            CurrentMode = subresp[0].ToUpper();
                            CableStatus cableStatus = CableStatus.Unknown;
                            // Any reply other than the accepted spellings maps to Unknown, and
                            // that mapped Unknown is still compared and stored like a real mode.
                            if (CurrentMode == "LEGACY"){
                                cableStatus = CableStatus.Legacy;
                            }
                            else if (CurrentMode == "OVERRIDE" || CurrentMode == "OVERRRIDE"){
                                cableStatus = CableStatus.Override;
                            }
                            // Compares before the store on the next step, so the old status is
                            // still available. For example, stored Legacy and a reply of
                            // "override" give Override, which differs, so mCableChange becomes
                            // true. This method only sets the flag and never clears it.
                            if (cableStatus != mCableStatus){
                                mCableChange = true;
                            }
                            // Stored on every valid reply, even when unchanged, so the next call
                            // compares against the latest mode.
                            mCableStatus = cableStatus;
                        }
                        else {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else{
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Reads one port power as a whole number of milliwatts with "meas:pow &lt;name&gt;?". The
        /// name must be a known measurement of type "Power", and the reply must be a single line
        /// such as "250 mW".
        /// </summary>
        public CommandResponse GetPortPowerMeasurement(string Measurement, out int Power) {
            CommandResponse response = new CommandResponse();
            Power = 0;
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;
                List<string> subresp;

                // Same validation order as the temperature and current reads, keyed on the type
                // "Power".
                ModuleMeasurement meas = Model_GetMeasurement(Measurement, "Power");

                if (mMeasurements == null || mMeasurements.Count == 0) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support measurements";
                    response.ErrorCode = -1;
                }
                else if (meas == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support measurement: " + Measurement;
                    response.ErrorCode = -1;
                }
                else if (meas.mType != "Power") {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Measurement: " + Measurement + ", is not a port power measurement";
                    response.ErrorCode = -1;
                }
                else if (mDemoDevice == true) {
                    NotifyLogItem("#Request port power: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure:POWer " + Measurement + "?", CommsLogLine_Type.StatusQuery);
                    Power = 0;
                }
                else {
                    cresp = ExecuteDeviceCommand("meas:pow " + Measurement + "?", out subresp);
                    if (cresp.Status == CommandResponse_Status.Success) {
                        if (subresp != null && subresp.Count == 1) {
                            // The text before the first "mw" is the value. For example "250 mW"
                            // gives "250 ", which parses to 250.
                            int idxV = subresp[0].ToLower().IndexOf("mw");
                            if (idxV != -1) {
                                if (!Int32.TryParse(subresp[0].Substring(0, idxV).Trim(), out Power)) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else {
                        return cresp;
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Returns a port's DC voltage setting in millivolts, either from the cached port model or,
        /// when FromDevice is true on a live module, from the device with "sig:&lt;port&gt;:volt?".
        /// A good device reply also refreshes the cache.
        /// </summary>
        public CommandResponse GetPortDcLevel(string Port, out int Voltage, bool FromDevice) {
            CommandResponse response = new CommandResponse();
            Voltage = 0;
            try {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;

                CommandResponse cresp;
                // Only a single port name is accepted. A name that resolves to a port group
                // instead gets its own error message, so the caller can tell the two cases apart.
                PowerModulePort port = Model_GetPort(Port);
                if (port == null) {
                    if (Model_GetPortGroup(Port) != null) {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", is a group name and is not valid for this command";
                        response.ErrorCode = -1;
                    }
                    else {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", not valid for this module";
                        response.ErrorCode = -1;
                    }
                }
                else {
                    // Log lines are written whenever FromDevice is true, including on a demo
                    // device, where the value still comes from the model.
                    if (FromDevice == true) {
                        NotifyLogItem("#Request the DC voltage setting for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("SIGnal:" + Port + ":VOLTage?", CommsLogLine_Type.SettingQuery);
                    }

                    // With FromDevice false no command is sent even on a live module, so the
                    // answer is only as fresh as the last set or device read.
                    if (mDemoDevice == true || FromDevice == false) {
                        if (port != null) {
                            Voltage = port.mDcVoltage;
                        }
                    }
                    else {
                        List<string> subresp;
                        // The port name goes into the command exactly as the caller passed it.
                        cresp = ExecuteDeviceCommand("sig:" + Port + ":volt?", out subresp);
                        if (cresp.Status == CommandResponse_Status.Success) {
                            //expected answer with no error is "<voltage> mV" - 600 mV <Default>
                            if (subresp != null && subresp.Count == 1) {
                                int idxV = subresp[0].ToLower().IndexOf("mv");
                                if (idxV != -1) {
                                    // For "600 mV", IndexOf("mv") on the lowercased line is 4, and
                                    // "600" parses to 600.
                                    if (Int32.TryParse(subresp[0].Substring(0, idxV).Trim(), out Voltage)) {
                                        // The cache is updated only on a clean parse, so a
                                        // malformed reply leaves the previous cached value in
                                        // place.
                                        port.mDcVoltage = Voltage;
                                    }
                                    else {
                                        response.Status = CommandResponse_Status.Invalid;
                                        response.ErrorCode = -1;
                                        response.Message = "Invalid response from device";
                                    }
                                }
                                else {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            return cresp;
                        }
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Returns a port's output voltage limit in millivolts, from the cached port model or, when
        /// FromDevice is true on a live module, from the device with
        /// "conf:out:lim:&lt;port&gt;:volt?". A good device reply refreshes the cache.
        /// </summary>
        public CommandResponse GetPortVoltageLimit(string Port, out int Voltage, bool FromDevice) {
            CommandResponse response = new CommandResponse();
            Voltage = 0;
            try {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;

                CommandResponse cresp;
                PowerModulePort port = Model_GetPort(Port);
                if (port == null) {
                    if (Model_GetPortGroup(Port) != null) {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", is a group name and is not valid for this command";
                        response.ErrorCode = -1;
                    }
                    else {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", not valid for this module";
                        response.ErrorCode = -1;
                    }
                }
                else if (mOutputVoltageLimit_Present == false) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support output voltage limits";
                    response.ErrorCode = -1;
                }
                else {
                    if (FromDevice == true) {
                        NotifyLogItem("#Request the output voltage limit level for port: " + Port, CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:OUTput:LIMit:" + Port + ":VOLTage?", CommsLogLine_Type.SettingQuery);
                    }

                    // Demo mode, or FromDevice false, answers from port.mOutputVoltageLimit
                    // without any device traffic.
                    if (mDemoDevice == true || FromDevice == false) {
                        if (port != null) {
                            Voltage = port.mOutputVoltageLimit;
                        }
                    }
                    else {
                        List<string> subresp;
                        cresp = ExecuteDeviceCommand("conf:out:lim:" + Port + ":volt?", out subresp);
                        if (cresp.Status == CommandResponse_Status.Success) {
                            //expected answer with no error is "<voltage> mV" - 600 mV <Default>
                            if (subresp != null && subresp.Count == 1) {
                                int idxV = subresp[0].ToLower().IndexOf("mv");
                                if (idxV != -1) {
                                    // Parsed the same way as the DC level: the text before the
                                    // first "mv", trimmed, as a whole number of millivolts.
                                    if (Int32.TryParse(subresp[0].Substring(0, idxV).Trim(), out Voltage)) {
                                        // Only a successful parse overwrites the cached limit.
                                        port.mOutputVoltageLimit = Voltage;
                                    }
                                    else {
                                        response.Status = CommandResponse_Status.Invalid;
                                        response.ErrorCode = -1;
                                        response.Message = "Invalid response from device";
                                    }
                                }
                                else {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            return cresp;
                        }
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Sets a variable port's output voltage limit in millivolts. The request is checked
        /// against the port's VoltageLimits and moved to the closest allowed value, which is stored
        /// in the model and then sent with "conf:out:lim:&lt;port&gt;:volt &lt;value&gt;".
        /// </summary>
        public CommandResponse SetPortVoltageLimit(string Port, int Voltage) {
            CommandResponse response = new CommandResponse();
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;

                PowerModulePort port = Model_GetPort(Port);
                if (port == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    response.ErrorCode = -1;
                }
                else if (port.PortType != PowerModulePort.PowerModulePortType.VARIABLE) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port.ToString() + ", does not support output limits";
                    response.ErrorCode = -1;
                }
                else if (port.VoltageLimits.IsInRange(Voltage) == false) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Voltage value is ouside the valid range";
                    response.ErrorCode = -1;
                }
                else {
                    bool Adjusted = false;
                    // An in-range value can still be moved onto the closest allowed value. For
                    // example, if the nearest allowed value to 1234 were 1200, 1200 is stored and
                    // sent and Adjusted becomes true.
                    int NewVoltage = (int)port.VoltageLimits.GetClosestValue(Voltage);
                    if (NewVoltage != Voltage) {
                        Adjusted = true;
                    }

                    NotifyLogItem("#Set the voltage output limit for port: " + Port.ToString() + " to: " + NewVoltage.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:OUTput:LIMit:" + Port.ToString() + ":VOLTage " + NewVoltage.ToString(), CommsLogLine_Type.Command);

                    // The model is written before the device call, so it holds the new limit even
                    // if the device later rejects it or the call fails. The demo path relies on
                    // this being its only effect.
                    port.mOutputVoltageLimit = NewVoltage;

                    // Demo devices skip the device call and return Success even when the value was
                    // adjusted; the Warning below is only raised on the live path.
                    if (mDemoDevice == false) {
                        List<string> subresp;
                        cresp = ExecuteDeviceCommand("conf:out:lim:" + Port.ToString() + ":volt " + NewVoltage.ToString(), out subresp);
                        if (cresp.Status == CommandResponse_Status.Success) {
                            // Warning code 45 tells the caller the stored value differs from the
                            // request. A bad reply checked next replaces it with Invalid.
                            if (Adjusted == true) {
                                response.Status = CommandResponse_Status.Warning;
                                response.ErrorCode = 45;
                                response.Message = "Requested setting not available, using nearest value";
                            }

                            if (subresp != null && subresp.Count == 1) {
                                // The trimmed, lowercased reply must start with "ok": "OK" passes,
                                // while "error" or " x ok" fails with Invalid.
                                if (subresp[0].Trim().ToLower().IndexOf("ok") != 0) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            return cresp;
                        }
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Sets a variable port's DC voltage in millivolts. The request is range-checked and moved
        /// to the closest allowed value, which is stored in port.mDcVoltage and then sent with
        /// "sig:&lt;port&gt;:volt &lt;value&gt;".
        /// </summary>
        public CommandResponse SetPortDcLevel(string Port, int Voltage) {
            CommandResponse response = new CommandResponse();
            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;

                PowerModulePort port = Model_GetPort(Port);
                if (port == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    response.ErrorCode = -1;
                }
                else if (port.PortType != PowerModulePort.PowerModulePortType.VARIABLE) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port.ToString() + ", does not support configurable DC level";
                    response.ErrorCode = -1;
                }
                else if (port.VoltageLimits.IsInRange(Voltage) == false) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Voltage value is ouside the valid range";
                    response.ErrorCode = -1;
                }
                else {
                    bool Adjusted = false;
                    // The closest allowed value is cast to int, and any difference from the
                    // request marks the setting as Adjusted for the later warning.
                    int NewVoltage = (int)port.VoltageLimits.GetClosestValue(Voltage);
                    if (NewVoltage != Voltage) {
                        Adjusted = true;
                    }

                    NotifyLogItem("#Set the voltage value for port: " + Port.ToString() + " to: " + NewVoltage.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("SIGnal:" + Port.ToString() + ":VOLTage " + NewVoltage.ToString(), CommsLogLine_Type.Command);

                    // Cached before the device call, so a later GetPortDcLevel with FromDevice
                    // false returns this value whatever the device answered.
                    port.mDcVoltage = NewVoltage;

                    if (mDemoDevice == false) {
                        List<string> subresp;
                        cresp = ExecuteDeviceCommand("sig:" + Port.ToString() + ":volt " + NewVoltage.ToString(), out subresp);
                        if (cresp.Status == CommandResponse_Status.Success) {
                            // The adjusted-value warning, code 45, is only reported when the
                            // device call itself succeeded on a live module.
                            if (Adjusted == true) {
                                response.Status = CommandResponse_Status.Warning;
                                response.ErrorCode = 45;
                                response.Message = "Requested setting not available, using nearest value";
                            }

                            if (subresp != null && subresp.Count == 1) {
                                // The reply must start with "ok" after trimming and lowercasing,
                                // or the result becomes Invalid even if a warning was set just
                                // before.
                                if (subresp[0].Trim().ToLower().IndexOf("ok") != 0) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            return cresp;
                        }
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Sets one pattern repeat count for the whole module, sent with "pat:rep &lt;count&gt;".
        /// The range comes from the first port, and the value is copied into every port's model.
        /// </summary>
        public CommandResponse SetPatternRepeats(int Count) {
            CommandResponse response = new CommandResponse();

            try {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse cresp;

                //Check if there is an explicit repeat count range to apply
                PowerModulePort firstPort = mPorts[0];
                // An empty port list makes mPorts[0] throw, which the catch turns into an Invalid
                // response with the exception message.
                if (firstPort.mPatternRepeatLimits == null) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Module does not support pattern repeat count setting";
                    response.ErrorCode = -1;

                    //Applies to all ports
                    foreach (PowerModulePort port in mPorts) {
                        port.mPatternRepeatCount = Count;
                    }
                }
                else if (firstPort.mPatternRepeatLimits.IsInRange(Count) == false && Count != -1) {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Repeat count of: " + Count.ToString() + " is outside the valid range";
                    response.ErrorCode = -1;
                }
                else {
                    NotifyLogItem("#Set the pattern repeat count to: " + Count.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("PATtern:REPeat " + Count.ToString(), CommsLogLine_Type.Command);

                    //Applies to all ports
                    foreach (PowerModulePort port in mPorts) {
                        // All ports receive the count before the device call, so the model keeps
                        // it even if the device reply is bad.
                        port.mPatternRepeatCount = Count;
                    }

                    // Demo devices stop after the model update and return Success.
                    if (mDemoDevice == false) {
                        List<string> subresp;
                        cresp = ExecuteDeviceCommand("pat:rep " + Count.ToString(), out subresp);
                        if (cresp.Status == CommandResponse_Status.Success) {
                            if (subresp != null && subresp.Count == 1) {
                                // The device must answer a single line starting with "ok";
                                // anything else becomes Invalid, while the ports keep the new
                                // count.
                                if (subresp[0].Trim().ToLower().IndexOf("ok") != 0) {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else {
                            return cresp;
                        }
                    }
                }
            }
            catch (Exception ex) {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }
        
    }

}
