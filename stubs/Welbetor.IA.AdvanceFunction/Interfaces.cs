// Stand-in for the host tool's SDK: only the members the function provider uses.
using System;
using System.Collections.Generic;
using Welbetor.IA.AdvanceFunction.Functions;

namespace Welbetor.IA.AdvanceFunction.Interfaces.BL
{
    /// <summary>
    /// What the host calls on a function provider plug-in.
    /// </summary>
    public interface IAdvanceFunctionProvider
    {
        void Initialize(string functionsConfigPath, string protocol, string vendorId, string modelId, string revision);

        IEnumerable<Type> KnownTypes { get; }

        IAdvanceFunction GetAdvanceFunction(IAdvanceFunctionAdaptor functionComponent, string functionId);

        FunctionInfo GetAdvanceFunctionInfos(bool isOnline);
    }

    /// <summary>
    /// A function plug-in, initialized with the host's adaptor before use.
    /// </summary>
    public interface IAdvanceFunction
    {
        IAsyncResult BeginInitialize(IAdvanceFunctionAdaptor adaptor, AsyncCallback callback, object state);

        void EndInitialize(IAsyncResult result);
    }

    /// <summary>
    /// The host's side of a function plug-in.
    /// </summary>
    public interface IAdvanceFunctionAdaptor
    {
    }
}
