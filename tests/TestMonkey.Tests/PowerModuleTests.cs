/*
 * Drives TorridonPowerModule against a simulated power module and checks the module's model and
 * the simulator after each command. The tests cover syncing and the default state, levels and
 * limits, output modes and cable status, power-up and faults, measurements, patterns, recording
 * and download, and trigger-out thresholds in several units. A final test uses a demo module built
 * from the shipped configs, which answers from its model with no device. Port 0 is the 12v rail
 * and port 1 is the 5v rail, which some output modes rename.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renmeza.Torridon.StandardModules;
using SimulatedModule;
using Xunit;
using static TestMonkey.Tests.SimulatedModuleRun;
using Point = Renmeza.Torridon.StandardModules.PowerModulePort.PowerModulePatternPoint;

namespace TestMonkey.Tests
{
    [Collection("Simulated modules")]
    public class PowerModuleTests
    {
        /// <summary>
        /// The cast holds only for a run started as "power".
        /// </summary>
        static SimulatedPowerModule State(SimulatedModuleRun Run) => (SimulatedPowerModule)Run.Sim.Device;

        [Fact]
        public void SyncFromDevice_ReadsTheStateAndSetDefaultStateResetsIt()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);
                // Each simulator value is set away from its default, so the sync result shows
                // whether that field was read.
                Sim.Rails["12v"].Level = 11000;
                Sim.Rails["5v"].Pattern.Add(new SimulatedPowerModule.PatternPoint { TimeUs = 2000, Millivolts = 4500, Interpolate = true });
                Sim.Rails["5v"].Limit = 5500;
                Sim.Rails["12v"].PullDown = true;
                Sim.Rails["5v"].Capacitance = false;
                Sim.Rails["12v"].CurrentThreshold = 250000000;
                Sim.Average = "64";
                Sim.RecordTriggerMode = "THRESHOLD";
                Sim.PatternExternalTrigger = true;
                Sim.TriggerOutMode = "RECORD";
                Sim.PreTrigger = 25;
                Sim.RecordLimit = 50;
                Sim.PatternRepeats = 3;
                Sim.Power = true;

                Ok(Module.SyncFromDevice());

                Assert.Equal(11000, Module.Model_GetPort(0).DcVoltage);
                Point Pattern = Module.Model_GetPort(1).PatternPoints.Single();
                Assert.Equal(new object[] { 2000, 4500, true }, new object[] { Pattern.Time, Pattern.Voltage, Pattern.Interpolate });
                Assert.Equal(5500, Module.Model_GetPort(1).UserOutputVoltageLimit);
                Assert.True(Module.Model_GetPort(0).OutputPulldownEnable);
                Assert.False(Module.Model_GetPort(1).OutputCapacitanceEnable);
                Assert.Equal(3, Module.Model_GetPort(0).PatternRepeatCount);
                string Text;
                Module.GetRecordAverageMode(out Text, false);
                // The average is shown with its time span: 64 samples read "64 (256uS)" and 4 read
                // "4 (16uS)", 4 µs per sample in both cases.
                Assert.Equal("64 (256uS)", Text);
                Module.GetRecordTriggerMode(out Text, false);
                Assert.Equal("THRESHOLD", Text);
                Module.GetTriggerOutMode(out Text, false);
                Assert.Equal("RECORD", Text);
                bool Flag;
                Module.GetPatternRunExternalTriggerEnable(out Flag, false);
                Assert.True(Flag);
                Module.GetPowerUpState(out Flag, false);
                Assert.True(Flag);
                long Nano;
                Module.GetTriggerOutThreshold("12v", TorridonPowerModule.ThresholdChannelType.Current, out Nano, false);
                // Thresholds are held in nano units: 250 000 000 is the 250 milli set in the
                // threshold test below.
                Assert.Equal(250000000, Nano);
                int Offset;
                Module.GetTriggerOffset(out Offset, false);
                Assert.Equal(25, Offset);
                float Depth;
                Module.GetRecordDepth(out Depth, false);
                Assert.Equal(50f, Depth);

                // The default state brings the average back to 16, 12v to 12000, the 5v pattern to
                // empty and the record trigger to MANUAL.
                Ok(Module.SetDefaultState());
                Assert.Equal("16", Sim.Average);
                Assert.Equal(12000, Module.Model_GetPort(0).DcVoltage);
                Assert.Empty(Module.Model_GetPort(1).PatternPoints);
                Module.GetRecordTriggerMode(out Text, false);
                Assert.Equal("MANUAL", Text);
            }
        }

        [Fact]
        public void LevelsLimitsOutputStageAndModeSwitch()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);

                // 11004 is not an allowed level; 11000 is stored, with a warning and code 0x2D as
                // in the mux test.
                CommandResponse Snapped = Module.SetPortDcLevel("12v", 11004);
                Assert.Equal(CommandResponse_Status.Warning, Snapped.Status);
                Assert.Equal(0x2D, Snapped.ErrorCode);
                int Level;
                Ok(Module.GetPortDcLevel("12v", out Level, true));
                Assert.Equal(11000, Level);
                // 9000 is refused on 5v and the simulator keeps its level of 5000.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetPortDcLevel("5v", 9000).Status);
                Assert.Equal(5000, Sim.Rails["5v"].Level);

                Ok(Module.SetPortVoltageLimit("5v", 4500));
                Ok(Module.GetPortVoltageLimit("5v", out Level, true));
                Assert.Equal(4500, Level);
                // With the limit at 4500, a level of 4800 is refused as Failed with code 0x23, not
                // Invalid.
                CommandResponse Refused = Module.SetPortDcLevel("5v", 4800);
                Assert.Equal(CommandResponse_Status.Failed, Refused.Status);
                Assert.Equal(0x23, Refused.ErrorCode);

                bool Enabled;
                Ok(Module.SetOutputPulldownEnable("12v", true));
                Ok(Module.GetOutputPulldownEnable("12v", out Enabled, true));
                Assert.True(Enabled && Sim.Rails["12v"].PullDown);
                Ok(Module.SetOutputCapacitanceEnable("5v", false));
                Ok(Module.GetOutputCapacitanceEnable("5v", out Enabled, true));
                Assert.False(Enabled || Sim.Rails["5v"].Capacitance);

                string Mode;
                Ok(Module.CheckCableStatus(out Mode));
                Assert.Equal("LEGACY", Mode);
                // Forcing 3V3 renames port 1 to "3v3", sets the cable state to Override and lets
                // the 3v3 rail take levels.
                Ok(Module.SetOutputMode("3V3"));
                Assert.Equal("3v3", Module.Model_GetPort(1).PortName);
                Ok(Module.CheckCableStatus(out Mode));
                Assert.Equal(TorridonPowerModule.CableStatus.Override, Module.CableState);
                Module.RefreshDetailedOutputMode();
                Assert.Equal(TorridonPowerModule.OutputMode.Manual3V3, Module.DetailedOutputMode);
                Ok(Module.SetPortDcLevel("3v3", 3000));
                Assert.Equal(3000, Sim.Rails["3v3"].Level);

                // The mode and fixture are changed on the simulator only; a read with true fetches
                // them and renames port 1 back to "5v".
                Sim.Mode = "5V";
                Sim.SetFixture("LEGACY");
                Ok(Module.GetOutputMode(out Mode, true));
                Assert.Equal("5V", Mode);
                Assert.Equal("5v", Module.Model_GetPort(1).PortName);
            }
        }

        [Fact]
        public void PowerUpDownTriggerModeAndRefusalWithoutCable()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);
                bool On;

                Ok(Module.RunPowerUpEvent(true));
                Ok(Module.GetPowerUpState(out On, true));
                Assert.True(On && Sim.Power);
                Ok(Module.RunPowerUpEvent(false));
                Ok(Module.GetPowerUpState(out On, true));
                Assert.False(On || Sim.Power);

                string Mode;
                Ok(Module.SetPowerUpTriggerMode("EXTERNAL"));
                Ok(Module.GetPowerUpTriggerMode(out Mode, true));
                Assert.Equal("EXTERNAL", Mode);
                // An unknown trigger mode is not a total success, and the simulator keeps
                // EXTERNAL.
                Assert.False(Module.SetPowerUpTriggerMode("SOMETIMES").TotalSuccess);
                Assert.Equal("EXTERNAL", Sim.PowerTriggerMode);

                // With no fixture, power-up is refused with code 0x60 and power stays off until an
                // output mode is set by hand.
                Sim.SetFixture("NONE");
                CommandResponse Refused = Module.RunPowerUpEvent(true);
                Assert.Equal(CommandResponse_Status.Failed, Refused.Status);
                Assert.Equal(0x60, Refused.ErrorCode);
                Assert.False(Sim.Power);
                Ok(Module.SetOutputMode("5V"));
                Ok(Module.RunPowerUpEvent(true));
                Assert.True(Sim.Power);
            }
        }

        [Fact]
        public void MeasurementsSelfTestAndFaults()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                // Power is turned on first so the measurements have values.
                Ok(Module.RunPowerUpEvent(true));

                List<TorridonPowerModule.OutputMeasurementValue> Values;
                Ok(Module.GetOutputMeasurements(out Values));
                Assert.Equal(new[] { "5v Voltage 5000", "5v Current 200", "12v Voltage 12000", "12v Current 200" },
                    Values.Select(V => V.PortName + " " + V.MeasType + " " + V.Value));

                int Value;
                Ok(Module.GetPortVoltageMeasurement("12v", out Value));
                Assert.Equal(12000, Value);
                Ok(Module.GetPortCurrentMeasurement("5v", out Value));
                Assert.Equal(200, Value);
                Ok(Module.GetPortPowerMeasurement("12v", out Value));
                // Power comes from the 12v level and current: 12000 × 200 / 1000 = 2400.
                Assert.Equal(2400, Value);
                Ok(Module.GetPortTemperatureMeasurement("Unit", out Value));
                Assert.Equal(33, Value);
                Ok(Module.GetInternalVoltageMeasurement("3v3_ref", out Value));
                Assert.Equal(3300, Value);
                // "Unit" is accepted for temperature but refused for a current measurement.
                Assert.Equal(CommandResponse_Status.Invalid, Module.GetPortCurrentMeasurement("Unit", out Value).Status);

                List<string> Lines;
                Ok(Module.GetTestState(out Lines));
                Assert.Equal("OK", Lines.Single());

                Ok(Module.RunPowerUpEvent(false));
                // A limit of 11000 sits below the 12v level of 12000, so the next power-up fails
                // with 0x61 and records a fault.
                Ok(Module.SetPortVoltageLimit("12v", 11000));
                Assert.Equal(0x61, Module.RunPowerUpEvent(true).ErrorCode);
                Ok(Module.GetFaultState(out Lines));
                Assert.Equal("12v output above its voltage limit", Lines.Single());
                Ok(Module.GetTestState(out Lines));
                // While the fault stands, the self test reports the same line as the fault state.
                Assert.Equal("12v output above its voltage limit", Lines.Single());
                Ok(Module.ResetFaultState());
                Ok(Module.GetFaultState(out Lines));
                Assert.Equal("OK", Lines.Single());

                Ok(Module.SetRegisterValue_Legacy(0x20, 0x1234));
                // The legacy register write lands in the simulator's register table.
                Assert.Equal(0x1234, State(Run).Registers[0x20]);
            }
        }

        [Fact]
        public void PatternsEditRunStopAndTrigger()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);
                Ok(Module.SyncFromDevice());

                // Points added at 0, 40000 and 20000 are stored sorted by time, so deleting index
                // 0 removes the point at 0.
                Ok(Module.AddPatternPoint("5v", new Point(0, 5000, false), true));
                Ok(Module.AddPatternPoint("5v", new Point(40000, 4000, false), true));
                Ok(Module.AddPatternPoint("5v", new Point(20000, 3300, true), true));
                Ok(Module.DeletePatternPoint("5v", 0));
                Assert.Equal(new long[] { 20000, 40000 }, Sim.Rails["5v"].Pattern.Select(P => P.TimeUs));
                List<Point> Points;
                Ok(Module.GetPatternPoints("5v", out Points, true));
                Assert.Equal(new[] { "20000 3300 True", "40000 4000 False" }, Points.Select(P => P.Time + " " + P.Voltage + " " + P.Interpolate));
                // The model's list is edited directly, and StorePatternPoints writes all three
                // points to the simulator.
                Module.Model_GetPort(1).PatternPoints.Insert(0, new Point(0, 5000, false));
                Ok(Module.StorePatternPoints("5v"));
                Assert.Equal(3, Sim.Rails["5v"].Pattern.Count);

                int Count;
                Ok(Module.SetPatternRepeats(2));
                Ok(Module.GetPatternRepeats(out Count, true));
                Assert.Equal(2, Count);

                bool Running;
                Ok(Module.RunPatternOnce());
                Ok(Module.GetPatternRunState(out Running, true));
                Assert.True(Running);
                // The short pattern has ended within 100 ms, and the rail is left at its last
                // point, 4000.
                Thread.Sleep(100);
                Ok(Module.GetPatternRunState(out Running, true));
                Assert.False(Running);
                int Level;
                Ok(Module.GetPortDcLevel("5v", out Level, true));
                Assert.Equal(4000, Level);
                string Interrupts;
                Ok(Module.CheckRunInterruptStatus(out Interrupts));
                Assert.Contains("COMPLETE", Interrupts);

                Ok(Module.RunPatternCycle());
                Ok(Module.StopPattern());
                Ok(Module.GetPatternRunState(out Running, true));
                Assert.False(Running);
                // Stopping and ending are checked for a cycling run and for a counted run.
                Ok(Module.RunPatternCount(50));
                Ok(Module.EndPattern());
                Thread.Sleep(100);
                Ok(Module.GetPatternRunState(out Running, true));
                Assert.False(Running);

                int Max12, Max5, Limit12, Limit5;
                Module.getMaxVoltages(out Max12, out Max5, out Limit12, out Limit5);
                // 5000 is the highest 5v pattern point (5000, 3300 and 4000), the 12v rail has no
                // pattern points, and 14000 and 6000 are the two limits.
                Assert.Equal(new[] { 0, 5000, 14000, 6000 }, new[] { Max12, Max5, Limit12, Limit5 });

                bool Enabled;
                string Type;
                Ok(Module.SetPatternRunExternalTriggerEnable(true));
                Ok(Module.GetPatternRunExternalTriggerEnable(out Enabled, true));
                Assert.True(Enabled && Sim.PatternExternalTrigger);
                Ok(Module.SetPatternRunExternalTriggerType("LEVEL"));
                Ok(Module.GetPatternRunExternalTriggerType(out Type, true));
                Assert.Equal("LEVEL", Type);

                // With the 5v pattern disabled, running a pattern fails with code 0x31.
                Ok(Module.SetPortPatternEnable("5v", false));
                Ok(Module.GetPatternEnable("5v", out Enabled, true));
                Assert.False(Enabled);
                CommandResponse Nothing = Module.RunPatternOnce();
                Assert.Equal(0x31, Nothing.ErrorCode);
                Ok(Module.ClearOutputPattern("5v", true));
                Assert.Empty(Sim.Rails["5v"].Pattern);
            }
        }

        [Fact]
        public void RecordingSettingsAndDownload()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);
                Ok(Module.SyncFromDevice());

                string Text;
                Ok(Module.SetRecordAverageMode("4"));
                Ok(Module.GetRecordAverageMode(out Text, true));
                Assert.Equal("4 (16uS)", Text);
                // "3" is not an accepted average and is refused.
                Assert.False(Module.SetRecordAverageMode("3").TotalSuccess);
                Ok(Module.SetRecordTriggerMode("EXTERNAL"));
                Ok(Module.GetRecordTriggerMode(out Text, true));
                Assert.Equal("EXTERNAL", Text);
                Ok(Module.SetRecordTriggerType("LEVEL"));
                Ok(Module.GetRecordTriggerType(out Text, true));
                Assert.Equal("LEVEL", Text);
                bool Enabled;
                // Turning off 12v current recording removes the "12i" column from the download
                // below.
                Ok(Module.SetRecordChannelEnableState("12v", TorridonPowerModule.RecordChannelType.Current, false));
                Ok(Module.GetRecordChannelEnableState("12v", TorridonPowerModule.RecordChannelType.Current, out Enabled, true));
                Assert.False(Enabled);
                Ok(Module.SetTriggerOffset(10));
                Assert.Equal(10, Sim.PreTrigger);
                Ok(Module.SetRecordLimit(50));
                Assert.Equal(50, Sim.RecordLimit);
                System.Globalization.CultureInfo Culture = Thread.CurrentThread.CurrentCulture;
                // de-DE writes 12.5 as "12,5"; the simulator still receiving 12.5 shows the value
                // is sent culture-independently. The finally block restores the thread's culture.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try { Ok(Module.SetRecordLimit(12.5f)); } finally { Thread.CurrentThread.CurrentCulture = Culture; }
                Assert.Equal(12.5, Sim.RecordLimit);

                // Power is turned on so the recording has samples; stopping it raises the M_DONE
                // interrupt.
                Ok(Module.RunPowerUpEvent(true));
                Ok(Module.SetRecordState(true));
                Ok(Module.GetRecordState(out Enabled));
                Assert.True(Enabled);
                Thread.Sleep(50);
                Ok(Module.SetRecordState(false));
                string Interrupts;
                Ok(Module.CheckRunInterruptStatus(out Interrupts));
                Assert.Contains("M_DONE", Interrupts);

                int Progress = 0;
                PowerModuleRecordGridData Data;
                // The range 0 to long.MaxValue takes every sample, and the callback adds up the
                // bytes received as progress.
                Ok(Module.GetRecordedData(0, long.MaxValue, out Data, true, Bytes => Progress += Bytes));
                Assert.Equal(new[] { "5v", "5i", "12v", "5p" }, Data.Columns);
                Assert.Equal(Sim.Samples.Count, Data.Rows.Count);
                Assert.True(Progress > 0);
                for (int i = 0; i < Data.Rows.Count; i++)
                {
                    SimulatedPowerModule.Sample S = Sim.Samples[i];
                    PowerModuleRecordGridRow Row = Data.Rows[i];
                    Assert.Equal((ulong)S.TimeUs, Row.time_uS);
                    Assert.Equal(S.Millivolts5, Row.voltage_5V);
                    // Simulator current is in µA and the row's is in thousandths of that, so
                    // 200000 becomes 200.
                    Assert.Equal(S.Microamps5 / 1000.0, Row.current_5V, 6);
                    Assert.Equal(S.Millivolts12, Row.voltage_12V);
                    // The disabled 12v current channel is filled with double.MaxValue.
                    Assert.Equal(double.MaxValue, Row.current_12V);
                    // 5v power is mV × µA / 1e6; for example 5000 × 200000 / 1e6 = 1000.
                    Assert.Equal(S.Millivolts5 * S.Microamps5 / 1e6, Row.power_5V, 6);
                    Assert.Equal(S.Trigger ? 1 : 0, Row.trigger);
                }
                Assert.Equal(1, Data.Rows.Count(R => R.trigger == 1));
            }
        }

        [Fact]
        public void TriggerOutModeAndThresholdsWithUnits()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                TorridonPowerModule Module = Run.Bind<TorridonPowerModule>();
                SimulatedPowerModule Sim = State(Run);
                Ok(Module.SyncFromDevice());
                var Current = TorridonPowerModule.ThresholdChannelType.Current;
                var Power = TorridonPowerModule.ThresholdChannelType.Power;

                string Mode;
                Ok(Module.SetTriggerOutMode("THRESHOLD"));
                Ok(Module.GetTriggerOutMode(out Mode, true));
                Assert.Equal("THRESHOLD", Mode);
                Assert.False(Module.SetTriggerOutMode("NEVER").TotalSuccess);

                long Nano;
                // Each value is scaled by its multiplier to nano: 250 milli is 250 000 000, 1500
                // micro is 1 500 000 and 900 nano stays 900.
                Ok(Module.SetTriggerOutThreshold("12v", Current, 250, TorridonPowerModule.UnitValueMultiplier.Milli));
                Ok(Module.GetTriggerOutThreshold("12v", Current, out Nano, true));
                Assert.Equal(250000000, Nano);
                Ok(Module.SetTriggerOutThreshold("5v", Current, 1500, TorridonPowerModule.UnitValueMultiplier.Micro));
                Ok(Module.GetTriggerOutThreshold("5v", Current, out Nano, true));
                Assert.Equal(1500000, Nano);
                Ok(Module.SetTriggerOutThreshold("5v", Power, 800, TorridonPowerModule.UnitValueMultiplier.Micro));
                Ok(Module.GetTriggerOutThreshold("5v", Power, out Nano, true));
                Assert.Equal(800000, Nano);
                Ok(Module.SetTriggerOutThreshold("12v", Power, 900, TorridonPowerModule.UnitValueMultiplier.Nano));
                Ok(Module.GetTriggerOutThreshold("12v", Power, out Nano, true));
                Assert.Equal(900, Nano);
                // -1 is stored unscaled, both in the model and in the simulator.
                Ok(Module.SetTriggerOutThreshold("12v", Power, -1, TorridonPowerModule.UnitValueMultiplier.Milli));
                Ok(Module.GetTriggerOutThreshold("12v", Power, out Nano, true));
                Assert.Equal(-1, Nano);
                Assert.Equal(-1, Sim.Rails["12v"].PowerThreshold);
                // Current thresholds of 6000 milli and of 900 nano are both refused, and the
                // simulator keeps 250 000 000.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetTriggerOutThreshold("12v", Current, 6000, TorridonPowerModule.UnitValueMultiplier.Milli).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetTriggerOutThreshold("12v", Current, 900, TorridonPowerModule.UnitValueMultiplier.Nano).Status);
                Assert.Equal(250000000, Sim.Rails["12v"].CurrentThreshold);

                Module.mPorts[0].mPatternRepeatLimits = null;     // thresholds do not rest on pattern repeats
                // The read still works with the port's pattern repeat limits cleared.
                Ok(Module.GetTriggerOutThreshold("12v", Current, out Nano, true));
                Assert.Equal(250000000, Nano);
            }
        }

        [Fact]
        public void DemoModeAnswersFromTheModel()
        {
            // The demo module is built from the shipped config for TorridonPowerModule with no
            // device, so CheckConnection is false and every call below is answered from the model.
            ModuleLoader Loader = new ModuleLoader(ModuleLoaderTests.ShippedConfigs);
            TorridonPowerModule Module = (TorridonPowerModule)Loader.CreateDemoModuleInterface(Loader.GetConfigFileDetails().Single(C => C.DeviceClass == "TorridonPowerModule"));
            Assert.False(Module.CheckConnection());

            Ok(Module.SetPortDcLevel("12v", 9000));
            int Level;
            Ok(Module.GetPortDcLevel("12v", out Level, true));
            Assert.Equal(9000, Level);
            Ok(Module.RunPowerUpEvent(true));
            bool On;
            Ok(Module.GetPowerUpState(out On, true));
            Assert.True(On);
            Ok(Module.AddPatternPoint("5v", new Point(1000, 3000, false), true));
            List<Point> Points;
            Ok(Module.GetPatternPoints("5v", out Points, true));
            Assert.Single(Points);
            Module.Model_GetPort("5v").OutputPattern = Module.Model_GetPort("5v").OutputPattern;     // the port's own list given back
            Ok(Module.GetPatternPoints("5v", out Points, true));
            // Setting the port's own pattern list back onto it keeps the single point.
            Assert.Single(Points);
            Ok(Module.SetRecordTriggerMode("POWER"));
            string Mode;
            Ok(Module.GetRecordTriggerMode(out Mode, true));
            Assert.Equal("POWER", Mode);
            List<TorridonPowerModule.OutputMeasurementValue> Values;
            Ok(Module.GetOutputMeasurements(out Values));
            // A demo module has no measurements to give.
            Assert.Empty(Values);
            List<string> Test;
            Ok(Module.GetTestState(out Test));
            Assert.Equal("OK", Test.Single());
            Ok(Module.RunPatternOnce());
        }
    }
}
