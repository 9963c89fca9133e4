/*
 * Keeps a cached model of a power module's capabilities and settings, and talks to the hardware
 * through mDevice using text terminal commands and binary commands. The private helpers turn each
 * device exchange into a CommandResponse; text replies are classified by a leading FAIL or WARNING
 * and any hex error code they carry. SyncFromDevice is the polling entry point: it runs a fixed
 * series of Get queries, using the *_Present capability flags to decide which optional ones to
 * send, and stops at the first one that does not fully succeed. The two measurement getters first
 * check the requested name against mMeasurements. In demo mode they only log the query and report
 * 0. Otherwise they send a query and parse the integer that comes before "mV" in the reply.
 */
using System;
using System.Collections.Generic;
using Renmeza.Torridon.Helpers;

using System.Diagnostics;
using System.Globalization;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;

namespace Renmeza.Torridon.StandardModules
{
    public partial class TorridonPowerModule : ITorridonBaseModule
    {
        #region Device Properties

        /// <summary>
        /// Ports visited one by one in SyncFromDevice; each port's DC level read back from the
        /// device is stored in its mDcVoltage.
        /// </summary>
        internal List<PowerModulePort> mPorts;
        internal List<PowerModulePort> mAltPorts;
        internal List<PowerModulePortGroup> mPortGroups;
        /// <summary>
        /// Hardware measurement definitions; Model_GetMeasurement searches this list by name and
        /// type, and a null or empty list makes both measurement getters report Invalid.
        /// </summary>
        internal List<ModuleMeasurement> mMeasurements;
        /// <summary>
        /// Connection used by every device helper; the constructor leaves it null, so
        /// ExecuteDeviceCommand and ExecuteDeviceTerminalBinaryCommand fail through their catch
        /// until it is assigned, while the Begin* methods let the exception reach the caller.
        /// </summary>
        private AttachedDevice mDevice;
        private EnumeratedDeviceTarget mDeviceConnection;
        /// <summary>
        /// When true, the measurement getters raise ScriptLineSent for the query line and return
        /// Success with 0, without touching mDevice.
        /// </summary>
        private bool mDemoDevice; //allows dummy operation without hardware connected (testing mode)

        internal ConfigHeaderInfo mConfigHeader;

        /// <summary>
        /// Capability flags: the constructor clears several of them, and SyncFromDevice reads them
        /// to decide which optional queries to send.
        /// </summary>
        internal Boolean mLogging_Present;
        internal bool mOutputVoltageLimit_Present;
        internal bool mPreTriggerOffset_Present;
        internal bool mThresholdRecordTrigger_Present;
        internal bool mOutputPullDown_Present;
        internal bool mOutputCapacitance_Present;
        internal bool mMemorySizable_Present;
        internal bool mMultiRangeThresh_Present;
        /// <summary>
        /// Null until assigned; Model_GetOutputModeSwitchOptions hands back this same list
        /// instance, so a caller that edits the returned list edits these options.
        /// </summary>
        internal List<string> mOutputModeSwitch_Options;
        internal bool mOutputModeSwitch_Present;
        /// <summary>
        /// Defaults to 65535 in the constructor.
        /// </summary>
        internal long mMemoryCapacity;
        internal int mCurrentMeasSize;
        internal int mGraphDisplayMin; // graph display defaults to min 100ms, used for on line graphing

        internal float mRecordLimit;

        /// <summary>
        /// Adds EXTERNAL to the record trigger modes and enables the trigger-out and edge/level
        /// lists; in SyncFromDevice it selects the threshold-query branch that takes precedence
        /// over mThresholdRecordTrigger_Present.
        /// </summary>
        internal bool mTriggering_Present;        
        internal int mIntelligentFixture_Detection; //bitmask for auto detect support

        internal bool mPowerState; //power state of the fixture

        //*Pattern Control
        internal bool mPatternRunState;

        //*Measurement Record Control
        internal bool mDisallowMidwayRecordViewing;
        internal bool mFixtureModeChangeFlag; // used to flag if a PAM Start corrupt PAM capture mode"
        /// <summary>
        /// When true, SyncFromDevice skips the power-threshold queries in its triggering branch and
        /// reads only the current thresholds.
        /// </summary>
        internal bool mPamFeatureSetFlag;
        internal bool mPatternRunning;

