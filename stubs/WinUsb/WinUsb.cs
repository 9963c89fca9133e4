// STAND-IN for the Windows WinUSB driver access (Renmeza.Torridon.WinUsb and its CommonIO base). This machine has
// no WinUSB devices and no Windows driver: the enumeration finds nothing and no device opens, so every USB job of the
// program ends at "no USB module found". Only the members the program calls are here.
using System.Collections.Generic;

namespace Renmeza.Torridon.CommonIONameSpace
{
    public abstract class CommonIOAbstract
    {
        /// <summary>Locks the USB interface into normal binary mode; no device here</summary>
        public bool TorridonBin_LockUsbMode()
        {
            return false;
        }
    }
}

namespace Renmeza.Torridon.WinUsb
{
    /// <summary>
    ///     Finds WinUSB devices: none here
    /// </summary>
    public static class WinUsbInterface
    {
        public static Dictionary<string, string> FindAttachedDevicesAndPaths(ref List<string> LockedPaths)
        {
            return new Dictionary<string, string>();
        }

        public static string FindAttachedDevicesInformation(string DevicePath, uint Timeout)
        {
            return null;
        }
    }

    /// <summary>
    ///     An opened WinUSB device: no device ever opens here
    /// </summary>
    public class WinUsbDevice
    {
        public delegate void ProgressCallBack(int Bytes);

        private class CommonIO : CommonIONameSpace.CommonIOAbstract
        {
        }

        public WinUsbDevice(string DevicePath)
        {
            this.DevicePath = DevicePath;
        }

        public string DevicePath { get; }
        public int VendorId => 0;
        public int ProductId => 0;
        public int MaxOutPacketSize => 64;
        public int MaxInPacketSize => 64;
        public uint ReadTimeout { get; set; }
        public object commonIO { get; } = new CommonIO();

        public bool Open()
        {
            return false;
        }

        public void Close()
        {
        }

        public bool SendCommand(byte[] OutBuffer, ref byte[] InBuffer)
        {
            return false;
        }

        public bool WritePipe(byte[] Data)
        {
            return false;
        }

        public int ReadPipe(byte[] Buffer, int TimeoutMs)
        {
            return 0;
        }

        public bool TorridonBin_Identify(out string Identity)
        {
            Identity = null;
            return false;
        }

        public bool TorridonBin_HasTerminal()
        {
            return false;
        }

        public bool TorridonBin_LockUsbMode_Stream()
        {
            return false;
        }

        public void TorridonBin_UnlockUsbMode()
        {
        }

        public void TorridonBin_4550LockInBoot()
        {
        }
    }
}
