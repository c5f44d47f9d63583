// Stand-in for the host tool's SDK: only the members the function provider uses.
using System.Collections.Generic;

namespace Welbetor.IA.AdvanceFunction.Functions
{
    /// <summary>
    /// The functions a provider offers for one device.
    /// </summary>
    public class FunctionInfo
    {
        public List<FunctionItem> FunctionItems { get; set; }
    }

    public abstract class FunctionItem
    {
        public int FunctionId { get; set; }
        public string Label { get; set; }
        public string Descriptor { get; set; }
        public bool Enabled { get; set; }
        public bool Hidden { get; set; }
    }

    public class CommandFunction : FunctionItem
    {
    }

    public class UiFunction : FunctionItem
    {
    }
}
