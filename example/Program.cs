using System;
using System.IO;
using Welbetor.IA.AdvanceFunction.Functions;
using Welbetor.IA.AdvanceFunction.Interfaces.BL;
using Welbetor.IA.FunctionProvider;

namespace FunctionProviderExample
{
    /// <summary>
    /// Plays the host: lists a device's functions and loads one of them.
    /// Arguments: functionsFile protocol vendorId modelId revision online|offline [functionId]
    /// </summary>
    internal class Program
    {
        private class HostAdaptor : IAdvanceFunctionAdaptor
        {
        }

        private static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("Usage: functionsFile protocol vendorId modelId revision online|offline [functionId]");
                return 2;
            }

            // Runs in its output folder, as the host runs in its own folder beside its plug-ins.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            IAdvanceFunctionProvider provider = new FunctionProvider();
            try
            {
                provider.Initialize(args[0], args[1], args[2], args[3], args[4]);
            }
            catch (Exception e) when (e is FileNotFoundException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            foreach (var item in provider.GetAdvanceFunctionInfos(args[5] == "online").FunctionItems)
            {
                Console.WriteLine("{0} {1} {2} ({3}) enabled={4} hidden={5}",
                    item is CommandFunction ? "command" : "UI", item.FunctionId, item.Label, item.Descriptor, item.Enabled, item.Hidden);
            }

            if (args.Length > 6)
            {
                var function = provider.GetAdvanceFunction(new HostAdaptor(), args[6]);
                Console.WriteLine(function == null ? "No function " + args[6] : "Loaded " + function.GetType().FullName);
            }

            return 0;
        }
    }
}