        /// <summary>
        /// Held as text; the default "0" is the first entry of Model_GetRecordAveragingValues.
        /// </summary>
        internal String mRecordAveragingMode;
        /// <summary>
        /// Default "PATTERN" matches the first entry of Model_GetRecordTriggerModes.
        /// </summary>
        internal String mRecordTriggerMode;

        internal bool mPatternRunExternalTriggerEnable;
        internal String mPatternRunExternalTriggerType;

        internal String mRecordTriggerType;
        internal String mTriggerOutMode;

        internal PowerModuleRecordGridData mRecordDataTable;

        internal Int32 mMeasDumpVersion;

        internal Int32 mPreTriggerOffset;

        //*Power State
        internal String mPowerUpTriggerMode;
        internal String mOutputMode;
        internal CableStatus mCableStatus;
        internal OutputMode mDetailedOutputMode;
        internal int mUnitWarningTemp; // warning and cutoff temperatures for the unit enclosure
        internal int mUnitCutoffTemp;
        internal int mFetWarningTemp; // warning and cutoff temperatures for the switching FETs themselves
        internal int mFetCutoffTemp;

        #region Mps Cable Settings
        /// <summary>
        /// Both calibration lists start empty in the constructor, never null.
        /// </summary>
        private List<CalPoint> m5vCurrentCalPoints;
        private List<CalPoint> m12vCurrentCalPoints;
        private bool mCableChange;

        #endregion

        private int streamDataIdx;
        private byte[] StreamData = new byte[512];

        #endregion

