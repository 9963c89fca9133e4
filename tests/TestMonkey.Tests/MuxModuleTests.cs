/*
 * Drives TorridonMuxModule against a simulated mux and checks both the module's model and the
 * simulator's port state. The tests cover reading the device back, making, forwarding and breaking
 * connections, snapping and refusing port conditioning values, and setting delay, default state,
 * self test and registers. Each test binds a fresh module to its own simulated run, and Ok asserts
 * that a command succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using Renmeza.Torridon.StandardModules;
using SimulatedModule;
using Xunit;
using static TestMonkey.Tests.SimulatedModuleRun;

namespace TestMonkey.Tests
{
    [Collection("Simulated modules")]
    public class MuxModuleTests
    {
        /// <summary>
        /// The cast holds only for a run started as "mux".
        /// </summary>
        static SimulatedMuxModule State(SimulatedModuleRun Run) => (SimulatedMuxModule)Run.Sim.Device;

        /// <summary>
        /// Ports are listed in simulator order H1, H2, D1, D2, so index 3 below is D2.
        /// </summary>
        static string Sources(SimulatedMuxModule Sim) => string.Join(" ", Sim.Ports.Select(P => P.Name + "=" + P.Source));

        [Fact]
        public void SyncFromDeviceReadsDelayAndEveryPort()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("mux"))
            {
                TorridonMuxModule Module = Run.Bind<TorridonMuxModule>();
                SimulatedMuxModule Sim = State(Run);
                // The state is set on the simulator directly, so only SyncFromDevice can carry it
                // into the module.
                Sim.Delay = 4;
                Sim.Ports[0].Source = "D2";
                Sim.Ports[0].Amplitude = 6;
                Sim.Ports[0].PreEmphasis = 2;
                Sim.Ports[2].Equalisation = 9;

                Ok(Module.SyncFromDevice());
                int Delay;
                Ok(Module.GetConnectionDelay(out Delay, false));
                Assert.Equal(4, Delay);
                MuxModulePort H1 = Module.Model_GetPort("H1");
                Assert.Equal(new object[] { "D2", 6, 2 }, new object[] { H1.SourcePort, H1.Amplitude, H1.PreEmphasis });
                Assert.Equal(9, Module.Model_GetPort("D1").Equalisation);
                // An unrouted port's source reads "0" in the model, while the simulator shows it
                // as "OFF".
                Assert.Equal("0", Module.Model_GetPort("D2").SourcePort);
            }
        }

        [Fact]
        public void ConnectForwardTurnOffAndReadBack()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("mux"))
            {
                TorridonMuxModule Module = Run.Bind<TorridonMuxModule>();
                SimulatedMuxModule Sim = State(Run);

                // A full connection routes both ways (H1=D1 and D1=H1); forwarding sets only D2's
                // source, so H1 keeps D1.
                Ok(Module.CreateFullConnection("H1", "D1"));
                Ok(Module.ForwardPortConnection("H1", "D2"));
                Assert.Equal("H1=D1 H2=OFF D1=H1 D2=H1", Sources(Sim));
                // Connecting H2 to D1 takes D1 from H1, so H1 is turned off; D2 still takes H1.
                Ok(Module.CreateFullConnection("H2", "D1"));
                Assert.Equal("H1=OFF H2=D1 D1=H2 D2=H1", Sources(Sim));
                string Source;
                Ok(Module.GetPortSource("D1", out Source, true));
                Assert.Equal("H2", Source);
                Ok(Module.GetPortSource("H1", out Source, true));
                Assert.Equal("0", Source);
                // "HOSTS" is refused as a connection end, and an unknown port name is refused too.
                Assert.Equal(CommandResponse_Status.Invalid, Module.CreateFullConnection("HOSTS", "D1").Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.ForwardPortConnection("H1", "X9").Status);

                Ok(Module.TurnOffPort("D2"));
                Assert.Equal("OFF", Sim.Ports[3].Source);
                // As a port to turn off, "HOSTS" is accepted and turns off both host ports; D1
                // keeps H2 as its source.
                Ok(Module.TurnOffPort("HOSTS"));
                Assert.Equal("H1=OFF H2=OFF D1=H2 D2=OFF", Sources(Sim));
                Assert.Equal("0", Module.Model_GetPort("H2").SourcePort);
                Assert.Equal(CommandResponse_Status.Invalid, Module.TurnOffPort("NOWHERE").Status);
            }
        }

        [Fact]
        public void PortConditioningSnappedAndRefusedWithoutTheFeature()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("mux"))
            {
                TorridonMuxModule Module = Run.Bind<TorridonMuxModule>();
                SimulatedMuxModule Sim = State(Run);
                int Value;

                // 5 is not an allowed amplitude; the module stores 6 and answers with a warning,
                // error code 0x2D.
                CommandResponse Snapped = Module.SetPortAmplitude("H1", 5);
                Assert.Equal(CommandResponse_Status.Warning, Snapped.Status);
                Assert.Equal(0x2D, Snapped.ErrorCode);
                Ok(Module.GetPortAmplitude("H1", out Value, true));
                Assert.Equal(6, Value);
                Ok(Module.SetPortEqualisation("D1", 12));
                Ok(Module.GetPortEqualisation("D1", out Value, true));
                Assert.Equal(12, Value);
                Ok(Module.SetPortPreEmphasis("H1", 3));
                Ok(Module.GetPortPreEmphasis("H1", out Value, true));
                Assert.Equal(3, Value);
                // 20 on H1 is refused outright rather than snapped.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetPortEqualisation("H1", 20).Status);

                // While the simulator is silent, each of these sets is reported Invalid, and D2's
                // equalisation in the simulator stays 0.
                Run.Sim.Silent = true;
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetPortEqualisation("D2", 1).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetPortPreEmphasis("H2", 1).Status);
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetPortAmplitude("HOSTS", 2).Status);
                Run.Sim.Silent = false;
                Assert.Equal(0, Sim.Ports[3].Equalisation);
            }
        }

        [Fact]
        public void DelayDefaultStateSelfTestAndRegisters()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("mux"))
            {
                TorridonMuxModule Module = Run.Bind<TorridonMuxModule>();
                SimulatedMuxModule Sim = State(Run);

                Ok(Module.SetConnectionDelay(7));
                int Delay;
                Ok(Module.GetConnectionDelay(out Delay, true));
                Assert.Equal(7, Delay);
                // 7 is accepted as a delay but 11 is refused.
                Assert.Equal(CommandResponse_Status.Invalid, Module.SetConnectionDelay(11).Status);

                Ok(Module.CreateFullConnection("H1", "D1"));
                // The default state sets the delay back to 0 and unroutes H1.
                Ok(Module.SetDefaultState());
                Assert.Equal(0, Sim.Delay);
                Assert.Equal("0", Module.Model_GetPort("H1").SourcePort);

                int Millivolts;
                Ok(Module.GetInternalVoltageMeasurement("3v3_ref", out Millivolts));
                Assert.Equal(3300, Millivolts);
                List<string> Test;
                Ok(Module.GetTestState(out Test));
                Assert.Equal("OK", Test.Single());

                ushort Register;
                // A legacy register write at 0x20 reads back the same value.
                Ok(Module.SetRegisterValue_Legacy(0x20, 0x1234));
                Ok(Module.GetRegisterValue_Legacy(0x20, out Register));
                Assert.Equal(0x1234, Register);
            }
        }
    }
}
