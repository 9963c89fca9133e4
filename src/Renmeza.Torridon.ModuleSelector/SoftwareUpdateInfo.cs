using System;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    ///     The newest TestMonkey version the update server offers
    /// </summary>
    public class SoftwareUpdateInfo
    {
        /// <summary>null when no valid version was read</summary>
        public Version BuildVersion { get; set; }

        /// <summary>null when the check worked</summary>
        public string Error { get; set; }
    }
}
