/*
 * Describes one port of a power module: a DC voltage with its limits, an optional output pattern
 * of timed voltage points, recording and trigger settings, and output options. Internal code fills
 * the fields and ModuleRangeParam limits; callers read them through getters. OutputPattern, the
 * one public setter, writes into the pattern list that PatternPoints and the public field also
 * expose, so all three share one list once it exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Renmeza.Torridon.StandardModules {
    public class PowerModulePort {
        public enum PowerModulePortType { UNKNOWN, VARIABLE };

        internal String mPortName;
        internal PowerModulePortType mPortType;
        internal Int32 mNominalVoltage;

        internal ModuleRangeParam mVoltageLimits;
        internal Int32 mDcVoltage;
        internal Boolean mPattern_Present;
        internal Int32 mMaxPatternPoints;
        internal ModuleRangeParam mPatternTimeLimits;

        internal Color mPortColor;

        /// <summary>
        /// Public as well as reachable through OutputPattern and PatternPoints; all three give the
        /// same list object.
        /// </summary>
        public List<PowerModulePatternPoint> mPatternPoints;

        internal bool mPatternEnable;
        internal bool mRecordCurrentEnable;
        internal bool mRecordVoltageEnable;
        internal ModuleRangeParam mPatternRepeatLimits;
        internal int mPatternRepeatCount;

        internal long mCurrentTriggerThreshold;
        internal long mPowerTriggerThreshold;

        /// <summary>
        /// Not set by the constructor, so it stays null until internal code assigns limits.
        /// </summary>
        internal ModuleRangeParam mCurrentMeasureLimits;

        internal int mOutputVoltageLimit;
        internal bool mOutputCapacitanceEnable;
        internal bool mOutputPulldownEnable;

        internal bool mIsAlternate;

        /// <summary>
        /// One pattern step holding a time, a voltage and an Interpolate flag; the parameterless
        /// form gives 0, 0, false.
        /// </summary>
        public class PowerModulePatternPoint {
            public int Time;
            public int Voltage;
            public Boolean Interpolate;

            public PowerModulePatternPoint() {
                this.Time = 0;
                this.Voltage = 0;
                this.Interpolate = false;
            }
            public PowerModulePatternPoint(int Time, int Voltage, Boolean Interp) {
                this.Time = Time;
                this.Voltage = Voltage;
                this.Interpolate = Interp;
            }
        }

        /// <summary>
        /// Every option starts off except output capacitance, which starts enabled; voltages,
        /// counts and thresholds start at zero.
        /// </summary>
        internal PowerModulePort() {
            this.mPortName = null;
            this.mPortType = PowerModulePortType.UNKNOWN;
            this.mNominalVoltage = 0;
            this.mVoltageLimits = null;

            this.mDcVoltage = 0;
            this.mPattern_Present = false;
            this.mMaxPatternPoints = 0;
            this.mPatternTimeLimits = null;
            this.mPortColor = Color.Black;
            // Null rather than empty, so OutputPattern and PatternPoints return null until a list
            // is set.
            this.mPatternPoints = null;

            this.mPatternEnable = false;
            this.mRecordCurrentEnable = false;
            this.mRecordVoltageEnable = false;
            this.mPatternRepeatLimits = null;
            this.mPatternRepeatCount = 0;

            this.mCurrentTriggerThreshold = 0;
            this.mPowerTriggerThreshold = 0;

            this.mOutputVoltageLimit = 0;
            this.mOutputPulldownEnable = false;
            this.mOutputCapacitanceEnable = true;
            this.mIsAlternate = false;
        }

        public String PortName { get { return mPortName; } }
        public PowerModulePortType PortType { get { return mPortType; } }

        public ModuleRangeParam VoltageLimits { get { return mVoltageLimits; } }

        public int UserOutputVoltageLimit { get { return mOutputVoltageLimit; }  }

        public ModuleRangeParam PatternRepeatLimits { get { return mPatternRepeatLimits; } }

        public ModuleRangeParam CurrentMeasureLimits { get { return mCurrentMeasureLimits; } }

        public Int32 PatternRepeatCount { get { return mPatternRepeatCount; } }

        public Int32 DcVoltage { get { return mDcVoltage; } }
        public Int32 NominalVoltage { get { return mNominalVoltage; } }

        public Boolean PatternEnable { get { return mPatternEnable; } }

        public Color PortColor { get { return mPortColor; } }

        public List<PowerModulePatternPoint> OutputPattern {
            // A null value throws ArgumentNullException from the List copy constructor before
            // anything is changed.
            set {
                value = new List<PowerModulePatternPoint>(value); //Our own copy: the list given may be ours, or stay the caller's
                // On the first set the copy itself becomes the stored list.
                if (mPatternPoints == null) {
                    mPatternPoints = value;
                    return;
                }
                // Later sets clear and refill the existing list, so a reference taken earlier from
                // PatternPoints sees the new points instead of a stale list.
                mPatternPoints.Clear();
                // Only the list is copied; each point object is the same instance the caller
                // holds, so later edits to a point show here.
                foreach (PowerModulePatternPoint P in value) {
                    mPatternPoints.Add(P);
                }
            }

            get {
                return mPatternPoints;
            }
        }
        public bool RecordCurrentEnable { get { return this.mRecordCurrentEnable; } }
        public bool RecordVoltageEnable { get { return this.mRecordVoltageEnable; } }

        public bool OutputCapacitanceEnable { get { return this.mOutputCapacitanceEnable; } }
        public bool OutputPulldownEnable { get { return this.mOutputPulldownEnable; } }
        public List<PowerModulePort.PowerModulePatternPoint> PatternPoints { get { return mPatternPoints; } }
    }
}
