using System;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Details of a single signal
    /// </summary>
    public class ModuleSignal {

        /// <summary>
        /// Type of drive/source for the signal
        /// </summary>
        public enum SignalDriveMode { None, High, Low }
        internal String mSignalName;
        internal Boolean mGlitchEnabled;
        internal Boolean mGlitchAvail;
        internal Boolean mDriveAvail;
        internal Boolean mMonitorAvail;
        internal Int32 mRegisterOffset;
        internal SignalDriveMode mDriveOpenSetting;
        internal SignalDriveMode mDriveClosedSetting;

        internal Int32 mSignalSource;
        internal Int32 mDefaultSource;


        /// <summary>
        /// Fields not set here keep their language defaults. The Avail flags are false, register
        /// offset and default source are 0, and both drive settings are None, the first enum
        /// member. Glitch enabled/available and signal source are also set explicitly to the same
        /// default values.
        /// </summary>
        internal ModuleSignal() {
            mSignalName = null;
            mGlitchEnabled = false;
            mGlitchAvail = false;
            mSignalSource = 0;
        }

        /// <summary>
        /// The name of the signal
        /// </summary>
        public String SignalName { get { return mSignalName; } }

        /// <summary>
        /// If the signal glitch is enabled or not
        /// </summary>
        public Boolean GlitchEnabled { get { return mGlitchEnabled; } }

        /// <summary>
        /// If signal glitch is available
        /// </summary>
        public Boolean GlitchAvail { get { return mGlitchAvail; } }

        /// <summary>
        /// If signal drive is available
        /// </summary>
        public Boolean DriveAvail { get { return mDriveAvail; } }

        /// <summary>
        /// If signal monitoring is available
        /// </summary>
        public Boolean MonitorAvail { get { return mMonitorAvail; } }

        /// <summary>
        /// Drive setting for open condition
        /// </summary>
        public SignalDriveMode DriveOpen { get { return mDriveOpenSetting; } }

        /// <summary>
        /// Drive setting for close condition
        /// </summary>
        public SignalDriveMode DriveClosed { get { return mDriveClosedSetting; } }
        public Int32 RegisterOffset { get { return mRegisterOffset; } }

        public Int32 SignalSource { get { return mSignalSource; } }

        public Int32 DefaultSignalSource { get { return mDefaultSource; } }
    }
}
