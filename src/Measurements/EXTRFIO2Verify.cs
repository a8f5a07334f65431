/*
 * Reuses the inherited power accuracy verification for RF path 2, with a fixed verify level.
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
    [CalTestAlgorithmAttribute(121, "EXT RFIO2 Power Accuracy Verify")]
    internal class EXTRFIO2Verify : EXTRFOPowerVerify
    {
        public EXTRFIO2Verify(System.ComponentModel.IContainer container)
            : base(container)
        {
            // Both constructors assign the same port and the level -11, so either creation path
            // gives identical settings.
            mPort = RFPATH.RF2;
            mVerifyLevel = -11;
        }
        public EXTRFIO2Verify()
            : base()
        {
            mPort = RFPATH.RF2;
            mVerifyLevel = -11;
        }
    }
}
