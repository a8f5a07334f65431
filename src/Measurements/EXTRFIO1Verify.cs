/*
 * Reuses the inherited power accuracy verification for RF path 1, with a fixed verify level.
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
    [CalTestAlgorithmAttribute(111, "EXT RFIO1 Power Accuracy Verify")]
    internal class EXTRFIO1Verify : EXTRFOPowerVerify
    {
        public EXTRFIO1Verify(System.ComponentModel.IContainer container)
            : base(container)
        {
            // Both constructors assign the same port and the level -11, so either creation path
            // gives identical settings.
            mPort = RFPATH.RF1;
            mVerifyLevel = -11;
        }
        public EXTRFIO1Verify()
            : base()
        {
            mPort = RFPATH.RF1;
            mVerifyLevel = -11;
        }
    }
}
