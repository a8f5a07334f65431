/*
 * Resolves instruments by name and requested type. The base service is asked first. On a miss, the
 * method either takes a matching component already in the container or wraps the named device's
 * direct IO in a driver chosen by type, then caches the new driver under the device name. A miss
 * with throwException set rethrows the caught device error, or else a generic no-match error.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Agilent.CalTest.Modules.EXTAdjustmentModule.WrapperServices
{
    [DesignerCategory("Code")]
    internal class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {
        public SubModuleService(IEquipmentService eqService)
            : base(eqService)
        {
        }

        public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            // The base lookup is called with throwException false; whether to throw is decided at
            // the end of this method.
            object result = base.GetSubmodule(requestor, moduleName, false);

            IDirectIO io;
            Exception moduleServiceException = null;

            if (result == null)
            {
                //first check to see if this submodule has been added to the container as a component
                if (type.IsAssignableFrom(typeof(ISlugAdjustment)))
                {
                    // Reached when the requested type is ISlugAdjustment or a type it derives
                    // from; a request for typeof(object) lands here too. The first ISlugAdjustment
                    // component found wins.
                    foreach (IComponent c in Container.Components)
                    {
                        if (c is ISlugAdjustment)
                        {
                            result = c;
                            break;
                        }
                    }

                    if (result == null)
                    {
                        // A failure to open the device is kept, so it is rethrown instead of the
                        // generic "could not find a match" error when throwException is set.
                        try
                        {

                            // Only when no component matched is the device opened as IDirectIO and
                            // wrapped in an EXTSourceAdjustmentDriver. A null device leaves result
                            // null.
                            io = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                            if (io != null)
                            {
                                result = new EXTSourceAdjustmentDriver(io);
                            }
                        }
                        catch (Exception ex)
                        {
                            moduleServiceException = ex;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // The device is opened before the type is checked. A requested type
                        // matching none of the three branches still opens it, but result stays
                        // null.
                        io = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                        // The checks run in the order sensor, meter, analyzer, so a type
                        // assignable from more than one of them takes the first match.
                        if (type.IsAssignableFrom(typeof(IPowerSensor)))
                        {
                            result = new PowerSensorWithEPM(io);
                            if (ConfigurationService != null)
                            {
                                // Upper-casing makes "b" equal to "B". A or 1 selects channel 1, B
                                // or 2 selects channel 2, and any other value selects channel 1.
                                // Without a ConfigurationService, no channel is set here.
                                string channel = ConfigurationService.GetFlag(moduleName + " Channel").ToUpper();
                                switch (channel)
                                {
                                    case "A":
                                    case "1":
                                        ((PowerSensorWithEPM)result).Channel = Etms.Drivers.Interfaces.PwrMtrChannel.Channel1;
                                        break;
                                    case "B":
                                    case "2":
                                        ((PowerSensorWithEPM)result).Channel = Etms.Drivers.Interfaces.PwrMtrChannel.Channel2;
                                        break;
                                    default:
                                        ((PowerSensorWithEPM)result).Channel = Etms.Drivers.Interfaces.PwrMtrChannel.Channel1;
                                        break;
                                }
                            }
                        }
                        else if (type.IsAssignableFrom(typeof(IPowerMeter)))
                        {
                            result = new PowerMeterDriver(io);
                        }
                        else if (type.IsAssignableFrom(typeof(ISpectrumAnalyzer)))
                        {
                            result = new XsaSpectrumAnalyzer(io);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is kept rather than thrown, so it surfaces only if
                        // throwException is set.
                        moduleServiceException = ex;
                    }
                }

                //But the submodules into the dictionary to retreive later
                if (result != null) mDriverDictionary.Add(moduleName, result);
            }

            // A miss with throwException false returns null without raising anything.
            if ((result == null) && throwException)
            {
                if (moduleServiceException == null)
                {
                    // For example, a miss for LF of type IPowerSensor with no caught error throws
                    // "SubModuleService could not find a match for LF of type IPowerSensor".
                    moduleServiceException = new Exception(
                            string.Format("SubModuleService could not find a match for {0} of type {1}",
                            moduleName,
                            type.Name));
                }

                throw moduleServiceException;
            }


            return result;
        }

    }
}