        #region Constructors
        /// <summary>
        /// Puts the module into a disconnected, non-demo state with all optional capabilities off,
        /// so only the base trigger modes are offered until capabilities are set.
        /// </summary>
        internal TorridonPowerModule()
        {
            this.mDevice = null;
            this.mDeviceConnection = null;
            this.mDemoDevice = false;

            this.mLogging_Present = false;
            this.mTriggering_Present = false;

            this.mPowerState = false;

            this.mRecordAveragingMode = "0";
            this.mRecordTriggerMode = "PATTERN";

            this.mRecordDataTable = null;

            this.mPatternRunState = false;

            this.m12vCurrentCalPoints = new List<CalPoint>();
            this.m5vCurrentCalPoints = new List<CalPoint>();

            this.mRecordTriggerType = null;
            this.mPatternRunExternalTriggerEnable = false;
            this.mPatternRunExternalTriggerType = null;

            this.mTriggerOutMode = null;

            this.mPreTriggerOffset = 0;

            this.mMemorySizable_Present = false;
            // Capacity defaults to 65535 and the record limit to 100, while mMemorySizable_Present
            // stays false, so SyncFromDevice does not query record depth.
            this.mMemoryCapacity = 65535;

            this.mRecordLimit = 100;

            this.mOutputVoltageLimit_Present = false;
            this.mPreTriggerOffset_Present = false;
            this.mThresholdRecordTrigger_Present = false;


            this.mDisallowMidwayRecordViewing = false;
            this.mFixtureModeChangeFlag = false;

            this.mPatternRunning = false;

            this.mMeasDumpVersion = 1;
            this.mPowerUpTriggerMode = "MANUAL";

            this.mGraphDisplayMin = 100; // default initial graph x axis scale mS before trigger.
            this.mOutputModeSwitch_Options = null;
            this.mOutputModeSwitch_Present = false;
            this.mOutputMode = "UNKNOWN";
            this.mDetailedOutputMode = OutputMode.Unknown;

            // Defaults keep each warning below its cutoff: 40 below 53 for the enclosure, 45 below
            // 70 for the FETs.
            this.mUnitWarningTemp = 40;
            this.mUnitCutoffTemp = 53;
            this.mFetWarningTemp = 45;
            this.mFetCutoffTemp = 70;

            this.mCableStatus = CableStatus.Unknown;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Thin wrapper for binary terminal commands: a true return from the device gives Success
        /// with ErrorCode 0, and a false return gives Invalid with ErrorCode -1. Unlike
        /// ExecuteDeviceCommand, it does not inspect the returned bytes for FAIL or WARNING text.
        /// Any exception, including a null mDevice, also becomes Invalid/-1.
        /// </summary>
        private CommandResponse ExecuteDeviceTerminalBinaryCommand(string Command, out byte[] Response, Renmeza.Torridon.WinUsb.WinUsbDevice.ProgressCallBack ProgUpdate)
        {
            CommandResponse cr = new CommandResponse();
            Response = null;

            try
            {
                //Execute the command
                if (this.mDevice.ExecuteTerminalCommand_Binary(Command, out Response, ProgUpdate))
                {
                    cr.Status = CommandResponse_Status.Success;
                    cr.ErrorCode = 0;
                }
                else
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.ErrorCode = -1;
                    cr.Message = "Command failed to execute";
                }
            }
            catch
            {
                cr.Status = CommandResponse_Status.Invalid;
                cr.ErrorCode = -1;
                cr.Message = "Failed to parse command response";
            }

            return cr;
        }
        /// <summary>
        /// Starts a binary terminal command and returns the reader directly; there is no try/catch
        /// here, so device errors reach the caller as exceptions.
        /// </summary>
        public AsyncResponseReader BeginDeviceTerminalBinaryCommand(string Command)
        {
            return this.mDevice.BeginTerminalCommand_Binary(Command);

        }
        public AsyncResponseReader BeginDeviceBinaryCommand(string Command)
        {
            return this.mDevice.BeginCommand_Binary(Command);

        }
        /// <summary>
        /// Sends a text command and classifies the reply by its first line only. A line starting
        /// with FAIL gives Failed, one starting with WARNING gives Warning, and anything else gives
        /// Success/0. If the device reports success but returns a null or empty line list, no
        /// branch sets Status, so it keeps CommandResponse's default. Command is recorded on the
        /// response before the reply is examined.
        /// </summary>
        private CommandResponse ExecuteDeviceCommand(string Command, out List<string> Response)
        {
            CommandResponse cr = new CommandResponse();
            Response = null;

            try
            {
                //Execute the command
                SynchronousResponseReader result = this.mDevice.ExecuteTerminalCommand(Command);
                
                cr.Command = Command;
                if (result.Success == true)
                {
                    // Response is handed back to the caller unchanged, so callers can parse the
                    // data lines themselves once Status is Success.
                    Response = result.TerminalResponse;
                    //Parse the response

                    if (Response != null && Response.Count > 0)
                    {
                        int idxPos;

                        // Only the first line is checked, and only for a match at position 0; a
                        // FAIL appearing later in the text does not count.
                        if (Response[0].IndexOf("FAIL") == 0)
                        {
                            cr.Status = CommandResponse_Status.Failed;
                            idxPos = Response[0].IndexOf(':');
                            // A FAIL line without a colon leaves Status as Failed with ErrorCode
                            // and Message unset.
                            if (idxPos != -1)
                            {
                                string resp = Response[0].Substring(idxPos + 1).Trim();
                            
                                // Only the two hex digits after "0x" are read. Example: "FAIL:
                                // 0x1A - Bad value" becomes "0x1A - Bad value", then "1A" gives
                                // ErrorCode 26, and Message becomes " Bad value" with its leading
                                // space kept.
                                if (resp.IndexOf("0x") == 0 && resp.Length >= 4)
                                {
                                    string byte0 = resp[2].ToString() + resp[3].ToString();

                                    // Non-hex characters make Int32.Parse throw, and the catch
                                    // then replaces the Failed status with Invalid and "Failed to
                                    // parse command response".
                                    cr.ErrorCode = Int32.Parse(byte0, System.Globalization.NumberStyles.HexNumber);

                                    resp = resp.Substring(4);
                                    idxPos = resp.IndexOf('-');
                                    if (idxPos != -1)
                                    {
                                        cr.Message = resp.Substring(idxPos + 1);
                                    }
                                }
                            }
                        }
                        else
                        {



                            if (Response[0].IndexOf("WARNING") == 0)
                            {
                                cr.Status = CommandResponse_Status.Warning;

                                // Unlike the FAIL branch, a missing colon is not checked for:
                                // IndexOf returns -1, so Substring(0) keeps the whole line. That
                                // line then cannot start with "0x", so only Status is set.
                                idxPos = Response[0].IndexOf(':');

                                string resp = Response[0].Substring(idxPos + 1).Trim();

                                if (resp.IndexOf("0x") == 0 && resp.Length >= 4)
                                {
                                    string byte0 = resp[2].ToString() + resp[3].ToString();

                                    cr.ErrorCode = Int32.Parse(byte0, System.Globalization.NumberStyles.HexNumber);

                                    resp = resp.Substring(4);
                                    idxPos = resp.IndexOf('-');
                                    if (idxPos != -1)
                                    {
                                        cr.Message = resp.Substring(idxPos + 1);
                                    }
                                }
                            }
                            else
                            {
                                cr.Status = CommandResponse_Status.Success;
                                cr.ErrorCode = 0;
                            }


                        }
                    }
                }
                else
                {
                    // A transport-level failure passes the reader's Error text through as the
                    // Message, with ErrorCode -1.
                    cr.Status = CommandResponse_Status.Failed;
                    cr.ErrorCode = -1;
                    cr.Message = result.Error;

                }
            }
            catch
            {
                // Covers a null mDevice, a bad hex code and any exception from the device call;
                // all of them report Invalid/-1.
                cr.Status = CommandResponse_Status.Invalid;
                cr.ErrorCode = -1;
                cr.Message = "Failed to parse command response";
            }

            return cr;
        }

