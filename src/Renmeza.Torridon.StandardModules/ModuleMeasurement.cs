/*
 * Holds one measurement's name, type, unit and nominal value; internal code fills the fields and
 * outside callers only read them through getters.
 */
using System;
using Renmeza.Torridon.Helpers;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Details of a single measurement - voltage or current
    /// </summary>
    public class ModuleMeasurement {

        internal String mName;
        internal String mType;
        internal String mUnit;
        internal Int32 mNominalValue;

        internal ModuleMeasurement() {
            mName = null;
            mType = null;
            // A new measurement reports "mV" and a nominal value of -1 until internal code sets
            // real values.
            mUnit = "mV";
            mNominalValue = -1;
        }

        public String Name { get { return mName; } }
        public String Type { get { return mType; } }

        public String Unit { get { return mUnit; } }

        public Int32 NominalValue { get { return mNominalValue; } }

    }
}
