using System.Collections.Generic;
using DrariLia.Copilot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrariLia.Tests
{
    public class MacroSandboxTests
    {
        [Fact]
        public void RunMacroCompilesRunsAndReturnsTheMacrosValue()
        {
            var code = @"using System.Linq;
using SolidWorks.Interop.sldworks;
public class Macro
{
    public static object Run(ISldWorks swApp)
    {
        return new { connected = swApp != null, sum = Enumerable.Range(1, 4).Sum() };
    }
}";
            var answer = new MacroSandbox(null).CompileAndRun(code, "sum");

            Assert.True((bool)answer["ok"], string.Join("; ", (List<Dictionary<string, object>>)answer["errors"]));
            var result = (JObject)answer["result"];
            Assert.Equal(10, (int)result["sum"]);
            Assert.False((bool)result["connected"]);
        }

        [Fact]
        public void DryRunReportsTheCompileErrorWithItsLine()
        {
            var code = "public class Macro\n{\n    public static object Run(SolidWorks.Interop.sldworks.ISldWorks swApp) { return missing; }\n}";

            var answer = new MacroSandbox(null).DryRun(code, "broken");

            Assert.False((bool)answer["ok"]);
            var error = ((List<Dictionary<string, object>>)answer["errors"])[0];
            Assert.Equal(3, error["line"]);
            Assert.Contains("missing", (string)error["message"]);
            Assert.Contains("public static object Run", (string)answer["message"]);
        }

        [Fact]
        public void MacroWithoutAnEntryPointIsNotRunAndTheConventionIsStated()
        {
            var answer = new MacroSandbox(null).CompileAndRun("public class Macro { public static object Go() { return 1; } }", "no entry");

            Assert.False((bool)answer["ok"]);
            Assert.Empty((List<Dictionary<string, object>>)answer["errors"]);
            Assert.False(answer.ContainsKey("result"));
            Assert.Contains("No entry point", (string)answer["message"]);
        }
    }
}
