/*
 * Reads and writes trigger, output and recording settings of a power module, either from values
 * cached in fields of this partial class or by exchanging text commands with the device through
 * ExecuteDeviceCommand. Each getter takes a FromDevice flag. When the flag is false, or when
 * mDemoDevice is set, the getter returns the cached field; otherwise it queries the device and
 * overwrites the cache with the parsed reply. Setters check the requested value against a list
 * from a Model_ method, write a readable long form and an abbreviated form of the command to the
 * log through NotifyLogItem, then send the abbreviated form to the device. The settings methods
 * report failures in a CommandResponse instead of throwing, while BeginDataStream starts a binary
 * command and polls an asynchronous reader until data is ready.
 */
using System;
using System.Collections.Generic;
namespace Renmeza.Torridon.StandardModules
{
    /// <summary>
    /// A standard power module for Torridon.
    /// 
    /// The client code should create an instance of this class to interact with the module.
    /// 
    /// </summary>
    public partial class TorridonPowerModule : ITorridonBaseModule
    {
        /// <returns>A CommandResponse object with Success set to False on failure</returns>
        public CommandResponse GetPatternRunExternalTriggerEnable(out bool Enabled, bool FromDevice)
        {
            CommandResponse retVal = new CommandResponse();
            // The out parameter must be assigned on every path, including early returns and the
            // catch, so it defaults to false before anything can fail; callers should only trust
            // it when Status is Success.
            Enabled = false;
            try
            {
                // retVal starts as a success response, and each later failure either overwrites
                // these fields or returns a different CommandResponse altogether.
                retVal.Status = CommandResponse_Status.Success;
                retVal.Message = null;
                retVal.ErrorCode = 0;

                // The query is logged whenever the device is meant to be asked, even for a demo
                // device, where the answer below still comes from the cache.
                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the external trigger enable for run pattern", CommsLogLine_Type.LineComment);
                    NotifyLogItem("PATtern:TRIGger:EXTernal?", CommsLogLine_Type.SettingQuery);
                }


                // A demo device is never queried, so demo sessions read back whatever a setter or
                // an earlier real query left in mPatternRunExternalTriggerEnable.
                if ((mDemoDevice == true) || (FromDevice == false))
                {

                    Enabled = this.mPatternRunExternalTriggerEnable;

                }
                else
                {
                    List<string> DeviceLines;
                    // ExecuteDeviceCommand hands the reply lines back through DeviceLines; a
                    // transport-level failure is returned to the caller as is, before the cache is
                    // touched.
                    CommandResponse DeviceResult = ExecuteDeviceCommand("pat:trig:ext?", out DeviceLines);
                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // A usable reply is exactly one line that does not contain FAIL. The check is
                    // case-sensitive, so only the uppercase marker counts as an error. Zero lines,
                    // several lines or a null list all fall to the Invalid branch.
                    if ((DeviceLines != null) && (DeviceLines.Count == 1) && (DeviceLines[0].IndexOf("FAIL") == -1))
                    {
                        // Trimming and lowercasing make the match tolerant of padding and case: a
                        // reply of " ON " yields true, while "OFF", "1" or any other text yields
                        // false rather than an error.
                        if (DeviceLines[0].Trim().ToLower() == "on")
                        {
                            // The cache is refreshed from the device, so later calls with
                            // FromDevice false see the value the hardware reported.
                            this.mPatternRunExternalTriggerEnable = true;
                            Enabled = true;
                        }
                        else
                        {
                            this.mPatternRunExternalTriggerEnable = false;
                            Enabled = false;
                        }
                    }
                    else
                    {
                        // On a malformed reply the cache keeps its previous value and Enabled
                        // stays false.
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }


                }
            }
            catch (Exception Ex)
            {
                // Any exception, from the device call or elsewhere, is turned into a fresh Invalid
                // response carrying the exception text, so a partly filled retVal is discarded.
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        public CommandResponse GetOutputPulldownEnable(string  Port, out bool Enabled, bool FromDevice)
        {
            CommandResponse retVal = new CommandResponse();
            Enabled = false;
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.Message = null;
                retVal.ErrorCode = 0;

                // The port name is resolved through the model first. An unknown name returns
                // Invalid before anything is logged or sent, and the same name is later spliced
                // into both the log text and the device command.
                PowerModulePort P = Model_GetPort(Port);
                if (P == null)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Port: " + Port + ", not valid for this module";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the output pulldown enable state", CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:OUTput:" + Port + ":PULLdown?", CommsLogLine_Type.SettingQuery);
                }


                if ((mDemoDevice == true) || (FromDevice == false))
                {
                    // The value comes from the port object, so each port keeps its own cached
                    // pulldown state.
                    Enabled = P.mOutputPulldownEnable;
                }
                else
                {
                    List<string> DeviceLines;
                    // For a port named A the device receives "conf:out:A:pull?", while the log
                    // shows the long form built above.
                    CommandResponse DeviceResult = ExecuteDeviceCommand("conf:out:" + Port + ":pull?", out DeviceLines);
                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // The same reply rule as the other getters applies: one line and no uppercase
                    // FAIL, and only "on" after trimming and lowercasing counts as enabled.
                    if ((DeviceLines != null) && (DeviceLines.Count == 1) && (DeviceLines[0].IndexOf("FAIL") == -1))
                    {
                        if (DeviceLines[0].Trim().ToLower() == "on")
                        {
                            P.mOutputPulldownEnable = true;
                            Enabled = true;
                        }
                        else
                        {
                            P.mOutputPulldownEnable = false;
                            Enabled = false;
                        }
                    }
                    else
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }


                }
            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        public CommandResponse GetOutputCapacitanceEnable(string Port, out bool Enabled, bool FromDevice)
        {
            CommandResponse retVal = new CommandResponse();
            Enabled = false;
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.Message = null;
                retVal.ErrorCode = 0;

                // Unknown port names are rejected here with Invalid, and Enabled keeps its default
                // of false.
                PowerModulePort P = Model_GetPort(Port);
                if (P == null)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Port: " + Port + ", not valid for this module";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the output capacitance enable state", CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:OUTput:" + Port + ":CAPacitance?", CommsLogLine_Type.SettingQuery);
                }


