/*
 * Describes one port of a mux module: name, host or device type, drawing point, colour, source
 * port and three adjustable signal settings. Pre-emphasis, equalisation and amplitude each have a
 * current value, a ModuleRangeParam of allowed values and a presence flag; internal code fills
 * them and callers read through getters.
 */
using System;
using System.Drawing;
using Renmeza.Torridon.Helpers;

namespace Renmeza.Torridon.StandardModules {
    public class MuxModulePort {
        public enum MuxModulePortType { UNKNOWN, HOST, DEVICE };

        internal String mPortName;
        internal MuxModulePortType mPortType;

        internal int mXDrawPoint;
        internal int mYDrawPoint;

        internal ModuleRangeParam mPreEmphasisLimits;
        internal Int32 mPreEmphasis;
        internal ModuleRangeParam mEqualisationLimits;
        internal Int32 mEqualisation;
        internal ModuleRangeParam mAmplitudeLimits;
        internal Int32 mAmplitude;
        /// <summary>
        /// The presence flags have no public getter and, since the constructor does not set them,
        /// start false by language default.
        /// </summary>
        internal Boolean mEqualisation_Present;
        internal Boolean mAmplitude_Present;
        internal Boolean mPreEmphasis_Present;

        internal string mSourcePort;
        internal Color mPortColor;

        internal MuxModulePort() {
            this.mPortName = null;
            this.mPortType = MuxModulePortType.UNKNOWN;
            this.mXDrawPoint = 0;
            this.mYDrawPoint = 0;

            // Limits stay null until filled, so callers need a null check before using them to
            // snap a value.
            this.mPreEmphasisLimits = null;
            this.mPreEmphasis = 0;
            this.mEqualisationLimits = null;
            this.mEqualisation = 0;
            this.mAmplitudeLimits = null;
            this.mAmplitude = 0;

            // The source port is held as a string and starts as "0", not null.
            this.mSourcePort = "0";
            this.mPortColor = Color.Black;
        }

        public String PortName { get { return mPortName; } }
        public MuxModulePortType PortType { get { return mPortType; } }

        public int XDrawPoint { get { return mXDrawPoint; } }
        public int YDrawPoint { get { return mYDrawPoint; } }

        public ModuleRangeParam PreEmphasisLimits { get { return mPreEmphasisLimits; } }
        public ModuleRangeParam EqualisationLimits { get { return mEqualisationLimits; } }
        public ModuleRangeParam AmplitudeLimits { get { return mAmplitudeLimits; } }
        public Int32 PreEmphasis { get { return mPreEmphasis; } }
        public Int32 Amplitude { get { return mAmplitude; } }
        public Int32 Equalisation { get { return mEqualisation; } }


        public String SourcePort { get { return mSourcePort; } }
        public Color PortColor { get { return mPortColor; } }
    }
}
