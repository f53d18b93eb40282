using System;

namespace DrariLia.Copilot
{
    /// <summary>Marks a CadCommandExecutor method as a curated CAD verb
    /// (<c>domain.verb</c>) that CadVerbCatalog offers to the agent.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CadVerbAttribute : Attribute
    {
        public CadVerbAttribute(string name, string description = null)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public string Doc { get; set; }
        public bool Mutates { get; set; } = true;
        public bool ReportsGeometry { get; set; }
    }

    /// <summary>One parameter of a CAD verb: its name, JSON type and description.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class VerbParamAttribute : Attribute
    {
        public VerbParamAttribute(string name, string type, string description)
        {
            Name = name;
            Type = type;
            Description = description;
        }

        public string Name { get; }
        public string Type { get; set; }
        public string Description { get; }
        public bool Required { get; set; }
        public string Default { get; set; }
        public string Enum { get; set; }
    }
}