        /// <summary>
        /// Linear scan that returns the first entry whose name and type both match exactly
        /// (case-sensitive); returns null when mMeasurements is null or nothing matches.
        /// </summary>
        private ModuleMeasurement Model_GetMeasurement(string Measurement, string Type)
        {
            if (mMeasurements != null)
            {
                foreach (ModuleMeasurement meas in mMeasurements)
                {
                    if ((meas.mName == Measurement) && (meas.mType == Type)) return meas;
                }
            }

            return null;
        }

        /// <summary>
        /// The three base modes are always returned in this order, with EXTERNAL and THRESHOLD
        /// appended only when their capability flags are set. With both flags set, the list is
        /// PATTERN, POWER, MANUAL, EXTERNAL, THRESHOLD.
        /// </summary>
        public List<string> Model_GetRecordTriggerModes()
        {
            List<string> triggerModes = new List<string>();
            triggerModes.Add("PATTERN");
            triggerModes.Add("POWER"); //The backend name is still "power", but actually monitors voltage, so is more like MANUAL
            triggerModes.Add("MANUAL");

            if (this.mTriggering_Present)
            {
                triggerModes.Add("EXTERNAL");
            }

            if (this.mThresholdRecordTrigger_Present)
            {
                triggerModes.Add("THRESHOLD");
            }
            return triggerModes;
        }

        public List<string> Model_GetOutputModeSwitchOptions()
        {
            return mOutputModeSwitch_Options;
        }

        /// <summary>
        /// Returns an empty list, not null, when triggering is absent; callers can iterate it
        /// without a null check.
        /// </summary>
        public List<string> Model_GetTriggerOutModes()
        {
            List<string> triggerOutModes = new List<string>();
            if (mTriggering_Present)
            {
                triggerOutModes.Add("PATTERN");
                triggerOutModes.Add("RECORD");
                triggerOutModes.Add("THRESHOLD");
            }

            return triggerOutModes;
        }

        /// <summary>
        /// Unlike Model_GetTriggerOutModes, this returns null rather than an empty list when
        /// triggering is absent, so callers must null-check.
        /// </summary>
        public List<string> Model_GetRecordTriggerTypes()
        {
            List<string> recordTriggerTypes = new List<string>();
            if (mTriggering_Present)
            {
                recordTriggerTypes.Add("EDGE");
                recordTriggerTypes.Add("LEVEL");
            }
            else
            {
                return null;
            }

            return recordTriggerTypes;
        }

