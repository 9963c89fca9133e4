using System;
using System.Collections.Generic;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.Devices
{
    public enum Device_ConnectionType { None, Usb, Serial, Ethernet, ArrayController, FixtureHub, Telnet, TCP }

    public enum Usb_ConnectionType { None, DirectWinUsb, TerminalWinUsb, UsbBoot4550, UsbBoot87J50 }

    public enum Ethernet_ConnectionType { None, Rest, Tcp, Telnet }

    public enum Device_Mode { None, RunMode, BootloaderMode }

    public enum ScanStautus { Stopped, Starting, Running }

    /// <summary>
    ///     Where a module is attached: the ports and addresses it was found on
    /// </summary>
    public class ConnectionIdentity
    {
        public string IpAddress;
        public string MacAddress;
        public string SerialPort;
        public string UsbPort;
        public string ArrayPort;
        public ConnectionIdentity ControllerIdentity;
        public ConnectionIdentity FixtureHubIdentity;

        /// <summary>
        ///     Takes over the ports another discovery of the same module reported
        /// </summary>
        public void Merge(ConnectionIdentity Other)
        {
            // Other's non-null values always win, and fields it leaves null keep their current
            // value.
            if (Other == null || ReferenceEquals(Other, this)) return;
            IpAddress = Other.IpAddress ?? IpAddress;
            MacAddress = Other.MacAddress ?? MacAddress;
            SerialPort = Other.SerialPort ?? SerialPort;
            UsbPort = Other.UsbPort ?? UsbPort;
            ArrayPort = Other.ArrayPort ?? ArrayPort;
            ControllerIdentity = Other.ControllerIdentity ?? ControllerIdentity;
            FixtureHubIdentity = Other.FixtureHubIdentity ?? FixtureHubIdentity;
        }

        private static bool Same(string A, string B)
        {
            // A null never matches, not even another null, so two identities with no ports set are
            // unequal unless they are the same object.
            return A != null && A == B;
        }

        /// <summary>
        ///     The same connection: one port or address in common (a controller port on the same controller)
        /// </summary>
        public static bool operator ==(ConnectionIdentity A, ConnectionIdentity B)
        {
            if (ReferenceEquals(A, B)) return true;
            // Casting to object avoids re-entering this operator. A null side never equals a
            // non-null one.
            if ((object)A == null || (object)B == null) return false;
            // An array port decides on its own: it must match, and the controllers must be equal,
            // compared recursively with this operator.
            if (A.ArrayPort != null || B.ArrayPort != null)
                return Same(A.ArrayPort, B.ArrayPort) && A.ControllerIdentity == B.ControllerIdentity;
            // Under a fixture hub only the hub identities are compared, never the module's own
            // ports.
            if (A.FixtureHubIdentity != null || B.FixtureHubIdentity != null)
                return A.FixtureHubIdentity == B.FixtureHubIdentity;
            return Same(A.UsbPort, B.UsbPort) || Same(A.SerialPort, B.SerialPort) || Same(A.IpAddress, B.IpAddress);
        }

        public static bool operator !=(ConnectionIdentity A, ConnectionIdentity B)
        {
            return !(A == B);
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionIdentity && this == (ConnectionIdentity)obj;
        }

        public override int GetHashCode()
        {
            // A match on any one port or address makes two identities equal, so equality is not
            // transitive and no field can feed the hash. A constant keeps equal identities in the
            // same bucket.
            return 0;
        }
    }

    /// <summary>
    ///     A device and the connections it gained or lost
    /// </summary>
    public class ConnectionsChangedEventArgs : EventArgs
    {
        public AttachedDevice DeviceAffected { get; }
        public int ScanId { get; }
        public List<EnumeratedDeviceTarget> ConnectionsAdded { get; } = new List<EnumeratedDeviceTarget>();
        public List<EnumeratedDeviceTarget> ConnectionsLost { get; } = new List<EnumeratedDeviceTarget>();

        public ConnectionsChangedEventArgs(AttachedDevice Device, int ScanId)
        {
            DeviceAffected = Device;
            this.ScanId = ScanId;
        }

        public void ConnectionAdded(EnumeratedDeviceTarget Target)
        {
            ConnectionsAdded.Add(Target);
        }

        public void ConnectionLost(EnumeratedDeviceTarget Target)
        {
            ConnectionsLost.Add(Target);
        }
    }

    /// <summary>
    ///     Parameters for a device locator
    /// </summary>
    public class LocateParameters
    {
        public OpenParameters openParameters = new OpenParameters();
    }

    /// <summary>
    ///     A multi-module enclosure: the parent row of the modules that report its serial number
    /// </summary>
    public class AttachedEnclosure : AttachedDevice
    {
        public AttachedEnclosure(AttachedDevice FirstChild)
        {
            mIsEnclosure = true;
            // The enclosure row takes the child's enclosure serial number, not the child's own.
            IdentityInfo = new DeviceIdentity(FirstChild.IdentityInfo.EnclosureSerialNumber)
            {
                Family = FirstChild.IdentityInfo.Family,
                Name = "Enclosure",
                HasBeenIdentified = true
            };
        }
    }

    /// <summary>
    ///     A module that can be opened without hardware, made from a module config
    /// </summary>
    public class AttachedDemoDevice : AttachedDevice
    {
        public AttachedDemoDevice(DeviceIdentity Identity)
        {
            IdentityInfo = Identity;
        }
    }
}
