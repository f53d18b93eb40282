/*
 * Compiles C# source sent by a caller in memory with the CodeDOM C# provider, and for
 * CompileAndRun calls its static Run(ISldWorks) entry point with the host's SolidWorks
 * application. DryRun stops after compiling and reports errors and warnings. CompileAndRun reports
 * the same, then looks up the entry point, runs it and returns the result converted to JSON.
 * Compile errors, a missing entry point and an exception thrown inside the macro all come back in
 * the answer dictionary with ok false.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Compiles and runs generated C# against SolidWorks: the approval-gated
    /// fallback behind run_macro.
    /// </summary>
    public class MacroSandbox
    {
        /// <summary>
        /// Sent back in the message whenever compiling or the entry-point search fails, so the
        /// caller learns the signature that is required.
        /// </summary>
        private const string EntryPointConvention =
            "A macro declares, in a public class, the method " +
            "'public static object Run(SolidWorks.Interop.sldworks.ISldWorks swApp)'; " +
            "what it returns is sent back as the result. Line numbers count from the first line of the code as sent.";

        private readonly ISldWorks _swApp;

        public MacroSandbox(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        public Dictionary<string, object> DryRun(string code, string description)
        {
            var compiled = Compile(code);
            // Only errors decide ok; warnings never fail a dry run.
            var errors = Diagnostics(compiled, false);
            var answer = new Dictionary<string, object>
            {
                ["ok"] = errors.Count == 0,
                ["dry_run"] = true,
                ["description"] = description,
                ["errors"] = errors,
                ["warnings"] = Diagnostics(compiled, true),
            };
            if (errors.Count > 0) answer["message"] = EntryPointConvention;
            return answer;
        }

        public Dictionary<string, object> CompileAndRun(string code, string description)
        {
            var compiled = Compile(code);
            var errors = Diagnostics(compiled, false);
            var answer = new Dictionary<string, object>
            {
                ["ok"] = false,
                ["dry_run"] = false,
                ["description"] = description,
                ["errors"] = errors,
                ["warnings"] = Diagnostics(compiled, true),
            };
            if (errors.Count > 0)
            {
                answer["message"] = "The macro did not compile. " + EntryPointConvention;
                return answer;
            }

            // Takes the first exported type, in the order reflection lists them, that has a public
            // static Run taking exactly one ISldWorks; other overloads do not match.
            var entry = compiled.CompiledAssembly.GetExportedTypes()
                .Select(t => t.GetMethod("Run", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ISldWorks) }, null))
                .FirstOrDefault(m => m != null);
            if (entry == null)
            {
                answer["message"] = "No entry point found. " + EntryPointConvention;
                return answer;
            }

            object value;
            try
            {
                // Run is static, so the target is null.
                value = entry.Invoke(null, new object[] { _swApp });
            }
            catch (TargetInvocationException ex)
            {
                // An exception thrown by the macro arrives wrapped; the inner one is reported by
                // type name and message, and ok stays false.
                var inner = ex.InnerException ?? ex;
                answer["error"] = inner.GetType().Name + ": " + inner.Message;
                answer["error_code"] = "execution_failed";
                return answer;
            }

            answer["ok"] = true;
            answer["entry_point"] = entry.DeclaringType.FullName + ".Run";
            answer["result"] = ToJsonFriendly(value);
            return answer;
        }

        /// <summary>
        /// Compiles the code as sent (no lines added, so the compiler's line
        /// numbers are the caller's) against the add-in, SolidWorks and Newtonsoft.
        /// </summary>
        private static CompilerResults Compile(string code)
        {
            // Output is an in-memory DLL, so no file is written and the compiled assembly is
            // loaded into the current process.
            var parameters = new CompilerParameters
            {
                GenerateInMemory = true,
                GenerateExecutable = false,
            };
            parameters.ReferencedAssemblies.AddRange(new[]
            {
                "System.dll",
                "System.Core.dll",
                "System.Drawing.dll",
                "System.Windows.Forms.dll",
            });
            // Distinct removes repeats when two of these types come from the same assembly, which
            // would otherwise be referenced twice.
            parameters.ReferencedAssemblies.AddRange(new[]
            {
                typeof(MacroSandbox).Assembly.Location,
                typeof(ISldWorks).Assembly.Location,
                typeof(swDocumentTypes_e).Assembly.Location,
                typeof(JsonConvert).Assembly.Location,
            }.Distinct().ToArray());

            using (var provider = new CSharpCodeProvider())
            {
                // Null code is compiled as empty source, which then fails the entry-point search.
                return provider.CompileAssemblyFromSource(parameters, code ?? "");
            }
        }

        private static List<Dictionary<string, object>> Diagnostics(CompilerResults compiled, bool warnings)
        {
            // Called twice per compile, once for errors and once for warnings; line numbers stay
            // the caller's because nothing was added to the source.
            return compiled.Errors.Cast<CompilerError>()
                .Where(e => e.IsWarning == warnings)
                .Select(e => new Dictionary<string, object>
                {
                    ["line"] = e.Line,
                    ["column"] = e.Column,
                    ["code"] = e.ErrorNumber,
                    ["message"] = e.ErrorText,
                })
                .ToList();
        }

        /// <summary>
        /// The macro's return value as JSON; anything that does not serialise
        /// (a COM object, a cycle) comes back as its text.
        /// </summary>
        private static object ToJsonFriendly(object value)
        {
            // A null result stays null rather than becoming text.
            if (value == null) return null;
            try
            {
                return JToken.FromObject(value);
            }
            catch (Exception)
            {
                return value.ToString();
            }
        }
    }
}
