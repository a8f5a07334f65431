// Working replacement for the manufacturing utilities the module uses: console logging, rounding,
// and the names of the instrument's cal arrays.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static class LoggingUtils
    {
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Console.WriteLine(text);
        }

        public static void logErrorMessage(string source, string message)
        {
            Console.WriteLine("{0}: {1}", source, message);
        }
    }

    public static class MiscUtils
    {
        /// <summary>Rounds to the nearest multiple of 10^digits: (253.4, 0) is 253, (0.12345, -3) is 0.123.</summary>
        public static double pround(double value, int digits)
        {
            if (digits < 0) return Math.Round(value, -digits);
            double unit = Math.Pow(10, digits);
            return Math.Round(value / unit) * unit;
        }
    }
}

namespace Agilent.Apa.MfgTools.SlugUtils
{
    /// <summary>The cal array names of an instrument; each is its member's name less "ArrayName".</summary>
    public class SlugNames
    {
        public string FrequencyIndexArrayName = "FrequencyIndex";
        public string NomVernierPowerArrayName = "NomVernierPower";
        public string AttenFlatnessArrayName = "AttenFlatness";
        public string RFO6DBSystemFlatnessArrayName = "RFO6DBSystemFlatness";
        public string RFOAttenSystemFlatnessArrayName = "RFOAttenSystemFlatness";
        public string RF16DBSystemFlatnessArrayName = "RF16DBSystemFlatness";
        public string RF1AttenSystemFlatnessArrayName = "RF1AttenSystemFlatness";
        public string RF26DBSystemFlatnessArrayName = "RF26DBSystemFlatness";
        public string RF2AttenSystemFlatnessArrayName = "RF2AttenSystemFlatness";
    }

    public static class SlugUtilities
    {
        public static SlugNames GetNames(ISlugAdjustment dut)
        {
            return new SlugNames();
        }
    }
}
