/*
 * Runs the inherited flatness adjustment on RF path 1. On a passing run it saves that path's two
 * flatness calibration arrays to the device.
 */
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Utility;
using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Etms.MeasurementDrivers.Standalone;




namespace Agilent.CalTest.Modules.EXTAdjustmentModule.Measurements
{
    [CalTestAlgorithmAttribute(110, "EXT RFIO1 Flatness Adjustment")]
    internal class EXTRFIO1Flatness : EXTRFOFlatness
    {
        public EXTRFIO1Flatness(System.ComponentModel.IContainer container) : base(container)
        {
            // Both constructors set the port, so the base measurement targets RF1 whichever
            // constructor the framework calls.
            mPort = RFPATH.RF1;
        }
        public EXTRFIO1Flatness() : base()
        {
            mPort = RFPATH.RF1;
        }



        protected override void StoreCal()
        {
            // Nothing is written unless the outcome is Pass. Each array is written with
            // WriteCalArray before StoreCal is called on its field.
            if (Status == PrimaryOutcome.Pass)
            {
                mDut.WriteCalArray(mNames.RF1AttenSystemFlatnessArrayName, mRF1AttenFlatness);
                mDut.WriteCalArray(mNames.RF16DBSystemFlatnessArrayName, mRF16DBFlatness);

                mDut.StoreCal(mDut.CalArrayField(mNames.RF1AttenSystemFlatnessArrayName));
                mDut.StoreCal(mDut.CalArrayField(mNames.RF16DBSystemFlatnessArrayName));

            }
        }

    }
}