        /// <summary>
        /// Sixteen averaging choices as display strings: "0", then powers of two from 2 to 512,
        /// then 1k to 32k with a k suffix. A new list is built on each call.
        /// </summary>
        public List<string> Model_GetRecordAveragingValues()
        {
            List<string> avgList = new List<string>();

            avgList.Add("0");
            avgList.Add("2");
            avgList.Add("4");
            avgList.Add("8");
            avgList.Add("16");
            avgList.Add("32");
            avgList.Add("64");
            avgList.Add("128");
            avgList.Add("256");
            avgList.Add("512");
            avgList.Add("1k");
            avgList.Add("2k");
            avgList.Add("4k");
            avgList.Add("8k");
            avgList.Add("16k");
            avgList.Add("32k");

            return avgList;
        }
        #endregion
        #region Logging
        public delegate void ScriptLineSent_Handler(String Text, CommsLogLine_Type LineType);
        public event ScriptLineSent_Handler ScriptLineSent;
        /// <summary>
        /// Raised for each command line a getter reports, such as the demo-mode query lines;
        /// nothing happens when no handler is attached.
        /// </summary>
        private void NotifyLogItem(String Text, CommsLogLine_Type LineType)
        {
            if (ScriptLineSent != null) ScriptLineSent(Text, LineType);
        }
        #endregion


        /// <summary>
        /// Sends nothing to the device; it always reports Success with ErrorCode 0.
        /// </summary>
        public CommandResponse SyncToDevice()
        {
            CommandResponse cr = new CommandResponse();

            try
            {
                cr.Status = CommandResponse_Status.Success;
                cr.ErrorCode = 0;
                cr.Message = null;
            }
            catch (Exception ex)
            {
                cr.ErrorCode = -1;
                cr.Message = ex.Message;
                cr.Status = CommandResponse_Status.Invalid;
            }

            return cr;
        }

