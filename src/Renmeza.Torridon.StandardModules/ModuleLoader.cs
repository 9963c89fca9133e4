/*
 * Finds module configuration files with the .QFG extension, reads only the header of each, and
 * later turns the header chosen for a connected device into a populated breaker, mux or power
 * module object. The constructors scan one or two folders, keep the headers that parse in
 * mConfigFiles sorted by part number, and record problems as text in mErrors instead of throwing.
 * CreateModuleInterface filters those headers by part number, exclusion list, firmware and FPGA
 * version, then InitModuleFromConfig re-opens the chosen file and hands each '@' section to its
 * parser. The text section parsers share one FileLineReader: they read lines up to the next tag
 * line and normally push that line back with ReturnLine, so the caller's loop can dispatch it. XML
 * files are handled by separate *Xml parsers, each of which loads the whole document by path.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Renmeza.Support;
using static Renmeza.Support.CSV;

using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Helpers;

namespace Renmeza.Torridon.StandardModules
{
    /// <summary>
    /// Holds per-instance state only: the headers and errors are filled by whichever constructor
    /// ran, so loading a different folder means creating a new loader. mErrors is only ever
    /// appended to. Messages from the constructor and from every later CreateModuleInterface or
    /// CreateDemoModuleInterface call therefore build up in the same list.
    /// </summary>
    public class ModuleLoader
    {
        //Data memebers
        string mConfigFileFolder; //File and error detail
        /// <summary>
        /// Optional second folder, searched without subfolders. It is null when the single-folder
        /// constructor was used or when the caller passes null for the user folder.
        /// </summary>
        string mUserConfigFileFolder;
        /// <summary>
        /// Headers that parsed successfully, each with mFilePath pointing at its file so that the
        /// full configuration can be read again when a module is built. Files whose header failed
        /// are never added here; they are only reported in mErrors.
        /// </summary>
        List<ConfigHeaderInfo> mConfigFiles;

        /// <summary>
        /// Readable messages for missing folders, bad headers, unmatched devices and unsupported
        /// module classes. The Errors property hands out this list itself, not a copy.
        /// </summary>
        List<string> mErrors;
        /// <summary>
        /// How many headers matched the device in the most recent CreateModuleInterface call. It is
        /// reset to 0 at the start of each call and stays 0 when nothing matched.
        /// </summary>
        int mConfigMatches;

        //Init from directory persentation
        public ModuleLoader(string ConfigFilesFolder, string UserConfigFolder)
        {
            // Remembers the file being read so the catch blocks can name it. An exception while
            // reading one header leaves the foreach for that folder, so later files in the same
            // folder are not examined. Headers already added stay in the list.
            string currentFile = null;

            mConfigFileFolder = ConfigFilesFolder;
            mUserConfigFileFolder = UserConfigFolder;
            mConfigFiles = new List<ConfigHeaderInfo>();
            mErrors = new List<string>();
            mConfigMatches = 0;

            try
            {
                // A missing main folder is only logged. The user folder below is still searched,
                // so the loader can end up holding user configurations alone.
                if (Directory.Exists(mConfigFileFolder))
                {
                    // AllDirectories makes the main folder search recursive, so configuration
                    // files in any subfolder are picked up as well.
                    string[] files = Directory.GetFiles(mConfigFileFolder, "*.QFG", SearchOption.AllDirectories);

                    if (files == null)
                    {
                        mErrors.Add("Folder: " + mConfigFileFolder + " - Search returned null");
                    }
                    else if (files.Length == 0)
                    {
                        // An empty folder is logged but is not fatal; the loop below simply runs
                        // zero times.
                        mErrors.Add("Folder: " + mConfigFileFolder + " - Contained no .QFG files");
                    }

                    try
                    {
                        foreach (string file in files)
                        {
                            currentFile = file;
                            // Only the header is parsed here. LoadHeaderInfo returns null for a
                            // file whose first line is neither a supported @CONFIG line nor XML,
                            // or whose header is incomplete, and such files are reported rather
                            // than added.
                            ConfigHeaderInfo temp = LoadHeaderInfo(file);
                            if (temp != null)
                            {
                                // The path is stored on the header because InitModuleFromConfig
                                // later opens the file again by this path to read its full
                                // contents.
                                temp.mFilePath = file;
                                mConfigFiles.Add(temp);
                            }
                            else
                                mErrors.Add("Bad File Header: " + file);
                        }
                    }
                    catch (Exception e)
                    {
                        mErrors.Add("Bad File Header: " + currentFile + "\n" + e.Message);
                    }
                }
                else
                {
                    mErrors.Add("Path not found: " + mConfigFileFolder);
                }

                // The user folder is optional. Null means none was given and produces no error,
                // while a non-null path that does not exist is logged in the else branch below.
                if((mUserConfigFileFolder!=null) && Directory.Exists(mUserConfigFileFolder))
                {
                    // TopDirectoryOnly: unlike the main folder, subfolders of the user folder are
                    // ignored.
                    string[] files = Directory.GetFiles(mUserConfigFileFolder, "*.QFG", SearchOption.TopDirectoryOnly);

                    if (files == null)
                    {
                        mErrors.Add("Folder: " + mUserConfigFileFolder + " - Search returned null");
                    }

                    try
                    {
                        foreach (string file in files)
                        {
                            currentFile = file;
                            // Same per-file handling as the main folder. Headers from both folders
                            // go into one list and are sorted together, so user files compete with
                            // the others when a device is matched.
                            ConfigHeaderInfo temp = LoadHeaderInfo(file);
                            if (temp != null)
                            {
                                temp.mFilePath = file;
                                mConfigFiles.Add(temp);
                            }
                            else
                                mErrors.Add("Bad File Header: " + file);
                        }
                    }
                    catch (Exception e)
                    {
                        mErrors.Add("Bad File Header: " + currentFile + "\n" + e.Message);
                    }
                }
                else if (mUserConfigFileFolder != null)
                {
                    mErrors.Add("Path not found: " + mUserConfigFileFolder);
                }

                //Sort the final list based on part number order
                mConfigFiles.Sort(ConfigHeaderInfo.CompareByPartNumber);
            }
            catch (Exception e)
            {
                // Catches anything outside the per-folder loops, for example an I/O or access
                // error thrown by Directory.GetFiles. Reaching here also skips the sort, so any
                // headers already added stay in discovery order.
                mErrors.Add("Exception: " + e.Message);
            }

        }

        //Single folder presentation
        public ModuleLoader(string ConfigFilesFolder)
        {
            // Single-folder form: mUserConfigFileFolder stays null and mConfigMatches keeps its
            // default 0 until CreateModuleInterface runs.
            string currentFile = null;

            mConfigFileFolder = ConfigFilesFolder;
            mConfigFiles = new List<ConfigHeaderInfo>();
            mErrors = new List<string>();

            // Unlike the two-folder constructor, a missing folder adds no error here; the loader
            // just ends up with no headers and FileCount is 0. Directory.GetFiles sits outside the
            // try below, so an exception from the search itself reaches the caller of the
            // constructor.
            if (Directory.Exists(mConfigFileFolder))
            {
                //Process as a directory / folder and search for any matching config files
                string[] files = Directory.GetFiles(mConfigFileFolder, "*.QFG", SearchOption.AllDirectories);

                //Iterate each file found and attempt to load the header data
                try
                {
                    foreach (string file in files)
                    {
                        currentFile = file;
                        ConfigHeaderInfo temp = LoadHeaderInfo(file);
                        if (temp != null)
                        { 
                            temp.mFilePath = file;
                            mConfigFiles.Add(temp);
                        }
                        else
                            mErrors.Add("Bad File Header: " + file);
                    }
                    // Sorting is inside the try, so if any header read throws, the list keeps the
                    // headers read so far in discovery order.
                    mConfigFiles.Sort(ConfigHeaderInfo.CompareByPartNumber);
                }
                catch
                {
                    // Only the file name is logged here, without the exception text that the
                    // two-folder constructor includes.
                    mErrors.Add("Bad File Header: " + currentFile);
                }
            }
        }

        /// <summary>
        /// Returns a fresh list holding the same header objects. A caller may add, remove or
        /// reorder entries without touching the loader's list, but edits made to a header object
        /// are seen by the loader too.
        /// </summary>
        public List<ConfigHeaderInfo> GetConfigFileDetails()
        {
            List<ConfigHeaderInfo> rtnVal = new List<ConfigHeaderInfo>();

            if (mConfigFiles != null)
            {
                foreach (ConfigHeaderInfo file in mConfigFiles)
                {
                    rtnVal.Add(file);
                }
            }

            return rtnVal;
        }

        /// <summary>
        /// Chooses a configuration for a connected device and builds its module. Device and
        /// Device.IdentityInfo must be non-null, because both are read without checks. Returns null
        /// when no header matches or when building the module fails, with the reason appended to
        /// Errors; ConfigMatches then tells how many headers passed the filter.
        /// </summary>
        public ITorridonBaseModule CreateModuleInterface(AttachedDevice Device)
        {
            ITorridonBaseModule rtnModule;

            FpgaVersionNumber mTmpFpga;

            List<ConfigHeaderInfo> matchingConfigs = new List<ConfigHeaderInfo>();

            //This should be provided with a valid device / attached serial number
            mConfigMatches = 0;

            //Check for matching devices in the list of config files
            if ((Device.IdentityInfo.FpgaNumbers != null) && (Device.IdentityInfo.FpgaNumbers.Count > 0))
            {
                // Only the first FPGA entry is compared. A device that reports none is treated as
                // version 0.0, so it passes only headers whose minimum FPGA version is no higher
                // than 0.0, as LessOrEqual compares them.
                mTmpFpga = Device.IdentityInfo.FpgaNumbers[0].FpgaVersion;
            }
            else
            {
                //Set null to a default. For types where FPGA version not provided (ie reset)
                mTmpFpga = new FpgaVersionNumber("0.0");
            }
            
            // Each header goes through a chain of checks: the part number must match the include
            // list, must not be in the exclude list, and the device's firmware and FPGA versions
            // must reach the header's minimums. For the array controller device class only the
            // include-list match applies; the other three checks are bypassed by the OR with the
            // class name.
            foreach (ConfigHeaderInfo foo in mConfigFiles)
            {
                if (PartNumberMatches(foo, Device.IdentityInfo.PartNumber))
                {
                    if (!PartNumberExcluded(foo, Device.IdentityInfo.PartNumber) || foo.DeviceClass == "TorridonArrayController")
                    {
                        if (FwVerMatches(foo, Device.IdentityInfo.FirmwareVer) || foo.DeviceClass == "TorridonArrayController")
                        {
                            if (FpgaVerMatches(foo, mTmpFpga) || foo.DeviceClass == "TorridonArrayController")
                            {
                                // A header that reaches here has passed every check that applies
                                // to its class.
                                matchingConfigs.Add(foo);
                            }
                        }
                    }
                }
            }

            // Several headers can match one device, for example a family entry and an exact entry
            // for the same part; all of them are collected before one is picked.
            if(matchingConfigs.Count > 0)
            {
                // ConfigMatches reports all matches, but only one is built. The list is ordered by
                // the parameterless Sort, which uses the header type's own comparison, and the
                // first entry is passed to InitModuleFromConfig. If that build fails, the other
                // matches are not tried.
                mConfigMatches = matchingConfigs.Count;

                //Check for the latest firmware config file, order the list
                matchingConfigs.Sort();

                //Config file selector - takes the first matching config
                if (InitModuleFromConfig(out rtnModule, matchingConfigs[0], Device))
                {
                    return rtnModule;
                }
                else 
                { 
                    // InitModuleFromConfig may already have appended a more specific message, such
                    // as the unsupported device class text, so this line follows it in Errors.
                    mErrors.Add("InitModuleFromConfig failed to complete"); 
                    return null; 
                }
            }
            else { mErrors.Add("No matching config files found"); }

            // Reached when no header passed the filter; mConfigMatches stays 0.
            return null;
        }

        /// <summary>
        /// Builds a module straight from a header chosen by the caller, with no device matching.
        /// Passing a null device makes InitModuleFromConfig set DemoMode and create a placeholder
        /// device identity from the header. Unlike CreateModuleInterface, a failure adds no message
        /// of its own here.
        /// </summary>
        public ITorridonBaseModule CreateDemoModuleInterface(ConfigHeaderInfo ConfigInfo)
        {
            ITorridonBaseModule rtnModule;

            if (InitModuleFromConfig(out rtnModule, ConfigInfo, null))
            {
                return rtnModule;
            }

            return null;
        }



        //===========================================================//
        // PRIVATE HELPER FUNCTIONS
        private bool FwVerMatches(ConfigHeaderInfo Config, decimal FwVer)
        {
            // Firmware versions are compared as decimal numbers, not as dotted parts. A minimum of
            // 1.20 accepts firmware 1.3 because 1.3 > 1.20, while a minimum of 1.9 rejects
            // firmware 1.10 because 1.10 equals 1.1 as a decimal. Equal values pass.
            if(FwVer >= Config.mMinFirmwareRequired)
            {
                return true;
            }

            return false;
        }

        private bool FpgaVerMatches(ConfigHeaderInfo Config, FpgaVersionNumber FpgaVer)
        {
            // Passes when the header's minimum FPGA version is less than or equal to the device's,
            // using FpgaVersionNumber.LessOrEqual. The caller supplies 0.0 when the device reports
            // no FPGA.
            if (Config.mMinFpgaRequired.LessOrEqual(FpgaVer))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Decides whether a device part number is listed in the header's include list. The device
        /// part must contain a dash, and the text before its first dash is its family. An entry
        /// matches either exactly or, when the entry contains xx, by family alone. Example: entry
        /// ABC100-xx and device ABC100-07-R share family ABC100, so they match; entry ABC100-05
        /// matches only the exact string ABC100-05.
        /// </summary>
        private bool PartNumberMatches(ConfigHeaderInfo Config, string Part)
        {
            string TempPart;
            string FamilyPart;
            int WildPos;
            bool FamilySearch = false;
            
            //test the parts not including the config "-xx" postfix
            WildPos= Part.IndexOf('-');
            if (WildPos != -1)
            {
                TempPart = Part.Substring(0, WildPos);
            }
            else
            {
                TempPart = Part;
                // A device part with no dash can never match, so the method returns before the
                // list is scanned.
                return false;
            }

            // Entries are checked in list order, and the first match returns true.
            foreach (string partInList in Config.mDeviceNumbers)
            {
                //Find the family part numbers
                WildPos = partInList.IndexOf('-');

                if (WildPos != -1)
                {
                    //Check if dashes are after the first iteration
                    FamilyPart = partInList.Substring(0, WildPos);

                    //Find if "x" wildcard netation is used and get as True or False
                    if (partInList.Contains("xx"))
                    {
                        FamilySearch = true;
                    }
                    else
                    {
                        FamilySearch = false;
                    }
                }
                else
                {
                    // An entry without any dash ends the whole search with false, even if a later
                    // entry would have matched, so every include entry must contain a dash.
                    return false;
                }

                //Evaluate whether the exact match is slected OR the family is matched and family search was "true" using "-xx" nomenclature
                if (partInList == Part || ((FamilyPart == TempPart) && FamilySearch != false))
                {
                    return true;
                }

            }
            return false;
        }

        //Parts inside the module but NOT list e.g. QTL3010-07-STND-P2-01A
        private bool PartNumberExcluded(ConfigHeaderInfo Config, string Part)
        {
            // Uses the same matching rules as PartNumberMatches, applied to the header's exclude
            // list; true means the device part is excluded. A device part with no dash, or one
            // containing '?', is never excluded, and an exclude entry with no dash stops the
            // search with false. Example: include entry ABC100-xx with exclude entry ABC100-07-R
            // accepts every ABC100 part except that exact one, while an exclude entry ABC100-xx
            // would reject the whole family.
            string TempPart;
            string FamilyPart;
            int WildPos;
            bool FamilySearch = false;

            //test the parts not including the config "-xx" postfix
            WildPos = Part.IndexOf('-');
            if (WildPos != -1)
            {
                TempPart = Part.Substring(0, WildPos);
            }
            else
            {
                return false;
            }

            //THIS STOPS SEARCHING THE LIST
            //If the part id is NOT SET - Drive to a stop/no match
            if (Part.IndexOf('?') != -1)
            {
                return false;
            }

            foreach (string partInList in Config.mDeviceNumbersExclude)
            {
                //Find the family part numbers if wildcard format is used
                WildPos = partInList.IndexOf('-');

                if (WildPos != -1)
                {
                    //Handle dashes after the first boundary
                    FamilyPart = partInList.Substring(0, WildPos);

                    //Find if "x" wildcard notation is used and get as True or False
                    if (partInList.Contains("xx"))
                    {
                        FamilySearch = true;
                    }
                    else
                    {
                        FamilySearch = false;
                    }
                }
                else
                {
                    return false;
                }

                //Evaluate whether the exact match is selected OR the family is matched and family search was "true" using "-xx" nomenclature
                if (partInList == Part || ((FamilyPart == TempPart) && FamilySearch != false))
                {
                    return true;
                }
            }

            return false;
        }

        //Creates the module object for the config device class and attaches the device (or a demo device)
        private bool InitModuleFromConfig(out ITorridonBaseModule NewModule, ConfigHeaderInfo Config, AttachedDevice Device)
        {
            // Builds the module object named by the header's DeviceClass string and fills it from
            // the header's file through the matching typed overload. With a real device the module
            // takes that device; with a null device it is marked DemoMode and given a new
            // placeholder device whose part number and name come from the header. NewModule is
            // assigned on every path, but when the file parse fails it still holds the partly
            // filled module while the method returns false.
            bool success = true;
            LegacyDeviceIdentity legacyIdentity;

            try
            {
                switch (Config.DeviceClass)
                {
                    case "TorridonModule":
                        // Because breakerModule has the breaker static type, the call below
                        // resolves to the breaker overload of InitModuleFromConfig, which reads
                        // both text and XML files.
                        TorridonBreakerModule breakerModule = new TorridonBreakerModule();
                        NewModule = breakerModule;
                        // A parse failure breaks out before the device is attached, so the module
                        // handed back through NewModule has neither a device nor mConfigHeader
                        // set.
                        if (!InitModuleFromConfig(breakerModule, Config.mFilePath))
                        {
                            success = false;
                            break;
                        }

                        // Device is null only on the CreateDemoModuleInterface path.
                        if (Device == null)
                        {
                            //No device attached - Create a demo identity from the config
                            breakerModule.DemoMode = true;
                            // A new AttachedDevice with a DeviceIdentity made from the text N/A
                            // stands in for hardware. Only its part number, name and family are
                            // filled below.
                            breakerModule.Device = new AttachedDevice();
                            breakerModule.Device.IdentityInfo = new DeviceIdentity("N/A");
                            // The header's string form serves both as the placeholder part number
                            // and as the key for the LegacyIdentity lookup. A null lookup result
                            // falls back to a generic demo name.
                            breakerModule.Device.IdentityInfo.PartNumber = Config.ToString();
                            legacyIdentity = LegacyIdentity.IdentifyFromDevicePartNumber(Config.ToString());
                            if (legacyIdentity != null)
                                NewModule.Device.IdentityInfo.Name = legacyIdentity.DeviceName;
                            else
                                NewModule.Device.IdentityInfo.Name = "Torridon Demo Module";
                            // Family is fixed for demo modules, whatever name was chosen.
                            NewModule.Device.IdentityInfo.Family = "Torridon System";
                        }
                        else
                        {
                            breakerModule.Device = Device;
                        }
                        // Stored on the module for both real and demo devices, so the module can
                        // reach its header data later.
                        breakerModule.mConfigHeader = Config;
                        break;

                    // Same sequence as the breaker case, using the mux overload of
                    // InitModuleFromConfig and a mux-specific fallback demo name.
                    case "TorridonMuxModule":
                        TorridonMuxModule muxModule = new TorridonMuxModule();
                        NewModule = muxModule;
                        if (!InitModuleFromConfig(muxModule, Config.mFilePath))
                        {
                            success = false;
                            break;
                        }

                        if (Device == null)
                        {
                            //No device attached - Create a demo identity from the config
                            muxModule.DemoMode = true;
                            muxModule.Device = new AttachedDevice();
                            muxModule.Device.IdentityInfo = new DeviceIdentity("N/A");
                            muxModule.Device.IdentityInfo.PartNumber = Config.ToString();
                            legacyIdentity = LegacyIdentity.IdentifyFromDevicePartNumber(Config.ToString());
                            if (legacyIdentity != null)
                                NewModule.Device.IdentityInfo.Name = legacyIdentity.DeviceName;
                            else
                                NewModule.Device.IdentityInfo.Name = "Torridon Demo MUX Module";
                            NewModule.Device.IdentityInfo.Family = "Torridon System";
                        }
                        else
                        {
                            muxModule.Device = Device;
                        }
                        muxModule.mConfigHeader = Config;
                        break;

                    // Same sequence again for power modules, using the power overload, whose
                    // parser also builds the standard and alternate port lists.
                    case "TorridonPowerModule":
                        TorridonPowerModule powerModule = new TorridonPowerModule();
                        NewModule = powerModule;
                        if (!InitModuleFromConfig(powerModule, Config.mFilePath))
                        {
                            success = false;
                            break;
                        }

                        if (Device == null)
                        {
                            //No device attached - Create a demo identity from the config
                            powerModule.DemoMode = true;
                            powerModule.Device = new AttachedDevice();
                            powerModule.Device.IdentityInfo = new DeviceIdentity("N/A");
                            powerModule.Device.IdentityInfo.PartNumber = Config.ToString();
                            legacyIdentity = LegacyIdentity.IdentifyFromDevicePartNumber(Config.ToString());
                            if (legacyIdentity != null)
                                NewModule.Device.IdentityInfo.Name = legacyIdentity.DeviceName;
                            else
                                NewModule.Device.IdentityInfo.Name = "Torridon Demo Power Module";
                            NewModule.Device.IdentityInfo.Family = "Torridon System";
                        }
                        else
                        {
                            powerModule.Device = Device;
                        }
                        powerModule.mConfigHeader = Config;
                        break;

                    // Any other class ends here. That includes the array controller class, which
                    // CreateModuleInterface lets through its filter but which no case builds. The
                    // message chosen depends only on whether the description contains PPM.
                    default:
                        if (Config.DeviceDescription.Contains("PPM"))
                            mErrors.Add("HD PPM PLUS firmware is unsupported in legacy TestMonkey, please download Power Studio from www.powerstudio.example");
                        else
                            mErrors.Add("The selected module is not supported by TestMonkey for direct control");

                        // Both outputs signal failure, so the caller returns null.
                        NewModule = null;
                        success = false;
                        break;
                }
            }
            catch
            {
                // The typed overloads catch their own parse errors, so this catch mainly sees
                // exceptions from constructing the module, from building the demo identity or from
                // the legacy lookup.
                mErrors.Add("Crashed during init from config - Generic init");
                NewModule = null;
                success = false;
            }

            return success;
        }

        private bool InitModuleFromConfig(TorridonMuxModule NewModule, string FilePath)
        {
            bool success = true;
            string tmp;

            try
            {
                FileLineReader InFile = new FileLineReader(FilePath);

                // A null line means end of file and ends the loop. A line pushed back by a section
                // parser is the next one returned here, which is how the following tag gets
                // dispatched.
                while ((tmp = InFile.GetNextLine()) != null)
                {
                    if (tmp[0] == '@')
                    {
                        // The header was already parsed by LoadHeaderInfo; its body lines are
                        // skipped by the '@' test above.
                        if (tmp.IndexOf("@HEADER") == 0)
                            continue;
                        else if (tmp.IndexOf("@GENERAL") == 0)
                        {
                            if (!ParseGeneralSection(InFile, NewModule))
                                success = false;
                        }
                        else if (tmp.IndexOf("@PORT_GROUPS") == 0)
                        {
                            // Section parsers write through out straight into the module's fields.
                            // Each one reads its body and pushes the next tag line back, which is
                            // why this loop sees every tag.
                            if (!ParseMuxPortGroupsSection(InFile, out NewModule.mPortGroups))
                                success = false;
                        }
                        else if (tmp.IndexOf("@PORTS") == 0)
                        {
                            if (!ParseMuxPortsSection(InFile, out NewModule.mPorts))
                                success = false;
                        }
                        else if (tmp.IndexOf("@MEASURE") == 0)
                        {
                            if (!ParseMeasureSection(InFile, out NewModule.mMeasurements))
                                success = false;
                        }
                    }
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        private bool InitModuleFromConfig(TorridonBreakerModule NewModule, string FilePath)
        {
            bool success = true;
            string tmp;

            try
            {
                FileLineReader InFile = new FileLineReader(FilePath);

                tmp = InFile.GetNextLine();
                // An empty file makes tmp null; the resulting exception is caught below and
                // reported as failure.
                if (tmp.Contains("@CONFIG"))
                {
                    while ((tmp = InFile.GetNextLine()) != null)
                    {
                        if (tmp[0] == '@')
                        {
                            if (tmp.IndexOf("@HEADER") == 0)
                                continue;
                            else if (tmp.IndexOf("@SIGNALS") == 0)
                            {
                                // In the text branch, failures of the signals, general and sources
                                // sections all set the result to false.
                                if (!ParseSignalsSection(InFile, out NewModule.mSignals))
                                    success = false;
                            }
                            else if (tmp.IndexOf("@GENERAL") == 0)
                            {
                                if (!ParseGeneralSection(InFile, NewModule))
                                    success = false;
                            }
                            else if (tmp.IndexOf("@SIGNAL_GROUPS") == 0)
                            {
                                ParseSignalsGroupsSection(InFile, out NewModule.mSignalGroups);
                            }
                            else if (tmp.IndexOf("@SOURCES") == 0)
                            {
                                if (!ParseSourcesSection(InFile, out NewModule.mSources))
                                    success = false;
                            }
                            else if (tmp.IndexOf("@GLITCH") == 0)
                            {
                                // Glitch and measurement results are not checked, like the signal
                                // group result above, so a bad section leaves only whatever its
                                // parser wrote.
                                ParseGlitchSection(InFile, out NewModule.mGlitcher);
                            }
                            else if (tmp.IndexOf("@MEASURE") == 0)
                            {
                                ParseMeasureSection(InFile, out NewModule.mMeasurements);
                            }
                        }
                    }
                }
                else //XML config file
                {
                    // Each XML parser loads the document itself, so the file is parsed once per
                    // call in this branch.
                    if (!ParseSignalsSectionXml(FilePath, out NewModule.mSignals))
                        success = false;
                    if (!ParseGeneralSectionXml(FilePath, NewModule))
                        success = false;
                    ParseSignalsGroupsSectionXml(FilePath, out NewModule.mSignalGroups);
                    if (!ParseSourcesSectionXml(FilePath, out NewModule.mSources))
                        success = false;
                    ParseGlitchSectionXml(FilePath, out NewModule.mGlitcher);
                    ParseMeasureSectionXml(FilePath, out NewModule.mMeasurements);
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        private bool InitModuleFromConfig(TorridonPowerModule NewModule, string FilePath)
        {
            bool success = true;
            string tmp;

            try
            {
                FileLineReader InFile = new FileLineReader(FilePath);

                while ((tmp = InFile.GetNextLine()) != null)
                {
                    if (tmp[0] == '@')
                    {
                        if (tmp.IndexOf("@HEADER") == 0)
                            continue;
                        else if (tmp.IndexOf("@GENERAL") == 0)
                        {
                            if (!ParseGeneralSection(InFile, NewModule))
                                success = false;
                        }
                        else if (tmp.IndexOf("@PORT_GROUPS") == 0)
                        {
                            if (!ParsePowerPortGroupsSection(InFile, out NewModule.mPortGroups))
                                success = false;
                        }
                        else if (tmp.IndexOf("@PORTS") == 0)
                        {
                            // When the ports parse fails, mPorts is left as it was and only the
                            // result flag changes.
                            if (ParsePowerPortsSection(InFile, out NewModule.mAltPorts))
                            {
                                //The standard port list holds only the non-alternate ports
                                NewModule.mPorts = new List<PowerModulePort>();
                                // Example: ports A (standard), B (alternate) and C (standard) give
                                // mAltPorts [A, B, C] and mPorts [A, C].
                                foreach (PowerModulePort port in NewModule.mAltPorts)
                                {
                                    if (!port.mIsAlternate)
                                        NewModule.mPorts.Add(port);
                                }
                            }
                            else
                                success = false;
                        }
                        else if (tmp.IndexOf("@MEASURE") == 0)
                        {
                            // This overload adds one extra measurement per alternate port for each
                            // measurement type.
                            if (!ParseMeasureSection(InFile, out NewModule.mMeasurements, NewModule.mAltPorts))
                                success = false;
                        }
                    }
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Parses a breaker configuration file into plain collections without creating a module.
        /// SettingFlags and CustomTestData start as empty dictionaries and the other outputs start
        /// null, so a section missing from the file leaves its output empty or null. Only signal
        /// and source failures make the result false. There is no try block, so an unreadable file
        /// or an exception from the reader reaches the caller.
        /// </summary>
        public bool ParseBreakerModuleConfig(string FilePath,
                                             out List<ModuleSignal> Signals,
                                             out List<ModuleSignalGroup> Groups,
                                             out List<ModuleSource> Sources,
                                             out List<ModuleMeasurement> Measurements,
                                             out ModuleGlitcher Glitcher,
                                             out Dictionary<string, string> SettingFlags,
                                             out List<string> HostTriggers,
                                             out Dictionary<string, string> CustomTestData)
        {
            bool success = true;
            string tmp;

            Signals = null;
            Groups = null;
            Sources = null;
            Measurements = null;
            Glitcher = null;

            SettingFlags = new Dictionary<string, string>();
            CustomTestData = new Dictionary<string, string>();

            HostTriggers = null;

            FileLineReader InFile = new FileLineReader(FilePath);

            tmp = InFile.GetNextLine();
            // A file with no lines gives a null tmp and a NullReferenceException to the caller.
            if (tmp.Contains("@CONFIG"))
            {
                while ((tmp = InFile.GetNextLine()) != null)
                {
                    if (tmp[0] == '@')
                    {
                        if (tmp.IndexOf("@HEADER") == 0)
                            continue;
                        else if (tmp.IndexOf("@SIGNALS") == 0)
                        {
                            if (!ParseSignalsSection(InFile, out Signals))
                                success = false;
                        }
                        else if (tmp.IndexOf("@SIGNAL_GROUPS") == 0)
                        {
                            // continue here has the same effect as falling through, since nothing
                            // follows in the loop body. A failed groups, glitch, measure, general
                            // or custom section just leaves its output as that parser set it.
                            if (!ParseSignalsGroupsSection(InFile, out Groups))
                                continue;
                        }
                        else if (tmp.IndexOf("@SOURCES") == 0)
                        {
                            if (!ParseSourcesSection(InFile, out Sources))
                                success = false;
                        }
                        else if (tmp.IndexOf("@GLITCH") == 0)
                        {
                            if (!ParseGlitchSection(InFile, out Glitcher))
                                continue;
                        }
                        else if (tmp.IndexOf("@MEASURE") == 0)
                        {
                            if (!ParseMeasureSection(InFile, out Measurements))
                                continue;
                        }
                        else if (tmp.IndexOf("@GENERAL") == 0)
                        {
                            // This overload returns every general setting as text plus the list of
                            // host trigger channels, instead of writing flags onto a module.
                            if (!ParseGeneralSection(InFile, out SettingFlags, out HostTriggers))
                                continue;
                        }
                        else if (tmp.IndexOf("@CUSTOM_TEST_VARIABLES") == 0)
                        {
                            if (!ParseCustomTestVariablesSection(InFile, out CustomTestData))
                                continue;
                        }
                    }
                }
            }
            else //XML config file
            {
                // The XML path fills only signals, groups, sources, glitch and measurements.
                // SettingFlags and CustomTestData stay empty, and HostTriggers stays null.
                if (!ParseSignalsSectionXml(FilePath, out Signals))
                    success = false;
                ParseSignalsGroupsSectionXml(FilePath, out Groups);
                if (!ParseSourcesSectionXml(FilePath, out Sources))
                    success = false;
                ParseGlitchSectionXml(FilePath, out Glitcher);
                ParseMeasureSectionXml(FilePath, out Measurements);
            }

            return success;
        }


        private bool ParseMuxPortsSection(FileLineReader InFile, out List<MuxModulePort> Ports)
        {
            bool rtnVal;

            string tmp = null;
            MuxModulePort tmpPort = null;
            Ports = null;

            try
            {
                Ports = new List<MuxModulePort>();

                while (true)
                {
                    tmp = InFile.GetNextLine();

                    // End of file is accepted only when no port is open and at least one port has
                    // been collected; otherwise it is an error.
                    if (tmp == null)
                    {
                        //EOF - No source and no current source
                        if ((tmpPort == null) && (Ports != null) && (Ports.Count > 0))
                            break;
                        else
                            throw new Exception("Unexpected end of file while parsing sources");
                    }

                    if (tmp.IndexOf("@PORT_START") == 0)
                    {
                        // A second start tag before the previous block's @PORT_END is an error.
                        if (tmpPort != null)
                            throw new Exception("Port start found while a source was still being built");

                        //New Port so Create new blank port
                        tmpPort = new MuxModulePort();

                        //Parse out the basic settings for the source
                        if (!ParseMuxPortBasicsSection(InFile, tmpPort))
                            throw new Exception("Invalid PORT_START section");
                    }
                    else if (tmp.IndexOf("@PORT_END") == 0)
                    {
                        if (tmpPort != null)
                        {
                            //End of current source - Add it and set the current source to null
                            Ports.Add(tmpPort);
                            tmpPort = null;
                        }
                        else
                        {
                            throw new Exception("End of port found but port setup was bad/missing");
                        }
                    }
                    else if (tmp[0] == '@')
                    {
                        // Any other tag ends the section; pushing it back lets the caller's loop
                        // dispatch it.
                        InFile.ReturnLine(tmp); //New section started start of new section so return gracefully
                        break;
                    }
                }

                rtnVal = true;
            }
            catch
            {
                // The line that caused the error is pushed back too, so the caller's loop reads it
                // again. Tag lines such as @PORT_START or @PORT_END have no branch there and are
                // skipped.
                if (tmp != null)
                    InFile.ReturnLine(tmp); //Revert back to start of source error section

                Ports = null; //Undo dataset sources - Not parsed successfully
                rtnVal = false;
            }
            finally
            {
                // The finally block sets the result from the list itself. Example: a @PORTS tag
                // followed directly by @MEASURE breaks out with an empty list, so the method
                // returns false while Ports is an empty list rather than null.
                if (Ports != null && Ports.Count > 0)
                    rtnVal = true;
                else
                    rtnVal = false;
            }

            return rtnVal;
        }

        private bool ParsePowerPortsSection(FileLineReader InFile, out List<PowerModulePort> Ports)
        {
            bool rtnVal;

            string tmp = null;
            PowerModulePort tmpPort = null;
            Ports = null;

            try
            {
                Ports = new List<PowerModulePort>();

                while (true)
                {
                    tmp = InFile.GetNextLine();

                    if (tmp == null)
                    {
                        //EOF - No source and no current source
                        if ((tmpPort == null) && (Ports != null) && (Ports.Count > 0))
                            break;
                        else
                            throw new Exception("Unexpected end of file while parsing sources");
                    }

                    if (tmp.IndexOf("@PORT_START") == 0)
                    {
                        if (tmpPort != null)
                            throw new Exception("Port start found while a port was still being built");

                        //New Port so Create new blank port
                        tmpPort = new PowerModulePort();
                        // mIsAlternate is what the power init later uses to split mPorts from
                        // mAltPorts, and what the power measurement parser uses to add per-port
                        // measurements.
                        tmpPort.mIsAlternate = false;

                        //Parse out the basic settings for the port
                        if (!ParsePowerPortBasicsSection(InFile, tmpPort))
                            throw new Exception("Invalid PORT_START section");
                    }
                    else if (tmp.IndexOf("@ALT_PORT_START") == 0)
                    {
                        if (tmpPort != null)
                            throw new Exception("Port start found while a port was still being built");

                        //New Port so Create new blank port
                        tmpPort = new PowerModulePort();
                        tmpPort.mIsAlternate = true;

                        //Parse out the basic settings for the port
                        if (!ParsePowerPortBasicsSection(InFile, tmpPort))
                            throw new Exception("Invalid PORT_START section");
                    }
                    else if (tmp.IndexOf("@PORT_END") == 0)
                    {
                        if (tmpPort != null)
                        {
                            //End of current source - Add it and set the current source to null
                            Ports.Add(tmpPort);
                            tmpPort = null;
                        }
                        else
                        {
                            throw new Exception("End of port found but port setup was bad/missing");
                        }
                    }
                    else if (tmp[0] == '@')
                    {
                        InFile.ReturnLine(tmp); //New section started start of new section so return gracefully
                        break;
                    }
                }

                rtnVal = true;
            }
            catch
            {
                if (tmp != null)
                    InFile.ReturnLine(tmp); //Revert back to start of source error section

                Ports = null; //Undo dataset sources - Not parsed successfully
                rtnVal = false;
            }
            finally
            {
                // As in the mux version, the result is true only when the list exists and holds at
                // least one port, whatever happened above.
                if (Ports != null && Ports.Count > 0)
                    rtnVal = true;
                else
                    rtnVal = false;
                
            }

            return rtnVal;
        }

        /// <summary>
        /// Reads the breaker feature flags from the General element of an XML file. doc.Load runs
        /// before the try, so a missing or malformed file throws out of this method. Each flag is
        /// false when its element is absent. A present element goes through Convert.ToBoolean,
        /// which accepts true or false in any letter case and throws on anything else; that ends
        /// the method with false, and flags already set keep their values.
        /// </summary>
        private bool ParseGeneralSectionXml(string InFile, TorridonBreakerModule NewModule)
        {
            bool rtnVal = true;

            System.Xml.XmlElement tmpNode;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(InFile);

            try
            {
                // A missing Module_Information or General element makes the indexing throw, which
                // lands in the catch and gives false.
                System.Xml.XmlElement tmp = (System.Xml.XmlElement)doc["Module_Information"]["General"];

                //Plug State read available. If not present then assume not available
                if ((tmpNode = (System.Xml.XmlElement)tmp["HotPlugRead_Present"]) != null)
                    NewModule.mPlugStateReadAvail = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mPlugStateReadAvail = false;

                //Glitch State read available. If not present then assume not available
                if ((tmpNode = (System.Xml.XmlElement)tmp["GlitchStateRead_Present"]) != null)
                    NewModule.mGlitchStateReadAvail = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mGlitchStateReadAvail = false;

                if ((tmpNode = (System.Xml.XmlElement)tmp["Triggering_Present"]) != null)
                    NewModule.mTriggering_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mTriggering_Present = false;

                // The XML element name is HighResTiming_Present, but it sets
                // mMultiResTiming_Present, the same mapping the text parser uses.
                if ((tmpNode = (System.Xml.XmlElement)tmp["HighResTiming_Present"]) != null)
                    NewModule.mMultiResTiming_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mMultiResTiming_Present = false;

                if ((tmpNode = (System.Xml.XmlElement)tmp["BounceV2_Present"]) != null)
                    NewModule.mBounceV2_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mBounceV2_Present = false;

                if ((tmpNode = (System.Xml.XmlElement)tmp["PowerInjection_Present"]) != null)
                    NewModule.mPowerInjection_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mPowerInjection_Present = false;

                // The remaining flags follow the same rule. HostPowerTriggering_Present is read
                // only as a boolean here, so, unlike the text parser, the XML path never fills the
                // host trigger channel list.
                if ((tmpNode = (System.Xml.XmlElement)tmp["SourceUserBounce_Present"]) != null)
                    NewModule.mSourceUserBounceAvail = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mSourceUserBounceAvail = false;

                //Signal drive
                if ((tmpNode = (System.Xml.XmlElement)tmp["SignalDrive_Present"]) != null)
                    NewModule.mSignalDrive_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mSignalDrive_Present = false;

                //Signal monitor
                if ((tmpNode = (System.Xml.XmlElement)tmp["SignalMonitor_Present"]) != null)
                    NewModule.mSignalMonitor_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mSignalMonitor_Present = false;

                //Host 3.3 and 12
                if ((tmpNode = (System.Xml.XmlElement)tmp["HostPowerTriggering_Present"]) != null)
                    NewModule.mHostPowerTriggering_Present = Convert.ToBoolean(tmpNode.InnerText);
                else
                    NewModule.mHostPowerTriggering_Present = false;
            }
            catch (Exception)
            {
                rtnVal = false;
            }

            return rtnVal;
        }

        private bool ParseGeneralSection(FileLineReader InFile, TorridonBreakerModule NewModule)
        {
            bool success = false;
            string tmp = null;
            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();


                // The stop test is Contains, not a check of the first character. A settings line
                // with '@' anywhere in it therefore ends the section and is treated as the next
                // tag line.
                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    // SettingsGroup receives all collected lines at once and answers the lookups
                    // below by setting name.
                    SettingsGroup tmpGeneral = new SettingsGroup(StringVals);

                    //Plug State read available. If not present then assume not available
                    string setValue = tmpGeneral.GetValue("HotPlugRead_Present");
                    if (setValue != null)
                        NewModule.mPlugStateReadAvail = Convert.ToBoolean(setValue);
                    else
                        NewModule.mPlugStateReadAvail = false;

                    //Glitch State read available. If not present then assume not available
                    setValue = tmpGeneral.GetValue("GlitchStateRead_Present");
                    if (setValue != null)
                        NewModule.mGlitchStateReadAvail = Convert.ToBoolean(setValue);
                    else
                        NewModule.mGlitchStateReadAvail = false;

                    setValue = tmpGeneral.GetValue("Triggering_Present");
                    if (setValue != null)
                        NewModule.mTriggering_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mTriggering_Present = false;

                    setValue = tmpGeneral.GetValue("HighResTiming_Present");
                    if (setValue != null)
                        NewModule.mMultiResTiming_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mMultiResTiming_Present = false;

                    setValue = tmpGeneral.GetValue("BounceV2_Present");
                    if (setValue != null)
                        NewModule.mBounceV2_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mBounceV2_Present = false;

                    setValue = tmpGeneral.GetValue("PowerInjection_Present");
                    if (setValue != null)
                        NewModule.mPowerInjection_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mPowerInjection_Present = false;

                    setValue = tmpGeneral.GetValue("SourceUserBounce_Present");
                    if (setValue != null)
                        NewModule.mSourceUserBounceAvail = Convert.ToBoolean(setValue);
                    else
                        NewModule.mSourceUserBounceAvail = false;

                    //Signal drive
                    setValue = tmpGeneral.GetValue("SignalDrive_Present");
                    if (setValue != null)
                        NewModule.mSignalDrive_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mSignalDrive_Present = false;

                    //Signal monitor
                    setValue = tmpGeneral.GetValue("SignalMonitor_Present");
                    if (setValue != null)
                        NewModule.mSignalMonitor_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mSignalMonitor_Present = false;

                    //Host 3.3 and 12
                    setValue = tmpGeneral.GetValue("HostPowerTriggering_Present");
                    if (setValue != null)
                    {
                        bool quickTest;

                        // HostPowerTriggering_Present takes two forms. A boolean true clears the
                        // channel list and sets the two default rails, while false only clears the
                        // flag and leaves the list as it was. Any other value is treated as a
                        // comma list of channel names, appended to the existing list without
                        // clearing it. Example: 3V3_HOST,5V_HOST adds both names and sets the flag
                        // true.
                        if (bool.TryParse(setValue, out quickTest))
                        {
                            //Boolean value used
                            NewModule.mHostPowerTriggering_Present = quickTest;
                            
                            //Accept the defaults if we're enabling support
                            if (quickTest)
                            {
                                // mHostPowerTriggering_Channels is not created here, so the module
                                // must already hold a list.
                                NewModule.mHostPowerTriggering_Channels.Clear();
                                NewModule.mHostPowerTriggering_Channels.Add("3V3_HOST");
                                NewModule.mHostPowerTriggering_Channels.Add("12V_HOST");
                            }
                                
                        }
                        else
                        {
                            //Split the comma separated list of host trigger channels
                            string[] hostTriggerValues = setValue.Split(',');

                            if (hostTriggerValues != null)
                            {

                                foreach (string value in hostTriggerValues)
                                {
                                    NewModule.mHostPowerTriggering_Channels.Add(value);
                                }
                                NewModule.mHostPowerTriggering_Present = true;
                            }
                            else
                            {
                                NewModule.mHostPowerTriggering_Present = false;
                            }
                        }
                    }
                    else
                    {
                        NewModule.mHostPowerTriggering_Present = false;
                    }
                    
                }
                else
                    return false;
                // Set only after every flag has converted without an exception.
                success = true;
            }
            catch
            {
                success = false;
            }
            finally
            {
                // Because this is in finally, it also runs after the early return false above.
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

            }

            return success;
        }

        private bool ParseGeneralSection(FileLineReader InFile, out Dictionary<string, string> SettingsFlags, out List<string> HostTriggerTypes)
        {
            bool success = false;
            string tmp = null;

            //Init the variables first
            SettingsFlags = new Dictionary<string, string>();
            HostTriggerTypes = null;
            
            try
            {
                tmp = InFile.GetNextLine();

                SettingsGroup parserSettings;
                string retVal;
                
                List<string> StringVals = new List<string>();
                
                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    parserSettings = new SettingsGroup(StringVals);
                    bool tempCheck;

                    // Names come from GetSettingNames and values from GetValue; a name whose value
                    // is null is left out of the dictionary.
                    foreach (string settingName in parserSettings.GetSettingNames())
                    {
                        retVal = parserSettings.GetValue(settingName);
                        if (retVal != null)
                            SettingsFlags.Add(settingName, retVal);
                    }

                    retVal = parserSettings.GetValue("HostPowerTriggering_Present");
                    if (retVal != null)
                    {
                        //Handle the old true false for 3.3 and 12 two rail systems
                        if (bool.TryParse(retVal, out tempCheck))
                        {
                            if (tempCheck)
                            {
                                HostTriggerTypes = new List<string>();
                                HostTriggerTypes.Add("3V3_HOST");
                                HostTriggerTypes.Add("12V_HOST");
                            }
                            else
                                HostTriggerTypes = null;
                        }
                        else
                        {
                            //New list entry e.g. "HostPowerTriggering_Present = "3V3_HOST,12V_HOST"
                            if (!SettingsFlags.ContainsKey("HostPowerTriggering_Present"))
                                SettingsFlags.Add("HostPowerTriggering_Present", "true");

                            // A channel list such as 3V3_HOST,12V_HOST becomes two entries, in
                            // order. The flag was added as true just above only if the copy loop
                            // had not already stored it; when it had, its dictionary value stays
                            // the list text.
                            string[] hostSetList = retVal.Split(new char[] { ',' });
                            HostTriggerTypes = new List<string>();
                            foreach (string hostSupport in hostSetList)
                            {
                                HostTriggerTypes.Add(hostSupport);
                            }
                        }
                    }
                }
                else
                    return false;
            }
            catch (Exception )
            {
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

                //Set the success
                success = true;
            }

            return success;
        }

        private bool ParseCustomTestVariablesSection(FileLineReader InFile, out Dictionary<string, string> CustomData)
        {
            bool success = false;
            string tmp = null;

            //Init the variables first
            CustomData = new Dictionary<string, string>();

            try
            {
                tmp = InFile.GetNextLine();

                SettingsGroup parserSettings;
                string retVal;

                List<string> CustomVals = new List<string>();
                
                while (tmp != null && !tmp.Contains("@"))
                {
                    CustomVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (CustomVals != null && CustomVals.Count > 0)
                {
                    parserSettings = new SettingsGroup(CustomVals);

                    foreach (string settingName in parserSettings.GetSettingNames())
                    {
                        retVal = parserSettings.GetValue(settingName);
                        if (retVal != null)
                            CustomData.Add(settingName, retVal);
                    }
                }
                else
                    return false;
            }
            catch
            {
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

                //Set the success
                success = true;
            }

            return success;
        }
        private bool ParseGeneralSection(FileLineReader InFile, TorridonMuxModule NewModule)
        {
            bool success = false;
            string tmp = null;
            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpGeneral = new SettingsGroup(StringVals);

                    //Delay feature present
                    string setValue = tmpGeneral.GetValue("ConnectDelay_Present");
                    // The mux settings after this block are read whether or not connect delay is
                    // supported.
                    if (setValue != null)
                        NewModule.mConnectDelay_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mConnectDelay_Present = false;

                    //Initial delay enabled
                    if (NewModule.mConnectDelay_Present)
                    {
                        //Get the initial connectio length range limits
                        List<string> configVal = tmpGeneral.GetAllValues("ConnectDelay_Limits");
                        // ConnectDelay_Limits may occur several times; each value is one range
                        // read by ParseLimitString and added to a single ModuleRangeParam. The
                        // starting delay is then the allowed value closest to 0, cast to int. With
                        // no such setting the limits stay null and mConnectDelay is not touched.
                        if (configVal == null)
                        {
                            NewModule.mConnectDelay_Limits = null;
                        }
                        else
                        {
                            NewModule.mConnectDelay_Limits = new ModuleRangeParam();
                            foreach (string rangeVal in configVal)
                            {
                                // A range that Add rejects fails the whole section with an
                                // exception.
                                if (!NewModule.mConnectDelay_Limits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Connection length limits section could not be added, possible unit clash");
                            }

                            //Set the default connection delay to the closest valid value
                            NewModule.mConnectDelay = (int)(NewModule.mConnectDelay_Limits.GetClosestValue(0));
                        }
                    }

                    setValue = tmpGeneral.GetValue("ForwardCommand_Present");
                    // Missing means supported here: both ForwardCommand_Present and
                    // SataOff_Present default to true.
                    if (setValue == null)
                        NewModule.mForwardCommand_Present = true;
                    else
                        NewModule.mForwardCommand_Present = Convert.ToBoolean(setValue);

                    setValue = tmpGeneral.GetValue("SataOff_Present");
                    if (setValue == null)
                        NewModule.mSataOff_Present = true;
                    else
                        NewModule.mSataOff_Present = Convert.ToBoolean(setValue);

                    setValue = tmpGeneral.GetValue("OffPortName");
                    // Required setting; without it the exception makes the method return false.
                    if (setValue == null)
                        throw new Exception("A valid 'OffPortName' setting was not found");
                    NewModule.mPortOffName = setValue;

                    //Width of the graphical port name boxes
                    setValue = tmpGeneral.GetValue("PortNameDisplayWidth");
                    if (setValue == null)
                        throw new Exception("A valid 'PortNameDisplayWidth' setting was not found");
                    // Convert.ToInt32 throws on non-numeric text, which also fails the section.
                    NewModule.mPortNameDisplayWidth = Convert.ToInt32(setValue);

                    //Height of the graphical port name boxes
                    setValue = tmpGeneral.GetValue("PortNameDisplayHeight");
                    if (setValue == null)
                        throw new Exception("A valid 'PortNameDisplayHeight' setting was not found");
                    NewModule.mPortNameDisplayHeight = Convert.ToInt32(setValue);

                }
                else
                    return false;
                success = true;
            }
            catch
            {
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

            }

            return success;
        }

        private bool ParseGeneralSection(FileLineReader InFile, TorridonPowerModule NewModule)
        {
            bool success = false;
            string tmp = null;
            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpGeneral = new SettingsGroup(StringVals);

                    string setValue = tmpGeneral.GetValue("Logging_Present");
                    if (setValue != null)
                        NewModule.mLogging_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mLogging_Present = false;

                    setValue = tmpGeneral.GetValue("Triggering_Present");
                    if (setValue != null)
                        NewModule.mTriggering_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mTriggering_Present = false;

                    setValue = tmpGeneral.GetValue("Fixture_Version");
                    int fixtureTest = 1;
                    // Fixture_Version is trimmed and parsed as an integer. Example: '2 ' gives 2,
                    // while a missing or non-numeric value such as two gives the default 1,
                    // because the else branch sets 1 explicitly.
                    if ((setValue != null) && int.TryParse(setValue.Trim(), out fixtureTest))
                        NewModule.mIntelligentFixture_Detection = fixtureTest;
                    else
                        NewModule.mIntelligentFixture_Detection = 1; //Assume standard


                    setValue = tmpGeneral.GetValue("OutputVoltageLimit_Present");
                    if (setValue != null)
                        NewModule.mOutputVoltageLimit_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mOutputVoltageLimit_Present = false;


                    setValue = tmpGeneral.GetValue("PreTrigger_Present");
                    if (setValue != null)
                        NewModule.mPreTriggerOffset_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mPreTriggerOffset_Present = false;

                    setValue = tmpGeneral.GetValue("MeasThreshTrigger_Present");
                    if (setValue != null)
                        NewModule.mThresholdRecordTrigger_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mThresholdRecordTrigger_Present = false;

                    setValue = tmpGeneral.GetValue("OutputPullDown_Present");
                    if (setValue != null)
                        NewModule.mOutputPullDown_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mOutputPullDown_Present = false;

                    setValue = tmpGeneral.GetValue("OutputCapacitance_Present");
                    if (setValue != null)
                        NewModule.mOutputCapacitance_Present = Convert.ToBoolean(setValue);
                    else
                        NewModule.mOutputCapacitance_Present = false;

                    setValue = tmpGeneral.GetValue("MemorySize_Present");
                    if (setValue != null)
                    {
                        // The presence of MemorySize_Present alone turns the feature on, and its
                        // value is the capacity, parsed with Convert.ToInt64 rather than as a
                        // boolean. Example: a value of 131072 sets capacity 131072, while a value
                        // of true would throw. Without the setting, capacity defaults to 65535.
                        NewModule.mMemorySizable_Present = true;
                        NewModule.mMemoryCapacity = Convert.ToInt64(setValue);
                    }
                    else
                    {
                        NewModule.mMemorySizable_Present = false;
                        NewModule.mMemoryCapacity = 65535;
                    }

                    // When CurrentMeasSize is missing, the default depends only on whether
                    // OutputPullDown_Present exists, not on its value. A section with
                    // OutputPullDown_Present set to false and no CurrentMeasSize still gets 4; one
                    // without that setting gets 2.
                    setValue = tmpGeneral.GetValue("CurrentMeasSize");
                    if (setValue != null)
                    {
                        NewModule.mCurrentMeasSize = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        //No explicit config option - Default to 4 for Power Modules

                        if (tmpGeneral.GetValue("OutputPullDown_Present") != null)
                        {
                            //Power module 4 bytes
                            NewModule.mCurrentMeasSize = 4;
                        }
                        else
                        {
                            //Default to MP PPM - Unsigned positive values x HDD Powermodules
                            NewModule.mCurrentMeasSize = 2;
                        }

                    }

                    //Trigger index support
                    setValue = tmpGeneral.GetValue("MultiRangeThresh_Present");
                    if (setValue != null)
                    {
                        NewModule.mMultiRangeThresh_Present = Convert.ToBoolean(setValue);
                    }
                    else
                    {
                        NewModule.mMultiRangeThresh_Present = false;
                    }

                    setValue = tmpGeneral.GetValue("OutputModeSwitch");
                    if (setValue != null)
                    {
                        NewModule.mOutputModeSwitch_Present = true;
                        NewModule.mOutputModeSwitch_Options = new List<string>();
                        // The value is split on '|': A|B gives the options A and B. Without the
                        // setting, the option list is null, not empty.
                        string[] switchValues = setValue.Split(new char[] { '|' });

                        foreach (string tmpSwitchMode in switchValues)
                        {
                            NewModule.mOutputModeSwitch_Options.Add(tmpSwitchMode);
                        }
                    }
                    else
                    {
                        NewModule.mOutputModeSwitch_Present = false;
                        NewModule.mOutputModeSwitch_Options = null;
                    }

                    // Graph_Display_Min, MeasDumpVersion and the four temperature limits below use
                    // Convert.ToInt32 on their value. When missing they fall back to fixed
                    // defaults: 100, 1, then 40, 53, 45 and 70 for the temperatures.
                    setValue = tmpGeneral.GetValue("Graph_Display_Min");
                    if (setValue != null)
                    {
                        NewModule.mGraphDisplayMin = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        NewModule.mGraphDisplayMin = 100;
                    }

                    //Default for MP/HDD PPM
                    setValue = tmpGeneral.GetValue("MeasDumpVersion");
                    if (setValue == null)
                    {
                        NewModule.mMeasDumpVersion = 1;
                    }
                    else
                    {
                        NewModule.mMeasDumpVersion = Convert.ToInt32(setValue);
                    }
                    
                    setValue = tmpGeneral.GetValue("TempWarningUnit");
                    if (setValue != null)
                    {
                        NewModule.mUnitWarningTemp = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        NewModule.mUnitWarningTemp = 40; //Celcius 
                    }

                    setValue = tmpGeneral.GetValue("TempNearCutoffUnit");
                    if (setValue != null)
                    {
                        NewModule.mUnitCutoffTemp = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        NewModule.mUnitCutoffTemp = 53; //Celcius 
                    }

                    setValue = tmpGeneral.GetValue("TempWarningFet");
                    if (setValue != null)
                    {
                        NewModule.mFetWarningTemp = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        NewModule.mFetWarningTemp = 45; //Celcius 
                    }

                    setValue = tmpGeneral.GetValue("TempNearCutoffFet");
                    if (setValue != null)
                    {
                        NewModule.mFetCutoffTemp = Convert.ToInt32(setValue);
                    }
                    else
                    {
                        NewModule.mFetCutoffTemp = 70; //Celcius 
                    }

                    // The last three flags follow the usual pattern: missing means false, and a
                    // present value must be a boolean.
                    setValue = tmpGeneral.GetValue("MidwayRecordViewing_Disabled");
                    if (setValue != null)
                    {
                        NewModule.mDisallowMidwayRecordViewing = Convert.ToBoolean(setValue);
                    }
                    else
                    {
                        NewModule.mDisallowMidwayRecordViewing = false;
                    }

                    setValue = tmpGeneral.GetValue("FixtureChangeFlag_Present");
                    if (setValue != null)
                    {
                        NewModule.mFixtureModeChangeFlag = Convert.ToBoolean(setValue);
                    }
                    else
                    {
                        NewModule.mFixtureModeChangeFlag = false;
                    }

                    setValue = tmpGeneral.GetValue("PamFeatureSet_Present");
                    if (setValue != null)
                    {
                        NewModule.mPamFeatureSetFlag = Convert.ToBoolean(setValue);
                    }
                    else
                    {
                        NewModule.mPamFeatureSetFlag = false;
                    }


                }
                else
                    return false;
            }
            catch
            {
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

                //Set the success
                success = true;
            }

            return success;
        }



        /// <summary>
        /// Builds the measurement list from the children of the Measurements element. Each child
        /// needs a Type attribute and a Name element; Unit is optional. When Unit is missing it is
        /// derived from the type by substring, checked in the order Current, Power, Volt, so a type
        /// containing both Current and Power gets mA, and any other type gets a null unit. A
        /// missing Measurements element or a missing required part throws into the catch.
        /// </summary>
        private bool ParseMeasureSectionXml(string InFile, out List<ModuleMeasurement> Measurements)
        {
            Measurements = new List<ModuleMeasurement>();

            ModuleMeasurement tmp;
            List<ModuleMeasurement> tmpMeasures = null;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            try
            {
                doc.Load(InFile);

                tmpMeasures = new List<ModuleMeasurement>();
                System.Xml.XmlElement tmp2;

                foreach (System.Xml.XmlNode meas in doc["Module_Information"]["Measurements"].ChildNodes)
                {
                    tmp = new ModuleMeasurement();

                    tmp.mType = meas.Attributes["Type"].InnerText;
                    tmp.mName = meas["Name"].InnerText;

                    tmp2 = (System.Xml.XmlElement)meas["Unit"];
                    if (tmp2 == null)
                    {
                        if (tmp.Type.Contains("Current"))
                        {
                            tmp.mUnit = "mA";
                        }
                        else if (tmp.Type.Contains("Power"))
                        {
                            tmp.mUnit = "mW";
                        }
                        else if (tmp.Type.Contains("Volt"))
                        {
                            tmp.mUnit = "mV";
                        }
                        else
                            tmp.mUnit = null;
                    }
                    else
                        tmp.mUnit = tmp2.InnerText;

                    tmpMeasures.Add(tmp);
                }
            }
            catch
            {
                Measurements = null;
                return false;
            }
            finally
            {
                Measurements = tmpMeasures;
            }


            return true;
        }

        //Measurements file section ‘@MEASURE’
        private bool ParseMeasureSection(FileLineReader InFile, out List<ModuleMeasurement> Measurements)
        {
            // Parses a text @MEASURE section in which every line up to the next line containing
            // '@' defines one measurement as comma-separated settings. Name and Type are required
            // and fail the section when missing. Unit follows the same type-based defaults as the
            // XML parser, so a Voltage type with no Unit gets mV. NominalValue is optional: a
            // value that is not an integer becomes -1, and a missing one leaves the measurement's
            // default.
            string tmp;
            ModuleMeasurement newMeasure;
            List<ModuleMeasurement> tmpMeasures = null;

            try
            {
                //Create a new empty list
                tmpMeasures = new List<ModuleMeasurement>();

                //Iterate the lines of the section until there is end of file or new section
                tmp = InFile.GetNextLine();
                while (tmp != null && !tmp.Contains("@"))
                {
                    //Parse the comma delimited fields for the settings
                    CSV.SettingsGroup tmpSettings = new CSV.SettingsGroup(tmp);

                    if (tmpSettings == null)
                        throw new Exception("Measurement setup line not valid");

                    //Create a new empty measurement
                    newMeasure = new ModuleMeasurement();

                    //Parse the measurement name
                    string strVal = tmpSettings.GetValue("Name");
                    if (strVal == null)
                        throw new Exception("Mesurement name not found");
                    newMeasure.mName = strVal;

                    //Parse the measurement type (signal begin sent)
                    strVal = tmpSettings.GetValue("Type");
                    if (strVal == null)
                        throw new Exception("Mesurement type not found");
                    newMeasure.mType = strVal;

                    //Parse the units
                    strVal = tmpSettings.GetValue("Unit");
                    if (strVal == null)
                    {
                        if (newMeasure.Type.Contains("Current"))
                        {
                            newMeasure.mUnit = "mA";
                        }
                        else if (newMeasure.Type.Contains("Power"))
                        {
                            newMeasure.mUnit = "mW";
                        }
                        else if (newMeasure.Type.Contains("Volt"))
                        {
                            newMeasure.mUnit = "mV";
                        }
                        else
                            newMeasure.mUnit = null;
                    }
                    else
                        newMeasure.mUnit = strVal;

                    //Parse the nominal value
                    strVal = tmpSettings.GetValue("NominalValue");
                    if (strVal != null)
                    {
                        // TryParse writes 0 on failure, so the -1 assignment is what marks an
                        // unreadable value.
                        if (!Int32.TryParse(strVal, out newMeasure.mNominalValue))
                            newMeasure.mNominalValue = -1;
                    }
                    
                    //Return the added measurement
                    tmpMeasures.Add(newMeasure);

                    tmp = InFile.GetNextLine();
                }

                // The line that stopped the loop belongs to the next section and is pushed back
                // for the caller.
                if (tmp != null)
                    //Line was not consumed as part of the measurement section parsing - Push it back
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                //init an empty list object
                Measurements = null;
                return false;
            }
            finally
            {
                Measurements = tmpMeasures;
            }

            return true;
        }

        /// <summary>
        /// Power module variant. After the normal parse, it adds one measurement per alternate port
        /// for each distinct measurement type other than SelfVoltage, named after the port and
        /// copying the type and unit. The result of the basic parse is not checked, and this
        /// overload returns true whenever it completes. An exception here, for example from a null
        /// port list, propagates to the caller's catch.
        /// </summary>
        private bool ParseMeasureSection(FileLineReader InFile, out List<ModuleMeasurement> Measurements, List<PowerModulePort> AlternativePorts)
        {
            ModuleMeasurement ActiveShuntCurMeasurement = new ModuleMeasurement();

            //Continue parsing normally but end up with a detailed list of measurements in return
            ParseMeasureSection(InFile, out Measurements);

            ModuleMeasurement tmpMeasure;
            // Types already expanded; a second measurement of the same type adds no more per-port
            // copies.
            List<string> addedMeasures = new List<string>();


            //Find measure types that need to be added
            for (int i = Measurements.Count - 1; i >= 0; i--)
            {
                // The loop starts from the original last index and counts down, so measurements
                // appended inside the loop sit beyond it and are never revisited. Example: Current
                // and Voltage measurements with alternate ports ALT1 and ALT2 add Voltage/ALT1,
                // Voltage/ALT2, Current/ALT1 and Current/ALT2, in that order, when no equal
                // entries exist.
                tmpMeasure = Measurements[i];

                //Ignore self volatage
                if (tmpMeasure.Type == "SelfVoltage")
                    continue;
                else if (addedMeasures.Contains(tmpMeasure.Type))
                    continue;

                //We need a measure control for every alternate port.
                //Iterate the alt port list. When a Alt type detected, add
                //the measure type, connected to the alt port on the 
                //power module
                //
                //Basic list is already parsed in and added to Measurements
                foreach (PowerModulePort tmpPort in AlternativePorts)
                {
                    if (tmpPort.mIsAlternate)
                    {
                        ActiveShuntCurMeasurement = new ModuleMeasurement();
                        ActiveShuntCurMeasurement.mType = tmpMeasure.Type;
                        ActiveShuntCurMeasurement.mUnit = tmpMeasure.Unit;
                        ActiveShuntCurMeasurement.mName = tmpPort.mPortName;

                        // Contains uses ModuleMeasurement's Equals to decide whether an equal
                        // entry is already present.
                        if (!Measurements.Contains(ActiveShuntCurMeasurement))
                            Measurements.Add(ActiveShuntCurMeasurement);
                    }
                }

                //Don't add again
                addedMeasures.Add(tmpMeasure.Type);

            }

            return true;
        }

        /// <summary>
        /// Reads glitch engine settings from the Glitch_Engine element. A GlitchSignals_present
        /// element sets version 1, and GlitchSignals_Version then overrides the version; cycle
        /// limits are read only when the version ends up as 1. Length and cycle defaults are the
        /// allowed values closest to 0, and the first PRBS setting listed becomes the default PRBS
        /// choice.
        /// </summary>
        private bool ParseGlitchSectionXml(string InFile, out ModuleGlitcher Glitcher)
        {
            bool rtnVal = true;

            System.Xml.XmlElement tmpNode;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            Glitcher = new ModuleGlitcher();

            try
            {
                doc.Load(InFile);
                System.Xml.XmlElement tmp = (System.Xml.XmlElement)doc["Module_Information"]["Glitch_Engine"];

                tmpNode = (System.Xml.XmlElement)tmp["GlitchSignals_present"];
                if (tmpNode == null)
                    Glitcher.mSignalGlitchAvail = false;
                else
                {
                    Glitcher.mSignalGlitchAvail = Convert.ToBoolean(tmpNode.InnerText);
                    // The version is set to 1 only when the presence element exists; otherwise it
                    // keeps whatever the new ModuleGlitcher holds.
                    Glitcher.mSignalGlitchVersion = 1;
                }

                //Versioning
                tmpNode = (System.Xml.XmlElement)tmp["GlitchSignals_Version"];
                if (tmpNode != null)
                {
                    Glitcher.mSignalGlitchVersion = Convert.ToInt32(tmpNode.InnerText);
                }

                tmpNode = (System.Xml.XmlElement)tmp["GlitchLength_Limits"];
                if (tmpNode == null)
                {
                    Glitcher.mGlitchLengthLimits = null;
                }
                else
                {
                    Glitcher.mGlitchLengthLimits = new ModuleRangeParam();
                    // Every child of the limits element is one range read by ParseXmlLimitSection;
                    // a rejected range throws and ends the parse in the catch.
                    foreach (System.Xml.XmlNode configVal in tmpNode.ChildNodes)
                    {
                        if (!Glitcher.mGlitchLengthLimits.Add(ParseXmlLimitSection(configVal)))
                            throw new Exception("Glitch length limits section could not be added, possible unit clash");
                    }
                    // The same closest-to-zero value seeds both the glitch length and the glitch
                    // cycle length.
                    Glitcher.mGlitchLength = Glitcher.mGlitchLengthLimits.GetClosestValue(0);
                    Glitcher.mGlitchCycleLength = Glitcher.mGlitchLengthLimits.GetClosestValue(0);
                }

                //Only complicated on the older v1 modules
                if (Glitcher.mSignalGlitchVersion == 1)
                {
                    tmpNode = (System.Xml.XmlElement)tmp["GlitchCycle_Limits"];
                    if (tmpNode == null)
                    {
                        Glitcher.mGlitchCycleLimits = null;
                    }
                    else
                    {
                        Glitcher.mGlitchCycleLimits = new ModuleRangeParam();
                        foreach (System.Xml.XmlNode configVal in tmpNode.ChildNodes)
                        {
                            if (!Glitcher.mGlitchCycleLimits.Add(ParseXmlLimitSection(configVal)))
                                throw new Exception("Glitch length limits section could not be added, possible unit clash");
                        }
                        Glitcher.mGlitchCycle = (int)Glitcher.mGlitchCycleLimits.GetClosestValue(0);
                    }
                }

                tmpNode = (System.Xml.XmlElement)tmp["GlitchMultiplier_Settings"];
                if (tmpNode == null)
                {
                    Glitcher.mGlitchMultiplierSettings = null;
                }
                else
                {
                    Glitcher.mGlitchMultiplierSettings = new List<string>();
                    foreach (System.Xml.XmlNode configValue in tmpNode.ChildNodes)
                    {
                        //All available multiplier values
                        Glitcher.mGlitchMultiplierSettings.Add(configValue.InnerText);
                    }
                }

                tmpNode = (System.Xml.XmlElement)tmp["GlitchPrbs_Settings"];
                if (tmpNode == null)
                {
                    Glitcher.mGlitchPrbsSettings = null;
                }
                else
                {
                    Glitcher.mGlitchPrbsSettings = new List<string>();
                    foreach (System.Xml.XmlNode configValue in tmpNode.ChildNodes)
                    {
                        Glitcher.mGlitchPrbsSettings.Add(configValue.InnerText);
                    }
                    // An empty GlitchPrbs_Settings element leaves the list empty, and the index
                    // throws into the catch.
                    Glitcher.mGlitchPrbs = Glitcher.mGlitchPrbsSettings[0];
                }
            }
            catch
            {
                Glitcher = null;
                rtnVal = false;
            }
            finally
            {
                rtnVal = true;
            }

            return rtnVal;
        }


        private bool ParseGlitchSection(FileLineReader InFile, out ModuleGlitcher Glitcher)
        {
            bool success = false;
            Glitcher = new ModuleGlitcher();

            try
            {
                string tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpGlitchSettings = new SettingsGroup(StringVals);
                    string configVal;

                    //'Do we support this feature at all
                    configVal = tmpGlitchSettings.GetValue("GlitchSignals_present");
                    if (configVal == null)
                        Glitcher.mSignalGlitchAvail = false;
                    else
                    {
                        Glitcher.mSignalGlitchAvail = Convert.ToBoolean(configVal);
                        // A presence setting implies version 1 until GlitchSignals_Version gives
                        // another number.
                        Glitcher.mSignalGlitchVersion = 1;
                    }

                    configVal = tmpGlitchSettings.GetValue("GlitchSignals_Version");
                    if (configVal != null)
                    {
                        //Single signal glitch version present - Update from base version 1
                        Glitcher.mSignalGlitchVersion = Convert.ToInt32(configVal);
                    }

                    //Avaialble legnths
                    List<string> configVals = tmpGlitchSettings.GetAllValues("GlitchLength_Limits");
                    // GlitchLength_Limits may repeat, with each value being one range for
                    // ParseLimitString.
                    if (configVals == null)
                    {
                        Glitcher.mGlitchLengthLimits = null;
                    }
                    else
                    {
                        Glitcher.mGlitchLengthLimits = new ModuleRangeParam();
                        foreach (string rangeVal in configVals)
                        {
                            if (!Glitcher.mGlitchLengthLimits.Add(ParseLimitString(rangeVal)))
                                throw new Exception("Glitch length limits section could not be added, possible unit clash");
                        }
                        Glitcher.mGlitchLength = Glitcher.mGlitchLengthLimits.GetClosestValue(0);
                        Glitcher.mGlitchCycleLength = Glitcher.mGlitchLengthLimits.GetClosestValue(0);
                    }

                    //Only complicated on the older v1 modules
                    if (Glitcher.mSignalGlitchVersion == 1)
                    {
                        configVals = tmpGlitchSettings.GetAllValues("GlitchCycle_Limits");
                        if (configVals == null)
                        {
                            Glitcher.mGlitchCycleLimits = null;
                        }
                        else
                        {
                            Glitcher.mGlitchCycleLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!Glitcher.mGlitchCycleLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Glitch cycle limits section could not be added, possible unit clash");
                            }
                            Glitcher.mGlitchCycle = (int)Glitcher.mGlitchCycleLimits.GetClosestValue(0);
                        }
                    }

                    configVal = tmpGlitchSettings.GetValue("GlitchMultiplier_Settings");
                    if (configVal == null)
                    { 
                        Glitcher.mGlitchMultiplierSettings = null;
                    }
                    else
                    {
                        Glitcher.mGlitchMultiplierSettings = new List<string>();
                        foreach (string configValue in CsvLineSplitter(configVal))
                        {
                            //All available multiplier values
                            Glitcher.mGlitchMultiplierSettings.Add(configValue);
                        }
                    }

                    configVal = tmpGlitchSettings.GetValue("GlitchPrbs_Settings");
                    if (configVal == null)
                    {
                        Glitcher.mGlitchPrbsSettings = null;
                    }
                    else
                    {
                        Glitcher.mGlitchPrbsSettings = new List<string>();
                        foreach (string configValue in CsvLineSplitter(configVal)) 
                        {
                            Glitcher.mGlitchPrbsSettings.Add(configValue);
                        }
                        // The first listed PRBS setting becomes the current one.
                        Glitcher.mGlitchPrbs = Glitcher.mGlitchPrbsSettings[0];
                    }
                        

                }
                else
                {
                    throw new Exception("No settings found for @GLITCH section");
                }

                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

                success = true;
            }
            catch
            {
                Glitcher = null;
                success = false;
            }

            return success;
        }

        //Source parser section
        private bool ParseSourcesSectionXml(string InFile, out List<ModuleSource> Sources)
        {
            // Reads every child of the Sources element as one source. The Name attribute and the
            // Number and Type elements are required. Type must be a ModuleSource_Type name,
            // matched case-sensitively by Enum.Parse, which also accepts a numeric value. Delay
            // and bounce limits are optional, and their Add results are not checked here, unlike
            // in the text parser. The result is true only when at least one source was read.
            bool rtnVal = false;
            ModuleSource tmpSource = null;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            Sources = null;

            try
            {
                doc.Load(InFile);

                System.Xml.XmlElement tmp = (System.Xml.XmlElement)doc["Module_Information"]["Sources"];
                Sources = new List<ModuleSource>();
                System.Xml.XmlElement subsection_enable;
                System.Xml.XmlElement subsection_limits;
                System.Xml.XmlElement subsection_extra;

                TimeValue defaultTimeVal;


                foreach (System.Xml.XmlNode source in tmp.ChildNodes)
                {
                    tmpSource = new ModuleSource();
                    tmpSource.mSourceName = source.Attributes["Name"].InnerText;
                    // A Number that is not an integer, or any missing required part, throws and
                    // discards the whole source list, not just this source.
                    tmpSource.mSourceNumber = Convert.ToInt32(source["Number"].InnerText);
                    tmpSource.mSourceType = (ModuleSource_Type)Enum.Parse(typeof(ModuleSource_Type), source["Type"].InnerText);

                    subsection_enable = (System.Xml.XmlElement)source["SourceEnable_Present"];
                    if (subsection_enable == null)
                        tmpSource.mSourceEnableAvail = false;
                    else
                        tmpSource.mSourceEnableAvail = Convert.ToBoolean(subsection_enable.InnerText);

                    subsection_enable = (System.Xml.XmlElement)source["DefaultDelay"];
                    if (subsection_enable != null)
                    {
                        // A DefaultDelay that StringToTime cannot read falls back to 0 ms. With no
                        // DefaultDelay element, the field keeps the new source's own value.
                        if (TimeValue.StringToTime(subsection_enable.InnerText, out defaultTimeVal))
                        {
                            tmpSource.mDefaultInitialDelay = defaultTimeVal;
                        }
                        else
                        {
                            tmpSource.mDefaultInitialDelay = new TimeValue(0, TimeUnit.ms);
                        }
                    }

                    subsection_limits = (System.Xml.XmlElement)source["SourceDelay_Limits"];
                    if (subsection_limits != null)
                    {
                        tmpSource.mInitialDelayLimits = new ModuleRangeParam();
                        foreach (System.Xml.XmlNode configVal in subsection_limits.ChildNodes)
                        {
                            tmpSource.mInitialDelayLimits.Add(ParseXmlLimitSection(configVal));
                        }
                    }
                    else
                    {
                        tmpSource.mInitialDelayLimits = null;
                    }

                    // Bounce settings are nested in a SourceBounce element; without it, none of
                    // the bounce fields are set here.
                    subsection_extra = (System.Xml.XmlElement)source["SourceBounce"];
                    if (subsection_extra != null)
                    {
                        subsection_enable = (System.Xml.XmlElement)subsection_extra["SourceBounce_Present"];
                        if (subsection_enable != null)
                            tmpSource.mBounceAvail = Convert.ToBoolean(subsection_enable.InnerText);
                        else
                            tmpSource.mBounceAvail = false;

                        subsection_limits = (System.Xml.XmlElement)subsection_extra["BounceLength_Limits"];
                        if (subsection_limits != null)
                        {
                            tmpSource.mBounceLengthLimits = new ModuleRangeParam();
                            foreach (System.Xml.XmlNode configVal in subsection_limits.ChildNodes)
                            {
                                tmpSource.mBounceLengthLimits.Add(ParseXmlLimitSection(configVal));
                            }
                        }
                        else
                        {
                            tmpSource.mBounceLengthLimits = null;
                        }

                        subsection_limits = (System.Xml.XmlElement)subsection_extra["BouncePeriod_Limits"];
                        if (subsection_limits != null)
                        {
                            tmpSource.mBouncePeriodLimits = new ModuleRangeParam();
                            foreach (System.Xml.XmlNode configVal in subsection_limits.ChildNodes)
                            {
                                tmpSource.mBouncePeriodLimits.Add(ParseXmlLimitSection(configVal));
                            }
                        }
                        else
                        {
                            tmpSource.mBouncePeriodLimits = null;
                        }

                        subsection_limits = (System.Xml.XmlElement)subsection_extra["BounceDuty_Limits"];
                        if (subsection_limits != null)
                        {
                            tmpSource.mBounceDutyCycleLimits = new ModuleRangeParam();
                            foreach (System.Xml.XmlNode configVal in subsection_limits.ChildNodes)
                            {
                                tmpSource.mBounceDutyCycleLimits.Add(ParseXmlLimitSection(configVal));
                            }
                        }
                        else
                        {
                            tmpSource.mBounceDutyCycleLimits = null;
                        }
                    }
                    Sources.Add(tmpSource);
                }
            }
            catch (Exception)
            {
                Sources = null;
                rtnVal = false;
            }
            finally
            {
                // Sources is null after an exception, so any error, or a Sources element with no
                // children, gives false.
                if (Sources != null && Sources.Count > 0)
                    rtnVal = true;
                else
                    rtnVal = false;
            }

            return rtnVal;
        }

        private bool ParseSourcesSection(FileLineReader InFile, out List<ModuleSource> Sources)
        {
            bool rtnVal = false;

            string tmp = null;
            ModuleSource curSource = null;
            Sources = null;

            try
            {
                Sources = new List<ModuleSource>();

                while (true)
                {
                    tmp = InFile.GetNextLine();

                    // End of file is accepted only between blocks and after at least one source.
                    if (tmp == null)
                    {
                        //EOF - No source and no current source
                        if ((curSource == null) && (Sources != null) && (Sources.Count > 0))
                            break;
                        else
                            throw new Exception("Unexpected end of file while parsing sources");
                    }

                    if (tmp.IndexOf("@SOURCE_START") == 0)
                    {
                        // A start tag while a source is still open is an error.
                        if (curSource != null)
                            throw new Exception("Source start found while a source was still being built");

                        //New Source so Create new blank source
                        curSource = new ModuleSource();

                        //Parse out the basic settings for the source
                        if (!ParseSourceBasicsSection(InFile, curSource))
                            throw new Exception("Invalid SOURCE_START section");
                    }
                    else if (tmp.IndexOf("@SOURCE_BOUNCE") == 0)
                    {
                        //Parse out the basics for the source
                        if (ParseSourceBounceSection(InFile, curSource))
                            continue;
                        else
                            throw new Exception("Invalid SOURCE_BOUNCE section");
                    }
                    else if (tmp.IndexOf("@SOURCE_END") == 0)
                    {
                        // Only a source opened by @SOURCE_START can be closed; an end tag with
                        // nothing open is an error.
                        if (curSource != null)
                        {
                            //End of current source - Add it and set the current source to null
                            Sources.Add(curSource);
                            curSource = null;
                        }
                        else
                        {
                            throw new Exception("End of source found but source setup was bad/missing");
                        }
                    }
                    else if (tmp[0] == '@')
                    {
                        InFile.ReturnLine(tmp); //New section started start of new section so return gracefully
                        break;
                    }
                }

            }
            catch (Exception )
            {
                // The failing line is pushed back so the caller re-reads it. Sources becomes null,
                // which the finally block turns into a false result.
                if (tmp != null)
                    InFile.ReturnLine(tmp); //Revert back to start of source error section

                Sources = null; //Undo dataset sources - Not parsed successfully
                rtnVal = false;
            }
            finally
            {
                if (Sources != null && Sources.Count > 0)
                    rtnVal = true;
                else
                    rtnVal = false;
            }

            return rtnVal;
        }

        /// <summary>
        /// Reads the bounce settings of the current source. If SourceBounce_Present is missing,
        /// bounce is switched off and the rest of the settings are ignored. Each limits setting may
        /// repeat, one range per value. The starting length and period are the allowed values
        /// closest to 0, wrapped as TimeValue in the range's unit, and the duty cycle is that value
        /// cast to int.
        /// </summary>
        private bool ParseSourceBounceSection(FileLineReader InFile, ModuleSource NewSource)
        {
            //Bounce feature flag and limits:
            //mBounceAvail
            //mBounceLengthLimits
            //mBouncePeriodLimits
            //mBounceDutyCycleLimits


            List<string> configVals;
            string configVal;

            bool rtnVal = false;
            string tmp = null;

            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpSourceInfo = new SettingsGroup(StringVals);

                    configVal = tmpSourceInfo.GetValue("SourceBounce_Present");
                    if (configVal == null)
                    {
                        NewSource.mBounceAvail = false;
                        // The early return pushes back the ending line itself, since the push-back
                        // further down is skipped on this path.
                        if (tmp != null)
                            InFile.ReturnLine(tmp); //The next section's line
                        return true;
                    }
                    else
                        NewSource.mBounceAvail = Convert.ToBoolean(configVal);

                    //Bounce length limits
                    configVals = tmpSourceInfo.GetAllValues("BounceLength_Limits");
                    if (configVals == null)
                    {
                        NewSource.mBounceLengthLimits = null;
                    }
                    else
                    {
                        NewSource.mBounceLengthLimits = new ModuleRangeParam();
                        foreach (string rangeVal in configVals)
                        {
                            if (!NewSource.mBounceLengthLimits.Add(ParseLimitString(rangeVal)))
                                throw new Exception("Bounce length limits section could not be added, possible unit clash");
                        }
                        NewSource.mBounceLength = new TimeValue(NewSource.BounceLengthLimits.GetClosestValue(0), NewSource.BounceLengthLimits.RangeUnit);
                    }

                    //Bounce Period limits
                    configVals = tmpSourceInfo.GetAllValues("BouncePeriod_Limits");
                    if (configVals == null)
                    {
                        NewSource.mBouncePeriodLimits = null;
                    }
                    else
                    {
                        NewSource.mBouncePeriodLimits = new ModuleRangeParam();
                        foreach (string rangeVal in configVals)
                        {
                            if (!NewSource.mBouncePeriodLimits.Add(ParseLimitString(rangeVal)))
                                throw new Exception("Bounce period limits section could not be added, possible unit clash");
                        }
                        NewSource.mBouncePeriod = new TimeValue(NewSource.mBouncePeriodLimits.GetClosestValue(0), NewSource.mBouncePeriodLimits.RangeUnit);
                    }

                    //Bounce Duty Cycle limits
                    configVals = tmpSourceInfo.GetAllValues("BounceDuty_Limits");
                    if (configVals == null)
                    {
                        NewSource.mBounceDutyCycleLimits = null;
                    }
                    else
                    {
                        NewSource.mBounceDutyCycleLimits = new ModuleRangeParam();
                        foreach (string rangeVal in configVals)
                        {
                            if (!NewSource.mBounceDutyCycleLimits.Add(ParseLimitString(rangeVal)))
                                throw new Exception("Bounce duty-cycle limits section could not be added, possible unit clash");
                        }
                        NewSource.mBounceDutyCycle = (int)NewSource.mBounceDutyCycleLimits.GetClosestValue(0);
                    }
                }
                else
                    return false;

                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                // Assigning null here only clears the parameter; the caller's source keeps any
                // fields set before the exception.
                NewSource = null; //Undo dataset sources - Not parsed successfully
                rtnVal = false;
            }
            finally
            {
                rtnVal = true;
            }

            return rtnVal;
        }

        /// <summary>
        /// Reads one range from a value holding exactly four comma-separated fields: unit, minimum,
        /// maximum and step, the last three as integers. Example: ms,0,1000,10 gives unit ms, min
        /// 0, max 1000 and step 10. A null value, a different field count or a non-integer field
        /// gives null instead of an exception.
        /// </summary>
        private ModuleRangeItem ParseLimitString(string Value)
        {
            try
            {
                if (Value != null)
                {
                    string[] values = CsvLineSplitter(Value);

                    if (values != null && values.Length == 4)
                    {
                        return (new ModuleRangeItem()
                        {
                            mUnit = values[0],
                            mMinValue = Convert.ToInt32(values[1]),
                            mMaxValue = Convert.ToInt32(values[2]),
                            mStepValue = Convert.ToInt32(values[3])
                        });
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// XML counterpart of ParseLimitString: the range comes from the child elements Unit,
        /// StartTime, EndTime and StepSize, the last three parsed as integers. Any missing element
        /// or non-integer text gives null.
        /// </summary>
        private ModuleRangeItem ParseXmlLimitSection(System.Xml.XmlNode Value)
        {
            try
            {
                if (Value != null)
                {
                    return (new ModuleRangeItem()
                    {
                        mUnit = Value["Unit"].InnerText,
                        mMinValue = Convert.ToInt32(Value["StartTime"].InnerText),
                        mMaxValue = Convert.ToInt32(Value["EndTime"].InnerText),
                        mStepValue = Convert.ToInt32(Value["StepSize"].InnerText)
                    });
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }

        }

        private bool ParseSourceBasicsSection(FileLineReader InFile, ModuleSource NewSource)
        {
            //First read the settings group
            //Second update the settings

            bool success = false;
            string tmp = null;

            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpSourceInfo = new SettingsGroup(StringVals);

                    string numVal = tmpSourceInfo.GetValue("Number");
                    if (numVal == null)
                        throw new Exception("Source 'Number' not found");
                    NewSource.mSourceNumber = Convert.ToInt32(numVal);

                    numVal = tmpSourceInfo.GetValue("Type");
                    if (numVal == null)
                        throw new Exception("Source 'Type' not found");
                    // Enum.Parse is case-sensitive and throws for an unknown name, which fails the
                    // block.
                    NewSource.mSourceType = (ModuleSource_Type)Enum.Parse(typeof(ModuleSource_Type), numVal);

                    numVal = tmpSourceInfo.GetValue("Name");
                    if (numVal == null)
                        throw new Exception("Source 'Name' not found");
                    NewSource.mSourceName = numVal;

                    //Feature flags
                    numVal = tmpSourceInfo.GetValue("SourceEnable_Present");
                    if (numVal == null)
                        NewSource.mSourceEnableAvail = false;
                    else
                        NewSource.mSourceEnableAvail = Convert.ToBoolean(numVal);

                    numVal = tmpSourceInfo.GetValue("DefaultDelay");
                    if (numVal == null)
                    {
                        NewSource.mDefaultInitialDelay = new TimeValue(0, TimeUnit.ms);
                    }
                    else
                    {
                        TimeValue.StringToTime(numVal, out NewSource.mDefaultInitialDelay);
                    }

                    //Initial delay limits
                    List<string> configVals = tmpSourceInfo.GetAllValues("SourceDelay_Limits");
                    if (configVals == null)
                    {
                        NewSource.mInitialDelayLimits = null;
                    }
                    else
                    {
                        NewSource.mInitialDelayLimits = new ModuleRangeParam();
                        foreach (string rangeVal in configVals)
                        {
                            if (!NewSource.mInitialDelayLimits.Add(ParseLimitString(rangeVal)))
                                throw new Exception("Initial delay limits section could not be added, possible unit clash");
                        }
                    }

                }
                else
                    return false;
                success = true;
            }
            catch
            {
                // This null only clears the parameter; the caller's source object keeps whatever
                // fields were filled before the error.
                NewSource = null; //Undo dataset sources - Not parsed successfully
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

            }

            return success;
        }

        /// <summary>
        /// Reads the settings of one mux port block and pushes back the line that ended them in
        /// every case. PortName, Type and GuiDisplayPoint are required, and PortColor defaults to
        /// green. Pre-emphasis, equalisation and amplitude limits are read only when their _Present
        /// flag is true, so limits written for a disabled feature are ignored.
        /// </summary>
        private bool ParseMuxPortBasicsSection(FileLineReader InFile, MuxModulePort NewPort)
        {
            //First read the settings group
            //Second update the settings

            bool success = false;
            string tmp = null;

            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpPortDetails = new SettingsGroup(StringVals);

                    string tmpVal = tmpPortDetails.GetValue("PortName");
                    if (tmpVal == null)
                        throw new Exception("Port 'Name' not found");
                    NewPort.mPortName = tmpVal;

                    tmpVal = tmpPortDetails.GetValue("Type");
                    if (tmpVal == null)
                        throw new Exception("Port 'Type' not found");
                    NewPort.mPortType = (MuxModulePort.MuxModulePortType)Enum.Parse(typeof(MuxModulePort.MuxModulePortType), tmpVal);

                    tmpVal = tmpPortDetails.GetValue("PortColor");
                    if (tmpVal == null)
                        NewPort.mPortColor = System.Drawing.Color.Green;
                    else
                    {
                        try
                        {
                            System.Drawing.ColorConverter converter = new System.Drawing.ColorConverter();
                            // ColorConverter accepts colour names such as Red; anything it rejects
                            // becomes a port colour error and fails the block.
                            NewPort.mPortColor = (System.Drawing.Color)converter.ConvertFromString(tmpVal);
                        }
                        catch
                        {
                            throw new Exception("Port color value not valid");
                        }
                    }

                    //Optional Pre-emphasis support
                    tmpVal = tmpPortDetails.GetValue("PreEmphasis_Present");
                    if (tmpVal == null)
                        NewPort.mPreEmphasis_Present = false;
                    else
                        NewPort.mPreEmphasis_Present = Convert.ToBoolean(tmpVal);

                    // Limits are read only after the flag is known. A true flag with no limits
                    // settings leaves the limits null.
                    if (NewPort.mPreEmphasis_Present)
                    {
                        //Pre-emphasis limits
                        List<string> configVals = tmpPortDetails.GetAllValues("PreEmphasis_Limits");
                        if (configVals == null)
                        {
                            NewPort.mPreEmphasisLimits = null;
                        }
                        else
                        {
                            NewPort.mPreEmphasisLimits = new ModuleRangeParam();

                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mPreEmphasisLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("PreEmphasis limits section could not be added, possible unit clash");
                            }
                        }
                    }

                    //Optional Equalisation support
                    tmpVal = tmpPortDetails.GetValue("Equalisation_Present");
                    if (tmpVal == null)
                        NewPort.mEqualisation_Present = false;
                    else
                        NewPort.mEqualisation_Present = Convert.ToBoolean(tmpVal);

                    if (NewPort.mEqualisation_Present)
                    {
                        //Equalisation limits
                        List<string> configVals = tmpPortDetails.GetAllValues("Equalisation_Limits");
                        if (configVals == null)
                        {
                            NewPort.mEqualisationLimits = null;
                        }
                        else
                        {
                            NewPort.mEqualisationLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mEqualisationLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Equalisation limits section could not be added, possible unit clash");
                            }
                        }
                    }

                    //Optional Amplitude support
                    tmpVal = tmpPortDetails.GetValue("Amplitude_Present");
                    if (tmpVal == null)
                        NewPort.mAmplitude_Present = false;
                    else
                        NewPort.mAmplitude_Present = Convert.ToBoolean(tmpVal);

                    if (NewPort.mAmplitude_Present)
                    {
                        //Amplitude limits
                        List<string> configVals = tmpPortDetails.GetAllValues("Amplitude_Limits");
                        if (configVals == null)
                        {
                            NewPort.mAmplitudeLimits = null;
                        }
                        else
                        {
                            NewPort.mAmplitudeLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mAmplitudeLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Amplitude limits section could not be added, possible unit clash");
                            }
                        }
                    }


                    //Plot positions
                    tmpVal = tmpPortDetails.GetValue("GuiDisplayPoint");
                    // GuiDisplayPoint holds the drawing position as x,y. Example: 120,45 has its
                    // comma at index 3, giving X 120 and Y 45. A value without a comma makes
                    // Substring throw, which is reported as a parse error.
                    if (tmpVal == null)
                        throw new Exception("Display point not found");
                    else
                    {
                        try
                        {
                            int commaIndex = tmpVal.IndexOf(',');
                            NewPort.mXDrawPoint = Convert.ToInt32(tmpVal.Substring(0, commaIndex));
                            NewPort.mYDrawPoint = Convert.ToInt32(tmpVal.Substring(commaIndex + 1));
                        }
                        catch
                        {
                            throw new Exception("Display point could not be parsed");
                        }
                    }
                }
                else
                    return false;
                success = true;
            }
            catch
            {
                // Only the local parameter is cleared; the port object the caller holds keeps the
                // fields already set.
                NewPort = null; //Undo dataset sources - Not parsed successfully
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);

            }

            return success;
        }

        /// <summary>
        /// Reads the settings of one power port block, standard or alternate, and pushes back the
        /// line that ended them in every case. PortName and Type are required; PortColor defaults
        /// to black and Nominal_Voltage to 0. Voltage limits are read only for VARIABLE ports, and
        /// the pattern settings only when Pattern_Present is true. An empty block returns false,
        /// and so does any exception.
        /// </summary>
        private bool ParsePowerPortBasicsSection(FileLineReader InFile, PowerModulePort NewPort)
        {
            //First read the settings group
            //Second update the settings

            bool success = true;
            string tmp = null;

            try
            {
                tmp = InFile.GetNextLine();
                List<string> StringVals = new List<string>();

                while (tmp != null && !tmp.Contains("@"))
                {
                    StringVals.Add(tmp);
                    tmp = InFile.GetNextLine();
                }

                if (StringVals != null && StringVals.Count > 0)
                {
                    SettingsGroup tmpPortDetails = new SettingsGroup(StringVals);

                    //Check the port name
                    string tmpVal = tmpPortDetails.GetValue("PortName");
                    if (tmpVal == null)
                        throw new Exception("Port 'Name' not found");
                    NewPort.mPortName = tmpVal;

                    //Check the port type
                    tmpVal = tmpPortDetails.GetValue("Type");
                    if (tmpVal == null)
                        throw new Exception("Port 'Type' not found");
                    NewPort.mPortType = (PowerModulePort.PowerModulePortType)Enum.Parse(typeof(PowerModulePort.PowerModulePortType), tmpVal);

                    //Check the port colour for GUI display
                    tmpVal = tmpPortDetails.GetValue("PortColor");
                    if (tmpVal == null)
                        NewPort.mPortColor = System.Drawing.Color.Black;
                    else
                    {
                        try
                        {
                            System.Drawing.ColorConverter converter = new System.Drawing.ColorConverter();
                            NewPort.mPortColor = (System.Drawing.Color)converter.ConvertFromString(tmpVal);
                        }
                        catch
                        {
                            throw new Exception("Port color value not valid");
                        }
                    }

                    //Optional nominal for fixed and mynimum for variable
                    tmpVal = tmpPortDetails.GetValue("Nominal_Voltage");
                    if (tmpVal == null)
                        NewPort.mNominalVoltage = 0;
                    else
                        NewPort.mNominalVoltage = Convert.ToInt32(tmpVal);

                    //Variable port voltage range
                    if (NewPort.PortType == PowerModulePort.PowerModulePortType.VARIABLE)
                    {
                        // Each Voltage_Limits value adds one range; a rejected range throws and
                        // fails the block.
                        List<string> configVals = tmpPortDetails.GetAllValues("Voltage_Limits");
                        if (configVals == null)
                        {
                            NewPort.mVoltageLimits = null;
                        }
                        else
                        {
                            NewPort.mVoltageLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mVoltageLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Voltage limits section could not be added, possible unit clash");
                            }
                        }
                    }

                    //Feature support for the port with pattern mode
                    tmpVal = tmpPortDetails.GetValue("Pattern_Present");
                    if (tmpVal == null)
                        NewPort.mPattern_Present = false;
                    else
                        NewPort.mPattern_Present = Convert.ToBoolean(tmpVal);

                    if (NewPort.mPattern_Present)
                    {
                        //Maximum number of pattern points
                        tmpVal = tmpPortDetails.GetValue("Pattern_Points");
                        // Without Pattern_Points the maximum is 0 and mPatternPoints is not
                        // created here; with it, an empty point list is created.
                        if (tmpVal == null)
                        {
                            NewPort.mMaxPatternPoints = 0;
                        }
                        else
                        {
                            NewPort.mMaxPatternPoints = Convert.ToInt32(tmpVal);
                            NewPort.mPatternPoints = new List<PowerModulePort.PowerModulePatternPoint>();
                        }

                        //Duration of each pattern step
                        List<string> configVals = tmpPortDetails.GetAllValues("Pattern_Time_Limits");
                        if (configVals == null)
                        {
                            NewPort.mPatternTimeLimits = null;
                        }
                        else
                        {
                            NewPort.mPatternTimeLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mPatternTimeLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Pattern time limits section could not be added, possible unit clash");
                            }
                        }

                        //Optional current measurement per step
                        configVals = tmpPortDetails.GetAllValues("Current_Measure_Limits");
                        if (configVals == null)
                        {
                            NewPort.mCurrentMeasureLimits = null;
                        }
                        else
                        {
                            NewPort.mCurrentMeasureLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mCurrentMeasureLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Pattern time limits section could not be added, possible unit clash");
                            }
                        }

                        //Pattern repetition
                        configVals = tmpPortDetails.GetAllValues("Pattern_Repeat_Limits");
                        // Without repeat limits the repeat count is fixed at 1; with them, the
                        // count is not set here.
                        if (configVals == null)
                        {
                            NewPort.mPatternRepeatLimits = null;
                            NewPort.mPatternRepeatCount = 1;
                        }
                        else
                        {
                            NewPort.mPatternRepeatLimits = new ModuleRangeParam();
                            foreach (string rangeVal in configVals)
                            {
                                if (!NewPort.mPatternRepeatLimits.Add(ParseLimitString(rangeVal)))
                                    throw new Exception("Pattern repeat limits section could not be added, possible unit clash");
                            }
                        }

                    }

                }
                else
                    return false;
            }
            catch
            {
                // As in the other block parsers, this clears only the parameter, not the caller's
                // object.
                NewPort = null; //Undo dataset sources - Not parsed successfully
                success = false;
            }
            finally
            {
                if (tmp != null)
                    //Return the last line to the passed FS
                    InFile.ReturnLine(tmp);
            }

            return success;
        }

        //Signals parser section
        private bool ParseSignalsSectionXml(string InFile, out List<ModuleSignal> Signals)
        {
            // Reads each child of the Signals element as one signal. Name is required, while
            // GlitchEnable_Present and SignalDrive_Present default to false. A missing
            // DefaultSource gives 1 here but 0 in the text parser. The monitor flag and register
            // offset are not read from XML. doc.Load is outside the try, so a missing or malformed
            // file throws to the caller.
            ModuleSignal tmpSignal;
            List<ModuleSignal> tmpSignals = new List<ModuleSignal>();

            System.Xml.XmlElement tmp;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(InFile);

            try
            {
                foreach (System.Xml.XmlNode signal in doc["Module_Information"]["Signals"].ChildNodes)
                {
                    tmpSignal = new ModuleSignal();
                    tmpSignal.mSignalName = signal["Name"].InnerText;

                    tmp = (System.Xml.XmlElement)signal["GlitchEnable_Present"];
                    if (tmp == null)
                        tmpSignal.mGlitchAvail = false;
                    else
                        tmpSignal.mGlitchAvail = Convert.ToBoolean(tmp.InnerText);

                    //Drive val
                    tmp = (System.Xml.XmlElement)signal["SignalDrive_Present"];
                    if (tmp == null)
                        tmpSignal.mDriveAvail = false;                        
                    else
                        tmpSignal.mDriveAvail = Convert.ToBoolean(tmp.InnerText);

                    //mDefaultSource
                    tmp = (System.Xml.XmlElement)signal["DefaultSource"];
                    if (tmp == null)
                        tmpSignal.mDefaultSource = 1;              
                    else
                        tmpSignal.mDefaultSource = Convert.ToInt32(tmp.InnerText);

                    tmpSignals.Add(tmpSignal);
                }
            }
            catch (Exception)
            {
                Signals = null;
                tmpSignals = null;
                return false;
            }
            finally
            {
                Signals = tmpSignals;
            }

            return true;
        }

        private bool ParseSignalsSection(FileLineReader InFile, out List<ModuleSignal> Signals)
        {
            string tmp;
            ModuleSignal newSignal;
            List<ModuleSignal> tmpSignals = null;

            try
            {
                //Create a new empty list
                tmpSignals = new List<ModuleSignal>();

                //Iterate the lines of the section until there is end of file or new section
                tmp = InFile.GetNextLine();
                while (tmp != null && !tmp.Contains("@"))
                {
                    //Parse the comma delimited fields for the settings
                    CSV.SettingsGroup tmpSettings = new CSV.SettingsGroup(tmp);

                    if (tmpSettings == null)
                        throw new Exception("Signal setup line not valid");

                    //Create a new empty signal
                    newSignal = new ModuleSignal();

                    //Parse the signal name
                    string strVal = tmpSettings.GetValue("Name");
                    if (strVal == null)
                        throw new Exception("Signal name not found");
                    newSignal.mSignalName = strVal;

                    //Parse the glitch flags
                    strVal = tmpSettings.GetValue("GlitchEnable_Present");
                    if (strVal == null)
                        newSignal.mGlitchAvail = false;
                    else
                        newSignal.mGlitchAvail = Convert.ToBoolean(strVal);

                    //Parse the signal drive flags
                    strVal = tmpSettings.GetValue("SignalDrive_Present");
                    if (strVal != null)
                        newSignal.mDriveAvail = Convert.ToBoolean(strVal);
                    else
                        newSignal.mDriveAvail = false;

                    //Parse the signal monitor flags
                    strVal = tmpSettings.GetValue("SignalMonitor_Present");
                    if (strVal != null)
                        newSignal.mMonitorAvail = Convert.ToBoolean(strVal);
                    else
                        newSignal.mMonitorAvail = false;

                    //Parse the non-default register offset - Old non xml module file support
                    strVal = tmpSettings.GetValue("RegIndex");
                    if (strVal != null)
                        newSignal.mRegisterOffset = Convert.ToInt32(strVal);
                    else
                        newSignal.mRegisterOffset = -1; //Default/legacy value

                    //Optional default source parsing
                    strVal = tmpSettings.GetValue("DefaultSource");
                    if (strVal == null)
                        //Default value
                        newSignal.mDefaultSource = 0;
                    else
                        newSignal.mDefaultSource = Convert.ToInt32(strVal);

                    //Return the added signal
                    tmpSignals.Add(newSignal);

                    tmp = InFile.GetNextLine();
                }

                if (tmp != null)
                    //Line was not consumed as part of the signal section parsing - Push it back
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                //init an empty list object
                Signals = null;
                return false;
            }
            finally
            {
                Signals = tmpSignals;
            }

            return true;
        }

        //Signal group parser section
        private bool ParseSignalsGroupsSectionXml(string InFile, out List<ModuleSignalGroup> Groups)
        {
            // Reads each child of SignalGroups as a group named by its Name attribute, taking the
            // text of each of its children as one signal name. Groups is created before loading,
            // so after an error it holds the groups read so far. doc.Load sits outside the try, so
            // a missing or malformed file throws.
            Groups = new List<ModuleSignalGroup>();

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(InFile);

            try
            {

                ModuleSignalGroup tmpGroup;

                foreach (System.Xml.XmlNode group in doc["Module_Information"]["SignalGroups"].ChildNodes)
                {
                    tmpGroup = new ModuleSignalGroup();
                    tmpGroup.mGroupName = group.Attributes["Name"].InnerText;

                    tmpGroup.mSignalNames = new List<string>();
                    foreach (System.Xml.XmlNode signal in group.ChildNodes)
                    {
                        tmpGroup.mSignalNames.Add(signal.InnerText);
                    }

                    Groups.Add(tmpGroup);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private bool ParseSignalsGroupsSection(FileLineReader InFile, out List<ModuleSignalGroup> Groups)
        {
            string tmp;
            ModuleSignalGroup newGroup;
            List<ModuleSignalGroup> tmpGroups = null;

            try
            {
                //Create a new empty list
                tmpGroups = new List<ModuleSignalGroup>();

                //Iterate the lines of the section until there is end of file or new section
                tmp = InFile.GetNextLine();
                while (tmp != null && !tmp.Contains("@"))
                {
                    //Parse the comma delimited fields for the settings
                    CSV.SettingsGroup tmpSettings = new CSV.SettingsGroup(tmp);

                    if (tmpSettings == null)
                        throw new Exception("Signal group setup line not valid");

                    //Create a new empty signal
                    newGroup = new ModuleSignalGroup();

                    //Parse the signal name
                    string strVal = tmpSettings.GetValue("Name");
                    if (strVal == null)
                        throw new Exception("Signal group name not found");
                    newGroup.mGroupName = strVal;

                    //Parse the list of signals
                    strVal = tmpSettings.GetValue("Signals");
                    if (strVal == null)
                        throw new Exception("No signals in group: " + newGroup.mGroupName);

                    string[] signalNames = CsvLineSplitter(strVal);

                    if (signalNames == null || signalNames.Length == 0)
                        throw new Exception("Signals parameter is invalid in group:" + newGroup.mGroupName);

                    newGroup.mSignalNames = new List<string>();
                    foreach (String name in signalNames)
                        newGroup.mSignalNames.Add(name);

                    //Return the added signal
                    tmpGroups.Add(newGroup);

                    tmp = InFile.GetNextLine();
                }

                if (tmp != null)
                    //Line was not consumed as part of the group section parsing - Push it back
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                //init an empty list object
                Groups = null;
                return false;
            }
            finally
            {
                Groups = tmpGroups;
            }

            return true;
        }

        /// <summary>
        /// Uses the same line format as the signal group parser, but each mux port group lists its
        /// members under Ports and stores them as port names.
        /// </summary>
        private bool ParseMuxPortGroupsSection(FileLineReader InFile, out List<MuxModulePortGroup> Groups)
        {
            string tmp;
            MuxModulePortGroup newGroup;
            List<MuxModulePortGroup> tmpGroups = null;

            try
            {
                //Create a new empty list
                tmpGroups = new List<MuxModulePortGroup>();

                //Iterate the lines of the section until there is end of file or new section
                tmp = InFile.GetNextLine();
                while (tmp != null && !tmp.Contains("@"))
                {
                    //Parse the comma delimited fields for the settings
                    CSV.SettingsGroup tmpSettings = new CSV.SettingsGroup(tmp);

                    if (tmpSettings == null)
                        throw new Exception("Signal group setup line not valid");

                    //Create a new empty signal
                    newGroup = new MuxModulePortGroup();

                    //Parse the signal name
                    string strVal = tmpSettings.GetValue("Name");
                    if (strVal == null)
                        throw new Exception("Port group name not found");
                    newGroup.mGroupName = strVal;

                    //Parse the list of signals
                    strVal = tmpSettings.GetValue("Ports");
                    if (strVal == null)
                        throw new Exception("No ports in group: " + newGroup.mGroupName);

                    string[] signalNames = CsvLineSplitter(strVal);

                    if (signalNames == null || signalNames.Length == 0)
                        throw new Exception("Ports parameter is invalid in group:" + newGroup.mGroupName);

                    newGroup.mPortNames = new List<string>();
                    foreach (String name in signalNames)
                        newGroup.mPortNames.Add(name);

                    //Return the added signal
                    tmpGroups.Add(newGroup);

                    tmp = InFile.GetNextLine();
                }

                if (tmp != null)
                    //Line was not consumed as part of the group section parsing - Push it back
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                //init an empty list object
                Groups = null;
                return false;
            }
            finally
            {
                Groups = tmpGroups;
            }

            return true;
        }

        /// <summary>
        /// Power module version of the port group parser: one group per line, with required Name
        /// and Ports settings.
        /// </summary>
        private bool ParsePowerPortGroupsSection(FileLineReader InFile, out List<PowerModulePortGroup> Groups)
        {
            string tmp;
            PowerModulePortGroup newGroup;
            List<PowerModulePortGroup> tmpGroups = null;

            try
            {
                //Create a new empty list
                tmpGroups = new List<PowerModulePortGroup>();

                //Iterate the lines of the section until there is end of file or new section
                tmp = InFile.GetNextLine();
                while (tmp != null && !tmp.Contains("@"))
                {
                    //Parse the comma delimited fields for the settings
                    CSV.SettingsGroup tmpSettings = new CSV.SettingsGroup(tmp);

                    if (tmpSettings == null)
                        throw new Exception("Signal group setup line not valid");

                    //Create a new empty signal
                    newGroup = new PowerModulePortGroup();

                    //Parse the signal name
                    string strVal = tmpSettings.GetValue("Name");
                    if (strVal == null)
                        throw new Exception("Port group name not found");
                    newGroup.mGroupName = strVal;

                    //Parse the list of signals
                    strVal = tmpSettings.GetValue("Ports");
                    if (strVal == null)
                        throw new Exception("No ports in group: " + newGroup.mGroupName);

                    string[] signalNames = CsvLineSplitter(strVal);

                    if (signalNames == null || signalNames.Length == 0)
                        throw new Exception("Ports parameter is invalid in group:" + newGroup.mGroupName);

                    newGroup.mPortNames = new List<string>();
                    foreach (String name in signalNames)
                        newGroup.mPortNames.Add(name);

                    //Return the added signal
                    tmpGroups.Add(newGroup);

                    tmp = InFile.GetNextLine();
                }

                if (tmp != null)
                    //Line was not consumed as part of the group section parsing - Push it back
                    InFile.ReturnLine(tmp);
            }
            catch
            {
                //init an empty list object
                Groups = null;
                return false;
            }
            finally
            {
                Groups = tmpGroups;
            }

            return true;
        }

        //New header splitter for XML files
        private bool ParseSectionXml_HEADER(string File, ConfigHeaderInfo HeaderInfo)
        {
            // Fills the header from the Header element of an XML configuration. The root needs a
            // Version attribute, and the header needs DeviceDescription, DeviceClass,
            // DeviceNumbers, DeviceNumbersExclude, MinFirmwareRequired and MinFPGARequired; a
            // missing one throws inside the try and the method returns false. Element names are
            // case-sensitive, so the XML name MinFPGARequired differs from the text key
            // MinFpgaRequired. doc.Load is outside the try, so a malformed file throws to
            // LoadHeaderInfo's catch.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(File);

            try
            {
                System.Xml.XmlElement tmp = (System.Xml.XmlElement)doc["Module_Information"];
                string FileVers = tmp.Attributes["Version"].InnerText;

                System.Xml.XmlElement tmpSubelementHeader = (System.Xml.XmlElement)tmp["Header"];
                System.Xml.XmlElement tmpSubelementNumbers;

                //Summary
                HeaderInfo.mDeviceDescription = tmpSubelementHeader["DeviceDescription"].InnerText.Trim();
                HeaderInfo.mDeviceClass = tmpSubelementHeader["DeviceClass"].InnerText;


                tmpSubelementNumbers = (System.Xml.XmlElement)tmpSubelementHeader["DeviceNumbers"];
                HeaderInfo.mDeviceNumbers = new List<string>();
                // Each child element of DeviceNumbers is one part number pattern, kept in document
                // order.
                foreach (System.Xml.XmlNode node in tmpSubelementNumbers.ChildNodes)
                {
                    HeaderInfo.mDeviceNumbers.Add(node.InnerText);
                }

                tmpSubelementNumbers = (System.Xml.XmlElement)tmpSubelementHeader["DeviceNumbersExclude"];
                HeaderInfo.mDeviceNumbersExclude = new List<string>();
                foreach (System.Xml.XmlNode node in tmpSubelementNumbers.ChildNodes)
                {
                    HeaderInfo.mDeviceNumbersExclude.Add(node.InnerText);
                }

                //Firmware version strings
                string tmpStr = tmpSubelementHeader["MinFirmwareRequired"].InnerText;
                if (tmpStr != null)
                {
                    // Parsed with the en culture, so 1.5 reads as one and a half even where the
                    // system decimal separator is a comma.
                    HeaderInfo.mMinFirmwareRequired = Convert.ToDecimal(tmpStr, System.Globalization.CultureInfo.GetCultureInfo("en"));
                }
                else
                {
                    HeaderInfo.mMinFirmwareRequired = 0;
                }

                tmpStr = tmpSubelementHeader["MinFPGARequired"].InnerText;
                if (tmpStr != null)
                {
                    HeaderInfo.mMinFpgaRequired = new FpgaVersionNumber(tmpStr);
                }
                else
                {
                    HeaderInfo.mMinFpgaRequired =  new FpgaVersionNumber("0.0");
                }

            }
            catch
            {
                return false;
            }
            return true;
        }

        //Header section from the config file
        private bool ParseSection_HEADER(FileLineReader InFile, ConfigHeaderInfo HeaderInfo)
        {
            // Reads the text header that must follow the @CONFIG line. The first line has to start
            // with @HEADER. The following lines are collected until one starting with '@', which
            // is not pushed back. DeviceClass, DeviceNumbers, DeviceNumbersExclude and
            // MinFirmwareRequired are required; MinFpgaRequired defaults to 0.0 and
            // DeviceDescription to null. A file that ends inside the header makes tmp null and
            // tmp[0] throw, which LoadHeaderInfo catches.
            string tmp;
            List<string> Header = new List<string>();
            //Get and check first header line
            tmp = InFile.GetNextLine();
            if (tmp.IndexOf("@HEADER") != 0)
                return false;

            //Get and append lines to the buffer
            tmp = InFile.GetNextLine();
            // Unlike the section parsers, which stop on '@' anywhere in a line, the header stops
            // only on a line starting with '@'.
            while (tmp[0] != '@')
            {
                Header.Add(tmp);
                tmp = InFile.GetNextLine();
            }

            if (Header.Count > 0)
            {
                SettingsGroup settingGroup = new SettingsGroup(Header);

                //Parse the file type header
                string strVal = settingGroup.GetValue("DeviceClass");
                if (strVal != null)
                    HeaderInfo.mDeviceClass = strVal;
                else
                    return false;

                //Parse the numbers
                strVal = settingGroup.GetValue("DeviceNumbers");
                if (strVal != null)
                {
                    string[] partNumbers = CsvLineSplitter(strVal);
                    // Entries keep the order and spelling given. PartNumberMatches later needs
                    // every entry to contain a dash.
                    HeaderInfo.mDeviceNumbers = new List<string>(partNumbers);
                }
                else
                    return false;

                //Parse the exclude numbers
                strVal = settingGroup.GetValue("DeviceNumbersExclude");
                // DeviceNumbersExclude must be present even when nothing is excluded; a header
                // without it is rejected.
                if (strVal != null)
                {
                    string[] deviceExcludes = CsvLineSplitter(strVal);
                    HeaderInfo.mDeviceNumbersExclude = new List<string>(deviceExcludes);
                }
                else
                    return false;

                //Parse the firmware version
                strVal = settingGroup.GetValue("MinFirmwareRequired");
                if (strVal != null)
                    //NOTE: Important for locale specific setting on mono for Linux
                    HeaderInfo.mMinFirmwareRequired = Convert.ToDecimal(strVal, System.Globalization.CultureInfo.GetCultureInfo("en"));
                else
                    return false;

                //Minimum FPGA version
                strVal = settingGroup.GetValue("MinFpgaRequired");
                if (strVal != null)
                    HeaderInfo.mMinFpgaRequired = new FpgaVersionNumber(strVal);
                else
                    HeaderInfo.mMinFpgaRequired = new FpgaVersionNumber("0.0");

                //Device description
                strVal = settingGroup.GetValue("DeviceDescription");
                if (strVal != null)
                    HeaderInfo.mDeviceDescription = strVal.Trim();
                else
                    HeaderInfo.mDeviceDescription = null;
            }
            else
                return false;

            return true;

        }

        private ConfigHeaderInfo LoadHeaderInfo(string File)
        {
            string tmp;

            FileLineReader InFile = new FileLineReader(File);
            ConfigHeaderInfo NewHeader = new ConfigHeaderInfo();

            try
            {
                tmp = InFile.GetNextLine();

                if (tmp.IndexOf("@CONFIG") == 0)
                {
                    // Example: @CONFIG Version=2 has its space at index 7, so the trimmed rest is
                    // Version=2 and its Version value is 2. A line with no space has no version
                    // and is rejected.
                    int SpaceIndex = tmp.IndexOf(' ');
                    if (SpaceIndex != -1)
                    {
                        //Evaluate the version of the file identifyer got "Version=1" (it's a String)
                        CSV.StringSetting versIdentifier = (new SettingsGroup(tmp.Substring(SpaceIndex).Trim()).GetSettingData("Version"));

                        //Versions 1 and 2 of the header are supported
                        if (versIdentifier.Value == "1" || versIdentifier.Value == "2")
                        {
                            // The same reader continues into ParseSection_HEADER, which expects
                            // @HEADER as the very next line.
                            if (ParseSection_HEADER(InFile, NewHeader))
                                return NewHeader;
                            else
                                return null;
                        }
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else if (tmp.Contains("?xml version="))
                {
                    //Close the file we're typecasting this as a QFG and reparsing which would cause file lockup
                    InFile.Close();

                    if (ParseSectionXml_HEADER(File, NewHeader))
                        return NewHeader;
                    else
                        return null;
                }
            }
            catch (Exception)
            {
                // The reader is closed here on failure, including after the XML path has already
                // closed it.
                InFile.Close();
                return null;
            }
            return null;
        }



        /// <summary>
        /// The live error list: later calls keep adding to it, and callers can clear or change it.
        /// </summary>
        public List<string> Errors { get { return mErrors; } }

        /// <summary>
        /// Counts headers that loaded, not files found, since bad headers are never added.
        /// </summary>
        public int FileCount { get { return mConfigFiles.Count; } }
        /// <summary>
        /// Number of headers that matched in the most recent CreateModuleInterface call; 0 before
        /// any call.
        /// </summary>
        public int ConfigMatches { get { return mConfigMatches; } }

    }
}
