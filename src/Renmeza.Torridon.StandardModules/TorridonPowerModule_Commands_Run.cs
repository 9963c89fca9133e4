/*
 * Sends run, pattern, record and trigger-threshold commands to a power module and keeps the
 * module's cached settings in step with the device. Each method starts from a successful
 * CommandResponse and writes a readable comment line and the full-form command to the comms log
 * through NotifyLogItem. Unless the module is a demo device, it then sends the short-form command
 * through ExecuteDeviceCommand and accepts it only when exactly one reply line starts with "ok".
 * Setters write the port or module fields that the getters read back when FromDevice is false or
 * in demo mode. Pattern run, stop and end calls then re-read every port's DC level and the power
 * state from the device.
 */
using System;
using System.Collections.Generic;

namespace Renmeza.Torridon.StandardModules
{
    public partial class TorridonPowerModule : ITorridonBaseModule
    {
        /// <summary>
        /// Sets or clears a port's current or power trigger threshold. BaseValue -1 means OFF.
        /// Other values are converted to nanounits for the port cache and to a milli-scaled integer
        /// for the range check, then sent with a unit suffix. Validation failures are reported in a
        /// fixed order, and a failed exchange with the device returns the inner response unchanged.
        /// </summary>
        public CommandResponse SetTriggerOutThreshold(string Port, ThresholdChannelType Type, int BaseValue, UnitValueMultiplier Unit)
        {
            CommandResponse retCommand
                = new CommandResponse();
            CommandResponse internalCommand;
            List<string> commandResponse;
            PowerModulePort theport; //Port to be edited
            // Set only by the range checks below. The error is reported later, after the module
            // and port checks, so those messages take priority.
            bool outsidelimits = false;
            // BaseValue rescaled to the milli unit with integer division, and used only for the
            // range checks.
            int Value = -1;
            // Threshold in nanounits as stored on the port. It stays -1 when BaseValue is -1, so
            // an OFF request caches -1.
            long NanoVal = -1;
            // Default suffix for a current threshold. It is replaced below by a space-prefixed
            // suffix, or cleared to empty when the module lacks multi-range thresholds.
            string unit = "mA";

            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                // A module without multi-range thresholds accepts only milli values. Any other
                // multiplier is rejected before the port is even looked up.
                if (!this.mMultiRangeThresh_Present && Unit != UnitValueMultiplier.Milli)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.ErrorCode = -1;
                    retCommand.Message = "Unit Multiplier is not supported on this module";
                    return retCommand;
                }

                // An unknown port gives null. The conversion is then skipped and the port error is
                // reported further down, unless trigger support is missing, which is reported
                // first.
                theport = Model_GetPort(Port);
                if (theport != null)
                {
                    // -1 is the OFF request. It skips conversion and range checks entirely, so OFF
                    // is never out of range.
                    if (BaseValue != -1)
                    {
                        // Send unit value as micro or milli

                        // Sent value to SM is always stored in Nano units. Convert input value to nano.
                        // Send unit to SM as either uA or mA
                        Value = BaseValue;
                        NanoVal = BaseValue;

                        // Example: 5 mA gives Value 5 and NanoVal 5 * 1,000,000 = 5,000,000.
                        if (Unit == UnitValueMultiplier.Milli)
                        {
                            NanoVal = NanoVal * 1000000;
                        }
                        else if (Unit == UnitValueMultiplier.Micro)
                        {
                            // Example: 2500 uA gives Value 2500 / 1000 = 2 (truncated) and NanoVal
                            // 2,500,000. Micro values below 1000 become Value 0 for the range
                            // check.
                            Value = Value / 1000;
                            NanoVal = NanoVal * 1000;
                        }
                        else if (Unit == UnitValueMultiplier.Nano)
                        {
                            // Example: 3,000,000 nW gives Value 3 while NanoVal keeps 3,000,000,
                            // since the base value is already in nanounits.
                            Value = Value / 1000000;
                        }

                        if (Type == ThresholdChannelType.Current)
                        {

                            // The lower bound is the current limit closest to int.MinValue and the
                            // upper bound the one closest to int.MaxValue. Value is compared
                            // against them in the milli scale.
                            if (Value < this.Model_GetPort(Port).CurrentMeasureLimits.GetClosestValue(int.MinValue) || Value > this.Model_GetPort(Port).CurrentMeasureLimits.GetClosestValue(int.MaxValue))
                            {
                                outsidelimits = true;
                            }

                            // The suffix carries a leading space so the number and unit are
                            // separated in the command, for example "5 mA".
                            if (Unit == UnitValueMultiplier.Micro)
                            {
                                unit = " uA";
                            }
                            else if (Unit == UnitValueMultiplier.Milli)
                            {
                                unit = " mA";
                            }
                            else
                            {
                                //Current thresholds go to the module in uA or mA only
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Unit Multiplier is not supported for current thresholds";
                                return retCommand;
                            }
                        }
                        else if (Type == ThresholdChannelType.Power)
                        {
                            // Power bounds are the current limits times the voltage limit closest
                            // to long.MaxValue, divided by 1000 and cast to int. Example: current
                            // limits 0..3000 and voltage 5000 give the range 0..15000.
                            if (Value < ((int)(this.Model_GetPort(Port).CurrentMeasureLimits.GetClosestValue(int.MinValue) * this.Model_GetPort(Port).VoltageLimits.GetClosestValue(long.MaxValue) / 1000.0)) || Value > ((int)(this.Model_GetPort(Port).CurrentMeasureLimits.GetClosestValue(int.MaxValue) * this.Model_GetPort(Port).VoltageLimits.GetClosestValue(long.MaxValue) / 1000.0)))
                            {
                                outsidelimits = true;
                            }

                            if (Unit == UnitValueMultiplier.Micro)
                            {
                                unit = " uW";
                            }
                            else if (Unit == UnitValueMultiplier.Milli)
                            {
                                unit = " mW";
                            }
                            else
                            {
                                // Power, unlike current, accepts Nano, so any multiplier other
                                // than Micro or Milli is sent as nanowatts.
                                unit = " nW";
                            }
                        }
                    }
                }

