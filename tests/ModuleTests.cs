/*
 * Runs the module against a Bench read from the default bench file with some of its lines
 * replaced, with the module sited in a HostContainer that carries any "Name=Value" flags. Each
 * test either runs an operation through RunOperation or reaches the SubModuleService through a
 * component added to the module's Measurements container. Results are read back from the outcome,
 * from the bench's Arrays (the live copies the driver writes) and from Stored (what StoreCal
 * copied). Probe subclasses run their own bodies inside the host's Run lifecycle, so protected
 * helpers are called on a sited measurement with the Pass/Fail handling in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.EXTAdjustmentModule.Measurements;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace Agilent.CalTest.Modules.EXTAdjustmentModule.Tests
{
    public class ModuleTests
    {
        /// <summary>The shipped bench, each given line replacing the lines of its key.</summary>
        static Bench NewBench(params string[] lines)
        {
            // A line's key is its first word, or its first two words for "Error" lines. So "Error
            // RF1 -0.4 0.02" has the key "Error RF1" and replaces only the RF1 error line, leaving
            // the RFO and RF2 lines in place.
            Func<string, string> key = line => string.Join(" ", line.Split(' ').Take(line.StartsWith("Error") ? 2 : 1));
            HashSet<string> given = lines.Select(key).ToHashSet();
            string file = Path.GetTempFileName();
            // Old lines with a given key are dropped before the new ones are appended, because
            // Bench adds a further row each time an array's name repeats.
            File.WriteAllLines(file, File.ReadLines(Bench.DefaultFile).Where(line => !given.Contains(key(line))).Concat(lines));
            return new Bench(file);
        }

        static EXTAdjustmentModule Module(Bench bench, params string[] flags)
        {
            EXTAdjustmentModule module = new EXTAdjustmentModule();
            // Siting the module in the host lets its measurement container fall back to the
            // module's site for IEquipmentService and for the flags through IConfigurationService.
            new HostContainer(bench, flags).Add(module);
            return module;
        }

        static SubModuleService Service(EXTAdjustmentModule module)
        {
            // A plain component is sited in Measurements only to get a site whose GetService
            // reaches the container that sites and returns the module's SubModuleService.
            Component requestor = new Component();
            module.Measurements.Add(requestor);
            return (SubModuleService)requestor.Site.GetService(typeof(SubModuleService));
        }

        [Fact]
        public void MenuListsTheSixOperationsTheirGroupAndFlags()
        {
            EXTAdjustmentModule module = new EXTAdjustmentModule();
            // MeasurementTypes orders the types by operation number, so the expected sequence is
            // ascending.
            Assert.Equal(new[] { 100, 101, 110, 111, 120, 121 },
                module.MeasurementTypes.Select(t => t.GetCustomAttribute<CalTestAlgorithmAttribute>().OperationNumber));
            Assert.Equal("EXT System Adjustments", module.GetOperationGroupName(121));
            Assert.Equal(new[] { "LF Channel", "LF_Verify Channel" }, module.ExpectedFlagsAndValues.Keys);
            Assert.Equal(new[] { "A", "B" }, module.ExpectedFlagsAndValues["LF Channel"]);
        }

        [Theory]
        [InlineData("DUT", typeof(ISlugAdjustment), typeof(EXTSourceAdjustmentDriver))]
        [InlineData("LF", typeof(IPowerSensor), typeof(PowerSensorWithEPM))]
        [InlineData("LF", typeof(IPowerMeter), typeof(PowerMeterDriver))]
        [InlineData("LF_Verify", typeof(ISpectrumAnalyzer), typeof(XsaSpectrumAnalyzer))]
        public void LookupBuildsTheDriverOfTheTypeOnceAndCachesIt(string name, Type type, Type driver)
        {
            SubModuleService service = Service(Module(NewBench()));
            object first = service.GetSubmodule(this, name, type);
            Assert.IsType(driver, first);
            // A second lookup with the same name and type must return the very same instance, not
            // a new driver.
            Assert.Same(first, service.GetSubmodule(this, name, type));
        }

        class SlugComponent : Component, ISlugAdjustment
        {
            public void RefreshCals() { }
            public void StoreCalToEeprom() { }
        }

        [Fact]
        public void AnISlugAdjustmentComponentInTheContainerIsTakenForTheDut()
        {
            EXTAdjustmentModule module = Module(NewBench());
            SlugComponent dut = new SlugComponent();
            // Sited in the same container as the service, this component is expected to be
            // returned for "DUT" in place of a built driver.
            module.Measurements.Add(dut);
            Assert.Same(dut, Service(module).GetSubmodule(this, "DUT", typeof(ISlugAdjustment)));
        }

        [Fact]
        public void FailedLookupsThrowTheGenericOrTheDevicesErrorOrGiveNull()
        {
            SubModuleService service = Service(Module(NewBench()));
            // A name the bench knows but a type with no driver gets the service's own message. An
            // unknown name lets Bench.GetDevice's exception through, and with throwException false
            // the lookup gives null.
            Assert.Equal("SubModuleService could not find a match for DUT of type String",
                Assert.Throws<Exception>(() => service.GetSubmodule(this, "DUT", typeof(string))).Message);
            Assert.Equal("The bench has no device named X",
                Assert.Throws<Exception>(() => service.GetSubmodule(this, "X", typeof(ISlugAdjustment))).Message);
            Assert.Equal("The bench has no device named X",
                Assert.Throws<Exception>(() => service.GetSubmodule(this, "X", typeof(IPowerSensor), true)).Message);
            Assert.Null(service.GetSubmodule(this, "X", typeof(IPowerSensor), false));
        }

        [Theory]
        [InlineData("a", PwrMtrChannel.Channel1)]
        [InlineData("1", PwrMtrChannel.Channel1)]
        [InlineData("b", PwrMtrChannel.Channel2)]
        [InlineData("2", PwrMtrChannel.Channel2)]
        [InlineData("C", PwrMtrChannel.Channel1)]
        public void TheChannelFlagPicksTheSensorsChannel(string flag, PwrMtrChannel channel)
        {
            // The cases expect "b" and "2" to select Channel2 and every other value, "C" included,
            // to select Channel1.
            SubModuleService service = Service(Module(NewBench(), "LF Channel=" + flag, "LF_Verify Channel=B"));
            Assert.Equal(channel, ((PowerSensorWithEPM)service.GetSubmodule(this, "LF", typeof(IPowerSensor), true)).Channel);
        }

        [Theory]
        [InlineData(100, "RFO", 0.10, 0.02)]
        [InlineData(110, "RF1", -0.40, 0.02)]
        [InlineData(120, "RF2", 0.90, -0.05)]
        public void AdjustmentCorrectsAndStoresOnlyItsPortsTables(int operation, string port, double error, double perGHz)
        {
            Bench bench = NewBench();
            // A second bench read from the same file keeps the untouched stored tables, because
            // the run changes bench.Stored.
            Dictionary<string, List<List<double>>> before = NewBench().Stored;
            Assert.Equal(PrimaryOutcome.Pass, Module(bench).RunOperation(operation));

            List<double> frequencies = bench.Arrays["FrequencyIndex"][0];
            List<double> corrected = bench.Stored[port + "6DBSystemFlatness"][0];
            for (int i = 0; i < frequencies.Count; i++)
                Assert.Equal(before[port + "6DBSystemFlatness"][0][i] - 1000 * (error + perGHz * frequencies[i] / 1000), corrected[i], 0.5);
            // Every other table, including other ports' tables and the Atten tables, must be
            // stored unchanged.
            foreach (string name in before.Keys.Where(name => name != port + "6DBSystemFlatness"))
                Assert.Equal(before[name], bench.Stored[name]);
        }

        [Fact]
        public void AdjustmentSkipsFrequenciesOutsideTheRangeAndRepeats()
        {
            // With a range of 600 to 4000 MHz, index 0 (10 MHz) and indices 6 and 7 (5000 and 6000
            // MHz) lie outside. Index 2 repeats 1000 MHz, so only indices 1, 3, 4 and 5 drop, each
            // by 1000 × 0.5 = 500.
            Bench bench = NewBench("MinFrequency_MHz 600", "MaxFrequency_MHz 4000", "Error RFO 0.5 0",
                "FrequencyIndex 10 1000 1000 2000 3000 4000 5000 6000");
            List<double> before = bench.Stored["RFO6DBSystemFlatness"][0];
            Module(bench).RunOperation(100);
            Assert.Equal(before.Select((value, i) => i == 1 || i == 3 || i == 4 || i == 5 ? value - 500 : value),
                bench.Stored["RFO6DBSystemFlatness"][0]);
        }

        [Fact]
        public void ACorrectionChangeOver2DbFailsAndStoresNothingWhileLaterFrequenciesRun()
        {
            // At 0 MHz the error is 2.1 dB, over the 2 dB the test's name gives; the slope of -0.1
            // dB per GHz brings it under 2 dB from 1000 MHz on.
            Bench bench = NewBench("Error RFO 2.1 -0.1");
            Dictionary<string, List<List<double>>> before = NewBench().Stored;
            Assert.Equal(PrimaryOutcome.Fail, Module(bench).RunOperation(100));
            // The last frequency set is 6000 MHz, which shows the run went on after the failing
            // point, while Stored still matches a fresh bench.
            Assert.Equal(6000, bench.Frequency_MHz);
            Assert.Equal(before, bench.Stored);
        }

        [Fact]
        public void NoPowerAtTheHookupCheckThrows()
        {
            // Bench.MeasPower returns -100 dBm on any channel but the cable's. With the cable on
            // B, a sensor that is not on Channel2 reads no power.
            Bench bench = NewBench("SensorChannel B");
            Assert.Equal("No Power Out on RF Port!    ....FAIL.",
                Assert.Throws<Exception>(() => Module(bench).RunOperation(110)).Message);
        }

        class MidVProbe : EXTRFOFlatness
        {
            public MidVProbe(IContainer container) : base(container) { }
            public IEnumerable<double> Levels;

            public override PrimaryOutcome UserRun(object[] vars)
            {
                // Rounding to 9 places removes floating-point noise so the levels can be compared
                // exactly.
                Levels = new[] { 6, 4, 2, 0, -1, 3 }.Select(step => Math.Round(FindMidVPower(5, step), 9)).ToList();
                return Status;
            }
        }

        [Fact]
        public void FindMidVPowerTakesEachAttenStepsOwnFlatness()
        {
            // At index 5 the shipped AttenFlatness rows hold 0.12, 0.10, 0.15 and 0.20 dB for 0, 2, 4 and 6 dB.
            MidVProbe probe = new MidVProbe(Module(NewBench(
                "NomVernierPower 10 10 10 10 10 10 10 10", "RFO6DBSystemFlatness 100 100 100 100 100 100 100 100")).Measurements);
            probe.Run();
            // With a vernier power of 10 and a flat table of 100 (0.1 dB), step 6 gives 10 − 6 −
            // 0.20 − 0.1 = 3.7. The expected values for -1 and 3 carry no atten flatness term.
            Assert.Equal(new[] { 3.7, 5.75, 7.8, 9.78, 9.9, 6.9 }, probe.Levels);
        }

        [Theory]
        [InlineData(101, "RFO")]
        [InlineData(111, "RF1")]
        [InlineData(121, "RF2")]
        public void VerifyPassesWithinAThirdOfADbOnItsPortAndFailsOutside(int operation, string port)
        {
            string[] otherPorts = { "Error RFO 1 0", "Error RF1 1 0", "Error RF2 1 0" };
            // The other ports are set 1 dB off, so a verify that reads the wrong port fails. On
            // the port itself, 0.29 dB lies inside a third of a dB and -0.31 dB lies outside it.
            Assert.Equal(PrimaryOutcome.Pass, Module(NewBench(otherPorts.Append("Error " + port + " 0.29 0").ToArray())).RunOperation(operation));
            Assert.Equal(PrimaryOutcome.Fail, Module(NewBench(otherPorts.Append("Error " + port + " -0.31 0").ToArray())).RunOperation(operation));
            // An odd table's last entry stands alone and is checked at its own 5000 MHz, where 0.07 dB/GHz gives 0.35 dB.
            string[] oddTable = { "FrequencyIndex 10 500 1000 2000 3000 4000 5000", "Error " + port + " 0 0.07" };
            // At 4000 MHz the same slope gives 0.28 dB, inside the limit, so only the lone last
            // entry can fail the run.
            Assert.Equal(PrimaryOutcome.Fail, Module(NewBench(otherPorts.Concat(oddTable).ToArray())).RunOperation(operation));
        }

        /// <summary>Runs a body of the test's in place of an operation, with the base's cal array calls.</summary>
        class ArrayProbe : EXTMeasurementBase
        {
            public ArrayProbe(IContainer container) : base(container) { }
            /// <summary>
            /// Body runs as UserRun, between UserSetup and UserCleanup, and its outcome decides
            /// whether ApplyCalArrays and PersistCalArrays follow.
            /// </summary>
            public Func<ArrayProbe, PrimaryOutcome> Body;
            public override PrimaryOutcome UserRun(object[] vars) { return Body(this); }
            public List<double> ReadForWrite(string name) { return GetCalArrayForReadWrite(name); }
            public void WriteModified(bool pass, string name) { WriteModifiedArrayToDut(pass, name); }
            public int Size(string name) { return GetCalArraySize(name); }
            public List<double> Read(string name) { return GetCalArray(name); }
            public void Write(string name, List<double> values) { WriteCalArray(name, values); }
            public void Resize(string name, int size) { SetCalArraySize(name, size); }
        }

        [Theory]
        [InlineData(PrimaryOutcome.Pass, 1)]
        [InlineData(PrimaryOutcome.Fail, 12)]
        public void ArraysReadForWriteArePushedOnPassAndPutBackOtherwise(PrimaryOutcome outcome, double expected)
        {
            Bench bench = NewBench();
            ArrayProbe probe = new ArrayProbe(Module(bench).Measurements);
            probe.Body = p =>
            {
                // The list returned for read-write is changed in place, and then all eights are
                // written directly. On Pass, the expected 1 shows the read-write copy is applied
                // over the 5s. On Fail, the expected 12 is the shipped first entry.
                p.ReadForWrite("NomVernierPower")[0] = 1;
                p.Write("NomVernierPower", new List<double> { 5, 5, 5, 5, 5, 5, 5, 5 });
                return outcome;
            };
            probe.Run();
            Assert.Equal(expected, bench.Arrays["NomVernierPower"][0][0]);
        }

        [Fact]
        public void WriteModifiedArrayToDutWritesNothingOnAFailingStatusAndRefusesAnArrayNotOpenForWrite()
        {
            Bench bench = NewBench();
            ArrayProbe probe = new ArrayProbe(Module(bench).Measurements);
            probe.Body = p =>
            {
                p.ReadForWrite("NomVernierPower")[0] = 1;
                // With a false pass flag nothing reaches the bench, so the shipped 12 remains.
                p.WriteModified(false, "NomVernierPower");
                Assert.Equal(12, bench.Arrays["NomVernierPower"][0][0]);
                p.WriteModified(true, "NomVernierPower");
                Assert.Equal(1, bench.Arrays["NomVernierPower"][0][0]);
                // After the array has been written once it is no longer open for write, so this
                // call throws, and the exception leaves Run after cleanup.
                p.WriteModified(true, "NomVernierPower");
                return PrimaryOutcome.Pass;
            };
            Assert.StartsWith("Can't write 'NomVernierPower' array", Assert.Throws<Exception>(() => probe.Run()).Message);
        }

        [Fact]
        public void TheHostsCalArrayHooksReadWriteAndPersistButRefuseResizing()
        {
            Bench bench = NewBench();
            ArrayProbe probe = new ArrayProbe(Module(bench).Measurements);
            probe.Body = p =>
            {
                // The size counts every entry across all AttenFlatness rows, because
                // GetCalArraySize counts the flattened list.
                Assert.Equal(40, p.Size("AttenFlatness"));
                List<double> values = p.Read("RF1AttenSystemFlatness");
                // Flat index 9 lands at row 1, column 1 after WriteCalArray splits the list into
                // rows of the first row's width, which is 8 for this table.
                values[9] = 7;
                p.Write("RF1AttenSystemFlatness", values);
                Assert.Throws<NotSupportedException>(() => p.Resize("RF1AttenSystemFlatness", 4));
                return PrimaryOutcome.Pass;
            };
            // The Pass outcome makes Run persist the arrays, so the change reaches Stored.
            probe.Run();
            Assert.Equal(7, bench.Stored["RF1AttenSystemFlatness"][1][1]);
        }

        [Fact]
        public void DisposingTheModuleDisposesItsServiceAndLeavesTheHost()
        {
            HostContainer host = new HostContainer(NewBench());
            EXTAdjustmentModule module = new EXTAdjustmentModule();
            host.Add(module);
            bool disposed = false;
            Service(module).Disposed += (sender, e) => disposed = true;
            // Disposing the module disposes its measurement container and the SubModuleService
            // sited in it. Component.Dispose also removes the module from the host container.
            module.Dispose();
            Assert.True(disposed);
            Assert.Empty(host.Components);
        }
    }
}
