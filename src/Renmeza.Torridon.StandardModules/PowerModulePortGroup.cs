/*
 * Names one group of power ports and lists its port names; internal code assigns both and callers
 * read them.
 */
using System;
using System.Collections.Generic;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Details of a single port group
    /// </summary>
    public class PowerModulePortGroup {

        internal String mGroupName;
        internal List<String> mPortNames;

        internal PowerModulePortGroup() {
            this.mGroupName = null;
            // PortNames stays null rather than empty until a list is assigned, so enumerate it
            // only after a null check.
            this.mPortNames = null;
        }

        public String GroupName { get { return mGroupName; } }

        public List<String> PortNames { get { return mPortNames; } }

    }
}
