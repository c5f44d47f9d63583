// Stand-in for a device's function plug-in: it only keeps the host's adaptor. The device behind a
// real plug-in is not rebuilt.
using System;
using System.Threading.Tasks;
using Welbetor.IA.AdvanceFunction.Interfaces.BL;

namespace SampleFunction
{
    public class DeviceFunction : IAdvanceFunction
    {
        /// <summary>
        /// The adaptor the host initialized this function with.
        /// </summary>
        public IAdvanceFunctionAdaptor Adaptor { get; private set; }

        /// <summary>
        /// Completes on another thread, where a real plug-in talks to its device.
        /// </summary>
        public IAsyncResult BeginInitialize(IAdvanceFunctionAdaptor adaptor, AsyncCallback callback, object state)
        {
            return Task.Factory.StartNew(s => { Adaptor = adaptor; }, state);
        }

        public void EndInitialize(IAsyncResult result)
        {
            ((Task)result).Wait();
        }
    }
}
