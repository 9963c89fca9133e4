/*
 * Exercises the program's TorridonBreakerModule against a simulated breaker module. Each test
 * starts a fresh simulator and binds the module class to it. It then checks both what the module's
 * methods return and the fields of the SimulatedBreakerModule behind them. Setting simulator
 * fields and reading through the module tests the path from the device; setting through the module
 * and reading the fields tests the commands sent to it. Calls expected to succeed are wrapped in
 * Ok, rejected input is checked for an Invalid status, and settings that cannot be kept exactly
 * are checked for a Warning.
 */
using System.Collections.Generic;
using System.Linq;
using Renmeza.Torridon.Helpers;
using Renmeza.Torridon.StandardModules;
using SimulatedModule;
using Xunit;
using static TestMonkey.Tests.SimulatedModuleRun;

namespace TestMonkey.Tests
{
    /// <summary>
    /// These tests also start simulated modules, so they run serially with the rest of the
    /// collection.
    /// </summary>
    [Collection("Simulated modules")]
    public class BreakerModuleTests
    {
        /// <summary>
        /// Casts the run's device to a breaker so its fields can be set or checked directly; a run
        /// holding another device type throws InvalidCastException here.
        /// </summary>
        static SimulatedBreakerModule State(SimulatedModuleRun Run) => (SimulatedBreakerModule)Run.Sim.Device;

        [Fact]
        public void SyncFromDeviceSyncToDeviceAndScript()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                SimulatedBreakerModule Sim = State(Run);
                // As the checks below show, Signals[1] is the signal the module reports as DATA_P
                // and Sources[1] is source 1.
                Sim.Signals[1].Source = 2;
                Sim.Signals[1].DriveOpen = "HIGH";
                Sim.Sources[1].DelayUs = 25000;
                Sim.Sources[1].BouncePeriodUs = 40;
                // 20 steps of 100ns make a glitch of 2000 ns, the GlitchLength expected after
                // SyncFromDevice.
                Sim.GlitchSteps = 20;
                Sim.GlitchMultiplier = "100ns";
                Sim.Prbs = 8;
                Sim.TriggerInMode = "GLITCH";
                Sim.TriggerInSource = "12V_HOST";
                Sim.InjectionSync = true;
                Sim.Plugged = false;

                Ok(Module.SyncFromDevice());
                Assert.Equal(2, Module.Model_GetSignal("DATA_P").SignalSource);
                Assert.Equal(ModuleSignal.SignalDriveMode.High, Module.Model_GetSignal("DATA_P").DriveOpen);
                // The simulator keeps the delay in microseconds, so 25000 µs reads back as 25 mS.
                Assert.True(new TimeValue(25, TimeUnit.mS) == Module.Model_GetSourceData()[1].InitialDelay);
                Assert.True(new TimeValue(40, TimeUnit.uS) == Module.Model_GetSourceData()[1].BouncePeriod);
                Assert.Equal(2000, Module.Model_GetGlitchData().GlitchLength);
                string Text;
                Module.GetTriggerInSource(out Text, false);
                Assert.Equal("12V_HOST", Text);
                bool Flag;
                Module.GetHotPlugState(out Flag, false);
                Assert.False(Flag);

                // The simulator is moved away from the synced values, so SyncToDevice has to write
                // each one back.
                Sim.Signals[1].Source = 0;
                Sim.Sources[1].DelayUs = 0;
                Sim.GlitchSteps = 1;
                Sim.TriggerInMode = "OFF";
                Sim.Plugged = true;
                Ok(Module.SyncToDevice());
                Assert.Equal(2, Sim.Signals[1].Source);
                Assert.Equal(25000, Sim.Sources[1].DelayUs);
                // The same 2000 ns comes back as 200 steps of 10ns, not the 20 steps of 100ns it
                // was read as.
                Assert.Equal(new object[] { 200, "10ns" }, new object[] { Sim.GlitchSteps, Sim.GlitchMultiplier });
                Assert.Equal("GLITCH", Sim.TriggerInMode);
                Assert.False(Sim.Plugged);

