/*
 * Pairs a signal group's name with the names of its member signals; internal code sets both and
 * callers read them through getters.
 */
using System;
using System.Collections.Generic;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Details of a single signal group
    /// </summary>
    public class ModuleSignalGroup {

        internal String mGroupName;
        internal List<String> mSignalNames;

        internal ModuleSignalGroup() {
            mGroupName = null;
            // The name list starts null, not empty, so readers of SignalNames must check for null.
            mSignalNames = null;
        }

        public String GroupName { get { return mGroupName; } }

        public List<String> SignalNames { get { return mSignalNames; } }

    }
}
