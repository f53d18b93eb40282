using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Compiles and runs generated C# against SolidWorks: the approval-gated
    /// fallback behind run_macro.
    /// </summary>
    public class MacroSandbox
    {
        private readonly ISldWorks _swApp;

        public MacroSandbox(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        public Dictionary<string, object> DryRun(string code, string description)
        {
            throw new NotImplementedException("[automation] MacroSandbox.DryRun");
        }

        public Dictionary<string, object> CompileAndRun(string code, string description)
        {
            throw new NotImplementedException("[automation] MacroSandbox.CompileAndRun");
        }
    }
}
