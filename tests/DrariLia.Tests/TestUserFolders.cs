using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so the compiler accepts [ModuleInitializer] on a framework without the
    /// attribute; the compiler matches it by name.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DrariLia.Tests
{
    internal static class TestUserFolders
    {
        // Runs before any test: the add-in's application-data files (config.json,
        // the plan cache) go to a fresh folder, never the real user's. Mono takes
        // SpecialFolder.ApplicationData from $XDG_CONFIG_HOME.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Redirect()
        {
            string dir = Path.Combine(Path.GetTempPath(), "drarilia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            EventHandler removeDir = (s, e) =>
            {
                try { Directory.Delete(dir, true); } catch { }
            };
            // The folder is deleted on whichever event fires, and delete errors are ignored.
            AppDomain.CurrentDomain.DomainUnload += removeDir;
            AppDomain.CurrentDomain.ProcessExit += removeDir;
        }
    }
}
