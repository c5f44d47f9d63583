/*
 * Implements the advanced-function provider on top of the configuration reader. Initialize loads
 * the file and keeps only the functions that apply to one device; GetAdvanceFunctionInfos turns
 * them into command or UI function items, and GetAdvanceFunction loads and starts a function's
 * implementation by id. Initialize must succeed before the other two are used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Welbetor.IA.AdvanceFunction.Functions;
using Welbetor.IA.AdvanceFunction.Interfaces.BL;
using Welbetor.IA.FunctionProvider.Config;

namespace Welbetor.IA.FunctionProvider
{
    public class FunctionProvider : IAdvanceFunctionProvider
    {
        /// <summary>
        /// Set by Initialize to the functions matching the device, and never empty once
        /// isInitialized is true.
        /// </summary>
        private List<FunctionConfigInfo> functionsConfigInfo;
        private bool isInitialized;

        public FunctionProvider()
        {
            isInitialized = false;
        }

        /// <summary>
        /// Initializes local member variables.
        /// </summary>
        /// <param name="functionsConfigPath">Function config file path.</param>
        /// <param name="protocol">Current protocol</param>
        /// <param name="vendorId">VendorId</param>
        /// <param name="modelId">ModelId</param>
        /// <param name="revision">Revision</param>
        public void Initialize(string functionsConfigPath, string protocol, string vendorId, string modelId, string revision)
        {
            var functionsConfig = new FunctionsConfiguration();
            // A missing or malformed file throws here, before the try below, so it surfaces as
            // FileNotFoundException or FormatException rather than as the generic wrapper.
            functionsConfig.Initialize(functionsConfigPath);
            try
            {
                functionsConfigInfo = functionsConfig.GetFunctionInformations(protocol, vendorId, modelId, revision);
            }
            catch (Exception e)
            {
                throw new FormatException("Error reading configuration.", e);
            }

            // A device with no matching function is an error, so a successful Initialize always
            // leaves at least one function.
            if (functionsConfigInfo == null || functionsConfigInfo.Count < 1)
                throw new FormatException(string.Format("No configuration found for {0}.", vendorId));

            isInitialized = true;
        }

        public IEnumerable<Type> KnownTypes
        {
            get { return null; }
        }

        /// <summary>
        /// Intialize and returns the instance of the dll.
        /// </summary>
        public IAdvanceFunction GetAdvanceFunction(IAdvanceFunctionAdaptor functionComponent, string functionId)
        {
            // Returns null for an id that is not among the device's functions. Each call loads the
            // assembly file from AssemblyPath and creates a new instance; if ClassName is not
            // found, GetType yields null and CreateInstance throws. The begin/end pair runs
            // initialization synchronously before the function is returned.
            IAdvanceFunction func = null;
            var config = functionsConfigInfo.Find(f => f.FunctionId == functionId);
            if (config != null)
            {
                func = (IAdvanceFunction)Activator.CreateInstance(Assembly.LoadFrom(config.AssemblyPath).GetType(config.ClassName));
                if (func != null)
                {
                    var result = func.BeginInitialize(functionComponent, null, null);
                    func.EndInitialize(result);
                }
            }

            return func;
        }

        /// <summary>
        /// Returns list of CommandFunction and UiFunction
        /// </summary>
        public FunctionInfo GetAdvanceFunctionInfos(bool isOnline)
        {
            if(!isInitialized)
                throw new InvalidOperationException("Object not initialized.");

            FunctionInfo model = null;
            if (functionsConfigInfo != null && functionsConfigInfo.Count > 0)
            {
                model = new FunctionInfo();
                List<FunctionItem> funcItems = new List<FunctionItem>();

                foreach (var functionConfig in functionsConfigInfo)
                {
                    // FunctionId must parse as an int, otherwise int.Parse throws FormatException.
                    // Enabled is true only when the function's online flag equals the requested
                    // mode: an offline function is enabled when isOnline is false and disabled
                    // when it is true.
                    if (functionConfig.IsCommandFunction)
                    {
                        funcItems.Add(new CommandFunction
                        {
                            FunctionId = int.Parse(functionConfig.FunctionId),
                            Label = functionConfig.Label,
                            Descriptor = functionConfig.Description,
                            Enabled = functionConfig.IsOnline == isOnline,
                            Hidden = functionConfig.IsHidden
                        });
                    }
                    else
                    {
                        funcItems.Add(new UiFunction
                        {
                            FunctionId = int.Parse(functionConfig.FunctionId),
                            Label = functionConfig.Label,
                            Descriptor = functionConfig.Description,
                            Enabled = functionConfig.IsOnline == isOnline,
                            Hidden = functionConfig.IsHidden
                        });
                    }
                    model.FunctionItems = funcItems;
                }
            }
            return model;
        }
    }
}
