/*
 * Runs the inherited flatness adjustment on RF path 2. On a passing run it saves that path's two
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
    [CalTestAlgorithmAttribute(120, "EXT RFIO2 Flatness Adjustment")]
    internal class EXTRFIO2Flatness : EXTRFOFlatness
    {
        public EXTRFIO2Flatness(System.ComponentModel.IContainer container) : base(container)
        {
            // Both constructors set the port, so the base measurement targets RF2 whichever
            // constructor the framework calls.
            mPort = RFPATH.RF2;
        }
        public EXTRFIO2Flatness() : base()
        {
            mPort = RFPATH.RF2;
        }



        protected override void StoreCal()
        {
            // Nothing is written unless the outcome is Pass. Each array is written with
            // WriteCalArray before StoreCal is called on its field.
            if (Status == PrimaryOutcome.Pass)
            {
                mDut.WriteCalArray(mNames.RF2AttenSystemFlatnessArrayName, mRF2AttenFlatness);
                mDut.WriteCalArray(mNames.RF26DBSystemFlatnessArrayName, mRF26DBFlatness);

                mDut.StoreCal(mDut.CalArrayField(mNames.RF2AttenSystemFlatnessArrayName));
                mDut.StoreCal(mDut.CalArrayField(mNames.RF26DBSystemFlatnessArrayName));

            }
        }

    }
}
