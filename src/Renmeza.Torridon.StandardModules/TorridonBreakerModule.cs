/*
 * Keeps an in-memory model of one breaker module (signals, signal groups, sources, glitch
 * settings, trigger settings and measurements) and mirrors that model to and from the attached
 * device as text terminal commands. Most Get and Set methods follow the same steps. They check the
 * request against the model and feature flags, log a '#' comment and the long-form command through
 * ScriptLineSent, and update the model. Unless demo mode is on, they then send a command through
 * ExecuteDeviceCommand and expect a single reply line starting with "ok". Getters called with
 * FromDevice false, or in demo mode, answer from the model alone; device reads also write the
 * parsed value back into the model. SyncToDevice and SyncFromDevice walk the whole model through
 * these setters and getters in a fixed order and stop at the first failure, while
 * SyncToDeviceCommands builds the same settings as script lines without touching the device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Renmeza.Torridon.Helpers;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;
using Renmeza.Torridon.Devices;

namespace Renmeza.Torridon.StandardModules
{
    /// <summary>
    /// Methods that talk to the device catch their own exceptions and report them as
    /// CommandResponse_Status.Invalid with ErrorCode -1 and the exception text, so callers check
    /// the returned status rather than catching. The model lookups, SyncToDeviceCommands and the
    /// accessors have no such catch and can throw, for example when a lookup name is null or no
    /// device is assigned.
    /// </summary>
    public class TorridonBreakerModule : ITorridonBaseModule
    {
        #region Event Handler Delegates

        /// <summary>
        /// Each call carries one script line and its kind: a '#'-prefixed human-readable comment, a
        /// long-form command, a setting query or a status query. Together these lines form a
        /// replayable log of what the module sent or would have sent to the device.
        /// </summary>
        public delegate void ScriptLineSent_Handler(string Text, CommsLogLine_Type Type);

        /// <summary>
        /// Raised only through NotifyLogItem. The lines are sent before the matching device
        /// command, so a subscriber also sees commands that the device later rejects and commands
        /// issued in demo mode.
        /// </summary>
        public event ScriptLineSent_Handler ScriptLineSent;

        #endregion

        #region Internal Data

        /// <summary>
        /// Searched by Model_GetSignal with a case-insensitive name match. A null list is treated
        /// as empty by the lookups and by both sync methods, so the constructor's null simply means
        /// the module has no signals yet.
        /// </summary>
        internal List<ModuleSignal> mSignals;   //A list containing info on module signals

        /// <summary>
        /// Groups are matched by exact, case-sensitive GroupName. SetSignalSource and
        /// SetSignalGlitchEnable accept a group name where they take a signal name and apply the
        /// change to every member found in mSignals.
        /// </summary>
        internal List<ModuleSignalGroup> mSignalGroups;  //A list containing info on signal groups

        /// <summary>
        /// Looked up by mSourceNumber; with duplicate numbers the first entry in the list wins
        /// everywhere. Each signal's source number must match one of these entries for source
        /// assignment and connection-state reporting to work.
        /// </summary>
        internal List<ModuleSource> mSources;   //A list containing info on module sources

        /// <summary>
        /// Null means the module has no glitch block. Glitch commands test both for null and for
        /// mSignalGlitchAvail before doing anything, and the glitcher's version number chooses
        /// between repeat-count and cycle-length glitching.
        /// </summary>
        internal ModuleGlitcher mGlitcher;      //glitch settings for the device

        /// <summary>
        /// Model_GetMeasurement requires both the name and the measurement type to match, so the
        /// same name can appear once per type. The measurement readers also use the entry's type
        /// and unit to build the query and to split the reply.
        /// </summary>
        internal List<ModuleMeasurement> mMeasurements;   //A list containing info on module measurements

        /// <summary>
        /// The transport that carries every terminal command. It is set through the Device
        /// property, which also caches the device's target into mDeviceConnection. While it is
        /// null, a non-demo command throws inside ExecuteDeviceCommand and is reported as Invalid.
        /// </summary>
        private AttachedDevice mDevice;
        /// <summary>
        /// Copy of mDevice.DeviceTarget taken when Device is assigned and returned by
        /// ConnectionMethod; nothing else in this class refreshes it.
        /// </summary>
        private EnumeratedDeviceTarget mDeviceConnection;

        /// <summary>
        /// When true, setters still validate, log and update the model but send nothing, and
        /// getters return the model value. A few device-only readers refuse instead, or return
        /// fixed values such as 0 or "OK".
        /// </summary>
        private bool mDemoDevice;   //Flags of its a demo device

        /// <summary>
        /// true means the module is plugged (powered up). The connection-state helpers report timed
        /// and other switchable sources as connected only while this is true, so it decides what
        /// the model-view shows for most signals.
        /// </summary>
        private bool mPlugState;      //storage for the module hot-plug state
        /// <summary>
        /// Holds NONE, CYCLE or PRBS as last read by GetGlitchState and is returned by model reads
        /// of that method. The running sequence as an enum lives separately in the glitcher model.
        /// </summary>
        private string mGlitchState;    //Sotorage for the module glitch state

        /// <summary>
        /// When false, SyncFromDevice takes the plug state from bit 0 of register 0x00 instead of
        /// the run:pow? query. GetHotPlugState refuses device reads in that case but still answers
        /// model reads.
        /// </summary>
        internal bool mPlugStateReadAvail;      //flag that module supports hot-plug state read
        /// <summary>
        /// Gates the device reads in GetGlitchState and GetGlitchSequenceState and the
        /// sequence-state pull in SyncFromDevice. Model reads of both getters work regardless of
        /// this flag.
        /// </summary>
        internal bool mGlitchStateReadAvail;    //flag that module supports glitch state read

        //Feature settings
        internal bool mSourceUserBounceAvail;
        /// <summary>
        /// Chooses how time settings are written to the device. When true, values go out as
        /// TimeValue.ToMinString text with their unit; when false, as a bare whole number
        /// (milliseconds for delay and bounce length, microseconds for bounce period). It also
        /// picks the default bounce period in SyncToDevice.
        /// </summary>
        internal bool mMultiResTiming_Present;
        internal bool mBounceV2_Present;
        /// <summary>
        /// Gates each trigger Set and Get method, the trigger sections of both sync methods and of
        /// SyncToDeviceCommands, and CheckRunInterruptStatus. The trigger-in glitch mode is also
        /// refused when this is false, even though it is sent as a glitch command.
        /// </summary>
        internal bool mTriggering_Present;
        /// <summary>
        /// Gates SetPowerInjectionSyncEnable, GetPowerInjectionSyncEnable and
        /// GetPowerInjectionMode, and the power-injection pull in SyncFromDevice. SyncToDevice does
        /// not push the sync setting.
        /// </summary>
        internal bool mPowerInjection_Present;
        /// <summary>
        /// Exposed only through SignalDrive_Present. The drive-mode commands do not read this flag;
        /// they check each signal's own drive availability.
        /// </summary>
        internal bool mSignalDrive_Present;
        internal bool mSignalMonitor_Present;       //flag that module supports a signal monitor mode
        /// <summary>
        /// When true, the names in mHostPowerTriggering_Channels become valid trigger-in sources
        /// and are added to the model-view option lists. SetTriggerInSource refuses every source,
        /// even EXTERNAL, while this is false.
        /// </summary>
        internal bool mHostPowerTriggering_Present; //flag that module supports host-power triggering options

        /// <summary>
        /// Compared with exact, case-sensitive Contains calls against upper-cased input, so entries
        /// must be upper-case to be matched by the setters. SetTriggerOutMode and GetTriggerOutMode
        /// accept these names as trigger-out modes, and GetTriggerInSource accepts them as
        /// trigger-in sources.
        /// </summary>
        internal List<string> mHostPowerTriggering_Channels;      //host-power triggering channels (if present)

        /// <summary>
        /// POWER, GLITCH or OFF once set or read. It starts null. SyncToDevice passes it to
        /// SetTriggerInMode, where a null value throws at ToUpper and the sync stops with "Failed
        /// to set trigger in mode".
        /// </summary>
        internal string mTriggerInMode;             //trigger settings
        /// <summary>
        /// EXTERNAL or a host-power channel name. SyncFromDevice pulls it, but neither SyncToDevice
        /// nor SyncToDeviceCommands writes it back.
        /// </summary>
        internal string mTriggerInSource;             //trigger settings
        /// <summary>
        /// Changed by SetPowerInjectionSyncEnable and by device reads in
        /// GetPowerInjectionSyncEnable. SyncFromDevice passes this field directly as the out
        /// argument, so a failed read leaves it false.
        /// </summary>
        internal bool mPowerInjectionSyncEnable;    //storage for the power-injection sync setting
        /// <summary>
        /// ONCE, PRBS or CYCLE. Although it is stored with the trigger settings, it is sent with
        /// the glit:mode command.
        /// </summary>
        internal string mTriggerInGlitchMode;       //trigger settings
        /// <summary>
        /// POWER, GLITCH, OFF or, for the setter and getter, a host-power channel name.
        /// </summary>
        internal string mTriggerOutMode;            //trigger settings
        /// <summary>
        /// EDGE or LEVEL; sent as trig:in:type.
        /// </summary>
        internal string mTriggerInSignalType;       //trigger settings
        /// <summary>
        /// Returned by the ConfigHeader accessor. No method in this class assigns it.
        /// </summary>
        internal ConfigHeaderInfo mConfigHeader;    //configuration header info, if used

        #endregion

        #region Constructors

        //Basic constructor
        internal TorridonBreakerModule()
        {
            // Starts with an empty model: every list null and demo mode off. Every feature flag is
            // false, either set below or by default, so model-backed commands report Invalid or
            // "not supported" until the lists and flags are filled in.
            mSignals = null;
            mSignalGroups = null;
            mSources = null;
            mGlitcher = null;
            mMeasurements = null;
            mDevice = null;
            mDeviceConnection = null;
            mDemoDevice = false;

            mPlugState = false;
            mPlugStateReadAvail = false;
            // NONE is also the value GetGlitchState hands back before any read has happened.
            mGlitchState = "NONE";

            mPowerInjection_Present = false;
            mPowerInjectionSyncEnable = false;

            mSignalDrive_Present = false;

            // With host-power triggering off, only EXTERNAL is offered as a trigger-in source. The
            // channel list created below starts empty rather than null, so the Contains checks in
            // the trigger methods work on a fresh module.
            mHostPowerTriggering_Present = false;

            mMultiResTiming_Present = false;
            mBounceV2_Present = false;

            //Create hostpower array
            mHostPowerTriggering_Channels = new List<string>();
        }

        #endregion

        #region Device Command Helpers

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //METHOD: ExecuteDeviceCommand(string Command)
        //This method sends a single command to the device and waits for response. The response is either
        //"OK" for a successful response, or "OK" along with error info.
        //Parameters:
        //Command:      The command to send to the device.
        //Return Value: Returns a string info, 'OK' value indicates successful return.
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        private CommandResponse ExecuteDeviceCommand(string Command, out List<string> Response)
        {
            // Classifies the reply by its first line only: a line starting with FAIL gives Failed,
            // one starting with WARNING gives Warning, anything else Success. A transport failure
            // gives Failed with the transport's error text, an empty reply gives Invalid, and any
            // exception gives Invalid. The raw lines still come back through Response, because
            // callers have to check the payload themselves.
            CommandResponse _Response;
            SynchronousResponseReader Res;

            _Response = new CommandResponse();   //defaults to return value of zero (success)
            // Response stays null unless the transport succeeds, so every caller null-checks it
            // before indexing.
            Response = null;

            // A null mDevice throws on the first line inside this block and lands in the catch
            // below, so an unassigned device shows up as Invalid with "Failed to parse command
            // response".
            try
            {
                //Run the command
                Res = mDevice.ExecuteTerminalCommand(Command);

                //Assign the send string in case its asked for
                _Response.Command = Command;

                // Success here covers only the transport. The device can still report a failure or
                // warning in the reply text, which the branches below pick out.
                if (Res.Success == true)
                {
                    //Handle the result
                    Response = Res.TerminalResponse;

                    // An empty list is treated the same as no reply at all; see the else branch at
                    // the end of this block.
                    if (Response != null && Response.Count > 0)
                    {
                        int pos;
                        string ecode, num;

                        // The prefix must be at the very start of the first line. A FAIL that
                        // appears later in the line, or only on a later line, is classed as
                        // Success.
                        if (Response[0].IndexOf("FAIL") == 0)
                        {
                            _Response.Status = CommandResponse_Status.Failed;

                            //Retrieve the returned error message
                            pos = Response[0].IndexOf(':');

                            // Expected form is "FAIL: 0xNN - text". For example, "FAIL: 0x12 - Bad
                            // value" trims to "0x12 - Bad value", giving ErrorCode 0x12 (18) and
                            // Message " Bad value", with the leading space kept. Without a colon,
                            // Status is Failed but ErrorCode and Message stay unset.
                            if (pos != -1)
                            {
                                ecode = Response[0].Substring(pos + 1).Trim();

                                // Only the two characters after "0x" are read as the code. If they
                                // are not hex digits, int.Parse throws and the outer catch
                                // replaces the whole result with Invalid. A code shorter than four
                                // characters leaves ErrorCode and Message unset.
                                if (ecode.IndexOf("0x") == 0 && ecode.Length >= 4)
                                {
                                    num = "" + ecode[2].ToString() + ecode[3].ToString();
                                    _Response.ErrorCode = int.Parse(num, System.Globalization.NumberStyles.HexNumber);

                                    // Drops "0x" and the two code digits. Anything left before the
                                    // first dash is discarded, and everything after it becomes the
                                    // message.
                                    ecode = ecode.Substring(4);
                                    pos = ecode.IndexOf('-');

                                    // When there is no dash, the numeric code is kept but Message
                                    // stays unset.
                                    if (pos != -1)
                                    {
                                        _Response.Message = ecode.Substring(pos + 1);
                                    }
                                }
                            }
                        }
                        else if (Response[0].IndexOf("WARNING") == 0)
                        {
                            // Same code and message parsing as the FAIL branch. Most callers
                            // accept only Success, so a device warning usually reaches the caller
                            // unchanged. SyncToDevice instead compares some results with ">
                            // CommandResponse_Status.Warning", which depends on the enum's numeric
                            // order, to let warnings through.
                            _Response.Status = CommandResponse_Status.Warning;

                            //Retrieve the returned warning message
                            pos = Response[0].IndexOf(':');

                            // No missing-colon check is made here. IndexOf returns -1, so
                            // Substring(0) keeps the whole line, which does not start with "0x",
                            // so no code or message is set.
                            ecode = Response[0].Substring(pos + 1).Trim();

                            if (ecode.IndexOf("0x") == 0 && ecode.Length >= 4)
                            {
                                num = "" + ecode[2].ToString() + ecode[3].ToString();
                                _Response.ErrorCode = int.Parse(num, System.Globalization.NumberStyles.HexNumber);

                                ecode = ecode.Substring(4);
                                pos = ecode.IndexOf('-');

                                if (pos != -1)
                                {
                                    _Response.Message = ecode.Substring(pos + 1);
                                }
                            }
                        }
                        else
                        {
                            // Success only means the device did not report FAIL or WARNING. Each
                            // caller still checks the line count and content, for example that a
                            // setter's reply starts with "ok".
                            _Response.Status = CommandResponse_Status.Success;
                            _Response.ErrorCode = 0;
                        }
                    }
                    else
                    {
                        // The transport succeeded but returned no lines. This is reported as
                        // Invalid with ErrorCode -1, distinct from the Failed status used for
                        // transport errors.
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.ErrorCode = -1;
                        _Response.Message = "Module failed to reply";
                    }
                }
                else
                {
                    // Keeps the transport's own error text as the message, so the caller can show
                    // why the link failed.
                    _Response.Status = CommandResponse_Status.Failed;
                    _Response.ErrorCode = -1;
                    _Response.Message = Res.Error;                 
                }
            }
            catch
            {
                // Catches any exception, including a null device and a non-hex error code, so this
                // method itself never throws.
                _Response.Status = CommandResponse_Status.Invalid;
                _Response.ErrorCode = -1;
                _Response.Message = "Failed to parse command response";
            }

            // The caller gets this status object and may change its fields in place, for example
            // when a setter turns Success into Invalid after a bad "ok" check.
            return _Response;
        }

        #endregion

        #region Delegate Call Helpers

        //Call the new line handler
        private void NotifyLogItem(string Text, CommsLogLine_Type LineType)
        {
            // Does nothing when nobody subscribes. Command methods call this before they send
            // anything, so the log shows the intended command even when the device later rejects
            // it or demo mode skips the send.
            if (ScriptLineSent != null)
                ScriptLineSent(Text, LineType);
        }

        #endregion

        #region Communications

        #region Data Model Functions

        //FUNCTION: Model_GetSignal(string Signal)
        //returns the signal if found in the data model, or null if not found
        public ModuleSignal Model_GetSignal(string Signal)
        {
            // The match ignores case by lower-casing both sides and returns the first matching
            // signal. A null Signal argument throws once the list has entries; callers inside try
            // blocks report that as Invalid.
            if (mSignals != null)
            {
                foreach (ModuleSignal S in mSignals)
                {
                    if (S.mSignalName.ToLower() == Signal.ToLower())
                        return S;
                }
            }

            return null;
        }

        //FUNCTION: Model_GetSource(int Source)
        //returns the source if found in the data model, or null if not found
        private ModuleSource Model_GetSource(int Source)
        {
            // Linear search returning the first source with that number. It returns null when the
            // list is null or nothing matches, which the command methods report as "not valid for
            // this module" and the connection-state helpers report as Disconnected.
            if (mSources != null)
            {
                foreach (ModuleSource S in mSources)
                {
                    if (S.mSourceNumber == Source)
                        return S;
                }
            }

            return null;
        }

        //FUNCTION: Model_GetSignalGroup(string Signal)
        //returns the signal group if found in the data model, or null if not found
        public ModuleSignalGroup Model_GetSignalGroup(string GroupName)
        {
            // Unlike Model_GetSignal, this compares names exactly, so group names are
            // case-sensitive. That is why a differently cased group name can fail here after
            // already failing the signal lookup.
            if (mSignalGroups != null)
            {
                foreach (ModuleSignalGroup G in mSignalGroups)
                {
                    if (G.GroupName == GroupName)
                        return G;
                }
            }

            return null;
        }

        //FUNCTION: Model_GetMeasurement(string Measurement)
        //returns a measurement if found in the data model, or null if not found
        private ModuleMeasurement Model_GetMeasurement(string Measurement, string MeasurementType)
        {
            // Name and type must both match exactly. A measurement registered under another type
            // is not found, and the caller reports it as unsupported.
            if (mMeasurements != null)
            {
                foreach (ModuleMeasurement T in mMeasurements)
                {
                    if (T.mName == Measurement && T.Type == MeasurementType)
                        return T;
                }
            }

            return null;
        }

        #endregion

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //METHOD: SyncToDevice()
        //This method synchronizes all module settings to the device
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        public CommandResponse SyncToDevice()
        {
            // Pushes the model to the device in a fixed order: for each signal its source, glitch
            // enable and drive modes; for each source its delay, bounce settings and enable; then
            // glitch setup and sequence start; then triggers; and last the hot-plug state. The
            // first failing step throws, and the catch turns that into one Invalid response, so
            // later steps are never sent.
            CommandResponse _Response = new CommandResponse();

            try
            {
                //Default to a success status
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                #region Push Signal Changes

                // Each setter validates again and logs its command, so a sync also produces a
                // complete script on ScriptLineSent. In demo mode the sync only rewrites the model
                // with its own values and logs.
                if (mSignals != null)
                {
                    foreach (ModuleSignal S in mSignals)
                    {
                        //Set the signal source
                        if (SetSignalSource(S.mSignalName, S.SignalSource).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to set signal: " + S.mSignalName + ", source assignment");

                        // Glitch enable is sent only for signals whose model entry supports
                        // glitching. SetSignalGlitchEnable would reject the others.
                        if (S.mGlitchAvail)
                        {
                            //Set the glitch enable
                            if (SetSignalGlitchEnable(S.mSignalName, S.GlitchEnabled).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to set signal: " + S.mSignalName + ", glitch enable state");
                        }

                        // Closed and open drive settings go out as two separate commands, closed
                        // first, and both must return exact Success.
                        if (S.DriveAvail)
                        {
                            //Closed state
                            if (SetSignalDriveMode(S.mSignalName, true, S.mDriveClosedSetting).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to set signal: " + S.mSignalName + ", drive mode");

                            //Open state
                            if (SetSignalDriveMode(S.mSignalName, false, S.mDriveOpenSetting).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to set signal: " + S.mSignalName + ", drive mode");
                        }
                    }
                }

                #endregion

                #region Push Source Changes

                // Only TIMED sources carry an initial delay and bounce settings. The enable step
                // further down applies to every source type that has an enable control.
                if (mSources != null)
                {
                    foreach (ModuleSource A in mSources)
                    {
                        //Timed only settings
                        if (A.mSourceType == ModuleSource_Type.TIMED)
                        {
                            //Set the initial delay
                            if (SetSourceInitialDelay(A.mSourceNumber, A.InitialDelay).Status > CommandResponse_Status.Warning)
                                throw new Exception("Failed to set source: " + A.mSourceNumber + ", initial delay");

                            // Bounce mode must return exact Success, while length, period and
                            // duty-cycle use "> Warning". The setters report Warning 0x2D when
                            // they snap a value to the nearest allowed step, and that warning
                            // should not abort the sync.
                            if (A.mBounceAvail)
                            {
                                //Set the bounce mode
                                if (SetSourceBounceMode(A.mSourceNumber, A.BounceMode).Status != CommandResponse_Status.Success)
                                    throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce mode");

                                //Set the bounce length
                                if (SetSourceBounceLength(A.mSourceNumber, A.BounceLength).Status > CommandResponse_Status.Warning)
                                    throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce length");

                                //Set the bounce period, if its not default
                                if (A.BouncePeriod.TimeVal == 0)
                                {
                                    // A zero bounce period means it is not set, so a default is
                                    // pushed instead: 100 nS on multi-resolution modules, 10 uS
                                    // otherwise. SetSourceBouncePeriod then stores the snapped
                                    // default in the model, replacing the zero.
                                    if (MultiResTiming_Present == true)
                                    {
                                        if (SetSourceBouncePeriod(A.mSourceNumber, new TimeValue(100, TimeUnit.nS)).Status > CommandResponse_Status.Warning)
                                            throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce period");
                                    }
                                    else
                                    {
                                        if (SetSourceBouncePeriod(A.mSourceNumber, new TimeValue(10, TimeUnit.uS)).Status > CommandResponse_Status.Warning)
                                            throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce period");
                                    }
                                }
                                else
                                {
                                    // A non-zero period is sent as stored; SetSourceBouncePeriod
                                    // checks it against the source's limits and snaps it to the
                                    // nearest allowed value.
                                    if (SetSourceBouncePeriod(A.mSourceNumber, A.BouncePeriod).Status > CommandResponse_Status.Warning)
                                        throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce period");
                                }

                                //Set the bounce duty-cycle
                                if (SetSourceBounceDutyCycle(A.mSourceNumber, A.BounceDutyCycle).Status > CommandResponse_Status.Warning)
                                    throw new Exception("Failed to set source: " + A.mSourceNumber + ", bounce duty-cycle");
                            }
                        }

                        // A source without an enable control is forced to enabled in the model.
                        // The connection-state helpers then treat it as live whenever the module
                        // is plugged.
                        if (A.mSourceEnableAvail)
                        {
                            //Enable state for all relevent source types
                            if (SetSourceEnable(A.mSourceNumber, A.SourceEnabled).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to set source: " + A.mSourceNumber + ", enable state");
                        }
                        else
                        {
                            A.mSourceEnabled = true;
                        }
                    }
                }

                // The whole glitch section, including starting a sequence, needs only a glitcher
                // model. The setup below needs mSignalGlitchAvail. After it, a stored sequence
                // state of Cycle or PRBS restarts that sequence on the device, and None starts
                // nothing.
                if (mGlitcher != null)
                {
                    #endregion

                    #region Push Glitching Changes

                    // Version 1 glitchers get a repeat count. Any other version takes the
                    // cycle-length path, which SetGlitchCycleLength accepts only for version 2.
                    // The PRBS ratio must return exact Success.
                    if (mGlitcher.mSignalGlitchAvail == true)
                    {
                        //Set the glitch length
                        if (SetGlitchLength(mGlitcher.GlitchLength).Status > CommandResponse_Status.Warning)
                            throw new Exception("Failed to set glitch length");

                        //Single glitch repeat mode
                        if (mGlitcher.SignalGlitchVersion == 1)
                        {
                            //Set the glitch cycle count
                            if (SetGlitchCycle(mGlitcher.GlitchCycle).Status > CommandResponse_Status.Warning)
                                throw new Exception("Failed to set glitch cycle count");
                        }
                        else //advanced glitching
                        {
                            //Set the glitch cycle length
                            if (SetGlitchCycleLength(mGlitcher.GlitchCycleLength).Status > CommandResponse_Status.Warning)
                                throw new Exception("Failed to set glitch cycle length");
                        }

                        //Set the glitch PRBS ratio
                        if (SetGlitchPrbs(mGlitcher.mGlitchPrbs).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to set glitch PRBS ratio");
                    }

                    //Run the glitch state
                    if (mGlitcher.GlitchSequenceState == Device_GlitchSequence.Cycle)
                    {
                        //Start the glitch cycle
                        if (StartGlitchCycle().Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to start glitch cycle");
                    }
                    else if (mGlitcher.GlitchSequenceState == Device_GlitchSequence.PRBS)
                    {
                        //Start the PRBS glitching
                        if (StartGlitchPrbs().Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to start glitch PRBS");
                    }
                }

                #endregion

                #region Push Trigger Settings Changes

                // Sends trigger-in mode, trigger-in glitch mode, trigger-in type and trigger-out
                // mode, in that order. The trigger-in source is not pushed. A null or unknown
                // stored value fails the sync at the matching step.
                if (mTriggering_Present == true)
                {
                    //Send the trigger in mode
                    if (SetTriggerInMode(mTriggerInMode).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to set trigger in mode");

                    //Send the trigger in glitch mode
                    if (SetTriggerInGlitchMode(mTriggerInGlitchMode).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to set trigger in glitch mode");

                    //Send the trigger in type
                    if (SetTriggerInType(mTriggerInSignalType).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to set trigger in type");

                    //Send the trigger out mode
                    if (SetTriggerOutMode(mTriggerOutMode).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to set trigger out mode");
                }

                #endregion

                // Runs after every other setting. The result is checked only for devices whose
                // part number does not contain the listed string.
                CommandResponse Resp = RunHotPlugEvent(mPlugState);

                // Device here is the property, which returns mDevice; reading IdentityInfo from a
                // null device throws and the sync reports Invalid.
                if (Device.IdentityInfo.PartNumber.Contains("QTL1069") == false)
                {
                    // Any status other than Success fails the sync, except Failed together with
                    // ErrorCode 0x41. A Warning or Invalid carrying 0x41 still throws.
                    if (Resp.Status != CommandResponse_Status.Success)
                    {
                        //There is an instance here where Torridon does not allow hot-plug events when the device power mode
                        //is setup for manual control. In this context we ignore this error.
                        if (Resp.Status != CommandResponse_Status.Failed || Resp.ErrorCode != 0x41)
                        {
                            throw new Exception("Failed to set the hot-plug state");
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Whichever step failed, the result is Invalid with ErrorCode -1 and the step's
                // own text, such as "Failed to set source: 3, bounce period". The setter's own
                // status, code and message are not kept.
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            // Success here means every step ran. The model may still have been changed by setters
            // that snapped values to the nearest allowed step.
            return _Response;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //METHOD: SyncFromDevice()
        //This method synchronizes all module settings from the device
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        public CommandResponse SyncFromDevice()
        {
            // Reads every modelled setting back and stores it in the model, in the order signals,
            // sources, glitch settings, power injection, triggers and hot-plug state. Each getter
            // is called with FromDevice true, so in demo mode it returns the model value and the
            // model is rewritten with itself.
            CommandResponse _Response = new CommandResponse();

            try
            {
                //Default to a success status
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                #region Pull Signal Changes

                // Pull steps accept only exact Success, so a device warning on any read aborts the
                // whole pull, unlike the push path.
                if (mSignals != null)
                {
                    foreach (ModuleSignal S in mSignals)
                    {
                        #region Signal Source

                        //Get the signal source
                        int SOURCE;

                        // The source number comes back through the SOURCE local and is stored
                        // below. The getter has already stored it on a device read, so the model
                        // ends up the same in both cases.
                        if (GetSignalSource(S.mSignalName, out SOURCE, true).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to read signal: " + S.mSignalName + ", source assignment");

                        S.mSignalSource = SOURCE;

                        #endregion

                        // Glitch enable is read only for signals whose model says they support
                        // glitching; the getter would reject the rest.
                        if (S.mGlitchAvail)
                        {
                            #region Signal Glitch Enable

                            //Set the glitch enable
                            bool GE;

                            if (GetSignalGlitchEnable(S.mSignalName, out GE, true).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to read signal: " + S.mSignalName + ", glitch enable state");

                            S.mGlitchEnabled = GE;

                            #endregion
                        }

                        // Closed and open settings are two separate queries that share the DA
                        // local; each result is stored before the next query overwrites it.
                        if (S.DriveAvail)
                        {
                            ModuleSignal.SignalDriveMode DA;

                            //Closed mode state
                            if (GetSignalDriveMode(S.mSignalName, true, out DA, true).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to read signal: " + S.mSignalName + ", drive mode");

                            S.mDriveClosedSetting = DA;

                            //Open mode state
                            if (GetSignalDriveMode(S.mSignalName, false, out DA, true).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to read signal: " + S.mSignalName + ", drive mode");

                            S.mDriveOpenSetting = DA;
                        }
                    }
                }

                #endregion

                #region Pull Source Changes

                // Reads delay and bounce settings for TIMED sources only, and the enable state for
                // every source that has an enable control.
                if (mSources != null)
                {
                    foreach (ModuleSource A in mSources)
                    {
                        #region Source Details

                        //Timed only settings
                        if (A.mSourceType == ModuleSource_Type.TIMED)
                        {
                            //Get the initial delay
                            TimeValue TIME;

                            // The TIME local is reused for the delay, bounce length and bounce
                            // period; each value is stored in the model before the next query
                            // overwrites it.
                            if (GetSourceInitialDelay(A.mSourceNumber, out TIME, true).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to read source: " + A.mSourceNumber + ", initial delay");

                            A.mInitialDelay = TIME;

                            // Mode, length, period and duty-cycle are read in that order. The
                            // bounce pattern is not part of the pull.
                            if (A.mBounceAvail)
                            {
                                //Bounce mode
                                Device_SourceBounceMode DBM;

                                if (GetSourceBounceMode(A.mSourceNumber, out DBM, true).Status != CommandResponse_Status.Success)
                                    throw new Exception("Failed to read source: " + A.mSourceNumber + ", bounce mode");

                                A.mBounceMode = DBM;

                                //Get the bounce length
                                if (GetSourceBounceLength(A.mSourceNumber, out TIME, true).Status != CommandResponse_Status.Success)
                                    throw new Exception("Failed to read source: " + A.mSourceNumber + ", bounce length");

                                A.mBounceLength = TIME;

                                //Get the bounce period
                                if (GetSourceBouncePeriod(A.mSourceNumber, out TIME, true).Status != CommandResponse_Status.Success)
                                    throw new Exception("Failed to read source: " + A.mSourceNumber + ", bounce period");

                                A.mBouncePeriod = TIME;

                                //Get the bounce duty-cycle
                                int DUTY;
                                // Duty-cycle comes back as an integer percentage parsed from a
                                // reply containing '%'.
                                if (GetSourceBounceDutyCycle(A.mSourceNumber, out DUTY, true).Status != CommandResponse_Status.Success)
                                    throw new Exception("Failed to read source: " + A.mSourceNumber + ", bounce duty-cycle");

                                A.mBounceDutyCycle = DUTY;
                            }
                        }

                        #endregion

                        // A source without an enable control is recorded as enabled, the same as
                        // in SyncToDevice.
                        if (A.mSourceEnableAvail)
                        {
                            #region Source Enable State

                            //Get the enable state for all relevent source types
                            bool SE;

                            if (GetSourceEnable(A.mSourceNumber, out SE, true).Status != CommandResponse_Status.Success)
                                throw new Exception("Failed to read source: " + A.mSourceNumber + ", enable state");

                            A.mSourceEnabled = SE;
                        }
                        else
                        {
                            A.mSourceEnabled = true;
                        }

                        #endregion
                    }
                }

                #endregion

                #region Pull Signal Glitch Settings

                // Glitch settings are read only when a glitcher model exists and glitching is
                // available. The length comes back in nS, combined from a count and a multiplier
                // inside GetGlitchLength.
                if (mGlitcher != null && mGlitcher.mSignalGlitchAvail == true)
                {
                    #region Glitch Length

                    //Get the glitch length
                    long LONG;

                    if (GetGlitchLength(out LONG, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read glitch length");

                    mGlitcher.mGlitchLength = LONG;

                    #endregion

                    #region Glitch Cycle

                    //Single glitch repeat mode
                    if (mGlitcher.mSignalGlitchVersion == 1)
                    {
                        //Get the glitch cycle count
                        int COUNT;

                        // Version 1 reads a repeat count and version 2 a cycle length; any other
                        // version reads neither and leaves both model values unchanged. The LONG
                        // local is reused for the cycle length after the glitch length has been
                        // stored.
                        if (GetGlitchCycle(out COUNT, true).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to read glitch cycle count");

                        mGlitcher.mGlitchCycle = COUNT;
                    }
                    else if (mGlitcher.mSignalGlitchVersion == 2) //Advanced glitching
                    {
                        //Get the glitch cycle length
                        if (GetGlitchCycleLength(out LONG, true).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to read glitch cycle length");

                        mGlitcher.mGlitchCycleLength = LONG;
                    }

                    #endregion

                    #region Glitch PRBS

                    //Get the glitch PRBS ratio
                    string RATIO;

                    // The ratio is kept in the "1:n" form the device returns, after GetGlitchPrbs
                    // checks it against the glitcher's allowed settings.
                    if (GetGlitchPrbs(out RATIO, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read glitch PRBS ratio");

                    mGlitcher.mGlitchPrbs = RATIO;

                    #endregion

                    #region Glitch Sequence State

                    // The state is read straight into the glitcher's field through the out
                    // argument. Without glitch-state support, the stored sequence state is left as
                    // it was.
                    if (mGlitchStateReadAvail == true)
                    {
                        //Get the glitch sequence state
                        if (GetGlitchSequenceState(out mGlitcher.mGlitchSequenceState, true).Status != CommandResponse_Status.Success)
                            throw new Exception("Failed to read glitch sequence state");
                    }

                    #endregion
                }

                #endregion

                #region Pull Power Injection Settings

                //if present the module can get the injection sync setting
                if (mPowerInjection_Present == true)
                {
                    //Get the power injection sync setting
                    if (GetPowerInjectionSyncEnable(out mPowerInjectionSyncEnable, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read power injection sync enable");
                }

                #endregion

                #region Pull External Trigger Settings

                // The fields are passed directly as out arguments, and each getter first assigns
                // its default (OFF, EXTERNAL, ONCE, EDGE, OFF). A failed read therefore leaves
                // that default in the model before the pull aborts. Without host-power triggering,
                // GetTriggerInSource returns EXTERNAL without sending a query.
                if (mTriggering_Present == true)
                {
                    //Get the trigger in mode
                    if (GetTriggerInMode(out mTriggerInMode, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read trigger in mode");

                    //Get the trigger in source
                    if (GetTriggerInSource(out mTriggerInSource, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read trigger in source");

                    //Get the trigger in glitch mode
                    if (GetTriggerInGlitchMode(out mTriggerInGlitchMode, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read trigger in glitch mode");

                    //Get the trigger in type
                    if (GetTriggerInType(out mTriggerInSignalType, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read trigger in type");

                    //Get the trigger out mode
                    if (GetTriggerOutMode(out mTriggerOutMode, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read trigger out mode");
                }

                #endregion

                #region Pull Hot-Plug State

                //Get the hot-plug state
                if (mPlugStateReadAvail == true)
                {
                    //This expansion if found will be used to report hot plug state
                    if (GetHotPlugState(out mPlugState, true).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read hot-plug state");
                }
                else
                {
                    //No expansion found, we have to ask for a register value and extract the state from it
                    ushort PlugReg;

                    // Fallback when the module has no plug-state query: bit 0 of register 0x00 is
                    // taken as the plug state. For example, 0x0003 gives plugged and 0x0002 gives
                    // pulled. In demo mode the register read returns 0, so the model becomes
                    // pulled.
                    if (GetRegisterValue_Legacy(0x00, out PlugReg).Status != CommandResponse_Status.Success)
                        throw new Exception("Failed to read hot-plug state");

                    // Only bit 0 is tested; the other register bits are ignored.
                    if ((PlugReg & 0x1) > 0)
                        mPlugState = true;
                    else
                        mPlugState = false;
                }

                #endregion
            }
            catch (Exception Ex)
            {
                // Any failed read ends here, so the model holds the values read up to that point
                // plus the defaults written by the failing getter.
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////////
        //METHOD: SyncToDeviceCommands
        //This method synchronizes all module settings to the device
        ///////////////////////////////////////////////////////////////////////////////////////////////////
        public List<string> SyncToDeviceCommands(out string Error)
        {
            // Builds the settings SyncToDevice would send as script text: '#' comment lines, blank
            // separators and long-form commands. It does not contact the device or change the
            // model. Values are checked against the source and glitch limits and snapped to the
            // nearest allowed value. When a check fails, Error is set and the lines built so far
            // are returned, so a caller must check Error before using the list.
            List<string> Commands = new List<string>();
            ModuleSignal TheSignal;
            ModuleSource TheSource;
            bool IsGroup;
            string OnOff;
            Error = null;   //ERROR (null) means no error

            #region Push Signal Changes

            // Each signal section starts with a header and a blank line, then the source line, an
            // optional glitch line and optional drive lines.
            if (mSignals != null)
            {
                foreach (ModuleSignal S in mSignals)
                {
                    IsGroup = false;
                    TheSignal = Model_GetSignal(S.mSignalName);
                    // The signal's current source must exist in the source list, otherwise the
                    // script stops here with an error naming the signal.
                    TheSource = Model_GetSource(S.SignalSource);
                    // The header line is added before validation, so a failing signal still leaves
                    // its header as the last lines returned.
                    Commands.Add("#SIGNAL " + S.mSignalName);
                    Commands.Add("");

                    if (TheSignal == null)
                    {
                        if (Model_GetSignalGroup(S.mSignalName) == null)
                        {
                            Error = "Failed to record group: " + S.mSignalName + ", source assignment";
                            return Commands;
                        }
                        else
                            IsGroup = true;
                    }

                    if (TheSource == null)
                    {
                        Error = "Failed to record signal: " + S.mSignalName + ", source assignment";
                        return Commands;
                    }

                    //Set the signal source
                    if (IsGroup == false)
                        Commands.Add("#Set the source assigment for signal: " + S.mSignalName + " to: " + S.SignalSource.ToString());
                    else
                        Commands.Add("#Set the source assigment for signal group: " + S.mSignalName + " to: " + S.SignalSource.ToString());

                    // Written in the long mixed-case form. For example, signal X on source 2 gives
                    // "SIGnal:X:SOURce 2".
                    Commands.Add("SIGnal:" + S.mSignalName + ":SOURce " + S.SignalSource.ToString());

                    // A glitch line is written only when the signal supports glitching, with ON or
                    // OFF taken from its current enable flag.
                    if (S.mGlitchAvail == true)
                    {
                        //Set the glitch enable
                        if (S.GlitchEnabled == true)
                            OnOff = "ON";
                        else
                            OnOff = "OFF";

                        if (TheSignal.mGlitchAvail == true)
                        {
                            if (IsGroup == false)
                                Commands.Add("#Set the glitch enable for signal: " + S.mSignalName + " to: " + OnOff);
                            else
                                Commands.Add("#Set the glitch enable for group: " + S.mSignalName + " to: " + OnOff);

                            Commands.Add("SIGnal:" + S.mSignalName + ":GLITch:ENAble " + OnOff);
                        }
                    }

                    if (S.DriveAvail == true)
                    {
                        if (TheSignal.DriveAvail == true)
                        {
                            Commands.Add("#Set the drive 'closed' mode for signal: " + S.mSignalName + " to: " + S.mDriveClosedSetting.ToString());
                            // The drive mode is written as its enum name upper-cased, for example
                            // None becomes NONE, while the comment line keeps the original casing.
                            Commands.Add("SIGnal:" + S.mSignalName + ":DRIve:CLOsed " + S.mDriveClosedSetting.ToString().ToUpper());

                            Commands.Add("#Set the drive 'open' mode for signal: " + S.mSignalName + " to: " + S.mDriveOpenSetting.ToString());
                            Commands.Add("SIGnal:" + S.mSignalName + ":DRIve:OPEn " + S.mDriveOpenSetting.ToString().ToUpper());
                        }
                    }
                }
            }

            #endregion

            #region Push Source Changes

            // Each source section is introduced by a "#SOURCE n" header between blank lines,
            // followed by timing lines for TIMED sources and a STATE line where an enable control
            // exists.
            if (mSources != null)
            {
                foreach (ModuleSource A in mSources)
                {

                    Commands.Add("");
                    Commands.Add("#SOURCE " + A.mSourceNumber.ToString());
                    Commands.Add("");

                    // Looks A up again by its number. With duplicate numbers this returns the
                    // first entry, whose limits are then used for every check in this section.
                    TheSource = Model_GetSource(A.mSourceNumber);

                    if (TheSource == null)
                    {
                        Error = "Failed to record source: " + A.mSourceNumber.ToString() + " state";
                        return Commands;
                    }

                    //Timed only settings
                    if (A.mSourceType == ModuleSource_Type.TIMED)
                    {
                        //Set the initial delay
                        string DELAY;
                        // Holds the snapped value expressed in the limit object's RangeUnit,
                        // written without a unit in the script line. The same local is reused for
                        // bounce length and period.
                        long TVALUE;

                        //Check for an in range value
                        if (TheSource.mInitialDelayLimits.IsInRange((long)A.InitialDelay.ToPreciseTime(TheSource.mInitialDelayLimits.RangeUnit)) == true)
                        {
                            //Get the closest device suppoted value
                            TVALUE = (int)TheSource.mInitialDelayLimits.GetClosestValue((long)A.InitialDelay.ToPreciseTime(TheSource.mInitialDelayLimits.RangeUnit));

                            //Get the string for the time value
                            DELAY = TVALUE.ToString();

                            Commands.Add("#Set the initial delay for source: " + A.mSourceNumber.ToString() + " to: " + DELAY + "mS");
                            Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":DELAY " + DELAY);
                        }

                        // Bounce lines need both the passed source and its looked-up entry to
                        // allow bounce. They are written in the order length, period, duty-cycle
                        // and then mode, and any value out of range stops the script.
                        if (A.mBounceAvail && TheSource.mBounceAvail)
                        {
                            //Set the bounce length
                            string BLENGTH;

                            //Check for an in range value
                            if (TheSource.mBounceLengthLimits.IsInRange((long)A.BounceLength.ToPreciseTime(TheSource.mBounceLengthLimits.RangeUnit)) == false)
                            {
                                Error = "Failed to record source: " + A.mSourceNumber.ToString() + ", bounce length" + "\n\n" + "Bounce length out of range";
                                return Commands;
                            }

                            //Get the closest device suppoted value
                            TVALUE = (int)TheSource.mBounceLengthLimits.GetClosestValue((long)A.BounceLength.ToPreciseTime(TheSource.mBounceLengthLimits.RangeUnit));

                            //Get the string for the time value
                            BLENGTH = TVALUE.ToString();

                            Commands.Add("#Set the pin bounce length for source: " + A.mSourceNumber.ToString() + " to: " + BLENGTH + "mS");
                            Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":BOUNce:LENgth " + BLENGTH);

                            //Set the bounce period
                            string BPERIOD;

                            //Check for default value
                            if (A.BouncePeriod.TimeVal == 0) //not set so not used
                            {
                                //Check for an in range value
                                if (TheSource.mBouncePeriodLimits.IsInRange(10) == false) //10 uS default for non-set
                                {
                                    Error = "Failed to record source: " + A.mSourceNumber.ToString() + ", bounce period" + "\n\n" + "Bounce period out of range";
                                    return Commands;
                                }

                                //Get the closest device suppoted value
                                TVALUE = (int)TheSource.mBouncePeriodLimits.GetClosestValue(10); //10 uS default for non-set

                                //Get the string for the time value
                                BPERIOD = TVALUE.ToString();

                                // The unit in the comment line is fixed text; the command line
                                // carries only the number.
                                Commands.Add("#Set the pin bounce period for source: " + A.mSourceNumber.ToString() + " to: " + BPERIOD + "uS");
                                Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":BOUNce:PERiod " + BPERIOD);
                            }
                            else
                            {
                                //Check for an in range value
                                if (TheSource.mBouncePeriodLimits.IsInRange((long)A.BouncePeriod.ToPreciseTime(TheSource.mBouncePeriodLimits.RangeUnit)) == false)
                                {
                                    Error = "Failed to record source: " + A.mSourceNumber.ToString() + ", bounce period" + "\n\n" + "Bounce period out of range";
                                    return Commands;
                                }

                                //Get the closest device suppoted value
                                TVALUE = TheSource.mBouncePeriodLimits.GetClosestValue((long)A.BouncePeriod.ToPreciseTime(TheSource.mBouncePeriodLimits.RangeUnit));

                                //Get the string for the time value
                                BPERIOD = TVALUE.ToString();

                                Commands.Add("#Set the pin bounce period for source: " + A.mSourceNumber.ToString() + " to: " + BPERIOD + "uS");
                                Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":BOUNce:PERiod " + BPERIOD);
                            }

                            //Set the bounce duty-cycle
                            string BDUTY;

                            //Check for an in range value
                            if (TheSource.mBounceDutyCycleLimits.IsInRange(A.BounceDutyCycle) == false)
                            {
                                Error = "Failed to record source: " + A.mSourceNumber.ToString() + ", bounce duty-cycle" + "\n\n" + "Bounce duty-cycle out of range";
                                return Commands;
                            }

                            //Get the closest device suppoted value
                            int IVALUE = (int)TheSource.mBounceDutyCycleLimits.GetClosestValue(A.BounceDutyCycle);

                            //Get the string for the time value
                            BDUTY = IVALUE.ToString();

                            Commands.Add("#Set the pin bounce period for source: " + A.mSourceNumber.ToString() + " to: " + BDUTY + "%");
                            Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":BOUNce:DUTY " + BDUTY);

                            // The mode line is written only when the module supports user bounce.
                            // It uses the enum name as-is, for example Simple or User.
                            if (mSourceUserBounceAvail == true)
                            {
                                Commands.Add("#Set the pin bounce mode for source: " + A.mSourceNumber.ToString() + " to: " + A.BounceMode.ToString());
                                Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":BOUNce:MODE " + A.BounceMode.ToString());
                            }
                        }
                    }

                    // Sources without an enable control get no STATE line. That matches
                    // SyncToDevice, which also sends no enable command for them.
                    if (A.mSourceEnableAvail == true)
                    {
                        //Set the enable
                        if (A.SourceEnabled == true)
                            OnOff = "ON";
                        else
                            OnOff = "OFF";

                        Commands.Add("#Set the source enable for source: " + A.mSourceNumber.ToString() + " to: " + OnOff);
                        Commands.Add("SOURce:" + A.mSourceNumber.ToString() + ":STATE " + OnOff);
                    }
                }
            }
            #endregion

            #region Push Glitching Changes

            // Glitch lines need both a glitcher model and glitch support. Unlike SyncToDevice, the
            // script never starts a glitch sequence.
            if (mGlitcher != null)
            {
                if (mGlitcher.mSignalGlitchAvail == true)
                {
                    Commands.Add("");
                    Commands.Add("#GLITCH SETTINGS");
                    Commands.Add("");

                    //Set the glitch length
                    long GLENGTH;
                    string GLENGTH_PART;
                    int GLENGTH_MULTIPLIER;

                    //Check for an in range value
                    if (mGlitcher.IsLengthInRange(mGlitcher.GlitchLength) == false)
                    {
                        Error = "Failed to record glitch length" + "\n\n" + "Glitch length out of range";
                        return Commands;
                    }

                    //Get the closest device suppoted value and setting components
                    GLENGTH = (long)mGlitcher.GetClosestLengthValue(mGlitcher.GlitchLength, out GLENGTH_PART, out GLENGTH_MULTIPLIER);

                    // GetClosestLengthValue also splits the snapped length into the part and
                    // multiplier that GLITch:SETup takes. The comment line shows the combined
                    // length in nS, while the command carries the two components.
                    Commands.Add("#Set the signal glitch length to: " + GLENGTH.ToString() + "nS");
                    Commands.Add("GLITch:SETup " + GLENGTH_PART + " " + GLENGTH_MULTIPLIER.ToString());

                    //Single glitch repeat mode
                    if (mGlitcher.SignalGlitchVersion == 1)
                    {
                        //Set the glitch cycle count
                        int MAXREPEATS;

                        //Check for an in range value
                        if (mGlitcher.mGlitchCycleLimits.IsInRange(mGlitcher.GlitchCycle) == false)
                        {
                            Error = "Failed to record glitch cycle count" + "\n\n" + "Glitch cycle count out of range";
                            return Commands;
                        }

                        //Get the closest device suppoted value
                        MAXREPEATS = (int)mGlitcher.mGlitchCycleLimits.GetClosestValue(mGlitcher.GlitchCycle);

                        // Version 1 writes a repeat count snapped to the cycle limits.
                        Commands.Add("#Set the glitch cycle count to: " + MAXREPEATS.ToString());
                        Commands.Add("GLITch:CYCle " + MAXREPEATS.ToString());
                    }
                    else //Advanced glitching
                    {
                        //Set the glitch cycle length
                        string GCLENGTH_PART;
                        int GCLENGTH_MULTIPLIER;

                        //Check for an in range value
                        if (mGlitcher.mSignalGlitchVersion != 2 || mGlitcher.IsLengthInRange(mGlitcher.GlitchCycleLength) == false)
                        {
                            // Reached for any version other than 1 or 2, or for a cycle length out
                            // of range; both end the script with the same message.
                            Error = "Failed to record glitch cycle length";
                            return Commands;
                        }

                        //Get the closest device suppoted value and setting components
                        GLENGTH = (long)mGlitcher.GetClosestLengthValue(mGlitcher.GlitchCycleLength, out GCLENGTH_PART, out GCLENGTH_MULTIPLIER);

                        Commands.Add("#Set the signal glitch cycle length to: " + GLENGTH.ToString() + "nS");
                        Commands.Add("GLITch:CYCle:SETup " + GCLENGTH_PART + " " + GCLENGTH_MULTIPLIER.ToString());
                    }

                    //Set the glitch PRBS ratio
                    string RATIO;

                    //Check for an in range value
                    if (mGlitcher.mGlitchPrbsSettings.Contains(mGlitcher.mGlitchPrbs) == false)
                    {
                        Error = "Failed to record glitch PRBS ratio";
                        return Commands;
                    }

                    //Get the string for the prbs ratio (remove 1:)
                    RATIO = mGlitcher.mGlitchPrbs.Substring(2);

                    // Ratios are stored as "1:n", and the command carries only the part after the
                    // first two characters. For example, "1:16" becomes "GLITch:PRBS 16".
                    Commands.Add("#Set the signal glitch PRBS ratio to: " + mGlitcher.mGlitchPrbs);
                    Commands.Add("GLITch:PRBS " + RATIO);
                }
            }

            #endregion

            #region Push External Trigger Settings Changes

            // Trigger values are checked against fixed lists before each line is written. The
            // glitch mode goes out as GLITch:MODE, and the trigger-in source is not part of the
            // script.
            if (mTriggering_Present == true)
            {
                Commands.Add("");
                Commands.Add("#EXTERNAL TRIGGER SETTINGS");
                Commands.Add("");

                //Check that the trigger in mode is valid
                if (mTriggerInMode != "POWER" && mTriggerInMode != "GLITCH" && mTriggerInMode != "OFF")
                {
                    Error = "Failed to record trigger mode" + "\n\n" + "Trigger in mode is not valid";
                    return Commands;
                }

                // Only POWER, GLITCH and OFF pass the check above, with exact upper-case spelling;
                // unlike the setters, no ToUpper is applied here.
                Commands.Add("#Set the trigger in mode to: " + mTriggerInMode);
                Commands.Add("TRIGger:IN:MODE " + mTriggerInMode);

                //Check that the trigger in glitch mode is valid
                if (mTriggerInGlitchMode != "ONCE" && mTriggerInGlitchMode != "PRBS" && mTriggerInGlitchMode != "CYCLE")
                {
                    Error = "Failed to record trigger in glitch mode" + "\n\n" + "Trigger in glitch mode is not valid";
                    return Commands;
                }

                // Checked as ONCE, PRBS or CYCLE with exact case.
                Commands.Add("#Set the trigger in glitch mode to: " + mTriggerInGlitchMode);
                Commands.Add("GLITch:MODE " + mTriggerInGlitchMode);

                //Check that the trigger in type is valid
                if (mTriggerInSignalType != "EDGE" && mTriggerInSignalType != "LEVEL")
                {
                    Error = "Failed to record trigger in glitch type" + "\n\n" + "Trigger in type is not valid";
                    return Commands;
                }

                // Checked as EDGE or LEVEL with exact case.
                Commands.Add("#Set the trigger in type to: " + mTriggerInSignalType);
                Commands.Add("TRIGger:IN:TYPE " + mTriggerInSignalType);

                //Check that the trigger out mode is valid
                if (mTriggerOutMode != "POWER" && mTriggerOutMode != "GLITCH" && mTriggerOutMode != "OFF")
                {
                    Error = "Failed to record trigger out mode" + "\n\n" + "Trigger out mode is not valid";
                    return Commands;
                }

                Commands.Add("#Set the trigger out mode to: " + mTriggerOutMode);
                Commands.Add("TRIGger:OUT:MODE " + mTriggerOutMode);
            }

            #endregion
            
            // Reaching here leaves Error null, meaning every section passed its checks.
            return Commands;
        }

        #region Module-Specific Command Functions

        #region Signal-Source Commands

        //FUNCTION: GetSignalSource
        //Returns the source a signal is connected to
        public CommandResponse GetSignalSource(string Signal, out int Source, bool FromDevice)
        {
            // Returns the source assigned to one signal. With FromDevice false or in demo mode it
            // reads the model; otherwise it queries the device and stores the parsed number in the
            // model. Source is 0 whenever the call fails.
            CommandResponse _Response = new CommandResponse();

            // Set before anything else so every early exit returns 0.
            Source = 0;

            try
            {
                //Set the return value
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSignal TheSignal;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                // Only individual signals are accepted here; a group name is reported as not
                // valid, although SetSignalSource accepts groups.
                if (TheSignal == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the source assigment for signal: " + Signal, CommsLogLine_Type.LineComment);
                        NotifyLogItem("SIGnal:" + Signal + ":SOURce?", CommsLogLine_Type.SettingQuery);
                    }

                    // Device reads are logged above, but demo mode still answers from the model
                    // after logging the query.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSignal != null)
                            Source = TheSignal.mSignalSource;
                    }
                    else
                    {
                        //Request the signal sources
                        List<string> Response;

                        // The short command form is sent. The reply must be one line holding only
                        // an integer; for example " 3 " gives 3 after Trim, while "3 OK" is
                        // rejected.
                        CommandResponse _TempResponse = ExecuteDeviceCommand("sig:" + Signal + ":sour?", out Response);

                        if (_TempResponse.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                //Extract the source
                                if (int.TryParse(Response[0].Trim(), out Source) == true)
                                {
                                    TheSignal.mSignalSource = Source;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }                            
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            // A transport failure or device warning is returned unchanged, keeping
                            // the device's own code and message.
                            return _TempResponse;
                        }                        
                    }
                }
            }
            catch (Exception Ex)
            {
                // A new response object replaces any fields already set before the exception.
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSignalSource
        //Connnects a signal to a given source
        public CommandResponse SetSignalSource(string Signal, int Source)
        {
            // Assigns a source to one signal or to every member of a signal group. The model is
            // updated before the device command, so a device failure still leaves the new source
            // in the model. The device gets a single command naming the signal or group, and demo
            // mode stops after the model update.
            CommandResponse _Response = new CommandResponse();
            ModuleSignal TheSignal;
            ModuleSignalGroup TheGroup = null;
            List<string> Response;
            // IsGroup decides both the log wording and whether the update loops over group
            // members.
            bool IsGroup = false;

            try
            {
                //Set the return value
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                // A name that is not a signal is tried as a group. If neither matches, the status
                // is set Invalid, but the source check below still runs and can replace the
                // message.
                if (TheSignal == null)
                {
                    TheGroup = Model_GetSignalGroup(Signal);

                    if (TheGroup == null)
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.Message = "Signal: " + Signal + ", not valid for this module";
                        _Response.ErrorCode = -1;
                    }
                    else
                        IsGroup = true;
                }

                //Check source validity
                ModuleSource TheSource = Model_GetSource(Source);
                // An unknown source number takes priority in the message. The assignment happens
                // only when the source exists and the name matched a signal or a group.
                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if ((TheGroup != null) || (TheSignal != null))
                {
                    if (IsGroup == false)
                    {
                        NotifyLogItem("#Set the source assigment for signal: " + Signal + " to: " + Source.ToString(), CommsLogLine_Type.LineComment);
                    }
                    else
                    {
                        NotifyLogItem("#Set the source assigment for signal group: " + Signal + " to: " + Source.ToString(), CommsLogLine_Type.LineComment);
                    }
                    
                    // The logged command uses the long form; the device gets the short form
                    // sig:name:sour n.
                    NotifyLogItem("SIGnal:" + Signal + ":SOURce " + Source.ToString(), CommsLogLine_Type.Command);
 
                    // Members missing from the signal list are skipped without error.
                    if (IsGroup == true)
                    {
                        foreach(string S in TheGroup.mSignalNames)
                        {
                            TheSignal = Model_GetSignal(S);

                            if (TheSignal != null)
                                TheSignal.mSignalSource = Source;
                        }
                    }
                    else
                    {
                        TheSignal.mSignalSource = Source;
                    }

                    // In demo mode the method returns the Success status set at the start, after
                    // changing only the model.
                    if (mDemoDevice == false)
                    {
                        //Set the signal source
                        CommandResponse _TempResponse = ExecuteDeviceCommand("sig:" + Signal + ":sour " + Source.ToString(), out Response);

                        if (_TempResponse.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                // The reply must be exactly one line starting with "ok" in any
                                // case after trimming. For example, "OK" and "ok done" pass, while
                                // "done ok" or two lines give Invalid. The same check appears in
                                // most setters below.
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }

                        // A transport failure or warning comes back unchanged; otherwise the
                        // result of the reply check is returned.
                        return _TempResponse.Status == CommandResponse_Status.Success ? _Response : _TempResponse;
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Signal-Glitch Commands

        //FUNCTION: GetSignalGlitchEnable
        //Returns the glitch enable state of a signal 
        public CommandResponse GetSignalGlitchEnable(string Signal, out bool GlitchEnable, bool FromDevice)
        {
            // Returns a signal's glitch enable flag. It comes from the model, or, for device
            // reads, from an exact "ON" or "OFF" reply that is then stored in the model. Groups
            // are not accepted.
            CommandResponse _Response = new CommandResponse();

            GlitchEnable = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSignal TheSignal;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                // Unknown names and signals without glitch support are refused before anything is
                // logged.
                if (TheSignal == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSignal.mGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // Unlike most getters, this logs the query even when FromDevice is false.
                    NotifyLogItem("#Request the glitch enable state for signal: " + Signal, CommsLogLine_Type.LineComment);
                    NotifyLogItem("SIGnal:" + Signal + ":GLITch:ENAble?", CommsLogLine_Type.SettingQuery);

                    // A FromDevice false call and a demo device both answer from the model without
                    // a device round trip.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSignal != null)
                            GlitchEnable = TheSignal.mGlitchEnabled;
                    }
                    else
                    {
                        //Request the signal capcity from the device
                        List<string> Response;

                        // The transport result replaces the response, so a device Failed or
                        // Warning is passed back with its own code.
                        _Response = ExecuteDeviceCommand("sig:" + Signal + ":glit:ena?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            // The comparison below is exact and case-sensitive with no trimming,
                            // so "on" or "ON " is reported as an invalid response.
                            if (Response != null && Response.Count == 1)
                            {
                                //Extract the capcity
                                if (Response[0] == "OFF")
                                {
                                    GlitchEnable = false;
                                    TheSignal.mGlitchEnabled = false;
                                }
                                else if (Response[0] == "ON")
                                {
                                    GlitchEnable = true;
                                    TheSignal.mGlitchEnabled = true;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSignalDriveMode
        //Returns the drive mode settings of a signal 
        public CommandResponse GetSignalDriveMode(string Signal, bool ClosedState, out ModuleSignal.SignalDriveMode DriveMode, bool FromDevice)
        {
            // Returns one drive setting of a signal; ClosedState chooses between the closed and
            // open setting. A device reply must be exactly NONE, HIGH or LOW. It is parsed into
            // the enum ignoring case and stored in the matching model field.
            CommandResponse _Response = new CommandResponse();

            // None is what callers see on every failure path.
            DriveMode = ModuleSignal.SignalDriveMode.None;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSignal TheSignal;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                if (TheSignal == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSignal.mDriveAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", does not support driving";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // Like GetSignalGlitchEnable, this logs regardless of FromDevice, with one
                    // query line for whichever state was asked for.
                    NotifyLogItem("#Request the drive mode for signal: " + Signal, CommsLogLine_Type.LineComment);

                    if (ClosedState == true)
                    {
                        NotifyLogItem("SIGnal:" + Signal + ":DRIve:CLOsed?", CommsLogLine_Type.SettingQuery);
                    }
                    else
                    {
                        NotifyLogItem("SIGnal:" + Signal + ":DRIve:OPEn?", CommsLogLine_Type.SettingQuery);
                    }

                    // Model reads use the DriveClosed and DriveOpen members of the signal.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSignal != null)
                        {
                            if (ClosedState == true)
                                DriveMode = TheSignal.DriveClosed;
                            else
                                DriveMode = TheSignal.DriveOpen;
                        }
                    }
                    else
                    {
                        //Request the signal capcity from the device
                        List<string> Response;

                        // The query targets either the closed or the open setting; each needs its
                        // own round trip.
                        if (ClosedState == true)
                        {
                            _Response = ExecuteDeviceCommand("sig:" + Signal + ":dri:clo?", out Response);
                        }
                        else
                        {
                            _Response = ExecuteDeviceCommand("sig:" + Signal + ":dri:ope?", out Response);
                        }

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // The exact upper-case check runs before Enum.Parse, so Parse only
                                // ever sees one of these three names.
                                if(Response[0] == "NONE" || Response[0] == "HIGH" || Response[0] == "LOW")
                                {
                                    DriveMode = (ModuleSignal.SignalDriveMode)Enum.Parse(typeof(ModuleSignal.SignalDriveMode), Response[0], true);

                                    if (ClosedState == true)
                                    {
                                        TheSignal.mDriveClosedSetting = DriveMode;
                                    }
                                    else
                                    {
                                        TheSignal.mDriveOpenSetting = DriveMode;
                                    }
                                    
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSignalDriveMode
        //Sets the drive mode settings of a signal 
        public CommandResponse SetSignalDriveMode(string Signal, bool ClosedState, ModuleSignal.SignalDriveMode Mode)
        {
            // Sets one drive setting of one signal; groups are refused. The model is changed and
            // the command logged before sending. The device receives the same long-form text that
            // is logged, with the mode name upper-cased, for example "SIGnal:X:DRIve:CLOsed NONE".
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleSignal TheSignal;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                // A group name gets its own message so callers can tell it apart from an unknown
                // name.
                if (TheSignal == null)
                {
                    if (Model_GetSignalGroup(Signal) == null)
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.Message = "Signal: " + Signal + ", not valid for this module";
                        _Response.ErrorCode = -1;

                        TheSignal = null;
                    }
                    else
                    {
                        // Neither an unknown name nor a group changes the model.
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.Message = "This command does not support signal groups";
                        _Response.ErrorCode = -1;

                        TheSignal = null;
                    }
                }
                else if (TheSignal.DriveAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", does not support driving";
                    _Response.ErrorCode = -1;

                    TheSignal = null;
                }

                // Every rejection above leaves TheSignal null, so this single check covers them
                // all.
                if (TheSignal != null)
                {
                    if (ClosedState == true)
                    {
                        NotifyLogItem("#Set the drive 'closed' mode for signal: " + Signal + " to: " + Mode.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SIGnal:" + Signal + ":DRIve:CLOsed " + Mode.ToString().ToUpper() , CommsLogLine_Type.Command);

                        // The model takes the requested mode before the device replies and keeps
                        // it if the device rejects it.
                        TheSignal.mDriveClosedSetting = Mode;
                    }
                    else
                    {
                        NotifyLogItem("#Set the drive 'open' mode for signal: " + Signal + " to: " + Mode.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SIGnal:" + Signal + ":DRIve:OPEn " + Mode.ToString().ToUpper(), CommsLogLine_Type.Command);

                        TheSignal.mDriveOpenSetting = Mode;
                    }

                    // Demo mode returns Success after updating the model only.
                    if (mDemoDevice == false)
                    {
                        {
                            //Set the signal source
                            List<string> Response;

                            // Unlike most setters, the device command is sent in the long form,
                            // matching the log line.
                            if (ClosedState == true)
                            {
                                _Response = ExecuteDeviceCommand("SIGnal:" + Signal + ":DRIve:CLOsed " + Mode.ToString().ToUpper(), out Response);
                            }
                            else
                            {
                                _Response = ExecuteDeviceCommand("SIGnal:" + Signal + ":DRIve:OPEn " + Mode.ToString().ToUpper(), out Response);
                            }
                            
                            if (_Response.Status == CommandResponse_Status.Success)
                            {
                                if (Response != null)
                                {
                                    if (Response.Count == 1)
                                    {
                                        //Check for an ok response message
                                        if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                        {
                                            _Response.Status = CommandResponse_Status.Invalid;
                                            _Response.ErrorCode = -1;
                                            _Response.Message = "Invalid response from device";
                                        }
                                    }
                                    else
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                // A transport failure or warning is returned directly.
                                return _Response;
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSignalGlitchEnable
        //Sets the glitch enable state of a signal 
        public CommandResponse SetSignalGlitchEnable(string Signal, bool GlitchEnable)
        {
            // Turns glitching on or off for one signal or for every member of a group. The device
            // receives one command naming the signal or group. In the group case every member
            // found in the model gets the flag, including members whose glitch support is off.
            CommandResponse _Response = new CommandResponse();
            ModuleSignal TheSignal;
            List<string> Response;
            ModuleSignalGroup TheGroup = null;
            bool IsGroup = false;
            string OnOffStr;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check signal validity
                TheSignal = Model_GetSignal(Signal);

                // The same ON or OFF text is used for the log and the device command.
                if (GlitchEnable == true)
                    OnOffStr = "ON";
                else
                    OnOffStr = "OFF";

                // Glitch support is checked only for a single signal; a group name passes without
                // any member check.
                if (TheSignal == null)
                {
                    TheGroup = Model_GetSignalGroup(Signal);

                    if (TheGroup == null)
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.Message = "Signal: " + Signal + ", not valid for this module";
                        _Response.ErrorCode = -1;
                    }
                    else
                        IsGroup = true;
                }
                else if (TheSignal.mGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal: " + Signal + ", does not support glitching";
                    _Response.ErrorCode = -1;

                    TheSignal = null;
                }

                // Only a matched signal with glitch support, or a matched group, reaches the
                // update and the send.
                if ((TheGroup != null) || (TheSignal != null))
                {
                    if (IsGroup == false)
                    {
                        NotifyLogItem("#Set the glitch enable for signal: " + Signal + " to: " + OnOffStr, CommsLogLine_Type.LineComment);
                    }
                    else
                    {
                        NotifyLogItem("#Set the glitch enable for group: " + Signal + " to: " + OnOffStr, CommsLogLine_Type.LineComment);
                    }

                    NotifyLogItem("SIGnal:" + Signal + ":GLITch:ENAble " + OnOffStr, CommsLogLine_Type.Command);

                    //Set the local flag
                    if (IsGroup == true)
                    {
                        // Members missing from the signal list are skipped without error.
                        foreach (string S in TheGroup.mSignalNames)
                        {
                            TheSignal = Model_GetSignal(S);

                            if (TheSignal != null)
                                TheSignal.mGlitchEnabled = GlitchEnable;
                        }
                    }
                    else
                    {
                        TheSignal.mGlitchEnabled = GlitchEnable;
                    }

                    // Demo mode returns Success after the model update.
                    if (mDemoDevice == false)
                    {
                        //Set the glitch enable
                        _Response = ExecuteDeviceCommand("sig:" + Signal + ":glit:ena " + OnOffStr, out Response);

                        // A transport failure or warning is left in the response and returned.
                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Source Module Commands

        //FUNCTION: GetSourceEnable
        //Returns the state of the source (on/off)
        public CommandResponse GetSourceEnable(int Source, out bool EnableState, bool FromDevice)
        {
            // Returns whether a source is switched on. The device reply must be exactly ON or OFF,
            // and a device read updates the model.
            CommandResponse _Response = new CommandResponse();

            EnableState = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                // Unknown sources and sources without an enable control are refused before any
                // logging.
                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mSourceEnableAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support source enable";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the source enable state for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":STATE?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device both answer from the model.
                    if (mDemoDevice == true || FromDevice == false)
                    {   
                        if (TheSource != null)
                            EnableState = TheSource.mSourceEnabled;
                    }
                    else
                    {
                        //Request the source enable state
                        List<string> Response;

                        // The transport result replaces the response, so a device warning or
                        // failure passes through unchanged.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":state?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            // The reply must be a single line equal to ON or OFF; other text,
                            // including lower case, is reported as invalid.
                            if (Response != null && Response.Count == 1)
                            {
                                //Extract the enable state
                                if (Response[0] == "OFF")
                                {
                                    EnableState = false;
                                    TheSource.mSourceEnabled = false;
                                }
                                else if (Response[0] == "ON")
                                {
                                    EnableState = true;
                                    TheSource.mSourceEnabled = true;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceEnable
        //Sets the state of the source (on/off)
        public CommandResponse SetSourceEnable(int Source, bool SourceEnable)
        {
            // Switches a source on or off. It checks that the source exists and has an enable
            // control, stores the flag in the model, logs, and then sends sour:n:state ON or OFF
            // unless in demo mode. The model keeps the new flag even if the device rejects it.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleSource TheSource;
                List<string> Response;
                string OnOffStr;

                // The text is built before validation because the log and the command share it.
                if (SourceEnable == true)
                    OnOffStr = "ON";
                else
                    OnOffStr = "OFF";

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mSourceEnableAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support enable";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // The log lines are written only after validation passes, so refused requests
                    // leave no trace in the script.
                    NotifyLogItem("#Set the source enable for source: " + Source.ToString() + " to: " + OnOffStr, CommsLogLine_Type.LineComment);
                    NotifyLogItem("SOURce:" + Source.ToString() + ":STATE " + OnOffStr, CommsLogLine_Type.Command);

                    //Set the local flag
                    TheSource.mSourceEnabled = SourceEnable;

                    //No device communication in demo
                    if (mDemoDevice == false)
                    {
                        //Set the source state
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":state " + OnOffStr, out Response);

                        // Only a transport Success goes on to the "ok" reply check; other statuses
                        // are returned as they came.
                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }   

        //FUNCTION: GetSourceInitialDelay(int Source, out TimeValue DelayTime, bool FromDevice)
        //Returns the initial delay of a given source
        public CommandResponse GetSourceInitialDelay(int Source, out TimeValue DelayTime, bool FromDevice)
        {
            // Returns a TIMED source's initial delay; other source types are refused. Device
            // replies are parsed with TimeValue.StringToTime, so the unit comes from the reply
            // text, and a successful parse is stored in the model.
            CommandResponse _Response = new CommandResponse();

            // A zero delay in microseconds is the value returned on every failure.
            DelayTime = new TimeValue(0, TimeUnit.uS);

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                // Unknown sources and non-TIMED sources are refused with different messages.
                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mSourceType != ModuleSource_Type.TIMED)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support an initial delay";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the initial delay for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":DELAY?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device both return the model's stored
                    // delay.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            DelayTime = TheSource.mInitialDelay;
                    }
                    else
                    {
                        //Request the source delay time
                        List<string> Response;

                        // The short query sour:n:delay? is sent; the log above shows the long
                        // form.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":delay?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            // Exactly one reply line is required; anything else is reported as an
                            // invalid response.
                            if (Response != null && Response.Count == 1)
                            {
                                //Extract the delay
                                if (TimeValue.StringToTime(Response[0], out DelayTime) == true)
                                {
                                    // Stored only after a successful parse, so a bad reply leaves
                                    // the previous model value.
                                    TheSource.mInitialDelay = DelayTime;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceInitialDelay(int Source, TimeValue Time)
        //Sets a new initial delay value for a source
        public CommandResponse SetSourceInitialDelay(int Source, TimeValue Time)
        {
            // Checks the requested delay against the source's limits, snaps it to the nearest
            // allowed value, then stores, logs and sends that value. It reports Warning with code
            // 0x2D when the value sent differs from the one asked for.
            CommandResponse _Response = new CommandResponse();
            ModuleSource TheSource;
            List<string> Response;
            // Set when snapping changed the request; it affects the result only after a successful
            // transport call.
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                //Check source validity
                TheSource = Model_GetSource(Source);

                // Unknown sources, non-TIMED sources and out-of-range times are refused in that
                // order; none of them touch the model.
                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mSourceType != ModuleSource_Type.TIMED)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support initial delay";
                    _Response.ErrorCode = -1;
                }
                else if(TheSource.mInitialDelayLimits.IsInRange((long)Time.ToPreciseTime(TheSource.mInitialDelayLimits.RangeUnit)) == false)
                {
                    // The range check runs on the request converted to the limits' RangeUnit and
                    // cast to long, so any fractional part is dropped before checking.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Initial delay time is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // The snapped value is built in the limits' RangeUnit. For example, with
                    // millisecond limits a request of 12.7 mS is truncated to 12 before
                    // GetClosestValue picks the nearest allowed delay.
                    TimeValue ValidTime = new TimeValue((double)TheSource.mInitialDelayLimits.GetClosestValue((long)Time.ToPreciseTime(TheSource.mInitialDelayLimits.RangeUnit)), TheSource.mInitialDelayLimits.RangeUnit);

                    // Uses TimeValue's inequality; a difference here only changes the final status
                    // to Warning.
                    if (ValidTime != Time)
                        OutRange = true;

                    NotifyLogItem("#Set the initial delay for source: " + Source.ToString() + " to: " + ValidTime.ToMinString(true), CommsLogLine_Type.LineComment);

                    // With multi-resolution timing the value goes out as ToMinString text with a
                    // unit; otherwise as a whole number of milliseconds. For example, 1.5 S would
                    // be written as 1500.
                    if (MultiResTiming_Present == true)
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":DELAY " + ValidTime.ToMinString(true), CommsLogLine_Type.Command);
                    }
                    else
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":DELAY " + ValidTime.ToLongTime(TimeUnit.mS).ToString(), CommsLogLine_Type.Command);
                    }

                    // The model receives a clone of the snapped value, so later changes to
                    // ValidTime do not reach it.
                    TheSource.mInitialDelay = (TimeValue)ValidTime.Clone();

                    if (mDemoDevice == false)
                    {
                        // The device gets the same value format as the logged command.
                        if (MultiResTiming_Present == true)
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":delay " + ValidTime.ToMinString(true), out Response);
                        }
                        else
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":delay " + ValidTime.ToLongTime(TimeUnit.mS).ToString(), out Response);
                        }

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            // The warning is applied before the reply check, so a bad reply still
                            // overrides it with Invalid.
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }
                            
                            // A missing or multi-line reply turns even a snapped-value warning
                            // into Invalid.
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSourceBounceLength(int Source, out TimeValue BounceLength, bool FromDevice)
        //gets the current bounce length setting for a source
        public CommandResponse GetSourceBounceLength(int Source, out TimeValue BounceLength, bool FromDevice)
        {
            // Returns a source's bounce length, either from the model or parsed from the device
            // with StringToTime. Sources without bounce are refused, and 0 uS is returned on any
            // failure.
            CommandResponse _Response = new CommandResponse();
            BounceLength = new TimeValue(0, TimeUnit.uS);


            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    // Bounce availability is per source; this check does not look at the
                    // module-wide user-bounce flag.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the pin-bounce length for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:LENgth?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device both return the model's value.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            BounceLength = TheSource.mBounceLength;
                    }
                    else
                    {
                        //Get the bounce length
                        List<string> Response;

                        // The short query sour:n:boun:len? is sent.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:len?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // A parse failure leaves the model unchanged and reports an
                                // invalid response.
                                if (TimeValue.StringToTime(Response[0], out BounceLength) == true)
                                {
                                    TheSource.mBounceLength = BounceLength;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceBounceLength(int Source, TimeValue Time)
        //Sets the bounce length
        public CommandResponse SetSourceBounceLength(int Source, TimeValue Time)
        {
            // Same validate, snap, store and send steps as SetSourceInitialDelay, applied to the
            // bounce length and its limits, with Warning 0x2D when the value was snapped.
            CommandResponse _Response = new CommandResponse();
            ModuleSource TheSource;
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceLengthLimits.IsInRange((long)Time.ToPreciseTime(TheSource.mBounceLengthLimits.RangeUnit)) == false)
                {
                    // The range is checked on the request truncated to a whole number in the
                    // limits' RangeUnit.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Bounce length time is outside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // The nearest allowed length, expressed in the limits' unit.
                    TimeValue ValidTime = new TimeValue((double)TheSource.mBounceLengthLimits.GetClosestValue((long)Time.ToPreciseTime(TheSource.mBounceLengthLimits.RangeUnit)), TheSource.mBounceLengthLimits.RangeUnit);

                    if (ValidTime != Time)
                        OutRange = true;

                    NotifyLogItem("#Set the pin bounce length for source: " + Source.ToString() + " to: " + ValidTime.ToMinString(true), CommsLogLine_Type.LineComment);
                    
                    // Non-multi-resolution modules receive whole milliseconds, the same as for the
                    // initial delay.
                    if (MultiResTiming_Present == true)
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:LENgth " + ValidTime.ToMinString(true), CommsLogLine_Type.Command);
                    }
                    else
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:LENgth " + ValidTime.ToLongTime(TimeUnit.mS).ToString(), CommsLogLine_Type.Command);
                    }

                    // The model takes the snapped length before the device replies and keeps it if
                    // the send fails.
                    TheSource.mBounceLength = (TimeValue)ValidTime.Clone();

                    if (mDemoDevice == false)
                    {
                        if (MultiResTiming_Present == true)
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:len " + ValidTime.ToMinString(true), out Response);
                        }
                        else
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:len " + ValidTime.ToLongTime(TimeUnit.mS).ToString(), out Response);
                        }

                        // Only a transport Success gets the warning and reply check; other
                        // statuses are returned unchanged.
                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSourceBouncePeriod(int Source, out TimeValue BouncePeriod, bool FromDevice)
        //Gets the bounce period
        public CommandResponse GetSourceBouncePeriod(int Source, out TimeValue BouncePeriod, bool FromDevice)
        {
            // Returns a source's bounce period from the model or parsed from the device; 0 uS is
            // returned on failure. SyncToDevice treats a zero period as unset.
            CommandResponse _Response = new CommandResponse();
            BouncePeriod = new TimeValue(0, TimeUnit.uS);

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the pin-bounce period for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:PERiod?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device both return the stored period
                    // without a query.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            BouncePeriod = TheSource.mBouncePeriod;
                    }
                    else
                    {
                        //Get the bounce period
                        List<string> Response;

                        // The short query sour:n:boun:per? is sent.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:per?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // The reply's own unit is kept in the returned TimeValue and in
                                // the model.
                                if (TimeValue.StringToTime(Response[0], out BouncePeriod) == true)
                                {
                                    TheSource.mBouncePeriod = BouncePeriod;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceBouncePeriod(int Source, TimeValue Time)
        //Sets the bounce period
        public CommandResponse SetSourceBouncePeriod(int Source, TimeValue Time)
        {
            // Validates, snaps, stores and sends a bounce period, with Warning 0x2D when the value
            // was snapped. The no-multi-resolution fallback unit here is microseconds, not
            // milliseconds.
            CommandResponse _Response = new CommandResponse();
            ModuleSource TheSource;
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBouncePeriodLimits.IsInRange((long)Time.ToPreciseTime(TheSource.mBouncePeriodLimits.RangeUnit)) == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Bounce period time is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // The nearest allowed period in the limits' unit, after the request has been
                    // truncated to a whole number in that unit.
                    TimeValue ValidTime = new TimeValue((double)TheSource.mBouncePeriodLimits.GetClosestValue((long)Time.ToPreciseTime(TheSource.mBouncePeriodLimits.RangeUnit)), TheSource.mBouncePeriodLimits.RangeUnit);

                    if (ValidTime != Time)
                        OutRange = true;

                    NotifyLogItem("#Set the pin bounce period for source: " + Source.ToString() + " to: " + ValidTime.ToMinString(true), CommsLogLine_Type.LineComment);
                    
                    // For example, 0.25 mS would go out as 250 on a module without
                    // multi-resolution timing. This reads the field directly, while the delay and
                    // length setters use the property, which returns the same value.
                    if (mMultiResTiming_Present == true)
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:PERiod " + ValidTime.ToMinString(true), CommsLogLine_Type.Command);
                    }
                    else
                    {
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:PERiod " + ValidTime.ToLongTime(TimeUnit.uS).ToString(), CommsLogLine_Type.Command);
                    }

                    TheSource.mBouncePeriod = (TimeValue)ValidTime.Clone();

                    if (mDemoDevice == false)
                    {
                        // The device command uses the same format as the logged one.
                        if (mMultiResTiming_Present == true)
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:per " + ValidTime.ToMinString(true), out Response);
                        }
                        else
                        {
                            _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:per " + ValidTime.ToLongTime(TimeUnit.uS).ToString(), out Response);
                        }

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            // A snapped period is reported as Warning with code 0x2D, which
                            // SyncToDevice accepts through its "> Warning" test.
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSourceBounceDutyCycle(int Source, out int BounceDuty)
        //Gets the bounce duty-cycle
        public CommandResponse GetSourceBounceDutyCycle(int Source, out int BounceDuty, bool FromDevice)
        {
            // Reads a source's bounce duty-cycle as an integer percentage. The device reply must
            // contain '%', and the text before it must parse as an integer; a successful parse is
            // stored in the model.
            CommandResponse _Response = new CommandResponse();
            BounceDuty = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the pin-bounce duty-cycle for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:DUTY?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            BounceDuty = TheSource.mBounceDutyCycle;
                    }
                    else
                    {
                        //Get the bounce duty-cycle
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:duty?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // Finds the first '%'. For example, "40 %" gives 40, while a bare
                                // "40" has no '%' and is rejected.
                                int LoopPos = Response[0].ToLower().IndexOf("%");

                                if (LoopPos != -1)
                                {
                                    // The text before '%' is trimmed, so spaces around the number
                                    // are allowed, but a decimal such as "40.5" fails
                                    // int.TryParse.
                                    if (int.TryParse(Response[0].Substring(0, LoopPos).Trim(), out BounceDuty) == true)
                                    {
                                        TheSource.mBounceDutyCycle = BounceDuty;
                                    }
                                    else
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceBounceDutyCycle(int Source, int Duty)
        //Sets the bounce duty-cycle
        public CommandResponse SetSourceBounceDutyCycle(int Source, int Duty)
        {
            // Validates an integer duty-cycle against the source's limits, snaps it, stores it,
            // logs it and sends it. It reports Warning 0x2D when the value was snapped.
            CommandResponse _Response = new CommandResponse();
            ModuleSource TheSource;
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceDutyCycleLimits.IsInRange(Duty) == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Bounce duty-cycle time is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // No unit conversion is involved; GetClosestValue returns the nearest allowed
                    // percentage.
                    int ValidDuty = (int)TheSource.mBounceDutyCycleLimits.GetClosestValue(Duty);

                    // For example, a request that is in range but not an allowed step comes back
                    // as a different value and marks OutRange.
                    if (ValidDuty != Duty)
                        OutRange = true;

                    NotifyLogItem("#Set the pin bounce period for source: " + Source.ToString() + " to: " + ValidDuty.ToString() + "%", CommsLogLine_Type.LineComment);
                    NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:DUTY " + ValidDuty.ToString(), CommsLogLine_Type.Command);

                    // The model takes the snapped duty-cycle before the device replies.
                    TheSource.mBounceDutyCycle = ValidDuty;

                    if (mDemoDevice == false)
                    {
                        // The short command sour:n:boun:duty with the bare number is sent.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:duty " + ValidDuty.ToString(), out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceBouncePattern(int Source, bool[] Pattern)
        //Sets the bounce user pattern
        public CommandResponse SetSourceBouncePattern(int Source, bool[] Pattern)
        {
            // Writes a user bounce pattern whose length must equal the source's current pattern
            // length. The booleans are packed sixteen to a word, entry 0 in bit 0, and each word
            // is written together with its index. The pattern is logged first, the model array
            // replaced, and then the words are sent one by one until the first failure.
            CommandResponse _Response = new CommandResponse();
            ModuleSource TheSource;
            List<string> Response;
            int VINDEX = 0;
            string STRW, STRV;
            ushort PART;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else if (Pattern.Length != TheSource.BouncePattern.Length)
                {
                    // A pattern of the wrong length is refused before anything is logged or
                    // stored.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Bounce pattern length must be: " + TheSource.BouncePattern.Length;
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the pin bounce user pattern for source: " + Source.ToString(), CommsLogLine_Type.LineComment);

                    // The word count is the pattern length divided by 16 using integer division,
                    // so entries in a final partial group of fewer than 16 are not written.
                    for (int CNT = 0; CNT < (TheSource.BouncePattern.Length / 16); CNT++)
                    {
                        PART = 0;
                        for (int LOOP = 0; LOOP < 16; LOOP++)
                        {
                            // Bit LOOP of the word mirrors Pattern[VINDEX + LOOP]. For example, a
                            // first group where only entries 0 and 2 are true gives 0x0005.
                            if (Pattern[VINDEX + LOOP] == true)
                                PART += (ushort)(1 << LOOP);
                        }
                        
                        // Moves to the next group of sixteen entries.
                        VINDEX += 16;

                        // The word index is written as hex with an even number of digits: 0
                        // becomes 0x00, 0xA becomes 0x0A and 0x123 becomes 0x0123.
                        STRW = CNT.ToString("X");

                        if(STRW.Length == 1 || STRW.Length == 3)
                            STRW = "0" + STRW;

                        STRW = "0x" + STRW;

                        // The word value is padded the same way, so 5 becomes 0x05 and 0xFFFF
                        // stays 0xFFFF.
                        STRV = PART.ToString("X");

                        if(STRV.Length == 1 || STRV.Length == 3)
                            STRV = "0" + STRV;

                        STRV = "0x" + STRV;

                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:PATtern:WRIte " + STRW + " " + STRV, CommsLogLine_Type.Command);
                    }

                    // The caller's array itself becomes the model's pattern, so later changes to
                    // that array also change the model.
                    TheSource.mBouncePattern = Pattern;

                    if (mDemoDevice == false)
                    {
                        // Reset because the logging loop above has already moved VINDEX to the end
                        // of the pattern.
                        VINDEX = 0;

                        for (int CNT = 0; CNT < (TheSource.BouncePattern.Length / 16); CNT++)
                        {
                            PART = 0;
                            for (int LOOP = 0; LOOP < 16; LOOP++)
                            {
                                if (Pattern[VINDEX + LOOP] == true)
                                    PART += (ushort)(1 << LOOP);
                            }

                            VINDEX += 16;

                            STRW = CNT.ToString("X");

                            if (STRW.Length == 1 || STRW.Length == 3)
                                STRW = "0" + STRW;

                            STRW = "0x" + STRW;

                            STRV = PART.ToString("X");

                            if (STRV.Length == 1 || STRV.Length == 3)
                                STRV = "0" + STRV;

                            STRV = "0x" + STRV;

                            // The device gets the short upper-case form. A failed word ends the
                            // loop; words already sent are not undone.
                            _Response = ExecuteDeviceCommand("SOUR:" + Source.ToString() + ":BOUN:PAT:WRI " + STRW + " " + STRV, out Response);

                            if (_Response.Status == CommandResponse_Status.Success)
                            {
                                if (Response != null)
                                {
                                    if (Response.Count == 1)
                                    {
                                        //Check for an ok response message
                                        if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                        {
                                            _Response.Status = CommandResponse_Status.Invalid;
                                            _Response.ErrorCode = -1;
                                            _Response.Message = "Invalid response from device";
                                            // A bad reply stops the loop at this word and returns
                                            // Invalid.
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                        break;
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                    break;
                                }
                            }
                            else
                                break;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSourceBouncePattern(int Source, out bool[] BouncePattern, bool FromDevice)
        //Gets the bounce user pattern
        public CommandResponse GetSourceBouncePattern(int Source, out bool[] BouncePattern, bool FromDevice)
        {
            // Reads a user bounce pattern one 16-bit word at a time and unpacks each word into the
            // source's existing pattern array, bit 0 to the lowest index of that word. On a device
            // read the returned array is the model's own array.
            CommandResponse _Response = new CommandResponse();
            BouncePattern = null;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.Message = null;
                _Response.ErrorCode = 0;

                ModuleSource TheSource;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if (TheSource.mBounceAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    List<string> Response;
                    string STRW;
                    ushort PART;

                    // The read commands are logged once per word, as Command lines rather than
                    // SettingQuery lines.
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Get the pin bounce user pattern for source: " + Source.ToString(), CommsLogLine_Type.LineComment);

                        for (int CNT = 0; CNT < (TheSource.BouncePattern.Length / 16); CNT++)
                        {
                            STRW = CNT.ToString("X");

                            if (STRW.Length == 1 || STRW.Length == 3)
                                STRW = "0" + STRW;

                            STRW = "0x" + STRW;
                            
                            NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:PATtern:READ " + STRW, CommsLogLine_Type.Command);
                        }
                    }

                    // A FromDevice false call and a demo device return the model array without any
                    // query.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            BouncePattern = TheSource.mBouncePattern;
                    }
                    else
                    {
                        // Set before the reads, so the returned reference and the model share one
                        // array that is filled in place as each word arrives.
                        BouncePattern = TheSource.mBouncePattern;

                        //We have to scan for all bounce pattern values
                        for (int CNT = 0; CNT < (TheSource.BouncePattern.Length / 16); CNT++)
                        {
                            STRW = CNT.ToString("X");

                            if (STRW.Length == 1 || STRW.Length == 3)
                                STRW = "0" + STRW;

                            STRW = "0x" + STRW;

                            // The word index is formatted with even-length hex, the same as for
                            // writing.
                            _Response = ExecuteDeviceCommand("SOUR:" + Source.ToString() + ":BOUN:PAT:READ " + STRW, out Response);

                            // A transport failure skips the unpacking; the status check at the end
                            // of the loop then stops the reads.
                            if (_Response.Status == CommandResponse_Status.Success && Response != null && Response.Count == 1)
                            {
                                // The reply must start with "0x", followed by hex digits.
                                if (Response[0].IndexOf("0x") == 0)
                                {
                                    STRW = Response[0].Substring(2);

                                    try
                                    {
                                        // For example, the reply 0x8001 sets entries CNT*16 and
                                        // CNT*16+15 to true and the other fourteen entries of that
                                        // word to false.
                                        PART = (ushort)(int.Parse(STRW, System.Globalization.NumberStyles.HexNumber));

                                        for (int LOOP = 0; LOOP < 16; LOOP++)
                                        {
                                            if ((PART & 1 << LOOP) > 0)
                                            {
                                                TheSource.mBouncePattern[CNT * 16 + LOOP] = true;
                                            }
                                            else
                                            {
                                                TheSource.mBouncePattern[CNT * 16 + LOOP] = false;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                        // The caller gets null, but the words already unpacked
                                        // stay in the model array.
                                        BouncePattern = null;
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                    BouncePattern = null;
                                }
                            }

                            // Stops at the first word whose status is not Success.
                            if (_Response.Status != CommandResponse_Status.Success)
                                break;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Glitch Commands

        //FUNCTION: GetGlitchLength_Part
        //Gets the glitch length part from the device
        internal CommandResponse GetGlitchLength_Part(out int GlitchLengthPart)
        {
            // Device-only query of the raw glitch length count. Demo mode is refused, and there is
            // no model value for the count; GetGlitchLength multiplies this count by the
            // multiplier.
            CommandResponse _Response = new CommandResponse();

            GlitchLengthPart = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    // Demo devices cannot answer this query, so the call fails instead of
                    // returning a made-up value.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Command not valid for demo devices";
                }
                else
                {
                    //Retrieve the glitch length setting
                    NotifyLogItem("#Request the glitch length", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:LENgth?", CommsLogLine_Type.SettingQuery);

                    List<string> Response;

                    // The logged long form is GLITch:LENgth?, while the device receives glit:len?.
                    _Response = ExecuteDeviceCommand("glit:len?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        // The reply must be one line holding only an integer after trimming.
                        if (Response != null && Response.Count == 1)
                        {
                            //Retrieve the glitch length part
                            if (int.TryParse(Response[0].Trim(), out GlitchLengthPart) == false)
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchCycleLength_Part
        //Gets the glitch cycle length part from the device
        internal CommandResponse GetGlitchCycleLength_Part(out int GlitchLengthPart)
        {
            // Cycle-length count, the counterpart of GetGlitchLength_Part. It is limited to
            // version 2 glitchers and refused in demo mode.
            CommandResponse _Response = new CommandResponse();

            GlitchLengthPart = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mSignalGlitchVersion != 2)
                {
                    // Version 1 glitchers have a repeat count instead of a cycle length, so the
                    // query is refused.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support advanced glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Command not valid for demo devices";
                }
                else
                {
                    //Retrieve the glitch length setting
                    NotifyLogItem("#Request the glitch cycle length", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:CYCle:LENgth?", CommsLogLine_Type.SettingQuery);

                    List<string> Response;

                    // Sent as glit:cyc:len?; the reply is parsed the same way as the glitch length
                    // count.
                    _Response = ExecuteDeviceCommand("glit:cyc:len?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            //Retrieve the glitch length part
                            if (int.TryParse(Response[0].Trim(), out GlitchLengthPart) == false)
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchMultiplier_Part
        //Gets the glitch length multiplier from the device
        internal CommandResponse GetGlitchMultiplier_Part(out long Multiplier)
        {
            // Reads the glitch length multiplier, which the device returns as a time string. It is
            // converted to whole nanoseconds, so a reply meaning 10 uS gives 10000. Demo mode is
            // refused.
            CommandResponse _Response = new CommandResponse();

            Multiplier = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Command not valid for demo devices";
                }
                else
                {
                    //Retrieve the glitch length setting
                    NotifyLogItem("#Request the glitch multiplier", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:MULTiplier?", CommsLogLine_Type.SettingQuery);

                    List<string> Response;

                    _Response = ExecuteDeviceCommand("glit:mult?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            //Retrieve the glitch length multiplier
                            TimeValue Res;

                            // StringToTime reads the unit from the reply; text it cannot parse
                            // gives an invalid response.
                            if (TimeValue.StringToTime(Response[0], out Res) == true)
                            {
                                // Converted to nS so that multiplying it by the length count gives
                                // a length in nS.
                                Multiplier = Res.ToLongTime(TimeUnit.nS);
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchCycleMultiplier_Part
        //Gets the glitch cycle length multiplier from the device
        internal CommandResponse GetGlitchCycleMultiplier_Part(out long Multiplier)
        {
            // Cycle-length multiplier in nS. It needs a version 2 glitcher and is refused in demo
            // mode.
            CommandResponse _Response = new CommandResponse();

            Multiplier = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mSignalGlitchVersion != 2)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support advanced glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Command not valid for demo devices";
                }
                else
                {
                    //Retrieve the glitch length setting
                    NotifyLogItem("#Request the glitch cycle multiplier", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:CYCle:MULTiplier?", CommsLogLine_Type.SettingQuery);

                    List<string> Response;

                    // Sent as glit:cyc:mult?, with the reply parsed the same way as the length
                    // multiplier.
                    _Response = ExecuteDeviceCommand("glit:cyc:mult?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            //Retrieve the glitch length multiplier
                            TimeValue Res;

                            if (TimeValue.StringToTime(Response[0], out Res) == true)
                            {
                                // Whole nanoseconds, to be multiplied by the cycle-length count.
                                Multiplier = Res.ToLongTime(TimeUnit.nS);
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchLength
        //Returns the glitch length in nS
        public CommandResponse GetGlitchLength(out long GlitchLength, bool FromDevice)
        {
            // Returns the glitch length in nS. A device read multiplies the count by the
            // multiplier and stores the product in the model; for example, a count of 25 with a 10
            // nS multiplier gives 250. A FromDevice false call or demo mode returns the model
            // value, and logs the two queries only when FromDevice is true.
            CommandResponse _Response = new CommandResponse();

            GlitchLength = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true || FromDevice == false)
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the glitch length", CommsLogLine_Type.LineComment);
                        NotifyLogItem("GLITch:LENgth?", CommsLogLine_Type.SettingQuery);
                        NotifyLogItem("GLITch:MULTiplier?", CommsLogLine_Type.SettingQuery);
                    }

                    // Always true at this point because of the first check; the model length is
                    // returned as-is.
                    if (mGlitcher != null)
                        GlitchLength = mGlitcher.mGlitchLength;
                }
                else
                {
                    int LengthPart;
                    long Mult;

                    // Both queries must succeed. The && skips the multiplier query when the count
                    // query fails.
                    if ((GetGlitchLength_Part(out LengthPart).Status == CommandResponse_Status.Success) && (GetGlitchMultiplier_Part(out Mult).Status == CommandResponse_Status.Success))
                    {
                        // LengthPart is converted to long before multiplying, so the product is
                        // computed in 64 bits.
                        GlitchLength = LengthPart * Mult;
                        mGlitcher.mGlitchLength = GlitchLength;
                    }
                    else
                    {
                        // The detailed error from either part query is replaced by a generic
                        // invalid-response message.
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.ErrorCode = -1;
                        _Response.Message = "Invalid response from device";
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchCycleLength
        //Returns the glitch cycle length in nS
        public CommandResponse GetGlitchCycleLength(out long GlitchCycleLength, bool FromDevice)
        {
            // Returns the glitch cycle length in nS as count times multiplier, only for version 2
            // glitchers, and stores it in the model on a device read.
            CommandResponse _Response = new CommandResponse();

            GlitchCycleLength = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mSignalGlitchVersion != 2)
                {
                    // Refused for version 1 glitchers, which count repeats instead.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support advanced glitching";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true || FromDevice == false)
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the glitch cycle length", CommsLogLine_Type.LineComment);
                        NotifyLogItem("GLITch:CYCle:LENgth?", CommsLogLine_Type.SettingQuery);
                        NotifyLogItem("GLITch:CYCle:MULTiplier?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mGlitcher != null)
                        GlitchCycleLength = mGlitcher.mGlitchCycleLength;
                }
                else
                {
                    int LengthPart;
                    long Mult;

                    // Both part queries run in order; a failure in the first skips the second.
                    if ((GetGlitchCycleLength_Part(out LengthPart).Status == CommandResponse_Status.Success) && (GetGlitchCycleMultiplier_Part(out Mult).Status == CommandResponse_Status.Success))
                    {
                        // Converted to long before multiplying, then stored in the model in nS.
                        GlitchCycleLength = LengthPart * Mult;
                        mGlitcher.mGlitchCycleLength = GlitchCycleLength;
                    }
                    else
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.ErrorCode = -1;
                        _Response.Message = "Invalid response from device";
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetGlitchLength
        //Sets the glitch length in nS
        public CommandResponse SetGlitchLength(long Time)
        {
            // Checks the length against the glitcher's range, lets GetClosestLengthValue choose
            // the nearest achievable length with its part and multiplier, stores the achievable
            // length in nS and sends "GLITch:SETup part multiplier".
            CommandResponse _Response = new CommandResponse();
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal glitching not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.IsLengthInRange(Time) == false)
                {
                    // Out-of-range lengths are refused without touching the model.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Glitch length is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    long ValidTime;
                    string GlitchPart;
                    int Multiplier;

                    //Get the closest glitch length value
                    ValidTime = (long)mGlitcher.GetClosestLengthValue(Time, out GlitchPart, out Multiplier);

                    // For example, a request between two achievable lengths comes back as the
                    // nearest one and marks OutRange.
                    if (ValidTime != Time)
                        OutRange = true;

                    NotifyLogItem("#Set the signal glitch length to: " + ValidTime.ToString() + "nS", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:SETup " + GlitchPart + " " + Multiplier.ToString(), CommsLogLine_Type.Command);

                    // The model holds the combined achievable length, not the part and multiplier.
                    mGlitcher.mGlitchLength = ValidTime;

                    if (mDemoDevice == false)
                    {
                        // The device receives the long form, identical to the logged line.
                        _Response = ExecuteDeviceCommand("GLITch:SETup " + GlitchPart + " " + Multiplier.ToString(), out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (OutRange == true)
                            {
                                // A snapped length is reported as Warning with code 0x2D, which
                                // SyncToDevice accepts.
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetGlitchCycleLength
        //Sets the glitch cycle length in nS
        public CommandResponse SetGlitchCycleLength(long Time)
        {
            // Same steps as SetGlitchLength for the cycle length, limited to version 2 glitchers,
            // using the same length range and the GLITch:CYCle:SETup command.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal glitching not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mSignalGlitchVersion != 2)
                {
                    // Version 1 glitchers use SetGlitchCycle instead.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Advanced glitching not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.IsLengthInRange(Time) == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Glitch cycle length is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    long ValidTime;
                    string GLitchCyclePart;
                    int Multiplier;

                    //Get the closest glitch length value
                    ValidTime = (long)mGlitcher.GetClosestLengthValue(Time, out GLitchCyclePart, out Multiplier);

                    // OutRange turns a successful send into Warning 0x2D.
                    if (ValidTime != Time)
                        OutRange = true;

                    NotifyLogItem("#Set the signal glitch cycle length to: " + ValidTime.ToString() + "nS", CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:CYCle:SETup " + GLitchCyclePart + " " + Multiplier.ToString(), CommsLogLine_Type.Command);

                    mGlitcher.mGlitchCycleLength = ValidTime;

                    if (mDemoDevice == false)
                    {
                        // The long form is sent, matching the log.
                        _Response = ExecuteDeviceCommand("GLITch:CYCle:SETup " + GLitchCyclePart + " " + Multiplier.ToString(), out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchPrbs
        //Returns the glitch ratio in 1:n format
        public CommandResponse GetGlitchPrbs(out string Ratio, bool FromDevice)
        {
            // Returns the PRBS ratio in "1:n" form. A device reply must, after trimming, match one
            // of the glitcher's allowed settings, and it is then stored in the model.
            CommandResponse _Response = new CommandResponse();
            Ratio = "";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the glitch PRBS ratio", CommsLogLine_Type.LineComment);
                        NotifyLogItem("GLITch:PRBS?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device return the stored ratio.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        Ratio = mGlitcher.mGlitchPrbs;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("glit:prbs?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // The reply is compared with the allowed list exactly after
                                // trimming, so a reply in another form is reported as invalid.
                                if (mGlitcher.mGlitchPrbsSettings.Contains(Response[0].Trim()) == true)
                                {
                                    Ratio = Response[0].Trim();
                                    mGlitcher.mGlitchPrbs = Ratio;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetGlitchPrbs(string Ratio)
        //Sets the glitch ratio in 1:n format
        public CommandResponse SetGlitchPrbs(string Ratio)
        {
            // Accepts only a ratio in the glitcher's allowed list and stores it in "1:n" form.
            // Only the part after the first two characters is sent; for example, "1:64" is sent as
            // "GLIT:prbs 64".
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal glitching not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mGlitchPrbsSettings.Contains(Ratio) == false)
                {
                    // Checking the allowed list first means the Substring(2) below always has a
                    // listed value to work on.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Glitch ratio is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    List<string> Response;
                    string RATIO;

                    //Get the string for the prbs ratio (remove 1:)
                    RATIO = Ratio.Substring(2);

                    NotifyLogItem("#Set the signal glitch PRBS ratio to: " + Ratio, CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:PRBS " + RATIO, CommsLogLine_Type.Command);

                    // The model keeps the full "1:n" text.
                    mGlitcher.mGlitchPrbs = Ratio;

                    if (mDemoDevice == false)
                    {
                        // A transport failure or warning passes through unchanged.
                        _Response = ExecuteDeviceCommand("GLIT:prbs " + RATIO, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Trigger Commands

        /// <summary>
        /// Upper-cases the mode, so callers may pass any case. It checks triggering support and
        /// that the mode is POWER, GLITCH or OFF, stores the mode, logs it and sends trig:in:mode.
        /// A null mode throws at ToUpper and is returned as Invalid with the exception text.
        /// </summary>
        public CommandResponse SetTriggerInMode(string Mode)
        {
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // The upper-case form is what gets stored, logged and sent.
                Mode = Mode.ToUpper();

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "External triggering not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (Mode != "POWER" && Mode != "GLITCH" && Mode != "OFF")
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Trigger in mode is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the trigger in mode to: " + Mode, CommsLogLine_Type.LineComment);
                    NotifyLogItem("TRIGger:IN:MODE " + Mode, CommsLogLine_Type.Command);

                    // The model takes the new mode before the device replies.
                    mTriggerInMode = Mode;

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // Only a transport Success goes on to the "ok" reply check.
                        _Response = ExecuteDeviceCommand("trig:in:mode " + Mode, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Requires both triggering and host-power triggering. After upper-casing it accepts
        /// EXTERNAL or any name in mHostPowerTriggering_Channels, stores it, logs it and sends
        /// trig:in:source.
        /// </summary>
        public CommandResponse SetTriggerInSource(string Source)
        {
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                Source = Source.ToUpper();

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "External triggering not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mHostPowerTriggering_Present == false)
                {
                    // Modules without host-power triggering have only the external input, so every
                    // source is refused here, including EXTERNAL.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Only External Triggering supported by this module";
                    _Response.ErrorCode = -1;
                }
                else if ((Source != "EXTERNAL") && (mHostPowerTriggering_Channels.Contains(Source) == false))
                {
                    // For example, a lower-case channel name passes after ToUpper only if the list
                    // holds it in upper case.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Trigger in source is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the trigger in source to: " + Source, CommsLogLine_Type.LineComment);
                    NotifyLogItem("TRIGger:IN:SOURce " + Source, CommsLogLine_Type.Command);

                    mTriggerInSource = Source;

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // The device command uses the word "source" in full.
                        _Response = ExecuteDeviceCommand("trig:in:source " + Source, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Although grouped with the trigger commands, this sends glit:mode. It accepts ONCE, PRBS
        /// or CYCLE after upper-casing and is refused when triggering is absent, even on modules
        /// that support glitching.
        /// </summary>
        public CommandResponse SetTriggerInGlitchMode(string Mode)
        {
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                Mode = Mode.ToUpper();

                if(mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "External triggering not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (Mode != "ONCE" && Mode != "PRBS" && Mode != "CYCLE")
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Trigger in mode is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the trigger in glitch mode to: " + Mode, CommsLogLine_Type.LineComment);
                    // The logged long form is GLITch:MODE, matching what SyncToDeviceCommands
                    // writes.
                    NotifyLogItem("GLITch:MODE " + Mode, CommsLogLine_Type.Command);

                    mTriggerInGlitchMode = Mode;

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // The model is already updated when this is sent.
                        _Response = ExecuteDeviceCommand("glit:mode " + Mode, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Accepts POWER, GLITCH, OFF or any host-power channel name after upper-casing, stores it,
        /// logs it and sends trig:out:mode.
        /// </summary>
        public CommandResponse SetTriggerOutMode(string Mode)
        {
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                Mode = Mode.ToUpper();

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "External triggering not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if ((Mode != "POWER") && (Mode != "GLITCH") && (Mode != "OFF") && !(mHostPowerTriggering_Channels.Contains(Mode)))
                {
                    // Channel names are checked against the list even when
                    // mHostPowerTriggering_Present is false; the list starts empty.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Trigger out mode is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the trigger out mode to: " + Mode, CommsLogLine_Type.LineComment);
                    NotifyLogItem("TRIGger:OUT:MODE " + Mode, CommsLogLine_Type.Command);

                    mTriggerOutMode = Mode;

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // A transport failure or warning is returned without the reply check.
                        _Response = ExecuteDeviceCommand("trig:out:mode " + Mode, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Accepts EDGE or LEVEL after upper-casing, stores it, logs it and sends trig:in:type.
        /// </summary>
        public CommandResponse SetTriggerInType(string Type)
        {
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                Type = Type.ToUpper();

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "External triggering not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (Type != "EDGE" && Type != "LEVEL")
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Trigger in type is not valid";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the trigger in type to: " + Type, CommsLogLine_Type.LineComment);
                    NotifyLogItem("TRIGger:IN:TYPE " + Type, CommsLogLine_Type.Command);

                    // The model takes the value before the device replies.
                    mTriggerInSignalType = Type;

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("trig:in:type " + Type, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Power Injection Commands

        //FUNCTION: SetPowerInjectionSyncEnable
        //Sets the power injection sync enable, true means on, false means off
        public CommandResponse SetPowerInjectionSyncEnable(bool Enable)
        {
            // Sets the power-injection sync flag. It logs, stores the flag and then sends
            // conf:inj:sync ON or OFF unless in demo mode.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;
            string OnOffString;

            //Better for string commands
            if (Enable == true)
                OnOffString = "ON";
            else
                OnOffString = "OFF";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // Modules without power injection are refused and the model is left unchanged.
                if (mPowerInjection_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Power injection not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the injection sync enable to: " + OnOffString, CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:INJection:SYNC " + OnOffString, CommsLogLine_Type.Command);

                    //Set the local Setting
                    mPowerInjectionSyncEnable = Enable;

                    if (mDemoDevice == false)
                    {
                        // The short form is sent; the reply must be one line starting with "ok".
                        _Response = ExecuteDeviceCommand("conf:inj:sync " + OnOffString, out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetPowerInjectionSyncEnable
        //Gets the power injection sync enable, true means on, false means off
        public CommandResponse GetPowerInjectionSyncEnable(out bool Enable, bool FromDevice)
        {
            // Returns the power-injection sync flag from the model or from the device. A device
            // read updates the model.
            CommandResponse _Response = new CommandResponse();

            Enable = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mPowerInjection_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support power injection";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the power injection sync enable", CommsLogLine_Type.LineComment);
                        NotifyLogItem("CONFig:INJection:SYNC?", CommsLogLine_Type.SettingQuery);
                    }

                    // A FromDevice false call and a demo device return the model flag.
                    if (mDemoDevice == true || FromDevice == false)
                    {
                        Enable = mPowerInjectionSyncEnable;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("conf:inj:sync?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // Contains is used instead of equality, and ON is tested first.
                                // Any reply containing ON, for example "SYNC ON", counts as
                                // enabled; "OFF" does not contain "ON", so it reaches the next
                                // test.
                                if (Response[0].Contains("ON") == true)
                                {
                                    // The chained assignment sets both the out value and the model
                                    // field.
                                    Enable = mPowerInjectionSyncEnable = true;
                                }
                                else if (Response[0].Contains("OFF") == true)
                                {
                                    Enable = mPowerInjectionSyncEnable = false;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device"; ;
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetPowerInjectionMode
        //Gets the power injection jumper mode, true means on, false means off
        public CommandResponse GetPowerInjectionMode(out bool Enable)
        {
            // Reads the power-injection jumper mode, which is not stored in the model. It has no
            // FromDevice parameter, logs the query on every call, and demo mode always reports
            // false.
            CommandResponse _Response = new CommandResponse();

            Enable = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mPowerInjection_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support power injection";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //We also log this source to the terminal
                    NotifyLogItem("#Request the power injection jumper mode", CommsLogLine_Type.LineComment);
                    NotifyLogItem("CONFig:INJection:MODE?", CommsLogLine_Type.SettingQuery);

                    // Demo mode has no jumper to read, so the result is fixed.
                    if (mDemoDevice == true)
                    {
                        Enable = false;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("conf:inj:mode?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // Uses the same Contains matching as GetPowerInjectionSyncEnable,
                                // with ON checked before OFF.
                                if (Response[0].Contains("ON") == true)
                                {
                                    Enable = true;
                                }
                                else if (Response[0].Contains("OFF") == true)
                                {
                                    Enable = false;
                                }
                                else
                                {
                                    // Set explicitly so an unrecognised reply reports false
                                    // together with Invalid.
                                    Enable = false;

                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region External Triggering Commands

        /// <summary>
        /// Returns the trigger-in mode. The default OFF is what callers see on any refusal or
        /// error. Device replies are compared exactly, without trimming or case folding, and a
        /// valid reply is stored in the model.
        /// </summary>
        public CommandResponse GetTriggerInMode(out string Mode, bool FromDevice)
        {
            CommandResponse _Response = new CommandResponse();

            Mode = "OFF";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support external triggering";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the trigger in mode", CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:IN:MODE?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        // The model value may still be null if the mode was never set or read.
                        Mode = mTriggerInMode;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("trig:in:mode?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // The raw reply is returned even when it fails the check below,
                                // together with an Invalid status.
                                Mode = Response[0];

                                // Only OFF, POWER and GLITCH are stored; anything else leaves the
                                // model unchanged.
                                if (Mode == "OFF" || Mode == "POWER" || Mode == "GLITCH")
                                {
                                    mTriggerInMode = Mode;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Returns the trigger-in source. Without host-power triggering it returns Success and
        /// EXTERNAL without sending a query or logging.
        /// </summary>
        public CommandResponse GetTriggerInSource(out string Source, bool FromDevice)
        {
            CommandResponse _Response = new CommandResponse();

            Source = "EXTERNAL";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support external triggering";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // Only modules with host-power triggering have a source that can be queried.
                    if (mHostPowerTriggering_Present == true)
                    {
                        //If pulling from the device we log our command to the terminal
                        if (FromDevice == true)
                        {
                            NotifyLogItem("#Request the trigger in source", CommsLogLine_Type.LineComment);
                            NotifyLogItem("TRIGger:IN:SOURce?", CommsLogLine_Type.SettingQuery);
                        }

                        if (mDemoDevice == true || FromDevice == false)
                        {
                            Source = mTriggerInSource;
                        }
                        else
                        {
                            List<string> Response;

                            _Response = ExecuteDeviceCommand("trig:in:source?", out Response);

                            // A transport failure is passed back, and the out value then stays
                            // EXTERNAL.
                            if (_Response.Status == CommandResponse_Status.Success)
                            {
                                if (Response != null && Response.Count == 1)
                                {
                                    Source = Response[0];

                                    // EXTERNAL or a listed channel, compared exactly, is stored in
                                    // the model.
                                    if (Source == "EXTERNAL" || mHostPowerTriggering_Channels.Contains(Source))
                                    {
                                        mTriggerInSource = Source;
                                    }
                                    else
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Returns the trigger-in glitch mode, defaulting to ONCE. It queries glit:mode? and
        /// accepts only ONCE, CYCLE or PRBS, compared exactly.
        /// </summary>
        public CommandResponse GetTriggerInGlitchMode(out string Mode, bool FromDevice)
        {
            CommandResponse _Response = new CommandResponse();

            Mode = "ONCE";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support external triggering";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the trigger in glitch mode", CommsLogLine_Type.LineComment);
                        NotifyLogItem("GLITch:MODE?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        Mode = mTriggerInGlitchMode;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("glit:mode?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                Mode = Response[0];

                                // A valid reply updates the model; an invalid one is still
                                // returned through Mode with an Invalid status.
                                if (Mode == "ONCE" || Mode == "CYCLE" || Mode == "PRBS")
                                {
                                    mTriggerInGlitchMode = Mode;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Returns the trigger-in type, defaulting to EDGE, from the model or from trig:in:type?.
        /// </summary>
        public CommandResponse GetTriggerInType(out string Type, bool FromDevice)
        {
            CommandResponse _Response = new CommandResponse();

            Type = "EDGE";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support external triggering";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the trigger in type", CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:IN:TYPE?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        Type = mTriggerInSignalType;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("trig:in:type?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                Type = Response[0];

                                // Only EDGE and LEVEL, compared exactly, are stored.
                                if (Type == "EDGE" || Type == "LEVEL")
                                {
                                    mTriggerInSignalType = Type;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        /// <summary>
        /// Returns the trigger-out mode, defaulting to OFF. A device reply may be POWER, GLITCH,
        /// OFF or a host-power channel name.
        /// </summary>
        public CommandResponse GetTriggerOutMode(out string Mode, bool FromDevice)
        {
            CommandResponse _Response = new CommandResponse();

            Mode = "OFF";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support external triggering";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the trigger out mode", CommsLogLine_Type.LineComment);
                        NotifyLogItem("TRIGger:OUT:MODE?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        Mode = mTriggerOutMode;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("trig:out:mode?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                Mode = Response[0];

                                // Channel names are accepted as out modes here, as they are in
                                // SetTriggerOutMode.
                                if (Mode == "OFF" || Mode == "POWER" || Mode == "GLITCH" || mHostPowerTriggering_Channels.Contains(Mode))
                                {
                                    mTriggerOutMode = Mode;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Single Gitichng Commands

        //FUNCTION: GetGlitchCycle
        //Retrieves the current glitch cycle count
        public CommandResponse GetGlitchCycle(out int GlitchCycle, bool FromDevice)
        {
            // Returns the glitch repeat count from the model or from glit:cyc?, storing a device
            // value in the model. There is no version check here.
            CommandResponse _Response = new CommandResponse();
            GlitchCycle = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support glitching";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the glitch cycle", CommsLogLine_Type.LineComment);
                        NotifyLogItem("GLITch:CYCle?", CommsLogLine_Type.SettingQuery);
                    }

	                //No device available
	                if ((mDemoDevice == true) || (FromDevice == false))
	                {
                        // A FromDevice false call and a demo device return the stored count.
                        GlitchCycle = mGlitcher.mGlitchCycle;
	                }
	                else
	                {
                        List<string> Response;

                        // int.TryParse allows surrounding spaces by default, so " 12" gives 12,
                        // but other text gives an invalid response.
                        _Response = ExecuteDeviceCommand("glit:cyc?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                //Extract the cycle data
                                if(int.TryParse(Response[0], out GlitchCycle) == true)
                                {
                                    mGlitcher.mGlitchCycle = GlitchCycle;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
	                }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetGlitchCycle
        //Sets a new glitch cycle count
        public CommandResponse SetGlitchCycle(int Count)
        {
            // Sets the repeat count on version 1 glitchers. The count is snapped to the cycle
            // limits, stored, logged and sent, with Warning 0x2D when it was snapped.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;
            bool OutRange = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Signal glitching not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.SignalGlitchVersion != 1)
                {
                    // Other versions use a cycle length instead of a count.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Cycle count not supported on this module";
                    _Response.ErrorCode = -1;
                }
                else if (mGlitcher.mGlitchCycleLimits.IsInRange(Count) == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Glitch cycle time is ouside the valid range";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    // The nearest allowed count; for example, a request that is in range but
                    // between two allowed values comes back changed and marks OutRange.
                    int ValidCount = (int)mGlitcher.mGlitchCycleLimits.GetClosestValue(Count);

                    if (ValidCount != Count)
                        OutRange = true;

                    NotifyLogItem("#Set the glitch cycle count to: " + ValidCount.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("GLITch:CYCle " + ValidCount.ToString(), CommsLogLine_Type.Command);

                    // The model takes the snapped count before the device replies.
                    mGlitcher.mGlitchCycle = ValidCount;

                    if (mDemoDevice == false)
                    {
                        _Response = ExecuteDeviceCommand("glit:cyc " + ValidCount.ToString(), out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (OutRange == true)
                            {
                                _Response.Status = CommandResponse_Status.Warning;
                                _Response.ErrorCode = 0x2D;
                                _Response.Message = "Requested setting not available, using nearest value";
                            }

                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }
        
        #endregion

        #region Measurement Commands

        //FUNCTION: GetPowerMeasurement
        //Retrieves a given power measurement from the device
        public CommandResponse GetPowerMeasurement(string Measurement, string MeasurementType, out double Value, out string Unit)
        {
            // Reads an ADC-type measurement. The model entry supplies the unit, and the reply is
            // split at the first occurrence of that unit with the number before it parsed as a
            // double. For example, with unit "mA" the reply "12.5mA" gives 12.5. Demo mode returns
            // 0.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;

            Value = 0;
            Unit = null;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleMeasurement TheMeasurement = Model_GetMeasurement(Measurement, MeasurementType);
                // The unit is taken from the model before validation, so callers get it even when
                // a later check fails.
                if (TheMeasurement != null)
                    Unit = TheMeasurement.Unit;

                // An absent or empty measurement list is reported separately from an unknown name.
                if (mMeasurements == null || mMeasurements.Count == 0)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurements";
                    _Response.ErrorCode = -1;
                }
                else if (TheMeasurement == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurement: " + Measurement;
                    _Response.ErrorCode = -1;
                }
                else if (TheMeasurement.mType != "ADC")
                {
                    // Only entries whose type is exactly "ADC" are read by this method; other
                    // types go through GetPicMeasurement.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Measurement: " + Measurement + ", is not an ADC measurement";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Request measurement: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure " + Measurement + "?", CommsLogLine_Type.StatusQuery);

                    // Demo mode logs the query and returns 0 with Success.
                    if (mDemoDevice == true)
                    {
                        Value = 0;
                    }
                    else
                    {
                        // The device query is "meas name?", without any type part.
                        _Response = ExecuteDeviceCommand("meas " + Measurement + "?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                int pos;

                                //Momentary compatibility for <V2 modules
                                if(TheMeasurement.Unit == null)
                                {
                                    // When the model has no unit, the reply is split at its first
                                    // 'm' and the rest becomes the unit; for example, "3.3mV"
                                    // gives 3.3 and "mV". A reply without any 'm' makes Substring
                                    // throw, and the result is Invalid.
                                    pos = Response[0].IndexOf("m");
                                    Unit = Response[0].Substring(pos);
                                }
                                else
                                    pos = Response[0].IndexOf(TheMeasurement.Unit);

                                if (pos != -1)
                                {
                                    // double.TryParse without a culture argument uses the current
                                    // culture, so the decimal separator it expects follows the
                                    // machine's settings.
                                    if(double.TryParse(Response[0].Substring(0, pos).Trim(), out Value) == false)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetPicMeasurement
        //Returns a measurement of the given type from the module
        public CommandResponse GetPicMeasurement(string Measurement, string MeasurementType, out double Value, out string Unit)
        {
            // Reads a measurement of any type; the query is built from the type name. For example,
            // type "temperature" is logged as "MEASure:TEMPerature X?" and sent as
            // "meas:temperature X?". Demo mode returns 0.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;

            Value = 0;
            // Unlike GetPowerMeasurement the unit defaults to an empty string, but it is
            // overwritten with the model's unit whenever the entry exists.
            Unit = "";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleMeasurement TheMeasurement = Model_GetMeasurement(Measurement, MeasurementType);
                if (TheMeasurement != null)
                    Unit = TheMeasurement.Unit;

                if (mMeasurements == null || mMeasurements.Count == 0)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurements";
                    _Response.ErrorCode = -1;
                }
                else if (TheMeasurement == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurement: " + Measurement;
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Request " + TheMeasurement.mType.ToLower() + ": " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    // The first four characters of the type are upper-cased for the long form; a
                    // type shorter than four characters makes Substring throw, and the result is
                    // Invalid.
                    NotifyLogItem("MEASure:" + TheMeasurement.mType.Substring(0, 4).ToUpper() + TheMeasurement.mType.Substring(4) + " " + Measurement + "?", CommsLogLine_Type.StatusQuery);

                    if (mDemoDevice == true)
                    {
                        Value = 0;
                    }
                    else
                    {
                        // The device gets the lower-cased type name followed by the measurement
                        // name and '?'.
                        _Response = ExecuteDeviceCommand("meas:" + TheMeasurement.mType.ToLower() + " " + Measurement + "?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                int pos;

                                //Momentary compatibility for <V2 modules
                                if(TheMeasurement.Unit == null)
                                {
                                    pos = Response[0].IndexOf("m");
                                    Unit = Response[0].Substring(pos);
                                }
                                else
                                    pos = Response[0].IndexOf(TheMeasurement.Unit);

                                // The number before the unit text must parse as a double in the
                                // current culture.
                                if (pos > -1)
                                {
                                    if(double.TryParse(Response[0].Substring(0, pos).Trim(), out Value) == false)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetInternalVoltageMeasurement
        //Retrieves an internal voltage measurement from the device
        public CommandResponse GetInternalVoltageMeasurement(string Measurement, string MeasurementType, out int Voltage)
        {
            // Reads a self-test voltage as whole millivolts. The reply must contain "mv" in any
            // case, so "3300 mV" gives 3300, while "3.3 V" or "3300.5 mV" is invalid.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;

            Voltage = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleMeasurement TheMeasurement = Model_GetMeasurement(Measurement, MeasurementType);

                if (mMeasurements == null || mMeasurements.Count == 0)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurements";
                    _Response.ErrorCode = -1;
                }
                else if (TheMeasurement == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support measurement: " + Measurement;
                    _Response.ErrorCode = -1;
                }
                else if (TheMeasurement.mType != "SelfVoltage")
                {
                    // Only entries whose type is exactly "SelfVoltage" are read here.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Measurement: " + Measurement + ", is not a self test voltage measurement";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    NotifyLogItem("#Request self-test voltage: " + Measurement, CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("MEASure:VOLTage:SELF " + Measurement + "?", CommsLogLine_Type.StatusQuery);

                    Voltage = 0;
                }
                else
                {
                    // The query is sent as "meas:volt:self name?".
                    _Response = ExecuteDeviceCommand("meas:volt:self " + Measurement + "?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            // The search is case-insensitive because the reply is lower-cased
                            // first.
                            int pos = Response[0].ToLower().IndexOf("mv");

                            if (pos != -1)
                            {
                                // The text before the unit must be a whole number after trimming.
                                if (int.TryParse(Response[0].Substring(0, pos).Trim(), out Voltage) == false)
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }
        
        #endregion

        #region Status Commands

        //FUNCTION: GetHotPlugState
        //Retursn the current hot-plug state of the module
        public CommandResponse GetHotPlugState(out bool PlugState, bool FromDevice)
        {
            // Returns the hot-plug state. Device reads need plug-state support, while FromDevice
            // false always answers from the model. The replies "plugged" and "pulled", in any
            // case, map to true and false and update mPlugState.
            CommandResponse _Response = new CommandResponse();
            PlugState = false;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // FromDevice != false is the same as FromDevice == true, so model reads bypass the
                // support check.
                if ((mPlugStateReadAvail == false) && (FromDevice != false))
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support this function";
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the hot-plug state", CommsLogLine_Type.LineComment);
                        NotifyLogItem("RUN:POWer?", CommsLogLine_Type.SettingQuery);
                    }

	                //No device available
	                if ((mDemoDevice == true) || (FromDevice == false))
		                PlugState = mPlugState;
	                else
	                {
                        List<string> Response;
                        
                        // The short query run:pow? is sent; the long form is RUN:POWer?.
                        _Response = ExecuteDeviceCommand("run:pow?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                _Response.Status = CommandResponse_Status.Success;
                                _Response.ErrorCode = 0;
                                _Response.Message = null;

                                // Replies are compared whole after lower-casing, without trimming,
                                // so "plugged " would be reported as invalid.
                                if (Response[0].ToLower() == "plugged")
                                {
                                    PlugState = true;
                                    mPlugState = true;
                                }
                                else if (Response[0].ToLower() == "pulled")
                                {
                                    PlugState = false;
                                    mPlugState = false;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchState
        //Returns the current glitch state of the module
        public CommandResponse GetGlitchState(out string GlitchState, bool FromDevice)
        {
            // Returns the running glitch sequence as text. It returns early when device reads are
            // unsupported. The replies none, cycle and prbs, in any case, become NONE, CYCLE and
            // PRBS in both the out value and mGlitchState.
            CommandResponse _Response = new CommandResponse();

            GlitchState = "NONE";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // Model reads skip this support check.
                if ((mGlitchStateReadAvail == false) && (FromDevice != false))
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support this function";

                    // This is the only method here that returns straight from inside the try block
                    // on a refusal.
                    return _Response;
                }

                //If pulling from the device we log our command to the terminal
                if (FromDevice == true)
                {
                    NotifyLogItem("#Request the glitch state", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:GLITch?", CommsLogLine_Type.SettingQuery);
                }

	            //No device available
	            if ((mDemoDevice == true) || (FromDevice == false))
		            GlitchState = mGlitchState;
	            else
	            {
                    List<string> Response;

                    // The same run:glit? query is used by GetGlitchSequenceState.
                    _Response = ExecuteDeviceCommand("run:glit?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {

                        if (Response != null && Response.Count == 1)
                        {
                            _Response.Status = CommandResponse_Status.Success;
                            _Response.ErrorCode = 0;
                            _Response.Message = null;

                            // Each reply is stored in upper case, so model reads always return
                            // upper-case text.
                            if (Response[0].ToLower() == "none")
                            {
                                GlitchState = "NONE";
                                mGlitchState = "NONE";
                            }
                            else if (Response[0].ToLower() == "cycle")
                            {
                                GlitchState = "CYCLE";
                                mGlitchState = "CYCLE";
                            }
                            else if (Response[0].ToLower() == "prbs")
                            {
                                GlitchState = "PRBS";
                                mGlitchState = "PRBS";
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
	            }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetGlitchSequenceState
        //Returns the current glitch state of the module
        public CommandResponse GetGlitchSequenceState(out Device_GlitchSequence GlitchState, bool FromDevice)
        {
            // Same query as GetGlitchState, but the result is mapped to Device_GlitchSequence and
            // stored in the glitcher model. Model reads also read from the glitcher, so a null
            // glitcher throws and is reported as Invalid.
            CommandResponse _Response = new CommandResponse();
            GlitchState = Device_GlitchSequence.None;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if ((mGlitchStateReadAvail == false) && (FromDevice != false))
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support this function";
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Request the glitch state", CommsLogLine_Type.LineComment);
                        NotifyLogItem("RUN:GLITch?", CommsLogLine_Type.SettingQuery);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        // The value SyncToDevice uses to decide which sequence to start.
                        GlitchState = mGlitcher.mGlitchSequenceState;
                    }
                    else
                    {
                        List<string> Response;

                        _Response = ExecuteDeviceCommand("run:glit?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                _Response.Status = CommandResponse_Status.Success;
                                _Response.ErrorCode = 0;
                                _Response.Message = null;

                                // The reply is compared after lower-casing; unrecognised text
                                // leaves the glitcher's state unchanged and reports Invalid.
                                if (Response[0].ToLower() == "none")
                                {
                                    GlitchState = Device_GlitchSequence.None;
                                    mGlitcher.mGlitchSequenceState = Device_GlitchSequence.None;
                                }
                                else if (Response[0].ToLower() == "cycle")
                                {
                                    GlitchState = Device_GlitchSequence.Cycle;
                                    mGlitcher.mGlitchSequenceState = Device_GlitchSequence.Cycle;
                                }
                                else if (Response[0].ToLower() == "prbs")
                                {
                                    GlitchState = Device_GlitchSequence.PRBS;
                                    mGlitcher.mGlitchSequenceState = Device_GlitchSequence.PRBS;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: GetSourceBounceMode
        //Gets the current source bounce-mode
        public CommandResponse GetSourceBounceMode(int Source, out Device_SourceBounceMode BounceMode, bool FromDevice)
        {
            // Returns a source's bounce mode, defaulting to Simple. It needs bounce on the source
            // and user bounce on the module. A device reply starting with "simple" or "user", in
            // any case, selects the mode and updates the model.
            CommandResponse _Response = new CommandResponse();
            BounceMode = Device_SourceBounceMode.Simple;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleSource TheSource;
                List<string> Response;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if ((TheSource.mBounceAvail == false) || (mSourceUserBounceAvail == false))
                {
                    // Both the per-source and the module-wide flags are checked.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    //If pulling from the device we log our command to the terminal
                    if (FromDevice == true)
                    {
                        NotifyLogItem("#Get the pin bounce mode for source: " + Source.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:MODE?", CommsLogLine_Type.Command);
                    }

                    if (mDemoDevice == true || FromDevice == false)
                    {
                        if (TheSource != null)
                            BounceMode = TheSource.mBounceMode;
                    }
                    else
                    {
                        // The query is sent in short upper-case form.
                        _Response = ExecuteDeviceCommand("SOUR:" + Source.ToString() + ":BOUN:MODE?", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null && Response.Count == 1)
                            {
                                // A prefix match, so extra text after the mode name is allowed.
                                if (Response[0].ToLower().IndexOf("simple") == 0)
                                {
                                    BounceMode = Device_SourceBounceMode.Simple;
                                    TheSource.mBounceMode = Device_SourceBounceMode.Simple;
                                }
                                else if (Response[0].ToLower().IndexOf("user") == 0)
                                {
                                    BounceMode = Device_SourceBounceMode.User;
                                    TheSource.mBounceMode = Device_SourceBounceMode.User;
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetSourceBounceMode
        //Sets the source bounce-mode
        public CommandResponse SetSourceBounceMode(int Source, Device_SourceBounceMode BounceMode)
        {
            // Sets a source's bounce mode. It needs bounce on the source and user bounce on the
            // module, stores the mode, logs it and sends the enum name, for example
            // "sour:2:boun:mode User".
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                ModuleSource TheSource;
                List<string> Response;

                //Check source validity
                TheSource = Model_GetSource(Source);

                if (TheSource == null)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", not valid for this module";
                    _Response.ErrorCode = -1;
                }
                else if ((TheSource.mBounceAvail == false) || (mSourceUserBounceAvail == false))
                {
                    // Either missing flag refuses the request before the model is touched.
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Source: " + Source.ToString() + ", does not support pin bounce mode";
                    _Response.ErrorCode = -1;
                }
                else
                {
                    NotifyLogItem("#Set the pin bounce mode for source: " + Source.ToString() + " to: " + BounceMode.ToString(), CommsLogLine_Type.LineComment);
                    NotifyLogItem("SOURce:" + Source.ToString() + ":BOUNce:MODE " + BounceMode.ToString(), CommsLogLine_Type.Command);

                    //Set the local flag
                    TheSource.mBounceMode = BounceMode;

                    if (mDemoDevice == false)
                    {
                        // The enum name is sent with its own casing, unlike the drive modes, which
                        // are upper-cased.
                        _Response = ExecuteDeviceCommand("sour:" + Source.ToString() + ":boun:mode " + BounceMode.ToString(), out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if(Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if(Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: RunHotPlugEvent
        //Sets the hot-plug state of the device
        public CommandResponse RunHotPlugEvent(bool PlugState)
        {
            // Sets the module's power state. Plugging sends "run:pow up" and pulling sends
            // "run:pow down". The requested state is stored in the model before sending, so the
            // model follows the request even if the device refuses it.
            CommandResponse _Response = new CommandResponse();
            List<string> Response;
            String UpDown;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // The same flag also chooses the wording of the log lines below.
                if (PlugState == true)
                    UpDown = "up";
                else
                    UpDown = "down";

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

                // Stored before the send; the connection-state helpers read this value.
                mPlugState = PlugState;

                if (mDemoDevice == false)
                {
                    // A reply starting with "ok" is required after a transport Success.
                    _Response = ExecuteDeviceCommand("run:pow " + UpDown, out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null)
                        {
                            if (Response.Count == 1)
                            {
                                //Check for an ok response message
                                if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.ErrorCode = -1;
                        _Response.Message = "Communications to device failed";
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: RunGlitchOnce
        //Injects a single glitch (if previously configured)
        public CommandResponse RunGlitchOnce()
        {
            // Fires one glitch with the current glitch settings. It needs glitch support and
            // changes nothing in the model.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if(mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support signal glitching";
                }
                else
                {
                    NotifyLogItem("#Perform a single glitch", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:GLITch ONCE", CommsLogLine_Type.Command);

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // Sent as "run:glit once"; demo mode logs only.
                        _Response = ExecuteDeviceCommand("run:glit once", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: StartGlitchCycle
        //Starts a repeat glitch sequence
        public CommandResponse StartGlitchCycle()
        {
            // Starts repeated glitching. The glitcher's sequence state in the model is not updated
            // by this method.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support signal glitching";
                }
                else
                {
                    NotifyLogItem("#Start a sequence of repeat glitches", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:GLITch CYCle", CommsLogLine_Type.Command);

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // Sent as "run:glit cyc".
                        _Response = ExecuteDeviceCommand("run:glit cyc", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: StartGlitchPrbs
        //Starts a repeat glitch using PRBS ratio value
        public CommandResponse StartGlitchPrbs()
        {
            // Starts PRBS-driven glitching using the ratio already set on the device. The model's
            // sequence state is not changed here.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support signal glitching";
                }
                else
                {
                    NotifyLogItem("#Start a sequence of PRBS glitches", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:GLITch PRBS", CommsLogLine_Type.Command);

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // Sent as "run:glit prbs".
                        _Response = ExecuteDeviceCommand("run:glit prbs", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: StopGlitch
        //Stops any repeat glitch sequence
        public CommandResponse StopGlitch()
        {
            // Stops any running glitch sequence. The model's sequence state is not changed here.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                if (mGlitcher == null || mGlitcher.mSignalGlitchAvail == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.ErrorCode = -1;
                    _Response.Message = "Module does not support signal glitching";
                }
                else
                {
                    NotifyLogItem("#Stops the current glitch sequence", CommsLogLine_Type.LineComment);
                    NotifyLogItem("RUN:GLITch STOP", CommsLogLine_Type.Command);

                    if (mDemoDevice == false)
                    {
                        List<string> Response;

                        // Sent as "run:glit stop".
                        _Response = ExecuteDeviceCommand("run:glit stop", out Response);

                        if (_Response.Status == CommandResponse_Status.Success)
                        {
                            if (Response != null)
                            {
                                if (Response.Count == 1)
                                {
                                    //Check for an ok response message
                                    if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                                    {
                                        _Response.Status = CommandResponse_Status.Invalid;
                                        _Response.ErrorCode = -1;
                                        _Response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        //REGISTER Interface commands should be used dorectly only inside this class
        //all end users should use the functional interface intead

        //FUNCTION: GetRegisterValue_Legacy
        //Reads a value from a register
        public CommandResponse GetRegisterValue_Legacy(ushort Register, out ushort Value)
        {
            // Reads a 16-bit register. Demo mode returns 0 without logging. The register number is
            // written as hex with an even digit count, so register 0 becomes "reg:read 0x00", and
            // the reply must start with "0x" followed by hex digits.
            CommandResponse _Response = new CommandResponse();

            Value = 0;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // SyncFromDevice relies on this 0 in demo mode for its plug-state fallback, which
                // then reads as pulled.
                if (mDemoDevice == true)
                {
                    Value = 0;
                }
                else
                {
                    List<string> Response;

                    //We have to remove leading 0x
                    string STR = Register.ToString("X");

                    // Pads 1 or 3 hex digits to 2 or 4, for example 0x5 to 0x05 and 0x123 to
                    // 0x0123.
                    if (STR.Length == 1 || STR.Length == 3)
                        STR = "0" + STR;

                    NotifyLogItem("#Read register: 0x" + STR, CommsLogLine_Type.LineComment);
                    NotifyLogItem("REGister:READ 0x" + STR, CommsLogLine_Type.SettingQuery);

                    // Logged as a SettingQuery before the send.
                    _Response = ExecuteDeviceCommand("reg:read 0x" + STR, out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            // A reply without a leading "0x" is reported as invalid.
                            if (Response[0].IndexOf("0x") == 0)
                            {
                                STR = Response[0].Substring(2);

                                try
                                {
                                    Value = (ushort)int.Parse(STR, System.Globalization.NumberStyles.HexNumber);
                                }
                                catch
                                {
                                    _Response.Status = CommandResponse_Status.Invalid;
                                    _Response.ErrorCode = -1;
                                    _Response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //CheckRunInterruptStatus(out string InterruptList)
        //Reads the status of the targets run modes, returns
        //a list of comma seperated interupts
        public CommandResponse CheckRunInterruptStatus(out string InterruptList)
        {
            // Returns the raw single-line interrupt list from run:int? without parsing it. It
            // needs triggering support, and demo mode returns an empty string.
            CommandResponse _Response = new CommandResponse();

            InterruptList = "";

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                // Interrupt reporting is tied to the triggering feature flag.
                if (mTriggering_Present == false)
                {
                    _Response.Status = CommandResponse_Status.Invalid;
                    _Response.Message = "Module does not support run inturrupts";
                    _Response.ErrorCode = -1;
                }
                else if (mDemoDevice == true)
                {
                    NotifyLogItem("#Request interrupt values", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("RUN:INTurrupt?", CommsLogLine_Type.StatusQuery);
                    InterruptList = "";
                }
                else
                {
                    NotifyLogItem("#Request interrupt values", CommsLogLine_Type.StatusQueryComment);
                    NotifyLogItem("RUN:INTurrupt?", CommsLogLine_Type.StatusQuery);

                    List<string> Response;

                    _Response = ExecuteDeviceCommand("run:int?", out Response);

                    if (_Response.Status == CommandResponse_Status.Success)
                    {
                        if (Response != null && Response.Count == 1)
                        {
                            // The line is returned as-is; any separation into individual
                            // interrupts is up to the caller.
                            InterruptList = Response[0];
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        //FUNCTION: SetRegisterValue_Legacy
        //Sets a value in a register
        public CommandResponse SetRegisterValue_Legacy(ushort Register, ushort Value)
        {
            // Writes a 16-bit value to a register, formatting both numbers as even-length hex. For
            // example, register 0x1A with value 5 sends "reg:write 0x1A 0x05". There is no
            // demo-mode branch, so it always calls ExecuteDeviceCommand.
            CommandResponse _Response = new CommandResponse();

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                List<string> Response;

                //We have to add leading 0x
                string STR = Register.ToString("X");

                if (STR.Length == 1 || STR.Length == 3)
                    STR = "0" + STR;

                // The value is padded the same way as the register number.
                string STRV = Value.ToString("X");

                if (STRV.Length == 1 || STRV.Length == 3)
                    STRV = "0" + STRV;

                NotifyLogItem("#Write register: 0x" + STR, CommsLogLine_Type.LineComment);
                NotifyLogItem("REGister:WRIte 0x" + STR + " 0x" + STRV, CommsLogLine_Type.SettingQuery);

                // The reply must be one line starting with "ok".
                _Response = ExecuteDeviceCommand("reg:write 0x" + STR + " 0x" + STRV, out Response);
                
                if (_Response.Status == CommandResponse_Status.Success)
                {
                    if (Response != null && Response.Count == 1)
                    {
                        if (Response[0].Trim().ToLower().IndexOf("ok") == 0)
                        {
                            //Check for an ok response message
                            if (Response[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        _Response.Status = CommandResponse_Status.Invalid;
                        _Response.ErrorCode = -1;
                        _Response.Message = "Invalid response from device";
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }
        #endregion

        #endregion

        #region Model-View Helpers

        //GetSourceData
        //Returns a copy of the module sources
        public List<ModuleSource> Model_GetSourceData()
        {
            // Returns the model's own list, not a copy, so changes made by the caller alter the
            // module's state directly. It is null when no sources exist.
            return mSources;
        }

        //GetGlitchData
        //Returns a copy of the module glitch settings
        public ModuleGlitcher Model_GetGlitchData()
        {
            // Returns the live glitcher object, or null; edits through it change what the sync
            // methods send.
            return mGlitcher;
        }

        //GetSignalData
        //Returns a list of modul signals
        public List<ModuleSignal> Model_GetSignalData()
        {
            // The live signal list, or null.
            return mSignals;
        }

        //Model_GetSignalGroupData
        //Returns a list of signal grups
        public List<ModuleSignalGroup> Model_GetSignalGroupData()
        {
            // The live group list, or null.
            return mSignalGroups;
        }

        //ConnectionState Model_GetSignalConnectionState(string SignalName)
        //Returns the connection state of the given signal
        public ConnectionState Model_GetSignalConnectionState(string SignalName)
        {
            // A signal is connected when its source is ALWAYS_ON, or when the module is plugged
            // and the source is enabled. UNCONNECTED sources, unknown signals and unknown sources
            // give Disconnected. For example, an enabled TIMED source gives Disconnected while
            // mPlugState is false.
            ConnectionState _Return;
            ModuleSignal SIG = Model_GetSignal(SignalName);
            int SOURCE;

            if (SIG != null)
            {
                //Get the signal source
                SOURCE = SIG.SignalSource;

                //We assume that we get only valid sources from SIG
                ModuleSource SRC = Model_GetSource(SOURCE);

                if (SRC != null)
	            {
                    // The tests run in order, so ALWAYS_ON wins regardless of the plug state and
                    // the enable flag.
                    if (SRC.SourceType == ModuleSource_Type.UNCONNECTED)
                        _Return = ConnectionState.Disconnected;
                    else if (SRC.SourceType == ModuleSource_Type.ALWAYS_ON)
                        _Return = ConnectionState.Connected;
                    else if (mPlugState == true && SRC.SourceEnabled == true)
                        _Return = ConnectionState.Connected;
                    else
                        _Return = ConnectionState.Disconnected;
	            }
                else
                    _Return = ConnectionState.Disconnected;
            }
            else
                _Return = ConnectionState.Disconnected;

            return _Return;
        }

        //Model_GetSourceConnectionState(int Source)
        //returns the connection state of the given source
        public ConnectionState Model_GetSourceConnectionState(int Source)
        {
            // Applies the same rules as the signal version directly to a source number.
            ConnectionState _Return;

            ModuleSource SRC = Model_GetSource(Source);

            if (SRC != null)
            {
                if (SRC.SourceType == ModuleSource_Type.UNCONNECTED)
                    _Return = ConnectionState.Disconnected;
                else if (SRC.SourceType == ModuleSource_Type.ALWAYS_ON)
                    _Return = ConnectionState.Connected;
                else if (mPlugState == true && SRC.SourceEnabled == true)
                    _Return = ConnectionState.Connected;
                else
                    _Return = ConnectionState.Disconnected;
            }
            else
                _Return = ConnectionState.Disconnected;

            return _Return;
        }

        //ConnectionState Model_GetGroupConnectionState(string GroupName)
        //Returns the connection state of the given group
        public ConnectionState Model_GetGroupConnectionState(string GroupName)
        {
            // Partial doubles as "no state yet": the first member sets the state, and any later
            // member that differs makes the method return Partial. An empty group returns Partial,
            // and an unknown group Disconnected. For example, members Connected, Connected,
            // Disconnected give Partial.
            ConnectionState _Return = ConnectionState.Partial;

            ModuleSignalGroup GROUP = Model_GetSignalGroup(GroupName);

            if (GROUP != null)
            {
                foreach (string GP in GROUP.SignalNames)
                {
                    //Initial connection state
                    if (_Return == ConnectionState.Partial)
                    {
                        // Members missing from the signal list count as Disconnected.
                        _Return = Model_GetSignalConnectionState(GP);
                    }
                    else if (Model_GetSignalConnectionState(GP) != _Return)
                    {
                        // Returns at the first difference without checking the remaining members.
                        return ConnectionState.Partial;
                    }
                }
            }
            else
                _Return = ConnectionState.Disconnected;

            return _Return;
        }

        //Model_GetGroupGlitchEnableState(string GroupName)
        //Returns the glitch enable state of the given group
        public ConnectionState Model_GetGroupGlitchEnableState(string GroupName)
        {
            // Reuses ConnectionState, with Connected meaning glitching enabled. A member counts as
            // enabled only if it exists, supports glitching and has it on. An empty group returns
            // Partial, an unknown group Disconnected, and mixed members Partial.
            ConnectionState _Return = ConnectionState.Partial;
            ConnectionState TEMP;
            ModuleSignalGroup GROUP;
            ModuleSignal SIG;
            bool FIRST = true;

            GROUP = Model_GetSignalGroup(GroupName);

            if (GROUP != null)
            {
                foreach (string GP in GROUP.SignalNames)
                {
                    SIG = Model_GetSignal(GP);

                    // An unknown member or one without glitch support counts as disabled.
                    if ((SIG != null) && (SIG.GlitchAvail == true) && (SIG.GlitchEnabled))
                        TEMP = ConnectionState.Connected;
                    else
                        TEMP = ConnectionState.Disconnected;

                    //Initial connection state
                    if (FIRST == true)
                    {
                        _Return = TEMP;
                        FIRST = false;
                    }
                    
                    // On the first member this comparison is always equal, since _Return was just
                    // set from TEMP.
                    if(_Return != TEMP)
                    {
                        return ConnectionState.Partial;
                    }
                }
            }
            else
                _Return = ConnectionState.Disconnected;
            

            return _Return;
        }

        //Model_GetPrbsRatios
        //Returns a string list of valid prbs ratios
        public List<string> Model_GetPrbsRatios()
        {
            // Returns the glitcher's own list of allowed "1:n" ratios, or null when glitching is
            // absent.
            if (mGlitcher != null && mGlitcher.mSignalGlitchAvail == true)
            {
                return mGlitcher.mGlitchPrbsSettings;
            }

            return null;
        }

        //Model_GetTriggerInModes
        //Returns a string list of valid trigger in mode values
        public List<string> Model_GetTriggerInModes()
        {
            // A new list on each call, so callers may change it freely. It holds the same values
            // SetTriggerInMode accepts.
            List<string> Modes = new List<string> ();

            Modes.Add("POWER");
            Modes.Add("GLITCH");
            Modes.Add("OFF");

            return Modes;
        }

        //Model_GetTriggerOutModes
        //Returns a string list of valid trigger out mode values
        public List<string> Model_GetTriggerOutModes()
        {
            // A new list each time: the three fixed modes, followed by host-power channels only
            // when host-power triggering is present.
            List<string> Modes = new List<string>();

            Modes.Add("POWER");
            Modes.Add("GLITCH");
            Modes.Add("OFF");

            // Channels are appended in list order after the fixed modes.
            if (mHostPowerTriggering_Present == true)
            {
                foreach (string channel in mHostPowerTriggering_Channels)
                {
                    Modes.Add(channel);
                }
            }

            return Modes;
        }

        /// <summary>
        /// A new list with EXTERNAL first, then the channels only when host-power triggering is
        /// present, matching what SetTriggerInSource accepts.
        /// </summary>
        public List<string> Model_GetTriggerInSources()
        {
            List<string> Sources = new List<string>();

            Sources.Add("EXTERNAL");

            if (mHostPowerTriggering_Present == true)
            {
                foreach (string channel in mHostPowerTriggering_Channels)
                {
                    Sources.Add(channel);

                }
            }

            return Sources;
        }

        //Model_GetTriggerInGlitchModes
        //Returns a string list of valid trigger in glitch mode values
        public List<string> Model_GetTriggerInGlitchModes()
        {
            // A new list of the three values SetTriggerInGlitchMode accepts.
            List<string> Modes = new List<string>();

            Modes.Add("ONCE");
            Modes.Add("CYCLE");
            Modes.Add("PRBS");

            return Modes;
        }

        //Model_GetTriggerTypes
        //Returns a string list of valid trigger type values
        public List<string> Model_GetTriggerTypes()
        {
            // A new list of the two values SetTriggerInType accepts.
            List<string> Types = new List<string>();

            Types.Add("EDGE");
            Types.Add("LEVEL");

            return Types;
        }

        //Model_GetMeasurements
        //Returns a list of device measurements
        public List<ModuleMeasurement> Model_GetMeasurements()
        {
            // The live measurement list, or null.
            return mMeasurements;
        }

        #endregion

        #region Device Information

        //FUNCTION: CheckConnection()
        //Checks if the serial connecton still exists
        public bool CheckConnection()
        {
            // True only when a device is assigned, its connection type is not None and CheckComms
            // succeeds. Demo mode is not consulted, so a demo module without a device reports
            // false.
            if (mDevice != null)
            {
                if (mDevice.ConnectionType != Device_ConnectionType.None)
                {
                    if (mDevice.CheckComms() == true)
                        return true;
                }
            }

            return false;
        }

        //FUNCTION: GetTestState
        //Reads the instrument test state from the device
        public CommandResponse GetTestState(out List<string> TestState)
        {
            // Runs the self-test query *tst? and returns its reply lines. When there is more than
            // one line and the first is exactly FAIL after trimming, that line is removed so only
            // the detail lines remain; for example, ["FAIL", "X low"] becomes ["X low"]. Demo mode
            // returns a single "OK".
            CommandResponse _Response = new CommandResponse();

            TestState = null;

            try
            {
                _Response.Status = CommandResponse_Status.Success;
                _Response.ErrorCode = 0;
                _Response.Message = null;

                //No device available
                if (mDemoDevice == true)
                {
                    // Demo mode always reports a passing self-test.
                    TestState = new List<string>();
                    TestState.Add("OK");
                }
                else
                {
                    List<string> Response;

                    // The transport's result object becomes the response.
                    _Response = ExecuteDeviceCommand("*tst?", out Response);

                    _Response.Status = CommandResponse_Status.Success;

                    if (_Response.Status == CommandResponse_Status.Success || _Response.Status == CommandResponse_Status.Failed)
                    {
                        if (Response != null && Response.Count > 0)
                        {
                            _Response.Status = CommandResponse_Status.Success;
                            _Response.ErrorCode = 0;
                            _Response.Message = null;

                            if (Response != null && Response.Count > 0)
                            {
                                // A lone FAIL line is kept, so a failure with no details still
                                // comes back as ["FAIL"].
                                if (Response.Count > 1)
                                {
                                    if (Response[0].Trim() == "FAIL")
                                        Response.RemoveAt(0);
                                }

                                // The returned list is the same list object that
                                // ExecuteDeviceCommand produced.
                                TestState = Response;
                            }
                            else
                            {
                                _Response.Status = CommandResponse_Status.Invalid;
                                _Response.ErrorCode = -1;
                                _Response.Message = "No response from device";
                            }
                        }
                        else
                        {
                            _Response.Status = CommandResponse_Status.Invalid;
                            _Response.ErrorCode = -1;
                            _Response.Message = "No response from device";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                _Response = new CommandResponse();
                _Response.ErrorCode = -1;
                _Response.Message = Ex.Message;
                _Response.Status = CommandResponse_Status.Invalid;
            }

            return _Response;
        }

        #endregion

        #region Accessors

        //Device
        public AttachedDevice Device
        {
            // Returns the assigned device, which may be null before assignment or for demo use.
            get { return mDevice; }
            set
            {
                // The connection target is captured here at assignment time and returned later by
                // ConnectionMethod.
                mDevice = value;
                mDeviceConnection = mDevice.DeviceTarget;
            }
        }

        public DeviceIdentity IdentityInfo
        {
            // Reads through to the assigned device, so it throws when no device is assigned.
            get { return mDevice.IdentityInfo; }
        }

        //DemoMode
        public bool DemoMode
        {
            // Can be changed at any time. Each command reads it when called, so switching it
            // between calls changes where the next command goes.
            get { return mDemoDevice; }
            set { mDemoDevice = value; }
        }

        //ConfigHeader
        public ConfigHeaderInfo ConfigHeader
        {
            // Returns whatever has been placed in mConfigHeader, or null.
            get { return mConfigHeader; }
        }

        //ConnectionMethod - Returns the enumeraiton of connection type '
        // (not valid if DemoMode is true)
        public EnumeratedDeviceTarget ConnectionMethod
        {
            // Returns the target captured when Device was last assigned.
            get { return mDeviceConnection; }
        }

        //SourceUserBounceAvailable
        public bool SourceUserBounce_Present
        {
            // Governs bounce-mode commands and the mode line in SyncToDeviceCommands.
            get { return mSourceUserBounceAvail; }
        }

        public bool MultiResTiming_Present
        {
            // Read by the delay and bounce-length setters and by SyncToDevice to choose value
            // formats and defaults.
            get { return mMultiResTiming_Present; }
        }

        public bool Triggering_Present
        {
            // The same flag that gates every trigger command.
            get { return mTriggering_Present; }
        }

        public bool PowerInjection_Present
        {
            // The same flag that gates the power-injection commands.
            get { return mPowerInjection_Present; }
        }

        public bool SignalDrive_Present
        {
            // Module-level drive flag; the drive commands check each signal's own drive
            // availability instead.
            get { return mSignalDrive_Present; }
        }

        #endregion
    }
}
