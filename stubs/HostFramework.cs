// Stand-in for the host test framework that loads the module: the module and measurement base
// classes with the host's lifecycle, the submodule service base, the host's container and its
// attributes and enums. Only what the module calls, plus what the host's part needs to run an
// operation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public abstract class TmrCalTestModule : Component, IDisposable
    {
        private readonly MeasurementContainer mMeasurements;

        protected TmrCalTestModule()
        {
            mMeasurements = new MeasurementContainer(this);
        }

        public abstract string GetOperationGroupName(int operationID);

        public abstract Dictionary<string, List<string>> ExpectedFlagsAndValues { get; }

        protected abstract SubModuleService SubModuleService { get; }

        /// <summary>The container the module's measurements are sited in.</summary>
        public IContainer Measurements
        {
            get { return mMeasurements; }
        }

        /// <summary>The measurement classes of the module's assembly, by operation number.</summary>
        public IEnumerable<Type> MeasurementTypes
        {
            get
            {
                return GetType().Assembly.GetTypes()
                    .Where(t => t.IsDefined(typeof(CalTestAlgorithmAttribute), true))
                    .OrderBy(t => t.GetCustomAttribute<CalTestAlgorithmAttribute>().OperationNumber);
            }
        }

        /// <summary>Creates the measurement of an operation in the module's container and runs it.</summary>
        public PrimaryOutcome RunOperation(int operationNumber, params object[] vars)
        {
            Type type = MeasurementTypes.FirstOrDefault(
                t => t.GetCustomAttribute<CalTestAlgorithmAttribute>().OperationNumber == operationNumber);
            if (type == null)
                throw new ArgumentException(string.Format("The module has no operation {0}", operationNumber));
            return ((TmrMeasurementModule)Activator.CreateInstance(type, mMeasurements)).Run(vars);
        }

        public new virtual void Dispose()
        {
            mMeasurements.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Answers SubModuleService with the module's own, sited here on first use; every other
        /// service comes from the module's own site, the host.
        /// </summary>
        private class MeasurementContainer : Container
        {
            private readonly TmrCalTestModule mModule;

            public MeasurementContainer(TmrCalTestModule module)
            {
                mModule = module;
            }

            protected override object GetService(Type service)
            {
                if (service == typeof(SubModuleService))
                {
                    SubModuleService subModuleService = mModule.SubModuleService;
                    if (subModuleService.Site == null) Add(subModuleService);
                    return subModuleService;
                }
                return base.GetService(service) ?? mModule.Site?.GetService(service);
            }
        }
    }

    public abstract class TmrMeasurementModule : Component
    {
        protected TmrMeasurementModule()
        {
        }

        protected TmrMeasurementModule(IContainer container)
        {
            container.Add(this);
        }

        public PrimaryOutcome Status { get; set; }

        protected SubModuleService SubmoduleService
        {
            get { return (SubModuleService)GetService(typeof(SubModuleService)); }
        }

        /// <summary>
        /// The host's lifecycle: assemble, setup, run, then cleanup even when run throws; on Pass
        /// the cal arrays are applied and persisted.
        /// </summary>
        public PrimaryOutcome Run(params object[] vars)
        {
            UserAssemble();
            UserSetup();
            try
            {
                Status = UserRun(vars);
            }
            finally
            {
                UserCleanup();
            }
            if (Status == PrimaryOutcome.Pass)
            {
                ApplyCalArrays();
                PersistCalArrays();
            }
            return Status;
        }

        protected virtual void UserAssemble() { }
        protected virtual void UserSetup() { }
        public abstract PrimaryOutcome UserRun(object[] vars);
        protected virtual void UserCleanup() { }

        /// <summary>Logs a result row; a value outside its limits fails the measurement.</summary>
        protected void UpdateFrequencyIndexedResult(string name, double frequency, double value, string units,
            double upperLimit, double lowerLimit)
        {
            bool fail = value > upperLimit || value < lowerLimit;
            Console.WriteLine("{0}\t{1}\t{2} {3}\t{4}\t{5}{6}", frequency, name, value, units, lowerLimit, upperLimit,
                fail ? "\tFAIL" : "");
            if (fail) Status = PrimaryOutcome.Fail;
        }

        protected abstract void ApplyCalArrays();
        protected abstract void PersistCalArrays();
        protected abstract int GetCalArraySize(string arrayname);
        protected abstract void SetCalArraySize(string calArrayName, int size);
        protected abstract List<double> GetCalArray(string calArrayName);
        protected abstract void WriteCalArray(string calArrayName, List<double> array);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int operationNumber, string name)
        {
            OperationNumber = operationNumber;
            Name = name;
        }

        public CalTestAlgorithmAttribute(int operationNumber, string name, OperationTypeEnum operationType,
            OperationRecoverTypeEnum recoverType)
            : this(operationNumber, name)
        {
        }

        public int OperationNumber { get; }
        public string Name { get; }
    }
}

namespace Agilent.CalTest.Common.BaseTypes
{
    // The module only passes their defaults.
    public enum OperationTypeEnum { }
    public enum OperationRecoverTypeEnum { }
}

namespace Agilent.CalTest.Common.Services
{
    /// <summary>Hands out the drivers a measurement asks for by name; the base looks in its cache.</summary>
    public class SubModuleService : Component
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();

        public SubModuleService(IEquipmentService equipmentService)
        {
            mEquipmentService = equipmentService;
        }

        protected IConfigurationService ConfigurationService
        {
            get { return (IConfigurationService)GetService(typeof(IConfigurationService)); }
        }

        public object GetSubmodule(object requestor, string name, bool throwException)
        {
            object driver;
            if (mDriverDictionary.TryGetValue(name, out driver) || !throwException) return driver;
            throw new Exception(string.Format("SubModuleService has no submodule named {0}", name));
        }

        public object GetSubmodule(object requestor, string name, Type type)
        {
            return GetSubmodule(requestor, name, type, true);
        }

        public virtual object GetSubmodule(object requestor, string name, Type type, bool throwException)
        {
            return GetSubmodule(requestor, name, throwException);
        }
    }
}

namespace Agilent.CalTest.Common
{
    public interface IConfigurationService
    {
        string GetFlag(string name);
    }

    /// <summary>
    /// The host's container: sites a module and offers it the equipment service and the flags,
    /// each given as "Name=Value". An unset flag reads as an empty string.
    /// </summary>
    public class HostContainer : Container, IConfigurationService
    {
        private readonly IEquipmentService mEquipmentService;
        private readonly Dictionary<string, string> mFlags = new Dictionary<string, string>();

        public HostContainer(IEquipmentService equipmentService, params string[] flags)
        {
            mEquipmentService = equipmentService;
            foreach (string flag in flags)
            {
                int split = flag.IndexOf('=');
                mFlags[flag.Substring(0, split)] = flag.Substring(split + 1);
            }
        }

        public string GetFlag(string name)
        {
            string value;
            return mFlags.TryGetValue(name, out value) ? value : "";
        }

        protected override object GetService(Type service)
        {
            if (service == typeof(IEquipmentService)) return mEquipmentService;
            if (service == typeof(IConfigurationService)) return this;
            return base.GetService(service);
        }
    }
}

namespace Agilent.TMFramework.ComponentModel
{
    // Neither may be 2: the module also switches on (PrimaryOutcome)2.
    public enum PrimaryOutcome { Pass = 0, Fail = 1 }

    public enum ResourceKind { Submodule }

    /// <summary>Marks a driver the member is resolved to; a declaration only.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
        }
    }
}

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum LogVerbosityEnum { Monologue, ErrorDefault }
}
