// Stand-in for the driver library: the interfaces the module asks for and plain drivers that read
// and write the bench (Bench.cs) in place of the instruments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>A connection to an instrument; here, the bench.</summary>
    public interface IDirectIO
    {
    }

    public interface IEquipmentService
    {
        object GetDevice(string name, Type type);
    }

    public enum PwrMtrChannel { Channel1, Channel2 }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public enum RFPATH { RFO, RF1, RF2 }

    public interface IPowerSensor
    {
        string TriggerMode { set; }
        int Resolution { set; }
        int ReadingsPerSecond { set; }
        int NumAverages { set; }
        double Frequency_MHz { set; }
        void Reset();
        void SetAveragingToAuto();
        double MeasPower();
    }

    public interface IPowerMeter
    {
    }

    public interface ISpectrumAnalyzer
    {
    }

    public interface ISlugAdjustment
    {
        void RefreshCals();
        void StoreCalToEeprom();
    }

    public interface ISourceAdjustment
    {
        int GetCalArraySize(string name);
    }

    public interface IEXTSourceAdjustment : ISourceAdjustment, ISlugAdjustment
    {
        double MinFrequency_MHz { get; }
        double MaxFrequency_MHz { get; }
        double Frequency_MHz { set; }
        double Amplitude_dBm { set; }
        bool RFState { set; }
        void Reset();
        void SelectRfioPath(RFPATH path);
        List<double> GetCalArray(string name);
        List<List<double>> GetTwoDimCalArray(string name);
        void WriteCalArray(string name, List<double> values);
        void WriteCalArray(string name, List<List<double>> values);
        string CalArrayField(string name);
        void StoreCal(string field);
    }
}

namespace Agilent.Etms.MeasurementDrivers
{
    /// <summary>A power sensor on one channel of the bench's meter.</summary>
    public class PowerSensorWithEPM : IPowerSensor
    {
        private readonly Bench mBench;

        public PowerSensorWithEPM(IDirectIO io)
        {
            mBench = (Bench)io;
        }

        public PwrMtrChannel Channel { get; set; }
        public string TriggerMode { get; set; }
        public int Resolution { get; set; }
        public int ReadingsPerSecond { get; set; }
        public int NumAverages { get; set; }
        public double Frequency_MHz { get; set; }

        // The bench's meter keeps no settings of its own to reset or average.
        public void Reset() { }
        public void SetAveragingToAuto() { }

        public double MeasPower()
        {
            return mBench.MeasPower(Channel);
        }
    }

    public class PowerMeterDriver : IPowerMeter
    {
        public PowerMeterDriver(IDirectIO io) { }
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        public XsaSpectrumAnalyzer(IDirectIO io) { }
    }

    /// <summary>
    /// The instrument under adjustment. A read returns a copy, so nothing reaches the bench before a
    /// write; writes and stores are traced with their values.
    /// </summary>
    public class EXTSourceAdjustmentDriver : IEXTSourceAdjustment
    {
        private readonly Bench mBench;

        public EXTSourceAdjustmentDriver(IDirectIO io)
        {
            mBench = (Bench)io;
        }

        public double MinFrequency_MHz { get { return mBench.MinFrequency_MHz; } }
        public double MaxFrequency_MHz { get { return mBench.MaxFrequency_MHz; } }
        public double Frequency_MHz { set { mBench.Frequency_MHz = value; } }
        public double Amplitude_dBm { set { mBench.Amplitude_dBm = value; } }
        public bool RFState { set { mBench.RFState = value; } }

        public void Reset()
        {
            mBench.RFState = false;
        }

        public void SelectRfioPath(RFPATH path)
        {
            mBench.RfioPath = path;
        }

        public List<double> GetCalArray(string name)
        {
            return mBench.Arrays[name].SelectMany(row => row).ToList();
        }

        public List<List<double>> GetTwoDimCalArray(string name)
        {
            return Bench.Copy(mBench.Arrays[name]);
        }

        public int GetCalArraySize(string name)
        {
            return GetCalArray(name).Count;
        }

        /// <summary>Values in row order, split into rows of the array's width.</summary>
        public void WriteCalArray(string name, List<double> values)
        {
            WriteCalArray(name, values.Chunk(mBench.Arrays[name][0].Count).Select(row => row.ToList()).ToList());
        }

        public void WriteCalArray(string name, List<List<double>> values)
        {
            mBench.Arrays[name] = Bench.Copy(values);
            mBench.Unstored.Add(name);
            Trace("wrote", name, values);
        }

        public string CalArrayField(string name)
        {
            return name;
        }

        public void StoreCal(string field)
        {
            mBench.Stored[field] = Bench.Copy(mBench.Arrays[field]);
            mBench.Unstored.Remove(field);
            Trace("stored", field, mBench.Stored[field]);
        }

        public void RefreshCals()
        {
            Console.WriteLine("DUT: corrections refreshed");
        }

        /// <summary>Stores every array written since it was last stored.</summary>
        public void StoreCalToEeprom()
        {
            foreach (string name in mBench.Unstored.ToList()) StoreCal(name);
        }

        private static void Trace(string what, string name, List<List<double>> values)
        {
            Console.WriteLine("DUT: {0} {1}: {2}", what, name, string.Join(" | ", values.Select(row => string.Join(" ", row))));
        }
    }
}

namespace Agilent.Etms.Utility
{
    public static class SettingsFile
    {
        /// <summary>The words of each line of a text file, less what follows '#'; blank lines are left out.</summary>
        public static IEnumerable<string[]> Read(string path)
        {
            return File.ReadLines(path)
                .Select(line => line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 0);
        }
    }
}
