// Stand-in for the bench: the instrument under adjustment cabled to a power meter, loaded from a
// text file (bench.txt is the default), and the equipment service that hands it out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Utility;

namespace Agilent.Etms.MeasurementDrivers.Standalone
{
    public class Bench : IDirectIO, IEquipmentService
    {
        public static readonly string DefaultFile = Path.Combine(AppContext.BaseDirectory, "bench.txt");

        public double MinFrequency_MHz;
        public double MaxFrequency_MHz;
        public double Frequency_MHz;
        public double Amplitude_dBm;
        public bool RFState;
        public RFPATH RfioPath;
        /// <summary>The meter channel the cable is on.</summary>
        public PwrMtrChannel SensorChannel;
        /// <summary>The instrument's cal arrays, row by row, and the copies stored in its EEPROM.</summary>
        public Dictionary<string, List<List<double>>> Arrays = new Dictionary<string, List<List<double>>>();
        public Dictionary<string, List<List<double>>> Stored;
        /// <summary>The arrays written since they were last stored.</summary>
        public HashSet<string> Unstored = new HashSet<string>();
        /// <summary>Per path: dB at 0 MHz and dB per GHz the output stands above its set level.</summary>
        private readonly Dictionary<RFPATH, double[]> mErrors = new Dictionary<RFPATH, double[]>();

        public Bench(string file)
        {
            foreach (string[] words in SettingsFile.Read(file))
            {
                switch (words[0])
                {
                    case "MinFrequency_MHz": MinFrequency_MHz = Number(words[1]); break;
                    case "MaxFrequency_MHz": MaxFrequency_MHz = Number(words[1]); break;
                    case "SensorChannel":
                        SensorChannel = words[1] == "B" ? PwrMtrChannel.Channel2 : PwrMtrChannel.Channel1;
                        break;
                    case "Error":
                        mErrors[Enum.Parse<RFPATH>(words[1])] = new[] { Number(words[2]), Number(words[3]) };
                        break;
                    default:
                        if (!Arrays.ContainsKey(words[0])) Arrays[words[0]] = new List<List<double>>();
                        Arrays[words[0]].Add(words.Skip(1).Select(Number).ToList());
                        break;
                }
            }
            Stored = Arrays.ToDictionary(array => array.Key, array => Copy(array.Value));
        }

        /// <summary>
        /// The output's level at the instrument's frequency while it is on and the channel is the
        /// cable's; otherwise -100 dBm.
        /// </summary>
        public double MeasPower(PwrMtrChannel channel)
        {
            if (!RFState || channel != SensorChannel) return -100;
            double[] error = mErrors[RfioPath];
            return Amplitude_dBm + error[0] + error[1] * Frequency_MHz / 1000;
        }

        public object GetDevice(string name, Type type)
        {
            if (name == "DUT" || name == "LF" || name == "LF_Verify") return this;
            throw new Exception(string.Format("The bench has no device named {0}", name));
        }

        public static List<List<double>> Copy(List<List<double>> rows)
        {
            return rows.Select(row => row.ToList()).ToList();
        }

        private static double Number(string word)
        {
            return double.Parse(word, CultureInfo.InvariantCulture);
        }
    }
}