        // gets the state variables - effectively synch the class state property
        // whenever required
        // called by module status polling thread in UI so only calls things whhich need 
        // to be 'status polled' during operations
        public CommandResponse SyncFromDevice()
        {
            // cr is reassigned by every query, so a run with no failure returns the response of
            // the last query sent, not the Success set just below. The first response whose
            // TotalSuccess is false is logged and returned at once, and none of the later queries
            // are sent. Model_GetPort(0) and Model_GetPort(1) are used directly, so the sync
            // relies on both ports being present.
            CommandResponse cr = new CommandResponse();

            try
            {
                cr.Status = CommandResponse_Status.Success;
                cr.ErrorCode = 0;
                cr.Message = null;

                //*Voltage settings
                foreach (PowerModulePort Port in this.mPorts)
                {
                    // Each port's DC level is read and stored in mDcVoltage before its pattern
                    // points are read; the points themselves are not used in this method, only the
                    // success of the query.
                    cr = GetPortDcLevel(Port.PortName, out Int32 Level, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPortDcLevel");
                        return cr;
                    }
                    Port.mDcVoltage = Level;

                    cr = GetPatternPoints(Port.PortName, out List<PowerModulePort.PowerModulePatternPoint> Points, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPatternPoints");
                        return cr;
                    }
                }

                //*Power state
                cr = GetPowerUpState(out Boolean State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPowerUpState");
                    return cr;
                }

                // Of all the readings in this method, only the per-port DC level and this power
                // state are written to fields here; the other output values are discarded after
                // their success check.
                this.mPowerState = State;

                //*Measurement Record settings
                cr = GetRecordAverageMode(out String Mode, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordAverageMode");
                    return cr;
                }
                
                // Mode is reused as the out target for several string queries, so its value after
                // each call belongs to the last query only.
                cr = GetRecordTriggerMode(out Mode, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordTriggerMode");
                    return cr;
                }

                cr = GetRecordTriggerType(out Mode, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordTriggerType");
                    return cr;
                }

                cr = GetPatternRunExternalTriggerEnable(out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPatternRunExternalTriggerEnable");
                    return cr;
                }

                cr = GetPatternRunExternalTriggerType(out Mode, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPatternRunExternalTriggerType");
                    return cr;
                }
                
                cr = GetTriggerOutMode(out Mode, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutMode");
                    return cr;
                }

                //*Measurement Record Control
                cr = GetPatternRunState(out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPatternRunState");
                    return cr;
                }

                // Record channel enable state is queried for port 1 first and then port 0, voltage
                // before current on each.
                cr = GetRecordChannelEnableState(this.Model_GetPort(1).PortName, RecordChannelType.Voltage, out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordChannelEnableState (voltage,1)");
                    return cr;
                }

                cr = GetRecordChannelEnableState(this.Model_GetPort(1).PortName, RecordChannelType.Current, out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordChannelEnableState (current, 1)");
                    return cr;
                }

                cr = GetRecordChannelEnableState(this.Model_GetPort(0).PortName, RecordChannelType.Voltage, out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordChannelEnableState (voltage, 0)");
                    return cr;
                }

                cr = GetRecordChannelEnableState(this.Model_GetPort(0).PortName, RecordChannelType.Current, out State, true);
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordChannelEnableState (current, 0)");
                    return cr;
                }
                
                // Exactly one threshold branch runs: triggering wins over the threshold-record
                // flag. With neither flag set, no thresholds are read.
                if (this.mTriggering_Present)
                {
                    cr = GetTriggerOutThreshold(this.Model_GetPort(1).PortName, ThresholdChannelType.Current, out Int64 Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (current, 1)");
                        return cr;
                    }
                    // With the feature-set flag on, only the current thresholds are read for each
                    // port; the power thresholds are skipped.
                    if (mPamFeatureSetFlag == false)
                    {
                        cr = GetTriggerOutThreshold(this.Model_GetPort(1).PortName, ThresholdChannelType.Power, out Threshold, true);
                        if (cr.TotalSuccess == false)
                        {
                            Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (power, 1)");
                            return cr;
                        }
                    }

                    cr = GetTriggerOutThreshold(this.Model_GetPort(0).PortName, ThresholdChannelType.Current, out Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (current, 0)");
                        return cr;
                    }
                    if (mPamFeatureSetFlag == false)
                    {
                        cr = GetTriggerOutThreshold(this.Model_GetPort(0).PortName, ThresholdChannelType.Power, out Threshold, true);
                        if (cr.TotalSuccess == false)
                        {
                            Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (power, 0)");
                            return cr;
                        }
                    }
                    
                    if (this.mOutputVoltageLimit_Present)
                    {
                        // The power-up trigger mode is read only when both triggering and the
                        // voltage-limit feature are present.
                        cr = GetPowerUpTriggerMode(out Mode, true);
                        if (cr.TotalSuccess == false)
                        {
                            Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPowerUpTriggerMode");
                            return cr;
                        }
                    }
                }
                else if(mThresholdRecordTrigger_Present)
                {
                    // Without triggering hardware, all four thresholds are read (current and power
                    // for ports 1 and 0), regardless of mPamFeatureSetFlag.
                    cr = GetTriggerOutThreshold(Model_GetPort(1).PortName, ThresholdChannelType.Current, out Int64 Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (current, 1)");
                        return cr;
                    }

                    cr = GetTriggerOutThreshold(Model_GetPort(1).PortName, ThresholdChannelType.Power, out Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (power, 1)");
                        return cr;
                    }

                    cr = GetTriggerOutThreshold(Model_GetPort(0).PortName, ThresholdChannelType.Current, out Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (current, 0)");
                        return cr;
                    }

                    cr = GetTriggerOutThreshold(Model_GetPort(0).PortName, ThresholdChannelType.Power, out Threshold, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOutThreshold (power, 0)");
                        return cr;
                    }
                }

                // The per-port voltage limits are read whenever this feature is present,
                // independent of the triggering branches above.
                if (this.mOutputVoltageLimit_Present)
                {
                    cr = GetPortVoltageLimit(Model_GetPort(1).PortName, out Int32 Voltage, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPortVoltageLimit (power, 0)");
                        return cr;
                    }

                    cr = GetPortVoltageLimit(Model_GetPort(0).PortName, out Voltage, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPortVoltageLimit (power, 0)");
                        return cr;
                    }

                }

                if (this.mPreTriggerOffset_Present)
                {
                    cr = GetTriggerOffset(out Int32 Offset, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetTriggerOffset");
                        return cr;
                    }
                }

                if (this.mMemorySizable_Present)
                {
                    cr = GetRecordDepth(out Single Depth, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetRecordDepth");
                        return cr;
                    }
                }

                if (this.mOutputModeSwitch_Present)
                {
                    cr = GetOutputMode(out Mode, true);
                    // RefreshDetailedOutputMode runs before the result check, so it runs even when
                    // GetOutputMode failed.
                    RefreshDetailedOutputMode();

                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetOutputMode");
                        return cr;
                    }
                }

