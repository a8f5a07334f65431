/*
 * Declares the EXT system adjustment module. Every operation is reported under one group name, and
 * the allowed values of two channel flags are published. A wrapper sub-module service is created
 * lazily to resolve instruments and is released when the module is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;




namespace Agilent.CalTest.Modules.EXTAdjustmentModule
{
    [DesignerCategory("Code")]
    public class EXTAdjustmentModule : TmrCalTestModule
    {
        public EXTAdjustmentModule() : base() { }

        /// <summary>
        /// The operationID is never examined, so every operation ID lands in the same group.
        /// </summary>
        public override string GetOperationGroupName(Int32 operationID)
        {
            return "EXT System Adjustments";
        }

        private Dictionary<string, List<string>> mExpectedFlagsAndValues;

        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                // Built on first access; later calls return the same dictionary instance.
                if (mExpectedFlagsAndValues == null)
                {
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
                    // The wrapper service reads a flag named after the device plus " Channel", so
                    // a device named LF reads "LF Channel". A selects power meter channel 1 and B
                    // selects channel 2.
                    mExpectedFlagsAndValues.Add("LF Channel", new List<string>(new string[] { "A", "B" }));
                    mExpectedFlagsAndValues.Add("LF_Verify Channel", new List<string>(new string[] { "A", "B" }));
                }
                return mExpectedFlagsAndValues;
            }
        }

        private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;
        protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
        {
            get
            {
                // Created once, on first use, from this module's equipment service. The
                // WrapperServices type built here is the one that constructs the EXT drivers.
                if (mSubModuleService == null)
                {
                    mSubModuleService = new WrapperServices.SubModuleService(
                    (IEquipmentService)this.GetService(typeof(IEquipmentService)));
                }
                return mSubModuleService;
            }
        }

        public override void Dispose()
        {
            // The sub-module service is disposed after the base module, and only if it was ever
            // created.
            base.Dispose();

            if (mSubModuleService != null) mSubModuleService.Dispose();
        }    
    }
}