                string Error;
                // The script lists the commands the sync sends. The delay appears in milliseconds
                // (25000 µs as 25) and the glitch as multiplier, then step count.
                List<string> Script = Module.SyncToDeviceCommands(out Error);
                Assert.Null(Error);
                Assert.Contains("SIGnal:DATA_P:SOURce 2", Script);
                Assert.Contains("SIGnal:DATA_P:DRIve:OPEn HIGH", Script);
                Assert.Contains("SOURce:1:DELAY 25", Script);
                Assert.Contains("GLITch:SETup 10ns 200", Script);
            }
        }

        [Fact]
        public void SignalSourceGlitchAndDriveForSignalsAndGroups()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                SimulatedBreakerModule Sim = State(Run);

                Ok(Module.SetSignalSource("VBUS", 0));
                int Source;
                Ok(Module.GetSignalSource("VBUS", out Source, true));
                Assert.Equal(0, Source);
                Ok(Module.SetSignalSource("DATA", 2));
                // After VBUS gets 0 and the DATA group gets 2, the four signals read 0, 2, 2, 2,
                // and the DATA group reports Connected.
                Assert.Equal(new[] { 0, 2, 2, 2 }, Sim.Signals.Select(S => S.Source));
                Assert.Equal(ConnectionState.Connected, Module.Model_GetGroupConnectionState("DATA"));
                // A source of 7 is rejected, and so is reading a single source for the whole DATA
                // group.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSignalSource("VBUS", 7).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.GetSignalSource("DATA", out Source, true).Status);

                bool Glitch;
                Ok(Module.SetSignalGlitchEnable("ALL", true));
                // ALL switches glitching on for the first three signals only; the fourth stays
                // off. GND is rejected for glitching.
                Assert.Equal(new[] { true, true, true, false }, Sim.Signals.Select(S => S.Glitch));
                Ok(Module.SetSignalGlitchEnable("DATA_N", false));
                Ok(Module.GetSignalGlitchEnable("DATA_N", out Glitch, true));
                Assert.False(Glitch);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSignalGlitchEnable("GND", true).Status);

                ModuleSignal.SignalDriveMode Mode;
                // The boolean picks one of two drive settings per signal. The false one is what
                // the simulator keeps as DriveOpen, so writing High there leaves the Low written
                // with true unchanged.
                Ok(Module.SetSignalDriveMode("DATA_P", true, ModuleSignal.SignalDriveMode.Low));
                Ok(Module.SetSignalDriveMode("DATA_P", false, ModuleSignal.SignalDriveMode.High));
                Ok(Module.GetSignalDriveMode("DATA_P", true, out Mode, true));
                Assert.Equal(ModuleSignal.SignalDriveMode.Low, Mode);
                Assert.Equal("HIGH", Sim.Signals[1].DriveOpen);
                // Drive modes are set per signal only: both the DATA group and VBUS are rejected.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSignalDriveMode("DATA", true, ModuleSignal.SignalDriveMode.Low).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSignalDriveMode("VBUS", true, ModuleSignal.SignalDriveMode.Low).Status);
            }
        }

        [Fact]
        public void SourceEnableDelayBounceAndUserPattern()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                SimulatedBreakerModule Sim = State(Run);

                bool Enabled;
                Ok(Module.SetSourceEnable(1, false));
                Ok(Module.GetSourceEnable(1, out Enabled, true));
                // This is false only when both the module's reading and the simulator's field are
                // off.
                Assert.False(Enabled || Sim.Sources[1].Enabled);

                TimeValue Time;
                Ok(Module.SetSourceInitialDelay(1, new TimeValue(120, TimeUnit.mS)));
                Ok(Module.GetSourceInitialDelay(1, out Time, true));
                Assert.True(new TimeValue(120, TimeUnit.mS) == Time);
                // 2500 µs cannot be kept: the module answers with a Warning and the simulator
                // holds 2000 µs.
                CommandResponse Snapped = Module.SetSourceInitialDelay(1, new TimeValue(2500, TimeUnit.uS));
                Assert.Equal(CommandResponse_Status.Warning, Snapped.Status);
                Assert.Equal(2000, Sim.Sources[1].DelayUs);
                // 20 s is out of range, and source 2 is rejected even with a 1 ms delay.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSourceInitialDelay(1, new TimeValue(20, "s")).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetSourceInitialDelay(2, new TimeValue(1, TimeUnit.mS)).Status);

                Ok(Module.SetSourceBounceLength(1, new TimeValue(5, TimeUnit.mS)));
                // A 5 mS bounce length is held as 5000 µs.
                Assert.Equal(5000, Sim.Sources[1].BounceLengthUs);
                // 104 µs is not kept exactly: the answer is a Warning and the period reads back as
                // 100 µs.
                Assert.Equal(CommandResponse_Status.Warning, Module.SetSourceBouncePeriod(1, new TimeValue(104, TimeUnit.uS)).Status);
                Ok(Module.GetSourceBouncePeriod(1, out Time, true));
                Assert.True(new TimeValue(100, TimeUnit.uS) == Time);
                int Duty;
                Ok(Module.SetSourceBounceDutyCycle(1, 25));
                Ok(Module.GetSourceBounceDutyCycle(1, out Duty, true));
                Assert.Equal(25, Duty);

                Device_SourceBounceMode Mode;
                Ok(Module.SetSourceBounceMode(1, Device_SourceBounceMode.User));
                Ok(Module.GetSourceBounceMode(1, out Mode, true));
                Assert.Equal(Device_SourceBounceMode.User, Mode);
                bool[] Pattern = new bool[112];
                // Bits 0 and 3 give 1 + 8 = 9 in the simulator's first pattern word, so pattern
                // bit n sits at bit n of that word for these low bits. All 112 bits must then read
                // back unchanged.
                Pattern[0] = Pattern[3] = Pattern[17] = Pattern[111] = true;
                Ok(Module.SetSourceBouncePattern(1, Pattern));
                Assert.Equal(0x0009, Sim.Sources[1].Pattern[0]);
                bool[] Read;
                Ok(Module.GetSourceBouncePattern(1, out Read, true));
                Assert.Equal(Pattern, Read);
            }
        }

        [Fact]
        public void GlitchEngineSettingsRunAndState()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                SimulatedBreakerModule Sim = State(Run);

                long Length;
                Ok(Module.SetGlitchLength(2000));
                // 2000 ns is held exactly as 200 steps of 10ns and reads back as 2000.
                Assert.Equal(new object[] { 200, "10ns" }, new object[] { Sim.GlitchSteps, Sim.GlitchMultiplier });
                Ok(Module.GetGlitchLength(out Length, true));
                Assert.Equal(2000, Length);
                // 3333 ns cannot be kept and becomes 33 steps of 100ns, which is 3300 ns, with a
                // Warning.
                Assert.Equal(CommandResponse_Status.Warning, Module.SetGlitchLength(3333).Status);
                Assert.Equal(new object[] { 33, "100ns" }, new object[] { Sim.GlitchSteps, Sim.GlitchMultiplier });
                // 30000 ns is accepted without a Warning as 30 steps of 1us.
                Ok(Module.SetGlitchLength(30000));
                Assert.Equal(new object[] { 30, "1us" }, new object[] { Sim.GlitchSteps, Sim.GlitchMultiplier });
                // A 5 ns glitch is rejected outright.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetGlitchLength(5).Status);

                int Cycles;
                Ok(Module.SetGlitchCycle(12));
                Ok(Module.GetGlitchCycle(out Cycles, true));
                Assert.Equal(12, Cycles);
                string Ratio;
                Ok(Module.SetGlitchPrbs("1:16"));
                Ok(Module.GetGlitchPrbs(out Ratio, true));
                Assert.Equal("1:16", Ratio);
                // A PRBS ratio of 1:16 is accepted; 1:3 is not.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetGlitchPrbs("1:3").Status);

                // A single glitch run fails with error code 0x40 before VBUS has glitching enabled
                // and succeeds after. The finished run shows as GLITCH_DONE in the interrupt
                // status.
                Assert.Equal(0x40, Module.RunGlitchOnce().ErrorCode);
                Ok(Module.SetSignalGlitchEnable("VBUS", true));
                Ok(Module.RunGlitchOnce());
                string Interrupts;
                Ok(Module.CheckRunInterruptStatus(out Interrupts));
                Assert.Equal("GLITCH_DONE", Interrupts);
                string Running;
                Device_GlitchSequence Sequence;
                // Starting cycle mode shows as state CYCLE, and starting PRBS changes the sequence
                // to PRBS. StopGlitch brings the state back to NONE.
                Ok(Module.StartGlitchCycle());
                Ok(Module.GetGlitchState(out Running, true));
                Assert.Equal("CYCLE", Running);
                Ok(Module.StartGlitchPrbs());
                Ok(Module.GetGlitchSequenceState(out Sequence, true));
                Assert.Equal(Device_GlitchSequence.PRBS, Sequence);
                Ok(Module.StopGlitch());
                Ok(Module.GetGlitchState(out Running, true));
                Assert.Equal("NONE", Running);
            }
        }

        [Fact]
        public void HotPlugAndPull()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                bool Plugged;
                // A pull (false) clears the simulator's Plugged flag. Plugging in again reads back
                // true and leaves VBUS Connected in the module's model.
                Ok(Module.RunHotPlugEvent(false));
                Ok(Module.GetHotPlugState(out Plugged, true));
                Assert.False(Plugged || State(Run).Plugged);
                Ok(Module.RunHotPlugEvent(true));
                Ok(Module.GetHotPlugState(out Plugged, true));
                Assert.True(Plugged);
                Assert.Equal(ConnectionState.Connected, Module.Model_GetSignalConnectionState("VBUS"));
            }
        }

        [Fact]
        public void TriggeringAndPowerInjection()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                SimulatedBreakerModule Sim = State(Run);
                string Text;

                // Lower-case "power" is accepted and reads back as POWER.
                Ok(Module.SetTriggerInMode("power"));
                Ok(Module.GetTriggerInMode(out Text, true));
                Assert.Equal("POWER", Text);
                Ok(Module.SetTriggerInSource("3V3_HOST"));
                Ok(Module.GetTriggerInSource(out Text, true));
                Assert.Equal("3V3_HOST", Text);
                // 3V3_HOST is accepted as a trigger source; 5V_HOST is not.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetTriggerInSource("5V_HOST").Status);
                Ok(Module.SetTriggerInGlitchMode("PRBS"));
                Ok(Module.GetTriggerInGlitchMode(out Text, true));
                Assert.Equal("PRBS", Text);
                Ok(Module.SetTriggerInType("LEVEL"));
                Ok(Module.GetTriggerInType(out Text, true));
                Assert.Equal("LEVEL", Text);
                Ok(Module.SetTriggerOutMode("12V_HOST"));
                Ok(Module.GetTriggerOutMode(out Text, true));
                Assert.Equal("12V_HOST", Text);
                // An unknown trigger-out mode is Invalid.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetTriggerOutMode("SOMETIMES").Status);

                // A hot-plug event leaves PLUG_CHANGE in the interrupt status.
                Ok(Module.RunHotPlugEvent(false));
                Ok(Module.CheckRunInterruptStatus(out Text));
                Assert.Equal("PLUG_CHANGE", Text);

                bool Enabled;
                Ok(Module.SetPowerInjectionSyncEnable(true));
                Ok(Module.GetPowerInjectionSyncEnable(out Enabled, true));
                // Sync enable must show both in the module's reading and in the simulator's field.
                Assert.True(Enabled && Sim.InjectionSync);
                // The jumper is changed only on the simulator, with no call to the module, and
                // GetPowerInjectionMode then reports false.
                Sim.InjectionJumper = false;
                Ok(Module.GetPowerInjectionMode(out Enabled));
                Assert.False(Enabled);
            }
        }

        [Fact]
        public void MeasurementsRegistersAndSelfTest()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                TorridonBreakerModule Module = Run.Bind<TorridonBreakerModule>();
                double Value;
                string Unit;
                // "sense" "ADC" reads 1650 mV. 12V_HOST Voltage is Invalid through
                // GetPowerMeasurement but readable through GetPicMeasurement as 12000 mV and 150
                // mA.
                Ok(Module.GetPowerMeasurement("sense", "ADC", out Value, out Unit));
                Assert.Equal(new object[] { 1650.0, "mV" }, new object[] { Value, Unit });
                Assert.Equal(CommandResponse_Status.Invalid, Module.GetPowerMeasurement("12V_HOST", "Voltage", out Value, out Unit).Status);
                Ok(Module.GetPicMeasurement("12V_HOST", "Voltage", out Value, out Unit));
                Assert.Equal(new object[] { 12000.0, "mV" }, new object[] { Value, Unit });
                Ok(Module.GetPicMeasurement("12V_HOST", "Current", out Value, out Unit));
                Assert.Equal(new object[] { 150.0, "mA" }, new object[] { Value, Unit });
                int Millivolts;
                // The 3v3_ref self voltage comes back as 3300 millivolts.
                Ok(Module.GetInternalVoltageMeasurement("3v3_ref", "SelfVoltage", out Millivolts));
                Assert.Equal(3300, Millivolts);

                ushort Register;
                // 0xBEEF written to register 0x12 reads back unchanged, while register 0, not
                // written in this test, reads 1.
                Ok(Module.SetRegisterValue_Legacy(0x12, 0xBEEF));
                Ok(Module.GetRegisterValue_Legacy(0x12, out Register));
                Assert.Equal(0xBEEF, Register);
                Ok(Module.GetRegisterValue_Legacy(0, out Register));
                Assert.Equal(1, Register);

                List<string> Test;
                // The self-test reports exactly one line, OK.
                Ok(Module.GetTestState(out Test));
                Assert.Equal("OK", Test.Single());
            }
        }
    }
}