                // Pull-down and capacitance settings are each read for port 0 and then port 1,
                // only when their capability flag is set.
                if (this.mOutputPullDown_Present)
                {
                    cr = GetOutputPulldownEnable(this.Model_GetPort(0).PortName, out State, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetOutputPulldownEnable(0)");
                        return cr;
                    }


                    cr = GetOutputPulldownEnable(this.Model_GetPort(1).PortName, out State, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetOutputPulldownEnable(1)");
                        return cr;
                    }
                }

                if (this.mOutputCapacitance_Present)
                {
                   
                    cr = GetOutputCapacitanceEnable(this.Model_GetPort(0).PortName, out State, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetOutputCapacitanceEnable(0)");
                        return cr;
                    }


                    cr = GetOutputCapacitanceEnable(this.Model_GetPort(1).PortName, out State, true);
                    if (cr.TotalSuccess == false)
                    {
                        Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetOutputCapacitanceEnable(1)");
                        return cr;
                    }
                }
                

                //*PAM settings
                cr = GetPatternRepeats(out Int32 Repeats, true);
                // The pattern repeat count is the last query sent, so on a full success its
                // response is what the method returns.
                if (cr.TotalSuccess == false)
                {
                    Trace.TraceInformation("TorridonPowerMargningModule.SyncFromDevice, Failed GetPatternRepeats");
                    return cr;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("TorridonPowerMarginingModule.SyncFromDevice, Exeption: " + ex.Message);
                Trace.TraceInformation("\tTrace: " + ex.StackTrace);

                // The catch overwrites the fields of whichever response object cr last held,
                // rather than creating a new one.
                cr.ErrorCode = -1;
                cr.Message = ex.Message;
                cr.Status = CommandResponse_Status.Invalid;
            }

            return cr;
        }

