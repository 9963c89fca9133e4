using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    ///     Identity of a module, filled from its UDP, *IDN? or USB identification
    /// </summary>
    public class DeviceIdentity
    {
        /// <summary>
        /// Equals and GetHashCode use only this field. IDNSerialNumber keeps the *IDN? Serial#
        /// value separately.
        /// </summary>
        public string SerialNumber;
        public string IDNSerialNumber;
        public string PartNumber;
        public string Family;
        public string Name;
        public string Alias;
        public string NetBios;
        public string FirmwareNumber;
        public decimal FirmwareVer;
        public string BootloaderNumber;
        public decimal BootloaderVer;
        public string ImageFirmwareNumber;
        /// <summary>
        /// -1 means no image firmware version was reported. Merge takes over the version only
        /// together with ImageFirmwareNumber.
        /// </summary>
        public decimal ImageFirmwareVer = decimal.MinusOne;
        public List<FpgaIdentity> FpgaNumbers = new List<FpgaIdentity>();
        public string EnclosureSerialNumber;
        public string EnclosurePosition;
        public bool HasBeenIdentified;
        public bool BootLoaderWasRequested;
        public string FixtureName;
        public string FixturePart;
        public string FixtureVersion;
        public FpgaIdentity FixtureFpga;

        public DeviceIdentity()
        {
        }

        public DeviceIdentity(string SerialNumber)
        {
            this.SerialNumber = SerialNumber;
        }

        /// <summary>
        ///     Copy of another identity
        /// </summary>
        public DeviceIdentity(DeviceIdentity Other)
        {
            // Merging onto a blank identity copies every non-null field. The lines after cover
            // what Merge copies only on a condition.
            Merge(Other);
            // The list is new, so clearing or adding here leaves Other's list unchanged. Its
            // FpgaIdentity entries are the same objects.
            FpgaNumbers = new List<FpgaIdentity>(Other.FpgaNumbers);
            HasBeenIdentified = Other.HasBeenIdentified;
        }

        /// <summary>
        ///     Serial number the module is known by, NO_SERIAL when it reported none
        /// </summary>
        public string PrimarySerialNumber => String.IsNullOrEmpty(SerialNumber) ? "NO_SERIAL" : SerialNumber;

        /// <summary>
        ///     Product the part number belongs to (the part number without its variant), e.g. QTL1999 for QTL1999-02
        /// </summary>
        public string ProductNumber
        {
            get
            {
                if (PartNumber == null) return null;
                // Only a dash after the first character splits. "QTL1999-02" gives "QTL1999",
                // while a part number without a dash comes back whole.
                int Index = PartNumber.IndexOf('-');
                return Index > 0 ? PartNumber.Substring(0, Index) : PartNumber;
            }
        }

        /// <summary>
        /// An empty enclosure serial counts as no enclosure, the same as null.
        /// </summary>
        public bool PartOfMultiDeviceEnclosure => !String.IsNullOrEmpty(EnclosureSerialNumber);

        public bool CompleteIdentity => PartNumber != null && SerialNumber != null && FirmwareNumber != null;

        /// <summary>
        ///     Works out the part number when the identification did not report it: the serial number is the part number with a unit number appended
        /// </summary>
        public bool CalculatePartNumber()
        {
            // An already known part number is never replaced, so a reported Part# wins over one
            // derived from the serial.
            if (String.IsNullOrEmpty(PartNumber))
            {
                string Serial = SerialNumber ?? IDNSerialNumber;
                int Index = Serial == null ? -1 : Serial.LastIndexOf('-');
                // The last dash separates the unit number: "QTL1999-02-0042" gives "QTL1999-02",
                // and "1999-02-0042" also gives "QTL1999-02" because a serial not starting with
                // 'Q' gets the QTL prefix. When there is no usable dash, an unknown firmware
                // number leaves PartNumber null and the method returns false.
                if (Index > 0)
                    PartNumber = (Serial[0] == 'Q' ? "" : "QTL") + Serial.Substring(0, Index);
                else if (FirmwareNumber != null)
                    PartNumber = LegacyIdentity.IdentifyFromDeviceFwNumber(FirmwareNumber)?.PartNumber;
            }
            return !String.IsNullOrEmpty(PartNumber);
        }

        /// <summary>
        ///     Splits an enclosure field "serial,position" into the enclosure serial number and the module position
        /// </summary>
        public void CalculateEnclosureSerialNumberAndPosition(string EnclosureField)
        {
            // A null field throws. "ENC42,3" gives serial "ENC42" and position "3", and a field
            // without a comma gives an empty position. Parts after a second comma are ignored.
            string[] Parts = EnclosureField.Split(',');
            EnclosureSerialNumber = Parts[0].Trim();
            EnclosurePosition = Parts.Length > 1 ? Parts[1].Trim() : "";
        }

        public void SetFixtureInfo(string Part, string Version, string Name, FpgaIdentity Fpga)
        {
            FixturePart = Part;
            FixtureVersion = Version;
            FixtureName = Name;
            FixtureFpga = Fpga;
        }

        /// <summary>
        ///     Takes over what a newer identification of the same module reported
        /// </summary>
        public void Merge(DeviceIdentity Newer)
        {
            if (Newer == null || ReferenceEquals(Newer, this)) return;
            // A null field in Newer keeps the current value, so a partial identification never
            // erases what an earlier one found.
            SerialNumber = Newer.SerialNumber ?? SerialNumber;
            IDNSerialNumber = Newer.IDNSerialNumber ?? IDNSerialNumber;
            PartNumber = Newer.PartNumber ?? PartNumber;
            Family = Newer.Family ?? Family;
            Name = Newer.Name ?? Name;
            Alias = Newer.Alias ?? Alias;
            NetBios = Newer.NetBios ?? NetBios;
            // Number and version move as a pair. A version reported without its number is ignored,
            // so the stored version always belongs to the stored number.
            if (Newer.FirmwareNumber != null)
            {
                FirmwareNumber = Newer.FirmwareNumber;
                FirmwareVer = Newer.FirmwareVer;
            }
            if (Newer.BootloaderNumber != null)
            {
                BootloaderNumber = Newer.BootloaderNumber;
                BootloaderVer = Newer.BootloaderVer;
            }
            if (Newer.ImageFirmwareNumber != null)
            {
                ImageFirmwareNumber = Newer.ImageFirmwareNumber;
                ImageFirmwareVer = Newer.ImageFirmwareVer;
            }
            // An empty FPGA list in Newer means none were reported, not that they are gone.
            // Otherwise the list is copied so the two identities do not share it.
            if (Newer.FpgaNumbers.Count > 0)
                FpgaNumbers = new List<FpgaIdentity>(Newer.FpgaNumbers);
            EnclosureSerialNumber = Newer.EnclosureSerialNumber ?? EnclosureSerialNumber;
            EnclosurePosition = Newer.EnclosurePosition ?? EnclosurePosition;
            FixtureName = Newer.FixtureName ?? FixtureName;
            FixturePart = Newer.FixturePart ?? FixturePart;
            FixtureVersion = Newer.FixtureVersion ?? FixtureVersion;
            FixtureFpga = Newer.FixtureFpga ?? FixtureFpga;
            // Once identified, always identified: a newer unidentified copy cannot clear the flag.
            HasBeenIdentified |= Newer.HasBeenIdentified;
        }

        /// <summary>
        ///     The same module: both report the same serial number
        /// </summary>
        public override bool Equals(object obj)
        {
            DeviceIdentity Other = obj as DeviceIdentity;
            if (Other == null) return false;
            if (ReferenceEquals(this, Other)) return true;
            // Two identities without a serial number are equal only when they are the same object,
            // so unidentified devices are never matched by identity.
            return !String.IsNullOrEmpty(SerialNumber) && SerialNumber == Other.SerialNumber;
        }

        public override int GetHashCode()
        {
            // This agrees with Equals, because equal identities share the same serial string and
            // so the same hash.
            return SerialNumber == null ? 0 : SerialNumber.GetHashCode();
        }
    }

    /// <summary>
    ///     One FPGA of a module
    /// </summary>
    public class FpgaIdentity
    {
        public string FpgaNumber;
        public FpgaVersionNumber FpgaVersion;
    }

    /// <summary>
    ///     FPGA version "major.minor"
    /// </summary>
    public class FpgaVersionNumber
    {
        private readonly int mMajor;
        private readonly int mMinor;

        /// <summary>
        ///     Parses "major.minor"; throws on any other text
        /// </summary>
        public FpgaVersionNumber(string Version)
        {
            // Surrounding whitespace is dropped. "1.05" parses as 1 and 5 and prints back as
            // "1.5".
            string[] Parts = Version.Trim().Split('.');
            if (Parts.Length != 2)
                throw new FormatException("FPGA version is not major.minor: " + Version);
            // A non-numeric part throws FormatException. The callers in LocateDevices catch it and
            // use "0.0" instead.
            mMajor = Int32.Parse(Parts[0], CultureInfo.InvariantCulture);
            mMinor = Int32.Parse(Parts[1], CultureInfo.InvariantCulture);
        }

        public bool LessThan(FpgaVersionNumber Other)
        {
            // The parts are compared as numbers: 1.2 is less than 1.10 because 2 < 10, unlike a
            // text comparison.
            return mMajor < Other.mMajor || (mMajor == Other.mMajor && mMinor < Other.mMinor);
        }

        public bool LessOrEqual(FpgaVersionNumber Other)
        {
            // a <= b is the same as not (b < a).
            return !Other.LessThan(this);
        }

        public override string ToString()
        {
            return mMajor + "." + mMinor;
        }
    }

    /// <summary>
    ///     Product details of a module that reports only a part or firmware number
    /// </summary>
    public class LegacyDeviceIdentity
    {
        public string PartNumber;
        public string FirmwareNumber;
        public string Family;
        public string DeviceName;
    }

    /// <summary>
    ///     Table of legacy products, looked up by part or firmware number; unknown numbers give null
    /// </summary>
    public static class LegacyIdentity
    {
        /// <summary>
        /// List.Find returns the first entry with an equal number, or null when none matches.
        /// </summary>
        public static readonly List<LegacyDeviceIdentity> KnownDevices = new List<LegacyDeviceIdentity>();

        public static LegacyDeviceIdentity IdentifyFromDevicePartNumber(string PartNumber)
        {
            return KnownDevices.Find(D => D.PartNumber == PartNumber);
        }

        public static LegacyDeviceIdentity IdentifyFromDeviceFwNumber(string FirmwareNumber)
        {
            return KnownDevices.Find(D => D.FirmwareNumber == FirmwareNumber);
        }
    }
}
