// The host's part: with no argument, lists the module's operations and flags; with
// <operation> [bench file] ["Name=Value" ...], runs that operation on the bench with the flags.
// Exits 0 on Pass, 1 on Fail, 2 on an error.
using System;
using System.Linq;
using System.Reflection;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.EXTAdjustmentModule;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMFramework.ComponentModel;

EXTAdjustmentModule module = new EXTAdjustmentModule();
if (args.Length == 0)
{
    foreach (Type type in module.MeasurementTypes)
    {
        CalTestAlgorithmAttribute operation = type.GetCustomAttribute<CalTestAlgorithmAttribute>();
        Console.WriteLine("{0}\t{1}\t{2}", operation.OperationNumber, operation.Name,
            module.GetOperationGroupName(operation.OperationNumber));
    }
    foreach (var flag in module.ExpectedFlagsAndValues)
        Console.WriteLine("flag \"{0}\": {1}", flag.Key, string.Join(", ", flag.Value));
    return 0;
}
try
{
    bool benchGiven = args.Length > 1 && !args[1].Contains('=');
    Bench bench = new Bench(benchGiven ? args[1] : Bench.DefaultFile);
    new HostContainer(bench, args.Skip(benchGiven ? 2 : 1).ToArray()).Add(module);
    PrimaryOutcome outcome = module.RunOperation(int.Parse(args[0]));
    Console.WriteLine("Outcome: {0}", outcome);
    return outcome == PrimaryOutcome.Pass ? 0 : 1;
}
catch (Exception ex)
{
    Console.WriteLine("Error: {0}", ex.Message);
    return 2;
}
finally
{
    module.Dispose();
}
