using System;
using System.Collections.Generic;
using Renmeza.Torridon.Devices;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Config header info item 
    /// </summary>
    public class ConfigHeaderInfo : IComparable {
        internal String mFilePath;
        internal String mDeviceClass;
        internal List<String> mDeviceNumbers;
        internal List<String> mDeviceNumbersExclude;
        internal decimal mMinFirmwareRequired;
        internal FpgaVersionNumber mMinFpgaRequired;
        internal String mDeviceDescription;

        /// <summary>
        /// If you call the overriden ToString(), specify this to control the return type.
        /// </summary>
        public int ToStringMode = 0;

        /// <summary>
        /// String form ...
        /// </summary>
        public override string ToString() {
            String partNum;
            // With no device numbers the placeholder text stands in for the part number in every
            // mode, and so also in CompareByPartNumber.
            if (mDeviceNumbers == null || mDeviceNumbers.Count == 0) {
                partNum = "Invalid Data!";
            }
            else {
                partNum = mDeviceNumbers[0];
                // Only the first device number is used, cut at its first dash, so "X100-B" gives
                // "X100".
                int dashPos = partNum.IndexOf('-');
                if (dashPos != -1) partNum = partNum.Substring(0, dashPos);
            }
            // Any mode other than 0 or 1 falls through to the firmware form.
            if (ToStringMode == 0) return partNum;
            else if (ToStringMode == 1) return partNum + "- " + mDeviceDescription;
            else return partNum + "- " + mMinFirmwareRequired.ToString();
        }
        /// <summary>
        /// String form ...
        /// </summary>
        /// <param name="Mode">Style</param>
        public string ToString(int Mode) {
            String partNum;
            if (mDeviceNumbers == null || mDeviceNumbers.Count == 0) {
                partNum = "Invalid Data!";
            }
            else {
                partNum = mDeviceNumbers[0];
                int dashPos = partNum.IndexOf('-');
                if (dashPos != -1) partNum = partNum.Substring(0, dashPos);
            }
            if (Mode == 0) return partNum;
            else if (Mode == 1) return partNum + "- " + mDeviceDescription;
            else return partNum + "- " + mMinFirmwareRequired.ToString();
        }

        /// <summary>
        /// Out values for part and revision
        /// </summary>
        /// <param name="PartNumber">Out: part number</param>
        /// <param name="RevisionNumber">Out: revision, upper case</param>
        /// <param name="Index">Index into the device numbers</param>
        public void PartAndRevision(out String PartNumber, out String RevisionNumber, int Index) {
            // Index must be a valid position in DeviceNumbers, and the list must not be null.
            // Unlike ToString there is no guard here.
            String tmpPartNum = mDeviceNumbers[Index];
            int dashPos = tmpPartNum.IndexOf('-');
            if (dashPos == -1) {
                PartNumber = tmpPartNum.Trim();
                RevisionNumber = "";
            }
            else {
                PartNumber = tmpPartNum.Substring(0, dashPos).Trim();
                // Both halves are trimmed, so " X100 - b " gives part "X100" and revision "B".
                // With no dash the revision is an empty string.
                RevisionNumber = tmpPartNum.Substring(dashPos + 1).Trim().ToUpper();
            }
        }
        
        /// <summary>
        /// Minimum firmware version required by the config file.
        /// </summary>
        public decimal MinFirmwareRequired {
            get { return mMinFirmwareRequired; }
        }
        /// <summary>
        /// Minimum FPGA version required by the config file.
        /// </summary>
        public FpgaVersionNumber MinFpgaRequired {
            get { return mMinFpgaRequired; }
        }
        /// <summary>
        /// Device class for the config file, used when searching for a matching DYN config file ..
        /// </summary>
        public String DeviceClass {
            get { return mDeviceClass; }
        }
        /// <summary>
        /// Description of the device - the contents of the Description= line in the config file.
        /// </summary>
        public String DeviceDescription {
            get { return mDeviceDescription; }
        }
        /// <summary>
        /// Device number string for the config file, contains information about HW revisions. Used when searching for a match when
        /// building the best dynamic config
        /// </summary>
        public List<String> DeviceNumbers {
            get { return mDeviceNumbers; }
        }

        int IComparable.CompareTo(object Obj) {
            // Obj must be a ConfigHeaderInfo. Any other type fails the cast.
            ConfigHeaderInfo tmp = (ConfigHeaderInfo)Obj;
            // The result is inverted against this instance, so sorting puts the highest
            // MinFirmwareRequired first.
            if (tmp.mMinFirmwareRequired > this.mMinFirmwareRequired) return 1;
            else if (tmp.mMinFirmwareRequired < this.mMinFirmwareRequired) return -1;
            else return 0;
        }

        /// <summary>
        /// Comparison on part number
        /// </summary>
        public static Comparison<ConfigHeaderInfo> CompareByPartNumber = delegate (ConfigHeaderInfo Object1, ConfigHeaderInfo Object2) {
            // Compares only the part-number prefix with a culture-sensitive string compare.
            // "X100-A" and "X100-B" therefore compare equal.
            return Object1.ToString(0).CompareTo(Object2.ToString(0));
        };
    }
}
