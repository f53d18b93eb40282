// Stand-in for SolidWorks: configurations of a document (their names, the active one) and which
// way a face runs against its surface.
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public abstract partial class ModelDocBase
    {
        public object GetConfigurationNames() => Data.Configurations.Cast<object>().ToArray();

        // The stand-in's documents are always in their first configuration.
        public object GetActiveConfiguration() => new ConfigurationImpl(Data.Configurations.FirstOrDefault() ?? "Default");
    }

    public partial class ConfigurationImpl : Configuration
    {
        public ConfigurationImpl(string name) { Name = name; }
        public string Name { get; }
    }
}