                if ((mDemoDevice == true) || (FromDevice == false))
                {

                    // The cached read goes through the OutputCapacitanceEnable member, while the
                    // device branch below writes the mOutputCapacitanceEnable field directly.
                    Enabled = P.OutputCapacitanceEnable;

                }
                else
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("conf:out:" + Port + ":cap?", out DeviceLines);
                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    if ((DeviceLines != null) && (DeviceLines.Count == 1) && (DeviceLines[0].IndexOf("FAIL") == -1))
                    {
                        // A good device reply updates the port's field before Enabled is set, so a
                        // successful query also refreshes the per-port cache.
                        if (DeviceLines[0].Trim().ToLower() == "on")
                        {
                            P.mOutputCapacitanceEnable = true;
                            Enabled = true;
                        }
                        else
                        {
                            P.mOutputCapacitanceEnable = false;
                            Enabled = false;
                        }
                    }
                    else
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }


                }
            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

     

        public CommandResponse SetRecordTriggerType(string TriggerType)
        {
            CommandResponse retVal = new CommandResponse();
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.ErrorCode = 0;
                retVal.Message = null;

                // The requested type must appear in the model's list of record trigger types;
                // otherwise Invalid is returned with nothing logged, cached or sent.
                if (Model_GetRecordTriggerTypes().Contains(TriggerType) == false)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Trigger type is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                NotifyLogItem("#Set the record trigger type to: " + TriggerType, CommsLogLine_Type.LineComment);
                NotifyLogItem("RECord:TRIGger:TYPE " + TriggerType, CommsLogLine_Type.Command);

                // The cache is written before the device is contacted. After a transport failure
                // or a rejected reply, mRecordTriggerType therefore still holds the new value even
                // though the method reports failure.
                mRecordTriggerType = TriggerType;
                // With a demo device the method ends with Success and only the cache changed.
                if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("rec:trig:type " + TriggerType, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // An acknowledgement is one line whose trimmed, lowercased text starts with
                    // "ok". For example "OK" and "ok done" pass, while " ERR", an empty list or
                    // two lines fail.
                    if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        public CommandResponse SetPatternRunExternalTriggerType(string TriggerType)
        {
            CommandResponse retVal = new CommandResponse();
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.ErrorCode = 0;
                retVal.Message = null;

                // The value is checked against Model_GetRecordTriggerTypes, the same list
                // SetRecordTriggerType uses, so only those entries are accepted for the run
                // pattern trigger as well.
                if (Model_GetRecordTriggerTypes().Contains(TriggerType) == false)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Trigger type is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                NotifyLogItem("#Set the run pattern trigger type to: " + TriggerType, CommsLogLine_Type.LineComment);
                NotifyLogItem("PATtern:TRIGger:EXTernal:TYPE " + TriggerType, CommsLogLine_Type.Command);

                // As with the record trigger, the cached value changes before the device answers
                // and is not rolled back on failure.
                mPatternRunExternalTriggerType = TriggerType;
                if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("pat:trig:ext:type " + TriggerType, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // This uses the same "ok"-prefix acknowledgement rule as the other setters; a
                    // transport failure has already returned the device's own response.
                    if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        /// <returns>A CommandResponse object with Success set to False on failure</returns>
        public CommandResponse SetOutputMode(string Mode)
        {
            // Unlike the other setters, retVal's fields are not set up front. The validation
            // failure fills them itself, and the success paths build their own response.
            CommandResponse retVal = new CommandResponse();
            try
            {
                if (Model_GetOutputModeSwitchOptions().Contains(Mode) == false)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Mode is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }


                NotifyLogItem("#Set the output mode to: " + Mode, CommsLogLine_Type.LineComment);
                NotifyLogItem("CONFig:OUTput:MODE " + Mode, CommsLogLine_Type.Command);
                // Two flags steer this method: DemoMode stores the mode locally and sends nothing,
                // while DemoMode false with mDemoDevice false sends the command. When DemoMode is
                // false and mDemoDevice is true, neither branch runs, so the mode is only logged
                // and Success is returned.
                if(DemoMode == true)
                {
                    this.mOutputMode = Mode;
                }
                else if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("conf:out:mode " + Mode, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }
                    else if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                        return retVal;
                    }
                    else
                    {
                        // Here the cache changes only after the device has acknowledged, so a
                        // rejected mode leaves mOutputMode as it was. The result of
                        // UpdateAfterOutputModeChange becomes the method's result, so its failure
                        // is reported even though the mode itself was accepted.
                        this.mOutputMode = Mode;
                        return UpdateAfterOutputModeChange();
                    }
                }
            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
                return retVal;
            }

            // Only reached from the paths that skip the device exchange, which have no reply to
            // check.
            retVal = new CommandResponse();
            retVal.Status = CommandResponse_Status.Success;
            retVal.ErrorCode = 0;
            retVal.Message = null;
            return retVal;
        }

        public CommandResponse GetRecordTriggerType(out string TriggerType, bool FromDevice)
        {
            CommandResponse retVal = new CommandResponse();
            // TriggerType stays null on every failure path, including validation of the reply and
            // exceptions.
            TriggerType = null;
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.Message = null;
                retVal.ErrorCode = 0;

                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the record trigger type setting", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RECord:TRIGger:type?", CommsLogLine_Type.SettingQuery);
                }


                if ((mDemoDevice == true) || (FromDevice == false))
                {

                    // Returns the cached text as last stored by SetRecordTriggerType or by a
                    // device query.
                    TriggerType = mRecordTriggerType;

                }
                else
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("rec:trig:type?", out DeviceLines);
                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    if ((DeviceLines != null) && (DeviceLines.Count == 1) && (DeviceLines[0].IndexOf("FAIL") == -1))
                    {
                        // The reply is only trimmed, not lowercased or checked against
                        // Model_GetRecordTriggerTypes. The cache therefore holds exactly the
                        // device's text, which may differ in case from the entries the setter
                        // validates against.
                        TriggerType = DeviceLines[0].Trim();
                        this.mRecordTriggerType = TriggerType;
                    }
                    else
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }


                }
            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        public CommandResponse GetPatternRunExternalTriggerType(out string TriggerType, bool FromDevice)
        {
            CommandResponse retVal = new CommandResponse();
            TriggerType = null;
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.Message = null;
                retVal.ErrorCode = 0;

                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the run pattern trigger type setting", CommsLogLine_Type.LineComment);
                    NotifyLogItem("PATtern:TRIGger:EXTernal:TYPE?", CommsLogLine_Type.SettingQuery);
                }


                if ((mDemoDevice == true) || (FromDevice == false))
                {

                    // The cached run pattern trigger type is returned as last stored by the setter
                    // or a device query.
                    TriggerType = mPatternRunExternalTriggerType;

                }
                else
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("pat:trig:ext:type?", out DeviceLines);
                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    if ((DeviceLines != null) && (DeviceLines.Count == 1) && (DeviceLines[0].IndexOf("FAIL") == -1))
                    {
                        // As with the record trigger type, the trimmed device text is taken
                        // unchanged and becomes the new cached value.
                        TriggerType = DeviceLines[0].Trim();
                        this.mPatternRunExternalTriggerType = TriggerType;
                    }
                    else
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }


                }
            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }


        /// <returns>A CommandResponse object with Success set to False on failure</returns>
        public CommandResponse SetRecordAverageMode(string AveValue)
        {
            CommandResponse retVal = new CommandResponse();
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.ErrorCode = 0;
                retVal.Message = null;

                // AveValue stays a string and must match an entry of
                // Model_GetRecordAveragingValues as given; no numeric parsing happens here.
                if (Model_GetRecordAveragingValues().Contains(AveValue) == false)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Averaging value is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }


                NotifyLogItem("#Set the record averaging level to: " + AveValue, CommsLogLine_Type.LineComment);
                NotifyLogItem("RECord:AVEraging " + AveValue, CommsLogLine_Type.Command);

                // The averaging mode is cached before the device call and is kept even if the
                // device rejects it.
                mRecordAveragingMode = AveValue;
                if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("rec:ave " + AveValue, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // The device must answer with a single line starting with "ok", ignoring case
                    // and surrounding spaces.
                    if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        /// <returns>A CommandResponse object with Success set to False on failure</returns>
        public CommandResponse SetTriggerRecordMode(string Mode)
        {
            CommandResponse retVal = new CommandResponse();
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.ErrorCode = 0;
                retVal.Message = null;

                // The mode must be one of the model's record trigger modes; an unlisted mode
                // returns Invalid before any log line or state change.
                if (Model_GetRecordTriggerModes().Contains(Mode) == false)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Trigger mode is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                NotifyLogItem("#Set the record trigger mode to: " + Mode, CommsLogLine_Type.LineComment);
                NotifyLogItem("RECord:TRIGger:MODE " + Mode, CommsLogLine_Type.Command);

                // The cache is written first, so a demo device accepts any listed mode, and a real
                // device's failure leaves the new mode cached.
                mRecordTriggerMode = Mode;
                if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    CommandResponse DeviceResult = ExecuteDeviceCommand("rec:trig:mode " + Mode, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    // The acknowledgement is checked the same way as the other setters, so "OK" in
                    // any case with surrounding spaces passes.
                    if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }

        /// <returns>A CommandResponse object with Success set to False on failure</returns>
        public CommandResponse SetRecordChannelEnableState(string Channel, RecordChannelType Type, bool State)
        {
            CommandResponse retVal = new CommandResponse();
            try
            {
                retVal.Status = CommandResponse_Status.Success;
                retVal.ErrorCode = 0;
                retVal.Message = null;
                // Channel is resolved as a port name through Model_GetPort, so record channels use
                // the same names as output ports.
                PowerModulePort P = Model_GetPort(Channel);


                string State2;
                // The command form of the flag is ON or OFF, while the comment log line uses
                // bool.ToString, giving True or False.
                if (State == true)
                {
                    State2 = "ON";
                }
                else
                {
                    State2 = "OFF";
                }

                // The channel check comes after State2 is built but still before any logging or
                // state change.
                if (P == null)
                {
                    retVal.Status = CommandResponse_Status.Invalid;
                    retVal.Message = "Channel selection is not valid";
                    retVal.ErrorCode = -1;
                    return retVal;
                }

                NotifyLogItem("#Set the record enable for: " + Channel + "." + Type.ToString() + " to: " + State.ToString(), CommsLogLine_Type.LineComment);
                // Type.ToString gives the enum member name, so for Channel A, Voltage and true the
                // log shows "RECord:A:Voltage:ENAble ON".
                NotifyLogItem("RECord:" + Channel + ":" + Type.ToString() + ":ENAble " + State2, CommsLogLine_Type.Command);


                // Only Voltage and Current map to a cached field; any other RecordChannelType
                // value updates no cache but is still logged and sent.
                if (Type == RecordChannelType.Voltage)
                {
                    P.mRecordVoltageEnable = State;
                }
                else  if (Type == RecordChannelType.Current)
                {
                    P.mRecordCurrentEnable = State;
                }


                // The port's cached flag was already changed above and is not reverted if the
                // device call fails or answers without "ok".
                if (mDemoDevice == false)
                {
                    List<string> DeviceLines;
                    // The device receives the short form, for example "rec:A:Voltage:ENA ON" for
                    // the same inputs.
                    CommandResponse DeviceResult = ExecuteDeviceCommand("rec:" + Channel + ":" + Type.ToString() + ":ENA " + State2, out DeviceLines);

                    if (DeviceResult.Status != CommandResponse_Status.Success)
                    {
                        return DeviceResult;
                    }

                    if ((DeviceLines == null) || (DeviceLines.Count != 1) || (DeviceLines[0].Trim().ToLower().IndexOf("ok") != 0))
                    {
                        retVal.Status = CommandResponse_Status.Invalid;
                        retVal.ErrorCode = -1;
                        retVal.Message = "Invalid response from device";
                    }
                }

            }
            catch (Exception Ex)
            {
                retVal = new CommandResponse();
                retVal.ErrorCode = -1;
                retVal.Message = Ex.Message;
                retVal.Status = CommandResponse_Status.Invalid;
            }

            return retVal;
        }


        /// <summary>
        /// Sends the initiate data stream command to an Torridon 
        /// </summary>
        /// <returns>A CommandResponse object containing the response with Success set to False on failure</returns>
        public CommandResponse BeginDataStream(string Destination, int Seconds)
        {
            CommandResponse retVal;

            // There is no try/catch in this method, so unlike the settings commands an exception
            // from the terminal or the reader reaches the caller instead of becoming an Invalid
            // response.
            Renmeza.Torridon.Terminal.AsyncResponseReader Reader = null;



            retVal = new CommandResponse();
            retVal.Status = CommandResponse_Status.Success;
            retVal.Message = null;
            retVal.ErrorCode = 0;

            NotifyLogItem("#Request a data stream", CommsLogLine_Type.LineComment);

            NotifyLogItem("RECord:STREAM", CommsLogLine_Type.Command);
            // BeginDeviceBinaryCommand starts the command and returns a reader whose queue fills
            // as bytes arrive.
            Reader = BeginDeviceBinaryCommand("REC:STREAM");

            do
            {
                // This polls about three times a second. The loop ends when the reader reports
                // DataReady or its Success flag becomes false, and keeps waiting while neither
                // happens.
                System.Threading.Thread.Sleep(333);
            }
            while ((Reader.GetAsyncReaderStatus() != Terminal.ReaderStatus.DataReady) && (Reader.Success == true));

            // A reader failure is reported as Failed rather than Invalid, with the reader's Error
            // text as the message and ErrorCode left at 0.
            if (Reader.Success == false)
            {
                retVal.Status = CommandResponse_Status.Failed;
                retVal.Message = Reader.Error;
                return retVal;
            }

            //throw away first line from the terminal
            byte[] trash = new byte[Reader.DataCount];
            int i = 0;
            // At most the byte count captured when trash was sized is copied. Bytes that arrive
            // later stay queued in the reader, and if the queue drains first, the rest of trash
            // stays zero.
            while (i < trash.Length && Reader.DataCount > 0)
            {
                trash[i++] = (byte)Reader.Dequeue();
            }

            // Any zero bytes left in trash become NUL characters in the decoded header text.
            String headerResult = System.Text.Encoding.UTF8.GetString(trash);



            // A successful return means the reader reached DataReady and its queued bytes, up to
            // the captured count, were consumed.
            return retVal;
        }


    }
}