                // Single-range modules take a bare number. The suffix is dropped here even though
                // BaseValue was already checked as a milli value.
                if (this.mMultiRangeThresh_Present == false)
                {
                    unit = "";
                }

                //Check if valid
                if (mTriggering_Present == false && mThresholdRecordTrigger_Present == false)
                {
                    // Checked before the port and range, so a module with no trigger or
                    // threshold-record support reports this for every request.
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Module does not support trigger thresholds";
                    retCommand.ErrorCode = -1;
                }
                else if (theport == null)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    retCommand.ErrorCode = -1;
                }
                else if (outsidelimits)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    // The enum name is appended directly to the number. For example, 5 with Milli
                    // gives "Value of: 5Milli is outside the valid range".
                    retCommand.Message = "Value of: " + BaseValue.ToString() + Unit.ToString() + " is outside the valid range";
                    retCommand.ErrorCode = -1;
                }
                else
                {   //Valid port, and value, submit command to module
                    // The log records the raw BaseValue and suffix, which is exactly the text sent
                    // below, so the log and the device command match.
                    if (BaseValue != -1)
                    {
                        NotifyLogItem("#Set the " + Port.ToString() + " " + Type.ToString() + " trigger threshold to: " + BaseValue.ToString() + unit, CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:OUT:THReshold:" + Port.ToString() + ":" + Type.ToString() + " " + BaseValue.ToString() + unit, CommsLogLine_Type.Command);
                    }
                    else
                    {
                        NotifyLogItem("#Set the " + Port.ToString() + " " + Type.ToString() + " trigger threshold to: OFF", CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:OUT:THReshold:" + Port.ToString() + ":" + Type.ToString() + " OFF", CommsLogLine_Type.Command);
                    }
                    // Any Type other than Current is cached as the power threshold.
                    if (Type == ThresholdChannelType.Current)
                    {
                        // The cache is written before the device replies, so it holds the new
                        // value whatever the reply turns out to be.
                        theport.mCurrentTriggerThreshold = NanoVal;
                    }
                    else
                    {
                        theport.mPowerTriggerThreshold = NanoVal;
                    }
                    // Demo devices stop here with the cache updated and a success result.
                    if (mDemoDevice == false)
                    {
                        if (BaseValue != -1)
                        {
                            // Short form of the logged command, for example
                            // "trig:out:thr:A:Current 5 mA" for a port named A.
                            internalCommand = ExecuteDeviceCommand("trig:out:thr:" + Port.ToString() + ":" + Type.ToString() + " " + BaseValue.ToString() + unit, out commandResponse);
                        }
                        else
                        {
                            internalCommand = ExecuteDeviceCommand("trig:out:thr:" + Port.ToString() + ":" + Type.ToString() + " OFF", out commandResponse);
                        }
                        if (internalCommand.Status == CommandResponse_Status.Success)
                        {
                            // Exactly one reply line is expected. A null list, or zero or several
                            // lines, all count as an invalid response.
                            if (commandResponse != null && commandResponse.Count == 1)
                            {
                                // The trimmed, lower-cased reply must begin with "ok". "ok"
                                // appearing later in the text, or not at all, fails.
                                if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    retCommand.Status = CommandResponse_Status.Invalid;
                                    retCommand.ErrorCode = -1;
                                    retCommand.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            // A failed exchange returns the inner response as is, so its status,
                            // code and message reach the caller.
                            return internalCommand;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception replaces the whole result with a new Invalid response that carries
                // the exception message, discarding any earlier status.
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;

        }

        /// <summary>
        /// Reads a port's current or power trigger threshold in nanounits. It uses the cache, or
        /// queries the device when FromDevice is true on a real device, and refreshes the cache
        /// from the reply. -1 means OFF.
        /// </summary>
        public CommandResponse GetTriggerOutThreshold(string Port, ThresholdChannelType Type, out long NanoValue, bool FromDevice)
        {
            CommandResponse retCommand
                = new CommandResponse();
            // 0 is what callers see on any early failure, and when Type is neither Current nor
            // Power on the cached path.
            NanoValue = 0;

            try
            {
                //Initialize the return argument  
                PowerModulePort theport //Port to be edited
                    = Model_GetPort(Port);
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.Message = null;
                retCommand.ErrorCode = 0;

                //Check if valid
                if (mTriggering_Present == false && mThresholdRecordTrigger_Present == false)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Module does not support trigger thresholds";
                    retCommand.ErrorCode = -1;
                }
                else if (theport == null)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    retCommand.ErrorCode = -1;
                }
                else
                {   //Valid port, and value, submit command to module
                    // Query log lines are written only when the device is asked, including in demo
                    // mode where the cache answers anyway.
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Get the " + Port.ToString() + " " + Type.ToString() + " trigger threshold value", CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:OUT:THReshold:" + Port.ToString() + ":" + Type.ToString() + "?", CommsLogLine_Type.SettingQuery);
                    }
                    // Demo devices never query, so FromDevice true still returns the cached value
                    // there.
                    if (this.mDemoDevice == true || FromDevice == false)
                    {
                        if (Type == ThresholdChannelType.Current)
                        {
                            NanoValue = theport.mCurrentTriggerThreshold;
                        }
                        else if (Type == ThresholdChannelType.Power)
                        {
                            NanoValue = theport.mPowerTriggerThreshold;
                        }
                    }
                    else
                    {
                        CommandResponse internalCommand;
                        // Asks the device with the short-form query and expects one reply line
                        // such as "2.5mA" or "OFF".
                        internalCommand = ExecuteDeviceCommand("trig:out:thr:" + Port.ToString() + ":" + Type.ToString() + "?", out List<string> commandResponse);

                        if (internalCommand.Status == CommandResponse_Status.Success)
                        {
                            // The exact, case-sensitive text "OFF" clears the cached threshold to
                            // -1. The first line is read before the list is checked, so a null or
                            // empty list throws and is reported through the catch block.
                            if (commandResponse[0] == "OFF")
                            {
                                if (Type == ThresholdChannelType.Current)
                                {
                                    theport.mCurrentTriggerThreshold = -1;
                                }
                                else if (Type == ThresholdChannelType.Power)
                                {
                                    theport.mPowerTriggerThreshold = -1;
                                }
                                NanoValue = -1;
                                // Returns early with the success result. The cached and returned
                                // values are both -1.
                                return retCommand;
                            }

                            // The last two characters are taken as the unit and the rest as the
                            // number. For example, "2.5mA" splits into "2.5" and "mA". A reply
                            // shorter than two characters throws and ends in the catch block.
                            string value = commandResponse[0].Substring(0, commandResponse[0].Length - 2);
                            string unit = commandResponse[0].Substring(commandResponse[0].Length - 2);
                            double Value;
                            if (commandResponse != null && commandResponse.Count == 1)
                            {
                                // Parsed with the current culture, so the decimal separator the
                                // device sends must match the host's culture settings.
                                if (double.TryParse(value, out Value))
                                {
                                    if (Type == ThresholdChannelType.Current)
                                    {
                                        if (unit.ToLower() == "ua")
                                        {
                                            // Microamps to nanoamps, rounded half up by adding 0.5
                                            // before truncation. For example, 1.2345 uA gives
                                            // 1234.5 + 0.5, cast to 1235.
                                            theport.mCurrentTriggerThreshold = (long)((Value * 1000) + 0.5);
                                             
                                        }
                                        else if (unit.ToLower() == "ma")
                                        {
                                            // Example: 2.5 mA gives 2,500,000.5, cast to 2,500,000
                                            // nA.
                                            theport.mCurrentTriggerThreshold = (long)((Value * 1000000) + 0.5); //mA value broken into nano
                                            
                                        }
                                        else
                                        {
                                            retCommand.Status = CommandResponse_Status.Invalid;
                                            retCommand.ErrorCode = -1;
                                            retCommand.Message = "Invalid response from device";
                                        }

                                    }
                                    else if (Type == ThresholdChannelType.Power)
                                    {
                                        if (unit.ToLower() == "nw")
                                        {
                                            // Nanowatts are cast directly, so a fractional reply
                                            // is truncated rather than rounded. For example, 7.9
                                            // nW caches 7.
                                            theport.mPowerTriggerThreshold = (long)Value;
                                            
                                        }
                                        else if (unit.ToLower() == "uw")
                                        {
                                            // Microwatts scaled by 1000 with the same half-up
                                            // rounding as current.
                                            theport.mPowerTriggerThreshold = (long)((Value * 1000) + 0.5);
                                            
                                        }
                                        else if (unit.ToLower() == "mw")
                                        {
                                            theport.mPowerTriggerThreshold = (long)((Value * 1000000) + 0.5);
                                            
                                        }
                                        else
                                        {
                                            // An unrecognised suffix leaves the cache unchanged.
                                            // The method still returns the previous cached value
                                            // with an Invalid status.
                                            retCommand.Status = CommandResponse_Status.Invalid;
                                            retCommand.ErrorCode = -1;
                                            retCommand.Message = "Invalid response from device";
                                        }
                                    }
                                }
                                else
                                {
                                    retCommand.Status = CommandResponse_Status.Invalid;
                                    retCommand.ErrorCode = -1;
                                    retCommand.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            return internalCommand;
                        }
                        // The result always comes from the cache after parsing, so on a parse or
                        // unit failure the caller gets the old cached threshold.
                        NanoValue = (Type == ThresholdChannelType.Current) ? theport.mCurrentTriggerThreshold : theport.mPowerTriggerThreshold;
                    }
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;

        }

        /// <summary>
        /// Reports how many times the output pattern repeats. It uses port 0's cached count, or
        /// asks the device and copies the answer to every port.
        /// </summary>
        public CommandResponse GetPatternRepeats(out int Count, bool FromDevice)
        {
            CommandResponse retCommand
                = new CommandResponse();
            Count = 0;
            
            try
            {
                //Initialize the return argument
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.Message = null;
                retCommand.ErrorCode = 0;

                //Check if valid
                if (mPorts[0].PatternRepeatLimits == null)
                {
                    // Port 0's repeat limits decide support for the whole module. Missing limits
                    // mean pattern repeats are treated as unsupported.
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Module does not support pattern repeat count setting";
                    retCommand.ErrorCode = -1;
                    // The cached count is still returned alongside the Invalid status, so callers
                    // get a value even when the setting is unsupported.
                    Count = mPorts[0].mPatternRepeatCount;
                }
                else
                {   //Valid port, and value, submit command to module
                    if(FromDevice == true)
                    {
                        NotifyLogItem("#Request the number of pattern repeats", CommsLogLine_Type.LineComment);
                        NotifyLogItem("PATtern:REPeat?", CommsLogLine_Type.SettingQuery);
                    }
                    if (this.mDemoDevice == true || FromDevice == false)
                    {
                        // The cached path reads the PatternRepeatCount property of port 0, while
                        // the unsupported path above reads the mPatternRepeatCount field.
                        Count = mPorts[0].PatternRepeatCount;
                    }
                    else
                    {
                        CommandResponse internalCommand;
                        List<String> commandResponse;
                        // The reply should be one line holding an integer, trimmed before parsing.
                        internalCommand = ExecuteDeviceCommand("pat:rep?", out commandResponse);
                        if (internalCommand.Status == CommandResponse_Status.Success)
                        {
                            if (commandResponse != null && commandResponse.Count == 1)
                            {
                                //Attempt to set value to int
                                if (int.TryParse(commandResponse[0].Trim(), out Count))
                                {
                                    //Success set value
                                    foreach (PowerModulePort Port in mPorts)
                                    {
                                        // The device count is shared. Every port's cached count is
                                        // overwritten with the same value.
                                        Port.mPatternRepeatCount = Count;
                                    }
                                }
                                else
                                {   //Error invalid response from device
                                    // A failed TryParse has already set Count to 0, so the caller
                                    // gets 0 with this Invalid result.
                                    retCommand.Status = CommandResponse_Status.Invalid;
                                    retCommand.ErrorCode = -1;
                                    retCommand.Message = "Invalid response from device";
                                }
                            }
                            else
                            {   //Error invalid response from device
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {   //Error in comms with device
                            // Comms failures return the inner response, so the caller sees its
                            // status and message directly.
                            return internalCommand;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Turns the output pattern on or off for one port. It checks that the port exists and
        /// supports patterns, updates the cache, then sends the ON or OFF command.
        /// </summary>
        public CommandResponse SetPortPatternEnable(string Port, bool Enable)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                CommandResponse internalCommand;
                List<string> commandResponse;
                PowerModulePort port = Model_GetPort(Port);
                string state;
                // Enable maps to the literal ON or OFF used in both the log line and the device
                // command.
                if(Enable)
                {
                    state = "ON";
                }
                else
                {
                    state = "OFF";
                }

                //Check if valid
                if (port == null)
                {
                    // The port check comes first, so an unknown port is reported before the
                    // pattern-support check runs.
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Port: " + Port.ToString() + ", not valid for this module";
                    retCommand.ErrorCode = -1;
                }
                else if (port.mPattern_Present == false)
                {
                    retCommand.Status = CommandResponse_Status.Invalid;
                    retCommand.Message = "Port: " + Port.ToString() + ", does not support output patterns";
                    retCommand.ErrorCode = -1;
                }
                else
                {   //Valid port, and value, submit command to module
                    NotifyLogItem("#Set the pattern enable flag for port: " + Port.ToString() + " to: " + state, CommsLogLine_Type.LineComment);
                    NotifyLogItem("SIGnal:" + Port.ToString() + ":PATtern:ENAble " + state, CommsLogLine_Type.Command);

                    // The cached flag changes before the device answers, and stays changed when
                    // the reply is invalid.
                    port.mPatternEnable = Enable;
                    if (mDemoDevice == false)
                    {
                        // For example, port A enabled sends "sig:A:pat:ena ON".
                        internalCommand = ExecuteDeviceCommand("sig:" + Port.ToString() + ":pat:ena " + state, out commandResponse);
                        if (internalCommand.Status == CommandResponse_Status.Success)
                        {
                            if (commandResponse != null && commandResponse.Count == 1)
                            {
                                if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    retCommand.Status = CommandResponse_Status.Invalid;
                                    retCommand.ErrorCode = -1;
                                    retCommand.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            return internalCommand;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Simulates a hot-plug or hot-pull of the module. PlugState true sends "run:pow up" and
        /// false sends "run:pow down", and the cached power state is updated.
        /// </summary>
        public CommandResponse RunPowerUpEvent(bool PlugState)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                CommandResponse internalCommand;
                List<string> commandResponse;
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                string mode;
                // Lower-case mode words for the device command. The log lines below use upper-case
                // UP and DOWN.
                if(PlugState == true)
                {
                    mode = "up";
                }
                else
                {
                    mode = "down";
                }

                //Submit command to module
                if (PlugState == true)
                {
                    NotifyLogItem("#Hot-plug the module", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:POWer UP", CommsLogLine_Type.Command);
                }
                else
                {
                    NotifyLogItem("#Hot-pull the module", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:POWer DOWN", CommsLogLine_Type.Command);
                }

                // Cached power state is set before the device call, so it reflects the request
                // even if the device then rejects it.
                mPowerState = PlugState;
                if (mDemoDevice == false)
                {
                    // For example, PlugState true sends "run:pow up".
                    internalCommand = ExecuteDeviceCommand("run:pow " + mode, out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Runs the output pattern a single time. It then re-reads each port's DC level and the
        /// module power state, because running the pattern changes them.
        /// </summary>
        public CommandResponse RunPatternOnce()
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Run the pattern", CommsLogLine_Type.LineComment);
                NotifyLogItem("RUN:PATtern 1", CommsLogLine_Type.Command);

                CommandResponse internalCommand;
                List<string> commandResponse;
                if (mDemoDevice == false)
                {
                    // A rejected reply marks the result Invalid but does not return, so the
                    // refresh below still runs and the final result stays Invalid.
                    internalCommand = ExecuteDeviceCommand("run:pat 1", out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                // Both are refreshed after every pattern command, so the cached DC voltages and
                // power state follow whatever the pattern left behind.
                int dcLevel;
                bool powerUpState;
                foreach(PowerModulePort port in this.mPorts)
                {
                    // true makes GetPortDcLevel ask the device. The value read is copied into the
                    // port's cached DC voltage.
                    internalCommand = GetPortDcLevel(port.PortName, out dcLevel, true);
                    // The first failing read stops the refresh and returns that failure. Ports
                    // already read keep their new values, and later ports keep their old ones.
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    port.mDcVoltage = dcLevel;
                }

                // Power state is read last, only after every port's DC level has been refreshed.
                internalCommand = GetPowerUpState(out powerUpState, true);
                if (!internalCommand.TotalSuccess)
                    return internalCommand;
                this.mPowerState = powerUpState;
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Runs the pattern Count times, then refreshes the port DC levels and power state in the
        /// same way as a single run.
        /// </summary>
        public CommandResponse RunPatternCount(int Count)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Run the pattern for a number of loops", CommsLogLine_Type.LineComment);
                // Count is formatted as given, with no range check, so the device alone decides
                // whether zero or a negative count is acceptable.
                NotifyLogItem("RUN:PATtern " + Count.ToString() , CommsLogLine_Type.Command);

                CommandResponse internalCommand;
                List<string> commandResponse;
                if (mDemoDevice == false)
                {
                    // For example, Count 3 sends "run:pat 3".
                    internalCommand = ExecuteDeviceCommand("run:pat " + Count.ToString(), out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                // Same refresh as a single run: every port's DC level first, then the power state,
                // stopping at the first failed read.
                int dcLevel;
                bool powerUpState;
                foreach (PowerModulePort port in this.mPorts)
                {
                    internalCommand = GetPortDcLevel(port.PortName, out dcLevel, true);
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    port.mDcVoltage = dcLevel;
                }

                internalCommand = GetPowerUpState(out powerUpState, true);
                if (!internalCommand.TotalSuccess)
                    return internalCommand;
                this.mPowerState = powerUpState;
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Starts the pattern running in a continuous cycle, then refreshes the cached DC levels
        /// and power state straight away.
        /// </summary>
        public CommandResponse RunPatternCycle()
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Run the pattern in a cycle", CommsLogLine_Type.LineComment);
                NotifyLogItem("RUN:PATtern CYCLE", CommsLogLine_Type.Command);

                CommandResponse internalCommand;
                List<string> commandResponse;
                if (mDemoDevice == false)
                {
                    // Only the start command is sent. Nothing here waits for the cycle to end.
                    internalCommand = ExecuteDeviceCommand("run:pat cycle", out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                // The refresh captures the levels just after the cycle starts, since the method
                // returns while the pattern is still cycling.
                int dcLevel;
                bool powerUpState;
                foreach (PowerModulePort port in this.mPorts)
                {
                    internalCommand = GetPortDcLevel(port.PortName, out dcLevel, true);
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    port.mDcVoltage = dcLevel;
                }

                internalCommand = GetPowerUpState(out powerUpState, true);
                if (!internalCommand.TotalSuccess)
                    return internalCommand;
                this.mPowerState = powerUpState;
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Stops a running pattern and waits until the device reports it has stopped, then
        /// refreshes the cached DC levels and power state.
        /// </summary>
        public CommandResponse StopPattern()
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Stop the pattern", CommsLogLine_Type.LineComment);
                NotifyLogItem("RUN:PATtern STOP", CommsLogLine_Type.Command);

                CommandResponse internalCommand;
                List<string> commandResponse;
                if (mDemoDevice == false)
                {
                    // The "ok" reply only acknowledges the request. The wait below confirms that
                    // the pattern has actually stopped.
                    internalCommand = ExecuteDeviceCommand("run:pat stop", out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                //Once the Stop command is received we need to wait for the pattern to stop
                //Poll status until the pattern stops
                ushort status;
                // There is no delay or retry limit, so the loop reads as fast as the register
                // reads return, until the bit clears or a read fails.
                do
                {
                    // Reads register 0 through the legacy register access. Any failed read ends
                    // the wait and returns that failure.
                    internalCommand = this.GetRegisterValue_Legacy(0, out status);
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    //bit 8 is the pattern running flag
                } while ((status & 0x100) > 0);

                // Refreshing only after the running flag clears makes sure the cached levels
                // reflect the stopped state.
                int dcLevel;
                bool powerUpState;
                foreach (PowerModulePort port in this.mPorts)
                {
                    internalCommand = GetPortDcLevel(port.PortName, out dcLevel, true);
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    port.mDcVoltage = dcLevel;
                }

                internalCommand = GetPowerUpState(out powerUpState, true);
                if (!internalCommand.TotalSuccess)
                    return internalCommand;
                this.mPowerState = powerUpState;
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            
            return retCommand;
        }

        /// <summary>
        /// Sends the pattern END command, then refreshes the cached DC levels and power state.
        /// Unlike StopPattern, it does not poll the running flag.
        /// </summary>
        public CommandResponse EndPattern()
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                // The log comment is the same text StopPattern writes. Only the command line, END
                // rather than STOP, tells them apart in the log.
                NotifyLogItem("#Stop the pattern", CommsLogLine_Type.LineComment);
                NotifyLogItem("RUN:PATtern END", CommsLogLine_Type.Command);

                CommandResponse internalCommand;
                List<string> commandResponse;
                if (mDemoDevice == false)
                {
                    // Short form "run:pat end". A rejected reply marks the result Invalid, but the
                    // refresh still runs.
                    internalCommand = ExecuteDeviceCommand("run:pat end", out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }

                // The refresh follows right after the acknowledgement, with no wait for the
                // pattern to finish.
                int dcLevel;
                bool powerUpState;
                foreach (PowerModulePort port in this.mPorts)
                {
                    internalCommand = GetPortDcLevel(port.PortName, out dcLevel, true);
                    if (!internalCommand.TotalSuccess)
                        return internalCommand;
                    port.mDcVoltage = dcLevel;
                }

                internalCommand = GetPowerUpState(out powerUpState, true);
                if (!internalCommand.TotalSuccess)
                    return internalCommand;
                this.mPowerState = powerUpState;
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Starts or stops recording on the device. No record state is cached, so GetRecordState
        /// must query the device to learn it.
        /// </summary>
        public CommandResponse SetRecordState(bool State)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                string mode;

                NotifyLogItem("#Set the record state", CommsLogLine_Type.LineComment);
                CommandResponse internalCommand;
                List<string> commandResponse;
                // true selects "rec run" and false "rec stop". The matching full-form text is
                // logged at the same point.
                if (State == true)
                {
                    NotifyLogItem("RECord RUN", CommsLogLine_Type.Command);
                    mode = "rec run";
                }
                else
                {
                    NotifyLogItem("RECord STOP", CommsLogLine_Type.Command);
                    mode = "rec stop";
                }

                // Demo devices skip the command and report success with nothing stored.
                if (this.mDemoDevice == false)
                {
                    internalCommand = ExecuteDeviceCommand(mode, out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Reads whether recording is running. Demo devices always report false, and real devices
        /// are asked with "rec?".
        /// </summary>
        public CommandResponse GetRecordState(out bool Running)
        {
            CommandResponse retCommand
                = new CommandResponse();
            Running = false;
            try
            {
                //Initialize the return argument
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.Message = null;
                retCommand.ErrorCode = 0;

                NotifyLogItem("#Request record status", CommsLogLine_Type.LineComment);
                NotifyLogItem("RECord?", CommsLogLine_Type.SettingQuery);
                // No record state is kept, so demo mode cannot reflect an earlier SetRecordState
                // call.
                if (this.mDemoDevice == true)
                {
                    Running = false;
                }
                else
                {
                    CommandResponse internalCommand;
                    List<string> commandResponse;
                    internalCommand = ExecuteDeviceCommand("rec?", out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            // "FAIL" anywhere in the line, matched case-sensitively, marks the
                            // reply invalid. Running then keeps its initial false.
                            if (commandResponse[0].IndexOf("FAIL") == -1)
                            {
                                // Only a trimmed "on", in any case, means running. Any other text,
                                // such as "OFF" or "idle", gives false with a success status.
                                if (commandResponse[0].Trim().ToLower() == "on")
                                {
                                    Running = true;
                                }
                                else
                                {
                                    Running = false;
                                }
                            }
                            else
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            
            return retCommand;
        }

        /// <summary>
        /// Sets the record pre-trigger offset. The cached offset changes only after the device
        /// acknowledges it, or at once on a demo device.
        /// </summary>
        public CommandResponse SetTriggerOffset(int Offset)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Set the record offset", CommsLogLine_Type.LineComment);
                NotifyLogItem("RECord:TRIGger:PRE " + Offset.ToString(), CommsLogLine_Type.Command);
                CommandResponse internalCommand;
                List<string> commandResponse;
                // Offset is formatted with the current culture. For an int this is normally plain
                // digits, for example "rec:trig:pre 100".
                string command = "rec:trig:pre " + Offset.ToString();

                if (this.mDemoDevice == false)
                {
                    internalCommand = ExecuteDeviceCommand(command, out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                            else
                            {
                                // Unlike the earlier setters, the cache is written only after an
                                // "ok" reply, so a rejected offset leaves the old value cached.
                                this.mPreTriggerOffset = Offset;
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }
                else
                {
                    // Demo devices accept any offset straight into the cache.
                    this.mPreTriggerOffset = Offset;
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Sets the record limit percentage. The cache is updated only on an "ok" reply, or
        /// directly on a demo device.
        /// </summary>
        public CommandResponse SetRecordLimit(float Limit)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Set the record limit", CommsLogLine_Type.LineComment);
                // Invariant culture keeps the decimal point as '.', so 12.5 is always sent as
                // "12.5" and never "12,5" on hosts that use a comma separator.
                NotifyLogItem("RECord:LIMit:PERcentage " + Limit.ToString(System.Globalization.CultureInfo.InvariantCulture), CommsLogLine_Type.Command);
                CommandResponse internalCommand;
                List<string> commandResponse;
                // The same invariant text goes to the device as to the log, for example
                // "rec:lim:per 12.5".
                string command = "rec:lim:per " + Limit.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (this.mDemoDevice == false)
                {
                    internalCommand = ExecuteDeviceCommand(command, out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                            else
                            {
                                // The cached limit follows the device only after it accepts the
                                // value.
                                this.mRecordLimit = Limit;
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }
                else
                {
                    this.mRecordLimit = Limit;
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }

        /// <summary>
        /// Sets the power-up trigger mode. Mode is sent verbatim, and the cache is updated on an
        /// "ok" reply or directly on a demo device.
        /// </summary>
        public CommandResponse SetPowerUpTriggerMode(string Mode)
        {
            CommandResponse retCommand
                = new CommandResponse();
            try
            {
                //Initialize the return argument  
                retCommand.Status = CommandResponse_Status.Success;
                retCommand.ErrorCode = 0;
                retCommand.Message = null;

                NotifyLogItem("#Set the power up trigger mode", CommsLogLine_Type.LineComment);
                NotifyLogItem("CONFig:RUN:TRIGger:MODE " + Mode, CommsLogLine_Type.Command);
                CommandResponse internalCommand;
                List<string> commandResponse;
                // Mode is appended unchanged, with no check or case change, so the device decides
                // which mode words are valid.
                string command = "conf:run:trig:mode " + Mode;

                if (this.mDemoDevice == false)
                {
                    internalCommand = ExecuteDeviceCommand(command, out commandResponse);
                    if (internalCommand.Status == CommandResponse_Status.Success)
                    {
                        if (commandResponse != null && commandResponse.Count == 1)
                        {
                            if (commandResponse[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                retCommand.Status = CommandResponse_Status.Invalid;
                                retCommand.ErrorCode = -1;
                                retCommand.Message = "Invalid response from device";
                            }
                            else
                            {
                                // The cached mode keeps the caller's exact string, including its
                                // case.
                                this.mPowerUpTriggerMode = Mode;
                            }
                        }
                        else
                        {
                            retCommand.Status = CommandResponse_Status.Invalid;
                            retCommand.ErrorCode = -1;
                            retCommand.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return internalCommand;
                    }
                }
                else
                {
                    // Demo devices store any string given, since nothing validates it.
                    this.mPowerUpTriggerMode = Mode;
                }
            }
            catch (Exception ex)
            {
                retCommand = new CommandResponse();
                retCommand.ErrorCode = -1;
                retCommand.Message = ex.Message;
                retCommand.Status = CommandResponse_Status.Invalid;
            }
            return retCommand;
        }
        

    }
}