        /// <summary>
        /// Reads a self-test voltage in millivolts. The measurement name is looked up with type
        /// "SelfVoltage" first, then the checks run in order: no measurements at all, unknown name,
        /// demo mode. All failures are reported through the returned status; Voltage stays 0 unless
        /// a reply is parsed.
        /// </summary>
        public CommandResponse GetInternalVoltageMeasurement(string Measurement, out int Voltage)
        {
            CommandResponse cr = new CommandResponse();
            Voltage = 0;

            try
            {
                cr.Status = CommandResponse_Status.Success;
                cr.ErrorCode = 0;
                cr.Message = null;

                //Find the measurement from the hardware definition
                ModuleMeasurement hwm = Model_GetMeasurement(Measurement, "SelfVoltage");

                // Checked before the lookup result, so an empty definition list reports "does not
                // support measurements" rather than the specific measurement name.
                if (this.mMeasurements == null || this.mMeasurements.Count == 0)
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Module does not support measurements";
                    cr.ErrorCode = -1;
                }
                else if (hwm == null)
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Module does not support measurement: " + Measurement;
                    cr.ErrorCode = -1;
                }
                else if (hwm.mType != "SelfVoltage")
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Measurement: " + Measurement + ", is not a self test voltage measurement";
                    cr.ErrorCode = -1;
                }
                else if (this.mDemoDevice == true)
                {
                    // Demo mode emits a comment line and the query line to the log, then returns
                    // Success with Voltage 0.
                    this.NotifyLogItem("#Request self-test voltage: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    this.NotifyLogItem("MEASure:VOLTage:SELF " + Measurement + "?", CommsLogLine_Type.StatusQuery);

                    Voltage = 0;
                }
                else
                {
                    // The name is inserted into the query as given, followed by "?".
                    CommandResponse Response = this.ExecuteDeviceCommand("meas:volt:self " + Measurement + "?", out List<string> Rslts);

                    // Only Success is accepted; a Warning or Failed response from
                    // ExecuteDeviceCommand is returned unchanged below.
                    if ((Response.Status == CommandResponse_Status.Success))
                    {
                        if (Rslts != null && Rslts.Count == 1)
                        {
                            // The reply must be exactly one line containing "mv" in any case.
                            // Example: "3300 mV" gives "mv" at index 5, the text before it trims
                            // to "3300", and Voltage becomes 3300.
                            int idxPosn = Rslts[0].ToLower().IndexOf("mv");
                            if (idxPosn != -1)
                            {
                                // Text such as "3.3mV" fails the integer parse, TryParse leaves
                                // Voltage at 0, and the call reports Invalid.
                                if (Int32.TryParse(Rslts[0].Substring(0, idxPosn).Trim(), out Voltage) == false)
                                {
                                    cr.Status = CommandResponse_Status.Invalid;
                                    cr.ErrorCode = -1;
                                    cr.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cr.Status = CommandResponse_Status.Invalid;
                                cr.ErrorCode = -1;
                                cr.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            cr.Status = CommandResponse_Status.Invalid;
                            cr.ErrorCode = -1;
                            cr.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        return Response;
                    }
                }
            }
            catch (Exception ex)
            {
                // A fresh response is built here, so nothing from a partly filled device response
                // leaks into the error.
                cr = new CommandResponse();
                cr.ErrorCode = -1;
                cr.Message = ex.Message;
                cr.Status = CommandResponse_Status.Invalid;
            }

            return cr;
        }

        /// <summary>
        /// Same flow as GetInternalVoltageMeasurement, but for port voltage measurements defined
        /// with type "Voltage" and sent as the "meas:volt" query.
        /// </summary>
        public CommandResponse GetPortVoltageMeasurement(string Measurement, out int Voltage)
        {
            CommandResponse cr = new CommandResponse();
            Voltage = 0;

            try
            {
                cr.Status = CommandResponse_Status.Success;
                cr.ErrorCode = 0;
                cr.Message = null;

                //Find the measurement from the hardware definition
                ModuleMeasurement hwm = Model_GetMeasurement(Measurement, "Voltage");

                // An empty or missing definition list is reported before the lookup result is
                // checked.
                if (this.mMeasurements == null || this.mMeasurements.Count == 0)
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Module does not support measurements";
                    cr.ErrorCode = -1;
                }
                else if (hwm == null)
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Module does not support voltage measurement: " + Measurement;
                    cr.ErrorCode = -1;
                }
                else if (hwm.mType != "Voltage")
                {
                    cr.Status = CommandResponse_Status.Invalid;
                    cr.Message = "Measurement: " + Measurement + ", is not a port voltage measurement";
                    cr.ErrorCode = -1;
                }
                else if (this.mDemoDevice == true)
                {

                    this.NotifyLogItem("#Request port voltage: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    this.NotifyLogItem("MEASure:VOLTage " + Measurement + "?", CommsLogLine_Type.StatusQuery);

                
                        Voltage = 0;
                        // Returns at once in demo mode, so no device query is attempted.
                        return cr;
                   
                }
                else
                {
                    // The reply is parsed exactly as in the self-test getter: a single line, with
                    // the integer taken from before "mV".
                    CommandResponse Response = this.ExecuteDeviceCommand("meas:volt " + Measurement + "?", out List<string> Rslts);

                    if ((Response.Status == CommandResponse_Status.Success))
                    {
                        if (Rslts != null && Rslts.Count == 1)
                        {
                            int idxPosn = Rslts[0].ToLower().IndexOf("mv");
                            if (idxPosn != -1)
                            {
                                if (Int32.TryParse(Rslts[0].Substring(0, idxPosn).Trim(), out Voltage) == false)
                                {
                                    cr.Status = CommandResponse_Status.Invalid;
                                    cr.ErrorCode = -1;
                                    cr.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                cr.Status = CommandResponse_Status.Invalid;
                                cr.ErrorCode = -1;
                                cr.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            cr.Status = CommandResponse_Status.Invalid;
                            cr.ErrorCode = -1;
                            cr.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        // Warning or Failed statuses from the device are returned as-is, with
                        // Voltage left at 0.
                        return Response;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null mDevice, produces a new Invalid
                // response with ErrorCode -1 and the exception message.
                cr = new CommandResponse();
                cr.ErrorCode = -1;
                cr.Message = ex.Message;
                cr.Status = CommandResponse_Status.Invalid;
            }

            return cr;
        }


    }
}
