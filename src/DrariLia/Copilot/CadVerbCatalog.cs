using System;
using System.Collections.Generic;

namespace DrariLia.Copilot
{
    /// <summary>Describes one [CadVerb] method of CadCommandExecutor.</summary>
    public class CadVerbInfo
    {
        public string Name { get; set; }

        public string[] DocumentTypes { get; set; }

        public Dictionary<string, object> Describe(bool help = false)
        {
            throw new NotImplementedException("[modeling] CadVerbInfo.Describe");
        }
    }

    /// <summary>The catalogue of CAD verbs, found by reflection over the
    /// [CadVerb]/[VerbParam] methods of CadCommandExecutor.</summary>
    public static class CadVerbCatalog
    {
        public static object Describe(string domain)
        {
            throw new NotImplementedException("[modeling] CadVerbCatalog.Describe");
        }

        public static CadVerbInfo Find(string name)
        {
            throw new NotImplementedException("[modeling] CadVerbCatalog.Find");
        }

        public static object Help(string name)
        {
            throw new NotImplementedException("[modeling] CadVerbCatalog.Help");
        }

        public static string Suggest(string name)
        {
            throw new NotImplementedException("[modeling] CadVerbCatalog.Suggest");
        }

        public static object Invoke(CadCommandExecutor executor, CadVerbInfo verb, Dictionary<string, object> parameters)
        {
            throw new NotImplementedException("[modeling] CadVerbCatalog.Invoke");
        }
    }
}
