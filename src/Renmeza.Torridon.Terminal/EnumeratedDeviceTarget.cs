using System.ComponentModel;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    ///     One way (connection) to reach a module
    /// </summary>
    public class EnumeratedDeviceTarget
    {
        /// <summary>
        /// None is the first member, so a new target's DeviceComms is None until set. Each
        /// Description gives the member its readable name, such as "Array Controller".
        /// </summary>
        public enum CommsType
        {
            [Description("None")] None,
            [Description("USB")] Usb,
            [Description("Serial")] Serial,
            [Description("REST")] Rest,
            [Description("TCP")] Tcp,
            [Description("Telnet")] Telnet,
            [Description("Array Controller")] ArrayController,
            [Description("Fixture Hub")] FixtureHub
        }

        public CommsType DeviceComms { get; set; }

        /// <summary>What is opened: USB device path, COM port, or IP address / host name</summary>
        public string DevicePath { get; set; }

        public string UsbPath { get; set; }
        public string SerialPort { get; set; }
        public string EthernetPath { get; set; }
        public string TcpPort { get; set; }
        public string TelnetPort { get; set; }

        /// <summary>Port address of a module behind an array controller, e.g. "3.1"</summary>
        public string Address { get; set; }

        /// <summary>Number of the scan that last saw this connection</summary>
        public int LastScanDetected { get; set; }

        public OpenParameters openParameters { get; set; }
    }
}
