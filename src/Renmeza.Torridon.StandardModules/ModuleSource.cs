/*
 * Describes one source of a module: its number, type, initial delay, bounce settings and enable
 * state, with each adjustable value paired with a ModuleRangeParam of allowed values. The
 * constructor sets defaults, internal code fills the rest, and callers read through getters; only
 * the name has a public setter. ToString returns the name, so a source shows by name in lists and
 * text.
 */
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Helpers;
using System;

namespace Renmeza.Torridon.StandardModules {
    public class ModuleSource {

        /// <summary>
        /// Returns null until a name is set, since the constructor leaves mSourceName null.
        /// </summary>
        public override string ToString() {
            return mSourceName;
        }
        //Number for this source
        internal Int32 mSourceNumber;

        //Type for this source
        internal ModuleSource_Type mSourceType;

        //Variable for the initial delay of the source
        internal TimeValue mInitialDelay;
        internal TimeValue mDefaultInitialDelay;
        /// <summary>
        /// Limit objects start null, so readers must check before calling GetClosestValue or other
        /// range methods on them.
        /// </summary>
        internal ModuleRangeParam mInitialDelayLimits;

        //Variable for the bounce control of the source
        internal bool mBounceAvail;
        internal TimeValue mBounceLength;
        internal ModuleRangeParam mBounceLengthLimits;
        internal TimeValue mBouncePeriod;
        internal ModuleRangeParam mBouncePeriodLimits;
        internal int mBounceDutyCycle;
        /// <summary>
        /// One flag per pattern step; the constructor sizes it to DEFAULT_CUSTOM_PATTERN_LEN with
        /// every entry false.
        /// </summary>
        internal Boolean[] mBouncePattern;
        internal ModuleRangeParam mBounceDutyCycleLimits;

        internal String mSourceName;

        internal Device_SourceBounceMode mBounceMode;

        /// <summary>
        /// Static and shared by all instances and read only by the constructor, so a change alters
        /// the pattern length of sources created afterwards.
        /// </summary>
        private static int DEFAULT_CUSTOM_PATTERN_LEN = 112;

        internal ModuleSource() {

            mSourceNumber = 0;
            mSourceType = ModuleSource_Type.ALWAYS_OFF;

            // Initial delays use TimeUnit.None while bounce times use TimeUnit.mS, all with value
            // 0.
            mInitialDelay = new TimeValue(0, TimeUnit.None);
            mInitialDelayLimits = null;

            mDefaultInitialDelay = new TimeValue(0, TimeUnit.None);

            mBounceAvail = false;
            mBounceLength = new TimeValue(0, TimeUnit.mS);
            mBounceLengthLimits = null;
            mBouncePeriod = new TimeValue(0, TimeUnit.mS);
            mBouncePeriodLimits = null;
            mBounceDutyCycle = 0;
            mBounceDutyCycleLimits = null;
            mBounceMode = Device_SourceBounceMode.Simple;

            mSourceName = null;
            mSourceEnableAvail = false;
            // A new source counts as enabled even though SourceEnableAvail is false.
            mSourceEnabled = true;

            mBouncePattern = new Boolean[DEFAULT_CUSTOM_PATTERN_LEN];
        }

        public Int32 SourceNumber { get { return mSourceNumber; } }
        public ModuleSource_Type SourceType { get { return mSourceType; } }

        public TimeValue InitialDelay { get { return mInitialDelay; } }
        public TimeValue DefaultInitialDelay { get { return mDefaultInitialDelay; } }
        public ModuleRangeParam InitialDelayLimits { get { return mInitialDelayLimits; } }

        public Boolean BounceAvail { get { return mBounceAvail; } }
        public TimeValue BounceLength { get { return mBounceLength; } }
        public ModuleRangeParam BounceLengthLimits { get { return mBounceLengthLimits; } }
        public TimeValue BouncePeriod { get { return mBouncePeriod; } }
        public ModuleRangeParam BouncePeriodLimits { get { return mBouncePeriodLimits; } }
        public Int32 BounceDutyCycle { get { return mBounceDutyCycle; } }
        public ModuleRangeParam BounceDutyCycleLimits { get { return mBounceDutyCycleLimits; } }

        public String SourceName { get { return mSourceName; } set { mSourceName = value; } }

        public Boolean SourceEnableAvail { get { return mSourceEnableAvail; } }
        public Boolean SourceEnabled { get { return mSourceEnabled; } }

        /// <summary>
        /// Returns the array itself, so writes through it change this source's pattern.
        /// </summary>
        public Boolean[] BouncePattern { get { return mBouncePattern; } }
        public Device_SourceBounceMode BounceMode { get { return mBounceMode; } }
        internal bool mSourceEnableAvail;
        internal bool mSourceEnabled;
    }
}
