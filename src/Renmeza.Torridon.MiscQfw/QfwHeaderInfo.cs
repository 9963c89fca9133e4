using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Renmeza.Torridon.MiscQfw
{
    /// <summary>
    /// Represents a single option in a named-option string: i.e. "Foo=Bar"
    /// Does not enforce the character set though
    /// </summary>
    public class OptionString
    {
        public string Name;
        public string Setting;

        public OptionString(string Name, string Setting)
        {
            this.Name = Name;
            this.Setting = Setting;
        }

        public OptionString(string Option)
        {
            // Splits at the last "=", so a name may contain "=" but a setting cannot. "a=b=c"
            // gives name "a=b" and setting "c".
            int assignPos = Option.LastIndexOf("=");

            // Rejects a missing "=" (-1) and a leading "=" (0). An empty setting such as "Foo=" is
            // accepted and gives Setting "".
            if (assignPos < 1)
            {
                throw new ArgumentException("Option string corrupt", Option);
            }

            Name = Option.Substring(0,assignPos);
            Setting = Option.Substring(assignPos + 1);
        }

        /// <summary>
        /// A null setting prints the bare name, matching options parsed without "=".
        /// </summary>
        public override string ToString() => Setting == null ? Name : Name + "=" + Setting;
    }

    /// <summary>
    /// Represents parsed header data of a QFW file.
    /// </summary>
    public class FWHeaderInfo
    {
        // Option keywords
        public const string FileTypeLegacy = "Legacy";
        public const string OptionTarget = "Target";
        private const string TargetsFileType = "TargetsFileType";

        public string FilePath;        //Updater tool will use for checking the directories where the file exist or not.
        public int HeaderVersion;
        public float FirmwareVersion;  //May be "x.y" or "x.y.z", so floats cannot cope.
        public string StrFirmwareVersion;
        public string FirmwareDescrip; //My be empty, but will still contain ","!

        
        private string[] mCompatibleProducts;
        private OptionString[] mOptions;

        /// <summary>
        /// Determines if the given device string is compatible with this firmware file
        /// </summary>
        public bool IsCompatible(string DeviceName)
        {
            // Names are compared case-insensitively. A device named without a variant only matches
            // headers that have no variant, unless the "-??" wildcard is used. Requires
            // CompatibleProducts to be non-null, because the foreach over a null array throws.
            int index;
            string modName, targetName;
            bool partialMatch = false;

            // If the device name does not start with "QTL", we add that
            if (DeviceName.IndexOf("QTL") != 0)
            {
                //Just return TRUE for any blank firmware that does not contain a device name - it will update any board
                if (DeviceName.Contains("BLANK"))
                {
                    return true;
                }
                // Only names not starting with "QTL" are prefixed, and the BLANK shortcut applies
                // only to them, so "QTLBLANK" goes through normal matching.
                DeviceName = "QTL" + DeviceName;
            }

            //Check for variants, such as QTL1000-02-51
            //- We have to be able to cope with this, because "-02" can mean different things for different products!
            index = DeviceName.IndexOf('-');
            // The module name is everything before the first dash: "QTL1000-02-51" gives
            // "QTL1000".
            if (index != -1)
            {
                modName = DeviceName.Substring(0, index);
            }
            else
            {
                modName = DeviceName;
            }

            // Wildcard variant: "1000-??" becomes "QTL1000-??", then DeviceName "QTL1000" with
            // partialMatch set. With no dash left, the exact-variant branch below can no longer be
            // taken.
            if (DeviceName.Contains("-??"))
            {
                DeviceName = modName;
                partialMatch = true;
            }

            foreach (string TestTarget in mCompatibleProducts)
            {
                //If one of our Qfw headers contains a dash, assume it has variants - we should have more specific detail, so use it.
                if (TestTarget.Contains("-") && DeviceName.Contains("-"))
                {
                    // Exact full-name match, variant included, only when both sides carry a dash.
                    if (TestTarget.ToLower() == DeviceName.ToLower()) { return true; }
                }
                else if (partialMatch == false)
                {
                    //Just use the module name - the header has no variant to distinguish on.
                    if (TestTarget.ToLower() == modName.ToLower()) { return true; }
                }
                else
                {
                    // In this case we are scanning the firmware file for a module and just want the name of the module, not the specific variant.

   
                    index = TestTarget.IndexOf('-');

                    // For the wildcard case the header's variant is dropped as well, so
                    // "QTL1000-02" matches "QTL1000-??".
                    if (index != -1)
                    {
                        targetName = TestTarget.Substring(0, index);
                    }
                    else
                    {
                        targetName = TestTarget;
                    }

                    // Finally, compare the two.
                    if (targetName.ToLower() == modName.ToLower())
                    {
                        return true;
                    }
                }
            }

            //No match found
            return false;
        }

        //Gets the value of an option, or NULL if not present
        public string GetOption(string OptionName)
        {
            // The first option with a case-insensitive name match wins. Null is returned for an
            // absent option, for no options at all, and for an option stored without a setting. A
            // null OptionName throws once any non-null option exists.
            string value = null;
            if (mOptions != null)
            {
                foreach (OptionString o in mOptions)
                {
                    if ((o != null) && (o.Name.ToLower() == OptionName.ToLower()))
                    {
                        value = o.Setting;
                        break;
                    }
                }
            }
            else
            {
                value = null;
            }

            return value;
        }

        public string[] CompatibleProducts
        {
            get
            {
                return mCompatibleProducts;
            }
            set
            {
                // Null is stored as a single empty entry, so IsCompatible and GetHeaderStrings
                // never iterate a null array; such a header writes an empty product line.
                if (value == null)
                { 
                    mCompatibleProducts = new string[] {""};
                }
                else
                {
                    mCompatibleProducts = value;
                }

            }
        }

        public string[] Options
        {
            set
            {
                // Uses the same last-"=" split as OptionString(string). A line without "=" or
                // starting with "=" is kept whole as a name with a null setting instead of
                // throwing. The setter is write-only; read back through OptionsList.
                int index = -1;
                int i = 0;

                if (value == null)
                {
                    mOptions = null;
                }
                else
                {
                    mOptions = new OptionString[value.Length];
                    foreach (string line in value)
                    {
                        //Split around the assignment char
                        index = line.LastIndexOf("=");
                        if (index > 0)
                        {                                                        
                            mOptions[i] = new OptionString(line.Substring(0,index),line.Substring(index + 1 ,line.Length - index - 1));
                        }
                        else
                        {
                            mOptions[i] = new OptionString(line, null);     //an option without a setting, such as the target's name
                        }
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// To retrieve the complete list of the defined parsed options of this QFW instance
        /// Added for using build-in options data member
        /// </summary>
        public OptionString[] OptionsList
        {
            get
            {
                return mOptions;
            }
            set
            {
                mOptions = value;
            }
        }
        /// <summary>
        /// Returns the header lines as strings for writing into a QFW/QPF
        /// </summary>
        /// <returns>An array of 3 strings, each having a complete header line</returns>
        public string[] GetHeaderStrings()
        {
            string[] headerInfoStrings;

            try
            {
                headerInfoStrings = new string[3];
                // The first field is always written as 1, whatever HeaderVersion holds.
                // StrFirmwareVersion is preferred so that "x.y.z" survives. The float fallback
                // uses the "en" culture for a "." separator. A comma inside FirmwareDescrip adds a
                // field, and ParseRenmezaFWHeader then rejects the line.
                headerInfoStrings[0] = "1," + (StrFirmwareVersion ?? FirmwareVersion.ToString(CultureInfo.GetCultureInfo("en"))) + "," + FirmwareDescrip;
                headerInfoStrings[1] = "";
                // Each product gets a trailing comma. The Trim below strips all leading and
                // trailing commas, so products {"", "QTL1"} give "QTL1".
                foreach(string product in mCompatibleProducts)
                {
                    headerInfoStrings[1] += product + ",";
                }
                //Trim an extra comma off the end, if there is one
                headerInfoStrings[1] = headerInfoStrings[1].Trim(',');

                headerInfoStrings[2] = "";
                // With no options set, this foreach throws and the catch returns null for the
                // whole header.
                foreach (OptionString option in mOptions)
                {
                    headerInfoStrings[2] += option.ToString() + ",";
                }
                //Trim an extra comma off the end, if there is one
                headerInfoStrings[2] = headerInfoStrings[2].Trim(',');
            }
            catch
            {
                // Any failure yields null rather than partly built lines.
                headerInfoStrings = null;
            }

            return headerInfoStrings;
        }

        /// <summary>
        /// Header1 must hold exactly three comma-separated fields: a header version of 1 or 2, the
        /// firmware version, and the description. Header2 lists compatible products. Header3 lists
        /// options. Returns null for an unsupported version or a wrong field count. Null lines or a
        /// non-numeric version throw to the caller.
        /// </summary>
        public static FWHeaderInfo ParseRenmezaFWHeader(string Header1, string Header2, string Header3)
        {
            string[] header1Lines;
            string[] deviceOptionsLines;
            List<string> optionsLines = new List<string>();
            int headerVersion;

            FWHeaderInfo firmwareHeaderAttrib = new FWHeaderInfo();

            header1Lines = Header1.Split(',');
            deviceOptionsLines = Header2.Split(',');

            foreach(string option in Header3.Split(','))
            {
                // auto detect if this option line is targets data, if so translate it 
                // from the shortcut version to the normal format
                if (option.ToLower().StartsWith(OptionTarget.ToLower()))
                {

                    // The "Target" check runs before trimming, so an option with a leading space
                    // is not expanded. "TargetX-Y" becomes "TargetX" plus "TargetsFileType=Y".
                    string[] target = option.Split('-');

                    // add the plugin name to the options
                    if (target.Length >= 1)
                    {
                        optionsLines.Add(target[0].Trim());
                    }

                    // add the extra 
                    if (target.Length > 1)
                    {
                        // Only the segment after the first dash is kept: "Target-A-B" gives file
                        // type "A".
                        optionsLines.Add(TargetsFileType + "=" + target[1].Trim());
                    }
                    else
                    {
                        // default to legacy if no file type given
                        optionsLines.Add(TargetsFileType + "=" + FWHeaderInfo.FileTypeLegacy);
                    }
                }
                else
                {
                    // non targets options just added here
                    optionsLines.Add(option.Trim());
                }

            }


            //Tidy the whitespace off the written lines
            for (int i = 0; i < deviceOptionsLines.Length; i++)
            {
                // Trimmed so that IsCompatible compares names without padding from ", "
                // separators.
                deviceOptionsLines[i] = deviceOptionsLines[i].Trim();
            }

            // Convert.ToInt32 throws FormatException for a non-numeric version; GetQfwDetails
            // catches it.
            headerVersion = Convert.ToInt32(header1Lines[0], CultureInfo.GetCultureInfo("en"));
            if ((headerVersion == 1) || (headerVersion == 2))
            {
                // A comma in the description makes more than three fields, so the header is
                // rejected.
                if ((header1Lines.Length == 3) &&
                    (deviceOptionsLines.Length != 0))
                {
                    firmwareHeaderAttrib.HeaderVersion = headerVersion;
                    float.TryParse(header1Lines[1], NumberStyles.Float, CultureInfo.GetCultureInfo("en"), out firmwareHeaderAttrib.FirmwareVersion);     //"x.y.z" stays 0: see StrFirmwareVersion
                    firmwareHeaderAttrib.StrFirmwareVersion = header1Lines[1];
                    firmwareHeaderAttrib.FirmwareDescrip = header1Lines[2];
                    firmwareHeaderAttrib.CompatibleProducts = deviceOptionsLines;
                    //Even a blank programming firmware image has options; always present because it should always contain "target"
                    firmwareHeaderAttrib.Options = optionsLines.ToArray();
                }
                else
                {
                    firmwareHeaderAttrib = null;
                }
            }
            else
            {
                firmwareHeaderAttrib = null;
            }

            return firmwareHeaderAttrib;
        }

        public static FWHeaderInfo GetQfwDetails(String Path)
        {
            StreamReader input = null;
            FWHeaderInfo headerInfo = null;

            try
            {
                // Only the first three lines are read. A shorter file gives null lines, which make
                // the parse throw and so return null.
                input = new StreamReader(Path);

                string header1 = input.ReadLine();
                string header2 = input.ReadLine();
                string header3 = input.ReadLine();

                headerInfo = FWHeaderInfo.ParseRenmezaFWHeader(header1, header2, header3);

            }
            catch
            {
                // A missing file, a short file and an invalid header all collapse into a null
                // result.
                headerInfo = null;
            }
            finally
            {
                if(input != null)
                {
                    // Runs even when parsing throws, so the file is never left open.
                    input.Close();
                }
            }
            return headerInfo;
        }

    }
}
