/*
 * These tests check how ModuleLoader reads .QFG module configs, in the plain @CONFIG form and in
 * XML. They cover its errors for bad headers and missing folders and the creation of module
 * interfaces, both for real simulated devices and for demo modules. Folders with hand-written
 * configs are created under the temp path; the other tests read the configs beside the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Helpers;
using Renmeza.Torridon.StandardModules;
using Xunit;

namespace TestMonkey.Tests
{
    [Collection("Simulated modules")]
    public class ModuleLoaderTests
    {
        /// <summary>The config files as they ship, beside the program</summary>
        public static string ShippedConfigs => AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void Loader_ReadsShippedConfigsAndReportsCorruptHeader()
        {
            ModuleLoader Loader = new ModuleLoader(ShippedConfigs);
            Assert.Empty(Loader.Errors);
            // The shipped configs are listed in part-number order, QTL9000 to QTL9003, each with
            // its device class.
            Assert.Equal(new[] { "QTL9000", "QTL9001", "QTL9002", "QTL9003" }, Loader.GetConfigFileDetails().Select(C => C.ToString()));
            Assert.Equal(new[] { "TorridonArrayController", "TorridonModule", "TorridonMuxModule", "TorridonPowerModule" },
                Loader.GetConfigFileDetails().Select(C => C.DeviceClass));

            // A new GUID folder keeps each run apart from earlier ones.
            string Folder = Path.Combine(Path.GetTempPath(), "qfg-" + Guid.NewGuid());
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(ShippedConfigs, "MUX_MODULE.QFG"), Path.Combine(Folder, "MUX_MODULE.QFG"));
            File.WriteAllText(Path.Combine(Folder, "BAD.QFG"), "@CONFIG Version=1\n@HEADER\nDeviceNumbers=QTL9009-xx\n@GENERAL\n");
            // The version 7 file and the BAD file, which has a device-number pattern but no
            // sections, are both rejected. Only the copied mux config loads, giving a FileCount of
            // 1 and two Bad File Header errors.
            File.WriteAllText(Path.Combine(Folder, "OLD.QFG"), "@CONFIG Version=7\n@HEADER\n");

            Loader = new ModuleLoader(Folder, null);
            Assert.Equal(1, Loader.FileCount);
            Assert.Equal(2, Loader.Errors.Count(E => E.StartsWith("Bad File Header")));
            Assert.Contains(Loader.Errors, E => E.EndsWith("BAD.QFG"));
            // A folder that does not exist is reported as Path not found, followed by the path.
            Assert.Contains("Path not found: " + Folder + "x", new ModuleLoader(Folder + "x", null).Errors);
        }

        [Fact]
        public void Loader_ReadsAnXmlHeaderAndBreakerSectionsAsWritten()
        {
            string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qfg-" + Guid.NewGuid())).FullName;
            // An XML config with only a header, giving minimum firmware 1.5 and minimum FPGA 2.0.
            File.WriteAllText(Path.Combine(Folder, "XML_MODULE.QFG"), "<?xml version=\"1.0\"?>\n<Module_Information Version=\"1\"><Header>" +
                "<DeviceDescription>Xml Module</DeviceDescription><DeviceClass>TorridonModule</DeviceClass><DeviceNumbers><N>QTL9008-xx</N></DeviceNumbers>" +
                "<DeviceNumbersExclude/><MinFirmwareRequired>1.5</MinFirmwareRequired><MinFPGARequired>2.0</MinFPGARequired></Header></Module_Information>\n");
            // The shipped breaker config, with the SourceBounce_Present line removed and
            // HostPowerTriggering_Present set to true.
            File.WriteAllText(Path.Combine(Folder, "BREAKER_MODULE.QFG"), File.ReadAllText(Path.Combine(ShippedConfigs, "BREAKER_MODULE.QFG"))
                .Replace("SourceBounce_Present=true\n", "").Replace("HostPowerTriggering_Present=3V3_HOST,12V_HOST", "HostPowerTriggering_Present=true"));

            ModuleLoader Loader = new ModuleLoader(Folder, null);
            ConfigHeaderInfo Xml = Loader.GetConfigFileDetails().Single(C => C.DeviceClass == "TorridonModule" && C.DeviceDescription == "Xml Module");
            Assert.Equal(1.5m, Xml.MinFirmwareRequired);
            Assert.Equal("2.0", Xml.MinFpgaRequired.ToString());

            // Only two configs are in the folder, so the one that is not the XML module is the
            // breaker.
            TorridonBreakerModule Breaker = (TorridonBreakerModule)Loader.CreateDemoModuleInterface(Loader.GetConfigFileDetails().Single(C => C.DeviceDescription != "Xml Module"));
            Assert.Equal(3, Breaker.Model_GetSourceData().Count);
            Assert.False(Breaker.Model_GetSourceData()[1].mBounceAvail);
            // After these edits the breaker still has three sources, source 1 has no bounce, and
            // the host-power channels stay 3V3_HOST and 12V_HOST.
            Assert.Equal(new[] { "3V3_HOST", "12V_HOST" }, Breaker.mHostPowerTriggering_Channels);
        }

        [Fact]
        public void CreateModuleInterface_BindsEachSimulatedModuleToItsClass()
        {
            // Sub-modules are listed as power, breaker and mux, so Modules[0] to Modules[2] follow
            // that order.
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller", null, "power,breaker,mux"))
            {
                AttachedDevice Controller = Run.Find();
                ManualResetEvent Scanned = new ManualResetEvent(false);
                Run.Locator.ControllerScanComplete += (Sender, E) => Scanned.Set();
                string Error;
                Run.Locator.SearchForControllerSubDevices(Controller, true, out Error);
                Assert.True(Scanned.WaitOne(10000));
                AttachedDevice[] Modules = Run.Locator.FindChildren(Controller);

                ModuleLoader Loader = new ModuleLoader(ShippedConfigs);
                Assert.IsType<TorridonPowerModule>(Loader.CreateModuleInterface(Modules[0]));
                Assert.IsType<TorridonBreakerModule>(Loader.CreateModuleInterface(Modules[1]));
                ITorridonBaseModule Mux = Loader.CreateModuleInterface(Modules[2]);
                Assert.IsType<TorridonMuxModule>(Mux);
                // The mux interface wraps the same AttachedDevice instance and is live, not demo.
                Assert.Same(Modules[2], Mux.Device);
                Assert.False(Mux.DemoMode);
                Assert.Equal("QTL9002", Mux.ConfigHeader.ToString());
                Assert.Empty(Loader.Errors);

                // The controller itself is refused, with the error text checked on the next line.
                Assert.Null(Loader.CreateModuleInterface(Controller));
                Assert.Contains("The selected module is not supported by TestMonkey for direct control", Loader.Errors);

                // Firmware 0.9, and then an unknown part number, each make a match fail. That adds
                // two "No matching config files found" errors.
                Modules[0].IdentityInfo.FirmwareVer = 0.9m;
                Assert.Null(Loader.CreateModuleInterface(Modules[0]));
                Modules[0].IdentityInfo.PartNumber = "QTL1234-01";
                Modules[0].IdentityInfo.FirmwareVer = 1m;
                Assert.Null(Loader.CreateModuleInterface(Modules[0]));
                Assert.Equal(2, Loader.Errors.Count(E => E == "No matching config files found"));
            }
        }

        [Fact]
        public void CreateDemoModuleInterface_BuildsDemoModulesNamedByTheLoader()
        {
            ModuleLoader Loader = new ModuleLoader(ShippedConfigs);
            ConfigHeaderInfo[] Configs = Loader.GetConfigFileDetails().ToArray();

            // Configs follow the order checked in the first test: the controller config at index 0
            // gives no demo module, then breaker, mux and power.
            Assert.Null(Loader.CreateDemoModuleInterface(Configs[0]));

            TorridonBreakerModule Breaker = (TorridonBreakerModule)Loader.CreateDemoModuleInterface(Configs[1]);
            Assert.True(Breaker.DemoMode);
            Assert.Equal("Torridon Demo Module", Breaker.IdentityInfo.Name);
            Assert.Equal("QTL9001", Breaker.IdentityInfo.PartNumber);
            Assert.Equal("N/A", Breaker.IdentityInfo.SerialNumber);
            Assert.True(Breaker.mSignalMonitor_Present);
            // The demo breaker's source 1 has a 10 us bounce period, compared across units.
            Assert.True(new TimeValue(10, TimeUnit.uS) == Breaker.Model_GetSourceData()[1].BouncePeriod);
            Assert.Equal(4, Breaker.Model_GetSignalData().Count);

            TorridonMuxModule Mux = (TorridonMuxModule)Loader.CreateDemoModuleInterface(Configs[2]);
            Assert.Equal("Torridon Demo MUX Module", Mux.IdentityInfo.Name);
            Assert.Equal(new[] { "H1", "H2", "D1", "D2" }, Mux.Model_GetPortData().Select(P => P.PortName));
            // The demo mux must accept a legacy register write.
            SimulatedModuleRun.Ok(Mux.SetRegisterValue_Legacy(0x20, 1));

            TorridonPowerModule Power = (TorridonPowerModule)Loader.CreateDemoModuleInterface(Configs[3]);
            Assert.True(Power.DemoMode);
            Assert.Equal("Torridon Demo Power Module", Power.IdentityInfo.Name);
            Assert.Equal(new[] { "12v", "5v" }, Power.Model_GetPortData().Select(P => P.PortName));
            Assert.Equal(new[] { "5V", "3V3" }, Power.Model_GetOutputModeSwitchOptions());
        }
    }
}
